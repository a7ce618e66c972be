/*
 * Connects script calls to hardware peripherals and other live services. Character displays,
 * stepper motors, button matrices and message ports get a bus id, and their state is declared to
 * the hardware bus as space-separated text lines keyed by that id; incoming event lines are parsed
 * back into script callbacks. The file also covers named subscriptions, external writes and
 * commands, navigation queries returned as 1-based script tables, and gradient or image fills of
 * the current drawing path. Fills need both _drawCanvas and _path to be set, and a completed fill
 * clears _path. Variable and subscription storage switches between per-instance and shared
 * collections through Isolated.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using InstrumentStudio.Core.Scripting;
using SkiaSharp;

namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>
/// A managed instrument's VELTEVIK API.
/// </summary>
public sealed partial class VELTEVIKRuntime
{
    /// <summary>
    /// Vars and Subs read this flag on every access, so values stored before it is flipped are left
    /// in the other collection and can no longer be seen.
    /// </summary>
    public bool Isolated { get; set; }
    private Dictionary<string, object?> Vars => Isolated ? _isoVars : SiVars;
    private List<(string[] Names, System.Action Deliver)> Subs => Isolated ? _isoSubs : SiSubs;

    private DynValue HwChrAdd(CallbackArguments args)
    {
        // The driver name has its spaces turned into underscores so it stays a single token in the
        // command line, e.g. " MAX 7219 " becomes "MAX_7219".
        var node = NewHw("hw_chr_display_add", "", out int id);
        node.Text = Str(args, 0, "MAX7219").Trim().Replace(' ', '_');
        node.Steps = Math.Max(1, (int)D(args, 1, 1)); // daisy-chain length
        // Later TXT and BRT lines are addressed by this bus id, and the text and brightness
        // helpers send nothing for a node whose BusId is 0.
        node.BusId = HardwareBus.NextBusId();
        var (pins, board) = HwPins(args, 2);
        node.Pins.AddRange(pins);
        // The first pin decides which board later commands for this node go to, through SplitPin.
        node.Pin = pins.FirstOrDefault() ?? "";
        // The first argument is the key the line is declared under; text and brightness use longer
        // keys that include the display and line, so each has its own declared entry.
        Live.Hardware.Declare($"CHR {node.BusId}", board,
            $"CHR {node.BusId} ADD {node.Text} {node.Steps} {Gpios(pins)}");
        return Num(id);
    }

    private static void HwChrText(HwNode n, int display, int line, string text)
    {
        if (n.BusId == 0) return;
        var board = n.Pin.Length > 0 ? HardwareBus.SplitPin(n.Pin).Board : null;
        Live.Hardware.Declare($"CHR {n.BusId} TXT {display} {line}", board,
            $"CHR {n.BusId} TXT {display} {line} {HardwareBus.Escape(text)}");
    }

    private static void HwChrBrightness(HwNode n, int display, double brightness)
    {
        if (n.BusId == 0) return;
        var board = n.Pin.Length > 0 ? HardwareBus.SplitPin(n.Pin).Board : null;
        // Brightness is clamped to 0..1 and scaled to 0..15 with Math.Round's round-half-to-even,
        // e.g. 0.5 gives 7.5 and then 8, while 0.3 gives 4.5 and then 4.
        var hw = (int)Math.Round(Math.Clamp(brightness, 0, 1) * 15);
        Live.Hardware.Declare($"CHR {n.BusId} BRT {display}", board,
            $"CHR {n.BusId} BRT {display} {hw}");
    }

    private DynValue HwStepperAdd(CallbackArguments args)
    {
        var node = NewHw("hw_stepper_motor_add", "", out int id);
        node.Text = Str(args, 0, "STEP_DIR").Trim().Replace(' ', '_');
        // Steps defaults to 200 and never drops below 1, because positions are multiplied by it.
        // Frequency defaults to 10 and never drops below 0.1.
        node.Steps = Math.Max(1, (int)D(args, 1, 200));
        node.Frequency = Math.Max(0.1, D(args, 2, 10));
        node.BusId = HardwareBus.NextBusId();
        var (pins, board) = HwPins(args, 3);
        node.Pins.AddRange(pins);
        node.Pin = pins.FirstOrDefault() ?? "";
        Live.Hardware.Declare($"STEP {node.BusId}", board,
            $"STEP {node.BusId} ADD {node.Text} {node.Steps} {node.Frequency.ToString("0.##", CultureInfo.InvariantCulture)} {Gpios(pins)}");
        return Num(id);
    }

    /// <summary>The carrier board segment of a node's pin(s).</summary>
    private static string? HwBoard(HwNode n) =>
        n.Pin.Length > 0 ? HardwareBus.SplitPin(n.Pin).Board : null;

    private static void HwStepperCalibrate(HwNode n, double position)
    {
        if (n.BusId == 0) return;
        // Calibration goes out once through SendLine and is not declared as state. The position is
        // scaled by Steps and rounded, e.g. 0.25 with 200 steps sends 50.
        Live.Hardware.SendLine(HwBoard(n), $"STEP {n.BusId} CAL {(long)Math.Round(position * n.Steps)}");
    }

    private static void HwStepperPosition(HwNode n, double position, string direction)
    {
        if (n.BusId == 0) return;
        // The unscaled position is stored so HwRead returns the value the script passed in.
        n.Value = position;
        // Unrecognised directions, including an empty string, fall back to FASTEST.
        var dir = direction.Trim().ToUpperInvariant() switch
        {
            "CW" or "CLOCKWISE" => "CW",
            "CCW" or "COUNTERCLOCKWISE" or "COUNTER_CLOCKWISE" => "CCW",
            "DIRECT" or "ABSOLUTE" => "DIRECT",
            _ => "FASTEST",
        };
        Live.Hardware.Declare($"STEP {n.BusId} POS", HwBoard(n),
            $"STEP {n.BusId} POS {(long)Math.Round(position * n.Steps)} {dir}");
    }

    private static void HwStepperSpeed(HwNode n, double rpm)
    {
        if (n.BusId == 0) return;
        // The speed replaces the Frequency that was set at add time, with the same 0.1 floor.
        n.Frequency = Math.Max(0.1, rpm);
        Live.Hardware.Declare($"STEP {n.BusId} RPM", HwBoard(n),
            $"STEP {n.BusId} RPM {n.Frequency.ToString("0.##", CultureInfo.InvariantCulture)}");
    }

    private DynValue HwButtonArrayAdd(CallbackArguments args)
    {
        var node = NewHw("hw_button_array_add", "", out int id);
        // Rows and columns are at least 1 each, so the expected pin count is at least 2.
        int rows = Math.Max(1, (int)D(args, 0, 1));
        int cols = Math.Max(1, (int)D(args, 1, 1));
        var funcs = Functions(args);
        node.Pressed = funcs.Count > 0 ? funcs[0] : null;
        node.Released = funcs.Count > 1 ? funcs[1] : null;
        node.BusId = HardwareBus.NextBusId();
        var (pins, board) = HwPins(args, 2);
        node.Pins.AddRange(pins);
        node.Pin = pins.FirstOrDefault() ?? "";
        // A wrong pin count is only logged, and the array is still bound and declared.
        if (pins.Count != rows + cols)
            _host.Log.Add($"hw_button_array_add: expected {rows + cols} pins (rows then columns), got {pins.Count}");
        // Typed events: "BA <id> <row> <col> 1|0".
        Live.Hardware.BindKey($"BA {node.BusId}", line =>
        {
            // An event such as "BA 3 2 1 1" gives row 2, column 1, pressed. Lines with fewer than
            // five fields or a non-numeric row or column are ignored.
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 5 || !int.TryParse(f[2], out int row) || !int.TryParse(f[3], out int col)) return;
            // Any state other than "1" counts as a release.
            bool pressed = f[4] == "1";
            node.Value = pressed ? 1 : 0;
            var cb = pressed ? node.Pressed : node.Released;
            // The press or release callback gets the row and column exactly as they were received.
            if (IsCb(cb)) SafeCall(cb!, Num(row), Num(col));
        });
        Live.Hardware.Declare($"BA {node.BusId}", board,
            $"BA {node.BusId} ADD {rows} {cols} {Gpios(pins)}");
        return Num(id);
    }

    private DynValue HwMessagePortAdd(CallbackArguments args)
    {
        var node = NewHw("hw_message_port_add", Str(args, 0, ""), out int id);
        node.Pressed = LastFunction(args);
        // Without a pin, no listener is bound, but the id is still returned so the script can keep
        // using it.
        if (node.Pin.Length == 0) return Num(id);
        Live.Hardware.BindKey("MSG " + node.Pin, line =>
        {
            // The line is split into at most five fields so a payload containing spaces stays
            // whole, e.g. "MSG p 2 STRING hello world" gives client 2, kind STRING and text "hello
            // world".
            var f = line.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 3 || !int.TryParse(f[2], out int client)) return;
            // A missing kind becomes NIL, which PayloadValue turns into nil.
            var kind = f.Length > 3 ? f[3] : "NIL";
            var text = f.Length > 4 ? HardwareBus.Unescape(f[4]) : "";
            node.Text = text;
            if (IsCb(node.Pressed)) SafeCall(node.Pressed!, Num(client), PayloadValue(kind, text));
        });
        return Num(id);
    }

    /// <summary>
    /// An unknown id reads as 0, not nil.
    /// </summary>
    private DynValue HwRead(CallbackArguments args) =>
        _hw.TryGetValue(Id(args, 0), out var n) ? Num(n.Value) : Num(0);

    private DynValue SubscribeNamedBag(string name, CallbackArguments args)
    {
        var sub = Str(args, 0, "");
        var cb = LastFunction(args);
        // Subscriptions are keyed "name:sub" and duplicates are kept, so the same callback added
        // twice runs twice in FireNamed.
        if (!_namedSubs.TryGetValue(name + ":" + sub, out var list))
            _namedSubs[name + ":" + sub] = list = new();
        list.Add((sub, cb));
        // ext_variable_subscribe also listens for values published to that external variable.
        if (name.StartsWith("ext_variable", StringComparison.Ordinal))
            Live.Ext.Listen(sub, v => SafeCall(cb, ToDyn(v)));
        // Element-level subscription when targeting an element object.
        if (_bags.TryGetValue(Id(args, 0), out var bag))
            bag.Subs.Add((Str(args, 1, sub), cb));
        return DynValue.Nil;
    }

    private DynValue FireNamed(string key)
    {
        // Callbacks run in the order they were added and get no arguments. An unknown key does
        // nothing.
        if (_namedSubs.TryGetValue(key, out var list))
            foreach (var (_, cb) in list)
                SafeCall(cb);
        return DynValue.Nil;
    }

    private DynValue ExtWrite(CallbackArguments args)
    {
        var key = Str(args, 0, "") + ":" + Str(args, 1, "");
        // The value comes from argument 3 when four or more arguments are given, from argument 2
        // when there are exactly three, and is null otherwise.
        var value = args.Count > 3 ? args[3].ToObject() : args.Count > 2 ? args[2].ToObject() : null;
        _host.Bus.Write(key, value);
        Live.Ext.Publish(Str(args, 0, ""), Str(args, 1, ""), value);
        return DynValue.Nil;
    }

    private DynValue NavQuery(string name, CallbackArguments args)
    {
        var cb = LastFunction(args);
        var type = Str(args, 0, "");
        // An unknown type is logged only the first time it is seen. The callback is still
        // scheduled with nil, and an empty table is returned.
        if (!NavTypes.Contains(type))
        {
            if (_warnedNavTypes.Add(type))
            {
                var (file, line) = CallingLocation(type, true);
                var warning = $"ERROR - {file}:{line}: Unknown NAV type: {type}";
                _host.Log.Add(warning);
                LuaDebugHub.Output(warning);
            }
            if (IsCb(cb)) Later(cb!, DynValue.Nil);
            return DynValue.NewTable(new Table(_host.Script));
        }
        var rows = NavRows(name, args);
        if (IsCb(cb)) Later(cb!, rows);
        return rows;
    }

    private DynValue NavRows(string name, CallbackArguments args)
    {
        var t = new Table(_host.Script);
        // Nearest defaults to 10 results and radius to 20. Any other name does a lookup with three
        // string arguments.
        var rows = name switch
        {
            "nav_get_nearest" => Live.Nav.Nearest(
                Str(args, 0, ""), D(args, 1, 0), D(args, 2, 0), (int)D(args, 3, 10)),
            "nav_get_radius" => Live.Nav.Radius(
                Str(args, 0, ""), D(args, 1, 0), D(args, 2, 0), D(args, 3, 0), (int)D(args, 4, 20)),
            _ => Live.Nav.Lookup(Str(args, 0, ""), Str(args, 1, ""), Str(args, 2, "")),
        };

        // The rows are stored from index 1 so scripts can walk them as an ordinary array.
        int i = 1;
        foreach (var row in rows)
        {
            var rt = new Table(_host.Script);
            foreach (var kv in row) rt[kv.Key] = kv.Value;
            t[i++] = rt;
        }
        return DynValue.NewTable(t);
    }

    private DynValue ControllerList()
    {
        var t = new Table(_host.Script);
        int i = 1;
        foreach (var n in Live.Joysticks.List()) t[i++] = n;
        return DynValue.NewTable(t);
    }

    private DynValue PanelProp(CallbackArguments args)
    {
        switch (Str(args, 0, ""))
        {
            // "name" and "type" both return the instrument type. Unknown keys return nil.
            case "width": return Num(_host.Info.PrefWidth);
            case "height": return Num(_host.Info.PrefHeight);
            case "author": return DynValue.NewString(_host.Info.Author);
            case "name":
            case "type": return DynValue.NewString(_host.Info.Type);
            case "uuid": return DynValue.NewString(_host.Info.Uuid);
            default: return DynValue.Nil;
        }
    }

    /// <summary>Keep a script-written value in the element's property bag.</summary>
    private DynValue Remember(int id, string key, object? value)
    {
        // A bag is created the first time an id is written, so any id can hold properties.
        if (!_bags.TryGetValue(id, out var bag))
            _bags[id] = bag = new PropBag();
        bag.Props[key] = value;
        return DynValue.Nil;
    }

    // _fill_img(file, x, y, w, h, opacity): clip to the current _path, draw
    // the image scaled to the given rect, then clear _path.
    private DynValue FillImage(CallbackArguments args)
    {
        // Without a canvas or path nothing is drawn and the path is left untouched.
        if (_drawCanvas is null || _path is null) return DynValue.Nil;
        bool ok = false;
        try
        {
            using var bmp = DecodeBitmapQuiet(Str(args, 0, ""));
            if (bmp is null)
            {
                _host.Log.Add("_fill_img: decode failed");
                return DynValue.Nil;
            }
            // Save and Restore limit the clip to this one draw, so later drawing is not clipped to
            // the path.
            _drawCanvas.Save();
            _drawCanvas.ClipPath(_path, SKClipOperation.Intersect);
            // Width and height default to the bitmap's own size, so leaving them out draws it
            // unscaled.
            var dst = new SKRect(
                (float)D(args, 1, 0), (float)D(args, 2, 0),
                (float)(D(args, 1, 0) + D(args, 3, bmp.Width)),
                (float)(D(args, 2, 0) + D(args, 4, bmp.Height)));
            // Opacities above 1 are taken as 0-255 alpha values.
            var op = D(args, 5, 1);
            // For example 0.5 gives 127.5, which is cut to 127; 1 gives 255; 200 is taken as alpha
            // 200; values below 0 clamp to 0.
            byte a = (byte)Math.Clamp(op > 1 ? op : op * 255, 0, 255);
            using var paint = new SKPaint { IsAntialias = true, Color = new SKColor(255, 255, 255, a) };
            _drawCanvas.DrawBitmap(bmp, dst, paint);
            _drawCanvas.Restore();
            ok = true;
        }
        catch (Exception ex)
        {
            _host.Log.Add("_fill_img: " + ex.Message);
        }
        // Reached both after a successful draw and after an exception, so the path is cleared in
        // either case.
        _path.Reset();
        return ok ? DynValue.True : DynValue.Nil;
    }

    // _fill_linear(x1,y1,x2,y2,start,stop) — fill the current _path with a
    // linear gradient between the two color stops, then clear _path. Only drawn
    // when a canvas is live.
    private DynValue FillLinear(CallbackArguments args)
    {
        // Passing null positions spreads the two colour stops evenly from the start point to the
        // end point.
        return FillShader(SKShader.CreateLinearGradient(
            new SKPoint((float)D(args, 0, 0), (float)D(args, 1, 0)),
            new SKPoint((float)D(args, 2, 0), (float)D(args, 3, 0)),
            new[] { ParseColor(Str(args, 4, "#ffffff")), ParseColor(Str(args, 5, "#000000")) },
            null, SKShaderTileMode.Clamp));
    }

    // _fill_radial: fill the current _path with a radial gradient around
    // (cx, cy), then clear _path the same way _fill_linear does.
    private DynValue FillRadial(CallbackArguments args)
    {
        // The radius is argument 3 if given, otherwise argument 2, otherwise 10.
        return FillShader(SKShader.CreateRadialGradient(
            new SKPoint((float)D(args, 0, 0), (float)D(args, 1, 0)),
            (float)D(args, 3, D(args, 2, 10)),
            new[] { ParseColor(Str(args, 4, "#ffffff")), ParseColor(Str(args, 5, "#000000")) },
            new[] { 0f, 1f }, SKShaderTileMode.Clamp));
    }

    // _fill_box(x, y, w, h, ..., start, stop): radial fill centred on the rect
    // and spanning it.
    private DynValue FillBox(CallbackArguments args)
    {
        // For (10, 20, 40, 30) the centre is (30, 35) and the radius is 40, the longer side. The
        // colours come from arguments 6 and 7.
        return FillShader(SKShader.CreateRadialGradient(
            new SKPoint((float)(D(args, 0, 0) + D(args, 2, 0) / 2), (float)(D(args, 1, 0) + D(args, 3, 0) / 2)),
            (float)Math.Max(D(args, 2, 0), D(args, 3, 0)),
            new[] { ParseColor(Str(args, 6, "#ffffff")), ParseColor(Str(args, 7, "#000000")) },
            null, SKShaderTileMode.Clamp));
    }

    private DynValue FillShader(SKShader? shader)
    {
        if (_drawCanvas is null || _path is null)
        {
            // The shader is disposed even when nothing is drawn, because no one else holds it.
            shader?.Dispose();
            return DynValue.Nil;
        }
        // The shared fill paint gets the gradient only for this draw, and its previous shader is
        // put back afterwards so plain fills are not affected.
        var saved = _fill!.Shader;
        _fill.Shader = shader;
        _drawCanvas.DrawPath(_path, _fill);
        _fill.Shader = saved;
        shader?.Dispose();
        _path.Reset();
        return DynValue.Nil;
    }

    private DynValue MessagePortSend(CallbackArguments args)
    {
        // The message is sent only for a known node that has a pin. The type defaults to STRING
        // and is upper-cased.
        if (_hw.TryGetValue(Id(args, 0), out var n) && n.Pin.Length > 0)
            Live.Hardware.Message(n.Pin, (int)D(args, 1, 0), Str(args, 2, "STRING").ToUpperInvariant(), PayloadText(Arg(args, 3)));
        return DynValue.Nil;
    }

    /// <summary>VELTEVIK payloads are strings; tables join their values with commas.</summary>
    private static string PayloadText(DynValue v) => v.Type switch
    {
        DataType.Nil => "",
        DataType.Boolean => v.Boolean ? "1" : "0",
        DataType.Number => v.Number.ToString(CultureInfo.InvariantCulture),
        DataType.Table => string.Join(",", v.Table.Values.Select(PayloadText)),
        _ => v.CastToString() ?? "",
    };

    /// <summary>Typed callback payload: scalars by their VELTEVIK type, "T[]" tables per type.</summary>
    private DynValue PayloadValue(string type, string payload)
    {
        // Text that cannot be parsed as a number becomes 0, not an error.
        double Parse(string t) => double.TryParse(t.Trim(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var d) ? d : 0;
        switch (type = type.ToUpperInvariant())
        {
            case "NIL" or "": return DynValue.Nil;
            // For "FLOAT[]" and the payload "1.5,,x", the result is {1.5, 0}: empty parts are
            // skipped and "x" parses as 0.
            case var _ when type.EndsWith("[]", StringComparison.Ordinal):
            {
                var t = new Table(_host.Script);
                int i = 1;
                foreach (var part in payload.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    t[i++] = Parse(part);
                return DynValue.NewTable(t);
            }
            // Any type not listed here, such as STRING, is passed on as text.
            case "INT" or "INT32" or "BYTE" or "FLOAT" or "DOUBLE": return Num(Parse(payload));
            default: return DynValue.NewString(payload);
        }
    }

    private DynValue FiAdd(CallbackArguments args)
    {
        // Ids come from the same counter that AddController uses.
        int id = ++_hwSeq;
        int address = (int)D(args, 0, 0);
        var type = Str(args, 1, "");
        _bags[id] = new PropBag { Kind = "fi" };
        _bags[id].Props["address"] = address;
        _bags[id].Props["type"] = type;
        Live.Fi.Add(id, address, type);
        return Num(id);
    }

    private DynValue FiSet(CallbackArguments args)
    {
        // The bag is updated first. The change is then forwarded to the device only when the bag
        // holds an address, which FiAdd stores.
        BagPropSet(args);
        if (_bags.TryGetValue(Id(args, 0), out var b) && b.Props.TryGetValue("address", out var a))
            Live.Fi.Set(Convert.ToInt32(a, System.Globalization.CultureInfo.InvariantCulture),
                Str(args, 1, ""), args.Count > 2 ? args[2].ToObject() : null);
        return DynValue.Nil;
    }

    private DynValue ExtCommand(CallbackArguments args)
    {
        var key = Str(args, 0, "") + ":" + Str(args, 1, "");
        // The command goes out externally first. Local subscribers registered under the same "a:b"
        // key then run through FireNamed.
        Live.Ext.Command(Str(args, 0, ""), Str(args, 1, ""));
        // Also fire the local subscribers registered for this command.
        return FireNamed(key);
    }

    // ---- device kinds ------------------------------------------------------------------
    private DynValue DeviceAdd(CallbackArguments args)
    {
        // The element bag is created before the device is opened, so the id exists even if opening
        // fails.
        int n = BagAdd("device", args);
        Live.Ext.OpenDevice(Str(args, 0, ""));
        return Num(n);
    }

    private DynValue VideoSet(CallbackArguments args)
    {
        // The key is kept in the bag even when no scene node exists for the id. It is attached as
        // video only when a node is found.
        Remember(Id(args, 0), "key", Str(args, 1, ""));
        if (_host.Scene.TryGet(Id(args, 0), out var node))
            AttachVideo(Id(args, 0), node, Str(args, 1, ""), VideoCrop(args, 2));
        return DynValue.Nil;
    }

    // ---- graphic scenes (mesh / group / canvas) ------------------------------------------
    private DynValue SceneAdd(string name, CallbackArguments args)
    {
        int n = BagAdd(name, args);
        if (name == "scene_mesh_add")
            Live.Scenes.LoadMesh(n, ResolveQuiet(Str(args, 0, "")));
        return Num(n);
    }

    // scene_viewport_add: a canvas node sized to the instrument's scene.
    private DynValue SceneViewport(CallbackArguments args)
    {
        int n = BagAdd("scene_viewport", args);
        // The canvas bitmap is at least 1×1, so a zero-sized scene still gets a valid bitmap.
        var node = new SceneNode
        {
            Kind = "canvas",
            W = _host.Scene.Width, H = _host.Scene.Height,
            CanvasBitmap = new SKBitmap(Math.Max(1, _host.Scene.Width),
                Math.Max(1, _host.Scene.Height), SKColorType.Rgba8888, SKAlphaType.Premul),
        };
        _host.Scene.Add(node);
        // The node is added to the scene and bound before the first render, so that render can
        // draw into it.
        Live.Scenes.Bind(node);
        Live.Scenes.Render();
        return Num(n);
    }

    private DynValue SceneMove(string name, CallbackArguments args)
    {
        // The bag's stored transform is updated first, then the live scene is transformed with
        // three values and drawn again.
        BagMove(name, args);
        Live.Scenes.Transform(Id(args, 0), name,
            D(args, 1, 0), D(args, 2, 0), D(args, 3, 0));
        Live.Scenes.Render();
        return DynValue.Nil;
    }

    private DynValue AddController(CallbackArguments args)
    {
        // The returned id is not passed to the watcher. The callback gets the kind, the number and
        // the value of each event.
        int id = ++_hwSeq;
        var cb = LastFunction(args);
        Live.Joysticks.Watch(Str(args, 0, ""), (kind, num, val) =>
            SafeCall(cb, DynValue.NewString(kind), Num(num), Num(val)));
        return Num(id);
    }

    private string ResolveQuiet(string filename)
    {
        // Any failure to resolve falls back to the name as given.
        try { return Resolve(filename); } catch { return filename; }
    }

    /// <summary>Invoke a callback that is expected to produce a return value.</summary>
    private DynValue CallRet(DynValue cb, params DynValue[] values)
    {
        // Returns nil both when cb is not callable and when the call throws; in the second case
        // the message is logged.
        if (!IsCb(cb)) return DynValue.Nil;
        try { return _host.Script.Call(cb, values); }
        catch (Exception ex) { _host.Log.Add(ex.Message); return DynValue.Nil; }
    }

    /// <summary>Read a name out of the instrument's shared VELTEVIK store without a runtime.</summary>
    public static bool TryShared(string name, out object? value)
    {
        // A name that is stored with a null value counts as not found. An
        // InvalidOperationException from the lookup is turned into false rather than passed on.
        value = null;
        if (string.IsNullOrWhiteSpace(name)) return false;
        try { return SiVars.TryGetValue(name, out value) && value != null; }
        catch (InvalidOperationException) { value = null; return false; }
    }
}
