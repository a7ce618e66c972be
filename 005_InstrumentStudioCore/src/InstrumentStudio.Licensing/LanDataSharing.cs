/*
 * Holds the LAN sharing types: a discovered parent machine, status and attach replies, and helpers
 * that build and parse the one-line UDP-style beacon "SISDATA 1 <port> <name>" and a typed
 * host[:port] address.
 */
namespace InstrumentStudio.Core.Aviation;

public sealed record DiscoveredParent(string Name, string Address, int Port, DateTimeOffset LastSeenUtc)
{
    /// <summary>
    /// Shows as "Name  (address:port)", with two spaces before the parenthesis.
    /// </summary>
    public string Label => $"{Name}  ({Address}:{Port})";
}

public sealed class LanStatusResponse
{
    public bool Active { get; set; }
    public string Email { get; set; }
    public string Label { get; set; }
    public string Message { get; set; }
    public string[] Products { get; set; }
}

public sealed class LanAttachResponse
{
    public bool Ok { get; set; }
    public string Message { get; set; }
    public string Email { get; set; }
    public string Receipt { get; set; }
    public string SeatId { get; set; }
    public string ParentSeatId { get; set; }
    public string Expires { get; set; }
    public string Label { get; set; }
    public string[] Products { get; set; }
}

public static class LanDataBeacon
{
    public const int BeaconPort = 49715;
    public const int SharePort = 49716;
    public static readonly TimeSpan Expiry = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A blank name becomes "Computer". Names are trimmed but may contain spaces.
    /// </summary>
    public static string Text(int tcpPort, string name) =>
        "SISDATA 1 " + tcpPort + " " + (string.IsNullOrWhiteSpace(name) ? "Computer" : name.Trim());

    public static DiscoveredParent? Parse(string? text, string fromAddress, DateTimeOffset now)
    {
        // Splitting into at most four parts keeps a name with spaces whole, so "SISDATA 1 49716
        // Hangar PC" gives the port 49716 and the name "Hangar PC".
        var parts = (text ?? "").Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3 || parts[0] != "SISDATA" || parts[1] != "1"
            || !int.TryParse(parts[2], out var port) || port is <= 0 or >= 65536)
        {
            return null;
        }

        // A beacon with no name is labelled with its sender's address.
        return new DiscoveredParent(
            parts.Length >= 4 && parts[3].Trim().Length > 0 ? parts[3].Trim() : fromAddress,
            fromAddress, port, now);
    }

    /// <summary>
    /// Accepts "host:port" with exactly one colon and a port from 1 to 65535. "pc1:5000" gives pc1
    /// and 5000. Anything else, including "pc1:abc" or text with several colons, is returned as the
    /// whole host with SharePort. Only empty text, or a valid port with an empty host, returns
    /// false.
    /// </summary>
    public static bool TryParseAddress(string? text, out string host, out int port)
    {
        port = SharePort;
        host = "";
        var value = (text ?? "").Trim();
        if (value.Length == 0)
        {
            return false;
        }

        var colon = value.LastIndexOf(':');
        if (colon > 0 && value.IndexOf(':') == colon && int.TryParse(value[(colon + 1)..], out var typed)
            && typed is > 0 and < 65536)
        {
            host = value[..colon].Trim();
            port = typed;
            return host.Length > 0;
        }

        host = value;
        return true;
    }
}
