/*
 * Maps Lua binding names to handlers that build and change scene nodes, property bags, sounds,
 * groups and hardware mappings, and returns Lua values to the script. The Catalog switch sends
 * each name to one handler, and names with no case are logged instead of failing. Running image
 * and text strips share a carot position: adding a strip creates its node, and MoveCarotOn
 * re-slices the strip image or asks the value callback for the visible rows. Static data is looked
 * up as a data file, then on disk, then in packed resources, and becomes a Lua table. Instrument
 * bags, sounds and groups all take their ids from the shared _hwSeq counter, and group actions
 * reach each member that the scene still holds.
 */
using System.Text.Json;
using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Core.Scripting;
using SkiaSharp;

namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>Bindings, properties, hardware, systems, modules (spec §1–9, 11).</summary>
public sealed partial class VELTEVIKRuntime
{
    /// <summary>
    /// Host whose Scene, Script and Log every handler here reads or writes.
    /// </summary>
    private readonly LuaInstrumentHost _host;
    private string _lakeTileKey;
    private Table _catalogLakes;
    private int _timerSeq;
    /// <summary>
    /// Current vector path. ViewportShape swaps in a fresh path for the length of one callback and
    /// then puts the old one back, so an outer path in progress is not disturbed.
    /// </summary>
    private SKPath _path;
    private float _penX;
    private float _penY;
    private SKCanvas _drawCanvas;
    private SceneNode _activeCanvas;
    private ScriptExecutionContext _callCtx;
    private HashSet<string> _warnedImages;
    private bool _warnedDigital7;
    private bool _warnedNoFont;
    private bool _pressMarkedNice;
    private SceneNode _downButton;
    private bool _disposed;
    private SceneNode _pushed;
    private SKPath _pendFill;
    private SKColor _pendColor;
    private SKMatrix _pendMatrix;
    private bool _loading;
    private int _deferDepth;
    private int _callbackDepth;
    private string _helpUrl;
    private HwAssignmentSet _hwAssign;
    private PanelBus.Member _peer;
    private string _panelId;
    private string _instanceId;
    private bool _aircraftHooked;
    private DynValue _onUnload;
    private bool _unloadFired;

    // ---- bindings (§9) ----
    private DynValue Catalog(string name, CallbackArguments args)
    {
        // Each case returns a DynValue, and handlers that create something return its numeric id
        // through Num. A name with no case reaches the default branch and is logged as "UNBOUND"
        // instead of raising a script error.
        switch (name)
        {
            case "scrollwheel_add_hor":
            case "scrollwheel_add_ver":
                // Orientation comes from the name's suffix, so "scrollwheel_add_hor" builds a
                // horizontal wheel and "scrollwheel_add_ver" a vertical one.
                return Num(AddScroll(args, horizontal: name.EndsWith("hor", StringComparison.Ordinal)));
            case "running_img_add_hor":
                return Num(AddRunningImg(args, horizontal: true));
            // The circular variant gets the same horizontal: false setup as the vertical one.
            case "running_img_add_ver":
            case "running_img_add_cir":
                return Num(AddRunningImg(args, horizontal: false));
            case "running_img_move_carot":
            case "running_txt_move_carot":
                // Image and text strips share one handler, because MoveCarotOn both re-slices
                // image frames and refreshes text rows on the same node.
                return MoveCarot(args);
            case "running_txt_add_ver":
            case "running_txt_add_hor":
            case "running_txt_add_cir":
                // All three text strip variants share AddRunningTxt, which takes no orientation
                // argument.
                return Num(AddRunningTxt(args));
            case "instrument_get":
                return InstrumentGet(args);
            case "mouse_setting":
            case "touch_setting":
                // Stores a named setting for the node in argument 0. The setting name is argument
                // 1, and the value is argument 2 converted with ToObject, or null when only two
                // arguments were passed.
                return Remember(Id(args, 0), Str(args, 1), args.Count > 2 ? args[2].ToObject() : null);
            case "layer_mouse_cursor":
                return Remember(Id(args, 0), "cursor", Str(args, 1));
            case "slider_set_position":
                // The slider position is kept in Carot, the same field the running strips use for
                // their scroll position.
                return Node(args, n => n.Carot = D(args, 1));
            case "dial_set_acceleration":
                return Remember(Id(args, 0), "acceleration", D(args, 1));
            case "map_add":
                return MapAdd(args);
            case "map_goto":
                return MapGoto(args);
            case "map_zoom":
                return MapZoom(args);
            case "map_rotate":
                // Only ids registered in _maps are rotated; any other id gets nil and nothing
                // changes.
                return _maps.ContainsKey(Id(args, 0)) ? RotateNode(args) : DynValue.Nil;
            case "map_baselayer":
                return MapBase(args);
            case "map_add_nav_img_layer":
            case "map_add_nav_txt_layer":
            case "map_add_nav_canvas_layer":
                return MapLayer(name, args);
            case "map_nav_canvas_layer_draw":
                return MapLayerDraw(args);
            case "video_stream_add":
                return Num(AddVideo(args, 0));
            case "video_stream_ext_add":
                return Num(AddVideo(args, 1));
            case "video_stream_set":
                return VideoSet(args);
            case "scene_add":
            case "scene_camera_add":
            case "scene_light_add":
            case "scene_material_add":
            case "scene_mesh_add":
            case "scene_node_add":
                return SceneAdd(name, args);
            case "scene_viewport_add":
                return SceneViewport(args);
            case "scene_mesh_set_material":
            case "scene_node_attach":
                return BagLink(args);
            case "scene_node_move":
            case "scene_node_scale":
            case "scene_node_rotate":
                return SceneMove(name, args);

            // ---- hardware (§4.5) ----
            case "hw_connected":
                return HwConnected(args);
            case "hw_button_add":
                // Every hw_*_add binding first passes its name and arguments through HwMap, then
                // to the add method for its type.
                return HwButtonAdd(HwMap(name, args));
            case "hw_switch_add":
                return HwSwitchAdd(HwMap(name, args));
            case "hw_dial_add":
                return HwDialAdd(HwMap(name, args));
            case "hw_dial_set_acceleration":
                return HwDialAcceleration(args);
            case "hw_led_add":
                return HwLedAdd(HwMap(name, args));
            case "hw_led_set":
                return HwLedSet(args);
            case "hw_switch_get_position":
                return HwRead(args);
            case "hw_input_add":
                return HwInputAdd(HwMap(name, args));
            case "hw_input_read":
                // Returns true only when the id is mapped and its value is above 0.5. For example
                // 0.6 gives true, while exactly 0.5 or an unknown id gives false.
                return _hw.TryGetValue(Id(args, 0), out var hin) && hin.Value > 0.5 ? DynValue.True : DynValue.False;
            case "hw_output_add":
                return HwOutputAdd(HwMap(name, args));
            case "hw_output_set":
                // The output setters go through HwNodeDo with a lambda that writes argument 1 to
                // the node.
                return HwNodeDo(args, node => HwOutputWrite(node, Arg(args, 1)));
            case "hw_adc_input_add":
                return HwAdcAdd(HwMap(name, args));
            case "hw_adc_input_read":
                return HwRead(args);
            case "hw_dac_output_add":
                return HwDacAdd(HwMap(name, args));
            case "hw_dac_output_set":
                return HwNodeDo(args, node => HwDacWrite(node, Arg(args, 1)));
            case "hw_output_pwm_add":
                return HwPwmAdd(HwMap(name, args));
            case "hw_output_pwm_duty_cycle":
                return HwNodeDo(args, node => HwPwmWrite(node, Arg(args, 1)));
            case "hw_servo_add":
                return HwServoAdd(HwMap(name, args));
            case "hw_servo_set_position":
                return HwNodeDo(args, node => HwServoWrite(node, Arg(args, 1)));
            case "hw_chr_display_add":
                return HwChrAdd(HwMap(name, args));
            case "hw_chr_display_set_text":
                // Row and column come from arguments 1 and 2 and are cut down to integers; the
                // text is argument 3.
                return HwNodeDo(args, node => HwChrText(node, (int)D(args, 1), (int)D(args, 2), Str(args, 3)));
            case "hw_chr_display_set_brightness":
                return HwNodeDo(args, node => HwChrBrightness(node, (int)D(args, 1), HwNumber(Arg(args, 2), 1)));
            case "hw_stepper_motor_add":
                return HwStepperAdd(HwMap(name, args));
            case "hw_stepper_motor_calibrate":
                return HwNodeDo(args, node => HwStepperCalibrate(node, HwNumber(Arg(args, 1))));
            case "hw_stepper_motor_position":
                // The movement mode string is argument 2 and defaults to "FASTEST" when it is
                // absent.
                return HwNodeDo(args, node => HwStepperPosition(node, HwNumber(Arg(args, 1)), Str(args, 2, "FASTEST")));
            case "hw_stepper_motor_speed":
                return HwNodeDo(args, node => HwStepperSpeed(node, HwNumber(Arg(args, 1))));
            case "hw_button_array_add":
                return HwButtonArrayAdd(HwMap(name, args));
            case "hw_message_port_add":
                return HwMessagePortAdd(HwMap(name, args));
            case "hw_message_port_send":
                return MessagePortSend(args);

            // ---- gauges / devices / command / variable / event buses ----
            case "fi_gauge_add":
            case "fi_engine_cluster_add":
                return FiAdd(args);
            case "fi_gauge_prop_set":
            case "fi_engine_cluster_prop_set":
                return FiSet(args);
            case "device_prop_set":
                return BagPropSet(args);
            case "fi_gauge_prop_subscribe":
            case "device_prop_subscribe":
            case "fi_gauge_command_subscribe":
            case "device_command_subscribe":
            case "ext_variable_subscribe":
            case "ext_command_subscribe":
            case "xpl_command_subscribe":
            case "si_command_subscribe":
            case "msfs_event_subscribe":
            case "fs2020_event_subscribe":
            case "fs2024_event_subscribe":
            case "event_subscribe":
                // All subscribe bindings share SubscribeNamedBag, which gets the binding name to
                // tell the kinds apart.
                return SubscribeNamedBag(name, args);
            case "fi_gauge_command":
            case "device_command":
                // The command fires under the joined name "first:second". Arguments "gauge" and
                // "reset", for example, fire "gauge:reset".
                return FireNamed(Str(args, 0) + ":" + Str(args, 1));
            case "ext_command":
                return ExtCommand(args);
            case "ext_variable_write":
                return ExtWrite(args);
            case "device_add":
                return DeviceAdd(args);
            case "nav_get":
            case "nav_get_nearest":
            case "nav_get_radius":
                return NavQuery(name, args);

            // ---- controllers ----
            case "game_controller_list":
                return ControllerList();
            case "game_controller_add":
                return AddController(args);

            // ---- panel identity ----
            case "panel_prop":
                return PanelProp(args);
            case "shut_down":
                // spec §9.3: stub-logs
                return LogCmd("SHUTDOWN", Str(args, 0));
            default:
                // Unknown binding names are logged with the name so that missing bindings show up
                // in the log.
                return LogCmd("UNBOUND", name);
        }
    }

    /// <summary>scrollwheel_*: an image at (x,y,w,h) whose item size defaults to the control
    /// rectangle; the last function argument becomes the value callback.</summary>
    private int AddScroll(CallbackArguments args, bool horizontal)
    {
        // Creates the image node with the file, x, y, w and h, tagged "scroll_h" or "scroll_v" by
        // orientation.
        int img = AddImage(Str(args, 0), D(args, 1), D(args, 2), D(args, 3), D(args, 4), horizontal ? "scroll_h" : "scroll_v");
        // The extra setup runs only when the node exists in the scene; the id is returned in
        // either case.
        if (_host.Scene.TryGet(img, out var n))
        {
            // itemW/itemH are optional; default each item to the control rectangle
            n.ItemW = (float)D(args, 5, n.W);
            n.ItemH = (float)D(args, 6, n.H);
            n.ValueCallback = LastFunction(args);
        }
        return img;
    }

    // ---- running_img_* (§9.5) ----
    private int AddRunningImg(CallbackArguments args, bool horizontal)
    {
        string file = Str(args, 0);
        // Position 3 holds the visible item count, so the item size comes from positions 4 and 5,
        // each 40 when absent.
        int id = AddImage(file, D(args, 1), D(args, 2), D(args, 4, 40), D(args, 5, 40), "running_img");
        if (_host.Scene.TryGet(id, out var n))
        {
            n.StripHorizontal = horizontal;
            // The visible count is at least 1, so 0 or a negative count becomes 1.
            n.VisibleItems = Math.Max(1, (int)D(args, 3, 1));
            // Item size falls back to the node's current size when positions 4 and 5 are absent.
            n.ItemW = (float)D(args, 4, n.W);
            n.ItemH = (float)D(args, 5, n.H);
            // the node spans every visible item along the strip direction
            if (horizontal) { n.W = n.ItemW * n.VisibleItems; } else { n.H = n.ItemH * n.VisibleItems; }
            // the loaded image becomes the strip the carot slices from
            if (n.Image != null) { n.Frames.Add(n.Image); }
        }
        return id;
    }

    /// <summary>
    /// Argument layout is x, y, visible rows, item width, item height. The value callback is the
    /// last function argument, and a trailing string is the display style.
    /// </summary>
    private int AddRunningTxt(CallbackArguments args)
    {
        var cb = LastFunction(args);
        // trailing style argument (spec §8.4 "display text string")
        string raw = args.Count > 0 && args.TypeAt(args.Count - 1) == DataType.String && args[args.Count - 1].Function == null
            ? args[args.Count - 1].CastToString() ?? "" : "";
        // The style is parsed from the last argument only when it is a string and not a function;
        // otherwise an empty string is parsed.
        var style = FxStyle.Parse(raw);
        // The font is checked before the node is built, using the parsed family and bold flag.
        CheckFont(style.Family, style.Bold);
        // Height is item height times visible rows. For example, item height 20 with 3 rows gives
        // H 60, and a row count below 1 counts as 1.
        var id = _host.Scene.Add(new SceneNode
        {
            Kind = "txt", X = (float)D(args, 0), Y = (float)D(args, 1),
            // strip height = item height × visible rows
            W = (float)D(args, 3, 40),
            H = (float)D(args, 4, 40) * (float)Math.Max(1, D(args, 2, 1)),
            Fill = style.Fill, FontSize = style.FontSize, Align = style.Align,
            FontFamily = style.Family, Bold = style.Bold, LetterSpacing = style.LetterSpacing,
            VisibleItems = Math.Max(1, (int)D(args, 2, 1)), ValueCallback = cb
        });
        // Running the carot at 0 fills Text with rows 0 up to VisibleItems−1 before the node is
        // first drawn.
        MoveCarotOn(id, 0); // initial draw samples row 0
        return id;
    }

    /// <summary>
    /// Always returns nil; an unknown id is ignored because MoveCarotOn returns early.
    /// </summary>
    private DynValue MoveCarot(CallbackArguments args) { MoveCarotOn(Id(args, 0), D(args, 1)); return DynValue.Nil; }

    /// <summary>
    /// Handles both strip kinds. A node with frames gets a new sliced image, and a node with a
    /// value callback gets new text; a node with both gets both.
    /// </summary>
    private void MoveCarotOn(int id, double pos)
    {
        if (!_host.Scene.TryGet(id, out var n)) { return; }
        n.Carot = pos;
        // running_img re-slices the strip
        if (n.Frames.Count > 0)
        {
            // Frames[0] is the full strip stored when the node was added, so each window is cut
            // from it and never from the previous slice.
            var frame = n.Frames[0];
            // Only the whole part of pos is used. For example, pos 2.7 with ItemW 40 and 3 visible
            // items on a horizontal strip takes source x from 80 to 200.
            int first = (int)Math.Floor(pos);
            var src = n.StripHorizontal
                ? new SKRect(first * n.ItemW, 0, (first + n.VisibleItems) * n.ItemW, Math.Max(1, n.ItemH))
                : new SKRect(0, first * n.ItemH, Math.Max(1, n.ItemW), (first + n.VisibleItems) * n.ItemH);
            // The target bitmap matches the node size, and each side is at least 1 pixel.
            var bmp = new SKBitmap(Math.Max(1, (int)n.W), Math.Max(1, (int)n.H), SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var c = new SKCanvas(bmp))
            {
                c.Clear(SKColors.Transparent);
                // The source window is scaled onto the whole target bitmap.
                c.DrawBitmap(frame, src, new SKRect(0, 0, bmp.Width, bmp.Height));
                var prev = n.Image;
                n.Image = bmp;
                // The old image is disposed only when nothing else still refers to it: not the
                // strip, not another frame, and not the rest or pressed image.
                if (prev != null && prev != frame && !n.Frames.Contains(prev) && prev != n.RestImage && prev != n.PressedImage) { prev.Dispose(); }
            }
        }
        // running_txt: the callback returns one string per visible row from the first
        // visible item; rows are joined with \n
        if (IsCb(n.ValueCallback))
        {
            var rows = new List<string>();
            // Rows start at the same floored position as the image window, so pos 4.2 with 2 rows
            // calls the callback with 4 and then 5.
            int first = (int)Math.Floor(pos);
            for (int i = 0; i < n.VisibleItems; i++)
            {
                // A nil return becomes an empty row, so the number of lines always equals
                // VisibleItems.
                var row = CallRet(n.ValueCallback, Num(first + i));
                rows.Add(row.Type != DataType.Nil
                    ? row.CastToString() ?? "" : "");
            }
            n.Text = string.Join("\n", rows);
        }
    }

    // ---- instrument_get (§7) ----
    private DynValue InstrumentGet(CallbackArguments args)
    {
        // Creates a property bag of kind "instrument" holding the uuid and the offset cut down to
        // an integer. The bag id comes from the shared _hwSeq counter.
        string uuid = Str(args, 0);
        int offset = (int)D(args, 1);
        var id = ++_hwSeq;
        _bags[id] = new PropBag { Kind = "instrument" };
        _bags[id].Props["uuid"] = uuid;
        _bags[id].Props["offset"] = offset;
        return Num(id);
    }

    private DynValue ViewportShape(CallbackArguments args)
    {
        // An unknown node id returns nil without calling the callback.
        if (!_host.Scene.TryGet(Id(args, 0), out var n)) { return DynValue.Nil; }
        var cb = LastFunction(args);
        var oldPath = _path;
        _path = new SKPath();
        // SafeCall is used so that a failing callback still lets the old path be restored below.
        SafeCall(cb); // the callback draws vector commands into the fresh path
        n.Shape = _path;
        _path = oldPath;
        return DynValue.Nil;
    }

    // ---- sound_* (§9.6) ----
    private DynValue SoundAdd(CallbackArguments args)
    {
        // Volume defaults to 1 when argument 1 is absent.
        int id = ++_hwSeq;
        _sounds[id] = new SoundItem { File = Str(args, 0), Volume = (float)D(args, 1, 1) };
        return Num(id);
    }

    /// <summary>
    /// Stores the loop and playing flags even when the playback call fails.
    /// </summary>
    private DynValue SoundSet(CallbackArguments args, bool loop, bool playing)
    {
        if (_sounds.TryGetValue(Id(args, 0), out var s))
        {
            s.Loop = loop;
            s.Playing = playing;
            if (playing)
            {
                // A play failure is logged instead of being raised into the script; stopping is
                // not wrapped this way.
                try { Live.Audio.Play(Resolve(s.File), s.Volume, loop); }
                catch (Exception ex) { _host.Log.Add("sound: " + ex.Message); }
            }
            else
            {
                Live.Audio.Stop(Resolve(s.File));
            }
        }
        return DynValue.Nil;
    }

    private DynValue SoundVolume(CallbackArguments args)
    {
        // An unknown sound id reports volume 0.
        if (!_sounds.TryGetValue(Id(args, 0), out var s)) { return Num(0); }
        // With a second argument this sets the volume and pushes it to the playing sound; either
        // way the current volume is returned.
        if (args.Count > 1)
        {
            s.Volume = (float)D(args, 1);
            Live.Audio.Volume(Resolve(s.File), s.Volume);
        }
        return Num(s.Volume);
    }

    // ---- static_data_load (§9.1): CSV rows or JSON become a table that is passed to the
    // last function argument and returned. ----
    private DynValue StaticDataLoad(CallbackArguments args)
    {
        // The callback and the return value get the same table, so changes made by the callback
        // show in the returned table.
        DynValue cb = LastFunction(args);
        Table rows = new Table(_host.Script);
        try
        {
            string path = Str(args, 0);
            string text;
            bool json;
            // The first source is TryReadDataFile; disk comes only if that fails.
            if (TryReadDataFile(path, out var bytes, out var rel))
            {
                text = new StreamReader(new MemoryStream(bytes)).ReadToEnd();
                json = rel.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                try
                {
                    // The second source is the resolved path on disk. Only FileNotFoundException
                    // leads on to the pack lookup; other errors reach the outer catch.
                    string full = Resolve(path);
                    text = InstrumentFs.ReadAllText(full); json = full.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
                }
                catch (FileNotFoundException)
                {
                    // not on disk: look the file up in the pack payload
                    byte[]? packed = null; string packedRel = "";
                    // Each candidate key is tried as "resources/" + key, then the bare key, then
                    // "payload/" + key, and the first hit is used.
                    foreach (var candidate in NavPackPaths.PackKeys(path))
                    {
                        packed = ReadPacked("resources/" + candidate) ??
                                 ReadPacked(candidate) ??
                                 ReadPacked("payload/" + candidate);
                        if (packed != null) { packedRel = candidate; break; }
                    }
                    if (packed == null)
                    {
                        // optional probe files: deliver nil without a warning
                        if (NavPackPaths.IsOptionalProbe(path))
                        {
                            // Optional probe files that are missing give the callback nil and log
                            // nothing.
                            SafeCall(cb, DynValue.Nil);
                            return DynValue.Nil;
                        }
                        // A missing file that is not optional is written to both the host log and
                        // the debug output, tagged with the script location that called it.
                        var (at, line) = CallingLocation(path, quoted: true);
                        string msg = $"WARN - {at}:{line}: Static data file '{path}' not " +
                                     "found in resource folder";
                        _host.Log.Add(msg);
                        LuaDebugHub.Output(msg);
                        string missingRel = path.TrimStart('/', '\\').Replace('\\', '/');
                        // The missing file is recorded only when a data pack is declared for this
                        // instrument's uuid.
                        if (DataPack.Declared(_host.Info.Uuid) != null) { _host.RecordMissing("file:" + missingRel); }
                        SafeCall(cb, DynValue.Nil);
                        return DynValue.Nil;
                    }
                    text = new StreamReader(new MemoryStream(packed)).ReadToEnd();
                    json = packedRel.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
                }
            }
            // JSON is chosen when either the resolved name or the requested path ends in ".json",
            // in any letter case.
            if (json)
            {
                using var doc = JsonDocument.Parse(text);
                FillTable(rows, doc.RootElement);
            }
            else
            {
                int r = 1;
                // A plain comma split with no quoting. Trailing newlines are trimmed first, so
                // "a,b\r\nc,d\r\n" gives {{"a","b"},{"c","d"}}. An empty file gives one row
                // holding one empty field.
                foreach (string raw in text.TrimEnd('\r', '\n').Split('\n'))
                {
                    Table row = new Table(_host.Script);
                    int f = 1;
                    foreach (string field in raw.TrimEnd('\r').Split(','))
                    { row[f++] = field; }
                    rows[r++] = row;
                }
            }
        }
        catch (Exception ex) { _host.Log.Add("static_data_load: " + ex.Message); }
        // After an exception the callback still runs, with whatever rows were filled before the
        // failure.
        SafeCall(cb, DynValue.NewTable(rows));
        return DynValue.NewTable(rows);
    }

    /// <summary>
    /// Object members become string keys and array items become keys 1, 2, 3…. A scalar root leaves
    /// the table empty.
    /// </summary>
    private static void FillTable(Table table, JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in el.EnumerateObject()) { table.Set(prop.Name, JsonTo(table.OwnerScript, prop.Value)); }
        }
        else if (el.ValueKind == JsonValueKind.Array)
        {
            int i = 1;
            foreach (JsonElement item in el.EnumerateArray()) { table.Set(i++, JsonTo(table.OwnerScript, item)); }
        }
    }

    /// <summary>
    /// JSON null and any other kind not listed become nil. A number that TryGetDouble cannot read
    /// becomes 0.
    /// </summary>
    private static DynValue JsonTo(Script script, JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.String:
                return DynValue.NewString(el.GetString());
            case JsonValueKind.Number:
                return DynValue.NewNumber(el.TryGetDouble(out double d) ? d : 0);
            case JsonValueKind.True:
                return DynValue.True;
            case JsonValueKind.False:
                return DynValue.False;
            case JsonValueKind.Object:
            case JsonValueKind.Array:
                Table t = new Table(script);
                FillTable(t, el);
                return DynValue.NewTable(t);
        }
        return DynValue.Nil;
    }

    // ---- grp_* / group_* (§9.7) ----
    // Group ids live in their own range above node ids.
    private DynValue GroupAdd(CallbackArguments args)
    {
        // Group ids are the fixed offset plus the next shared counter value; _hwSeq at 41 gives
        // group 100042.
        const int base_ = 100000;
        var g = new NodeGroup();
        for (int i = 0; i < args.Count; i++)
        {
            // Every number argument becomes a member, and arguments of other types are skipped.
            if (args.TypeAt(i) == DataType.Number) { g.Ids.Add((int)args[i].Number); }
        }
        int id = base_ + ++_hwSeq;
        _groups[id] = g;
        return Num(id);
    }

    private DynValue GroupObj(CallbackArguments args, bool add)
    {
        if (!_groups.TryGetValue(Id(args, 0), out var g)) { return DynValue.Nil; }
        // Starts at 1 because argument 0 is the group id; arguments that are not numbers are
        // skipped.
        for (int i = 1; i < args.Count; i++)
        {
            if (args.TypeAt(i) != DataType.Number) { continue; }
            int id = (int)args[i].Number;
            if (add)
            {
                // An id already in the group is not added a second time.
                if (!g.Ids.Contains(id)) { g.Ids.Add(id); }
                // A group with a set visibility applies it to members that join later.
                if (g.Visible is { } members && _host.Scene.TryGet(id, out var joined)) { joined.Visible = members; }
            }
            else
            {
                // A removed member keeps whatever visibility the group last gave it.
                g.Ids.Remove(id);
            }
        }
        return DynValue.Nil;
    }

    private DynValue GroupFlag(CallbackArguments args, bool visible)
    {
        if (!_groups.TryGetValue(Id(args, 0), out var g)) { return DynValue.Nil; }
        // A missing flag counts as on. The result is visible && on, so the hide form always hides,
        // and the show form with a false flag also hides.
        bool on = args.Count < 2 || B(args, 1);
        SetGroupVisible(g, visible && on);
        return DynValue.Nil;
    }

    /// <summary>Visibility lands on every member AND remembers the state, so members added after
    /// the call take it over too.</summary>
    private void SetGroupVisible(NodeGroup group, bool visible)
    {
        group.Visible = visible;
        foreach (int id in group.Ids)
        {
            // Ids that the scene no longer holds are skipped but stay in the group.
            if (_host.Scene.TryGet(id, out var n)) { n.Visible = visible; }
        }
    }

    /// <summary>Sets every member's rotation to the given angle at once.</summary>
    private DynValue GroupRotate(CallbackArguments args)
    {
        if (!_groups.TryGetValue(Id(args, 0), out var g)) { return DynValue.Nil; }
        // Sets Rotation right away, with no animation and no pivot change, and leaves
        // TargetRotation as it is.
        float deg = (float)D(args, 1);
        foreach (int id in g.Ids)
        {
            if (_host.Scene.TryGet(id, out var n)) { n.Rotation = deg; }
        }
        return DynValue.Nil;
    }

    /// <summary>node_set_position / node_set_size / grp_set_position: with an animation
    /// argument the settled rect glides there.</summary>
    private DynValue MoveNode(CallbackArguments args)
    {
        int id = Id(args, 0);
        float x = (float)D(args, 1), y = (float)D(args, 2);
        // Animation settings are read from position 3 onward.
        var anim = ParseAnim(args, 3);
        // grp_set_position: the DELTA applies (members keep their spread).
        if (_groups.TryGetValue(id, out var g))
        {
            // Only the change is applied. A group at (10,10) moved to (30,5) gives dx 20, dy −5,
            // so a member at (12,40) goes to (32,35).
            float dx = x - g.X, dy = y - g.Y; g.X = x; g.Y = y;
            foreach (int memberId in g.Ids)
            {
                if (!_host.Scene.TryGet(memberId, out var m)) { continue; }
                // A member that is still animating starts from its target, so quick repeated group
                // moves add up from where it is heading.
                float mx = float.IsNaN(m.TargetX) ? m.X : m.TargetX;
                float my = float.IsNaN(m.TargetY) ? m.Y : m.TargetY;
                if (anim.Animate) { m.MoveAnim = anim.Settings; m.TargetX = mx + dx; m.TargetY = my + dy; }
                else
                {
                    // A snap clears all four pending targets, so an animation in progress cannot
                    // pull the member back.
                    m.TargetX = m.TargetY = m.TargetW = m.TargetH = float.NaN;
                    m.X = mx + dx; m.Y = my + dy;
                }
            }
            return DynValue.Nil;
        }
        return Node(args, n =>
        {
            // An argument that is absent or not a number keeps the node's current value for that
            // coordinate or size.
            float nx = IsNum(args, 1) ? x : n.X, ny = IsNum(args, 2) ? y : n.Y;
            float nw = IsNum(args, 3) ? (float)D(args, 3) : n.W, nh = IsNum(args, 4) ? (float)D(args, 4) : n.H;
            if (anim.Animate) { n.MoveAnim = anim.Settings; n.TargetX = nx; n.TargetY = ny; n.TargetW = nw; n.TargetH = nh; }
            else { n.TargetX = n.TargetY = n.TargetW = n.TargetH = float.NaN; n.X = nx; n.Y = ny; n.W = nw; n.H = nh; }
        });
    }

    /// <summary>node_set_rotation / grp_set_rotation / map_rotate / map_nav_canvas_layer_set_rotation:
    /// an optional pivot point (NaN until set) and an optional animation glide the rotation to
    /// its new value.</summary>
    private DynValue RotateNode(CallbackArguments args)
    {
        int id = Id(args, 0);
        float deg = (float)D(args, 1);
        // Animation settings are read from position 2 onward, the same positions as the optional
        // pivot.
        var anim = ParseAnim(args, 2);
        // An anchor is taken only when positions 2 and 3 are both nil or numbers.
        bool anchorGiven = args.Count > 3
            && args.TypeAt(2) is DataType.Nil or DataType.Number && args.TypeAt(3) is DataType.Nil or DataType.Number;
        // A nil pivot coordinate becomes NaN, so passing nil clears a pivot that was set before.
        float ax = IsNum(args, 2) ? (float)D(args, 2) : float.NaN;
        float ay = IsNum(args, 3) ? (float)D(args, 3) : float.NaN;
        // Shared by the node and group paths, so every group member gets the same pivot and
        // animation.
        void Apply(SceneNode n)
        {
            // settled rotation snaps; an animation glides to it
            if (anchorGiven) { n.AnchorX = ax; n.AnchorY = ay; }
            if (anim.Animate) { n.RotateAnim = anim.Settings; n.TargetRotation = deg; }
            else { n.TargetRotation = float.NaN; n.Rotation = deg; }
        }
        // A group id rotates each member that the scene still holds, and returns nil.
        if (_groups.TryGetValue(id, out var g))
        {
            foreach (int memberId in g.Ids)
            {
                if (_host.Scene.TryGet(memberId, out var n)) { Apply(n); }
            }
            return DynValue.Nil;
        }
        return Node(args, Apply);
    }

    private DynValue OpacityNode(CallbackArguments args)
    {
        // Opacity defaults to 1 and is kept to 0..1, so 1.4 becomes 1 and −0.2 becomes 0.
        float target = (float)Math.Clamp(D(args, 1, 1), 0.0, 1.0);
        var anim = ParseAnim(args, 2);
        return Node(args, n =>
        {
            // node_set_opacity glides from the current opacity
            if (anim.Animate) { n.OpacityAnim = anim.Settings; n.TargetOpacity = target; }
            else { n.TargetOpacity = float.NaN; n.Opacity = target; }
        });
    }
}
