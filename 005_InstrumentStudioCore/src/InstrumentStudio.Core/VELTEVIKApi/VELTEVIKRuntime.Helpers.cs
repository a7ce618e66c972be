using System.IO;
using System.Text.Json;
using KeraLua;
using InstrumentStudio.Core.Charts;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Scripting;
using Table = InstrumentStudio.Core.Scripting.Table;

namespace InstrumentStudio.Core.VELTEVIKApi;

public sealed partial class VELTEVIKRuntime
{
    // ---- argument helpers ---------------------------------------------------

    private static int Id(CallbackArguments a, int i) =>
        a.Count > i && a.NumberAt(i) is { } n ? (int)n : 0;

    /// Warns once per API that a script passed a nil object handle.
    private void NilObject(string api)
    {
        if (!_nilWarned.Add(api)) return;
        _host.Warn("Compatibility: " + api + " was called with a nil object, so the call was skipped. The object may be created later in the script.");
    }

    private static double D(CallbackArguments a, int i, double def = 0) => a.NumberAt(i) ?? def;

    private static string Str(CallbackArguments a, int i, string def = "") => a.StringAt(i) ?? def;

    private static bool B(CallbackArguments a, int i) => a.BoolAt(i);

    private static DynValue Num(double n) => DynValue.NewNumber(n);

    private DynValue SetGroupVisibleNil(NodeGroup group, bool visible)
    {
        SetGroupVisible(group, visible);
        return DynValue.Nil;
    }

    /// Applies an action to the scene node whose id is the first argument, or to
    /// every member node when the id names a group.
    private DynValue Node(CallbackArguments args, Action<SceneNode> act)
    {
        if (args.Count == 0 || !args.NumberAt(0).HasValue)
        {
            NilObject(_currentApi);
            return DynValue.Nil;
        }
        int id = Id(args, 0);
        if (_host.Scene.TryGet(id, out var node))
        {
            act(node);
        }
        else if (_groups.TryGetValue(id, out var group))
        {
            foreach (var memberId in group.Ids)
                if (_host.Scene.TryGet(memberId, out var member))
                    act(member);
        }
        return DynValue.Nil;
    }

    // ---- help URLs ----------------------------------------------------------

    /// The instrument's help page, as declared by the script or by the
    /// info.xml <helpUrl>. Null while none was accepted.
    public string? HelpUrl => _helpUrl;

    /// Applies the info.xml <helpUrl>. Rejects a bad URL into the log instead of
    /// failing the load.
    private void ApplyDeclaredHelp()
    {
        var raw = _host.Info.HelpUrl;
        if (string.IsNullOrWhiteSpace(raw)) return;
        if (HelpUrls.TryNormalize(raw, out var url)) _helpUrl = url;
        else RejectHelp("info.xml <helpUrl>", raw!);
    }

    //: instrument_set_help_url(url)
    //:
    //: Sets the address of this instrument's help topic. A value that is not an
    //: absolute http(s) URL is rejected into the log and the previous one is kept.
    //:
    //: @example
    //: instrument_set_help_url("https://example.com/help/my-instrument")
    //: @end_example
    //:
    //: Returns `true` if the URL was accepted.
    //:
    private DynValue InstrumentSetHelpUrl(CallbackArguments args)
    {
        var raw = Str(args, 0);
        if (!HelpUrls.TryNormalize(raw, out var url))
        {
            RejectHelp("instrument_set_help_url", raw);
            return DynValue.False;
        }
        _helpUrl = url;
        return DynValue.True;
    }

    //: user_prop_set_help(id, url)
    //:
    //: Sets a help link on one of this instrument's user props. This `id` is the
    //: user prop's name, matched without regard to case. A value that is not an
    //: absolute http(s) URL is rejected into the log and the prop is untouched.
    //: Unknown ids are logged once.
    //:
    //: Returns `true` if the URL was accepted.
    //:
    private DynValue UserPropSetHelp(CallbackArguments args)
    {
        var id = Str(args, 0);
        var prop = Properties.FirstOrDefault(p => p.Name.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (prop is null)
        {
            LogHelpOnce($"user_prop_set_help\0id\0{id}",
                $"Help URL ignored (user_prop_set_help): no user property with id '{id}'.");
            return DynValue.False;
        }
        var raw = args.Count > 1 ? Str(args, 1) : "";
        if (!HelpUrls.TryNormalize(raw, out var url))
        {
            RejectHelp("user_prop_set_help", raw);
            return DynValue.False;
        }
        prop.HelpUrl = url;
        return DynValue.True;
    }

    private void RejectHelp(string source, string raw)
    {
        var shown = raw.Trim();
        LogHelpOnce($"{source}\0{shown}",
            $"Help URL ignored ({source}): not an absolute http or https URL ({shown}).");
    }

    /// Logs a help note the first time its exact cause occurs, so a parse
    /// loop or a missing string cannot flood the log.
    private void LogHelpOnce(string key, string message)
    {
        if (!_helpRejected.Add(key)) return;
        _host.Warn(message);
    }

    // ---- hardware map -------------------------------------------------------

    private HwAssignmentSet HwAssign => _hwAssign ??=
        HwAssignmentSet.Load(_host.Info.Uuid ?? "");

    private string TakeHwName()
    {
        var n = _hwName;
        _hwName = "";
        return n;
    }

    /// The input signals in script-definition order, one per name.
    public IReadOnlyList<HwInput> HwInputs() => _hw.OrderBy(p => p.Key)
        .Select(p => p.Value).Where(n => n.Drive != null && n.Name.Length > 0)
        .Select(n => new HwInput(n.Name, n.Kind))
        .DistinctBy(x => x.Name).ToList();

    /// Drives a hardware input as the operator did. False if that device is no
    /// longer defined, or the press/turn does not match the device's kind.
    public bool DriveHw(string name, string kind, int value)
    {
        if (_disposed) return false;
        var node = _hw.OrderBy(p => p.Key).Select(p => p.Value)
            .LastOrDefault(n => n.Drive != null && n.Name == name);
        if (node == null) return false;
        bool match = node.Kind == "hw_dial_add" ? kind == "turn" && value != 0 : kind == "press";
        if (!match) return false;
        node.Drive!(value);
        return true;
    }

    /// Rewrites every string argument that parses as a hardware id to the id
    /// currently assigned to it.
    private CallbackArguments HwMapIds(CallbackArguments args)
    {
        var any = false;
        var rewritten = new List<DynValue>();
        for (int i = 0; i < args.Count; i++)
        {
            var a = args[i];
            if (a.Type == DataType.String && HwBoards.ParseId(a.String) != null)
            {
                a = DynValue.NewString(HwAssign.ResolveId(a.String));
                any = true;
            }
            rewritten.Add(a);
        }
        return any ? new CallbackArguments(rewritten, false) : args;
    }

    //: hw_*_add(name, ...)
    //:
    //: Declares a named hardware signal. The pins it needs follow from its kind
    //: (and, for buttons and switches, from the leading numbers; for steppers and
    //: character displays, from the device type given after the name). No pin is
    //: given in the script; they are assigned on the Hardware tab and passed on
    //: in place of the name. `hw_message_port_add(name, ...)` passes the assigned
    //: device and the name as `device/name`.
    private CallbackArguments HwMap(string kind, CallbackArguments args)
    {
        _hwName = args.Count > 0 && args.TypeAt(0) == DataType.String ? args[0].String : "";
        if (args.Count == 0 || args.TypeAt(0) != DataType.String) return args;
        var name = args[0].String;

        bool literal = kind == "hw_stepper_motor_add" || kind == "hw_chr_display_add"
            ? args.TypeAt(1) == DataType.String
            : !HwSignals.LooksLikePin(name);
        if (!literal) return HwMapIds(args);

        var positions = Enumerable.Range(0, args.Count).Select(i => args[i]).ToList();
        var rest = positions.Skip(1).ToList();
        var positionalIds = rest.TakeWhile(v => v.Type == DataType.Number).Select(v => v.Number).ToList();
        var deviceType = kind == "hw_stepper_motor_add" || kind == "hw_chr_display_add" ? args[1].String : null;
        var sig = HwSignals.For(kind, kind == "hw_button_array_add" || kind == "hw_switch_add"
            ? positionalIds : Array.Empty<double>(), deviceType);

        var node = new HwDeclaration(name, kind, sig);
        HwDeclared.RemoveAll(d => d.Name == name);
        HwDeclared.Add(node);
        if (!string.IsNullOrEmpty(_host.Info.Uuid))
            HwRuntimeDeclarations.Add(_host.Info.Uuid, node);

        var assigned = HwAssign.Resolve(name, sig) ?? sig.Select(_ => "").ToList();
        bool complete = assigned.All(p => p.Length > 0);

        // Report every signal still without a pin.
        if (!complete && sig.Count > 0)
            _host.Log.Add($"hw: \"{name}\" ({node.KindText}) has no pin for " +
                $"{string.Join(", ", sig.Where((_, i) => assigned[i].Length == 0))}. " +
                "Assign it on the Hardware tab.");

        var assignedSuffix = rest.Where(v => v.Type is DataType.Function or DataType.ClrFunction).ToList();

        DynValue S(string s) => DynValue.NewString(s);

        List<DynValue> mapped = kind switch
        {
            "hw_button_array_add" =>
            [
                DynValue.NewNumber(positionalIds.Count > 0 ? positionalIds[0] : 1),
                DynValue.NewNumber(positionalIds.Count > 1 ? positionalIds[1] : 1),
                .. complete ? assigned.Select(S) : [],
                .. assignedSuffix,
            ],
            "hw_switch_add" =>
            [
                .. assigned.Where(p => p.Length > 0).Select(S),
                .. assigned.Any(p => p.Length > 0) ? [] : new[] { S("") },
                .. assignedSuffix,
            ],
            "hw_dial_add" =>
            [
                S(complete ? assigned[0] : ""),
                S(complete ? assigned[1] : ""),
                .. assignedSuffix,
            ],
            "hw_stepper_motor_add" =>
            [
                .. rest.Take(3).ToList(),
                .. Enumerable.Repeat(DynValue.Nil, 3 - rest.Take(3).Count()),
                .. complete ? assigned.Select(S) : [],
            ],
            "hw_chr_display_add" =>
            [
                .. rest.Take(2).ToList(),
                .. Enumerable.Repeat(DynValue.Nil, 2 - rest.Take(2).Count()),
                .. complete ? assigned.Select(S) : [],
            ],
            "hw_message_port_add" =>
            [
                S(HwAssign.Find(name) is { } pr && HwAssign.DeviceFor(pr) is { } dev
                    ? dev + "/" + name.Trim().Replace(' ', '_') : name.Trim().Replace(' ', '_')),
                .. rest,
            ],
            _ =>
            [
                S(assigned.Count > 0 ? assigned[0] : ""),
                .. rest,
            ],
        };
        return new CallbackArguments(mapped, false);
    }

    // ---- panel bus ----------------------------------------------------------

    public void JoinPanel(string session)
    {
        if (Isolated || string.IsNullOrWhiteSpace(session) || string.IsNullOrWhiteSpace(InstanceId)) return;
        LeavePanel();
        _peer = PanelBus.Join(session, InstanceId, _host.Info.Uuid ?? "", _host.Info.Type ?? "");
    }

    private void LeavePanel()
    {
        if (_peer != null) PanelBus.Leave(_peer);
        _peer = null;
    }

    private Table PeerTable(PanelBus.Member m) => new(_host.Script)
    {
        ["instance_id"] = DynValue.NewString(m.InstanceId),
        ["uuid"] = DynValue.NewString(m.Uuid),
        ["name"] = DynValue.NewString(m.Name),
    };

    //: panel_peers(uuid) -> array of { instance_id, uuid, name }
    //:
    //: The other instruments on this panel. `uuid` filters to one instrument.
    //: Returns an empty array off a panel.
    //:
    private DynValue PanelPeers(CallbackArguments args)
    {
        var list = new Table(_host.Script);
        if (_peer == null) return DynValue.NewTable(list);
        string? only = args.Count > 0 && args.TypeAt(0) == DataType.String ? args[0].String : null;
        int i = 1;
        foreach (var m in PanelBus.Peers(_peer, only))
            list[i++] = DynValue.NewTable(PeerTable(m));
        return DynValue.NewTable(list);
    }

    //: panel_send(instance_id, topic, data) -> sent
    //:
    //: One message to one peer. `topic` must be a non-empty string; `data` is any
    //: plain Lua value (string/number/bool/nil/table). 64 KB cap. False if the
    //: message could not be delivered.
    //:
    private DynValue PanelSend(CallbackArguments args)
    {
        if (_peer == null) return DynValue.False;
        var id = Str(args, 0);
        string topic = Str(args, 1);
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(topic)) return DynValue.False;
        string json;
        try { json = PayloadJson(args.Count > 2 ? args[2] : DynValue.Nil); }
        catch (Exception e) { _host.Log.Add("panel_send: " + e.Message); return DynValue.False; }
        if (System.Text.Encoding.UTF8.GetByteCount(json) > 65536)
        { _host.Log.Add("panel_send: payload over " + 65536 / 1024 + " KB"); return DynValue.False; }
        return DynValue.NewBoolean(PanelBus.Send(_peer, id, topic, json) > 0);
    }

    // Serialises a Lua value as JSON. Sequence tables become arrays; non-sequence tables objects.
    public static string PayloadJson(DynValue v)
    {
        using var ms = new MemoryStream();
        using var w = new Utf8JsonWriter(ms);
        WriteJson(w, v, 0);
        w.Flush();
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    private static void WriteJson(Utf8JsonWriter w, DynValue v, int depth)
    {
        if (depth > 16) throw new InvalidOperationException("payload nested too deep");
        switch (v.Type)
        {
            case DataType.Nil:
            case DataType.Void: w.WriteNullValue(); return;
            case DataType.Boolean: w.WriteBooleanValue(v.CastToBool()); return;
            case DataType.Number:
                if (double.IsNaN(v.Number) || double.IsInfinity(v.Number))
                    throw new InvalidOperationException("payload has NaN or infinity");
                w.WriteNumberValue(v.Number); return;
            case DataType.String: w.WriteStringValue(v.String); return;
            case DataType.Table:
            {
                var pairs = v.Table.Pairs.ToList();
                bool array = pairs.Count > 0 && pairs.All(p => p.Key.Type == DataType.Number) &&
                             pairs.Select(p => p.Key.Number).OrderBy(x => x).Select((x, i) => x == i + 1).All(b => b);
                if (array)
                {
                    w.WriteStartArray();
                    foreach (var p in pairs.OrderBy(p => p.Key.Number)) WriteJson(w, p.Value, depth + 1);
                    w.WriteEndArray();
                }
                else
                {
                    w.WriteStartObject();
                    foreach (var p in pairs)
                    {
                        string name = p.Key.Type switch
                        {
                            DataType.String => p.Key.String,
                            DataType.Number => p.Key.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            DataType.Boolean => p.Key.CastToBool() ? "true" : "false",
                            _ => throw new InvalidOperationException("payload key must be a string or number"),
                        };
                        w.WritePropertyName(name);
                        WriteJson(w, p.Value, depth + 1);
                    }
                    w.WriteEndObject();
                }
                return;
            }
            default: throw new InvalidOperationException("payload cannot hold a " + v.Type.ToString().ToLowerInvariant());
        }
    }

    // Empties the inbox, firing panel_message for each message when the script subscribed.
    private void DrainPanelMessages()
    {
        if (_peer == null) return;
        bool subscribed = _namedSubs.ContainsKey("event_subscribe:panel_message");
        while (_peer.Inbox.TryDequeue(out var m))
        {
            if (!subscribed) continue;
            var t = new Table(_host.Script);
            t["from"] = DynValue.NewString(m.From);
            t["uuid"] = DynValue.NewString(m.Uuid);
            t["topic"] = DynValue.NewString(m.Topic);
            using var doc = JsonDocument.Parse(m.PayloadJson);
            t["payload"] = JsonToLua(_host.Script, doc.RootElement);
            FireWithTable("panel_message", t);
        }
    }

    //: plate_load(path)
    //:
    //: Loads a mounting plate by path. Plates are cached by path. Returns a `plate`
    //: handle, or `nil` when the plate cannot be found or decoded.
    //:
    //: @example
    //: local plate = plate_load("plates/1/1U_plain.spp")
    //: @end_example
    //:
    private DynValue PlateLoad(CallbackArguments args)
    {
        var path = Str(args, 0);
        if (string.IsNullOrWhiteSpace(path)) return DynValue.Nil;
        if (!_plateIds.TryGetValue(path, out var id) || !_plates.ContainsKey(id))
        {
            // Try the resolved file first, then the packed copy.
            byte[]? bytes = null;
            try
            {
                var full = Resolve(path);
                if (InstrumentFs.Exists(full))
                    using (var s = InstrumentFs.OpenRead(full))
                    using (var m = new MemoryStream()) { s.CopyTo(m); bytes = m.ToArray(); }
            }
            catch { }
            bytes ??= ReadPacked(path);
            if (bytes == null) { WarnImageMissing(path); return DynValue.Nil; }
            try
            {
                var plate = VeltevikPlate.Decode(bytes);
                id = _nextPlate++;
                _plates[id] = plate;
                _plateIds[path] = id;
            }
            catch (Exception e)
            {
                _host.Log.Add($"plate_load: {path}: {e.Message}");
                return DynValue.Nil;
            }
        }
        return DynValue.NewTable(PlateTable(id, _plates[id]));
    }
}
