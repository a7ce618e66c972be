using System.Diagnostics;

namespace InstrumentStudio.Core.FlightPlans;

// Studio's side of the Flight Plan Bridge: runs the listener while the setting is on, stores each pushed plan
// in the inbox and, when "load into the sim" is on, hands it to X-Plane on this computer.
public sealed class FlightPlanBridgeHost : IDisposable
{
    private readonly Action<Action> _post;
    private readonly FlightPlanBridge _bridge = new();
    private readonly object _gate = new();
    private string _lastPlan = "No plan received yet.";

    public FlightPlanBridgeHost(Action<Action> post)
    {
        _post = post;
        _bridge.Store = Store;
        _bridge.Logged += line => Trace.WriteLine("FlightPlanBridge: " + line);
        if (Enabled) _bridge.Start();
    }

    public bool Enabled => FlightPlanBridge.IsOn(FlightPlanBridge.EnabledKey);
    public bool LoadIntoSim => FlightPlanBridge.IsOn(FlightPlanBridge.LoadIntoSimKey);
    public string Status => _bridge.Status;
    public string Inbox => FlightPlanBridge.DefaultInbox;
    public string LastPlan { get { lock (_gate) return _lastPlan; } }

    // Saves the setting and starts or stops the listener; false when the setting could not be saved.
    public bool SetEnabled(bool on)
    {
        var saved = FlightPlanBridge.SetOn(FlightPlanBridge.EnabledKey, on);
        if (on) _bridge.Start();
        else _bridge.Stop();
        return saved;
    }

    public bool SetLoadIntoSim(bool on) => FlightPlanBridge.SetOn(FlightPlanBridge.LoadIntoSimKey, on);

    // Null when the rules were requested, else the message to show.
    public string? AllowThroughFirewall()
    {
        if (!OperatingSystem.IsWindows()) return "Only needed on Windows.";
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return "Windows Firewall was not changed: Studio's program path is unknown.";
        try
        {
            Process.Start(new ProcessStartInfo("cmd.exe", "/c " + FlightPlanBridge.FirewallCommand(exe))
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            return null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return "Windows Firewall was not changed."; // the Administrator prompt was cancelled
        }
    }

    // Passes a plan on to the Flight Plan Bridge of the simulator computer; the answer goes to the log.
    public void ForwardToSimulatorComputer(string name, byte[] data)
    {
        var host = SimulatorHost.Effective;
        _ = Task.Run(async () =>
        {
            try
            {
                var reply = await FlightPlanBridge.SendTo(host, name, data);
                _bridge.Note($"Sent {name} to {host}: {reply}");
            }
            catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or OperationCanceledException)
            {
                _bridge.Note($"Could not send {name} to {host}: {ex.Message}");
            }
        });
    }

    private string Store(string name, byte[] data)
    {
        GarminFpl plan;
        try { plan = FlightPlanBridge.SaveToInbox(Inbox, name, data); }
        catch (InvalidDataException ex)
        {
            _bridge.Refuse(Inbox, name, data, ex.Message);
            return "ERR " + ex.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _bridge.Note("Could not save " + name + ": " + ex.Message);
            return "ERR " + ex.Message;
        }
        lock (_gate) _lastPlan = "Last plan: " + Path.GetFileName(plan.SourcePath) + ".";
        _bridge.Note("Received " + Path.GetFileName(plan.SourcePath));
        if (LoadIntoSim)
        {
            var path = plan.SourcePath;
            _post(() => XPlanePluginBus.ForwardLocalPlan(path));
        }
        return "OK " + plan.Points.Count;
    }

    public void Dispose() => _bridge.Dispose();
}
