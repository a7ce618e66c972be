using System.Globalization;
using System.IO;
using InstrumentStudio.Core.Scripting;
using SkiaSharp;

namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>Studio timers: the timer pump, lake tiles for the map, and call-site lookup for resource warnings.</summary>
public sealed partial class VELTEVIKRuntime
{
    // --------------------------------------------------------------- world (Studio lake tiles)

    /// <summary>Loads the lake tiles around the given position into the script's MAP_LAKES table.</summary>
    private void LoadLakeTiles(Script script, double lat, double lon)
    {
        string root = _host.DataRoot;

        // Key by the 2° tile the position falls in; nothing to do while it stays in the same tile.
        const double ts = 2.0;
        int latTile = (int)Math.Floor(lat / ts) * (int)ts;
        int lonTile = (int)Math.Floor(lon / ts) * (int)ts;
        string key = latTile + ":" + lonTile;
        if (key == _lakeTileKey)
            return;

        var bytes = new List<byte[]>();
        for (int dLat = -(int)ts; dLat <= (int)ts; dLat += (int)ts)
        for (int dLon = -(int)ts; dLon <= (int)ts; dLon += (int)ts)
        {
            string name = $"N{latTile + dLat:00}{(lonTile + dLon < 0 ? "W" : "E")}{Math.Abs(lonTile + dLon):000}.json";
            byte[]? b = null;
            if (!string.IsNullOrWhiteSpace(root))
            {
                foreach (string dir in new[] { "lakes", Path.Combine("resources", "lakes") })
                {
                    string p = Path.Combine(root, dir, name);
                    if (!InstrumentFs.Exists(p)) continue;
                    try { b = InstrumentFs.ReadAllBytes(p); } catch { b = null; }
                    if (b is { Length: > 0 }) break;
                    b = null;
                }
            }
            b ??= ReadPacked("lakes/" + name);
            if (b is { Length: > 0 }) bytes.Add(b);
        }

        _catalogLakes ??= script.Globals.Get("MAP_LAKES") is { Type: DataType.Table } cur ? cur.Table : null;
        if (bytes.Count == 0)
        {
            // No tiles found: keep the bundled catalog so there's something to draw.
            if (_catalogLakes != null)
                script.Globals["MAP_LAKES"] = DynValue.NewTable(_catalogLakes);
            _lakeTileKey = key;
            return;
        }

        var merged = new Table(script);
        int n = 1;
        // A lake can straddle a 2° tile edge, so adjacent tiles share rows — drop the repeats.
        var dedup = new HashSet<string>();
        foreach (byte[] b in bytes)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(b);
                if (!doc.RootElement.TryGetProperty("lakes", out var arr) || arr.ValueKind != System.Text.Json.JsonValueKind.Array)
                    continue;
                foreach (var el in arr.EnumerateArray())
                    if (dedup.Add(el.GetRawText())) merged[n++] = JsonToLua(script, el);
            }
            catch { /* ignore bad tile */ }
        }

        if (n == 1)
        {
            // Tiles were loaded but produced no lakes (coastal tile, empty, …). Keep whatever
            // MAP_LAKES currently holds rather than blanking the gauge to zero rows.
            _lakeTileKey = key;
            return;
        }

        script.Globals["MAP_LAKES"] = DynValue.NewTable(merged);
        _lakeTileKey = key;
    }

    private static DynValue JsonToLua(Script script, System.Text.Json.JsonElement el)
    {
        switch (el.ValueKind)
        {
            case System.Text.Json.JsonValueKind.Object:
            {
                var t = new Table(script);
                foreach (var prop in el.EnumerateObject())
                    t[prop.Name] = JsonToLua(script, prop.Value);
                return DynValue.NewTable(t);
            }
            case System.Text.Json.JsonValueKind.Array:
            {
                var t = new Table(script);
                int i = 1;
                foreach (var item in el.EnumerateArray())
                    t[i++] = JsonToLua(script, item);
                return DynValue.NewTable(t);
            }
            case System.Text.Json.JsonValueKind.String:
                return DynValue.NewString(el.GetString() ?? "");
            case System.Text.Json.JsonValueKind.Number:
                return DynValue.NewNumber(el.GetDouble());
            case System.Text.Json.JsonValueKind.True:
            case System.Text.Json.JsonValueKind.False:
                return DynValue.NewBoolean(el.GetBoolean());
            default:
                return DynValue.Nil;
        }
    }

    /// <summary>
    /// Drive posted calls, deferred callbacks and the timers that are due. Returns true when something changed
    /// and the panel should repaint.
    /// </summary>
    public bool PumpTimers()
    {
        _host.Script.NotePumpThread();
        _calls.ClaimPump();                            // pump owns the interpreter — run posted window/sim callbacks
        _calls.Drain();
        SimBindTick();                                 // two-way value binds ride the same tick (loc/color/text react live)
        DrainScopeEvents();                            // selected-event log on the pump thread
        DrainPanelMessages();                          // external popup messages (HID/UDP/…) Lua queued from ANY thread
        var now = DateTimeOffset.UtcNow;
        bool any = false; // any "animation" (something moved) → Studio repaints; used for the manual/step loop
        // One-shot callback calls scheduled earlier run on this pass.
        if (_later.Count > 0)
        {
            var due = _later.ToArray();
            _later.Clear();
            foreach (var (fn, args) in due)
                SafeCall(fn, args);
            any = true;
        }
        foreach (var t in _timers.ToArray())
        {
            if (!_timers.Contains(t)) continue;          // stopped by an earlier callback this tick
            if (now < t.Next)
                continue;

            any = true;
            t.Count++;
            if (!t.Repeat || (t.Max > 0 && t.Count >= t.Max))
                _timers.Remove(t);
            else
                t.Next = TimerSchedule.Rearm(t.Next, now, t.Ms);

            SafeCall(t.Callback, new[]
            {
                Num(t.Count),
                Num(t.Max > 0 ? t.Max : (t.Repeat ? -1 : 1)),
            });
        }
        if (_host.PumpsSharedSim)
            Live.Pump();
        if (Live.Video.TakePainted()) any = true;          // a camera arrived → show it even if nothing animated
        if (_host.Scene.Animate()) any = true;             // flyColor / timeSmooth inputs in flight → repaint
        return any;
    }

    // ------------------------------------------------------------------- dispatch

    private DynValue Dispatch(string name, CallbackArguments args, ScriptExecutionContext ctx)
    {
        var prevCtx = _callCtx;
        var prevImages = _warnedImages;
        _callCtx = ctx;
        // Dedup image/* WARNINGs per invocation.
        _warnedImages = new HashSet<string>(StringComparer.Ordinal);
        var prevApi = _currentApi;
        _currentApi = name;
        // While the script is loading, subscribe / write calls are marked as deferred.
        bool defer = _loading && (name.Contains("subscribe", StringComparison.Ordinal)
                                  || name.EndsWith("_write", StringComparison.Ordinal));
        if (defer) _deferDepth++;
        try { return Dispatch(name, args); }
        finally { _callCtx = prevCtx; _currentApi = prevApi; if (defer) _deferDepth--; _warnedImages = prevImages; }
    }

    /// <summary>Resolve the "file:line" call site via the executing SourceRef's (source, line), so an error inside a
    /// called external file points at that file and line. Empty with line 0 when there is no call location.</summary>
    internal (string File, int Line) CallSite()
    {
        var sr = _callCtx?.CallingLocation;                         // Studio: the triggering panel node, not the chunk
        if (sr == null || sr.FromLine <= 0)
            return ("", 0);
        return (SourceLeaf((_callCtx?.GetScript() ?? _host.Script).GetSourceCode(sr.SourceIdx)?.Name), sr.FromLine);
    }

    // --------------------------------------------------------------- publish_value

    private static object FromXPlaneValue(MsfsRows.Resolved row, string unit, object value)
    {
        if (value is string s)
            return s;
        if (value is Array a)
        {
            if (a.Length == 0)
                return value;
            value = a.GetValue(0);
        }
        if (value is not IConvertible)
            return value;
        double n = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        return MsfsRows.ConvertUnit(MsfsRows.ApplyToMsfs(row, n), row.Unit, unit);
    }

    /// <summary>The <c>.lua</c> file + line of the CURRENTLY executing script source, so a resource-missing warning can
    /// point the Message Log at where the logic actually calls the image/font (Studio: "logic.lua:NNNN: WARN - … not found").</summary>
    private (string File, int Line) CallingLocation(string image, bool quoted = true)
    {
        try
        {
            var sr = _callCtx?.CallingLocation;                     // Studio: the triggering panel node, not the chunk
            if (sr != null && sr.FromLine > 0)
            {
                var s = _callCtx!.GetScript() ?? _host.Script;
                return (SourceLeaf(s.GetSourceCode(sr.SourceIdx)?.Name), sr.FromLine);
            }
            var script = _callCtx?.GetScript() ?? _host.Script;
            string q = "\"" + image + "\"";
            string q2 = "'" + image + "'";
            SourceCode? main = null; var ext = new List<SourceCode>();
            for (int i = 0; i < script.SourceCodeCount; i++)
            {
                var s = script.GetSourceCode(i);
                if (s == null)
                    continue;
                if (SourceLeaf(s.Name).Equals("logic.lua", StringComparison.OrdinalIgnoreCase))
                    main = s;                          // the chunk the logic author wrote
                else
                    ext.Add(s);                        // Studio.lua / externals
            }
            // The callback calls image/* for YOUR panel — check logic.lua first, then externals.
            foreach (var src in main != null ? ext.Prepend(main) : ext)
            {
                var lines = src.Lines;
                if (lines == null)
                    continue;
                for (int i = 1; i < lines.Length; i++)
                {
                    bool hit = quoted
                        ? lines[i].Contains(q, StringComparison.Ordinal) || lines[i].Contains(q2, StringComparison.Ordinal)
                        : image.Length > 0 && lines[i].Contains(image, StringComparison.Ordinal);
                    if (hit)
                        return (SourceLeaf(src.Name), i);
                }
            }
        }
        catch { }
        return ("logic.lua", 0);
    }

    private static string SourceLeaf(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "logic.lua";
        string f = Path.GetFileName((name ?? "").Replace('\\', '/'));
        return string.IsNullOrWhiteSpace(f) ? "logic.lua" : f;
    }

    /// <summary>
    /// Does the family resolve to a usable typeface. A blank family warns once that the built-in font was used;
    /// a substituted Digital-7 warns once; an unresolved family logs one ERROR per family.
    /// </summary>
    private bool CheckFont(string family, bool bold)
    {
        if (FxStyle.Typeface(family, bold) != null)
        {
            if (string.IsNullOrWhiteSpace(family) && !_warnedNoFont)
            {
                _warnedNoFont = true;
                (string df, int dl) = CallingLocation("", false);
                string wf = $"WARN - {df}:{dl}: No font was named. " +
                            "Studio used DSEG7 Classic.";
                _host.Log.Add(wf);
                LuaDebugHub.Output(wf);
            }
            if (!_warnedDigital7 && FxStyle.IsDigital7Substituted(family))
            {
                _warnedDigital7 = true;
                string wd = "WARN - Digital-7 was substituted with DSEG7 Classic. Digital-7 is free for personal use only and is not included. If you want Digital-7 for personal use, download it from http://www.fontfoundry.example and place digital-7-mono.ttf in the instrument resources folder.";
                _host.Log.Add(wd);
                LuaDebugHub.Output(wd);
            }
            return true;
        }
        string key = family ?? "";
        if (_fontErrors.Add(key))
        {
            (string f, int l) = CallingLocation(key, false);
            string e = $"ERROR - {f}:{l}: {FxStyle.FontNotFound(key)}";
            _host.Log.Add(e);
            LuaDebugHub.Output(e);
        }
        return false;
    }

    /// <summary>Studio: "WARN - {file}:{line}: Image '{file}' not found in resource folder." Deduped per invocation
    /// (see <see cref="_warnedImages"/>), so a missing PNG logs once, not per repaint.</summary>
    private void WarnImageMissing(string file)
    {
        if (string.IsNullOrEmpty(file)) return;
        if (_warnedImages != null && !_warnedImages.Add(file))
            return;
        (string f, int l) = CallingLocation(file);
        string msg = $"WARN - {f}:{l}: Image '{file}' not found in resource folder.";
        _host.Log.Add(msg);
        LuaDebugHub.Output(msg);
    }
}
