using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace InstrumentStudio.Core.Panel;

/// <summary>The words of the pairing window.</summary>
public static class TabletPairCopy
{
    /// <summary>The code in two groups of three, as the tablet shows its boxes.</summary>
    public static string Spaced(string code)
    {
        var digits = (code ?? "").Trim();
        return digits.Length == 6 ? digits[..3] + " " + digits[3..] : digits;
    }

    /// <summary>The network this computer is on, named by its adapter and address, for the
    /// tablet to join.</summary>
    public static string ThisNetwork()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var v4 = nic.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
                if (v4 != null) return nic.Name + " (" + v4.Address + ")";
            }
        }
        catch (NetworkInformationException) { }
        return "this computer's network";
    }
}
