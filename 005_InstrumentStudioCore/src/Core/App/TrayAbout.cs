namespace InstrumentStudio.Core.App;

/// <summary>
/// The tray's About text: what is running, and this computer's LAN addresses to type into
/// Simulation Panel on another device.
/// </summary>
public static class TrayAbout
{
    public static IReadOnlyList<string> LanAddresses() => SimulatorHost.LocalAddresses();

    public static string LanLine(IReadOnlyList<string> addresses) => addresses.Count == 0
        ? "This computer's address: not connected to a network"
        : "This computer's address: " + string.Join(", ", addresses);

    public static string DescribeRunning() =>
        BuildInfo.Full("Simulation Instruments Studio") + "\n" + LanLine(LanAddresses());
}
