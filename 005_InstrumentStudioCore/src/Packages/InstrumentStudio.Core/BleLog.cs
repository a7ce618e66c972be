using System.Collections.Concurrent;

namespace InstrumentStudio.Core;

/// <summary>
/// Status text for the BLE reconnect loop. Kept apart from the UI so the advice
/// rules (remove a Windows pairing, switch adapters) are tested without a window.
/// </summary>
public static class BleLog
{
    static readonly ConcurrentDictionary<string, string> _why = new(StringComparer.OrdinalIgnoreCase);
    static readonly ConcurrentDictionary<string, bool> _paired = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Optional sink (the UI sets this). Core keeps no UI dependency.</summary>
    public static Action<string>? Sink { get; set; }

    public static void Write(string line)
    {
        try { Sink?.Invoke(line); }
        catch { /* never let logging break a connect attempt */ }
    }

    public static void Why(string id, string reason)
    {
        _why[id] = reason;
        Write($"connect {id}: {reason}");
    }

    public static string? TakeWhy(string id) => _why.TryRemove(id, out var why) ? why : null;

    public static void Paired(string id, bool paired) => _paired[id] = paired;
    public static bool IsPaired(string id) => _paired.TryGetValue(id, out var p) && p;

    /// <summary>How long a failure stays hidden while a reconnect is underway.</summary>
    public static readonly TimeSpan ShowFailureAfter = TimeSpan.FromSeconds(30);

    /// <summary>The fixed half of the connect hint: if Windows holds Studio, the LE link never opens.</summary>
    public const string PairedHint = "it is paired in Windows Bluetooth settings. Remove it there (Settings > Bluetooth & devices), then power-cycle the controller. Studio connects without pairing.";

    /// <summary>One line of advice for the common cases: a USB Bluetooth adapter in a poor port,
    /// or a controller paired in Windows settings.</summary>
    public const string Tips = "Tips: plug a USB Bluetooth adapter into a USB 3 port, not a front-panel port, an older USB 2 port or a hub. Don't pair the controller in Windows settings; Studio connects without pairing.";

    /// <summary>
    /// The reading shown while trying, and whenever the link is down. A failure recorded this
    /// instant is a retry that has not come around yet, not a state worth reporting, so the
    /// reading stays "connecting" until one has lasted ShowFailureAfter.
    /// </summary>
    public static string Label(bool connected, BleStatus? s, DateTime now)
    {
        if (connected) return "   - connected";
        if (s is null || s.Failures == 0) return "   - connecting...";
        if (s.PairedInWindows)
            return "   - not connected: paired in Windows (see below)";
        var why = string.IsNullOrWhiteSpace(s.Reason) ? "no answer" : s.Reason;
        if (s.FirstTry is { } first && now - first < ShowFailureAfter)
            return $"   - connecting... (last try: {why})";
        return $"   - not connected: {why}. Retrying.";
    }

    /// <summary>Advice for a failed connection; null while connected, before any failure, or
    /// while a failure is younger than ShowFailureAfter (unless the controller is paired in Windows).</summary>
    public static string? Help(string name, bool connected, BleStatus? s, DateTime now)
    {
        if (connected) return null;
        if (s is null || s.Failures == 0) return null;
        if (s.PairedInWindows)
            return $"Can't connect to {name}: {PairedHint}";
        if (s.FirstTry is { } first && now - first < ShowFailureAfter) return null;
        return $"Can't connect to {name}. Make sure the controller is powered and within range, then power-cycle it. If it is paired in Windows Bluetooth settings, remove it there first. A USB Bluetooth adapter works best in a USB 3 port, not a front-panel port, an older USB 2 port or a hub. Details are in logs\\studio-ble.log.";
    }

    /// <summary>One line for a scan that found nothing new, explaining why — connected controllers
    /// don't advertise, so a plain "0 found" read as "Studio is broken".</summary>
    public static string ScanSummary(int found, IReadOnlyList<string> connected)
    {
        var also = connected.Count == 0 ? "" : $"{string.Join(", ", connected)} {(connected.Count == 1 ? "is" : "are")} connected; connected controllers don't show in a scan.";
        if (found > 0) return $"{found} found." + (also.Length > 0 ? $" {also}" : "");
        return connected.Count > 0 ? $"No other Studio controllers found. {also}" : "No Studio controllers found. Is the controller powered, within range, and running Studio firmware 5 or later?";
    }

    /// <summary>The gap before the next attempt. Retrying every few seconds forever is what
    /// floods the log and wakes the adapter; a few tries at the normal pace, then it backs off.</summary>
    public static TimeSpan RetryGap(TimeSpan normal, int failures, string? reason = null)
    {
        if (failures <= 3) return normal;
        if (reason is not null && reason.Contains("update its firmware", StringComparison.OrdinalIgnoreCase))
            return TimeSpan.FromMinutes(10);
        var secs = Math.Min(normal.TotalSeconds * Math.Pow(2, Math.Min(failures - 3, 10)), 300);
        return TimeSpan.FromSeconds(secs);
    }
}
