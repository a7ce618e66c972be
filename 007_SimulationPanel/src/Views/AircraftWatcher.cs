using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using SimulationPanel.Desktop.Views;

namespace SimulationPanel.Desktop;

/// <summary>Watches the aircraft loaded in X-Plane and MSFS for auto-launch. It keeps a label
/// joining whichever sims have one. Each change is reported to aircraft matching.</summary>
public sealed class AircraftWatcher : IDisposable
{
    public string Current => string.Join(" | ", new[]
    {
        (Icao + " " + Name).Trim(),
        MsfsPath.Length > 0 ? MsfsSim + " " + MsfsPath : "",
    }.Where(s => s.Length > 0));

    /// <summary>Which sims currently have a loaded aircraft. This is the structured counterpart
    /// to the <see cref="Current"/> label.</summary>
    public IEnumerable<AutoLaunchSims.Loaded> Loaded()
    {
        if (Icao.Length > 0 || Name.Length > 0) yield return new("X-Plane", Icao, Name);
        if (MsfsPath.Length > 0) yield return new(MsfsSim.Length > 0 ? MsfsSim : "MSFS", "", MsfsPath);
    }

    /// <summary>Refreshes the MSFS aircraft path and product; called on each tick.</summary>
    private void PollMsfs()
    {
        // In the tray host the watcher keeps and pumps its own SimConnect link;
        // elsewhere it reads the process-wide Live.Sim.
        if (_msfs == null)
        {
            _ownMsfs = TrayHostRunningHere;
            _msfs = _ownMsfs ? new SimConnectLink() : Live.Sim;
        }
        if (_ownMsfs) _msfs!.Pump();
        MsfsPath = _msfs.IsOpen ? _msfs.AircraftPath : "";
        MsfsSim = _msfs.IsOpen ? _msfs.SimProduct : "";
    }

    /// <summary>Set by the tray host before its watcher starts. The watcher then keeps its own
    /// SimConnect link.</summary>
    public static bool TrayHostRunningHere { get; set; }

    public event Action<string>? Changed;

    public string Icao { get; private set; } = "";
    public string Name { get; private set; } = "";
    public string MsfsPath { get; private set; } = "";
    public string MsfsSim { get; private set; } = "";
    public string AcfPath { get; private set; } = "";

    private XPlanePluginBus? _bus;
    private bool _own;
    private SimConnectLink? _msfs;
    private bool _ownMsfs;
    private string _last = "";

    // 1s poll.
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public AircraftWatcher()
    {
        _timer.Tick += (_, _) =>
            PeriodicTrace.Run("aircraft-watch", Tick);
        Tick();
        _timer.Start();
    }

    /// <summary>Live session = the one bus the panels already subscribe to (no second UDP socket );
    /// if nothing is live yet, fall back to our own plugin-style subscriptions until a panel opens.</summary>
    private void Attach()
    {
        var live = PanelRunWindow.Live;
        if (live != null && _bus == live) return;
        if (live == null && _bus != null && _own) return;

        if (_own) _bus?.Dispose();
        _own = live == null;
        _bus = live ?? new XPlanePluginBus(null, 4730);

        _bus.SubscribeRemote("sim/aircraft/view/acf_ICAO", "byte[40]", v =>
        {
            var s = (v as string ?? "").Trim();
            if (s.Length > 0) Icao = s;
        });
        _bus.SubscribeRemote("sim/aircraft/view/acf_descrip", "byte[260]", v =>
        {
            var s = (v as string ?? "").Trim();
            if (s.Length > 0) Name = s;
        });
        _bus.SubscribeRemote("sim/aircraft/view/acf_relative_path", "byte[256]", v =>
        {
            var s = (v as string ?? "").Trim();
            if (s.Length > 0) AcfPath = s;
        });
    }

    private void Tick()
    {
        try
        {
            Attach();
            if (_own) _bus?.Apply();
        }
        catch { /* X-Plane not running */ }

        try { PollMsfs(); }
        catch { /* SimConnect unavailable */ }

        var cur = Current;
        if (cur.Length == 0 || cur == _last) return;
        _last = cur;
        if (Icao.Length > 0 || Name.Length > 0)
            AircraftMatch.Report(new("X-Plane", Name, Icao, "", AcfPath));
        else if (MsfsPath.Length > 0)
            AircraftMatch.Report(new(MsfsSim.Length > 0 ? MsfsSim : "MSFS",
                                     AutoLaunchSims.MsfsMatchText(MsfsPath), "", "", MsfsPath));
        Changed?.Invoke(cur);
    }

    /// <summary>Thin wrapper; the rule language lives in <see cref="AircraftMatch.LegacyRule"/>.</summary>
    public static bool Matches(string rule, string icao, string name) =>
        AircraftMatch.LegacyRule(rule, icao, name);

    public void Dispose()
    {
        _timer.Stop();
        if (_own) _bus?.Dispose();
    }
}
