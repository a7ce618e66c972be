using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace InstrumentStudio.Core;

/// <summary>
/// One X-Plane computer heard announcing itself, with what it was called and which Studio build it runs.
/// </summary>
public sealed record DiscoveredSimulator(string Name, string Address, int Port, string Version, DateTimeOffset LastSeenUtc)
{
    /// <summary>What the field takes when this one is picked: "host:port" off the default, otherwise just the host.</summary>
    public string Value => Port == 4730 ? Address : $"{Address}:{Port}";

    /// <summary>What it puts in the list: the name X-Plane gave the computer, with its address, so two of the same name are told apart.</summary>
    public string Label => $"{Name}  ({Value})";
}

/// <summary>
/// Listens for the plugin's announcement (<i>SISXPL 1 &lt;port&gt; &lt;version&gt; &lt;name&gt;</i> on UDP 4732), so
/// Studio and Panel can offer "the X-Plane computer in your cockpit" by name instead of asking for an address.
///
/// <para>
/// The plugin says the same thing to every computer on the network, so this finds nothing when the
/// network does not pass broadcasts: a company VLAN, a guest Wi-Fi, or a switch that holds them back. Typing
/// the address still works then, which is why the field is still there next to the list. Also why the words
/// here are <i>computers</i> and <i>address</i>, never <i>simulator</i>, <i>server</i> or <i>loopback</i>.
/// </para>
///
/// <para>
/// Bound to port 4732 with a half-second receive timeout, so after <see cref="Dispose"/> the thread notices
/// the stop request and ends by itself; Dispose does not wait for it.
/// </para>
/// </summary>
public sealed class SimulatorDiscovery : IDisposable
{
    public const int BeaconPort = 4732;
    /// <summary>How long a computer stays in the list after its last announcement.</summary>
    public static readonly TimeSpan Expiry = TimeSpan.FromSeconds(10);

    private readonly int _port;
    private readonly ConcurrentDictionary<string, DiscoveredSimulator> _seen = new(StringComparer.OrdinalIgnoreCase);
    private UdpClient? _udp;
    private Thread? _thread;
    private volatile bool _stop;

    /// <summary>Why the list will stay empty, most of the time (the port is taken); null otherwise.</summary>
    public string? Error { get; private set; }

    public SimulatorDiscovery(int port = BeaconPort) => _port = port;

    /// <summary>Reads one announcement, or null for anything that is not one (the bundle shares the port number).</summary>
    public static DiscoveredSimulator? Parse(string text, string fromAddress, DateTimeOffset now)
    {
        var parts = (text ?? "").Trim().Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 4 || parts[0] != "SISXPL" || parts[1] != "1" || !int.TryParse(parts[2], out var port)
            || port is <= 0 or >= 65536)
        {
            return null;
        }
        return new DiscoveredSimulator(parts.Length >= 5 && parts[4].Trim().Length > 0 ? parts[4].Trim() : fromAddress,
            fromAddress, port, parts[3], now);
    }

    /// <summary>Remembers one announcement as heard just now (what the receive thread calls; also how the tests feed it).</summary>
    public void Heard(string text, string fromAddress, DateTimeOffset? now = null)
    {
        if (Parse(text, fromAddress, now ?? DateTimeOffset.UtcNow) is { } found)
        {
            _seen[found.Value] = found;
        }
    }

    /// <summary>The computers heard recently, by name; older ones are forgotten as they are asked about.</summary>
    public IReadOnlyList<DiscoveredSimulator> Found(DateTimeOffset? now = null)
    {
        var clock = now ?? DateTimeOffset.UtcNow;
        foreach (var e in _seen)
        {
            if (clock - e.Value.LastSeenUtc > Expiry)
            {
                _seen.TryRemove(e.Key, out _);
            }
        }
        return _seen.Values.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public void Start()
    {
        if (_thread is not null)
        {
            return;
        }
        try
        {
            var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, _port));
            udp.Client.ReceiveTimeout = 500;
            _udp = udp;
        }
        catch (Exception ex)
        {
            Error = $"Cannot listen for X-Plane computers on UDP port {_port}: {ex.Message}";
            return;
        }
        _thread = new Thread(Loop) { IsBackground = true, Name = "veltevik-discovery" };
        _thread.Start();
    }

    private void Loop()
    {
        while (!_stop)
        {
            var udp = _udp;
            if (udp is null)
            {
                break;
            }
            try
            {
                IPEndPoint? from = null;
                var data = udp.Receive(ref from);
                if (from is not null)
                {
                    Heard(Encoding.UTF8.GetString(data), from.Address.MapToIPv4().ToString());
                }
            }
            catch (SocketException)
            {
                // the receive timed out (the thread re-checks for Dispose) or the network paused; keep listening
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }

    public void Dispose()
    {
        _stop = true;
        try { _udp?.Dispose(); } catch { }
        _udp = null;
    }
}
