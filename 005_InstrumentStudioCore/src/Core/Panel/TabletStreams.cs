using System.Security.Cryptography;

namespace InstrumentStudio.Core.Panel;

/// <summary>Where the program's one tablet stream is found, and the moments it announces.</summary>
public static class TabletStreams
{
    /// <summary>The stream the program handed over, or null in a process that streams nothing.</summary>
    public static ITabletStream? Current { get; private set; }

    public static void Use(ITabletStream stream) => Current = stream;

    /// <summary>Run before the program starts finding devices, so the computer is listening first.</summary>
    public static Action? PrepareListen { get; set; }

    /// <summary>The stream host is listening.</summary>
    public static event Action? HostReady;

    public static void RaiseHostReady() => HostReady?.Invoke();

    /// <summary>A stream is running and its picture has not reached a device yet.</summary>
    public static bool Pending => Current is { Running: true, PictureFlowing: false };

    /// <summary>The addresses of the devices asked to show the picture.</summary>
    public static HashSet<string> PoweredOn { get; } = new(StringComparer.Ordinal);

    /// <summary>A sighting of a device on the network: a reported screen and an address.</summary>
    public static bool IsRealDevice(ViewerSight sight) =>
        sight.UsableWidth > 0 && sight.UsableHeight > 0
        && System.Net.IPAddress.TryParse(ViewerDiscovery.Canonical(sight.Address), out _);

    /// <summary>The sighting is a device the panel already has as a tablet, by viewer id or address.</summary>
    public static bool SightingAlreadyAdded(IEnumerable<TabletTarget>? tablets, ViewerSight sight) =>
        tablets != null && tablets.Any(t =>
            (sight.Id.Length > 0 && string.Equals(t.ViewerId, sight.Id, StringComparison.Ordinal))
            || (sight.Address.Length > 0 && ViewerDiscovery.Canonical(t.Address) == ViewerDiscovery.Canonical(sight.Address)));

    /// <summary>A fresh secret for one stream run, compared by the host to what a viewer presents.</summary>
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
}
