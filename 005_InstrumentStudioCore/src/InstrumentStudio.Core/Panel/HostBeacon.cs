using System.Linq;

namespace InstrumentStudio.Core.Panel;

/// <summary>The computer's side of the beacons: its name as it rides in a datagram, one word of safe
/// characters, never empty.</summary>
public static class HostBeacon
{
    public static string Sanitize(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "computer";
        var filtered = new string(value.Trim()
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_')
            .ToArray());
        return filtered[..Math.Min(filtered.Length, 40)];
    }
}
