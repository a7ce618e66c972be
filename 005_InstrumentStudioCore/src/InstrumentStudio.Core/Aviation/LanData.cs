using System.Linq;
using System.Threading.Tasks;
using InstrumentStudio.Core.Aviation;

namespace InstrumentStudio.Core.Aviation {

public sealed class LanDataDiscovery : System.IDisposable
{
    private readonly System.Collections.Generic.Dictionary<string, DiscoveredParent> _seen =
        new(System.StringComparer.OrdinalIgnoreCase);
    private System.Net.Sockets.UdpClient? _udp;
    private System.Threading.Thread? _thread;
    private volatile bool _stop;

    public string? Error { get; private set; }

    /// <summary>
    /// Records a computer announcing a shared subscription, keyed by its address and port.
    /// </summary>
    public void Heard(string text, string fromAddress, System.DateTimeOffset? now = null)
    {
        DiscoveredParent? found = LanDataBeacon.Parse(text, fromAddress, now ?? System.DateTimeOffset.UtcNow);
        if (found is null)
        {
            return;
        }

        lock (_seen)
        {
            _seen[found.Address + ":" + found.Port] = found;
        }
    }

    public System.Collections.Generic.IReadOnlyList<DiscoveredParent> Found(System.DateTimeOffset? now = null)
    {
        System.DateTimeOffset at = now ?? System.DateTimeOffset.UtcNow;
        lock (_seen)
        {
            foreach (System.Collections.Generic.KeyValuePair<string, DiscoveredParent> pair in _seen.ToList())
            {
                if (at - pair.Value.LastSeenUtc > LanDataBeacon.Expiry)
                {
                    _seen.Remove(pair.Key);
                }
            }

            return _seen.Values.OrderBy(d => d.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    public void Start()
    {
        if (_thread is not null)
        {
            return;
        }

        try
        {
            var udp = new System.Net.Sockets.UdpClient(System.Net.Sockets.AddressFamily.InterNetwork);
            udp.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, 49715));
            udp.Client.ReceiveTimeout = 500;
            _udp = udp;
        }
        catch (System.Exception ex)
        {
            Error = "Cannot listen for computers sharing a data subscription (UDP " + 49715 + "): " + ex.Message;
            return;
        }

        _thread = new System.Threading.Thread(Loop)
        {
            IsBackground = true,
            Name = "veltevik-data-share",
        };
        _thread.Start();
    }

    private void Loop()
    {
        while (!_stop && _udp is not null)
        {
            try
            {
                var remote = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                byte[] bytes = _udp.Receive(ref remote);
                Heard(System.Text.Encoding.UTF8.GetString(bytes), remote.Address.ToString());
            }
            catch (System.Net.Sockets.SocketException)
            {
                // Timeout or closed while shutting down; keep the loop alive.
            }
            catch
            {
                if (_stop)
                {
                    break;
                }
            }
        }
    }

    public void Dispose()
    {
        _stop = true;
        try
        {
            _udp?.Close();
        }
        catch
        {
        }

        try
        {
            _thread?.Join(1000);
        }
        catch
        {
        }
    }
}

/// <summary>
/// The TCP side of the computer that bought the subscription. One JSON object per line.
/// </summary>
public sealed class LanDataHost : System.IDisposable
{
    public const int MaxLine = 8192;

    private static readonly System.Text.Json.JsonSerializerOptions Wire = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private System.Net.Sockets.TcpListener? _listener;
    private System.Threading.CancellationTokenSource? _cts;

    public int Port { get; private set; }

    public string? Error { get; private set; }

    /// <summary>Answers a status ask. Null when this computer is not sharing.</summary>
    public System.Func<LanStatusResponse?>? Status { get; set; }

    /// <summary>Issues a grant for one machine id. Null until this computer has a subscription.</summary>
    public System.Func<string, string?, System.Threading.CancellationToken, Task<LanAttachResponse>>? OnAttach { get; set; }

    public void Start(System.Net.IPAddress? bind = null, int port = 0)
    {
        if (_listener is not null)
        {
            return;
        }

        var listener = new System.Net.Sockets.TcpListener(bind ?? System.Net.IPAddress.Any, port);
        try
        {
            listener.Start();
            _listener = listener;
            Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        }
        catch (System.Exception ex)
        {
            try { listener.Stop(); } catch { }
            Error = ex.Message;
            throw;
        }

        _cts = new System.Threading.CancellationTokenSource();
        _ = AcceptLoop(_cts.Token);
    }

    private async Task AcceptLoop(System.Threading.CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is not null)
        {
            System.Net.Sockets.TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(ct);
            }
            catch
            {
                break;
            }

            _ = Handle(client, ct);
        }
    }

    private async Task Handle(System.Net.Sockets.TcpClient client, System.Threading.CancellationToken ct)
    {
        using (client)
        {
            try
            {
                client.ReceiveTimeout = 8000;
                client.SendTimeout = 8000;
                using System.Net.Sockets.NetworkStream stream = client.GetStream();
                using var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8, false, 1024, leaveOpen: true);
                using var writer = new System.IO.StreamWriter(stream, new System.Text.UTF8Encoding(false), 1024, leaveOpen: true)
                {
                    AutoFlush = true,
                };

                string? line = await ReadBoundedLineAsync(reader, ct);
                if (string.IsNullOrWhiteSpace(line) || line.Length > MaxLine)
                {
                    return;
                }

                using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(line);
                string? op = doc.RootElement.TryGetProperty("op", out var o) ? o.GetString() : null;

                if (op == "status")
                {
                    LanStatusResponse response = Status?.Invoke() ?? new LanStatusResponse
                    {
                        Active = false,
                        Message = "This computer is not using a data subscription.",
                    };
                    await writer.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(response, Wire));
                }
                else if (op == "attach")
                {
                    string machine = doc.RootElement.TryGetProperty("machine", out var mEl) ? mEl.GetString() ?? "" : "";
                    string? label = doc.RootElement.TryGetProperty("label", out var lEl) ? lEl.GetString() : null;
                    LanAttachResponse response;
                    try
                    {
                        response = OnAttach is null
                            ? new LanAttachResponse { Ok = false, Message = "This computer is not sharing a data subscription." }
                            : await OnAttach(machine, label, ct);
                    }
                    catch (System.Exception ex)
                    {
                        response = new LanAttachResponse { Ok = false, Message = ex.Message };
                    }

                    await writer.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(response, Wire));
                }
            }
            catch
            {
            }
        }
    }

    private static async Task<string?> ReadBoundedLineAsync(System.IO.StreamReader reader, System.Threading.CancellationToken ct)
    {
        var sb = new System.Text.StringBuilder();
        var one = new char[1];
        while (sb.Length <= MaxLine)
        {
            int n = await reader.ReadAsync(new System.Memory<char>(one), ct);
            if (n == 0)
            {
                return sb.Length == 0 ? null : sb.ToString();
            }

            if (one[0] == '\n')
            {
                return sb.ToString().TrimEnd('\r');
            }

            sb.Append(one[0]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Answers "are you still there, and what products do you share?" -- built from whatever
    /// this computer currently holds. A missing subscription reads as "not sharing".
    /// </summary>
    public static LanStatusResponse StatusFor(string? root)
    {
        ParentSeat.Saved? held = ParentSeat.Load(root);
        return held is null
            ? new LanStatusResponse { Active = false, Message = "This computer is not using a data subscription." }
            : new LanStatusResponse
            {
                Active = true,
                Email = held.Email,
                Label = string.IsNullOrWhiteSpace(held.Label) ? System.Environment.MachineName : held.Label,
                Products = ProductSeats.Load(root).Select(k => k.ToString()).ToArray(),
            };
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null;
    }
}

/// <summary>
/// The computer that needs the data. Finds an active subscription on the network, asks it for a
/// grant, and reports whether the one already in use is still allowed.
/// </summary>
public static class LanDataClient
{
    private static readonly System.Text.Json.JsonSerializerOptions Wire = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Asks one address whether it is currently sharing. Null when it does not answer.</summary>
    public static async Task<LanStatusResponse?> TryStatusAsync(string parentAddress, System.Threading.CancellationToken ct = default)
    {
        if (!LanDataBeacon.TryParseAddress(parentAddress, out string host, out int port))
        {
            return null;
        }

        try
        {
            return await Exchange<LanStatusResponse>(host, port, new { op = "status" }, ct);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Asks the computer at (host, port) to issue a grant. Unless a machine id is supplied,
    /// this computer's own id is read here.
    /// </summary>
    public static async Task<ChildSeat.Saved> AttachAsync(string host, int port, string? root = null, string? machine = null, System.Threading.CancellationToken ct = default)
    {
        machine ??= InstrumentStudio.Core.Sealing.MachineId.Current();
        LanAttachResponse response = await Exchange<LanAttachResponse>(host, port, new
        {
            op = "attach",
            machine,
            label = System.Environment.MachineName,
        }, ct) ?? throw new System.InvalidOperationException("The other computer did not answer.");

        return ChildSeat.SaveGrant(response, host + ":" + port, root);
    }

    private static async Task<T?> Exchange<T>(string host, int port, object request, System.Threading.CancellationToken ct)
    {
        using var client = new System.Net.Sockets.TcpClient();
        await client.ConnectAsync(host, port, ct);
        client.ReceiveTimeout = 15000;
        client.SendTimeout = 15000;
        using System.Net.Sockets.NetworkStream stream = client.GetStream();
        using var writer = new System.IO.StreamWriter(stream, new System.Text.UTF8Encoding(false), 1024, leaveOpen: true)
        {
            AutoFlush = true,
        };
        using var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8, false, 1024, leaveOpen: true);

        await writer.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(request, Wire));
        string? line = await reader.ReadLineAsync(ct);
        return string.IsNullOrWhiteSpace(line) ? default : System.Text.Json.JsonSerializer.Deserialize<T>(line, Wire);
    }
}

/// <summary>
/// Holds this computer's half of a shared subscription for as long as Studio is running:
/// listens while it is a held seat here, and polls while it is a guest elsewhere.
/// </summary>
public static class LanDataService
{
    private static readonly object Gate = new();
    private static LanDataHost? _host;
    private static System.Threading.CancellationTokenSource? _beaconCts;
    private static System.Threading.Timer? _poll;

    /// <summary>Called once at startup. Opens the listener only if a subscription is actually held.</summary>
    public static void Start()
    {
        Refresh(listen: true);
    }

    /// <summary>
    /// Brings the host and the poll in line with what is actually held. Called after anything
    /// that issues or removes a subscription, so the change is picked up without anyone
    /// restarting Studio.
    /// </summary>
    public static void Refresh(bool listen = true)
    {
        lock (Gate)
        {
            if (listen && ParentSeat.Load() is not null)
            {
                EnsureHost();
            }
            else
            {
                StopHost();
            }

            if (ChildSeat.IsLive())
            {
                EnsurePoll();
            }
            else
            {
                _poll?.Dispose();
                _poll = null;
            }
        }
    }

    private static void EnsureHost()
    {
        if (_host is not null)
        {
            return;
        }

        var host = new LanDataHost
        {
            Status = () => LanDataHost.StatusFor(null),
            OnAttach = IssueAsync,
        };

        // Try the known port first so a computer that found us before finds us again. If it is
        // taken by something else, try the next few.
        for (int port = 49716; port < 49716 + 6; port++)
        {
            try
            {
                host.Start(System.Net.IPAddress.Any, port);
                break;
            }
            catch
            {
            }
        }

        if (host.Port == 0)
        {
            try { host.Dispose(); } catch { }
            return; // no free port; this computer just cannot share right now
        }

        _host = host;
        _beaconCts = new System.Threading.CancellationTokenSource();
        _ = BeaconLoop(host.Port, _beaconCts.Token);
    }

    /// <summary>
    /// Issues a grant to the machine that asked for one. A refusal surfaces as an exception,
    /// which the host turns into an ok=false reply with the reason.
    /// </summary>
    private static async Task<LanAttachResponse> IssueAsync(string? machine, string? label, System.Threading.CancellationToken ct)
    {
        System.Text.Json.JsonElement grant = await ParentSeat.IssueChildAsync(machine, label, null, null, null, ct);

        static string Str(System.Text.Json.JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";

        return new LanAttachResponse
        {
            Ok = true,
            Email = Str(grant, "account"),
            Receipt = Str(grant, "receipt"),
            SeatId = Str(grant, "seatId"),
            ParentSeatId = Str(grant, "parentSeatId"),
            Expires = Str(grant, "expires"),
            Label = System.Environment.MachineName,
            Products = ProductSeats.Load().Select(k => k.ToString()).ToArray(),
        };
    }

    private static async Task BeaconLoop(int tcpPort, System.Threading.CancellationToken ct)
    {
        using var udp = new System.Net.Sockets.UdpClient { EnableBroadcast = true };
        byte[] data = System.Text.Encoding.UTF8.GetBytes(LanDataBeacon.Text(tcpPort, System.Environment.MachineName));
        var to = new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, 49715);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await udp.SendAsync(data, to, ct);
            }
            catch
            {
            }

            try
            {
                await Task.Delay(2000, ct);
            }
            catch
            {
                return;
            }
        }
    }

    private static void StopHost()
    {
        try { _beaconCts?.Cancel(); } catch { }
        _beaconCts = null;
        try { _host?.Dispose(); } catch { }
        _host = null;
    }

    private static void EnsurePoll()
    {
        if (_poll is not null)
        {
            return;
        }

        _poll = new System.Threading.Timer(async _ =>
        {
            try
            {
                await PollOnceAsync();
            }
            catch
            {
            }
        }, null, System.TimeSpan.FromSeconds(20), System.TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// One pass of the check: is the other computer still sharing, and if it says it has
    /// stopped, say so so the next synchronization and the next verification pick that up.
    /// Returns a line for the person instead of raising, because a missing network is a normal
    /// condition here and not an error.
    /// </summary>
    public static async Task<string> PollOnceAsync(string? root = null, System.Net.Http.HttpMessageHandler? handler = null, System.Threading.CancellationToken ct = default)
    {
        ChildSeat.Saved? held = ChildSeat.Load(root);
        if (held is null)
        {
            return ChildSeat.FreedNote(root) ?? "This computer is not using another computer's subscription.";
        }

        LanStatusResponse? status = await LanDataClient.TryStatusAsync(held.ParentAddress, ct);
        if (status is not null)
        {
            if (!status.Active)
            {
                ChildSeat.MarkParentFreed(root);
                return status.Message ?? "The other computer unsubscribed its data subscription. This computer stopped using that data.";
            }

            ChildSeat.ApplyProducts(status.Products, root);
            return "The other computer is still sharing its data subscription.";
        }

        // The computer that shared it may have been switched off while the store still knows
        // the grant. Only a store that positively says it is no longer allowed wins -- silence
        // there is never a reason to stop using something that was working.
        ChildSeat.StoreStatus store = await ChildSeat.QueryStoreAsync(root, handler, ct);
        if (string.Equals(store.Reason, "parent_freed", System.StringComparison.OrdinalIgnoreCase))
        {
            ChildSeat.MarkParentFreed(root);
            return store.Message ?? "The other computer unsubscribed its data subscription. This computer stopped using that data.";
        }

        if (store.Active == true)
        {
            return "The subscription is still active. The other computer was not found on the network just now; downloaded data keeps working.";
        }

        return "Can't reach the other computer or the store right now. Downloaded data keeps working until the subscription is freed.";
    }
}
}

namespace InstrumentStudio.Core.Aviation {

/// <summary>
/// Explains, before Studio opens the local listener, that Windows may ask
/// permission for it to talk on the person's network, and which network to
/// choose in that prompt (Private, not Public).
/// </summary>
public static class LanFirewallNotice
{
    // Written where Studio already keeps its per-user settings. Once this exists the
    // person has seen the explanation and is not shown it again.
    public static string? FileOverride { get; set; }

    public static string FilePath =>
        FileOverride ?? System.IO.Path.Combine(VeltevikSettings.Directory, "lan-firewall-explained");

    /// <summary>On Windows only, and only until the person has been through it once.</summary>
    public static bool NeedsPrompt(bool? windows = null)
    {
        bool onWindows = windows ?? System.OperatingSystem.IsWindows();
        return onWindows && !AlreadyExplained();
    }

    public static bool AlreadyExplained()
    {
        try
        {
            return System.IO.File.Exists(FilePath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the durable "I've seen this" record so it is never shown twice.
    /// Best effort: a read-only profile must not turn into a failure.
    /// </summary>
    public static void RememberContinued()
    {
        try
        {
            string? dir = System.IO.Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            System.IO.File.WriteAllText(FilePath, "continued\n");
        }
        catch
        {
        }
    }

    public const string Title = "Windows may ask to allow Studio on the network";

    public const string ContinueText = "Continue";

    public const string CancelText = "Cancel";

    /// <summary>
    /// The words shown before the one Windows asks.
    /// </summary>
    public const string Body =
        "Studio is about to listen on your network so this computer can share " +
        "aviation data with your other cockpit computers, or find a computer that is already sharing it." +
        "\n\n" +
        "Windows may ask to allow Simulation Instruments Studio through Windows Firewall." +
        "\n\n" +
        "Check Private networks (home or work) and choose Allow access. " +
        "Leave Public unchecked unless you understand the risk of allowing this on a cafe, airport, or other public network.";
}

/// <summary>
/// How a navigation-data request path is read. Split from the listener so it can be
/// tested without binding a port.
/// </summary>
public static class NavPackPaths
{
    /// <summary>A request for the current cycle file itself.</summary>
    public static bool IsCurrent(string? request)
    {
        var rest = Rest(request);
        return rest is not null && !rest.Contains('/') &&
               (rest.Equals("current.json", System.StringComparison.OrdinalIgnoreCase) ||
                rest.Equals("current.lua", System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A probe for optional extension data the pack was not built with.</summary>
    public static bool IsOptionalProbe(string? request)
    {
        foreach (var name in InsideCycle(request))
        {
            var path = name.Replace('\\', '/');
            if (path.StartsWith("mora/", System.StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("search/", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Everything a request for a cycle file can be looking for, starting with exactly
    /// what was asked: the file itself, or the .json one that can substitute for a .lua
    /// request.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> InsideCycle(string? request)
    {
        var rest = Rest(request);
        if (rest is null)
        {
            yield break;
        }

        int slash = rest.IndexOf('/');
        if (slash <= 0 || slash >= rest.Length - 1)
        {
            yield break;
        }

        string inside = rest[(slash + 1)..];
        if (!Safe(inside))
        {
            yield break;
        }

        yield return inside;

        if (inside.EndsWith(".lua", System.StringComparison.OrdinalIgnoreCase))
        {
            yield return inside[..^4] + ".json";
        }
    }

    /// <summary>
    /// The keys a stored file can go in: the request itself, its .json spelling for a .lua
    /// request, and the paths inside the cycle.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> PackKeys(string? request)
    {
        string name = Norm(request);
        if (name.Length == 0)
        {
            yield break;
        }

        yield return name;

        if (name.EndsWith(".lua", System.StringComparison.OrdinalIgnoreCase))
        {
            yield return name[..^4] + ".json";
        }

        foreach (string alternate in InsideCycle(name))
        {
            yield return alternate;
        }
    }

    private static string? Rest(string? request)
    {
        string name = Norm(request);
        const string prefix = "navdata/";
        return name.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)
            ? name[prefix.Length..]
            : null;
    }

    private static string Norm(string? request)
    {
        return (request ?? "").TrimStart('/', '\\').Replace('\\', '/');
    }

    private static bool Safe(string rel)
    {
        foreach (var part in rel.Split('/'))
        {
            if (part.Length == 0 || part == "." || part == "..")
            {
                return false;
            }
        }

        return true;
    }
}
}
