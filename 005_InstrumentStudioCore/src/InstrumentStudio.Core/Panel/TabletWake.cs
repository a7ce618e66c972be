using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// Nudge a tablet toward pairing the moment the tray knows its address.
///
/// This is a beat on 9743 toward a tablet that has answered a query on 9741.
/// The datagram carries only the computer's name and stream port; a stranger
/// firing packets at the host gets a beat, never a session.
/// </summary>
public static class TabletWake
{
    public const string Protocol = "VELTEVIK-WAKE/1";
    public const int Port = 9743;

    /// <summary>One beat, sent a few times while a code waits.</summary>
    public static string Message(string computerName, int streamPort)
    {
        var name = HostBeacon.Sanitize(computerName);
        if (streamPort < 1 || streamPort > 65535) streamPort = 9740;
        return Protocol + " name=" + name + " port=" + streamPort;
    }

    public static bool TryParse(string line, out Request request)
    {
        request = new Request("", 0);
        if (string.IsNullOrWhiteSpace(line)) return false;
        var text = line.Trim().TrimEnd('\r');
        if (!text.StartsWith(Protocol + " ", StringComparison.Ordinal)) return false;
        var nameAt = text.IndexOf(" name=", StringComparison.Ordinal);
        var portAt = text.IndexOf(" port=", StringComparison.Ordinal);
        if (nameAt < 0 || portAt < nameAt) return false;
        var name = text[(nameAt + 6)..portAt].Trim();
        if (name.Length == 0 || name.IndexOf(' ') >= 0) return false;
        var value = text[(portAt + 6)..].Trim();
        var cut = value.IndexOf(' ');
        if (cut >= 0) value = value[..cut];
        if (!int.TryParse(value, out var port) || port is < 1 or > 65535) return false;
        request = new Request(name, port);
        return true;
    }

    /// <summary>
    /// The viewer's answer: it read the beat.
    /// UDP has no connection to report being refused, so absence of this is
    /// the only way a host learns that its send went nowhere.
    /// </summary>
    public static bool IsAnswer(string line)
        => string.Equals(line?.Trim().TrimEnd('\r'), Protocol + " OK", StringComparison.Ordinal);

    public static string Answer() => Protocol + " OK";

    /// <summary>
    /// A wake is a request, so a stranger firing datagrams must not be one.
    /// This is the membership test against the host's trusted names.
    /// </summary>
    public static bool IsTrusted(string name, IEnumerable<string> trusted)
        => !string.IsNullOrWhiteSpace(name)
           && trusted != null
           && trusted.Any(t => string.Equals(t, name, StringComparison.Ordinal));

    /// <summary>
    /// What the tray shows while it waits for the tablet to open its panel.
    /// </summary>
    public static string OpenPanel(string? tabletName)
    {
        var name = string.IsNullOrWhiteSpace(tabletName) ? "the tablet" : tabletName.Trim();
        return "Open Simulation Panel on " + name + ".";
    }

    /// <summary>
    /// The status line for a wake: nothing once answered or while the answer
    /// may still come; the open-panel prompt after that.
    /// </summary>
    public static string? Status(bool answered, DateTime startedUtc, DateTime nowUtc, string? tabletName)
    {
        if (answered) return null;
        if (nowUtc - startedUtc < AnswerFor) return null;
        return OpenPanel(tabletName);
    }

    /// <summary>How long the host keeps listening for the answer.</summary>
    public static readonly TimeSpan AnswerFor = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Send one beat at a tablet's last known address and report whether it is
    /// listening. The wait of up to <see cref="AnswerFor"/> runs on the thread
    /// pool, and the answer is reported there; the caller marshals it back.
    /// </summary>
    public static void Send(string? address, string computerName, int streamPort, Action<bool> answered)
    {
        if (answered == null) return;
        if (string.IsNullOrWhiteSpace(address) || !IPAddress.TryParse(address.Trim(), out var ip))
        {
            answered(false);
            return;
        }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                using var udp = new UdpClient();
                var bytes = Encoding.ASCII.GetBytes(Message(computerName, streamPort));
                udp.Send(bytes, bytes.Length, new IPEndPoint(ip, Port));
                udp.Client.ReceiveTimeout = (int)AnswerFor.TotalMilliseconds;
                var from = new IPEndPoint(IPAddress.Any, 0);
                var reply = Encoding.ASCII.GetString(udp.Receive(ref from));
                answered(IsAnswer(reply));
            }
            catch
            {
                // ICMP unreachable on Windows surfaces here. No answer is the
                // answer: the datagram went nowhere.
                answered(false);
            }
        });
    }

    public readonly record struct Request(string Name, int Port);
}
