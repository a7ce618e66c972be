using System;
using System.Collections.Generic;

namespace InstrumentStudio.Core.App;

/// <summary>
/// What the tray's About says: the build that is running and this computer's addresses on the
/// network, which a tablet or another computer types in to reach it.
/// </summary>
public static class TrayAbout
{
    /// <summary>This computer's IPv4 addresses on the networks that are up.</summary>
    public static IReadOnlyList<string> LanAddresses() => SimulatorHost.LocalAddresses();

    /// <summary>The addresses in one line.</summary>
    public static string LanLine(IReadOnlyList<string> addresses) => addresses.Count == 0
        ? "This computer has no network address right now."
        : (addresses.Count == 1 ? "This computer's address: " : "This computer's addresses: ") + string.Join(", ", addresses);

    /// <summary>The running build and the addresses.</summary>
    public static string DescribeRunning() =>
        BuildInfo.Full("Simulation Instruments Studio") + "\n" + LanLine(LanAddresses());
}
