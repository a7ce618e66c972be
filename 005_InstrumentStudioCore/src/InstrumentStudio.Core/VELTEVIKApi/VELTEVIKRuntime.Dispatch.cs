/*
 * Routes each named scripting call to the code that carries it out and turns the result into a
 * DynValue for the script. Before the switch runs, underscore-prefixed names that are not in
 * KeepsPendingFill flush any pending fill. The cases fall into scene-tree nodes, path and canvas
 * drawing, host services, simulator variable bridges, and pure helpers. Many names are aliases
 * that share one handler. Names the switch does not know go to Catalog. A PersistRefException is
 * rethrown, and any other exception is logged under the call name and becomes nil.
 */
using System.Globalization;
using InstrumentStudio.Core.Scripting;

namespace InstrumentStudio.Core.VELTEVIKApi;

public sealed partial class VELTEVIKRuntime
{
    /// <summary>
    /// Matching is case-sensitive on the exact string. Each case either returns a handler's
    /// DynValue directly or wraps a number with Num, so the method gives the script exactly one
    /// value per call.
    /// </summary>
    DynValue Dispatch(string name, CallbackArguments args)
    {
        try
        {
            // A pending fill is flushed before a drawing command that is not listed as keeping it,
            // so it completes before that command changes the path or canvas. Commands without a
            // leading underscore never flush it. The length check keeps an empty name from
            // indexing past its end.
            if (_pendFill != null && name.Length > 0 && name[0] == '_' && !KeepsPendingFill.Contains(name))
                FlushFill();
            switch (name)
            {
                // ------------------------------------------------------------
                // Scene tree
                // ------------------------------------------------------------
                case "img_add":
                    // Arguments 3 and 4 default to -1 when absent. The id returned by AddImage
                    // passes through ApplyImageStyle with the whole argument list, and the result
                    // is what the script receives.
                    return Num(ApplyImageStyle(AddImage(Str(args, 0), D(args, 1), D(args, 2), D(args, 3, -1), D(args, 4, -1)), args));
                case "img_add_fullscreen":
                    // The image is placed at 0,0 and sized to the scene's current width and
                    // height, read at the time of the call.
                    return Num(ApplyImageStyle(AddImage(Str(args, 0), 0, 0, _host.Scene.Width, _host.Scene.Height), args));
                case "img_move":
                case "move":
                    return MoveNode(args);
                case "img_rotate":
                case "rotate":
                    return RotateNode(args);
                case "img_visible":
                case "visible":
                {
                    // A group identifier toggles its (retained) children, else
                    // the node itself.
                    return _groups.TryGetValue(Id(args, 0), out var group)
                        ? SetGroupVisibleNil(group, B(args, 1))
                        : Node(args, n => n.Visible = B(args, 1));
                }
                case "img_opacity":
                case "opacity":
                    return OpacityNode(args);
                case "remove":
                    // The node is only flagged as Removed here. It is not taken out of the scene
                    // in this step.
                    return Node(args, n => n.Removed = true);
                case "z_order":
                    // The int cast truncates toward zero, so 2.9 becomes 2 and -1.5 becomes -1.
                    return Node(args, n => n.Z = (int)D(args, 1));
                case "txt_add":
                    // Arguments 4 and 5 default to 80 and 24 when the script omits them.
                    return Num(AddText(Str(args, 0), Str(args, 1), D(args, 2), D(args, 3), D(args, 4, 80), D(args, 5, 24)));
                case "txt_set":
                    return Node(args, n => n.Text = Str(args, 1));
                case "txt_style":
                    return Node(args, n =>
                    {
                        // The style is rebuilt from the node's current values, then merged with
                        // the style string in argument 1. Every field is copied back, and
                        // CheckFont is called with the merged family and bold flag.
                        var st = FxStyle.Merge(new FxStyle(n.Fill, n.FontSize, n.Align, n.VAlign, n.FontFamily, n.Bold, n.LetterSpacing, n.Opacity, n.Visible, n.Background), Str(args, 1));
                        n.Fill = st.Fill; n.FontSize = st.FontSize; n.Align = st.Align; n.VAlign = st.VAlign;
                        n.FontFamily = st.Family; n.Bold = st.Bold; n.LetterSpacing = st.LetterSpacing;
                        CheckFont(st.Family, st.Bold);
                        n.Opacity = st.Opacity; n.Visible = st.Visible; n.Background = st.Background;
                    });
                case "group_add":
                    return GroupAdd(args);
                case "group_visible":
                    return GroupFlag(args, true);
                case "group_rotate":
                    return GroupRotate(args);
                case "group_obj_add":
                    // Adding and removing a group member share GroupObj, and the boolean chooses
                    // which one happens.
                    return GroupObj(args, true);
                case "group_obj_remove":
                    return GroupObj(args, false);
                case "switch_add":
                    return AddSwitch(args);
                case "switch_set_position":
                    return Node(args, n =>
                    {
                        // SwitchPosition is stored unclamped, but the frame index is clamped. With
                        // 3 frames, position 5 shows frame 2 and -1 shows frame 0. A node with no
                        // frames keeps its image.
                        n.SwitchPosition = (int)D(args, 1);
                        // Switching positions change the image automatically.
                        if (n.Frames.Count > 0) n.Image = n.Frames[Math.Clamp(n.SwitchPosition, 0, n.Frames.Count - 1)];
                    });
                case "switch_get_position":
                    // An unknown id gives 0 rather than nil, so scripts cannot tell a missing
                    // switch from position 0.
                    return _host.Scene.TryGet(Id(args, 0), out var sw) ? Num(sw.SwitchPosition) : Num(0);
                case "dial_add":
                    return DialAdd(args);
                case "dial_click_rotate":
                    // Only nodes whose Kind is "dial" take the value. Other nodes are left
                    // unchanged without any error.
                    return Node(args, n => { if (n.Kind == "dial") n.ClickRotate = D(args, 1); });
                case "dial_set_acceleration":
                    // The value defaults to 1 and is clamped to 1..20, so 50 becomes 20 and 0
                    // becomes 1.
                    return Node(args, n => n.Acceleration = Math.Clamp(D(args, 1, 1), 1, 20));
                case "slider_add_hor":
                case "slider_add_ver":
                case "slider_add_cir":
                    // All three slider variants make the same AddImage call with kind "slider".
                    // The orientation implied by the name is not passed on.
                    return Num(AddImage(Str(args, 0), D(args, 1), D(args, 2), D(args, 3), D(args, 4), "slider"));
                case "slider_set_position":
                    return Node(args, n => n.Carot = D(args, 1));
                case "button_add":
                    return ButtonAdd(args);
                case "canvas_add":
                    return AddCanvas(args);
                case "canvas_draw":
                    return RedrawCanvas(args);
                case "panel_id":
                    // Returns nil when no panel id is set, rather than an empty string.
                    return PanelId != null ? DynValue.NewString(PanelId) : DynValue.Nil;
                case "panel_send":
                    return PanelSend(args);
                case "panel_prop":
                    return PanelProp(args);
                case "panel_peers":
                    return PanelPeers(args);
                case "instance_id":
                    return InstanceId != null ? DynValue.NewString(InstanceId) : DynValue.Nil;
                case "viewport_rect":
                case "viewport_shape":
                    // Converts x, y, width, height into left, top, right, bottom. For example,
                    // (10, 20, 100, 50) gives the rect 10,20 to 110,70.
                    return name == "viewport_rect" ? Node(args, n => n.Viewport = new SkiaSharp.SKRect((float)D(args, 1), (float)D(args, 2), (float)(D(args, 1) + D(args, 3)), (float)(D(args, 2) + D(args, 4))))
                                                   : ViewportShape(args);
                // ------------------------------------------------------------
                // Drawing
                // ------------------------------------------------------------
                case "_move_to": return Draw(_ => { _penX = (float)D(args, 0); _penY = (float)D(args, 1); _path?.MoveTo(_penX, _penY); });
                // Each path step updates _penX/_penY to its end point even when _path is null.
                // That keeps the pen position current whether or not a path is being built.
                case "_line_to": return Draw(_ => { _penX = (float)D(args, 0); _penY = (float)D(args, 1); _path?.LineTo(_penX, _penY); });
                // Arguments 0–3 are the two control points and 4–5 the end point, which also
                // becomes the new pen position.
                case "_bezier_to": return Draw(_ => { _penX = (float)D(args, 4); _penY = (float)D(args, 5); _path?.CubicTo((float)D(args, 0), (float)D(args, 1), (float)D(args, 2), (float)D(args, 3), _penX, _penY); });
                // Uses the tangent form of ArcTo: argument 0–1 is the corner point, 2–3 the second
                // point, and 4 the radius. The pen is set to arguments 2–3.
                case "_arc_to": return Draw(_ => { _penX = (float)D(args, 2); _penY = (float)D(args, 3); _path?.ArcTo(new SkiaSharp.SKPoint((float)D(args, 0), (float)D(args, 1)), new SkiaSharp.SKPoint(_penX, _penY), (float)D(args, 4)); });
                case "_quad_to": return Draw(_ => { _penX = (float)D(args, 2); _penY = (float)D(args, 3); _path?.QuadTo((float)D(args, 0), (float)D(args, 1), _penX, _penY); });
                case "_close_path": return Draw(_ => _path?.Close());
                case "_circle": return Draw(_ => _path?.AddCircle((float)D(args, 0), (float)D(args, 1), (float)D(args, 2), SkiaSharp.SKPathDirection.Clockwise));
                case "_rect": return Draw(_ =>
                {
                    // Argument order is x, y, width, height. A positive argument 4 adds rounded
                    // corners of that radius on both axes. Zero or a negative value gives a plain
                    // rectangle.
                    var rect = new SkiaSharp.SKRect((float)D(args, 0), (float)D(args, 1), (float)(D(args, 0) + D(args, 2)), (float)(D(args, 1) + D(args, 3)));
                    float c = (float)D(args, 4);
                    if (c > 0) _path?.AddRoundRect(rect, c, c, SkiaSharp.SKPathDirection.Clockwise);
                    else _path?.AddRect(rect, SkiaSharp.SKPathDirection.Clockwise);
                });
                // The triangle closes itself and leaves _penX/_penY unchanged.
                case "_triangle": return Draw(_ => { _path?.MoveTo((float)D(args, 0), (float)D(args, 1)); _path?.LineTo((float)D(args, 2), (float)D(args, 3)); _path?.LineTo((float)D(args, 4), (float)D(args, 5)); _path?.Close(); });
                // Center and radii become a bounding box. Center (50,50) with radii (20,10) gives
                // 30,40 to 70,60.
                case "_ellipse": return Draw(_ => _path?.AddOval(new SkiaSharp.SKRect((float)(D(args, 0) - D(args, 2)), (float)(D(args, 1) - D(args, 3)), (float)(D(args, 0) + D(args, 2)), (float)(D(args, 1) + D(args, 3))), SkiaSharp.SKPathDirection.Clockwise));
                case "_arc":
                    return Draw(_ =>
                    {
                        float start = (float)D(args, 2), end = (float)D(args, 3);
                        // Either angle outside 0..360 drops the whole command silently, with no
                        // log entry.
                        if (start < 0 || start > 360 || end < 0 || end > 360) return; // validity rule
                        // Start 90 and end 270 give a sweep of 180. If end is below start, the
                        // sweep is negative before any direction flip.
                        float sweep = end - start;
                        if (args.Count > 5 && args.TypeAt(5) != DataType.Nil)
                        {
                            // Clockwise defaults to true.
                            bool cw = args.TypeAt(5) == DataType.Boolean ? args[5].Boolean : D(args, 5, 1) != 0;
                            // Counter-clockwise flips the sign, so the 90→270 example becomes
                            // -180.
                            if (!cw) sweep = -sweep;
                        }
                        float r = (float)D(args, 4);
                        // The arc's oval is the square around the center in arguments 0–1 with the
                        // radius from argument 4.
                        _path?.AddArc(new SkiaSharp.SKRect((float)(D(args, 0) - r), (float)(D(args, 1) - r), (float)(D(args, 0) + r), (float)(D(args, 1) + r)), start, sweep);
                    });
                case "_solid": return Draw(_ =>
                {
                    // The fill rule applies to the whole path, not just the last subpath. A later
                    // _hole or _solid on the same path overrides this one.
                    if (_path != null) _path.FillType = SkiaSharp.SKPathFillType.Winding;
                    _path?.Close();
                });
                case "_hole": return Draw(_ =>
                {
                    // Even-odd makes overlapping subpaths cancel, which is what lets a hole show
                    // through.
                    if (_path != null) _path.FillType = SkiaSharp.SKPathFillType.EvenOdd;
                    _path?.Close();
                });
                // _push and _pop map to Save and Restore on the draw canvas, so they must be
                // balanced within a draw.
                case "_push": return Transform(() => _drawCanvas?.Save());
                case "_pop": return Transform(() => _drawCanvas?.Restore());
                case "_translate": return Transform(() => _drawCanvas?.Translate((float)D(args, 0), (float)D(args, 1)));
                case "_rotate": return Transform(() =>
                {
                    if (_drawCanvas == null) return;
                    if (args.Count >= 3) // rotate about (cx, cy)
                    {
                        float cx = (float)D(args, 1), cy = (float)D(args, 2);
                        // Translating to the pivot, rotating, and translating back rotates about
                        // (cx, cy) instead of the current origin.
                        _drawCanvas.Translate(cx, cy); _drawCanvas.RotateDegrees((float)D(args, 0)); _drawCanvas.Translate(-cx, -cy);
                        return;
                    }
                    // Relative to the node's current transformation state:
                    // the rotation is applied right after the canvas base.
                    var total = _drawCanvas.TotalMatrix;
                    var rot = SkiaSharp.SKMatrix.CreateRotationDegrees((float)D(args, 0));
                    // Concat(a, b) multiplies a by b. If total is the base times the script's own
                    // transforms M, then inv times total gives M, and the result is base times rot
                    // times M. A base that cannot be inverted falls back to putting the rotation
                    // in front of total.
                    SkiaSharp.SKMatrix newMatrix = _canvasBase.TryInvert(out var inv)
                        ? SkiaSharp.SKMatrix.Concat(SkiaSharp.SKMatrix.Concat(_canvasBase, rot), SkiaSharp.SKMatrix.Concat(inv, total))
                        : SkiaSharp.SKMatrix.Concat(rot, total);
                    // SetMatrix replaces the whole matrix, so any matrix saved earlier by _push is
                    // still restored by _pop.
                    _drawCanvas.SetMatrix(newMatrix);
                });
                // With one argument, the y scale reuses the x value, giving a uniform scale.
                case "_scale": return Transform(() => _drawCanvas?.Scale((float)D(args, 0), (float)D(args, 1, D(args, 0))));
                case "_fill": return FillPath(args);
                case "_stroke": return StrokePath(args);
                case "_text":
                case "_txt":
                    return DrawText(args);
                case "_fill_img": return FillImage(args);
                case "_fill_gradient_linear": return FillLinear(args);
                case "_fill_gradient_radial": return FillRadial(args);
                case "_fill_gradient_box": return FillBox(args);
                // ------------------------------------------------------------
                // Host & infrastructure
                // ------------------------------------------------------------
                case "log":
                    // The level defaults to "INFO". All arguments from index 1 on are joined with
                    // single spaces into one message.
                    return LogCmd(Str(args, 0, "INFO"), string.Join(" ", ArgStrings(args, 1)));
                case "si_command":
                    return LogCmd("SI", Str(args, 0));
                case "xpl_command":
                    return XplCommand(args);
                case "shut_down":
                    return LogCmd("SHUTDOWN", Str(args, 0));
                case "timer_start":
                    // timer_start always creates a repeating timer.
                    return StartTimer(args, repeat: true);
                case "timer_stop":
                    return StopTimer(args);
                case "timer_running":
                    // True if any active timer's Id matches argument 0. The id is re-read for each
                    // timer compared.
                    return DynValue.NewBoolean(_timers.Any(t => t.Id == Id(args, 0)));
                case "am_variable_create":
                // The am_ and si_ prefixes are aliases of the same variable handlers.
                case "si_variable_create":
                    return SiCreate(args);
                case "am_variable_write":
                case "si_variable_write":
                    return SiWrite(args);
                case "am_variable_subscribe":
                case "si_variable_subscribe":
                    return SiSubscribe(args);
                case "variable_subscribe":
                    return SubscribeGeneric(args);
                // ------------------------------------------------------------
                // Native variable bridge
                // ------------------------------------------------------------
                case "fsx_variable_subscribe":
                    // The fsx, msfs, fs2020 and fs2024 families below map onto the same handlers.
                    // Their connection queries, and p3d_connected, all report Live.Sim.IsOpen.
                    return SubscribeNamed(args);
                case "fsx_variable_write":
                    return WriteNamed(args);
                case "fsx_event":
                    return SimEvent(args);
                case "fsx_event_subscribe":
                    return MsfsEventSub(args);
                case "fsx_connected":
                    return DynValue.NewBoolean(Live.Sim.IsOpen);
                case "msfs_variable_subscribe":
                    return SubscribeNamed(args);
                case "msfs_variable_write":
                    return WriteNamed(args);
                case "msfs_event":
                    return SimEvent(args);
                case "msfs_event_subscribe":
                    return MsfsEventSub(args);
                case "msfs_connected":
                    return DynValue.NewBoolean(Live.Sim.IsOpen);
                case "msfs_rpn":
                    return MsfsRpn(args);
                case "fs2020_variable_subscribe":
                case "fs2024_variable_subscribe":
                    return SubscribeNamed(args);
                case "fs2020_variable_write":
                case "fs2024_variable_write":
                    return WriteNamed(args);
                case "fs2020_event":
                case "fs2024_event":
                    return SimEvent(args);
                case "fs2020_event_subscribe":
                case "fs2024_event_subscribe":
                    return MsfsEventSub(args);
                case "fs2020_connected":
                case "fs2024_connected":
                    return DynValue.NewBoolean(Live.Sim.IsOpen);
                case "fs2020_rpn":
                case "fs2024_rpn":
                    return MsfsRpn(args);
                case "xpl_dataref_subscribe":
                    return SubscribeXpl(args);
                case "xpl_dataref_write":
                    return WriteXpl(args);
                case "xpl_command_subscribe":
                    return XplCommandSub(args);
                case "xpl_connected":
                    // True only when the host bus is an XPlanePluginBus that reports itself open.
                    // Any other bus type gives false.
                    return DynValue.NewBoolean(_host.Bus is XPlanePluginBus xpl && xpl.IsOpen);
                case "p3d_connected":
                    return DynValue.NewBoolean(Live.Sim.IsOpen);
                case "interpolate_settings_from_user_prop":
                    // Hands back its first argument unchanged, or nil when none is given.
                    return args.Count > 0 ? args[0] : DynValue.Nil;
                case "interpolate_linear":
                    // The first argument is passed raw, so a table keeps its form. Argument 1 is
                    // read as a number.
                    return Num(InterpolateLinear(args.Count > 0 ? args[0] : DynValue.Nil, D(args, 1)));
                case "event_subscribe":
                    return EventSubscribe(args);
                // ------------------------------------------------------------
                // Identity & feature query
                // ------------------------------------------------------------
                case "instrument_prop":
                    return InstrumentProp(args);
                case "sim_aircraft":
                    return SimAircraft();
                case "has_feature":
                    return DynValue.NewBoolean(HasFeature(Str(args, 0)));
                case "nav_data_status":
                    return NavDataStatus();
                case "sound_add":
                    return SoundAdd(args);
                case "sound_play":
                    // SoundSet takes (loop, play): play is (false, true), loop is (true, true),
                    // and stop is (false, false).
                    return SoundSet(args, false, true);
                case "sound_loop":
                    return SoundSet(args, true, true);
                case "sound_stop":
                    return SoundSet(args, false, false);
                case "sound_volume":
                    return SoundVolume(args);
                case "plate_load":
                    return PlateLoad(args);
                case "plate_draw":
                    return PlateDraw(args);
                case "plate_unload":
                    return PlateUnload(args);
                case "layer_add":
                    return RunLayer(args);
                case "nav_calc_distance":
                    // Both navigation helpers take four plain numbers in the same order and return
                    // one number.
                    return Num(Haversine(D(args, 0), D(args, 1), D(args, 2), D(args, 3)));
                case "nav_calc_bearing":
                    return Num(Bearing(D(args, 0), D(args, 1), D(args, 2), D(args, 3)));
                case "geo_rotate_coordinates":
                    return GeoRotate(args);
                case "instrument_set_help_url":
                    return InstrumentSetHelpUrl(args);
                case "instrument_on_unload":
                    return InstrumentOnUnload(args);
                case "node_set_tooltip":
                    return NodeSetTooltip(args);
                case "sim_translate":
                    return SimTranslate(args);
                case "sim_action":
                    return SimAction(args);
                case "sim_action_fire":
                    return SimActionFire(args);
                case "sim_active":
                    return DynValue.NewString(SimActive());
                case "sim_write":
                    return SimWrite(args);
                case "sim_write_set":
                    return SimWriteSet(args);
                case "sim_binding_status":
                    return SimBindingStatus();
                case "sim_bind":
                    return SimBind(args);
                case "ext_connected":
                    return DynValue.NewBoolean(Live.Ext.Connected(Str(args, 0)));
                case "device_connected":
                    return DynValue.NewBoolean(Live.Ext.DeviceOpen(Str(args, 0)));
                case "user_prop_add_boolean":
                case "user_prop_add_integer":
                case "user_prop_add_real":
                case "user_prop_add_string":
                case "user_prop_add_table":
                case "user_prop_add_enum":
                case "user_prop_add_hardware_id":
                    // The call name is passed on so UserPropAdd can tell which type to create. The
                    // percentage variant below goes to the same method.
                    return UserPropAdd(name, args);
                case "user_prop_get":
                    return UserPropGet(args);
                case "user_prop_set":
                    return UserPropSet(args);
                case "user_prop_set_help":
                    return UserPropSetHelp(args);
                case "user_prop_add_percentage":
                    return UserPropAdd(name, args);
                case "static_data_load":
                    return StaticDataLoad(args);
                case "resource_info":
                    return ResourceInfo(args);
                case "persist_add":
                    return PersistAdd(args);
                case "persist_put":
                    return PersistPut(args);
                case "persist_get":
                    return PersistGet(args);
                case "request_callback":
                    return RequestCb(args);
                // ------------------------------------------------------------
                // Pure computation & context
                // ------------------------------------------------------------
                case "var_round":
                    // The digit count is truncated to an int. Math.Round defaults to banker's
                    // rounding, so 2.5 with 0 digits gives 2. Negative digits, or more than 15,
                    // make it throw, which is logged and returns nil.
                    return Num(Math.Round(D(args, 0), (int)D(args, 1)));
                case "var_cap":
                    // Clamping 15 between 0 and 10 gives 10. If the minimum is above the maximum,
                    // Math.Clamp throws, which ends in nil.
                    return Num(Math.Clamp(D(args, 0), D(args, 1), D(args, 2)));
                case "var_format":
                    // Formats with a fixed number of decimals and a '.' separator whatever the
                    // machine culture. For example, 3.14159 with 2 gives "3.14".
                    return DynValue.NewString(D(args, 0).ToString("F" + (int)D(args, 1), CultureInfo.InvariantCulture));
                default:
                    // Any name not matched above is handed to Catalog along with its arguments.
                    return Catalog(name, args);
            }
        }
        catch (PersistRefException) { throw; } // must propagate to the host
        catch (Exception ex)
        {
            // Only the call name and the message are logged. The script gets nil instead of an
            // exception, so a failing call does not end the script.
            _host.Log.Add($"API {name}: {ex.Message}");
            return DynValue.Nil;
        }
    }
}
