using static InstrumentStudio.Core.Live;

namespace InstrumentStudio.Core;

/// <summary>
/// Process-wide arbiter for instrument ports. Play sessions and flash uploads
/// go through this single authority to claim and release a port.
///
/// Ownership model: when a flash is requested, <see cref="Hold"/> asks the
/// current owners to step out via the registered HoldOverride (or the hardware
/// layer when none is set), then hands out a <see cref="Lease"/>. Disposing the
/// lease releases the port again.
/// </summary>
public static class PortBroker
{
    /// <summary>Owner id used when the broker hands a port to a local flash session.</summary>
    public const string FlashOwner = "flash";

    /// <summary>
    /// Asks a single port's current owners to step out. Set by the Studio so the
    /// broker can ask the running instrument to step out without holding a
    /// direct handle. Returns true on success, false if the owners won't yield.
    /// </summary>
    public static Func<string, bool> HoldOverride { get; set; }

    /// <summary>Sent when the broker is done with a port.</summary>
    public static Action<string> ReleaseOverride { get; set; }

    /// <summary>Claim exclusive access to a port. Null lease if it could not be held.</summary>
    public static Lease Hold(string port)
    {
        if (string.IsNullOrWhiteSpace(port))
            return null;
        var asked = HoldOverride?.Invoke(port) ?? Live.Hardware.HoldPortForFlash(port);
        return asked ? new Lease(port) : null;
    }

    /// <summary>
    /// Ask the port's current owners to give it up. Lower-level than <see cref="Hold"/>:
    /// returns true when the port was handed over, without creating a lease.
    /// </summary>
    public static bool HoldForFlash(string port)
    {
        return HoldOverride?.Invoke(port) ?? Live.Hardware.HoldPortForFlash(port);
    }

    /// <summary>Tell the broker the port is back under whatever the owner wants it to be.</summary>
    public static void Release(string port)
    {
        if (string.IsNullOrWhiteSpace(port))
            return;
        var back = ReleaseOverride;
        if (back != null) { back(port); return; }
        Live.Hardware.ReturnPort(port);
    }

    /// <summary>True when some owner other than the flasher has the port.</summary>
    public static bool IsHeld(string port)
    {
        return SerialClaims.IsClaimedByOther(port, "") && SerialClaims.IsClaimedByOther(port, FlashOwner);
    }

    /// <summary>Disposable handle. Releases the port when disposed.</summary>
    public sealed class Lease : IDisposable
    {
        bool _done;
        public string Port { get; }
        internal Lease(string port) { Port = port; }
        public void Dispose()
        {
            if (_done) return;
            _done = true;
            Release(Port);
        }
    }
}
