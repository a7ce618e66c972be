using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using InstrumentStudio.Core.PanelStream;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// The pairing offer from the end that holds the panel: a tablet asks
/// the computer to open a panel on it, over the same streams (VELTEVIK-STREAM/1).
/// </summary>
public static class TrayPairing
{
    /// <summary>First word of an offer: <c>VELTEVIK-STREAM/1 PAIR &lt;viewer-id&gt; &lt;name&gt; [k=v …]</c>.</summary>
    public const string Protocol = "VELTEVIK-STREAM/1";

    public const string Word = "PAIR";

    /// <summary>The reply that opens the host's code entry window.</summary>
    public const string EnterCode = "code";

    public const string Denied = "denied";
    public const string TimedOut = "timeout";
    public const string Busy = "busy";

    /// <summary>The viewer says what the tray could not reach: no panel, or no start.</summary>
    public const string NoPanel = "nopanel";
    public const string NoStart = "nostart";

    /// <summary>The reply word that accepts the offer.</summary>
    public const string Studio = "studio";

    /// <summary>
    /// The user's answer to a code this end generated. Returns the reply
    /// word (<see cref="Studio"/>, or one of the denials).
    /// </summary>
    public static Func<TrayPairRequest, Func<bool>, string>? Handler { get; set; }

    /// <summary>
    /// Bring the tray forward with this code for the user to read aloud.
    /// </summary>
    public static Action<TrayPairRequest>? ShowCodeWindow { get; set; }

    /// <summary>
    /// Stop waiting for the user only when neither half is left. A live
    /// session must never make the trusted viewer block fresh pairing.
    /// </summary>
    public static bool StopOnDialogClose(bool helloAccepted, bool viewerConnected)
        => !helloAccepted && !viewerConnected;

    /// <summary>True for a pairing offer, whatever else is on the line.</summary>
    public static bool IsRequest(string? line)
        => line != null
            && line.TrimEnd('\r').StartsWith(Protocol + " " + Word + " ", StringComparison.Ordinal);

    /// <summary>
    /// The offer a tablet sends:
    /// <c>VELTEVIK-STREAM/1 PAIR &lt;viewer-id&gt; &lt;name&gt; [k=v …]</c>, with the
    /// viewer's screen aperture riding along as key=value fields.
    /// </summary>
    public static string RequestLine(string viewerId, string name, bool resume = false,
        TabletScreenReport? screen = null)
    {
        var line = Protocol + " " + Word + " " + viewerId + " " + Uri.EscapeDataString(name);
        var fields = screen?.Tokens();
        if (!string.IsNullOrEmpty(fields)) line += " " + fields;
        // Resume rides on a single trailing token.
        if (resume) line += " resume";
        return line;
    }

    public static bool TryParse(string? line, IPAddress? peer, out TrayPairRequest request)
    {
        request = new TrayPairRequest("", "", peer);
        if (!IsRequest(line)) return false;
        var parts = line!.TrimEnd('\r').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3) return false;
        var viewerId = parts[2];
        if (viewerId.Length == 0 || viewerId.Length > 64
            || !viewerId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            return false;
        // key=value words carry the screen aperture; the rest are positional.
        var positional = new List<string>();
        var capabilities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 3; i < parts.Length; i++)
        {
            var part = parts[i];
            var equals = part.IndexOf('=');
            if (equals > 0) capabilities[part[..equals]] = part[(equals + 1)..];
            else positional.Add(part);
        }
        // The display name is the one positional word; a resume marker may
        // stand on either side of it.
        var resume = false;
        if (positional.Count > 2) return false;
        string encoded;
        if (positional.Count == 2)
        {
            if (positional[0] != "resume"
                && positional[1] != "resume")
                return false;
            resume = true;
            encoded = positional[0] == "resume" ? positional[1] : positional[0];
        }
        else
        {
            encoded = positional.Count == 1 ? positional[0] : "";
        }
        var name = "";
        if (encoded.Length > 0)
        {
            try { name = WebUtility.UrlDecode(encoded) ?? ""; }
            catch { name = ""; }
        }
        name = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (name.Length > 48) name = name[..48];
        if (name.Length == 0) name = peer?.ToString() ?? "tablet";
        request = new TrayPairRequest(viewerId, name, peer, resume,
            TabletScreenReport.FromFields(capabilities));
        return true;
    }

    /// <summary>What the tablet is told when the host says no.</summary>
    public static string ReplyLine(string word) => Protocol + " DENY " + word;

    /// <summary>
    /// Ask the user about a code. With no handler the offer is accepted; a
    /// handler that throws or answers anything but a single word is a denial.
    /// </summary>
    public static string Ask(TrayPairRequest request, Func<bool> peerGone)
    {
        var handler = Handler;
        if (handler == null) return Studio;
        try
        {
            var word = handler(request, peerGone);
            return string.IsNullOrWhiteSpace(word) || word.Contains(' ') ? Denied : word;
        }
        catch
        {
            return Denied;
        }
    }

    /// <summary>
    /// How long the host waits on a code nobody answers.
    /// </summary>
    public static readonly TimeSpan AskFor = TimeSpan.FromMinutes(2);
}
