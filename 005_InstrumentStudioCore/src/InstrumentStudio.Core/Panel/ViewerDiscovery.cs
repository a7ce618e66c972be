using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace InstrumentStudio.Core.Panel;

/// <summary>Finds viewers on the local network: asks on the viewer port (<see cref="ViewerBeacon.Query"/>)
/// and keeps the sightings that answer in <see cref="ViewerBeacon"/> form.</summary>
public sealed class ViewerDiscovery : IDisposable
{
    private static readonly TimeSpan GoneAfter = TimeSpan.FromSeconds(15);
    private readonly int _port;
    private readonly object _gate = new();
    private readonly Dictionary<string, (ViewerSight Sight, DateTime Seen)> _seen = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ViewerSight> _known = new(StringComparer.Ordinal);
    private UdpClient? _udp;
    private CancellationTokenSource? _stop;
    private Task? _loop;

    public event Action<ViewerSight>? OnViewer;
    public event Action<ViewerSight>? OnGone;

    public ViewerDiscovery(int port) => _port = port;

    /// <summary>The viewers heard from lately.</summary>
    public IReadOnlyList<ViewerSight> Sightings { get { lock (_gate) return _seen.Values.Select(v => v.Sight).ToList(); } }

    public IReadOnlyList<ViewerSight> Snapshot() => Sightings;

    /// <summary>Every viewer heard from since this finder started, gone or not.</summary>
    public IReadOnlyList<ViewerSight> KnownViewers() { lock (_gate) return _known.Values.ToList(); }

    /// <summary>The address without port, brackets or IPv4-mapped prefix; empty when there is none.</summary>
    public static string Canonical(string? address)
    {
        var text = (address ?? "").Trim();
        if (IPEndPoint.TryParse(text, out var ep)) text = ep.Address.ToString();
        if (IPAddress.TryParse(text.Trim('[', ']'), out var ip))
            return (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
        return text;
    }

    /// <summary>The add-on version a viewer names after its screen name ("Name vX.Y"); null when it names none.</summary>
    public static string? AddonVersionOf(string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var mark = name.LastIndexOf(" v", StringComparison.OrdinalIgnoreCase);
        if (mark < 0) return null;
        var version = name[(mark + 2)..];
        return version.Length > 0 && char.IsDigit(version[0]) ? version : null;
    }

    public void Start()
    {
        if (_udp != null) return;
        _udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        _udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        _stop = new CancellationTokenSource();
        _loop = Task.Run(() => Listen(_udp, _stop.Token));
    }

    /// <summary>Ask on the broadcast address of every network interface that is up.</summary>
    public void QueryInterfaces()
    {
        Query(IPAddress.Broadcast.ToString(), _port);
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            foreach (var u in nic.GetIPProperties().UnicastAddresses)
            {
                if (u.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(u.Address)) continue;
                var ip = u.Address.GetAddressBytes();
                var mask = u.IPv4Mask.GetAddressBytes();
                for (var i = 0; i < 4; i++) ip[i] = (byte)(ip[i] | ~mask[i]);
                Query(new IPAddress(ip).ToString(), _port);
            }
        }
    }

    /// <summary>Ask one address directly (where broadcast is blocked).</summary>
    public void Query(string address, int port)
    {
        Start();
        var bytes = Encoding.UTF8.GetBytes(ViewerBeacon.Query);
        _udp!.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Parse(Canonical(address)), port));
    }

    private async Task Listen(UdpClient udp, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult got;
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
            wait.CancelAfter(GoneAfter);
            try { got = await udp.ReceiveAsync(wait.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { ExpireOld(); continue; }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch { break; }
            ExpireOld();
            if (!ViewerBeacon.TryParse(Encoding.UTF8.GetString(got.Buffer), out var sight)) continue;
            sight.Address = Canonical(got.RemoteEndPoint.Address.ToString());
            var key = sight.Id.Length > 0 ? sight.Id : sight.Address;
            bool fresh;
            lock (_gate)
            {
                fresh = !_seen.ContainsKey(key);
                _seen[key] = (sight, DateTime.UtcNow);
                _known[key] = sight;
            }
            if (fresh) OnViewer?.Invoke(sight);
        }
    }

    private void ExpireOld()
    {
        List<ViewerSight> gone;
        lock (_gate)
        {
            var old = _seen.Where(kv => DateTime.UtcNow - kv.Value.Seen > GoneAfter).ToList();
            foreach (var kv in old) _seen.Remove(kv.Key);
            gone = old.Select(kv => kv.Value.Sight).ToList();
        }
        foreach (var s in gone) OnGone?.Invoke(s);
    }

    public async Task StopAsync()
    {
        _stop?.Cancel();
        _udp?.Dispose();
        if (_loop != null) { try { await _loop; } catch { } }
        _udp = null; _loop = null;
    }

    public void Dispose()
    {
        _stop?.Cancel();
        _udp?.Dispose();
        _udp = null;
    }
}
