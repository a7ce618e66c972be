using System.IO.Ports;
using System.Linq;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Core.Panel;

namespace InstrumentStudio.Core;

/// <summary>The dial on its wired port: finding it, holding it, where it sits.</summary>
public sealed partial class NiceBus
{
    /// <summary>What the ignored-panel banner sets down when a NICE is here but off.</summary>
    public const string IgnoredNoChannel = "NICE turns ignored: no channel set for this panel";

    private const string ClaimOwner = "nice";

    private SerialPort? _nicePort;

    public string Status { get; private set; } = "No NICE";

    /// <summary>Ports already reported busy; each is said once.</summary>
    private readonly HashSet<string> _busyReported = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Ports that answered as some other device, this run.</summary>
    private readonly HashSet<string> _notNice = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>For the launch timeline; null while no NICE is held.</summary>
    public string? PortName => _nicePort?.PortName;

    /// <summary>The dial's settings, as the INFO lines it sends them in.</summary>
    public IReadOnlyList<string> InfoLines()
    {
        var lines = new List<string>();
        if (Firmware is { } fw) lines.Add("INFO NICE FW " + fw);
        if (ReversedOuter is { } outer && ReversedInner is { } inner)
            lines.Add(RevPerRing == true
                ? $"INFO NICE REV {(outer ? 1 : 0)} {(inner ? 1 : 0)}"
                : $"INFO NICE REV {(outer ? 1 : 0)}");
        if (Steps is { } steps) lines.Add("INFO NICE STEPS " + steps);
        return lines;
    }

    /// <summary>The dial's own id, last heard back from it; null on firmware that never says it.</summary>
    public string? Firmware { get; private set; }

    /// <summary>Ports to ask in one pass: a chosen one, or the fixed wires. Testable without hardware.</summary>
    public static List<string> ScanCandidates(IEnumerable<string> names, Func<string, bool> bluetooth,
        string? skip, IEnumerable<string> open, IEnumerable<string> notNice) =>
        names.OrderBy(static n => n.StartsWith("/dev/tty.", StringComparison.Ordinal) ? 1 : 0)
            .DistinctBy(SerialClaims.Key, StringComparer.OrdinalIgnoreCase)
            .Where(n => string.IsNullOrEmpty(skip) || !SerialClaims.SameDevice(n, skip))
            .Where(n => !open.Any(o => SerialClaims.SameDevice(o, n)) && !notNice.Any(o => SerialClaims.SameDevice(o, n)))
            .Where(n => !bluetooth(n)).ToList();

    /// <summary>Ports the system lists as Bluetooth; none if the list cannot be read.</summary>
    private static HashSet<string> BluetoothPorts()
    {
        try { return SerialPortList.List().Where(p => p.Bluetooth).Select(p => p.Port).ToHashSet(StringComparer.OrdinalIgnoreCase); }
        catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>The held port is gone: everything it told us goes with it.</summary>
    private void Lost()
    {
        if (_nicePort is { } port) LaunchTimer.Log("NICE disconnected  " + port.PortName);
        _nicePort = null;
        NiceHub.LostOwner();
        Present = false;
        ReversedOuter = null;
        ReversedInner = null;
        RevPerRing = null;
        Steps = null;
        Firmware = null;
    }

    public NiceBus() { }
}
