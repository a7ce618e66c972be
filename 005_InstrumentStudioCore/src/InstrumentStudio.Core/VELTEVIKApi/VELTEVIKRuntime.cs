/*
 * Implements script callbacks for animation arguments, rotation direction, piecewise-linear
 * interpolation, map and video canvases, property bags and hardware nodes. Map and video calls
 * create canvas scene nodes, and map state is kept in _maps under the scene id. Hardware nodes,
 * property bags and map layers all draw ids from the shared _hwSeq counter, so their ids never
 * collide with each other. Input nodes bind a feed delegate to a pin through Live.Hardware.Bind
 * and call the script callback through SafeCall. Output nodes store their value on the node and
 * then send a command line with Live.Hardware.Declare.
 */
using System.Globalization;
using InstrumentStudio.Core.Scripting;

namespace InstrumentStudio.Core.VELTEVIKApi;

public sealed partial class VELTEVIKRuntime
{
    /// <summary>
    /// Reads animation keywords from args starting at start, trimmed and uppercased. Unknown words
    /// and other types are skipped. For example, ("log", 0.8, "cw") gives smooth on, log on, time
    /// 0.8 and direction CW.
    /// </summary>
    private static AnimArgs ParseAnim(CallbackArguments args, int start)
    {
        var smooth = false;
        var log = false;
        var changed = false;
        var time = double.NaN;
        var direction = "DIRECT";

        for (var i = start; i < args.Count; i++)
        {
            var a = args[i];
            if (a.Type == DataType.String)
            {
                var word = a.String.Trim().ToUpperInvariant();
                switch (word)
                {
                    // A later keyword overrides an earlier one, so "LOG", "LINEAR" ends up linear.
                    case "LINEAR": smooth = true; log = false; changed = true; continue;
                    case "LOG": smooth = true; log = true; changed = true; continue;
                    // OFF turns smoothing off but leaves log as it was, and it still unlocks the
                    // time number that follows.
                    case "OFF": smooth = false; changed = true; continue;
                    case "DIRECT" or "CCW" or "CW" or "FASTEST" or "SLOWEST": direction = word; continue;
                    default: continue;
                }
            }
            // Only the first number that comes after a smoothing keyword counts as the time; a
            // number before any keyword is ignored.
            if (a.Type == DataType.Number && changed && double.IsNaN(time))
            {
                time = a.Number;
            }
        }

        if (double.IsNaN(time))
        {
            time = 0.5; // default time when none is given
        }

        // The time is clamped to 0..1, so 2 becomes 1 and -1 becomes 0.
        return new VELTEVIKRuntime.AnimArgs(smooth, new SceneAnim(log, Math.Clamp(time, 0, 1)), direction);
    }

    /// <summary>
    /// Returns the signed angle to add to from. DIRECT uses the raw difference, which may exceed a
    /// full turn; every other direction wraps into one turn.
    /// </summary>
    private static float RotationDelta(float from, float to, string direction)
    {
        if (direction == "DIRECT")
        {
            return to - from;
        }

        // C# % keeps the sign of the dividend, so the value is shifted by 360 and reduced again.
        // From 350 to 10: -340 % 360 = -340, +360 = 20, % 360 = 20.
        var delta = ((to - from) % 360f + 360f) % 360f;
        // Equal angles, or angles a full turn apart, give no motion in every mode rather than a
        // full 360 turn.
        if (delta == 0)
        {
            return 0;
        }

        // With delta 20: CW gives 20, CCW -340, FASTEST 20 and SLOWEST -340. At exactly 180, both
        // FASTEST and SLOWEST turn +180. Any unrecognised direction string takes the FASTEST
        // branch.
        return direction switch
        {
            "CW" => delta,
            "CCW" => delta - 360f,
            "SLOWEST" => delta < 180f ? delta - 360f : delta,
            _ => delta <= 180f ? delta : delta - 360f // FASTEST
        };
    }

    private static bool IsNum(CallbackArguments a, int i) => a.Count > i && a[i].Type == DataType.Number;

    /// <summary>
    /// Maps x through a curve given as a table of points. A value that is not a table, or a table
    /// with no usable points, returns x unchanged.
    /// </summary>
    private double InterpolateLinear(DynValue settings, double x)
    {
        if (settings.Type != DataType.Table)
        {
            return x;
        }
        var points = new List<(double X, double Y)>();
        foreach (var pair in settings.Table!.Pairs)
        {
            // Non-table entries are skipped. Named x/y keys win; a point without a numeric x key
            // is read positionally, and one with no numeric x at all is dropped.
            if (pair.Value.Type == DataType.Table)
            {
                var pt = pair.Value.Table!;
                var px = pt.Get("x");
                var py = pt.Get("y");
                if (px.Type != DataType.Number)
                {
                    px = pt.Get(1); // positional points: {x, y}
                    py = pt.Get(2);
                }
                if (px.Type == DataType.Number)
                {
                    points.Add((px.Number, py.Number));
                }
            }
        }
        if (points.Count == 0)
        {
            return x;
        }
        // Points are sorted by x, so the table may list them in any order.
        points.Sort((a, b) => a.X.CompareTo(b.X));
        // Outside the curve the end values hold. With points (0,0) and (10,100), x=-5 gives 0 and
        // x=12 gives 100.
        if (x <= points[0].X) return points[0].Y;
        if (x >= points[^1].X) return points[^1].Y;
        for (var i = 1; i < points.Count; i++)
        {
            // Stops at the first point whose x is at or above x. With (0,0),(10,100) and x=2.5,
            // t=0.25 and the result is 25.
            if (!(x > points[i].X))
            {
                var span = points[i].X - points[i - 1].X;
                // When two points share the same x, span is zero and the earlier point's y is
                // returned instead of dividing by zero.
                var t = span == 0 ? 0 : (x - points[i - 1].X) / span;
                return points[i - 1].Y + t * (points[i].Y - points[i - 1].Y);
            }
        }
        return points[^1].Y;

    }

    /// <summary>
    /// Arguments are x, y, width, height, tile source and zoom. Width and height are forced to at
    /// least 1 so the bitmap can be created, and the map is painted once right away.
    /// </summary>
    private DynValue MapAdd(CallbackArguments args)
    {
        var w = Math.Max(1, (int)D(args, 2, 200)); var h = Math.Max(1, (int)D(args, 3, 200));
        var node = new SceneNode { Kind = "canvas", X = (float)D(args, 0, 0), Y = (float)D(args, 1, 0), W = w, H = h, CanvasBitmap = new SkiaSharp.SKBitmap(w, h, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul) };
        var id = _host.Scene.Add(node);
        var map = new MapState { NodeId = id, Source = Str(args, 4, "osm"), Zoom = D(args, 5, 8) };
        _maps[id] = map;
        PaintMap(map);
        return Num(id);
    }
    /// <summary>
    /// Goto, zoom and base all ignore unknown ids and repaint after each change; a missing argument
    /// keeps the current value.
    /// </summary>
    private DynValue MapGoto(CallbackArguments args) { if (_maps.TryGetValue(Id(args, 0), out var m)) { m.Lat = D(args, 1, 0); m.Lon = D(args, 2, 0); PaintMap(m); } return DynValue.Nil; }
    private DynValue MapZoom(CallbackArguments args) { if (_maps.TryGetValue(Id(args, 0), out var m)) { m.Zoom = D(args, 1, m.Zoom); PaintMap(m); } return DynValue.Nil; }
    private DynValue MapBase(CallbackArguments args) { if (_maps.TryGetValue(Id(args, 0), out var m)) { m.Source = Str(args, 1, m.Source); PaintMap(m); } return DynValue.Nil; }
    /// <summary>
    /// A layer id comes from the shared counter and is not a scene node. It is added to the map's
    /// layer list only when the map exists.
    /// </summary>
    private DynValue MapLayer(string name, CallbackArguments args)
    {
        var id = ++_hwSeq;
        if (_maps.TryGetValue(Id(args, 0), out var map)) { map.Layers.Add((name, id)); }
        // For canvas layers, the last function argument is stored as the layer's callback so that
        // MapLayerDraw can later find it under the layer id.
        if (name.Contains("canvas") && _host.Scene.TryGet(Id(args, 0), out _)) { Remember(id, "callback", LastFunction(args)); }
        return Num(id);
    }
    private DynValue MapLayerDraw(CallbackArguments args)
    {
        // Runs only when the id has a bag whose callback entry holds a DynValue; otherwise it does
        // nothing.
        if (_bags.TryGetValue(Id(args, 0), out var bag) && bag.Props.TryGetValue("callback", out var cb) && cb is DynValue fn)
        {
            SafeCall(fn);
        }
        return DynValue.Nil;
    }
    private void PaintMap(MapState map)
    {
        // Returns silently when the node is gone or has no bitmap.
        if (!_host.Scene.TryGet(map.NodeId, out var n) || n.CanvasBitmap == null) { return; }
        // The version is raised on every repaint so that readers of the canvas can tell it has
        // changed.
        n.CanvasVersion++;
        using var c = new SkiaSharp.SKCanvas(n.CanvasBitmap);
        c.Clear(new SkiaSharp.SKColor(18, 32, 28));
        Live.Tiles.Draw(c, n.W, n.H, map.Lat, map.Lon, map.Zoom, map.Source);
        using var dot = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(180, 200, 190), TextSize = 12, IsAntialias = true };
        c.DrawText($"{map.Source}  {map.Lat:0.00} {map.Lon:0.00}  z{map.Zoom:0}", 8, 16, dot);
        // The text and dot share one paint; the dot marks the centre of the canvas, where the
        // given lat/lon is drawn.
        c.DrawCircle(n.W / 2f, n.H / 2f, 4, dot);
    }

    // --------------------------------------------- video (xpl stream / image / frame folder)
    private int AddVideo(CallbackArguments args, int k)
    {
        var a = D(args, k + 1, 0);
        var b = D(args, k + 2, 0);
        var w = Math.Max(1, (int)D(args, k + 3, 160));
        var h = Math.Max(1, (int)D(args, k + 4, 90));
        var path = Str(args, k, "");

        var node = new SceneNode { Kind = "canvas", X = (float)a, Y = (float)b, W = w, H = h,
            CanvasBitmap = new SkiaSharp.SKBitmap(w, h, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul), Text = path };
        var id = _host.Scene.Add(node);
        AttachVideo(id, node, path, VideoCrop(args, k + 5));
        return id;
    }
    /// <summary>
    /// A crop needs all four values and a positive width and height; the crop x/y are not checked.
    /// </summary>
    private static (int X, int Y, int W, int H)? VideoCrop(CallbackArguments args, int i) =>
        args.Count >= i + 4 && args.NumberAt(i + 2) > 0 && args.NumberAt(i + 3) > 0
            ? ((int)D(args, i, 0), (int)D(args, i + 1, 0), (int)D(args, i + 2, 0), (int)D(args, i + 3, 0))
            : null;
    /// <summary>
    /// The report closure prefixes each message with the calling script location. An unsupported
    /// key is reported, but the source is still attached.
    /// </summary>
    private void AttachVideo(int id, SceneNode node, string key, (int X, int Y, int W, int H)? crop)
    {
        var (src, line) = CallingLocation(key, true);
        Action<string> report = msg => Log($"{src}:{line}: video_add({Quote(key)}) {msg}");
        if (!VideoBus.CanServe(key))
        {
            report("is not available in Studio (only xpl/ streams, http(s) URLs, image files or frame folders); it will stay black.");
        }
        // The bus is passed through an as cast, so a bus of another type arrives as null.
        Live.Video.Attach(id, node, key, _host.Bus as XPlanePluginBus, crop, report);
    }
    private void Log(string message) { _host.Log.Add(message); LuaDebugHub.Output(message); }
    private static string Quote(string s) => "\"" + s + "\"";

    // ------------------------------------------------ property bags
    private int BagAdd(string kind, CallbackArguments args)
    {
        var id = ++_hwSeq;
        var bag = new PropBag { Kind = kind };
        for (var i = 0; i < args.Count; i++)
        {
            bag.Props["arg" + i] = args[i].ToObject();
        }
        _bags[id] = bag;
        return id;
    }
    private DynValue BagLink(CallbackArguments args) { Remember(Id(args, 0), "link", Id(args, 1)); return DynValue.Nil; }
    /// <summary>
    /// The three coordinates are stored as one comma-joined string under the given name, for
    /// example "1,2,0".
    /// </summary>
    private DynValue BagMove(string name, CallbackArguments args) { var m = Id(args, 0); Remember(m, name, $"{D(args, 1, 0)},{D(args, 2, 0)},{D(args, 3, 0)}"); return DynValue.Nil; }
    private DynValue BagPropSet(CallbackArguments args)
    {
        var id = Id(args, 0);
        // Setting a property on an unknown id creates an empty bag for it instead of failing.
        if (!_bags.TryGetValue(id, out var bag)) { bag = new PropBag(); _bags[id] = bag; }
        var key = Str(args, 1, "");
        // A missing value stores null, while subscribers to that key receive Nil. Subscribers run
        // in list order, each through SafeCall.
        bag.Props[key] = args.Count > 2 ? args[2].ToObject() : null;
        foreach (var (p, cb) in bag.Subs)
        {
            if (p == key) { SafeCall(cb, args.Count > 2 ? args[2] : DynValue.Nil); }
        }
        return DynValue.Nil;
    }

    // ----------------------------------------------------------- hardware I/O

    // --------------------------------------------- hw_button / hw_switch nodes
    private DynValue HwButtonAdd(CallbackArguments args)
    {
        var id = ++_hwSeq;
        var fns = Functions(args);
        var n = new HwNode
        {
            Kind = "hw_button_add",
            Name = TakeHwName(),
            Pin = HardwareBus.NormalizePin(Str(args, 0, "")),
            Pressed = fns.Count > 0 ? fns[0] : null,
            Released = fns.Count > 1 ? fns[1] : null
        };
        _hw[id] = n;

        void Feed(double value, bool pressed)
        {
            // The 0.5 threshold turns any value into up or down, and only a change of state fires.
            // Feeding 0.7, 0.9, 0.2 fires press once and release once.
            var down = value > 0.5;
            if (down == (n.Value > 0.5))
            {
                return;
            }
            n.Value = down ? 1 : 0;
            var cb = down ? n.Pressed : n.Released;
            if (IsCb(cb))
            {
                SafeCall(cb!);
            }
        }

        // Drive routes a value through the same Feed path as the hardware, so callbacks fire the
        // same way.
        n.Drive = v => Feed(v, v > 0.5);
        Live.Hardware.Bind(id, n.Pin, Feed);
        return Num(id);
    }

    /// <summary>
    /// Every argument before the first callback is a pin; pins that normalise to empty are skipped.
    /// The first remaining pin becomes the node's main pin.
    /// </summary>
    private DynValue HwSwitchAdd(CallbackArguments args)
    {
        var id = ++_hwSeq;
        var node = new HwNode { Kind = "hw_switch_add", Name = TakeHwName(), Pressed = LastFunction(args) };
        // Drive only stores the value and does not fire the callback.
        node.Drive = v => node.Value = v;
        // the arguments before the callback are pins
        for (var i = 0; i < args.Count && !IsCbAt(args, i); i++)
        {
            var p = HardwareBus.NormalizePin(args[i].CastToString() ?? "");
            if (p.Length > 0)
            {
                node.Pins.Add(p);
            }
        }
        node.Pin = node.Pins.FirstOrDefault() ?? "";
        _hw[id] = node;

        foreach (var key in node.Pins)
        {
            // Each pin report updates both the shared value and that pin's own state before the
            // position is recomputed. Each pin is queried right after binding.
            Live.Hardware.Bind(id, key, (value, _) => { node.Value = value; node.PinOn[key] = value > 0.5; FireSwitchIfChanged(node); });
            Live.Hardware.Query(key);
        }
        return Num(id);
    }

    /// <summary>
    /// Turns a switch report into the position passed to the callback: the index of the first
    /// closed pin, or the rounded value when no pin states are given. With no pin closed the
    /// first report gives 0 and later ones give null.
    /// </summary>
    public static int? SwitchPosition(IReadOnlyList<bool>? closed, double value, int? last)
    {
        if (closed == null)
        {
            return (int)Math.Round(value);
        }
        for (var i = 0; i < closed.Count; i++)
        {
            if (closed[i])
            {
                return i;
            }
        }
        return last == null ? 0 : null;
    }

    /// <summary>Calls the switch's callback with its position when the position moved.</summary>
    private void FireSwitchIfChanged(HwNode node)
    {
        // A switch with zero or one pin passes null, so its position is the rounded value (0.8
        // gives 1). With several pins, the states are listed in pin order.
        var closed = node.Pins.Count > 1 ? node.Pins.Select(p => node.PinOn.TryGetValue(p, out var on) && on).ToList() : null;
        var position = SwitchPosition(closed, node.Value, node.Position);
        // A null position keeps the last position and fires nothing, as does an unchanged one. The
        // first report with no pin closed gives 0, which differs from the initial null and so
        // fires.
        if (position == null || position == node.Position) return;
        node.Position = position;
        if (IsCb(node.Pressed)) SafeCall(node.Pressed, Num(position.Value));
    }

    /// <summary>
    /// The pin is argument 0, an optional second pin is a string in argument 1, and the callback is
    /// the last function argument.
    /// </summary>
    private DynValue HwDialAdd(CallbackArguments args)
    {
        var id = ++_hwSeq;
        var node = new HwNode
        {
            Kind = "hw_dial_add",
            Name = TakeHwName(),
            Pin = HardwareBus.NormalizePin(Str(args, 0, "")),
            Pressed = LastFunction(args)
        };
        // optional second pin
        if (args.Count > 1 && args.TypeAt(1) == DataType.String)
        {
            node.Pins.Add(HardwareBus.NormalizePin(args[1].String));
        }
        _hw[id] = node;

        void Feed(double value, bool rising)
        {
            if (value == 0)
            {
                return;
            }
            // Only the sign of value decides the direction; its size only scales the step count
            // below.
            var direction = value > 0 ? 1 : -1;

            var now = DateTime.UtcNow;
            var gap = (now - node.LastTick).TotalMilliseconds;
            node.LastTick = now;
            var step = 1;
            // With acceleration 5, a gap under 60 ms gives 5 steps, under 150 ms gives round(3)=3,
            // and otherwise 1. Math.Round rounds to even, so acceleration 4 gives round(2.5)=2.
            if (node.Acceleration > 1)
            {
                if (gap < 60)
                {
                    step = (int)Math.Round(node.Acceleration);
                }
                else if (gap < 150)
                {
                    step = (int)Math.Round(1 + (node.Acceleration - 1) / 2);
                }
            }
            // The step is multiplied by the rounded size of the value, at least 1, and kept within
            // 1..50. A value of -3 at acceleration 5 with a short gap gives 15 calls with -1.
            step = Math.Clamp(step * (int)Math.Max(1, Math.Abs(Math.Round(value))), 1, 50);

            for (var i = 0; i < step; i++)
            {
                if (IsCb(node.Pressed))
                {
                    SafeCall(node.Pressed!, Num(direction));
                }
            }
        }

        node.Drive = v => Feed(v, false);
        Live.Hardware.Bind(id, node.Pin, Feed);
        return Num(id);
    }

    private DynValue HwDialAcceleration(CallbackArguments args)
    {
        if (_hw.TryGetValue(Id(args, 0), out var n))
        {
            // Clamped to 1..20; at 1, the gap-based speed-up is off.
            n.Acceleration = Math.Clamp(D(args, 1, 1), 1, 20);
        }
        return DynValue.Nil;
    }

    private DynValue HwLedAdd(CallbackArguments args)
    {
        var id = ++_hwSeq;
        var node = new HwNode { Kind = "hw_led_add", Pin = HardwareBus.NormalizePin(Str(args, 0, "")) };
        _hw[id] = node;
        // hw_led_add(pin, state) is itself a write - state is optional
        WriteLed(node, args.Count > 1 ? args[1] : DynValue.Nil);
        return Num(id);
    }

    private DynValue HwLedSet(CallbackArguments args)
    {
        if (_hw.TryGetValue(Id(args, 0), out var n))
        {
            WriteLed(n, args.Count > 1 ? args[1] : DynValue.Nil);
        }
        return DynValue.Nil;
    }

    /// <summary>
    /// True maps to 1 and false or nil to 0. Numbers are clamped to 0..1; other types are cast, and
    /// anything that cannot become a number gives 0.
    /// </summary>
    private static double Brightness(DynValue v) => v.Type switch
    {
        DataType.Boolean => v.Boolean ? 1 : 0,
        DataType.Number => Math.Clamp(v.Number, 0, 1),
        DataType.Nil => 0,
        _ => Math.Clamp(v.CastToNumber() ?? 0, 0, 1)
    };

    /// <summary>Stores the brightness (0..1) and writes it to the pin scaled to 0..255.</summary>
    private static void WriteLed(HwNode node, DynValue value)
    {
        node.Value = Brightness(value);
        if (node.Pin.Length > 0)
        {
            // Math.Round rounds to even, so 0.5 gives 127.5, which becomes 128. Without a pin, the
            // value is only stored.
            Live.Hardware.Write(node.Kind, node.Pin, (int)Math.Round(node.Value * 255));
        }
    }

    private DynValue HwConnected(CallbackArguments args)
    {
        // Reports the pin's connection only for a known node that has a pin.
        if (args.Count > 0 && _hw.TryGetValue(Id(args, 0), out var n) && n.Pin.Length > 0)
        {
            return DynValue.NewBoolean(Live.Hardware.IsConnected(n.Pin));
        }
        // no pin: whether the device is open
        return DynValue.NewBoolean(Live.Hardware.IsOpen);
    }

    private static DynValue Arg(CallbackArguments a, int i) => a.Count <= i ? DynValue.Nil : a[i];

    /// <summary>
    /// Like Brightness but unclamped, with def used for nil or non-numeric values.
    /// </summary>
    private static double HwNumber(DynValue v, double def = 0) => v.Type switch
    {
        DataType.Boolean => v.Boolean ? 1 : 0,
        DataType.Number => v.Number,
        DataType.Nil => def,
        _ => v.CastToNumber() ?? def
    };

    /// <summary>
    /// Runs act only on a known hardware id; unknown ids are ignored and the call returns Nil.
    /// </summary>
    private DynValue HwNodeDo(CallbackArguments args, Action<HwNode> act)
    {
        if (_hw.TryGetValue(Id(args, 0), out var n))
        {
            act(n);
        }
        return DynValue.Nil;
    }

    /// <summary>
    /// Allocates the next shared id, normalises the pin and registers the node.
    /// </summary>
    private HwNode NewHw(string kind, string hwId, out int id)
    {
        id = ++_hwSeq;
        var node = new HwNode { Kind = kind, Pin = HardwareBus.NormalizePin(hwId) };
        _hw[id] = node;
        return node;
    }

    /// <summary>
    /// Collects number or string arguments from start up to the first callback as normalised pins.
    /// The device is taken from the first pin and is null when there are no pins.
    /// </summary>
    private static (List<string> Pins, string? Device) HwPins(CallbackArguments args, int start)
    {
        var pins = new List<string>();
        for (var i = start; i < args.Count && !IsCbAt(args, i); i++)
        {
            if (args.TypeAt(i) is DataType.Number or DataType.String)
            {
                var p = HardwareBus.NormalizePin(args[i].CastToString() ?? "");
                if (p.Length > 0)
                {
                    pins.Add(p);
                }
            }
        }
        var device = pins.Count > 0 ? HardwareBus.SplitPin(pins[0]).Item1 : null;
        return (pins, device);
    }

    private static string Gpios(IEnumerable<string> pins) =>
        string.Join(" ", pins.Select(p => HardwareBus.SplitPin(p).Item2));

    /// <summary>
    /// Only a numeric GPIO part is checked against the allowed list. This only logs a warning; the
    /// pin is still used.
    /// </summary>
    private void HwWarnPin(HwNode n, string what, params int[] allowed)
    {
        var gpio = HardwareBus.SplitPin(n.Pin).Item2;
        if (int.TryParse(gpio, out var number) && !allowed.Contains(number))
        {
            _host.Log.Add($"hw: {what} on GPIO {gpio} is not supported on ESP32; use GPIO {string.Join("/", allowed)}");
        }
    }

    private DynValue HwInputAdd(CallbackArguments args)
    {
        var n = NewHw("hw_input_add", Str(args, 0, ""), out var id);
        n.Pressed = LastFunction(args);
        // Starting at -1 makes the first report, 0 or 1, always differ, so the callback gets the
        // initial state.
        n.Value = -1;
        if (n.Pin.Length == 0)
        {
            // With no pin, the node is registered but never bound or declared.
            return Num(id);
        }
        var (device, gpio) = HardwareBus.SplitPin(n.Pin);
        Live.Hardware.Bind(id, n.Pin, (value, _) =>
        {
            var state = value > 0.5 ? 1 : 0;
            if (state == (int)n.Value)
            {
                return;
            }
            n.Value = state;
            if (IsCb(n.Pressed))
            {
                SafeCall(n.Pressed!, DynValue.NewBoolean(state == 1));
            }
        });
        // The input is declared on its device and then queried, so its current level arrives
        // through the bound feed.
        Live.Hardware.Declare("IN " + n.Pin, device, "IN " + gpio);
        Live.Hardware.Query(n.Pin);
        return Num(id);
    }

    private DynValue HwOutputAdd(CallbackArguments args)
    {
        HwOutputWrite(NewHw("hw_output_add", Str(args, 0, ""), out var id), Arg(args, 1));
        return Num(id);
    }

    private static void HwOutputWrite(HwNode n, DynValue state)
    {
        // Any value above 0.5 turns the output on; nil and non-numeric values count as 0. For
        // example, GPIO 5 on gives "OUT 5 1".
        n.Value = HwNumber(state, 0) > 0.5 ? 1 : 0;
        if (n.Pin.Length == 0)
        {
            return;
        }
        var (device, gpio) = HardwareBus.SplitPin(n.Pin);
        Live.Hardware.Declare("OUT " + n.Pin, device, $"OUT {gpio} {(int)n.Value}");
    }

    private DynValue HwAdcAdd(CallbackArguments args)
    {
        var n = NewHw("hw_adc_input_add", Str(args, 0, ""), out var id);
        n.Pressed = LastFunction(args);
        if (n.Pin.Length == 0)
        {
            return Num(id);
        }
        // Raw readings are divided by 4095 and clamped, so 2048 gives about 0.5. The callback runs
        // on every report, not only on changes.
        HwWarnPin(n, "ADC (ADC1 only while WiFi is on)", 32, 33, 34, 35, 36, 37, 38, 39);
        var (device, gpio) = HardwareBus.SplitPin(n.Pin);
        Live.Hardware.Bind(id, n.Pin, (raw, _) =>
        {
            n.Value = Math.Clamp(raw / 4095, 0, 1);
            if (IsCb(n.Pressed))
            {
                SafeCall(n.Pressed!, Num(n.Value));
            }
        });
        Live.Hardware.Declare("ADC " + n.Pin, device, "ADC " + gpio);
        return Num(id);
    }

    private DynValue HwDacAdd(CallbackArguments args)
    {
        var n = NewHw("hw_dac_output_add", Str(args, 0, ""), out var id);
        // An initial value of nil writes 0.
        HwWarnPin(n, "DAC (classic ESP32 GPIO25/26, ESP32-S2 GPIO17/18)", 25, 26, 17, 18);
        HwDacWrite(n, Arg(args, 1));
        return Num(id);
    }

    private static void HwDacWrite(HwNode n, DynValue value)
    {
        // The value is clamped to 0..1 and sent as 0..255, so 0.25 gives round(63.75) = 64.
        n.Value = Math.Clamp(HwNumber(value, 0), 0, 1);
        if (n.Pin.Length == 0)
        {
            return;
        }
        var (device, gpio) = HardwareBus.SplitPin(n.Pin);
        Live.Hardware.Declare("DAC " + n.Pin, device, $"DAC {gpio} {(int)Math.Round(n.Value * 255)}");
    }

    private DynValue HwPwmAdd(CallbackArguments args)
    {
        var n = NewHw("hw_output_pwm_add", Str(args, 0, ""), out var id);
        // The frequency defaults to 1000, is clamped to 1..40000, and is set before the duty from
        // argument 2 is written.
        n.Frequency = Math.Clamp(D(args, 1, 1000), 1, 40000);
        HwPwmWrite(n, Arg(args, 2));
        return Num(id);
    }

    private static void HwPwmWrite(HwNode n, DynValue duty)
    {
        n.Value = Math.Clamp(HwNumber(duty, 0), 0, 1);
        if (n.Pin.Length == 0)
        {
            return;
        }
        var (device, gpio) = HardwareBus.SplitPin(n.Pin);
        // The invariant culture and the "0" format keep the frequency a whole number with no
        // locale-dependent separator.
        Live.Hardware.Declare("PWM " + n.Pin, device,
            $"PWM {gpio} {(int)Math.Round(n.Value * 255)} {n.Frequency.ToString("0", CultureInfo.InvariantCulture)}");
    }

    private DynValue HwServoAdd(CallbackArguments args)
    {
        var n = NewHw("hw_servo_add", Str(args, 0, ""), out var id);
        // The pulse bounds default to 1000 and 2000 and pass through HwServo.Range before being
        // stored.
        var (minPulse, maxPulse) = HwServo.Range(D(args, 2, 1000), D(args, 3, 2000));
        n.MinPulse = minPulse;
        n.MaxPulse = maxPulse;
        n.Frequency = 50;
        // A missing position starts the servo at 0.5, the middle of its range.
        HwServoWrite(n, Arg(args, 1).Type == DataType.Nil ? DynValue.NewNumber(0.5) : Arg(args, 1));
        return Num(id);
    }

    private static void HwServoWrite(HwNode n, DynValue position)
    {
        // A nil or non-numeric position keeps the current value; the result is clamped to 0..1.
        n.Value = Math.Clamp(HwNumber(position, n.Value), 0, 1);
        if (n.Pin.Length == 0)
        {
            return;
        }
        var (device, gpio) = HardwareBus.SplitPin(n.Pin);
        Live.Hardware.Declare("SRV " + n.Pin, device, HwServo.Line(gpio, n.Value, n.MinPulse, n.MaxPulse));
    }
}
