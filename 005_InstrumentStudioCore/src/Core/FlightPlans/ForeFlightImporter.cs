namespace InstrumentStudio.Core.FlightPlans;

// A ForeFlight "Share FPL File" plan, imported: copied to the RXP 430's FPL folder, written as an X-Plane .fms
// (and loaded into X-Plane through the plugin when it runs on this computer) and as an MSFS .pln. A watched
// folder hands every .fpl that lands in it to FileArrived.
public sealed class ForeFlightImporter
{
    private const int LogKeep = 200;
    private readonly XPlanePluginBus _bus;
    private readonly Action<Action> _post;
    private readonly object _gate = new();
    private readonly List<string> _log = [];
    private FileSystemWatcher? _watcher;

    public ForeFlightImporter(XPlanePluginBus bus, Action<Action> post)
    {
        _bus = bus;
        _post = post;
        Rxp = new DestinationStatus(PlanExport.Rxp430, DestinationState.NotInstalled, PlanExport.Rxp430 + ":");
        XPlane = new DestinationStatus(PlanExport.XPlane, DestinationState.NotInstalled, PlanExport.XPlane + ":");
        Msfs = new DestinationStatus(PlanExport.Msfs, DestinationState.NotInstalled, PlanExport.Msfs + ":");
        Preview();
        Watch(VeltevikSettings.GetString(PlanExport.WatchFolderKey));
    }

    // A .fpl was created in (or renamed into) the watched folder; raised on the watcher's thread.
    public event Action<string>? FileArrived;

    public DestinationStatus Rxp { get; private set; }
    public DestinationStatus XPlane { get; private set; }
    public DestinationStatus Msfs { get; private set; }

    public string? WatchFolder { get; private set; }
    public bool Watching => _watcher != null;
    // Why the saved folder is not being watched; null when it is, or when none is saved.
    public string? WatchNotice { get; private set; }

    // The X-Plane folder the plugin reported on this computer, else the first one detected.
    public string? DefaultXPlaneRoot =>
        (!_bus.IsRemote && !string.IsNullOrWhiteSpace(_bus.ReportedRoot) ? _bus.ReportedRoot : null)
        ?? PlanExport.DetectXPlaneRoots().FirstOrDefault();

    // The X-Plane folder plans are written to: the chosen one, else the default.
    public string XPlaneRoot => VeltevikSettings.GetString(PlanExport.XPlaneRootKey) ?? DefaultXPlaneRoot ?? "";

    public string LogText { get { lock (_gate) return string.Join(Environment.NewLine, _log); } }

    public GarminFpl Import(string path)
    {
        var plan = GarminFpl.Load(path);
        Log("Imported " + plan.SourcePath + " (" + plan.Points.Count + " waypoints).");
        Rxp = PlanExport.CopyToGns(plan);
        Log(Rxp.Text);
        XPlane = PlanExport.WriteFms(plan, XPlaneRoot, plan.Warnings);
        Log(XPlane.Text);
        if (XPlane.State == DestinationState.Written && XPlane.Path is { } fms)
            _post(() =>
            {
                if (!_bus.IsRemote && _bus.LoadFms(fms)) Log("X-Plane: asked the plugin to load " + fms + ".");
            });
        Msfs = PlanExport.WritePln(plan, plan.Warnings);
        Log(Msfs.Text);
        foreach (var w in plan.Warnings) Log("Warning: " + w);
        return plan;
    }

    // Where each destination stands with the folders as now set, without writing anything.
    public void Preview()
    {
        var (gns, gnsExists, _) = PlanExport.ResolveGnsFolder();
        Rxp = gns is null
            ? new DestinationStatus(PlanExport.Rxp430, DestinationState.NotInstalled, "RXP 430: not installed. Use Set GNS FPL folder… to choose the folder.")
            : new DestinationStatus(PlanExport.Rxp430, gnsExists ? DestinationState.Written : DestinationState.NotInstalled,
                "RXP 430: plans are copied to " + gns + (gnsExists ? "." : " (it does not exist yet)."), gns);

        var root = XPlaneRoot;
        XPlane = root.Length > 0 && Directory.Exists(Path.Combine(root, "Output"))
            ? new DestinationStatus(PlanExport.XPlane, DestinationState.Written,
                "X-Plane: plans are written to " + Path.Combine(root, "Output", "FMS plans") + ".", root)
            : new DestinationStatus(PlanExport.XPlane, DestinationState.NotInstalled,
                "X-Plane: not installed. Use Set X-Plane folder… to choose the X-Plane folder.");

        var msfs = PlanExport.ResolveMsfsFolder();
        Msfs = msfs is null
            ? new DestinationStatus(PlanExport.Msfs, DestinationState.NotInstalled, "MSFS: not installed. Use Set MSFS plan folder… to choose the folder.")
            : new DestinationStatus(PlanExport.Msfs, DestinationState.Written, "MSFS: plans are written to " + msfs + ".", msfs);
    }

    // Saves the folder (null stops watching) and watches it; returns what went wrong, or null.
    public string? SetWatchFolder(string? folder)
    {
        string? problem = VeltevikSettings.SetString(PlanExport.WatchFolderKey, folder)
            ? null
            : "Could not save the watch folder in " + VeltevikSettings.FilePath;
        Watch(folder);
        if (folder != null && _watcher != null)
            foreach (var file in Directory.EnumerateFiles(folder, "*.fpl").OrderBy(File.GetLastWriteTimeUtc))
                FileArrived?.Invoke(file);
        return problem ?? WatchNotice;
    }

    // Follows the saved watch folder: picks up a change made elsewhere and a folder that has come back.
    public void Poll()
    {
        var saved = VeltevikSettings.GetString(PlanExport.WatchFolderKey);
        bool same = string.Equals(saved, WatchFolder, StringComparison.OrdinalIgnoreCase);
        if (!same || (saved != null && _watcher == null && Directory.Exists(saved)))
            Watch(saved);
    }

    private void Watch(string? folder)
    {
        _watcher?.Dispose();
        _watcher = null;
        WatchFolder = folder;
        WatchNotice = null;
        if (string.IsNullOrWhiteSpace(folder)) return;
        if (!Directory.Exists(folder))
        {
            WatchNotice = "Not watching: " + folder + " does not exist.";
            return;
        }
        try
        {
            var watcher = new FileSystemWatcher(folder, "*.fpl")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            };
            watcher.Created += (_, e) => Arrived(e.FullPath);
            watcher.Renamed += (_, e) => Arrived(e.FullPath);
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
            Log("Watching " + folder + " for ForeFlight plans.");
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            WatchNotice = "Not watching " + folder + ": " + ex.Message;
        }
    }

    private void Arrived(string path)
    {
        if (!path.EndsWith(".fpl", StringComparison.OrdinalIgnoreCase)) return;
        Log("New plan in the watched folder: " + Path.GetFileName(path));
        FileArrived?.Invoke(path);
    }

    private void Log(string line)
    {
        lock (_gate)
        {
            _log.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
            if (_log.Count > LogKeep) _log.RemoveRange(0, _log.Count - LogKeep);
        }
    }
}
