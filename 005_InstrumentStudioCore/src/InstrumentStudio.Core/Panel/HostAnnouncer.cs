using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// Tells the network that this computer serves panels: every two seconds a datagram
/// <c>VELTEVIK-HOST/1 name=&lt;name&gt; port=&lt;stream port&gt;</c> on UDP 9742, sent to the
/// target's address when one is known, else broadcast. Failures are only logged.
/// </summary>
public sealed class HostAnnouncer : IDisposable
{
    public const string Protocol = "VELTEVIK-HOST/1";
    public const int Port = 9742;
    public const int IntervalMs = 2_000;

    private readonly Func<string?> _target;
    private readonly Action<string> _log;
    private readonly byte[] _message;
    private readonly Timer _timer;
    private readonly UdpClient _udp;
    private string? _lastError;

    public HostAnnouncer(string name, int streamPort, Func<string?> target, Action<string> log)
    {
        _target = target;
        _log = log;
        _message = Encoding.ASCII.GetBytes(Message(name, streamPort));
        _udp = new UdpClient { EnableBroadcast = true };
        _timer = new Timer(_ => Beat(), null, 0, IntervalMs);
    }

    public static string Message(string name, int streamPort)
        => Protocol + " name=" + HostBeacon.Sanitize(name) + " port=" + streamPort;

    private void Beat()
    {
        try
        {
            var target = _target();
            var to = !string.IsNullOrWhiteSpace(target) && IPAddress.TryParse(target, out var address)
                ? address
                : IPAddress.Broadcast;
            _udp.Send(_message, _message.Length, new IPEndPoint(to, Port));
            _lastError = null;
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            if (ex.Message != _lastError) _log("host announce failed: " + ex.Message);
            _lastError = ex.Message;
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _udp.Dispose();
    }
}
