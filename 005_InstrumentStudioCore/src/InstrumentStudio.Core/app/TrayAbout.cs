namespace InstrumentStudio.Core.App;

/// <summary>
/// The About text: the running build and this computer's network addresses, the ones to type
/// into Simulation Panel on another device.
/// </summary>
public static class TrayAbout
{
    /// <summary>This computer's LAN addresses.</summary>
    public static IReadOnlyList<string> LanAddresses() => SimulatorHost.LocalAddresses();

    /// <summary>One line naming the addresses, or saying there is none.</summary>
    public static string LanLine(IReadOnlyList<string> addresses) =>
        addresses.Count == 0
            ? "This computer has no network address."
            : "This computer's address: " + string.Join(", ", addresses);

    /// <summary>The running build and its addresses, for the tray's About box.</summary>
    public static string DescribeRunning() =>
        BuildInfo.Full("Simulation Instruments Studio") + "\n" + LanLine(LanAddresses());
}
