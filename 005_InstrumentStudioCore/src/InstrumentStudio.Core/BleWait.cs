namespace InstrumentStudio.Core;

/// <summary>The pure half of the Mac radio bring-up: which CoreBluetooth states are final, which
/// one is usable, and how each reads to the user.</summary>
public static class MacBleState
{
    // CBManagerState. Resetting is the transient one; the rest are final answers.
    public const int Unknown = 0, Resetting = 1, Unsupported = 2, Unauthorized = 3,
                     PoweredOff = 4, PoweredOn = 5;

    /// <summary>Stop waiting at any stable state - a dead end says what it is at once. Unknown
    /// and Resetting are still waited on.</summary>
    public static bool Settled(int state) => state is Unsupported or Unauthorized or PoweredOff or PoweredOn;

    public static bool Usable(int state) => state == PoweredOn;

    /// <summary>True when the directory lies inside a macOS app bundle.</summary>
    public static bool InAppBundle(string dir) =>
        (dir ?? "").Replace('\\', '/').Contains(".app/Contents/", StringComparison.OrdinalIgnoreCase);

    public static string Describe(int state) => state switch
    {
        Unsupported   => "this Mac has no Bluetooth LE",
        Unauthorized  => "Studio is not allowed to use Bluetooth (System Settings > Privacy & Security > Bluetooth)",
        PoweredOff    => "Bluetooth is off",
        PoweredOn     => "on",
        Resetting     => "resetting",
        _             => "starting",
    };
}

/// <summary>Where the radio stands: the failures so far, the last reason, when it was first
/// tried, and whether Windows holds a pairing.</summary>
public sealed record BleStatus(int Failures, string Reason, DateTime? FirstTry, bool PairedInWindows)
{
    /// <summary>How many attempts have failed.</summary>
    public int Failures { get; init; } = Failures;

    /// <summary>The last failure, in the words the radio gave.</summary>
    public string Reason { get; init; } = Reason;

    /// <summary>The first time the radio was touched. Null before any attempt.</summary>
    public DateTime? FirstTry { get; init; } = FirstTry;

    /// <summary>True when Windows holds a bond to the device this radio is connecting to.</summary>
    public bool PairedInWindows { get; init; } = PairedInWindows;
}
