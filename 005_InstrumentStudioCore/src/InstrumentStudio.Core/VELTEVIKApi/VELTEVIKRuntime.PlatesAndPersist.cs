/*
 * Exposes loaded image plates to Lua as tables, draws named crops of them onto the current canvas
 * and disposes them on request. It also keeps script key/value state in JSON files, whose location
 * depends on whether both a panel id and an instance id are set. Setting either id reloads that
 * state. Saving splits keys marked with instrument scope into the shared instrument-level file and
 * puts the rest in the per-instance file. The rest of the code folds dataref override maps into
 * bindings, validates and clamps user property writes, queues aircraft-loaded notifications until
 * DrainScopeEvents runs them, and parses Lua sim-variable descriptions into binding candidates.
 */
using System.Globalization;
using InstrumentStudio.Core.Charts;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Scripting;
using KeraLua;
using SkiaSharp;

namespace InstrumentStudio.Core.VELTEVIKApi;

public sealed partial class VELTEVIKRuntime
{
    /// <summary>
    /// Builds the Lua view of a plate: id, size and source, plus a crops table keyed by crop name
    /// that holds x/y/w/h from each rectangle. It also copies whichever of the metadata keys geo,
    /// code, name and reason the plate's JSON meta carries; a key that is absent stays nil in Lua.
    /// </summary>
    private Table PlateTable(int id, VeltevikPlate p)
    {
        var pt = new Table(_host.Script)
        {
            ["id"] = id,
            ["width"] = p.Width,
            ["height"] = p.Height,
            ["source"] = p.Source
        };
        var crops = new Table(_host.Script);
        foreach (var (n, r) in p.Crops)
        {
            var ct = new Table(_host.Script);
            ct["x"] = r.Left; ct["y"] = r.Top;
            ct["w"] = r.Width; ct["h"] = r.Height;
            crops[n] = ct;
        }
        pt["crops"] = crops;
        foreach (var k in new[] { "geo", "code", "name", "reason" })
            if (p.Meta.TryGetProperty(k, out var e)) pt[k] = ToLua(e);
        return pt;
    }

    /// <summary>
    /// Converts a JSON element into a Lua value, recursing through arrays and objects. Every number
    /// becomes a double, and null or undefined kinds become nil.
    /// </summary>
    private DynValue ToLua(System.Text.Json.JsonElement e) => e.ValueKind switch
    {
        System.Text.Json.JsonValueKind.Number => DynValue.NewNumber(e.GetDouble()),
        System.Text.Json.JsonValueKind.String => DynValue.NewString(e.GetString()!),
        System.Text.Json.JsonValueKind.True => DynValue.True,
        System.Text.Json.JsonValueKind.False => DynValue.False,
        System.Text.Json.JsonValueKind.Array => DynValue.NewTable(ArrTable(e)),
        System.Text.Json.JsonValueKind.Object => DynValue.NewTable(ObjTable(e)),
        _ => DynValue.Nil
    };

    private Table ArrTable(System.Text.Json.JsonElement e)
    {
        // Lua sequences are 1-based, so the elements are stored at keys 1, 2, 3 and so on.
        var t = new Table(_host.Script); int i = 1;
        foreach (var v in e.EnumerateArray()) t[(object)i++] = ToLua(v);
        return t;
    }

    private Table ObjTable(System.Text.Json.JsonElement e)
    {
        var t = new Table(_host.Script);
        foreach (var p in e.EnumerateObject()) t[p.Name] = ToLua(p.Value);
        return t;
    }

    /// <summary>
    /// Accepts either a plate table, as built by PlateTable, from which it reads the id field, or a
    /// plain id argument. With no arguments it yields 0. A fractional id is truncated, so 3.7
    /// becomes 3, and a table whose id is not numeric falls back to Id(args, 0).
    /// </summary>
    private int PlateId(CallbackArguments args)
    {
        if (args.Count == 0) return 0;
        if (args[0].Type == DataType.Table)
        {
            var idv = args[0].Table.Get("id").CastToNumber();
            if (idv.HasValue) return (int)idv.Value;
        }
        return Id(args, 0);
    }

    /// <summary>
    /// The Lua arguments are plate, crop name (default "full"), x, y, w, h, angle and fade. Width
    /// and height default to the crop's own size, so a 40x20 crop drawn at (10,5) fills the rect
    /// from 10,5 to 50,25. The result is nil when there is no canvas, when the plate or crop is
    /// unknown, or when the plate's Draw fails; otherwise it is true.
    /// </summary>
    private DynValue PlateDraw(CallbackArguments args)
    {
        if (_drawCanvas is null) return DynValue.Nil;
        // Any pending fill is flushed before the plate is drawn, so output keeps the order in
        // which the script issued it.
        if (_pendFill is not null) FlushFill();
        int id = PlateId(args);
        if (!_plates.TryGetValue(id, out var plate)) return DynValue.Nil;
        string sl = args.Count > 1 && args[1].Type == DataType.String
            ? args[1].String! : "full";
        float x = (float)D(args, 2, 0), y = (float)D(args, 3, 0);
        var crop = plate.Crops.TryGetValue(sl, out var c) ? c : (SKRect?)null;
        if (crop is null) return DynValue.Nil;
        float w = (float)D(args, 4, crop.Value.Width);
        float h = (float)D(args, 5, crop.Value.Height);
        float ang = (float)D(args, 6, 0);
        bool fade = args.Count > 7 && args[7].CastToBool();
        bool ok = plate.Draw(_drawCanvas, sl, SKRect.Create(x, y, w, h), ang, fade);
        return ok ? DynValue.True : DynValue.Nil;
    }

    /// <summary>
    /// Disposes the plate and removes every _plateIds entry whose value is this id. The keys are
    /// copied to a list first because a dictionary cannot be modified while it is being enumerated.
    /// An unknown id does nothing.
    /// </summary>
    private DynValue PlateUnload(CallbackArguments args)
    {
        int id = PlateId(args);
        if (_plates.Remove(id, out var p))
        {
            p.Dispose();
            foreach (var k in _plateIds.Where(kv => kv.Value == id)
                                       .Select(kv => kv.Key).ToList())
                _plateIds.Remove(k);
        }
        return DynValue.Nil;
    }

    /// <summary>
    /// Setting either id reloads persisted state only once both ids are non-blank; until then the
    /// value is only stored.
    /// </summary>
    public string? PanelId
    {
        get => _panelId;
        set { _panelId = value; if (Scoped) LoadPersist(); }
    }

    public string? InstanceId
    {
        get => _instanceId;
        set { _instanceId = value; if (Scoped) LoadPersist(); }
    }

    public event Action<string, string>? UserPropChanged;

    private bool Scoped =>
        !string.IsNullOrWhiteSpace(PanelId) && !string.IsNullOrWhiteSpace(InstanceId);

    /// <summary>
    /// Replaces each character the OS forbids in file names with '_'. For example, "a/b" becomes
    /// "a_b", because '/' is invalid on every platform.
    /// </summary>
    private static string SafeName(string s)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) s=s.Replace(c,'_');
        return s;
    }

    private string ScopedPersistPath =>
        ScopedPersistFile(_host.Info, PanelId!, InstanceId!);

    /// <summary>
    /// Per-instance state lives under the instrument root at .veltevik-persist/panel/instance.json.
    /// For roots that MemoryFolders reports as memory-backed, it goes instead to a LocalCache props
    /// file named uuid.panel.instance.persist.
    /// </summary>
    public static string ScopedPersistFile(InstrumentInfo info, string panelId, string instanceId)
    {
        if (!MemoryFolders.IsMemory(info.RootPath))
            return Path.Combine(info.RootPath, ".veltevik-persist",
                SafeName(panelId), SafeName(instanceId) + ".json");
        return LocalCache.PropsFile(info.RootPath, info.RootPath,
            info.Uuid + "." + SafeName(panelId) + "." + SafeName(instanceId) + ".persist", true);
    }

    /// <summary>
    /// Writes an empty object instead of deleting the file, because an existing instance file stops
    /// LoadPersist from falling back to the unscoped file and re-seeding from it.
    /// </summary>
    public static void ClearScopedPersist(InstrumentInfo info, string panelId, string instanceId)
    {
        if (string.IsNullOrWhiteSpace(panelId) || string.IsNullOrWhiteSpace(instanceId)) return;
        WritePersistFile(ScopedPersistFile(info, panelId, instanceId), new Dictionary<string, object?>());
    }

    /// <summary>
    /// Each override key names a script-side binding. An override tagged for a different sim is
    /// skipped, unless its tag is blank or "*" or the current sim is unknown. Non-read overrides of
    /// kind write or action go into their own maps keyed by the script name and target Target, or
    /// Dataref when Target is blank. Read overrides replace bindings already registered under the
    /// key.
    /// </summary>
    public void UseDatarefOverrides(IReadOnlyDictionary<string, DatarefBinding>? overrides)
    {
        if (overrides == null || overrides.Count == 0) return;
        var sim = AircraftMatch.Current?.SimCode ?? "";
        foreach (var (key, o) in overrides)
        {
            if (o == null || string.IsNullOrWhiteSpace(key)) continue;
            if (!string.IsNullOrWhiteSpace(o.Sim) && o.Sim != "*" && sim.Length > 0
                && !string.Equals(o.Sim, sim, StringComparison.OrdinalIgnoreCase)) continue;
            if (!o.IsRead)
            {
                var tgt = string.IsNullOrWhiteSpace(o.Target) ? o.Dataref : o.Target;
                // A write or action override with no target and no scale or offset has nothing to
                // apply, so it is ignored.
                if (string.IsNullOrWhiteSpace(tgt) && o.Scale == null && o.Offset == null) continue;
                var kind = o.Kind.Trim().ToLowerInvariant();
                if (kind != "write" && kind != "action") continue;
                (kind == "write" ? _writeOverrides : _actionOverrides)[key] =
                    new DatarefBinding { Dataref = tgt ?? "", Script = key,
                        Type = o.Type, Index = o.Index, Sim = o.Sim,
                        Kind = kind, Target = o.Target, Scale = o.Scale, Offset = o.Offset,
                        Conversion = "none" };
                continue;
            }
            _datarefs.Bindings.RemoveAll(r =>
                string.Equals(r.Match, key, StringComparison.Ordinal));
            // The script name defaults to the override key, and Conversion defaults to "none" when
            // left blank.
            _datarefs.Bindings.Add(new DatarefBinding
            {
                Value = o.Value,
                Dataref = o.Dataref,
                Script = string.IsNullOrWhiteSpace(o.Script) ? key : o.Script,
                Type = o.Type,
                Count = o.Count,
                Index = o.Index,
                Conversion = string.IsNullOrWhiteSpace(o.Conversion) ? "none" : o.Conversion,
                Sim = o.Sim,
                Kind = o.Kind,
                Target = o.Target,
                Scale = o.Scale,
                Offset = o.Offset
            });
        }
    }

    /// <summary>
    /// Reads a flat JSON object into a case-insensitive dictionary. Numbers become double and
    /// booleans become bool; any other kind is stored as its ToString text, which is the value for
    /// strings and the raw JSON for nested values. A missing or malformed file yields an empty
    /// dictionary, because every exception is swallowed.
    /// </summary>
    private static Dictionary<string, object?> ReadPersistFile(string path)
    {
        var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(path)) return d;
            var raw = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(
                File.ReadAllText(path));
            if (raw == null) return d;
            foreach (var kv in raw)
                d[kv.Key] = kv.Value.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.Number => kv.Value.GetDouble(),
                    System.Text.Json.JsonValueKind.True => true,
                    System.Text.Json.JsonValueKind.False => false,
                    _ => kv.Value.ToString()
                };
        }
        catch {}
        return d;
    }

    /// <summary>
    /// Creates the parent folder if needed and overwrites the whole file; any I/O or serialization
    /// exception is swallowed.
    /// </summary>
    private static void WritePersistFile(string path, Dictionary<string, object?> values)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path,
                System.Text.Json.JsonSerializer.Serialize(values));
        }
        catch {}
    }

    /// <summary>
    /// Without scope, state comes from PersistPath. With scope, it comes from the instance file, or
    /// from PersistPath when no instance file exists yet. Inherited non-empty state is then copied
    /// into the instance file, unless Isolated, so later loads read the instance copy.
    /// </summary>
    private void LoadPersist()
    {
        _persist.Clear();
        if (!Scoped)
        {
            foreach (var kv in ReadPersistFile(PersistPath)) _persist[kv.Key] = kv.Value;
            return;
        }
        var scoped = ScopedPersistPath;
        var d = ReadPersistFile(File.Exists(scoped) ? scoped : PersistPath);
        foreach (var kv in d) _persist[kv.Key] = kv.Value;
        if (!File.Exists(scoped) && _persist.Count > 0 && !Isolated) WritePersistFile(scoped, _persist);
    }

    /// <summary>
    /// Isolated runtimes never write. A scoped save writes every key except the instrument-scoped
    /// ones to the instance file. It then merges those shared keys into the current instrument file
    /// by reading it, changing it and writing it back, so other keys there survive. Example: with
    /// shared key "theme", state {theme, zoom} writes zoom to the instance file and updates only
    /// theme in PersistPath.
    /// </summary>
    private void SavePersist()
    {
        if (Isolated) return;
        if (!Scoped) { WritePersistFile(PersistPath, _persist); return; }
        var local = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in _persist)
            if (!_sharedPersistKeys.Contains(kv.Key)) local[kv.Key] = kv.Value;
        WritePersistFile(ScopedPersistPath, local);
        if (_sharedPersistKeys.Count > 0)
        {
            var shared = ReadPersistFile(PersistPath);
            foreach (var k in _sharedPersistKeys)
                if (_persist.TryGetValue(k, out var v)) shared[k] = v;
            WritePersistFile(PersistPath, shared);
        }
    }

    /// <summary>
    /// Marks a key as instrument-scoped when the fourth argument is a table whose scope is
    /// "instrument", in any case. The shared value is pulled from PersistPath into _persist only
    /// the first time a key is marked, and only when scoped; it then overrides the instance value.
    /// </summary>
    private void ApplyPersistScope(CallbackArguments args, string key)
    {
        if (args.Count < 4 || args.TypeAt(3) != DataType.Table) return;
        if (!string.Equals(args[3].Table.Get("scope").CastToString(),
                "instrument", StringComparison.OrdinalIgnoreCase)) return;
        if (!_sharedPersistKeys.Add(key) || !Scoped) return;
        var shared = ReadPersistFile(PersistPath);
        if (shared.TryGetValue(key, out var v)) _persist[key] = v;
    }

    /// <summary>
    /// Sets a declared user property, matching its name without regard to case; an undeclared name
    /// returns false. An enum value must exactly match one of the options when options exist. A
    /// numeric result is clamped to Min..Max when both are set, so 150 with range 0..100 is stored
    /// as 100. The value is stored under the declared name's casing, and listeners receive its text
    /// form.
    /// </summary>
    private DynValue UserPropSet(CallbackArguments args)
    {
        string key = Str(args, 0, "");
        var p = Properties.FirstOrDefault(q => q.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (p == null) return DynValue.False;
        object? raw = args.Count > 1 ? args[1].ToObject() : null;
        string text = PropText(raw);
        if (p.Type == "enum" && p.Options.Count > 0 && !p.Options.Contains(text)) return DynValue.False;
        object? v = CoerceProp(p.Type, text, raw);
        if (v is double d && p.Min is double mn && p.Max is double mx) v = Math.Clamp(d, mn, mx);
        if (v is long l && p.Min is double mn2 && p.Max is double mx2) v = (long)Math.Clamp(l, mn2, mx2);
        _userProps[p.Name] = v;
        UserPropChanged?.Invoke(p.Name, PropText(v));
        return DynValue.True;
    }

    /// <summary>
    /// Returns nil until an aircraft has been matched.
    /// </summary>
    private DynValue SimAircraft()
    {
        var cur = AircraftMatch.Current;
        if (cur is null) return DynValue.Nil;
        return DynValue.NewTable(AircraftTable(cur));
    }

    private Table AircraftTable(LoadedAircraft cur) =>
        new(_host.Script)
        {
            ["sim"] = DynValue.NewString(cur.SimCode),
            ["title"] = DynValue.NewString(cur.Title),
            ["icao"] = DynValue.NewString(cur.Icao),
            ["model"] = DynValue.NewString(cur.Model),
            ["path"] = DynValue.NewString(cur.Path)
        };

    /// <summary>
    /// The aircraft-loaded handler is attached at most once per runtime and never when Isolated.
    /// The subscription itself is registered through SubscribeNamedBag in every case.
    /// </summary>
    private DynValue EventSubscribe(CallbackArguments args)
    {
        if (Str(args, 0, "").Equals("aircraft_loaded", StringComparison.OrdinalIgnoreCase)
            && !_aircraftHooked && !Isolated)
        {
            _aircraftHooked = true;
            AircraftMatch.Loaded += OnAircraftLoaded;
        }
        return SubscribeNamedBag("event_subscribe", args);
    }

    /// <summary>
    /// The handler only queues the call; listeners run when DrainScopeEvents empties the queue.
    /// </summary>
    private void OnAircraftLoaded(LoadedAircraft cur)
    {
        _scopeEvents.Enqueue(() => FireWithTable("aircraft_loaded", AircraftTable(cur)));
    }

    /// <summary>
    /// Handlers are looked up under "event_subscribe:" plus the event name. The list is copied
    /// first, so a handler may subscribe or unsubscribe while it runs. All handlers receive the
    /// same payload table.
    /// </summary>
    private void FireWithTable(string key, Table payload)
    {
        if (!_namedSubs.TryGetValue("event_subscribe:" + key, out var list)) return;
        foreach (var (_, fn) in list.ToArray()) SafeCall(fn, DynValue.NewTable(payload));
    }

    /// <summary>
    /// A scope other than "all" (in any case) only notifies listeners with scope "props". "all"
    /// also clears in-memory state and, unless Isolated, deletes the active persist file. In scoped
    /// mode an empty instance file is then recreated if its folder still exists, so the next load
    /// does not re-seed from the unscoped file.
    /// </summary>
    public void Reset(string scope)
    {
        bool all = string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase);
        var payload = new Table(_host.Script)
        {
            ["scope"] = DynValue.NewString(all ? "all" : "props")
        };
        FireWithTable("reset", payload);
        if (!all) return;
        _persist.Clear();
        if (Isolated) return;
        try
        {
            if (Scoped && File.Exists(ScopedPersistPath)) File.Delete(ScopedPersistPath);
            else if (!Scoped && File.Exists(PersistPath)) File.Delete(PersistPath);
            if (Scoped && Directory.Exists(Path.GetDirectoryName(ScopedPersistPath)!))
                WritePersistFile(ScopedPersistPath, new Dictionary<string, object?>());
        }
        catch { }
    }

    /// <summary>
    /// Runs the queued actions in order until the queue is empty, including any actions queued
    /// while draining.
    /// </summary>
    private void DrainScopeEvents()
    {
        while (_scopeEvents.TryDequeue(out var a)) a();
    }

    /// <summary>
    /// Unhooks the aircraft handler if it is attached, so the static event no longer references
    /// this runtime, then leaves the panel.
    /// </summary>
    public void DetachScope()
    {
        if (_aircraftHooked) AircraftMatch.Loaded -= OnAircraftLoaded;
        _aircraftHooked = false;
        LeavePanel();
    }

    private void ReleaseSimWatches()
    {
        foreach (var w in _simWatches) Live.Sim.Unwatch(w);
        _simWatches.Clear();
    }

    /// <summary>
    /// Applies an override's scale and offset only to double, float, int or long values. A value of
    /// any other type, or an override with neither scale nor offset, passes through unchanged.
    /// </summary>
    private static object OverrideValue(DatarefBinding? o, object value) =>
        o is {Scale:not null} or {Offset:not null}
            ? value switch
            {
                double d => o.ApplyWrite(d),
                float f => o.ApplyWrite(f),
                int i => o.ApplyWrite(i),
                long l => o.ApplyWrite(l),
                _ => value
            }
            : value;

    /// <summary>
    /// X-Plane counts as connected when the bus is an open plugin bus or any UDP bus; the other
    /// flag is Live.Sim's open state. Both flags are logged, and SimSource.Choose picks the result.
    /// </summary>
    private string SimActive()
    {
        bool x = (_host.Bus is XPlanePluginBus pb && pb.IsOpen) || _host.Bus is XPlaneUdpBus;
        bool s = Live.Sim.IsOpen;
        SimSource.LogBoth(x, s);
        return SimSource.Choose(x, s);
    }

    /// <summary>
    /// These readers are lenient about type: a wrong type gives null, or 0 for IntOf. StrOf turns
    /// numbers into invariant-culture text, so 1.5 reads as "1.5" in any locale.
    /// </summary>
    private static Table? TableOf(DynValue? v)
        => v is null || v.Type != DataType.Table ? null : v.Table;
    private static string? StrOf(DynValue? v) => v?.Type switch
    {
        DataType.String => v.String,
        DataType.Number => v.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => null
    };
    private static double? NumOf(DynValue? v)
        => v is not null && v.Type == DataType.Number ? v.Number : null;
    private static int IntOf(DynValue? v)
        => v is not null && v.Type == DataType.Number ? (int)v.Number : 0;

    /// <summary>
    /// Turns one side of a sim binding into candidates. It accepts a bare string, a table with
    /// names or name, a list of such tables parsed recursively, or a flat string list passed to
    /// SimBindSpec.FromFlat. A positive index field replaces the inherited index. X-Plane prefers
    /// "type" over "unit" as the type key, and the other sim the reverse; the defaults are FLOAT
    /// and Number.
    /// </summary>
    private List<SimBindSpec.Cand> ParseSide(DynValue? v, bool xpl, int index)
    {
        var bad = new List<SimBindSpec.Cand>();
        if (v is null || v.IsNil()) return bad;
        if (v.Type == DataType.String)
            return SimBindSpec.FromFlat(new[] { v.String! }, xpl, index);
        var t = TableOf(v);
        if (t is null) return bad;
        int idx = IntOf(t.Get("index")) is var i && i > 0 ? i : index;

        string? typeKey = StrOf(t.Get(xpl ? "type" : "unit"))
                          ?? StrOf(t.Get(xpl ? "unit" : "type"));
        var names = TableOf(t.Get("names"));
        if (names is not null)
        {
            var outs = new List<SimBindSpec.Cand>();
            foreach (var raw in names.Values.Select(StrOf).Where(s => !string.IsNullOrWhiteSpace(s)))
                outs.Add(new SimBindSpec.Cand(raw!.Trim(), typeKey ?? (xpl ? "FLOAT" : "Number"), idx));
            return outs;
        }
        var one = StrOf(t.Get("name"));
        if (one is not null)
            return new List<SimBindSpec.Cand>
            {
                new(one.Trim(), typeKey ?? (xpl ? "FLOAT" : "Number"), idx)
            };

        // Nested tables are read from key 1 upward until the first entry that is not a table, so a
        // gap ends the list.
        if (t.Get(1).Type == DataType.Table)
        {
            var outs = new List<SimBindSpec.Cand>();
            for (int k = 1; t.Get(k).Type == DataType.Table; k++)
                outs.AddRange(ParseSide(t.Get(k), xpl, idx));
            return outs;
        }
        var flat = new List<string>();
        for (int k = 1; t.Get(k).Type == DataType.String; k++)
            flat.Add(t.Get(k).String!);
        var c = SimBindSpec.FromFlat(flat, xpl, idx);
        // An explicit type key overrides whatever types FromFlat assigned.
        if (typeKey != null)
            c = c.Select(x => x with { Type = typeKey }).ToList();
        return c;
    }

    /// <summary>
    /// An l field names an L: variable, and the prefix is added when missing, so {l="GEAR"} becomes
    /// L:GEAR with unit Number unless a unit is given. Any other value is parsed as a non-X-Plane
    /// side.
    /// </summary>
    private List<SimBindSpec.Cand> ParseFsSide(DynValue? v, int index)
    {
        var t = TableOf(v);
        if (t is not null)
        {
            var c = StrOf(t.Get("l"));
            if (c is not null)
            {
                var l = c.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? c : "L:" + c;
                return new List<SimBindSpec.Cand>(
                    new[] { new SimBindSpec.Cand(l, StrOf(t.Get("unit")) ?? "Number", index) });
            }
        }
        return ParseSide(v, xpl: false, index);
    }

    /// <summary>
    /// Returns bindings whose Script equals the id exactly and whose Dataref is set; a blank id
    /// gives an empty list.
    /// </summary>
    private List<DatarefBinding> SimOverrides(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return new();
        return _datarefs.Bindings
            .Where(r => string.Equals(r.Script, id, StringComparison.Ordinal)
                        && !string.IsNullOrWhiteSpace(r.Dataref)).ToList();
    }
}
