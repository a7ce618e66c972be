using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Scripting;
using InstrumentStudio.Core.VELTEVIKApi;

namespace InstrumentStudio.Core;

// Hosts Windows Instrument Builder's SideCar Lua API behind our SceneGraph.
//
// Instruments call things like sim_graphics:createCanvas(w,h),
// canvas:getContext('2d'), sim_commands:createCommand(...),
// sim_datarefs:createDataref(...), and expect to be driven by
// sim_graphics:startTimer(fps) calling their paint callback.
//
// Because the host is a Lua VM we can also set breakpoints and step into the
// instrument's own logic.lua — something WIB, as a black box, cannot offer.
public sealed class LuaInstrumentHost : IDisposable
{
    // Time since this process began, in seconds. Instruments use it for the
    // smoothing loops that give gauges their weight.
    //
    // Stopwatch rather than DateTime.UtcNow: wall-clock time can step backwards
    // with NTP corrections, and an instrument that smooths toward a target
    // happily spins for minutes on a negative delta. Stopwatch is the
    // monotonic high-resolution timer, which is what a delta is for.
    private static readonly Stopwatch ClockWatch = Stopwatch.StartNew();
    private static readonly double ClockStart = StartOffset();

    /// <summary>
    /// The process's age when the clock is first read, so the clock counts from
    /// process start rather than from zero.
    /// </summary>
    private static double StartOffset()
    {
        try
        {
            double off = 0;
            try
            {
                System.TimeSpan d = System.DateTime.Now - Process.GetCurrentProcess().StartTime;
                off = System.Math.Max(off, d.TotalSeconds);
            }
            catch { }
            return off;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Seconds on one steady clock, comparable with itself from one run to the
    /// next and safe against system-time jumps.
    /// </summary>
    public static double ClockSeconds => ClockStart + ClockWatch.Elapsed.TotalSeconds;

    /// <summary>
    /// Standard Lua's os.clock is process CPU time. Instruments use it for
    /// animation deltas; feed those scripts our elapsed real time instead.
    /// </summary>
    public static void InstallOsClock(Script script)
    {
        DynValue os = script.Globals.Get("os");
        if (os.Type != DataType.Table)
        {
            os = DynValue.NewTable(script);
            script.Globals["os"] = os;
        }

        os.Table["clock"] = DynValue.NewCallback(
            (_, _) => DynValue.NewNumber(ClockSeconds), "clock");
    }

    // Long-standing Instrument Builder helper functions that instruments
    // expect to exist.
    private const string CompatLua = @"
-- fif: returns the second argument when the condition is true, otherwise the third.
function fif(condition, a, b)
  if condition then return a end
  return b
end

-- interpolate_settings_from_user_prop: turns a table of rows into a list of
-- {first cell, second cell} pairs for interpolate_linear.
function interpolate_settings_from_user_prop(rows)
  local out = {}
  if type(rows) ~= 'table' then return out end
  local i = 1
  while rows[i] ~= nil do
    local r = rows[i]
    out[#out + 1] = { r[1], r[2] }
    i = i + 1
  end
  return out
end
";

    // Keys of the missing-data entries reported to the diagnostics view.
    public const string MissingNavData = "navdata";
    public const string MissingMap = "map";

    // Where the instrument folder is on disk or inside the .sispkg.
    public InstrumentInfo Info { get; }
    // Once a store cycle has been freed, the data root and data file read as null.
    private bool CycleGated => _storeCycle && DataPack.CycleFreed(null);
    public string? DataRoot
    {
        get => CycleGated ? null : _dataRoot;
        private set
        {
            _dataRoot = value;
            _storeCycle = DataPack.IsStoreCycle(value);
        }
    }
    private string? _dataRoot;
    private bool _storeCycle;
    private bool _limited;
    // An embedded standalone package supplies its cycle without extracting an
    // app data folder. Native applications also pass the same SDK directory here.
    public void UseDataRoot(string? cycleDirectory) => DataRoot = cycleDirectory;
    public void UseDataFile(VeltevikDataPack? pack) => DataFile = pack;
    private VeltevikDataPack? _dataFile;
    // A standalone package has one database. The Settings path keeps cycle.sisdata;
    // a standalone package supplies it a level up, parallel to a second map.sisdata.
    public VeltevikDataPack? DataFile
    {
        get => CycleGated ? null : _dataFile;
        private set => _dataFile = value;
    }
    public VeltevikDataPack? MapFile { get; private set; }
    public string? DataNotice { get; private set; }
    // Missing-data only applies to Panel.
    public bool OpenedFromPackage { get; set; }

    public SceneGraph Scene { get; }
    // Initial values only; later Lua:sim_text_scale reads or assignments query and update the
    // Scene graph directly.
    public float TextScale
    {
        get => Scene.TextScale;
        set { Scene.TextScale = value; Api.TextScale = value; }
    }
    public SimBus Bus { get; }
    public VELTEVIKRuntime Api { get; }
    public Script Script { get; } = new Script();
    public LogList Log { get; } = new LogList();
    public bool TranslateToMsfs { get; set; } = true;
    public string TranslateReason { get; internal set; } = "";
    public MsfsTranslate.Analysis Translate { get; private set; } = new MsfsTranslate.Analysis();

    // The device key set, the comparison, and the Lua:msfs_dataref_* calls behind Studio's Active
    // MSFS tab.
    public List<MsfsRows.Resolved> Rows { get; private set; } = new List<MsfsRows.Resolved>();

    public sealed record MissingData(string Key, string? PackageId);
    public readonly record struct PropertySheet(
        IReadOnlyList<UserPropSpec> Properties,
        string? HelpUrl);
    private readonly ConcurrentDictionary<string, MissingData> _missing = new(StringComparer.OrdinalIgnoreCase);

    public bool PumpsSharedSim { get; set; } = true;

    public LuaInstrumentHost(InstrumentInfo info, SimBus bus, string? datarefSidecar = null)
    {
        Info = info;
        Bus = bus;
        Scene = new SceneGraph(info.PrefWidth, info.PrefHeight);
        InstrumentFonts.LoadFrom(info.RootPath);
        Api = new VELTEVIKRuntime(this);
        Api.Bind(datarefSidecar);
        MsfsRouteFeed.Watch(bus);
        InstallOsClock(Script);
        Script.Warning += Warn;
        // Warnings raised before Warn was subscribed are replayed here.
        foreach (string warning in Script.TakePendingWarnings()) Warn(warning);
    }

    public void Warn(string msg)
    {
        Log.Add(msg);
        LuaDebugHub.Output(msg);
        Console.WriteLine("[veltevik] " + msg);
    }

    public void UsePanelProperties(IReadOnlyDictionary<string, string> values) => Api.UseSavedProperties(values);

    // Loads a package in isolation only to read its user properties and help link.
    public static PropertySheet ReadPropertySheet(string packagePath)
    {
        LuaInstrumentHost host = new LuaInstrumentHost(
            PackageLoader.ReadInfo(PackageLoader.Open(packagePath)),
            new SimBus());
        host.Api.Isolated = true;  // metadata only — no live signal subscriptions
        try
        {
            host.Load();
            return new PropertySheet(host.Api.Properties.ToList(), host.Api.HelpUrl);
        }
        finally
        {
            host.Dispose();
        }
    }

    // Compatibility wrapper for callers predating HelpUrl.
    public static IReadOnlyList<UserPropSpec> ReadUserProperties(string packagePath) =>
        ReadPropertySheet(packagePath).Properties;

    public void LimitRun(System.Threading.CancellationToken token, long maxInstructions = 0)
    {
        _limited = true;
        Script.Cancel = token;
        Script.InstructionBudget = maxInstructions;
    }

    public bool AllowXpl(string name)
    {
        if (!TranslateToMsfs || Translate.OptOut || string.IsNullOrWhiteSpace(name)) return false;
        if (Translate.BoundXpl.Contains(name)) return false;
        (string chunk, int site) = Api.CallSite();
        return !Translate.IsBranched(chunk, site, name);
    }

    public bool TryToMsfs(string name, out MsfsRows.Resolved? row)
    {
        row = null;
        if (!AllowXpl(name)) return false;
        MsfsRows.Resolved? candidate = Rows.FirstOrDefault(r =>
            r.Direction == "to-msfs" && r.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (candidate == null || candidate.Unmapped || string.IsNullOrWhiteSpace(candidate.Other)) return false;
        row = candidate;
        return true;
    }

    // The Lua:msfs_dataref_get fallback: a known 1:1 alias backed by the sim socket's openWatch/read.
    public bool TryFromXPlane(string name, out MsfsRows.Resolved? row)
    {
        row = null;
        if (!TranslateToMsfs || Translate.OptOut) return false;
        if (Bus is not XPlanePluginBus xp || !xp.IsOpen) return false;
        if (Translate.BoundFs.Contains(name)) return false;
        (string chunk, int site) = Api.CallSite();
        if (Translate.IsBranched(chunk, site, name)) return false;
        MsfsRows.Resolved? candidate = Rows.FirstOrDefault(r =>
            r.Direction == "to-xplane" && r.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (candidate == null || candidate.Unmapped || string.IsNullOrWhiteSpace(candidate.Other)) return false;
        row = candidate;
        return true;
    }

    public void Load()
    {
        // Limited runs (LimitRun) are not wired up to the debugger.
        if (!_limited)
        {
            LuaDebugHub.BeginRun();
            LuaDebugHub.Bind(Script);
        }

        Script.RunChunk(CompatLua, "studio_compat");
        DataRoot = DataPack.ChooseCycleDir(Info.Uuid, Info.RootPath);
        OpenDataFile();

        // logic.lua may reference lib files defined after it, so load them all
        // before running logic.lua.
        List<(byte[] Bytes, string Chunk, string? OnDisk)> sources = new();
        string libDir = Path.Combine(Info.RootPath, "lib");
        if (InstrumentFs.DirectoryExists(libDir))
        {
            foreach (string file in InstrumentFs.GetFiles(libDir, "*.lua", recursive: false)
                         .OrderBy(f => f, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(file);
                string? data = DataRoot != null && DataPack.DataScripts.Contains(name)
                    ? DataPack.Script(DataRoot, name) : null;
                if (OpenedFromPackage && name.Equals("map_catalog.lua", StringComparison.OrdinalIgnoreCase))
                {
                    if (data != null) sources.Add((InstrumentFs.ReadAllBytes(data), "lib/" + name, data));
                    continue;  // getMapAirports reads SISDATAv3/map.sisdata without a cycle copy
                }
                sources.Add((InstrumentFs.ReadAllBytes(data ?? file), "lib/" + name, data ?? file));
            }
        }
        string entry = Path.Combine(Info.RootPath, "logic.lua");
        sources.Add((InstrumentFs.ReadAllBytes(entry), "logic.lua", entry));

        foreach ((byte[] bytes, string chunk, string? onDisk) in sources)
        {
            Script.AddSource(chunk, onDisk);
        }
        Script.SnapshotBuiltinGlobals();

        // Arm the debugger once every source is registered, before any chunk runs.
        if (!_limited)
        {
            Log.Add(LuaDebugHub.Arm());
        }

        // The instrument's Lua sources as text, for the MSFS translation analysis.
        var luaAssets = sources.Select(s => (
            name: s.Chunk,
            text: Encoding.UTF8.GetString(s.Bytes))).ToList();

        string key = string.IsNullOrWhiteSpace(Info.Type) ? Info.RootPath : Info.Type;
        Translate = MsfsTranslate.Analyze(luaAssets);
        TranslateToMsfs = !Translate.OptOut;
        // The MSFS bootstrap is bound when MSFS exists. An X-Plane plugin has
        // a second fallback backend, so populate that backend independently.
        if (Live.Sim.IsOpen)
        {
            MsfsRows.Ensure(Info.Uuid, key, luaAssets, "to-msfs", true, Info.RootPath);
        }
        if (Bus is XPlanePluginBus xpGen && xpGen.IsOpen)
        {
            MsfsRows.Ensure(
                Info.Uuid,
                key,
                luaAssets,
                "to-xplane",
                true,
                Info.RootPath);
        }
        Rows = MsfsRows.Show(Info.Uuid);
        TranslateReason = Translate.OptOut
            ? "off (sim_translate(false))"
            : Rows.Count + " translation rows";

        bool checkpointed = false;
        Api.BeginLoad();
        try
        {
            foreach ((byte[] bytes, string chunk, string? onDisk) in sources)
            {
                Script.RunChunk(bytes, chunk, onDisk);
            }

            checkpointed = true;
        }
        finally
        {
            Api.EndLoad(checkpointed);
            DataNotice = DataPack.MissingMapNotice(Info.Uuid, DataRoot, OpenedFromPackage, Info.RootPath);
            if (DataNotice != null) RecordMissing(MissingMap);
            // The source bytes are not kept once the chunks have run.
            for (int i = 0; i < sources.Count; i++)
                System.Array.Clear(sources[i].Bytes);
        }
    }

    // A missing table surfaces in the diagnostics view.
    public void RecordMissing(string key, string? packageId = null) => _missing[key] = new MissingData(key, packageId);

    // Entries whose data has become available since they were recorded are
    // dropped before the remaining ones are returned.
    public IReadOnlyList<MissingData> CurrentMissing(string? root = null)
    {
        if (_missing.IsEmpty) return Array.Empty<MissingData>();
        DataPack.DataStatus? status = DataPack.Status(Info.Uuid, root, Info.RootPath);
        if (status != null)
        {
            if (status.CycleReady) _missing.TryRemove(MissingNavData, out _);
            if (status.MapReady) _missing.TryRemove(MissingMap, out _);
        }
        return _missing.Values.ToList();
    }

    private void OpenDataFile()
    {
        _dataFile?.Dispose();
        MapFile?.Dispose();
        DataFile = null;
        MapFile = null;
        try
        {
            MapFile = DataPack.OpenMap(Info.Uuid, null);
            // The cycle's data file sits beside its directory as <rev>.sisdata.
            if (string.IsNullOrEmpty(DataRoot)) return;
            string trimmed = DataRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string rev = Path.GetFileName(trimmed);
            string? providers = Path.GetDirectoryName(trimmed);
            if (string.IsNullOrEmpty(rev) || providers is null) return;
            string sisdata = Path.Combine(providers, rev + ".sisdata");
            if (File.Exists(sisdata) && !string.Equals(Path.GetFileName(sisdata), "map.sisdata", StringComparison.OrdinalIgnoreCase))
            {
                DataFile = VeltevikDataPack.TryOpen(sisdata);  // a torn or absent store stays the v2 fallback
            }
        }
        catch
        {
            // Partially disposed local handles are not retained by the host.
            _dataFile?.Dispose();
            MapFile?.Dispose();
            DataFile = null;
            MapFile = null;
        }
    }

    // Direct reads of a v3 data file. A file that does not hold the named
    // file yields null, so a caller falls back to its old data-dir path.
    public byte[]? Read(string relativePath)
    {
        foreach (VeltevikDataPack? pack in new[] { DataFile, MapFile })
        {
            if (pack is not null && pack.Contains(relativePath))
            {
                try { return pack.Read(relativePath); } catch { return null; }
            }
        }
        return null;
    }

    public void Dispose()
    {
        Api.FireUnload();
        Api.ReleaseNice();
        Api.DetachScope();

        LuaDebugHub.Unbind(Script);

        // Scripts hold Lua object graphs; dispose each one so an abandoned VM
        // does not stay reachable.
        if (!Script.IsDisposed)
        {
            Script.Dispose();
        }
        _dataFile?.Dispose();
        MapFile?.Dispose();
        DataFile = null;
        MapFile = null;
    }

    // Called each frame by whichever host drives playback (Studio simulation or
    // the standalone player). Returns true if the instrument asked to be
    // repainted.
    public bool Pump()
    {
        // Canvas redraws are deferred while timers run and flushed once per frame.
        Api.DeferCanvasRedraw = true;
        bool timers = Api.PumpTimers();
        return Api.FlushDirtyCanvases() || timers;
    }

    // Hit detection input from the rendering surface.
    public void Pointer(double x, double y, bool down) => Api.Pointer(x, y, down);

    // direction > 0 is wheel-up (Lua: 1), < 0 is wheel-down (Lua: -1), 0 neutral.
    // An instrument whose Lua has no mouseWheel function simply never sees it.
    public void Wheel(double x, double y, int direction) => Api.Wheel(x, y, direction);

    public bool Hover(double x, double y, out bool clockwise) => Api.Hover(x, y, out clockwise);

    public bool Hover(double x, double y, out bool clockwise, out bool outer)
        => Api.Hover(x, y, out clockwise, out outer);
}
