namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>
/// The Lua globals the runtime publishes, each one routed to <c>VELTEVIKRuntime.Dispatch</c> under its
/// own name. Every name here has a case in the dispatch switches; a name missing from the catalog is
/// never callable from an instrument.
/// </summary>
public static class ApiCatalog
{
    /// <summary>The instrument API: scene tree, canvas drawing (<c>_move_to</c>, <c>_fill</c>, ...),
    /// controls, timers, sounds, properties, hardware and the simulator buses.</summary>
    public static readonly string[] PublishedNames =
    [
        "_arc", "_arc_to", "_bezier_to", "_circle", "_close_path", "_ellipse", "_fill", "_fill_gradient_box",
        "_fill_gradient_linear", "_fill_gradient_radial", "_fill_img", "_hole", "_line_to", "_move_to",
        "_pop", "_push", "_quad_to", "_rect", "_rotate", "_scale", "_solid", "_stroke", "_text",
        "_translate", "_triangle", "_txt", "am_variable_create", "am_variable_subscribe",
        "am_variable_write", "button_add", "canvas_add", "canvas_draw", "device_add", "device_command",
        "device_command_subscribe", "device_connected", "device_prop_set", "device_prop_subscribe",
        "dial_add", "dial_click_rotate", "dial_set_acceleration", "event_subscribe", "ext_command",
        "ext_command_subscribe", "ext_connected", "ext_variable_subscribe", "ext_variable_write",
        "fi_engine_cluster_add", "fi_engine_cluster_prop_set", "fi_gauge_add", "fi_gauge_command",
        "fi_gauge_command_subscribe", "fi_gauge_prop_set", "fi_gauge_prop_subscribe", "fs2020_connected",
        "fs2020_event", "fs2020_event_subscribe", "fs2020_rpn", "fs2020_variable_subscribe",
        "fs2020_variable_write", "fs2024_connected", "fs2024_event", "fs2024_event_subscribe", "fs2024_rpn",
        "fs2024_variable_subscribe", "fs2024_variable_write", "fsx_connected", "fsx_event",
        "fsx_event_subscribe", "fsx_variable_subscribe", "fsx_variable_write", "game_controller_add",
        "game_controller_list", "geo_rotate_coordinates", "group_add", "group_obj_add", "group_obj_remove",
        "group_rotate", "group_visible", "has_feature", "hw_adc_input_add", "hw_adc_input_read",
        "hw_button_add", "hw_button_array_add", "hw_chr_display_add", "hw_chr_display_set_brightness",
        "hw_chr_display_set_text", "hw_connected", "hw_dac_output_add", "hw_dac_output_set", "hw_dial_add",
        "hw_dial_set_acceleration", "hw_input_add", "hw_input_read", "hw_led_add", "hw_led_set",
        "hw_message_port_add", "hw_message_port_send", "hw_output_add", "hw_output_pwm_add",
        "hw_output_pwm_duty_cycle", "hw_output_set", "hw_servo_add", "hw_servo_set_position",
        "hw_stepper_motor_add", "hw_stepper_motor_calibrate", "hw_stepper_motor_position",
        "hw_stepper_motor_speed", "hw_switch_add", "hw_switch_get_position", "img_add", "img_add_fullscreen",
        "img_move", "img_opacity", "img_rotate", "img_visible", "instance_id", "instrument_get",
        "instrument_on_unload", "instrument_prop", "instrument_set_help_url", "interpolate_linear",
        "interpolate_settings_from_user_prop", "layer_add", "layer_mouse_cursor", "log", "map_add",
        "map_add_nav_canvas_layer", "map_add_nav_img_layer", "map_add_nav_txt_layer", "map_baselayer",
        "map_goto", "map_nav_canvas_layer_draw", "map_rotate", "map_zoom", "mouse_setting", "move",
        "msfs_connected", "msfs_event", "msfs_event_subscribe", "msfs_rpn", "msfs_variable_subscribe",
        "msfs_variable_write", "nav_calc_bearing", "nav_calc_distance", "nav_data_status", "nav_get",
        "nav_get_nearest", "nav_get_radius", "node_set_tooltip", "opacity", "p3d_connected", "panel_id",
        "panel_peers", "panel_prop", "panel_send", "persist_add", "persist_get", "persist_put", "remove",
        "request_callback", "resource_info", "rotate", "running_img_add_cir", "running_img_add_hor",
        "running_img_add_ver", "running_img_move_carot", "running_txt_add_cir", "running_txt_add_hor",
        "running_txt_add_ver", "running_txt_move_carot", "scene_add", "scene_camera_add", "scene_light_add",
        "scene_material_add", "scene_mesh_add", "scene_mesh_set_material", "scene_node_add",
        "scene_node_attach", "scene_node_move", "scene_node_rotate", "scene_node_scale",
        "scene_viewport_add", "scrollwheel_add_hor", "scrollwheel_add_ver", "shut_down", "slider_add_cir",
        "slider_add_hor", "slider_add_ver", "slider_set_position", "sound_add", "sound_loop", "sound_play",
        "sound_stop", "sound_volume", "static_data_load", "switch_add", "switch_get_position",
        "switch_set_position", "timer_running", "timer_start", "timer_stop", "touch_setting", "txt_add",
        "txt_set", "txt_style", "user_prop_add_boolean", "user_prop_add_enum", "user_prop_add_hardware_id",
        "user_prop_add_integer", "user_prop_add_percentage", "user_prop_add_real", "user_prop_add_string",
        "user_prop_add_table", "user_prop_get", "user_prop_set", "user_prop_set_help", "var_cap",
        "var_format", "var_round", "variable_subscribe", "video_stream_add", "video_stream_ext_add",
        "video_stream_set", "viewport_rect", "viewport_shape", "visible", "z_order",
    ];

    /// <summary>The classic X-Plane names.</summary>
    public static readonly string[] ClassicAliases =
    [
        "xpl_command", "xpl_command_subscribe", "xpl_connected", "xpl_dataref_subscribe",
        "xpl_dataref_write",
    ];

    /// <summary>Studio's own additions: the si_* bus, the sim_* bindings and approach plates.</summary>
    public static readonly string[] VeltevikExtensions =
    [
        "plate_draw", "plate_load", "plate_unload", "si_command", "si_command_subscribe",
        "si_variable_create", "si_variable_subscribe", "si_variable_write", "sim_action", "sim_action_fire",
        "sim_active", "sim_aircraft", "sim_bind", "sim_binding_status", "sim_translate", "sim_write",
        "sim_write_set",
    ];
}
