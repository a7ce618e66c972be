using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.Charts;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Scripting;
using SkiaSharp;

namespace InstrumentStudio.Core.VELTEVIKApi
{
    /// <summary>
    /// Implements the VELTEVIK API against our stack.
    /// </summary>
    public sealed partial class VELTEVIKRuntime
    {
        DatarefTable _datarefs = new();

        // Tables
        readonly Dictionary<int, NodeGroup> _groups = new();
        readonly Dictionary<int, SoundItem> _sounds = new();
        readonly Dictionary<int, HwNode> _hw = new();
        readonly Dictionary<int, MapState> _maps = new();
        readonly Dictionary<int, PropBag> _bags = new();
        // CALLONCE registry: name -> ordered ((arg-signature, function)) per
        // docs/api/node.md's signature-match semantics.
        readonly Dictionary<string, List<(string sig, DynValue fn)>> _namedSubs = new(StringComparer.OrdinalIgnoreCase);
        // Dedup for the "NavDataRef type" warning — one line per unknown type.
        readonly HashSet<string> _warnedNavTypes = new(StringComparer.OrdinalIgnoreCase);

        // Custom properties
        readonly Dictionary<string, object?> _userProps = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _savedProps = new(StringComparer.OrdinalIgnoreCase);
        public List<UserPropSpec> Properties { get; } = new();

        // Persistent globals
        readonly Dictionary<string, object?> _persist = new(StringComparer.OrdinalIgnoreCase);

        readonly List<TimerItem> _timers = new();
        int _hwSeq = 10_000;

        // Positional canvas paint state (SISCANVAS_FILLED / RECTFILL contract).
        SKPaint _stroke = new() { Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = SKColors.White, IsAntialias = true };
        SKPaint _fill = new() { Style = SKPaintStyle.Fill, Color = SKColors.White, IsAntialias = true };
        SKMatrix _canvasBase = SKMatrix.Identity;

        // ISIAS SDK surface (SDK-ISIAS.md) — non-authoritative simulation
        // pattern: sim vars live on the runtime, functions forward to the
        // existing event channels, published events fan out to subscribers.
        readonly Dictionary<string, object?> _isoVars = new(StringComparer.OrdinalIgnoreCase);
        readonly List<(string[] Names, Action Deliver)> _isoSubs = new();
        // Every subscribed dataref name, resolved (XPL_AC_*/XPL_SIM_* → Lua.lua's
        // ac_*/sim_*; anything else verbatim). Lua.lua reads this after a load to
        // decide which transport wire frames it asks the sim plane to push
        // (docs/dataref-model.md → Subscription and change push).
        public HashSet<string> SubscribedXpl { get; } = new(StringComparer.Ordinal);
        public HashSet<string> SubscribedSim { get; } = new(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _fontErrors = new(StringComparer.OrdinalIgnoreCase);
        // Re-entrant navigation dampener — a SetActive/scrub that runs a control script completing
        // inside the very call that triggered it would otherwise recurse a level deeper each time.
        readonly LuaCallGate _calls = new();

        // EnableNice — a DEVIATION from the literal no-op. New Image Composition
        // Engine (docs/api/VELTEVIK.md): pre-scaled smooth visuals. We enable it so
        // resampling interpolates and strokes AA rather than aliasing — the same
        // smoothing the performance profile applies.
        public bool NiceEnabled { get; set; } = true;

        // Deferred canvas deliveries for the next Eval pass.
        readonly List<Action> _siDelivers = new();
        // ISIAS subscribers by plugin (2024.34.0). VELTEVIK.plugin targets the named
        // plugin only — SDK: plugins don't hear each other's VELTEVIK.plugin directly.
        readonly List<(int PluginId, Action<object?> Fn)> _pluginSubs = new();
        // IAS.event / IAS.subscribe_event / VELTEVIK.call targets: VELTEVIK control point
        // numbers → Lua callbacks, and 'busname' → Lua callbacks.
        readonly List<Action<uint>> _eventSubs = new();
        readonly List<Action<object?>> _busSubs = new();
        readonly List<Action<double>> _localSubs = new();
        // Canvases whose scene changed and await repaint: one render per canvas
        // per frame, and a cadence cap — the controller pushes hundreds of
        // ondemand updates a second, and redrawing per push adds up.
        readonly Dictionary<SceneNode, DynValue> _dirtyCanvases = new();
        readonly List<SceneNode> _dirtyOrder = new();
        // Each canvas's current user_canvas_update callback, by identity. Replaced
        // in place whenever one is registered — including a call inside a
        // TRANSFORMED node walk, which re-registers on every incidental regen.
        readonly Dictionary<SceneNode, DynValue> _lastCanvasCb = new();
        // Last repaint's upvalue snapshot, per canvas — what lets a transform-
        // only pass (new transform, same drawn values) skip the repaint. By
        // value, not reference: the snapshot must not alias the Lua closure's
        // own state.
        readonly Dictionary<object, DynValue[]> _lastCbArgs =
            new(ReferenceEqualityComparer.Instance);

        readonly Dictionary<string, PersistRef> _persistRefs = new(StringComparer.OrdinalIgnoreCase);
        // Held for the duration of every deliver callback — the painting side,
        // and OnRead/OnClick/CALLONCE/custom-property callbacks that draw the
        // same nodes. Game-testing a user_canvas_update can then never observe
        // a node mid-rebuild (nil vertex slots → "stack corrupted"), whether the
        // repaint ran inline (HasSwap) or offloaded (_deferPaint).
        readonly object _paint = new();
        // Negotiated-canvas swap (S8): canvases delivered on the Eval thread
        // are painted on the raster thread, immediately after each sim drain.
        readonly List<(InstrumentStudio.Core.Scripting.DynValue Cb, InstrumentStudio.Core.Scripting.DynValue[] Args)>
            _deferred = new();
        // parked for the NEXT drain: a swap delivery never paints on the Eval
        // thread, so a user_canvas_update chasing a 30 Hz XPL burst coalesced
        // intermediate nodes — VELTEVIK.update_now_stamp's render ids made them
        // observable (FCU fully erased by the ALTITUDE burst, 2026-07-16).
        readonly List<(InstrumentStudio.Core.Scripting.DynValue Cb, InstrumentStudio.Core.Scripting.DynValue[] Args)>
            _later = new();

        string _currentApi = "";
        readonly HashSet<string> _nilWarned = new(StringComparer.Ordinal);
        readonly HashSet<string> _helpRejected = new(StringComparer.Ordinal);
        string _hwName = "";
        public List<HwDeclaration> HwDeclared { get; } = new();
        readonly Dictionary<int, VeltevikPlate> _plates = new();
        readonly Dictionary<string, int> _plateIds = new(StringComparer.OrdinalIgnoreCase);
        int _nextPlate = 1;
        readonly HashSet<string> _sharedPersistKeys = new(StringComparer.OrdinalIgnoreCase);
        readonly ConcurrentQueue<Action> _scopeEvents = new();
        readonly List<SimBinding> _simBinds = new();
        readonly List<Action<object?>> _simWatches = new();
        readonly Dictionary<string, SimActionDef> _simActions = new(StringComparer.Ordinal);
        readonly Dictionary<string, SimWriteDef> _simWrites = new(StringComparer.Ordinal);
        readonly Dictionary<string, DatarefBinding> _writeOverrides = new(StringComparer.Ordinal);
        readonly Dictionary<string, DatarefBinding> _actionOverrides = new(StringComparer.Ordinal);
        string _simActiveSeen = "none";
        public float TextScale { get; set; } = 1f;
        readonly HashSet<string> _overridesOn = new(StringComparer.Ordinal);

        public VELTEVIKRuntime(LuaInstrumentHost host)
        {
            _host = host;
            ApplyDeclaredHelp();
        }

        public void Bind(string? sidecarPath = null)
        {
            _datarefs = DatarefTable.LoadMerged(_host.Info.RootPath ?? "", sidecarPath);
            var s = _host.Script;

            // Ownership query — some instruments ship scripts that call CdsPath/CdsMenu/SimRead
            // themselves rather than relying on this runtime's globals, so bare
            // registration corrupts them: after they overwrite the first CdsPath() call
            // (a quoted call of what is then a DynValue value, i.e. a C# ArgumentException),
            // every later read silently falls through to the runtime — seen: 4_ds/*.lua
            // dispatching on every page from our menus.
            s.Globals["xpl_dataref_managed"] = DynValue.NewCallback((_, a) =>
                DynValue.NewBoolean(_datarefs.HostOwnsScript(a.Count > 0 ? (a[0].CastToString() ?? "") : "")));

            foreach (var name in ApiCatalog.PublishedNames)
                s.Globals[name] = DynValue.NewCallback((ctx, a) => Dispatch(name, a, ctx));
            // XPL_, and the XPL/XPH classic names (ApiCatalog.ClassicAliases).
            foreach (var name in ApiCatalog.ClassicAliases)
                s.Globals[name] = DynValue.NewCallback((ctx, a) => Dispatch(name, a, ctx));
            // ISIAS.* (SDK-ISIAS.md) — the SDK's own namespace: published in ISIAS-hosted selftest
            // runs / navdata, overlapping VELTEVIK.* only where the SDK itself names both.
            foreach (var name in ApiCatalog.VeltevikExtensions)
                s.Globals[name] = DynValue.NewCallback((ctx, a) => Dispatch(name, a, ctx));

            s.Globals["print"] = DynValue.NewCallback((_, a) =>
            {
                var line = string.Join("\t", Enumerable.Range(0, a.Count).Select(i => a[i].ToPrintString()));
                _host.Log.Add(line);
                InstrumentStudio.Core.LuaDebugHub.Output(line);   // live listener (IS2.exe --lua-listen)
                Console.WriteLine("[lua] " + line);
                return DynValue.Nil;
            });

            // Instruments stock their runtime globals but leave the population to
            // the host (pv/mcdu_load_chart_catalog.lua:38-143). Published here for ALL
            // instruments — parsing is neutral data.
            s.Globals["load_chart_catalog"] = DynValue.NewCallback((_, _) => { LoadChartCatalog(s); return DynValue.Nil; });
            s.Globals["load_map_data"] = DynValue.NewCallback((_, _) => { LoadMapData(s); return DynValue.Nil; });

            // Navigation data = EX.AIRPORTS + EX.VORS/NDBS/HOLDS (procedures and ILS arrive later —
            // the Navigraph build pipeline does not emit them yet). Two callers: the
            // stock population script (mcdu_load_nav_data.lua:206) and our own
            // Sim.lua:966, bypassing it — registering only the former starved Sim.lua's
            // map/pv/arrivals work of the same data.
            s.Globals["load_nav_data"] = DynValue.NewCallback((_, _) => { LoadNavData(s); return DynValue.Nil; });
            s.Globals["load_lake_tiles"] = DynValue.NewCallback((_, a) =>
            {
                if (a.Count < 2 || a.TypeAt(0) != DataType.Number || a.TypeAt(1) != DataType.Number) return DynValue.Nil;
                LoadLakeTiles(s, a[0].Number, a[1].Number);
                return DynValue.Nil;
            });

            LoadPersist();
        }

        void LoadChartCatalog(Script script)
        {
            script.Globals["CHART_CYCLE"] = DynValue.NewString("");
            script.Globals["CHART_CATALOG"] = DynValue.NewTable(new Table(script));
            try
            {
                var dataRoot = _host.DataRoot;
                var rootPath = _host.Info.RootPath;
                var candidates = new[]
                {
                    dataRoot == null ? null : Path.Combine(dataRoot, "lib", "chart_catalog.json"),
                    dataRoot == null ? null : Path.Combine(dataRoot, "payload", "lib", "chart_catalog.json"),
                    string.IsNullOrWhiteSpace(rootPath) ? null : Path.Combine(rootPath, "lib", "chart_catalog.json"),
                };
                var path = candidates.FirstOrDefault(p => p != null && InstrumentFs.Exists(p));
                var bytes = path != null ? InstrumentFs.ReadAllBytes(path) : ReadPacked("lib/chart_catalog.json");
                if (bytes == null) return;

                using var doc = JsonDocument.Parse(bytes);
                var root = doc.RootElement;
                string cycle = "";
                JsonElement plates = default;
                bool hasPlates = false;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("cycle", out var c))
                    {
                        if (c.ValueKind == JsonValueKind.String) cycle = (c.GetString() ?? "").Trim();
                        else if (c.ValueKind == JsonValueKind.Number) cycle = c.GetRawText();
                    }
                    hasPlates = root.TryGetProperty("plates", out plates) && plates.ValueKind == JsonValueKind.Array;
                }
                else if (root.ValueKind == JsonValueKind.Array)
                {
                    plates = root;
                    hasPlates = true;
                }

                var catalog = new Table(script);
                if (hasPlates)
                {
                    int index = 1;
                    foreach (var plate in plates.EnumerateArray())
                    {
                        if (plate.ValueKind != JsonValueKind.Object) continue;
                        try
                        {
                            catalog[index] = JsonToLua(script, plate);
                            index++;
                        }
                        catch { }
                    }
                }
                script.Globals["CHART_CYCLE"] = DynValue.NewString(cycle);
                script.Globals["CHART_CATALOG"] = DynValue.NewTable(catalog);
            }
            catch
            {
                script.Globals["CHART_CYCLE"] = DynValue.NewString("");
                script.Globals["CHART_CATALOG"] = DynValue.NewTable(new Table(script));
            }
        }

        void LoadMapData(Script script)
        {
            bool haveSource = false;

            var catalogPath = FindLibFile("map_catalog.json");
            var catalog = catalogPath != null ? InstrumentFs.ReadAllBytes(catalogPath) : ReadPacked("lib/map_catalog.json");
            if (catalog != null)
            {
                try
                {
                    using var doc = JsonDocument.Parse(catalog);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("source", out var source) && source.ValueKind == JsonValueKind.String)
                    {
                        script.Globals["MAP_SOURCE"] = DynValue.NewString(source.GetString() ?? "");
                        haveSource = true;
                    }
                    if (root.TryGetProperty("ready", out var ready) && ready.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        script.Globals["MAP_READY"] = DynValue.NewBoolean(ready.GetBoolean());
                    if (root.TryGetProperty("lakes", out var lakes) && lakes.ValueKind == JsonValueKind.Array)
                        script.Globals["MAP_LAKES"] = JsonToLua(script, lakes);
                    if (root.TryGetProperty("states", out var states) && states.ValueKind == JsonValueKind.Array)
                        script.Globals["MAP_STATES"] = JsonToLua(script, states);
                }
                catch { }
            }

            var sheetPath = FindLibFile("map_sheet.json");
            var sheet = sheetPath != null ? InstrumentFs.ReadAllBytes(sheetPath) : ReadPacked("lib/map_sheet.json");
            if (sheet != null)
            {
                try
                {
                    using var doc = JsonDocument.Parse(sheet);
                    var root = doc.RootElement;
                    if (!haveSource && root.TryGetProperty("source", out var source) && source.ValueKind == JsonValueKind.String)
                        script.Globals["MAP_SOURCE"] = DynValue.NewString(source.GetString() ?? "");
                    if (root.TryGetProperty("sheet", out var sheetEl) && sheetEl.ValueKind == JsonValueKind.Object)
                        script.Globals["MAP_SHEET"] = JsonToLua(script, sheetEl);
                    if (root.TryGetProperty("terrainDetail", out var detail) && detail.ValueKind == JsonValueKind.Object)
                        script.Globals["MAP_TERRAIN_DETAIL"] = JsonToLua(script, detail);
                }
                catch { }
            }

            var statesPath = FindLibFile("map_states.json");
            var stateSheets = statesPath != null ? InstrumentFs.ReadAllBytes(statesPath) : ReadPacked("lib/map_states.json");
            if (stateSheets == null) return;
            try
            {
                using var doc = JsonDocument.Parse(stateSheets);
                if (doc.RootElement.TryGetProperty("sheets", out var sheets) && sheets.ValueKind == JsonValueKind.Array)
                    script.Globals["MAP_STATE_SHEETS"] = JsonToLua(script, sheets);
            }
            catch { }
        }

        // A lib/ file from the data cycle beside the instrument first, then the instrument's own.
        string? FindLibFile(string name)
        {
            var dataRoot = _host.DataRoot;
            var rootPath = _host.Info.RootPath;
            return new[]
            {
                dataRoot == null ? null : Path.Combine(dataRoot, "lib", name),
                dataRoot == null ? null : Path.Combine(dataRoot, "payload", "lib", name),
                string.IsNullOrWhiteSpace(rootPath) ? null : Path.Combine(rootPath, "lib", name),
            }.FirstOrDefault(p => p != null && InstrumentFs.Exists(p));
        }

        void LoadNavData(Script script)
        {
            var bytes = DataPack.ReadNavData(_host.DataFile, _host.DataRoot, _host.MapFile, _host.Info.RootPath,
                InstrumentFs.Exists, InstrumentFs.ReadAllBytes).Item1;

            Table ExTable()
            {
                var ex = script.Globals.Get("EX");
                if (ex.Type == DataType.Table) return ex.Table;
                var created = new Table(script);
                script.Globals["EX"] = DynValue.NewTable(created);
                return created;
            }

            var exTable = ExTable();
            string? cycle = null;
            if (bytes == null)
            {
                exTable["nav_data_missing"] = DynValue.True;
                if (DataPack.Declared(_host.Info.Uuid)?.Cycle ?? false)
                    _host.RecordMissing("navdata", "data-year");
                PublishNavCycle(script, null);
                return;
            }

            try
            {
                using var doc = JsonDocument.Parse(bytes);
                var root = doc.RootElement;
                var ex = ExTable();
                ex["nav_data_missing"] = DynValue.False;
                if (root.TryGetProperty("cycle", out var c) && c.ValueKind == JsonValueKind.String)
                {
                    cycle = c.GetString();
                    script.Globals["NAV_CYCLE"] = DynValue.NewString(cycle ?? "");
                }
                foreach (var (key, global) in new[] { ("airports", "AIRPORTS"), ("vors", "VORS"), ("ndbs", "NDBS"), ("holds", "HOLDS") })
                {
                    if (root.TryGetProperty(key, out var list) && list.ValueKind == JsonValueKind.Array)
                        ex[global] = JsonToLua(script, list);
                }
            }
            catch { }
            PublishNavCycle(script, cycle);
        }

        void PublishNavCycle(Script script, string? cycleFromJson)
        {
            var dates = DataCycleDates.Resolve(_host.DataRoot, _host.DataFile, cycleFromJson, _host.Info.RootPath);
            SetOptionalString(script, "NAV_CYCLE_EFFECTIVE", dates.Effective);
            SetOptionalString(script, "NAV_CYCLE_EXPIRES", dates.Expires);
            script.Globals["NAV_DATA_EXPIRED"] = DynValue.NewBoolean(dates.Expired);
        }

        DynValue NavDataStatus()
        {
            var script = _host.Script;
            var current = script.Globals.Get("NAV_CYCLE");
            var dates = DataCycleDates.Resolve(_host.DataRoot, _host.DataFile,
                current.Type == DataType.String ? current.String : null, _host.Info.RootPath);
            return DynValue.NewTable(new Table(script)
            {
                ["cycle"] = dates.Cycle == null ? DynValue.Nil : DynValue.NewString(dates.Cycle),
                ["effective"] = dates.Effective == null ? DynValue.Nil : DynValue.NewString(dates.Effective),
                ["expires"] = dates.Expires == null ? DynValue.Nil : DynValue.NewString(dates.Expires),
                ["expired"] = DynValue.NewBoolean(dates.Expired),
            });
        }

        static void SetOptionalString(Script script, string name, string? value)
        {
            script.Globals[name] = value == null ? DynValue.Nil : DynValue.NewString(value);
        }
    }
}
