/*
 * Runs a small line-based TCP server through which a tablet pushes flight plan files to this PC
 * and fetches the current route. It also runs a UDP loop that advertises that server and answers
 * discovery queries. Start launches TcpLoop and UdpLoop on the thread pool with one shared
 * cancellation token, and Stop cancels that token and waits briefly. TcpLoop hands each connection
 * to HandleAsync, which reads the framed headers through ConnReader, then either passes pushed
 * bytes to the injected Store delegate or serves the route last given to SetRoute. _gate guards
 * the route, its sequence number and the status text, which connection tasks and the host use from
 * different threads.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace InstrumentStudio.Core.FlightPlans;

// "Flight Plan Bridge": "FPB/1" over TCP 4731 plus a 2 s UDP beacon on 4732.
//   iPad→studio: FPL <len> <name>\n<payload> / TXT <len> <name>\n<payload> → the store's reply ("OK ..." / "ERR ...").
//   studio→iPad: GET <seq> → "OK none <seq>" / "OK off" / "ROUTE <seq> <len> <file>\n<route bytes>".
// The studio must never die of this, so failures are only logged and answered with a single line.
public sealed class FlightPlanBridge : IDisposable
{
    /// <summary>
    /// TcpPort carries pushes and GETs; BeaconPort is both where beacons are sent and where
    /// discovery queries are received.
    /// </summary>
    public const int TcpPort = 4731, BeaconPort = 4732;
    public const string Magic = "FPB/1";
    /// <summary>
    /// Each beacon goes to this multicast group as well as to the subnet broadcast; the UDP loop
    /// sets a multicast TTL of 1 so the packets stay on the local segment.
    /// </summary>
    public static readonly IPAddress BeaconGroup = IPAddress.Parse("239.255.47.32");

    /// <summary>
    /// MaxBytes caps a pushed body (1,048,576 bytes). TimeoutMs bounds a whole connection and the
    /// client call, and is also the wait between TCP bind attempts. MaxLine caps a header line in
    /// bytes, newline included. BeaconMs is the beacon period.
    /// </summary>
    public const int MaxBytes = 1024 * 1024, TimeoutMs = 10_000, MaxLine = 1100, RetrySeconds = 10, BeaconMs = 2_000;

    // How many refused pushes are kept in the refused folder.
    public const int RefusedKeep = 10;

    /// <summary>
    /// SetRoute never lets this decrease, so a GET carrying the last seq the device saw can tell
    /// whether a newer route exists.
    /// </summary>
    private long _seq;                    // monotonic; the clock may go backwards
    private byte[] _routeXml;
    /// <summary>
    /// Guards _seq, _routeXml, _routeName and _status; HandleGet copies all three route fields
    /// under one lock, so a new seq is never paired with an old route.
    /// </summary>
    private readonly object _gate = new();
    private string _routeName = "", _status = "Flight Plan Bridge is off.";
    /// <summary>
    /// Running reports whether this is non-null, and Start does nothing while it is set; Stop
    /// clears it before cancelling.
    /// </summary>
    private CancellationTokenSource _cts;
    private Task _tcpTask, _udpTask;
    /// <summary>
    /// Written by TcpLoop and read by UdpLoop on another thread; beacons and query replies are sent
    /// only while it is true, so no reply advertises a port that is not listening.
    /// </summary>
    private volatile bool _tcpBound;

    public event Action<string> Logged;
    public long Seq { get { lock (_gate) return _seq; } }
    public string Status { get { lock (_gate) return _status; } }
    public bool Running => _cts != null;

    public const string EnabledKey = "flightPlanBridge", LoadIntoSimKey = "flightPlanBridgeLoadIntoSim";
    public const bool EnabledDefault = false, LoadIntoSimDefault = true;

    /// <summary>
    /// Called with the decoded name and body of each FPL push on a per-connection task, so two
    /// connections may call it at once. Its string is sent back as the reply line. If it throws,
    /// the reply is "ERR " plus the exception message.
    /// </summary>
    public Func<string, byte[], string> Store { get; set; } = (_, _) => "ERR not ready";

    // Injected so a GET can be answered with "OK off" while routes are disabled.
    public Func<bool> RoutesEnabled { get; set; } = () => true;

    public FlightPlanBridge(long? startSeq = null)
    {
        // Without startSeq the counter begins at the current Unix time in seconds rather than at
        // zero.
        _seq = startSeq ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    // ----- Install on this PC: one netsh command line that removes earlier rules and adds two inbound rules,
    //       limited to the Private and Domain profiles. Fixed strings only, apart from the program path.
    public const string FirewallTcpRule = "Studio FlightPlanBridge TCP 4731";
    public const string FirewallUdpRule = "Studio FlightPlanBridge UDP 4732";

    /// <summary>
    /// Returns false only for EnabledKey, matching EnabledDefault, and true for any other key,
    /// matching LoadIntoSimDefault.
    /// </summary>
    public static bool DefaultFor(string key) => key != EnabledKey;

    // "on" → true, "off" → false (case-insensitive whole-word match); anything else gives the fallback.
    public static bool ParseOn(string value, bool fallback)
        => string.Equals(value, "on", StringComparison.OrdinalIgnoreCase) ? true
         : string.Equals(value, "off", StringComparison.OrdinalIgnoreCase) ? false : fallback;

    /// <summary>
    /// Any stored value other than "on" or "off" gives the key's default; for example, "yes" under
    /// EnabledKey gives false.
    /// </summary>
    public static bool IsOn(string key) => ParseOn(VeltevikSettings.GetString(key), DefaultFor(key));

    public static string FirewallCommand(string exe)
    {
        // Quotes are removed so the path cannot close the quoted program= value early; a null exe
        // is written as an empty quoted path.
        exe = exe?.Replace("\"", "");
        // Commands are joined with '&', so each runs whether or not the previous one failed. The
        // delete commands have their output silenced. Deleting before adding means that running
        // the line again does not leave duplicate rules of the same name.
        return
        "netsh advfirewall firewall delete rule name=\"VELTEVIK Studio FlightPlanBridge TCP 4731\" >nul 2>&1 & " +
        "netsh advfirewall firewall delete rule name=\"VELTEVIK Studio FlightPlanBridge UDP 4732\" >nul 2>&1 & " +
        "netsh advfirewall firewall delete rule name=\"" + FirewallTcpRule + "\" >nul 2>&1 & " +
        "netsh advfirewall firewall delete rule name=\"" + FirewallUdpRule + "\" >nul 2>&1 & " +
        "netsh advfirewall firewall add rule name=\"" + FirewallTcpRule + "\" dir=in action=allow program=\"" + exe + "\" protocol=TCP localport=" + TcpPort + " profile=private,domain & " +
        "netsh advfirewall firewall add rule name=\"" + FirewallUdpRule + "\" dir=in action=allow program=\"" + exe + "\" protocol=UDP localport=" + BeaconPort + " profile=private,domain";
    }

    /// <summary>
    /// Stores "on" or "off" and returns whatever VeltevikSettings.SetString returns.
    /// </summary>
    public static bool SetOn(string key, bool on) => VeltevikSettings.SetString(key, on ? "on" : "off");

    public void Start()
    {
        // A second Start while running is ignored, so two listeners never compete for the same
        // ports.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetStatus($"Starting on TCP {TcpPort}…");
        _tcpTask = Task.Run(() => TcpLoop(ct));
        _udpTask = Task.Run(() => UdpLoop(ct));
    }

    public void Stop()
    {
        // The field is cleared before Cancel, so Running turns false at once and a later Start
        // creates fresh loops.
        var cts = _cts;
        if (cts == null) return;
        _cts = null;
        cts.Cancel();
        // Waits at most 3 s for both loops; on timeout WaitAll just returns false, and the catch
        // covers a loop that ended with an error.
        try { Task.WaitAll([.. new[] { _tcpTask, _udpTask }.Where(t => t != null)], 3000); }
        catch (AggregateException) { }
        cts.Dispose();
        SetStatus("Flight Plan Bridge is off.");
    }

    public void Dispose() => Stop();

    private void SetStatus(string s) { lock (_gate) _status = s; }
    /// <summary>
    /// Handlers run on the calling thread, which is often a thread-pool thread of a loop or a
    /// connection.
    /// </summary>
    private void Log(string s) => Logged?.Invoke(s);

    // The route served to GET; the seq only moves forward.
    public void SetRoute(string name, byte[] xml) { lock (_gate) { _seq = Math.Max(_seq + 1, DateTimeOffset.UtcNow.ToUnixTimeSeconds()); _routeXml = xml; _routeName = name; } }

    // ----- TCP -----

    private async Task TcpLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpListener listener = null;
            // ExclusiveAddressUse stops another process from sharing the port, so a clash surfaces
            // here as AddressAlreadyInUse.
            try { listener = new TcpListener(IPAddress.Any, TcpPort) { ExclusiveAddressUse = true }; listener.Start(); }
            catch (SocketException ex)
            {
                listener = null; _tcpBound = false;
                SetStatus(ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                    ? $"TCP {TcpPort} is in use (X-Plane's Flight Plan Bridge may be running). Trying again every {RetrySeconds} s."
                    : $"Cannot listen on TCP {TcpPort}: {ex.Message}. Trying again every {RetrySeconds} s.");
                // Waits TimeoutMs before retrying the bind; cancellation during the wait ends the
                // loop.
                try { await Task.Delay(TimeoutMs, ct); } catch (OperationCanceledException) { break; }
                continue;
            }
            _tcpBound = true;
            SetStatus($"Listening on {LocalIp() ?? "this computer"}:{TcpPort}");
            Log($"listening on TCP {TcpPort}");
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Each client goes to its own unawaited task and the loop returns straight to
                    // accepting, so one slow sender does not hold up others.
                    var client = await listener.AcceptTcpClientAsync(ct);
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        {
                            var from = client.Client.RemoteEndPoint?.ToString() ?? "?";
                            // I/O, socket and disposal errors are logged per connection, so one
                            // broken connection never reaches the accept loop.
                            try { await HandleAsync(client.GetStream(), from, ct); }
                            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
                            { Log($"connection from {from} failed: {ex.Message}"); }
                        }
                    });
                }
            }
            catch (OperationCanceledException) { }
            catch (SocketException ex) { Log("listener stopped: " + ex.Message); }
            finally { listener.Stop(); _tcpBound = false; listener = null; }
        }
    }

    /// <summary>
    /// Thrown by ConnReader.LineAsync for an oversized header line; HandleAsync answers it with a
    /// single error line.
    /// </summary>
    private sealed class LineTooLongException : Exception;

    // Server side of a connection: header lines are capped at MaxLine, the body is exactly <len> bytes.
    public async Task HandleAsync(Stream s, string from, CancellationToken outer = default)
    {
        // The linked source adds a TimeoutMs limit on the whole exchange on top of the server
        // token; the last catch tells the two apart.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        cts.CancelAfter(TimeoutMs);
        var ct = cts.Token;
        // One reader serves both the header lines and the body, because body bytes may already sit
        // in its buffer after the header read.
        var reader = new ConnReader(s);
        try
        {
            var magic = await reader.LineAsync(ct);
            // A wrong first line is echoed back cut to 40 characters, with "..." appended when it
            // was longer.
            if (magic != Magic) { await Reject(s, from, $"ERR unknown protocol \"{Trunc(magic, 40)}{(magic.Length > 40 ? "..." : "")}\" (expected {Magic})", ct); return; }
            var header = await reader.LineAsync(ct);
            // GETs branch off before ParseHeader; a bare "GET" also goes to HandleGet, which
            // answers it as malformed.
            if (header.StartsWith("GET ", StringComparison.Ordinal) || header == "GET") { await HandleGet(s, header, from, ct); return; }
            var bad = ParseHeader(header, out var kind, out var len, out var name);
            if (bad != null) { await Reject(s, from, bad, ct); return; }
            // The body is read in full even for TXT, so the refusal is sent only after the sender
            // has finished writing.
            var data = await reader.ReadAsync(len, ct);
            if (kind == "TXT")
            {
                await Reject(s, from, "ERR a text route has no coordinates, so no .fpl can be written. In ForeFlight, share it from the map with Send To → Share FPL File", ct);
                return;
            }
            string reply;
            try { reply = Store(name, data); }
            catch (Exception ex) { reply = "ERR " + ex.Message; }
            // The Store reply is sent as a single line even if it contains line breaks, because
            // SendReply flattens them.
            await SendReply(s, reply, ct);
        }
        catch (EndOfStreamException) { Log("connection from " + from + " closed early"); await TrySend(s, from, "ERR connection closed early"); }
        catch (LineTooLongException) { await TrySend(s, from, "ERR header line too long"); }
        catch (OperationCanceledException) when (!outer.IsCancellationRequested) { await TrySend(s, from, "ERR timed out"); }
    }

    /// <summary>
    /// Returns null on success or the error reply to send. For example, "FPL 1234 A%20B.fpl" gives
    /// kind "FPL", len 1234 and name "A B.fpl".
    /// </summary>
    public static string ParseHeader(string line, out string kind, out int len, out string name)
    {
        kind = ""; len = 0; name = "";
        var sp1 = line.IndexOf(' ');
        var sp2 = sp1 < 0 ? -1 : line.IndexOf(' ', sp1 + 1);
        // The first space must be at index 3 and a second space must follow, so "FPLX 10 a" and
        // "FPL 10" are rejected; an empty name after the second space is allowed.
        if (sp1 != 3 || sp2 < 0 || (!line.StartsWith("FPL", StringComparison.Ordinal) && !line.StartsWith("TXT", StringComparison.Ordinal)))
            return "ERR bad header (expected \"FPL <bytes> <name>\" or \"TXT <bytes> <name>\")";
        kind = line[..3];
        var lengthText = line[(sp1 + 1)..sp2];
        // Only ASCII digits pass, so signs and spaces fail. A digit string too large for long
        // fails TryParse and is reported as a bad length, and zero is refused.
        if (lengthText.Length == 0 || !lengthText.All(char.IsAsciiDigit) || !long.TryParse(lengthText, out var n) || n <= 0)
            return "ERR bad length";
        if (n > MaxBytes) return $"ERR too large ({n} bytes; limit {MaxBytes})";
        // The cast cannot overflow, because n was just limited to MaxBytes.
        len = (int)n;
        name = PercentDecode(line[(sp2 + 1)..]);        // may contain spaces
        return null;
    }

    // "GET <seq>\n" → "ROUTE <seq> <len> <file>\n<xml>" or "OK none <seq>" or "OK off".
    // A GET never changes the route, so it is safe to repeat.
    private async Task HandleGet(Stream s, string line, string from, CancellationToken ct)
    {
        long since = 0;
        // The request must be "GET", a space and a seq; "GET" alone is 3 characters long and fails
        // here.
        if (line.Length < 5 || line[3] != ' ' || !TryParseSeq(line[4..], out since))
        { await SendReply(s, "ERR bad GET (expected \"GET <seq>\")", ct); return; }
        // Checked before the route is read, so while routes are disabled no route is sent even if
        // one is stored.
        if (!RoutesEnabled()) { await SendReply(s, "OK off", ct); return; }
        byte[] xml; long seq; string name;
        lock (_gate) { xml = _routeXml; seq = _seq; name = _routeName; }
        // For example, with seq 1700000005 stored, "GET 1700000005" gets "OK none 1700000005" and
        // "GET 1700000004" gets the route; before any route is set the reply is "OK none 0".
        if (xml == null || seq <= since) { await SendReply(s, $"OK none {(xml != null ? seq : 0)}", ct); return; }
        var et = PercentEncode(name);
        // The name is percent-encoded so spaces cannot split the space-separated header, and an
        // empty name becomes a fixed default file name. The length is the XML byte count, and the
        // raw bytes follow directly.
        var head = Encoding.UTF8.GetBytes($"ROUTE {seq} {xml.Length} {(et.Length > 0 ? et : "MSFS.fpl")}\n");
        await s.WriteAsync(head, ct);
        await s.WriteAsync(xml, ct);
        await s.FlushAsync(ct);
        Log($"sent route {seq} to the iPad at {from}");
    }

    private static bool TryParseSeq(string t, out long v)
    {
        v = 0;
        if (t.Length == 0) return false;
        // One leading sign character is allowed, but a negative result is rejected: "+5" gives 5,
        // "-5" fails, and a number that overflows long fails too.
        int start = t[0] is '+' or '-' ? 1 : 0;
        return start < t.Length && t[start..].All(char.IsAsciiDigit) && long.TryParse(t, out v) && v >= 0;
    }

    private async Task Reject(Stream s, string from, string reply, CancellationToken ct)
    { Log($"rejected a plan from {from}: {reply[4..]}"); await SendReply(s, reply, ct); }

    private async Task TrySend(Stream s, string from, string reply)
    {
        Log($"rejected a plan from {from}: {reply[4..]}");
        // Uses its own 1 s limit instead of the connection token, which may already be cancelled
        // when this runs after a timeout; any failure to send is swallowed.
        try { using var to = new CancellationTokenSource(1000); await SendReply(s, reply, to.Token); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or NotSupportedException)
        { }
    }

    private static async Task SendReply(Stream s, string reply, CancellationToken ct)
    {
        // Line breaks become spaces so the reply stays one line, the unit the client reads.
        var wire = reply.Replace('\n', ' ').Replace('\r', ' ');
        await s.WriteAsync(Encoding.UTF8.GetBytes(wire + "\n"), ct);
        await s.FlushAsync(ct);
    }

    private static string Trunc(string s, int n) => s.Length <= n ? s : s[..n];

    // ----- percent encoding of names -----

    public static string PercentDecode(string s)
    {
        var bytes = new List<byte>(s.Length);
        // Works on UTF-8 bytes, so an encoded multibyte character such as "%C3%A9" is rebuilt byte
        // by byte and decoded as a whole at the end.
        var utf8 = Encoding.UTF8.GetBytes(s);
        for (int i = 0; i < utf8.Length; i++)
        {
            // A '%' is decoded only when two hex digits follow it; otherwise it is kept literally,
            // so "50%" and "%zz" pass through unchanged.
            if (utf8[i] == '%' && i + 2 < utf8.Length)
            {
                int hi = Hex(utf8[i + 1]), lo = Hex(utf8[i + 2]);
                if (hi >= 0 && lo >= 0) { bytes.Add((byte)(hi * 16 + lo)); i += 2; continue; }
            }
            bytes.Add(utf8[i]);
        }
        // Decoded bytes that do not form valid UTF-8 come out as replacement characters.
        return Encoding.UTF8.GetString([.. bytes]);
    }

    private static int Hex(byte c) => c switch
    {
        >= (byte)'0' and <= (byte)'9' => c - '0',
        >= (byte)'A' and <= (byte)'F' => c - 'A' + 10,
        >= (byte)'a' and <= (byte)'f' => c - 'a' + 10,
        _ => -1
    };

    public static string PercentEncode(string s)
    {
        var sb = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            var c = (char)b;
            // Only ASCII letters, digits and "-_.()" are kept as they are; every other UTF-8 byte
            // becomes %XX in upper-case hex, so "A B" gives "A%20B" and "é" gives "%C3%A9".
            if (char.IsAsciiLetterOrDigit(c) || "-_.()".Contains(c)) sb.Append(c);
            else sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    // ----- UDP beacon -----

    // The computer's short name (up to the first dot); it is percent-encoded on the wire.
    public static string BeaconName()
    {
        var name = Environment.MachineName;
        var cut = name.IndexOf('.');
        if (cut >= 0) name = name[..cut];
        // An empty machine name, or one that starts with a dot, gives the fallback text instead.
        return "Flight Plan Bridge in MSFS 2024 on " + (name.Length > 0 ? name : "this computer");
    }

    // "FPB-BEACON/1 port=4731 ip=192.168.4.20 name=..." (the name percent-encoded, as elsewhere).
    public static string BeaconLine(string ip, int port = TcpPort) =>
        $"FPB-BEACON/1 port={port} ip={(string.IsNullOrEmpty(ip) ? "0.0.0.0" : ip)} name={PercentEncode(BeaconName())}\n";

    // The interface Windows itself would use to reach `dest` (connecting a UDP socket sets the local address;
    // no packet is sent). null if the OS sees no route at all.
    public static string LocalIpFor(IPAddress dest)
    {
        try
        {
            using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            sock.Connect(new IPEndPoint(dest, 9));
            // A result of the any-address means no source address was chosen and is reported as
            // null, as is a SocketException for an unreachable destination.
            return sock.LocalEndPoint is IPEndPoint ip && !ip.Address.Equals(IPAddress.Any) ? ip.Address.ToString() : null;
        }
        catch (SocketException) { return null; }
    }

    // The first local address that has a route: the default route first, then the private ranges.
    public static string LocalIp()
    {
        // The first probe is a public address, which selects the default-route interface; the
        // others fall inside the private IPv4 ranges, for a PC with no default route.
        foreach (var probe in new[] { "8.8.8.8", "192.168.255.254", "10.255.255.254", "172.31.255.254" })
        {
            var ip = LocalIpFor(IPAddress.Parse(probe));
            if (ip != null) return ip;
        }
        return null;
    }

    /// <summary>
    /// One loop ticks about every 250 ms: it binds the beacon socket when due, sends a beacon when
    /// due, then waits up to 250 ms for a query or, with no bound socket, simply sleeps.
    /// </summary>
    private async Task UdpLoop(CancellationToken ct)
    {
        UdpClient udp = null;
        bool bound = false;
        // MinValue makes the first bind attempt and the first beacon happen on the first pass.
        var nextBeacon = DateTime.MinValue; var nextBind = DateTime.MinValue;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (!bound && DateTime.UtcNow >= nextBind)
                {
                    udp?.Dispose();
                    try
                    {
                        // Exclusive binding stops another program from sharing the port, so a
                        // clash throws here; broadcast must be enabled before sending to the
                        // broadcast address.
                        udp = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = true, EnableBroadcast = true };
                        udp.Client.Bind(new IPEndPoint(IPAddress.Any, BeaconPort));
                        try { udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1); } catch (SocketException) { }
                        bound = true;
                    }
                    catch (SocketException ex)
                    {
                        // Another program owns the beacon port; keep sending beacons from an unbound socket and
                        // try to bind again later. The iPad can always reach us by the typed address.
                        udp?.Dispose(); udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
                        try { udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1); } catch (SocketException) { }
                        Log($"UDP {BeaconPort} is in use ({ex.SocketErrorCode}); the iPad can still use the typed address.");
                        nextBind = DateTime.UtcNow.AddSeconds(RetrySeconds);
                    }
                }
                // Beacons go out every BeaconMs only while TCP is bound; nextBeacon is advanced
                // before sending, so a failed send waits for the next period instead of retrying
                // at once.
                if (_tcpBound && DateTime.UtcNow >= nextBeacon && udp != null)
                {
                    nextBeacon = DateTime.UtcNow.AddMilliseconds(BeaconMs);
                    // LocalIp is looked up for every beacon, so a changed address appears in the
                    // next one.
                    var msg = Encoding.ASCII.GetBytes(BeaconLine(LocalIp(), TcpPort));
                    try { await udp.SendAsync(msg, new IPEndPoint(IPAddress.Broadcast, BeaconPort), ct); }
                    catch (SocketException) { }
                    // The same beacon also goes to the multicast group; socket errors on either
                    // send are ignored.
                    try { await udp.SendAsync(msg, new IPEndPoint(BeaconGroup, BeaconPort), ct); } catch (SocketException) { }
                }
                if (bound && udp != null)
                {
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The receive is capped at 250 ms so the beacon and rebind timers keep running
                    // when no query arrives.
                    wait.CancelAfter(250);
                    try
                    {
                        var got = await udp.ReceiveAsync(wait.Token);
                        // Only a datagram reading exactly "FPB?", optionally followed by line
                        // breaks, is answered, and only while TCP is bound; anything else is
                        // ignored.
                        if (Encoding.ASCII.GetString(got.Buffer).TrimEnd('\r', '\n') == "FPB?" && _tcpBound)
                        {
                            // The reply names the local address on the route back to the asker,
                            // falling back to LocalIp, and goes straight to the asker's endpoint.
                            var msg = Encoding.ASCII.GetBytes(BeaconLine(LocalIpFor(got.RemoteEndPoint.Address) ?? LocalIp(), TcpPort));
                            await udp.SendAsync(msg, got.RemoteEndPoint, ct);
                        }
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
                    catch (SocketException) { }
                }
                else await Task.Delay(250, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally { udp?.Dispose(); }
    }

    // ----- client (what the device does; also the integration test's transport) -----

    public static async Task<string> SendTo(string host, string name, byte[] data, int port = TcpPort, CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The TimeoutMs limit covers connecting, sending and waiting for the reply together.
        cts.CancelAfter(TimeoutMs);
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, cts.Token);
        using var ns = tcp.GetStream();
        // Writes the framing HandleAsync expects: Magic, then "FPL <len> <encoded name>", then the
        // raw bytes.
        var head = Encoding.UTF8.GetBytes($"{Magic}\nFPL {data.Length} {PercentEncode(name)}\n");
        await ns.WriteAsync(head, cts.Token);
        await ns.WriteAsync(data, cts.Token);
        await ns.FlushAsync(cts.Token);
        var reply = new List<byte>();
        var one = new byte[1];
        while (await ns.ReadAsync(one, cts.Token) == 1 && one[0] != '\n') reply.Add(one[0]);
        return Encoding.UTF8.GetString([.. reply]).TrimEnd('\r');
    }

    // Parse first, then store under the first and last waypoint idents and return the stored plan.
    public static GarminFpl SaveToInbox(string inbox, string name, byte[] data)
    {
        // Parsing comes first, so data that GarminFpl.FromBytes rejects, or a plan with no
        // waypoints, fails before anything is written.
        var fpl = GarminFpl.FromBytes(data);
        if (fpl.Points.Count == 0) throw new InvalidDataException("the flight plan has no waypoints");

        // For example, waypoints from KSEA to KPDX give "KSEA-KPDX"; with a single waypoint, the
        // pushed name without its extension is used.
        var pair = fpl.Points.Count >= 2 ? fpl.Points[0].Ident + "-" + fpl.Points[^1].Ident : Path.GetFileNameWithoutExtension(name);
        var file = new StringBuilder();
        // Characters other than ASCII letters, digits, '-' and '_' become '_' and outer
        // underscores are trimmed; a stem that ends up empty falls back to a fixed one.
        foreach (var c in pair) file.Append((char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? c : '_');
        var stem = file.ToString().Trim('_');
        if (stem.Length == 0) stem = "ForeFlight";

        Directory.CreateDirectory(inbox);
        var path = Path.Combine(inbox, stem + ".fpl");
        // An existing file is never overwritten: if "X.fpl" is taken the next is "X (2).fpl", then
        // "X (3).fpl", and so on.
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(inbox, $"{stem} ({n}).fpl");
        File.WriteAllBytes(path, data);
        return GarminFpl.Load(path);
    }

    // Refused pushes are kept byte for byte in their own folder, bounded to the newest RefusedKeep files.
    public static string RefusedFolder(string inbox) => Path.Combine(inbox, "refused");
    public static string SaveRefused(string inbox, string name, byte[] data)
    {
        var folder = RefusedFolder(inbox);
        Directory.CreateDirectory(folder);
        // Path.GetFileName drops any directory part before SafeFile runs, so "../a b.fpl" becomes
        // "a_b.fpl"; a blank name becomes "plan.fpl".
        var stem = SafeFile(string.IsNullOrWhiteSpace(name) ? "plan.fpl" : Path.GetFileName(name));
        if (!stem.EndsWith(".fpl", StringComparison.OrdinalIgnoreCase)) stem += ".fpl";
        // A UTC stamp to the millisecond prefixes the name; a second file in the same millisecond
        // gets a counter after the stamp.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);
        var path = Path.Combine(folder, stamp + "-" + stem);
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, stamp + "-" + n + "-" + stem);
        File.WriteAllBytes(path, data);

        // The time stamp prefix sorts the files oldest first; all but the newest are deleted.
        foreach (var old in Directory.GetFiles(folder).OrderBy(p => p, StringComparer.Ordinal).SkipLast(RefusedKeep))
            try { File.Delete(old); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return path;
    }

    // Shown as the status and written to the log.
    public void Note(string line) { SetStatus(line); Log(line); }

    // Keep the device's bytes and say so on screen.
    public string Refuse(string inbox, string name, byte[] data, string reason)
    {
        string saved;
        try { saved = SaveRefused(inbox, name, data); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { saved = "(could not save the bytes: " + ex.Message + ")"; }
        // The line gives the saved path, or the save error text in its place, and becomes both the
        // status and a log entry.
        var line = "Refused " + name + ": " + reason + " Saved " + saved + ".";
        Note(line);
        return line;
    }

    // A name may carry path separators and leading dots; only letters, digits, '-', '.' and '_' survive.
    private static string SafeFile(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (var c in name) sb.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_');
        // Trimming dots as well as underscores removes leading dots, so ".hidden" becomes
        // "hidden"; a name that trims to nothing becomes "plan.fpl".
        var stem = sb.ToString().Trim('_', '.');
        return stem.Length == 0 ? "plan.fpl" : stem;
    }

    // Where pushed plans are stored: a folder under the studio's settings directory.
    public static string DefaultInbox => Path.Combine(VeltevikSettings.Directory, "FlightPlanBridge", "Inbox");

    /// <summary>
    /// Reads the stream in 4096-byte chunks; _pos and _len mark the unread part, which LineAsync
    /// and ReadAsync share, so bytes after a newline are kept for the next call.
    /// </summary>
    private sealed class ConnReader(Stream s)
    {
        private int _pos, _len;
        private readonly byte[] _buf = new byte[4096];

        /// <summary>
        /// Refills from the start of the buffer; a zero-byte read means the peer closed, and the
        /// method returns false.
        /// </summary>
        private async Task<bool> Fill(CancellationToken ct)
        { _pos = 0; _len = await s.ReadAsync(_buf, ct); return _len > 0; }

        public async Task<string> LineAsync(CancellationToken ct)
        {
            var line = new List<byte>();
            while (true)
            {
                // End of stream before a newline throws EndOfStreamException, which HandleAsync
                // answers as a connection closed early.
                if (_pos >= _len && !await Fill(ct)) throw new EndOfStreamException();
                var b = _buf[_pos++];
                if (b == '\n') break;
                // At most MaxLine - 1 bytes may precede the newline, so a line plus its newline
                // stays within MaxLine; a longer line throws before its newline is seen.
                if (line.Count >= MaxLine - 1) throw new LineTooLongException();
                line.Add(b);
            }
            // One trailing CR is dropped, so senders using CRLF are accepted.
            if (line.Count > 0 && line[^1] == '\r') line.RemoveAt(line.Count - 1);
            return Encoding.UTF8.GetString([.. line]);
        }

        public async Task<byte[]> ReadAsync(int n, CancellationToken ct)
        {
            var data = new byte[n];
            int got = 0;
            while (got < n)
            {
                if (_pos >= _len && !await Fill(ct)) throw new EndOfStreamException();
                // Copies as much as the buffer holds, up to what is still needed, refilling until
                // n bytes are in; any bytes after the body stay in the buffer.
                int take = Math.Min(n - got, _len - _pos);
                Buffer.BlockCopy(_buf, _pos, data, got, take);
                _pos += take; got += take;
            }
            return data;
        }
    }
}
