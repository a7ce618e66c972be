using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace InstrumentStudio.Core;

/// <summary>
/// Where Studio and a hardware panel find the simulator's connector (ADR 007).
///
/// <para>
/// Instruments run on this computer or on another one over the network ("instruments on a second computer").
/// What is here is the part the Studio bundle owns on each computer: the address it is remembered under,
/// the firewall rules the X-Plane computer needs, and the "network" line of the plugin's settings file.
/// </para>
/// </summary>
public static class SimulatorHost
{
    public const string Key = "simulatorComputer";
    public const string Loopback = "127.0.0.1";
    public const string ThisComputerLabel = "This computer";

    public const string FirewallTcpRule = "Studio X-Plane remote instruments TCP 4730";
    public const string FirewallFpbTcpRule = "Studio X-Plane remote flight plans TCP 4731";
    public const string FirewallUdpRule = "Studio X-Plane remote instruments UDP 4732";

    /// <summary>What the Settings page says about running instruments on a second computer.</summary>
    public const string Help =
        "Instruments can run on a second computer (another PC, a Mac, a Linux PC or a Raspberry Pi) while X-Plane runs on this one.\n\n" +
        "On the X-Plane computer: turn on \"Allow other computers to connect\" (here, or in X-Plane's Plugins > Simulation Instruments menu). " +
        "If you answered Yes to \"Will you run instruments on other computers in your cockpit?\" when installing, this is already on and Windows Firewall is set up. " +
        "Otherwise, when you turn it on here, Studio offers to add the Windows Firewall rules for you (Windows asks for permission): TCP ports 4730 and 4731 and UDP port 4732 in, on Private networks only. " +
        "Turning it off offers to remove them again. " +
        "Flight plans you load in Studio on the instrument computer are passed on to the X-Plane computer. " +
        "Use this only on a home or other trusted network: any computer on it can then read and change the simulator.\n\n" +
        "On the instrument computer: pick the X-Plane computer from the list (it shows up within a few seconds), or type its name or IP address. " +
        "If it never shows up, the network may block broadcasts; typing the IP address still works. " +
        "The light turns green when it connects, and Studio or Panel reconnects by itself if X-Plane or the network restarts.";

    /// <summary>The saved target, normalized (blank when none is saved).</summary>
    public static string Saved => Normalize(VeltevikSettings.GetString(Key));
    public static bool IsRemote => !IsThisComputer(Saved);

    /// <summary>
    /// The connector's address: the saved target, except that a target naming this computer (so someone can
    /// type its name) is the local loopback again, which is what Studio's simulator and Panel's local
    /// connector expect when nothing else is wanted.
    /// </summary>
    public static string Effective => IsThisComputer(Split(Saved).Host) ? Loopback : Split(Saved).Host;

    /// <summary>The simulator port of the target ("host:port" or an IPv6 host with its port), 4730 otherwise.</summary>
    public static int EffectivePort => Split(Saved).Port;

    /// <summary>The saved target when it is another computer, blank otherwise.</summary>
    public static string Label => IsRemote ? Saved : "";

    /// <summary>Raised by <see cref="Set"/> after the target is saved.</summary>
    public static event Action? Changed;

    /// <summary>Saves the target. Blank, this computer's own address, or its name go back to this computer.</summary>
    public static bool Set(string? hostOrIp)
    {
        var v = Normalize(hostOrIp);
        if (IsThisComputer(v) && Split(v).Port == 4730)   // this computer on another port keeps its port
        {
            v = "";
        }
        var saved = VeltevikSettings.SetString(Key, v.Length == 0 ? null : v);
        Changed?.Invoke();
        return saved;
    }

    /// <summary>Trims whitespace, a leading scheme and trailing slashes, and turns the "This computer" label back into blank.</summary>
    public static string Normalize(string? value)
    {
        var v = (value ?? "").Trim();
        var scheme = v.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            v = v[(scheme + 3)..];
        }
        v = v.TrimEnd('/');
        if (string.Equals(v, ThisComputerLabel, StringComparison.OrdinalIgnoreCase))
        {
            v = "";
        }
        return v;
    }

    /// <summary>"host", "host:port", "localhost:4740" or a bracketed IPv6 "[::1]:port"; an invalid port falls back to 4730.</summary>
    public static (string Host, int Port) Split(string? value)
    {
        var v = Normalize(value);
        if (v.Length == 0)
        {
            return (Loopback, 4730);
        }
        if (v.StartsWith('[') && v.IndexOf(']') is var close && close > 0)
        {
            var host = v[1..close];
            var rest = v[(close + 1)..];
            return rest.StartsWith(':')
                && int.TryParse(rest[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var p)
                && p is > 0 and < 65536
                    ? (host, p)
                    : (host, 4730);
        }
        // A bare IPv6 address contains several colons, so it is never "host:port".
        var colon = v.LastIndexOf(':');
        if (colon > 0 && v.IndexOf(':') == colon && int.TryParse(v[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            && parsed is > 0 and < 65536)
        {
            return (v[..colon], parsed);
        }
        return (v, 4730);
    }

    /// <summary>True when the string means this computer: blank, loopback, "localhost" or its own name.</summary>
    public static bool IsThisComputer(string? hostOrIp)
    {
        var host = Split(hostOrIp).Host;
        if (host.Length == 0 || host == Loopback)
        {
            return true;
        }
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip))
        {
            return true;
        }
        try
        {
            if (string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
            // no DNS at the moment
        }
        return false;
    }

    /// <summary>This computer's addresses, for the messages that tell someone which address to type instead.</summary>
    public static IReadOnlyList<string> LocalAddresses()
    {
        var list = new List<string>();
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                    || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                foreach (var a in nic.GetIPProperties().UnicastAddresses)
                {
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(a.Address)
                        && !a.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                    {
                        list.Add(a.Address.ToString());
                    }
                }
            }
        }
        catch
        {
            // no network information available
        }
        return list;
    }

    /// <summary>The command a button's code runs: drop whatever there is, then add all three rules.</summary>
    public static string FirewallAddCommand() =>
        FirewallRemoveCommand()
        + " & "
        + $"netsh advfirewall firewall add rule name=\"{FirewallTcpRule}\" dir=in action=allow protocol=TCP localport=4730 profile=private"
        + $" & netsh advfirewall firewall add rule name=\"{FirewallFpbTcpRule}\" dir=in action=allow protocol=TCP localport=4731 profile=private"
        + $" & netsh advfirewall firewall add rule name=\"{FirewallUdpRule}\" dir=in action=allow protocol=UDP localport=4732 profile=private";

    /// <summary>Removes every rule Studio has added, including the older VELTEVIK-named ones.</summary>
    public static string FirewallRemoveCommand() =>
        $"netsh advfirewall firewall delete rule name=\"{FirewallTcpRule}\" >nul 2>&1"
        + $" & netsh advfirewall firewall delete rule name=\"{FirewallFpbTcpRule}\" >nul 2>&1"
        + $" & netsh advfirewall firewall delete rule name=\"{FirewallUdpRule}\" >nul 2>&1"
        + " & netsh advfirewall firewall delete rule name=\"VELTEVIK X-Plane remote instruments TCP 4730\" >nul 2>&1"
        + " & netsh advfirewall firewall delete rule name=\"VELTEVIK X-Plane remote flight plans TCP 4731\" >nul 2>&1"
        + " & netsh advfirewall firewall delete rule name=\"VELTEVIK X-Plane remote instruments UDP 4732\" >nul 2>&1";

    /// <summary>The plugin's own preferences file (os_special, "Output/preferences/veltevik_xpl.prf").</summary>
    public static string PluginPrefsPath(string xplaneFolder) =>
        Path.Combine(xplaneFolder, "Output", "preferences", "veltevik_xpl.prf");

    /// <summary>
    /// The rewritten settings file with its "network" line set. An existing file keeps its other non-empty lines
    /// (the header the plugin itself writes, future settings); a header is added when the first line is not a
    /// "#" comment. No padding around the number.
    /// </summary>
    public static string WithNetworkPref(string? existing, bool on)
    {
        var lines = (existing ?? "").Replace("\r\n", "\n").Split('\n')
            .Where(l => l.Length > 0 && !l.TrimStart().StartsWith("network", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (lines.Count == 0 || !lines[0].StartsWith('#'))
        {
            lines.Insert(0, "# Simulation Instruments plugin settings");
        }
        lines.Add("network " + (on ? "1" : "0"));
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// Adds or removes the Windows Firewall rules, asking Windows for administrator rights. Returns null on
    /// success or the message to show. Other systems need nothing from Studio.
    /// </summary>
    public static string? RequestFirewall(bool allow)
    {
        if (!OperatingSystem.IsWindows())
        {
            return "Only needed on Windows.";
        }
        try
        {
            Process.Start(new ProcessStartInfo("cmd.exe", "/c " + (allow ? FirewallAddCommand() : FirewallRemoveCommand()))
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            return null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return "Windows Firewall was not changed."; // the Administrator prompt was cancelled
        }
    }
}
