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

    /// <summary>A fresh secret for one stream run, compared by the host to what a viewer presents.</summary>
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
}
