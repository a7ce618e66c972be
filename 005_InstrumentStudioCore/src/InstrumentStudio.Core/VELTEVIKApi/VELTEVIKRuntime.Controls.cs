using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Core.Scripting;
using SkiaSharp;

namespace InstrumentStudio.Core.VELTEVIKApi;

public sealed partial class VELTEVIKRuntime
{
    private DynValue HardwareOrVisualStub(string name, CallbackArguments args)
    {
        if (!name.StartsWith("running_") && (name.EndsWith("_add", StringComparison.Ordinal) || name.EndsWith("_create", StringComparison.Ordinal)
            || (!name.EndsWith("_list", StringComparison.Ordinal) && name.Contains("_add"))))
        {
            return Num(++_hwSeq);
        }

        if (name.StartsWith("running_") && name.Contains("_add"))
            return Num(AddImage(Str(args, 0, "background.png"), D(args, 1), D(args, 2), D(args, 3, 40), D(args, 4, 40), "img"));
        return DynValue.Nil;
    }

    private DynValue ButtonAdd(CallbackArguments args)
    {
        // Signatures vary by script library: optional images before/after geometry.
        int i = 0;
        string first = TakeImage(args, ref i), second = TakeImage(args, ref i);
        double x = TakeNumber(args, ref i), y = TakeNumber(args, ref i), w = TakeNumber(args, ref i), h = TakeNumber(args, ref i);
        int id = AddImage(first ?? "", x, y, w, h, "button");
        if (_host.Scene.TryGet(id, out SceneNode node))
        {
            if (second is not null) node.PressedImage = LoadBitmap(second);
            foreach (var f in Functions(args))
            {
                if (node.Pressed is null) node.Pressed = f;
                else node.Released = f;
            }
        }
        return Num(id);
    }

    private static string TakeImage(CallbackArguments args, ref int i)
    {
        if (i >= args.Count || (args.TypeAt(i) != DataType.String && args.TypeAt(i) != DataType.Nil)) return null;
        string s = args.TypeAt(i) == DataType.String ? args[i].String : null;
        i++; return s;
    }
    private static double TakeNumber(CallbackArguments args, ref int i)
    {
        while (i < args.Count && args.TypeAt(i) == DataType.Nil) i++;
        return i < args.Count && args.TypeAt(i) == DataType.Number ? args[i++].Number : 0;
    }
    private SKBitmap LoadBitmap(string file) => DecodeBitmap(file);

    private DynValue DialAdd(CallbackArguments args)
    {
        // dial_add(file, x, y, w, h [, acceleration] [, turn] [, pressed] [, release]).
        // The acceleration argument arrives as `nil` when the caller omits it.
        int id = AddImage(Str(args, 0), D(args, 1), D(args, 2), D(args, 3), D(args, 4), "dial");
        if (!_host.Scene.TryGet(id, out SceneNode node)) return Num(id);
        if (args.Count > 5 && args.TypeAt(5) == DataType.Number)
            node.Acceleration = args[5].Number;
        DynValue turn = null, pressed = null, release = null;
        foreach (var f in Functions(args))
        {
            if (turn is null) turn = f;
            else if (pressed is null) pressed = f;
            else release = f;
        }
        node.Turn = turn;
        node.Pressed = pressed;
        node.Released = release;
        return Num(id);
    }

    /// <summary>True when a tablet press would land on a control — a button, a
    /// dial, or an exported switch box — rather than on empty or opaque middle.</summary>
    public bool TakesPressAt(double x, double y) =>
        ButtonAt(x, y) is not null || ControlAt(x, y) >= 0 || DialAt(x, y) is not null;

    /// <summary>The label DeviceControlLabels gives the control at this pixel, or
    /// the control's kind when it has none; empty when no control is there.</summary>
    public string PressName(double x, double y)
    {
        SceneNode node = ButtonAt(x, y) ?? DialAt(x, y);
        if (node is null) return "";
        var all = DeviceControls();
        var labels = DeviceControlLabels();
        for (int i = 0; i < all.Count; i++)
        {
            if (ReferenceEquals(all[i], node))
                return i < labels.Count && !string.IsNullOrWhiteSpace(labels[i]) ? labels[i] : node.Kind;
        }
        return node.Kind;
    }

    /// <summary>A tablet press or release at a pixel of the finished panel.  A
    /// press on a control not yet under NICE marks it NICE instead, and the
    /// release that pairs with that press must not act on the control.</summary>
    public void Pointer(double x, double y, bool down)
    {
        if (!down && _pressMarkedNice)
        {
            _pressMarkedNice = false;
            return;
        }
        if (!down && _downButton is { } held)
        {
            // Release goes to the control the press registered on — even when
            // the finger has moved off it by the time the tablet lifts.
            _downButton = null;
            _host.Log.Add($"button up {x:0},{y:0}");
            ButtonUp(held);
            return;
        }
        SceneNode button = down ? ButtonAt(x, y) : null;
        NiceTarget buttonTarget = button is null ? null : NiceFor(button);
        if (down && buttonTarget is not null && NiceBus.IsAssigned(this, buttonTarget.Node)
            && !OnNode(button, x, y) && DialAt(x, y) is not null)
        {
            button = null; // NICE: a press hitting the spot a dial holds is the dial
        }
        if (button is not null)
        {
            if (down)
            {
                // A first press on a button not yet under NICE only assigns NICE.
                if (buttonTarget is not null && !NiceBus.IsAssigned(this, buttonTarget.Node))
                {
                    _host.Log.Add($"button {x:0},{y:0} marked NICE");
                    NiceBus.Assign(buttonTarget);
                    _pressMarkedNice = true;
                    return;
                }
                _host.Log.Add($"button down {x:0},{y:0}");
                _downButton = button;
                ButtonDown(button);
            }
            return;
        }
        if (down)
        {
            _pressMarkedNice = false;
            _downButton = null;
            _host.Log.Add($"click {x:0},{y:0} missed");
        }
        SceneNode dial = DialAt(x, y);
        if (dial is null)
        {
            // A press on empty panel clears the NICE lock.
            if (down && NiceEnabled && NiceBus.Clear())
                _host.Log.Add("NICE cleared");
            return;
        }
        // Pressing through a dial's own image is that dial reporting in, so it
        // must not clear its own lock.
        if (down && NiceEnabled && !NiceBus.IsAssigned(this, dial) && NiceBus.Clear())
            _host.Log.Add("NICE cleared");
        if (!down)
        {
            if (IsCb(dial.Released))
                SafeCall(dial.Released);
            return;
        }
        // A click on a dial not yet under NICE marks it instead of interacting
        // with it.
        if (NiceEnabled)
        {
            NiceTarget target = NiceFor(dial);
            if (target is not null && !NiceBus.IsAssigned(this, target.Node))
            {
                _host.Log.Add($"dial {x:0},{y:0} marked NICE");
                NiceBus.Assign(target);
                _pressMarkedNice = true;
                return;
            }
        }
        if (IsCb(dial.Pressed))
            SafeCall(dial.Pressed);
        bool clockwise = x >= dial.X + dial.W / 2f;
        Turn(dial, clockwise ? 1 : -1);
        AssignNice(dial);
    }

    /// <summary>which way a press at this pixel on a script dial would turn it — for the
    /// tablet's cursor to mirror the panel's true direction.</summary>
    public bool Hover(double x, double y, out bool clockwise)
        => Hover(x, y, out clockwise, out _);

    /// <summary>Direction and ring: whether the dial under this pixel is the outer dial of a
    /// dual knob, so a renderer can tell the two knobs apart.</summary>
    public bool Hover(double x, double y, out bool clockwise, out bool outer)
    {
        clockwise = false;
        outer = false;
        SceneNode dial = DialAt(x, y);
        if (dial is null) return false;
        clockwise = x >= dial.X + dial.W / 2f;
        outer = IsOuterDial(dial);
        return true;
    }

    /// <summary>True when a smaller visible dial sits on this node's centre — the outer
    /// dial of a dual-dial knob.  A lone dial is not outer.</summary>
    private bool IsOuterDial(SceneNode node)
    {
        double cx = node.X + node.W / 2.0, cy = node.Y + node.H / 2.0;
        double rx = Math.Max(1, node.W / 2.0), ry = Math.Max(1, node.H / 2.0);
        foreach (var other in _host.Scene.Nodes)
        {
            if (ReferenceEquals(other, node) || !other.Visible || other.Removed || other.Kind != "dial") continue;
            if (other.W * other.H >= node.W * node.H) continue;         // not a smaller dial
            double dx = (other.X + other.W / 2.0 - cx) / rx;
            double dy = (other.Y + other.H / 2.0 - cy) / ry;
            if (dx * dx + dy * dy <= 0.25 * 0.25) return true;          // sits on its centre
        }
        return false;
    }

    /// <summary>The scroll wheel over the page: turn the dial under the pointer, the
    /// way a cursor over a dial turns it.</summary>
    public void Wheel(double x, double y, int direction)
    {
        SceneNode dial = DialAt(x, y);
        if (dial is null) return;
        // Plus direction is clockwise.
        Turn(dial, direction < 0 ? -1 : 1);
    }

    private void ButtonDown(SceneNode button)
    {
        // Press feedback: show the pressed frame until release.
        if (button.PressedImage is not null && !ReferenceEquals(button.Image, button.PressedImage))
        {
            button.RestImage = button.Image;
            button.Image = button.PressedImage;
        }
        if (button.Pressed is { } f && IsCb(f)) SafeCall(f);
    }

    private void ButtonUp(SceneNode button)
    {
        if (button.PressedImage is not null && ReferenceEquals(button.Image, button.PressedImage))
            button.Image = button.RestImage;
        if (button.Released is { } f && IsCb(f)) SafeCall(f);
    }

    private void AssignNice(SceneNode node)
    {
        // NICE: a control gripped on the tablet is assigned to the NICE bus.
        if (NiceEnabled)
        {
            NiceTarget target = NiceFor(node);
            if (target is not null) NiceBus.Assign(target);
        }
    }

    private NiceTarget NiceFor(SceneNode node)
    {
        return NiceArea.Resolve(_host.Scene.Nodes, node)?.ToTarget(
            this, () => !_disposed, NiceTurn, NicePush);
    }

    private void PressSwitch(SceneNode sw)
    {
        int n = Math.Max(2, sw.Frames.Count);
        int next = (sw.SwitchPosition + 1) % n;
        sw.SwitchPosition = next;
        if (sw.Frames.Count > 0) sw.Image = sw.Frames[Math.Clamp(next, 0, sw.Frames.Count - 1)];
        if (sw.Turn is { } cb && IsCb(cb)) SafeCall(cb, [Num(next), Num(1)]);
    }

    // ---- device control driving (HID handles) -------------------------

    /// Dials, exported switch boxes and buttons — the controls a device exposes —
    /// in scene order.
    public IReadOnlyList<SceneNode> DeviceControls()
        => _host.Scene.Nodes.Where(n => !n.Removed
            && n.Kind is "dial" or "switch" or "button").ToList();

    /// Labels for DeviceControls(), index-for-index: the kind, its running number
    /// and the control's centre, e.g. "Dial 1 (at 120, 80)".
    public IReadOnlyList<string> DeviceControlLabels()
    {
        var counts = new Dictionary<string, int>();
        var labels = new List<string>();
        foreach (var n in DeviceControls())
        {
            counts[n.Kind] = counts.TryGetValue(n.Kind, out var c) ? c + 1 : 1;
            string kind = char.ToUpperInvariant(n.Kind[0]) + n.Kind[1..];
            labels.Add($"{kind} {counts[n.Kind]} (at {Math.Round(n.X + n.W / 2f)}, {Math.Round(n.Y + n.H / 2f)})");
        }
        return labels;
    }

    /// <summary>Assign the NICE bus to the control at this index, exactly as a
    /// press grip does.</summary>
    public bool AssignNiceControl(int index)
    {
        var controls = DeviceControls();
        if (index < 0 || index >= controls.Count) return false;
        NiceTarget target = NiceFor(controls[index]);
        if (target is null) return false;
        NiceBus.Assign(target);
        return true;
    }

    /// Drive a control as if the user had: 'turn' a dial one notch, 'press' a
    /// switch or button (value 0 releases one), 'push' a dial's push; 'press'
    /// on any other control pushes it.  No-op on a released instrument — its
    /// callbacks must not run.
    public bool DriveControl(int index, string kind, int value)
    {
        if (_disposed) return false;
        var controls = DeviceControls();
        if (index < 0 || index >= controls.Count) return false;
        SceneNode node = controls[index];
        switch (kind)
        {
            case "turn" when node.Kind != "button":
                // Run the control through the NICE turn path, so switches
                // step and dials accelerate.
                NiceTurn(node, value);
                return true;
            case "press" when node.Kind == "button":
                if (value != 0) ButtonDown(node); else ButtonUp(node);
                return true;
            case "press" when node.Kind == "switch":
                if (value != 0) PressSwitch(node);
                return true;
            case "press":
            case "push":
                SceneNode pushed = node.Kind == "dial"
                    ? NiceArea.Resolve(_host.Scene.Nodes, node)?.Push : node;
                if (pushed is null) return false;
                NicePush(pushed, value != 0);
                return true;
        }
        return false;
    }

    /// the exported simulator's control whose box holds this page pixel, from
    /// every instrument loaded — dials, switch boxes and buttons.
    public int ControlAt(double x, double y)
    {
        var controls = DeviceControls();
        for (int i = controls.Count - 1; i >= 0; i--)
        {
            var n = controls[i];
            if (!n.Visible || x < n.X || y < n.Y || x > n.X + n.W || y > n.Y + n.H) continue;
            return i;
        }
        return -1;
    }

    /// Teardown of a released instrument: stop its timers and calls, and give
    /// up NICE and every subscription it holds.
    public void ReleaseNice()
    {
        // Finality first: no tick may fire another watch or canvas push, and
        // the Lua thread aimed at a closed interpreter must stop running.
        _disposed = true;
        _timers.Clear();
        _calls.Close();
        NiceBus.Release(this);
        ReleaseShared();
        ReleasePlugin();
        ReleaseEvents();
        MsfsXPlaneBridge.Release(_host);
        foreach (var sub in _busSubs) _host.Bus.Unsubscribe(sub);
        _busSubs.Clear();
        ReleaseSimWatches();
        ReleaseOwnedLocals();
    }

    private void ReleaseShared()
    {
        foreach (Action deliver in _siDelivers)
            Subs.RemoveAll(s => ReferenceEquals(s.Deliver, deliver));
        _siDelivers.Clear();
    }

    private void ReleasePlugin()
    {
        if (_host.Bus is XPlanePluginBus plugin)
            foreach (var (id, cb) in _pluginSubs) plugin.UnsubscribeRemote(id, cb);
        _pluginSubs.Clear();
    }

    private void ReleaseEvents()
    {
        foreach (var cb in _eventSubs) Live.Sim.Unhook(cb);
        _eventSubs.Clear();
    }

    // ---- plugin-backed SiBridge paths ----------------------------------

    /// Subscribe a dataref: when the plugin bus is present, subscribe remotely
    /// and record the subscription so ReleaseNice unsubscribes it; otherwise
    /// subscribe on the plain bus.
    private void WatchBus(string name, string type, Action<object> cb)
    {
        if (_host.Bus is XPlanePluginBus plugin)
        {
            int id = plugin.SubscribeRemote(name, type, cb);
            _pluginSubs.Add((id, cb));
            return;
        }
        _host.Bus.Subscribe(name, type, cb);
    }

    private void WatchOwnedLocal(string key)
    {
        Action<double> event_cb = v =>
        {
            if (!_disposed) _host.Bus.Write(key, v);
        };
        _localSubs.Add(event_cb);
        Live.Sim.WatchLocal(key, event_cb);
    }

    private void ReleaseOwnedLocals()
    {
        foreach (var cb in _localSubs) Live.Sim.UnwatchLocal(cb);
        _localSubs.Clear();
    }

    /// Register a Lua callback with the bus and remember it for teardown.
    private Action<object> Own(Action<object> cb)
    {
        Action<object> gated = v =>
        {
            if (!_disposed) cb(v);
        };
        _busSubs.Add(gated);
        return gated;
    }

    /// Iterations to apply for one acceleration-prone click.  A click more than
    /// 150 ms after the previous one is one step; one within 150 ms steps
    /// 1 + (Acceleration - 1)/2 (2 for ACL 3, 3 for ACL 5); a stream under
    /// 60 ms steps Acceleration (3 and 5).
    public static int NiceRepeat(SceneNode node, long now)
    {
        long gap = node.NiceTick == 0 ? long.MaxValue : now - node.NiceTick;
        node.NiceTick = now;
        if (node.Acceleration <= 1) return 1;
        if (gap < 60) return Math.Max(1, (int)Math.Round(node.Acceleration));
        if (gap < 150) return Math.Max(1, (int)Math.Round(1 + (node.Acceleration - 1) / 2.0));
        return 1;
    }

    /// a finger-driven NICE turn, through the same path as a scroll-wheel
    /// click: switch steps clamp at the ends, plain turns run acceleration.
    private void NiceTurn(SceneNode node, int direction)
    {
        int d = direction < 0 ? -1 : 1;
        // A button has no turn callback, so NICE reaching it is a no-op.
        if (node.Kind == "button") return;
        if (node.Kind == "switch")
        {
            int n = Math.Max(2, node.Frames.Count);
            int next = Math.Clamp(node.SwitchPosition + d, 0, n - 1);
            if (next == node.SwitchPosition) return;
            node.SwitchPosition = next;
            if (node.Frames.Count > 0)
                node.Image = node.Frames[Math.Clamp(next, 0, node.Frames.Count - 1)];
            if (node.Turn is { } cb && IsCb(cb)) SafeCall(cb, [Num(next), Num(d)]);
            return;
        }
        long tick = NiceBus.StepAt;
        int repeats = NiceRepeat(node, tick > 0 ? tick : Environment.TickCount64);
        for (int i = 0; i < repeats; i++) Turn(node, d);
    }

    /// a finger-driven NICE push, through the same path as the short keys:
    /// the control's own down/up callbacks.
    private void NicePush(SceneNode node, bool down)
    {
        SceneNode real = down ? node : _pushed ?? node;
        if (down) _pushed = real;
        else _pushed = null;
        // A switch has no down/up callback pair — its step fires the turn
        // callback — and a button has no turn callback at all, so NICE presses
        // one through its own press/release image and event path.
        if (real.Kind == "switch")
        {
            if (down) PressSwitch(real);
            return;
        }
        if (real.Kind == "button")
        {
            if (down) ButtonDown(real);
            else ButtonUp(real);
            return;
        }
        DynValue cb = down ? real.Pressed : real.Released;
        if (IsCb(cb))
            SafeCall(cb);
    }

    private static bool OnNode(SceneNode n, double x, double y)
        => x >= n.X && y >= n.Y && x <= n.X + n.W && y <= n.Y + n.H;

    /// A button whose box holds the page pixel — used to yield to NICE.
    public SceneNode ButtonAt(double x, double y)
    {
        SceneNode best = null;
        double bestArea = double.MaxValue;
        foreach (SceneNode n in _host.Scene.Nodes)
        {
            if (!n.Visible || n.Removed || n.Kind != "button") continue;
            // Grip tolerance: a press just outside a button's box still grips
            // it — the tablet finger strays past panel edges and seams.
            if (x < n.X - 12 || y < n.Y - 12 || x > n.X + n.W + 12 || y > n.Y + n.H + 12) continue;
            float area = Math.Max(1, n.W) * Math.Max(1, n.H);
            if (area < bestArea)
            {
                best = n;
                bestArea = area;
            }
        }
        return best;
    }

    /// the dial under the pixel, ignoring opaque middle layers: a press in a
    /// dial's middle (a 3D knob's opaque face) still drives it.  Among dials
    /// that contain the pixel, the smallest wins — a 3D knob's outer rim
    /// belongs to the dial centred on it, not to the large middle-labels dial
    /// that merely shares the centre.
    private SceneNode DialAt(double x, double y)
    {
        SceneNode best = null;
        double bestArea = double.MaxValue;
        foreach (SceneNode n in _host.Scene.Nodes)
        {
            if (!n.Visible || n.Removed || n.Kind != "dial") continue;
            // Grip tolerance: a press just past the rim still grips and
            // drives the dial.
            float rx = Math.Max(1f, n.W / 2f) + 8, ry = Math.Max(1f, n.H / 2f) + 8;
            double dx = x - (n.X + n.W / 2f), dy = y - (n.Y + n.H / 2f);
            if (dx * dx / (rx * rx) + dy * dy / (ry * ry) > 1) continue;
            float area = n.W * n.H;
            if (area < bestArea)
            {
                best = n;
                bestArea = area;
            }
        }
        return best;
    }

    private SceneNode Top(double x, double y, string kind)
    {
        for (int i = _host.Scene.Nodes.Count - 1; i >= 0; i--)
        {
            SceneNode n = _host.Scene.Nodes[i];
            if (n.Visible && !n.Removed && n.Kind == kind && x >= n.X && y >= n.Y && x <= n.X + n.W && y <= n.Y + n.H)
                return n;
        }
        return null;
    }

    private void Turn(SceneNode node, int direction)
    {
        if (direction != 0 && node.ClickRotate != 0)
            node.Rotation = (float)((node.Rotation + (direction < 0 ? -1 : 1) * node.ClickRotate) % 360);
        if (node.Turn is not { } cb || !IsCb(cb) || direction == 0) return;
        SafeCall(cb, [Num(direction < 0 ? -1 : 1)]);
    }

    private SceneNode Hit(double x, double y)
    {
        for (int i = _host.Scene.Nodes.Count - 1; i >= 0; i--)
        {
            SceneNode n = _host.Scene.Nodes[i];
            if (n.Visible && !n.Removed && (n.Kind == "button" || n.Kind == "dial") &&
                x >= n.X && y >= n.Y && x <= n.X + n.W && y <= n.Y + n.H)
                return n;
        }
        return null;
    }

    // ---- helpers -------------------------------------------------------

    private static List<DynValue> Functions(CallbackArguments args)
    {
        var list = new List<DynValue>();
        for (int i = 0; i < args.Count; i++) if (IsCbAt(args, i)) list.Add(args[i]);
        return list;
    }

    private int AddImage(string file, double x, double y, double w, double h, string kind = "img")
    {
        var bmp = DecodeBitmap(file);
        var node = new SceneNode { Kind = kind, X = (float)x, Y = (float)y,
                                   W = (float)(w > 0 || w == 0 && kind == "img" ? w : bmp?.Width ?? _host.Scene.Width),
                                   H = (float)(h > 0 || h == 0 && kind == "img" ? h : bmp?.Height ?? _host.Scene.Height) };
        node.Image = bmp;
        return _host.Scene.Add(node);
    }

    private int ApplyImageStyle(int id, CallbackArguments args)
    {
        // Some variants pass a style string as the last argument.
        int style = args.Count - 1;
        if (style < 1 || args.TypeAt(style) != DataType.String) return id;
        if (_host.Scene.TryGet(id, out SceneNode node))
        {
            foreach (var entry in args[style].String.Split(';'))
            {
                var kv = entry.Split(':', 2);
                if (kv.Length != 2) continue;
                string k = kv[0].Trim().ToLowerInvariant();
                string v = kv[1].Trim().Trim('"', '\'').ToLowerInvariant();
                if (k is "opacity" or "-fx-opacity")
                {
                    if (double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double op))
                        node.Opacity = (float)Math.Clamp(op, 0, 1);
                }
                else if (k is "visible" or "-fx-visible")
                    node.Visible = v is not ("false" or "0" or "no" or "hidden");
                else if (k is "visibility" or "-fx-visibility")
                    node.Visible = v is not ("hidden" or "false" or "collapse");
            }
        }
        return id;
    }

    private int AddText(string text, string style, double x, double y, double w, double h)
    {
        var fx = FxStyle.Parse(style);
        CheckFont(fx.Family, fx.Bold);
        return _host.Scene.Add(new SceneNode
        {
            Kind = "txt", X = (float)x, Y = (float)y, W = (float)w, H = (float)h, Text = text,
            Fill = fx.Fill, FontSize = fx.FontSize, Align = fx.Align, VAlign = fx.VAlign,
            FontFamily = fx.Family, Bold = fx.Bold, LetterSpacing = fx.LetterSpacing,
            Opacity = fx.Opacity, Visible = fx.Visible, Background = fx.Background
        });
    }

    private DynValue AddSwitch(CallbackArguments args)
    {
        // Signature: images..., x, y, w, h, fn.  The leading strings are the
        // frame images; the numbers behind them are the geometry.
        var images = new List<string>();
        int i = 0;
        while (i < args.Count && args.TypeAt(i) == DataType.String) images.Add(args[i++].String);
        double x = i < args.Count ? D(args, i++) : 0;
        double y = i < args.Count ? D(args, i++) : 0;
        double w = i < args.Count ? D(args, i++) : 40;
        double h = i < args.Count ? D(args, i++) : 40;
        int id = AddImage(images.FirstOrDefault() ?? "", x, y, w, h, "switch");
        if (_host.Scene.TryGet(id, out SceneNode node))
        {
            node.Turn = LastFunction(args);
            foreach (var file in images)
            {
                var bmp = DecodeBitmap(file);
                if (bmp is not null) node.Frames.Add(bmp);
            }
            if (node.Frames.Count > 0) node.Image = node.Frames[0];
        }
        return Num(id);
    }

    // ---- canvas --------------------------------------------------------

    private DynValue AddCanvas(CallbackArguments args)
    {
        double x = D(args, 0), y = D(args, 1), w = D(args, 2), h = D(args, 3);
        DynValue cb = args.Count > 4 ? args[4] : DynValue.Nil;
        var node = new SceneNode { Kind = "canvas", X = (float)x, Y = (float)y, W = (float)w, H = (float)h,
                                   CanvasBitmap = new SKBitmap((int)Math.Max(1, w), (int)Math.Max(1, h), SKColorType.Rgba8888, SKAlphaType.Premul),
                                   Tag = cb };
        int id = _host.Scene.Add(node);
        PaintCanvas(node, cb);
        return Num(id);
    }

    private DynValue RedrawCanvas(CallbackArguments args)
    {
        if (_host.Scene.TryGet(Id(args, 0), out SceneNode node))
        {
            DynValue cb = args.Count > 1 ? args[1] : node.Tag as DynValue ?? DynValue.Nil;
            if (DeferCanvasRedraw || _callbackDepth > 0 || _calls.Owned && !_calls.IsOwnerThread)
                MarkDirty(node, cb);
            else
                // Outside a callback and on the owner's thread: paint at once.
                PaintCanvas(node, cb);
        }
        return DynValue.Nil;
    }

    /// <summary>When set, canvas redraws are queued for FlushDirtyCanvases
    /// instead of painted at once.</summary>
    public bool DeferCanvasRedraw { get; set; }

    public int DirtyCanvasCount => _dirtyOrder.Count;

    /// <summary>Note a pending repaint; the flush paints the pixmap once, with
    /// the newest callback, no matter how many redraw calls arrived since.</summary>
    private void MarkDirty(SceneNode node, DynValue cb)
    {
        _dirtyCanvases[node] = cb;
        if (!_dirtyOrder.Contains(node)) _dirtyOrder.Add(node);
    }

    /// <summary>Paint every canvas queued since the last pass.
    /// Returns whether anything was painted — callers owning a native image
    /// cache use that to drop stale copies.</summary>
    public bool FlushDirtyCanvases()
    {
        if (_dirtyOrder.Count == 0) return false;
        var nodes = _dirtyOrder.ToArray();
        _dirtyOrder.Clear();
        foreach (SceneNode node in nodes)
        {
            if (!_dirtyCanvases.Remove(node, out DynValue cb)) continue;
            if (node.Removed) continue; // page closed between mark and flush
            PaintCanvas(node, cb);
        }
        return true;
    }

    private static object CbKey(DynValue cb)
        => !IsCb(cb) ? null : cb.Function ?? (object)cb.Callback;

    /// <summary>Run a widget callback with a copy of its arguments, recording
    /// the arguments it ran with against the callback.</summary>
    private void SubCall(DynValue cb, params DynValue[] values)
    {
        object key = CbKey(cb);
        if (key is not null)
            _lastCbArgs[key] = values;
        SafeCall(cb, (DynValue[])values.Clone());
    }

    /// <summary>Repaint every canvas from its recorded callback: an instrument
    /// switching faces re-encodes the face that just became visible, whose
    /// bitmap was otherwise only painted when its own timer last fired.</summary>
    public void RepaintAllCanvases()
    {
        foreach (SceneNode node in _host.Scene.Nodes.ToArray())
        {
            if (node.Kind != "canvas" || node.Removed || node.CanvasBitmap is null) continue;
            if (_lastCanvasCb.TryGetValue(node, out var cb)) PaintCanvas(node, cb);
        }
    }

    private void PaintCanvas(SceneNode node, DynValue cb)
    {
        // Inside another callback, or off the owner's thread, the Lua state
        // must not be touched: queue the repaint instead.
        if (_callbackDepth > 0 || _calls.Owned && !_calls.IsOwnerThread)
        {
            MarkDirty(node, cb);
            return;
        }
        // Keep the last good surface rather than draw into one that is not
        // ready.
        if (!SurfaceReady(node)) return;
        // SKBitmap/SKCanvas are not thread-safe: serialize painting.
        lock (_paint)
        {
        if (!SurfaceReady(node)) return;
        _lastCanvasCb[node] = cb;
        node.CanvasVersion++;
        SKCanvas c = null;
        try
        {
            c = new SKCanvas(node.CanvasBitmap);
            c.Clear(SKColors.Transparent);
            // The canvas's own base matrix — setTransform must be relative to
            // it, not to a fresh identity.
            _canvasBase = c.TotalMatrix;
            _drawCanvas = c;
            _activeCanvas = node;
            _path = new SKPath();
            DrawNow(cb);
            FlushFill();
        }
        // A script-side error must not throw out of the redraw into the
        // caller; it is logged instead.
        catch (Exception ex) { _host.Log.Add("canvas: " + ex.Message); }
        finally
        {
            _drawCanvas = null;
            _activeCanvas = null;
            _path?.Dispose();
            _path = null;
            c?.Dispose();
        }
        }
    }
}
