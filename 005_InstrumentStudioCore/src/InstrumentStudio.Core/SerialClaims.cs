using System.Collections.Concurrent;

namespace InstrumentStudio.Core;

/// <summary>Which gauge owns which serial device.</summary>
///
/// <para>The same device can arrive as <c>cu.usbmodemXXXX</c> and
/// <c>tty.usbmodemXXXX</c> from probe jobs and the hardware scan. On macOS opening
/// both gives <c>b'Device busy'</c>, so a port is only ever opened once.</para>
public static class SerialClaims
{
    private static readonly ConcurrentDictionary<string, string> Owners
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Set once the startup hardware scan has finished. Until then the
    /// firmware probe must not start, because both open the same ports.</summary>
    public static ManualResetEventSlim HardwareScanDone { get; } = new(false);

    public static string Key(string port)
    {
        var p = port.Trim();
        if (p.StartsWith("/dev/cu.", StringComparison.Ordinal)) return p[8..];
        if (p.StartsWith("/dev/tty.", StringComparison.Ordinal)) return p[9..];
        return p;
    }

    public static bool SameDevice(string a, string b)
        => string.Equals(Key(a), Key(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>True if this gauge now owns the port (or already did).</summary>
    public static bool TryClaim(string port, string owner)
    {
        var key = Key(port);
        if (Owners.TryAdd(key, owner)) return true;
        return Owners.TryGetValue(key, out var current) && current == owner;
    }

    public static void Release(string port, string owner)
    {
        var key = Key(port);
        if (Owners.TryGetValue(key, out var current) && current == owner)
            Owners.TryRemove(new KeyValuePair<string, string>(key, current));
    }

    /// <summary>True if some other gauge owns the port.</summary>
    public static bool IsClaimedByOther(string port, string owner)
    {
        if (!Owners.TryGetValue(Key(port), out var current)) return false;
        return current != owner;
    }
}
