using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace InstrumentStudio.Core;

/// <summary>
/// Talks to an X-Plane that has the InstrumentStudio data-bus plugin installed. The plugin listens on
/// TCP 4730 inside X-Plane.
///
/// Protocol, line based and easy to read over the wire:
///   client → plugin : SUB &lt;id&gt; &lt;ftype&gt; &lt;dataref&gt;   start delivering a dataref
///                     UNSUB &lt;id&gt;                     stop
///                     SET &lt;dataref&gt; &lt;ftype&gt; &lt;off&gt; &lt;value&gt;  write (value optional for commands)
///                     CMD &lt;command&gt;                    fire an X-Plane command once
///   plugin → client : VAL &lt;id&gt; &lt;kind&gt; &lt;value&gt;            kind: I, F, S, B(hex — byte arrays), IA, FA
///                     ERR &lt;text&gt;
/// Line endings are forgiven: the plugin writes \r\n, this reads to '\n' and trims '\r'.
/// </summary>
public sealed partial class XPlanePluginBus : SimBus, IDisposable
{
    /// <summary>
    /// Every live bus — <see cref="ForwardLocalPlan"/> finds the open one on this computer by walking this.
    /// </summary>
    private static readonly List<WeakReference<XPlanePluginBus>> LiveBuses = new();

    public const int DefaultPort = 4730;
    private string _host;
    private int _port;
    private readonly bool _follow;
    private readonly StringBuilder _pending = new();
    private readonly Dictionary<int, (string dataref, string ftype)> _ids = new();
    private readonly Dictionary<string, List<Action<int>>> _commands = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-subscription owner: the <see cref="LuaInstrumentHost"/> whose Lua instrument asked, or
    /// null for host code. Lets the apply pass recognise one host's updates as a fast lane and
    /// deliver those first (see <see cref="Apply(Func{object, bool})"/>).
    /// </summary>
    private readonly Dictionary<int, object> _owners = new();
    private readonly Dictionary<int, string> _held = new();
    private readonly List<int> _heldOrder = new();
    private readonly List<string> _heldOther = new();
    private readonly Queue<string> _outbox = new();
    /// <summary>
    /// Everything the plugin said that we have not yet put into the state. Filled from the socket
    /// reader and emptied from the frame tick. It is handed out a bounded number of messages per
    /// pass (<see cref="MaxLinesPerPass"/>) and never covered with two updates of the same dataref.
    /// </summary>
    private readonly ConcurrentQueue<string> _inbox = new();
    private readonly object _gate = new();
    private string _last = "";
    private TcpClient? _client;
    private NetworkStream? _stream;
    private readonly Thread _io;
    private readonly Thread _reader;
    private volatile bool _stop;
    private int _nextId = 1;
    private int _sent;
    private int _recv;
    private DateTimeOffset _retryAt = DateTimeOffset.MinValue;
    private bool _capVideo;
    private readonly XplStreamReader _wire = new();
    private readonly Dictionary<int, string>
        _vsubs = new(); // id -> its VSUB line, replayed on reconnect
    private int _nextVid = 1;
    private DateTimeOffset _helloAt = DateTimeOffset.MaxValue;

    public event Action<int, int, int, byte[]>? VideoFrame;
    public event Action<string>? VideoReply;

    /// <summary>Capability, not state: null until the plugin has announced video or three seconds
    ///                       have passed since its greeting, then whether this one speaks video.</summary>
    public bool? VideoCapable
    {
        get
        {
            if (!IsOpen) return null;
            if (_capVideo) return true;
            return DateTimeOffset.UtcNow - _helloAt > TimeSpan.FromSeconds(3) ? false : null;
        }
    }

    public int VideoSubscribe(string name, int fps, int maxW,
        int cx = 0, int cy = 0, int cw = 0, int ch = 0)
    {
        lock (_gate)
        {
            int id = _nextVid++;
            string line = XplVideo.SubscribeLine(id, name, fps, maxW, cx, cy, cw, ch);
            _vsubs[id] = line;
            _outbox.Enqueue(line);
            return id;
        }
    }
    public void VideoUnsubscribe(int id)
    {
        lock (_gate) if (_vsubs.Remove(id)) _outbox.Enqueue($"VUNSUB {id}");
    }
    public bool IsOpen => _stream is not null && (_client?.Connected ?? false);
    public string Host => _host;
    public int Port => _port;
    /// <summary>Whether the simulator is on another computer (see <see cref="SimulatorHost"/>).</summary>
    public bool IsRemote => !SimulatorHost.IsThisComputer(_host);
    /// <summary>The plugin's answer to NET: null until it reports, cleared on every drop.</summary>
    public bool? NetworkMode { get; private set; }
    public void SetNetworkMode(bool on)
    {
        // Queued, not written: a toggle made while the socket is down is sent once it reconnects.
        Send(on ? "NET 1" : "NET 0");
    }
    /// <summary>Why the computer is not answering, in words: "X-Plane not answering", "computer not
    ///                       found", "no answer", "network unreachable", or else the socket error's name.</summary>
    public string? LastError { get; private set; }
    public string StatusText => IsOpen
        ? IsRemote ? $"X-Plane connected ({_host})" : "X-Plane connected"
        : IsRemote ? $"Looking for X-Plane on {_host}{(LastError is null ? "" : $" ({LastError})")}"
        : "X-Plane not connected";

    /// <summary>Point at another computer: drop whatever is open and let the next attempt dial it.
    ///                       The subscriptions are replayed once it connects.</summary>
    public void Retarget(string host, int port = DefaultPort)
    {
        lock (_gate)
        {
            if (string.Equals(host, _host, StringComparison.OrdinalIgnoreCase) && port == _port)
                return;
            _host = host;
            _port = port;
            if (_connectPending)
            {
                _connectPending = false;
                Drop();
            }
            else Drop();
            LastError = null;
            _retryAt = DateTimeOffset.MinValue;
        }
        Log($"simulator computer now {host}:{port}");
    }
    /// <summary>The root folder the plugin announced.</summary>
    public string? ReportedRoot { get; private set; }
    /// <summary>The release the plugin reported in its VER line.</summary>
    public string? PluginVersion { get; private set; }

    /// <summary>Load an .fms file into X-Plane's own flight plan (see the plugin's FMS command).
    ///                       The reply arrives as <see cref="FmsReply"/>.</summary>
    public bool LoadFms(string path)
    {
        if (!IsOpen) return false;
        Send($"FMS {path}");
        return true;
    }

    /// <summary>Hand a plan file to the open bus to X-Plane on this computer; false when there
    ///                       is none.</summary>
    public static bool ForwardLocalPlan(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        XPlanePluginBus? bus = null;
        lock (LiveBuses)
        {
            LiveBuses.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (WeakReference<XPlanePluginBus> w in LiveBuses)
                if (w.TryGetTarget(out XPlanePluginBus? b) && b.IsOpen && !b.IsRemote) { bus = b; break; }
        }
        if (bus is null) return false;
        bus.Send($"FPB {path}");
        return true;
    }
    public event Action<string>? FmsReply;

    public XPlanePluginBus(string? host = null, int port = DefaultPort)
    {
        lock (LiveBuses) LiveBuses.Add(new WeakReference<XPlanePluginBus>(this));
        _follow = host is null;
        _host = host ?? SimulatorHost.Effective;
        _port = host is null ? SimulatorHost.EffectivePort : port;
        _io = new Thread(IoLoop) { IsBackground = true, Name = "veltevik-xplane" };
        _reader = new Thread(ReaderLoop) { IsBackground = true, Name = "veltevik-xplane-read" };
        _io.Start();
        // Reading runs on its own thread, apart from connecting and sending.
        _reader.Start();
    }

    private void IoLoop()
    {
        var beat = DateTimeOffset.MinValue;
        DateTimeOffset watch = DateTimeOffset.UtcNow;
        while (!_stop)
        {
            // A bus built without a host follows the configured simulator computer, re-resolved
            // every two seconds.
            if (_follow && DateTimeOffset.UtcNow - watch > TimeSpan.FromSeconds(2))
            {
                watch = DateTimeOffset.UtcNow;
                try { Retarget(SimulatorHost.Effective, SimulatorHost.EffectivePort); } catch { }
            }
            try
            {
                Ensure();
                Flush();
            }
            catch { }
            if (DateTimeOffset.UtcNow - beat > TimeSpan.FromSeconds(2))
            {
                beat = DateTimeOffset.UtcNow;
                try { File.AppendAllText("/tmp/veltevik-bus.log", $"{DateTimeOffset.Now:HH:mm:ss} open={IsOpen} sent={_sent} recv={_recv} last={_last}\n"); } catch { }
            }
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// The host subscribing on behalf of the Lua instrument now running — one bus serves them all, so
    /// this rides a field rather than a method parameter: setting it around a pass that loads the
    /// instrument makes every subscription it makes theirs (see <see cref="Apply(Func{object, bool})"/>).
    /// </summary>
    public object? SubscribeOwner { get; set; }

    public int SubscribeRemote(string dataref, string type, Action<object?> callback)
    {
        Subscribe(dataref, type, callback);
        int id = _nextId++;
        string ft = Normalize(type);
        _owners[id] = SubscribeOwner;
        lock (_gate)
        {
            _ids[id] = (dataref, ft);
            _outbox.Enqueue($"SUB {id} {ft} {dataref}");
        }
        // Also follow the dataref through the MSFS crossing, on behalf of the owning Lua host.
        MsfsXPlaneBridge.Follow(this, dataref, type, callback, SubscribeOwner as LuaInstrumentHost);
        return id;
    }

    /// <summary>
    /// Like <see cref="SubscribeRemote"/>, but with no owner and no MSFS crossing.
    /// </summary>
    public int SubscribeRaw(string dataref, string type, Action<object?> callback)
    {
        Subscribe(dataref, type, callback);
        int id = _nextId++;
        string ft = Normalize(type);
        lock (_gate)
        {
            _ids[id] = (dataref, ft);
            _outbox.Enqueue($"SUB {id} {ft} {dataref}");
        }
        return id;
    }
    public void UnsubscribeRemote(int id, Action<object?>? callback)
    {
        Unsubscribe(callback);
        lock (_gate)
            if (_ids.Remove(id)) _outbox.Enqueue($"UNSUB {id}");
    }
    public void Set(string dataref, string type, object value, int offset = 0)
    {
        Write(dataref, value);
        Send($"SET {dataref} {Normalize(type)} {offset} {FormatValue(type, value)}");
        // Not connected: write the crossed MSFS row too.
        if (!IsOpen && SubscribeOwner is LuaInstrumentHost host
            && host.TryToMsfs(dataref, out MsfsRows.Resolved row))
            MsfsXPlaneBridge.WriteRow(row, value);
    }
    public void CommandOnce(string name)
    {
        Send($"CMD {name}");
        // Not connected: fire the crossed MSFS K-event too.
        if (!IsOpen && SubscribeOwner is LuaInstrumentHost host
            && host.TryToMsfs(name, out MsfsRows.Resolved row))
            MsfsXPlaneBridge.CommandRow(row);
    }
    /// <summary>A command the simulator runs continuously between BEGIN and END — the throttle has to
    ///                       repeat while the instrument is held, a single CMD is one notch.</summary>
    public void CommandBegin(string name)
    {
        Send($"BEGIN {name}");
        // Not connected: fire the crossed MSFS K-event once.
        if (!IsOpen && SubscribeOwner is LuaInstrumentHost host
            && host.TryToMsfs(name, out MsfsRows.Resolved row))
            MsfsXPlaneBridge.CommandRow(row);
    }
    public void CommandEnd(string name) => Send($"END {name}");
    /// <summary>Ask to hear when X-Plane runs a command — inbound command OBSERVATION (a Lua command
    ///                       callback). The plugin is asked once per command, the first time anything
    ///                       watches it, and reports each invocation back as an <c>EVT</c> line.
    ///                       Registering again adds another callback.</summary>
    public void WatchCommand(string name, Action<int> callback)
    {
        if (!_commands.TryGetValue(name, out List<Action<int>>? list))
        {
            _commands[name] = list = new();
            Send($"WATCH {name}");
        }
        list.Add(callback);
    }
    private void PumpNetwork()
    {
        Ensure();
        Flush();
    }

    /// <summary>Queue an inbound line.</summary>
    public void Receive(string line) => _inbox.Enqueue(line);
    public int Backlog => _inbox.Count;
    /// <summary>
    /// How many messages one pass may take from the inbox; the rest wait for the next pass.
    /// </summary>
    public static int MaxLinesPerPass { get; set; } = 20000;
    /// <summary>Build the state from what the socket brought in. Pacing, not correctness: every message
    ///                       still lands (values once, newest per id), and whatever is left goes next frame.</summary>
    public void Apply() => Apply(null);

    /// <summary>
    /// <paramref name="fast"/> returns true for owners whose values must not wait behind the rest: a
    /// pass given it releases only those values and puts every other line aside for the next full pass.
    /// </summary>
    public void Apply(Func<object?, bool>? fast)
    {
        // A full pass first handles the lines a fast pass put aside.
        int n = 0;
        bool laneOnly = fast is not null;
        if (!laneOnly && _heldOther.Count > 0)
        {
            string[] backlog = _heldOther.ToArray();
            _heldOther.Clear();
            foreach (string s in backlog) Handle(s);
        }
        while (n++ < MaxLinesPerPass && _inbox.TryDequeue(out string? line))
        {
            // Every value waits until the end of the pass and only its newest reading per id is
            // kept; other lines are handled in order on a full pass and put aside on a fast one.
            if (line.StartsWith("VAL ", StringComparison.Ordinal)
                && line.IndexOf(' ', 4) is int sep && sep > 4
                && int.TryParse(line.AsSpan(4, sep - 4), out int kept))
            {
                if (!_held.ContainsKey(kept)) _heldOrder.Add(kept);
                _held[kept] = line;
            }
            else if (laneOnly) _heldOther.Add(line);
            else Handle(line);
        }
        if (_heldOrder.Count == 0) return;
        if (!laneOnly)
        {
            int[] ids = _heldOrder.ToArray();
            string[] newest = new string[ids.Length];
            for (int i = 0; i < ids.Length; i++) newest[i] = _held[ids[i]];
            _held.Clear();
            _heldOrder.Clear();
            foreach (string s in newest) Handle(s);
            return;
        }
        // Fast pass: release only the fast owners' values, in arrival order; the rest stay held
        // for the next full pass.
        List<string>? later = null;
        for (int i = _heldOrder.Count - 1; i >= 0; i--)
        {
            int id = _heldOrder[i];
            if (_owners.TryGetValue(id, out object? owner) && fast!(owner))
            {
                (later ??= new()).Insert(0, _held[id]);
                _held.Remove(id);
                _heldOrder.RemoveAt(i);
            }
        }
        if (later is not null)
            foreach (string s in later) Handle(s);
    }
    /// <summary>Builds the state from what arrived; the socket itself is served by the bus's own
    ///                       threads.</summary>
    public void Pump()
    {
        Apply();
    }

    /// <summary>How many connection attempts <see cref="Ensure"/> has started so far.</summary>
    public static int ConnectAttempts => Volatile.Read(ref _connectAttempts);
    private static int _connectAttempts;

    /// <summary>Whether a non-blocking connect's exception only means the handshake is still in
    ///                       flight.</summary>
    public static bool ConnectInProgress(SocketException ex) =>
        ex.SocketErrorCode is SocketError.WouldBlock or SocketError.InProgress or SocketError.AlreadyInProgress;

    /// <summary>Whether a socket mid-handshake has connected: no pending socket error and
    ///                       writable.</summary>
    public static bool ConnectFinished(Socket socket)
    {
        int error = socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error) is int e ? e : 0;
        // Reading the error clears it, so a refused handshake must fail here, not on the next check.
        if (error != 0) throw new SocketException(error);
        return socket.Poll(0, SelectMode.SelectWrite);
    }

    private void Ensure()
    {
        if (IsOpen || DateTimeOffset.UtcNow < _retryAt) return;
        try
        {
            if (!_connectPending)
            {
                _client = new TcpClient();
                _client.Client.Blocking = false;
                Interlocked.Increment(ref _connectAttempts);
                // A non-blocking connect: a handshake still in flight is checked again on the next
                // loop.
                try
                {
                    _client.Client.Connect(_host, _port);
                    FinishConnect();
                }
                catch (SocketException ex) when (ConnectInProgress(ex))
                {
                    _connectPending = true;
                    _connectStarted = DateTimeOffset.UtcNow;
                }
                return;
            }
            Socket? cs = _client?.Client;
            if (cs is null) { _connectPending = false; return; }
            if (ConnectFinished(cs))
            {
                _connectPending = false;
                FinishConnect();
                return;
            }
            // Give up on a handshake that has not landed — 3 s for another computer, 200 ms for
            // this one — and try again in 2 s.
            double waitMs = IsRemote ? 3000 : 200;
            if (DateTimeOffset.UtcNow - _connectStarted < TimeSpan.FromMilliseconds(waitMs))
                return;
            if (IsRemote) LastError = "no answer";
            _connectPending = false;
            Drop();
            _retryAt = DateTimeOffset.UtcNow.AddSeconds(2);
        }
        catch (SocketException ex) when (IsRemote)
        {
            _connectPending = false;
            // Common errors are put into words; anything else keeps the error's name.
            LastError = ex.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => "X-Plane not answering",
                SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => "computer not found",
                SocketError.TimedOut => "no answer",
                SocketError.NetworkUnreachable or SocketError.HostUnreachable => "network unreachable",
                _ => ex.SocketErrorCode.ToString()
            };
            Drop();
            _retryAt = DateTimeOffset.UtcNow.AddSeconds(2);
        }
        catch
        {
            _connectPending = false;
            Drop();
            _retryAt = DateTimeOffset.UtcNow.AddSeconds(2);
        }
    }

    /// <summary>Turn a socket whose handshake has landed into the stream, and replay what it must
    ///                       hear before anything else moves.</summary>
    private void FinishConnect()
    {
        if (_client is null) return;
        // Back to blocking for the long-lived socket; the 20 ms send timeout bounds a stall on a
        // wedged X-Plane.
        _client.Client.Blocking = true;
        // The reader starts on the new stream as soon as it is set: clear what the last one left first.
        _wire.Reset(); _capVideo = false;
        _stream = _client.GetStream();
        _client.Client.ReceiveTimeout = 0;
        _client.Client.SendTimeout = 20;
        _client.NoDelay = true;
        // Detect a network peer that vanished without closing: without these the retained socket stays "open"
        // forever and the bus never reconnects once the simulator computer restarts. ReceiveTimeout stays 0 — the
        // plugin may be quiet for seconds between messages, so a read timeout would fault the reader.
        try
        {
            _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            _client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 5); // seconds idle before first probe (Windows default is 2h)
            _client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 2);   // seconds between probes
            _client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3); // probes before the peer counts as gone
        }
        catch { }
        LastError = null;
        if (IsRemote) Log($"connected to {_host}:{_port}");
        SimSource.LogBoth(true, Live.Sim.IsOpen);
        _pending.Clear();
        _helloAt = DateTimeOffset.MaxValue;
        // Replay the subscriptions, watches and video subscriptions after whatever else is still
        // queued.
        lock (_gate)
            ReplaySubscriptions(_outbox,
                _ids.Select(p => $"SUB {p.Key} {p.Value.ftype} {p.Value.dataref}"),
                _commands.Keys.Select(n => "WATCH " + n),
                _vsubs.Values);
    }

    /// <summary>Rebuild the outbox for a new connection: pending subscription lines are dropped,
    ///                       other pending lines keep their order, then the current subscriptions,
    ///                       watches and video subscriptions follow.</summary>
    public static void ReplaySubscriptions(Queue<string> outbox,
        IEnumerable<string> subscriptions, IEnumerable<string> watches,
        IEnumerable<string> videos)
    {
        var keepMine = new Queue<string>();
        while (outbox.Count > 0)
        {
            string pending = outbox.Dequeue();
            if (!IsSubscriptionReplay(pending)) keepMine.Enqueue(pending);
        }
        while (keepMine.Count > 0) outbox.Enqueue(keepMine.Dequeue());
        foreach (string s in subscriptions) outbox.Enqueue(s);
        foreach (string w in watches) outbox.Enqueue(w);
        foreach (string v in videos) outbox.Enqueue(v);
    }
    private static bool IsSubscriptionReplay(string line) =>
        line.StartsWith("SUB ", StringComparison.Ordinal)
        || line.StartsWith("UNSUB ", StringComparison.Ordinal)
        || line.StartsWith("WATCH ", StringComparison.Ordinal)
        || line.StartsWith("VSUB ", StringComparison.Ordinal)
        || line.StartsWith("VUNSUB ", StringComparison.Ordinal);

    private void Send(string line) { lock (_gate) _outbox.Enqueue(line); }

    /// <summary>Write everything queued while the socket is open; a failed write drops the
    ///                       connection, and the subscriptions are replayed on the next one.</summary>
    private void Flush()
    {
        NetworkStream? stream = _stream;
        if (stream is null || !IsOpen) return;
        var batch = new StringBuilder();
        int lines = 0;
        lock (_gate)
            while (_outbox.Count > 0) { batch.Append(_outbox.Dequeue()).Append('\n'); lines++; }
        if (lines == 0) return;
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(batch.ToString());
            stream.Write(bytes, 0, bytes.Length);
            _sent += lines;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
        {
            Log($"write failed: {ex.Message}");
            lock (_gate) { _connectPending = false; Drop(); }
            _retryAt = DateTimeOffset.UtcNow.AddSeconds(2);
        }
    }

    /// <summary>The reading thread: bytes from the open socket go through the wire reader, which
    ///                       hands text lines to <see cref="IngestLine"/> and video frames to
    ///                       <see cref="VideoFrame"/>. A closed or failed socket is dropped.</summary>
    private void ReaderLoop()
    {
        _wire.Line = IngestLine;
        _wire.Frame = RaiseVideoFrame;
        var buffer = new byte[64 * 1024];
        while (!_stop)
        {
            NetworkStream? stream = _stream;
            if (stream is null || !IsOpen) { Thread.Sleep(20); continue; }
            try
            {
                int n = stream.Read(buffer, 0, buffer.Length);
                if (n <= 0)
                {
                    Log("X-Plane closed the connection");
                    lock (_gate) if (ReferenceEquals(stream, _stream)) Drop();
                    continue;
                }
                _recv += n;
                _wire.Feed(buffer, 0, n);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or InvalidOperationException)
            {
                if (_stop) break;
                Log($"read failed: {ex.Message}");
                lock (_gate) if (ReferenceEquals(stream, _stream)) Drop();
            }
        }
    }

    /// <summary>Bytes are not lines: a read may end mid-line, so the unfinished tail waits in
    ///                       _pending and only complete lines go to <see cref="IngestLine"/>.</summary>
    private void Ingest(string chunk)
    {
        _pending.Append(chunk);
        string all = _pending.ToString();
        string[] lines = all.Split('\n');
        _pending.Clear();
        if (!all.EndsWith('\n') && lines.Length > 0) { _pending.Append(lines[^1]); lines = lines[..^1]; }
        foreach (string line in lines) IngestLine(line);
    }
    /// <summary>One plugin → client message: greeting, capability, video, version, root and FMS
    ///                       replies are taken here; everything else waits in the inbox for
    ///                       <see cref="Apply()"/>.</summary>
    private void IngestLine(string raw)
    {
        string line = raw.Trim('\r');
        if (line.Length == 0) return;
        _last = line.Length > 80 ? line[..80] : line;
        if (line.StartsWith("HELLO ", StringComparison.Ordinal))
        {
            _helloAt = DateTimeOffset.UtcNow; // the video capability may now time out
            return;
        }
        if (line is "NET 0" or "NET 1") { NetworkMode = line == "NET 1"; return; }
        // Video capability and the replies to VSUB/VUNSUB.
        if (line == "CAP video 1") { _capVideo = true; return; }
        if (line.StartsWith("VOK ", StringComparison.Ordinal) || line.StartsWith("VERR ", StringComparison.Ordinal))
            { try { VideoReply?.Invoke(line); } catch { } return; }
        if (line.StartsWith("VER ", StringComparison.Ordinal)) { PluginVersion = line[4..].Trim(); return; }
        if (line.StartsWith("ROOT ", StringComparison.Ordinal))
        { ReportedRoot = line[5..].TrimEnd('/', '\\', ':'); return; }
        if (line.StartsWith("FMS ", StringComparison.Ordinal) || line.StartsWith("ERR fms ", StringComparison.Ordinal))
        { try { FmsReply?.Invoke(line); } catch { } return; }
        _inbox.Enqueue(line);
    }
    private void Handle(string line)
    {
        string[] p = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length < 2) return;
        if (p[0] == "VAL" && int.TryParse(p[1], out int id) && p.Length >= 4)
        {
            string? dataref; string? type;
            lock (_gate)
                (dataref, type) = _ids.TryGetValue(id, out (string dataref, string ftype) sub)
                    ? (sub.dataref, sub.ftype) : (null, null);
            if (dataref is not null)
            {
                Owned.Add(dataref);
                OwnerWriting = true;
                try { Write(dataref, ParseFor(type, p[2], p[3])); }
                finally { OwnerWriting = false; }
            }
        }
        else if (p[0] == "ERR" && p.Length >= 4)
        {
            if (p[1] == "unknown" && p[2] == "dataref")
            {
                string[] q = p[3].Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (q.Length < 1 || !int.TryParse(q[0], out int bad)) return;
                (string dataref, string ftype) sub;
                lock (_gate)
                    if (!_ids.TryGetValue(bad, out sub)) return;
                // An unknown dataref reads 0 instead of leaving its symbols unset; the id stays in
                // _ids. A type with no zero (a command) gets nothing.
                Log($"unknown dataref {sub.dataref} ({sub.ftype}); delivering 0");
                object? zero = ZeroFor(sub.ftype);
                if (zero is null) return;
                Owned.Add(sub.dataref);
                OwnerWriting = true;
                try { Write(sub.dataref, zero); }
                finally { OwnerWriting = false; }
            }
            return;
        }
        else if (p[0] == "EVT" && p.Length >= 3 && int.TryParse(p[2], out int serial)
                 && _commands.TryGetValue(p[1], out List<Action<int>>? callbacks))
        {
            foreach (Action<int> cb in callbacks) cb(serial);
        }
    }

    /// <summary>The neutral value for a type: 0, or an array of zeros, for the numeric kinds;
    ///                       null for anything else.</summary>
    private static object? ZeroFor(string type)
    {
        string n = Normalize(type);
        int bracket = n.IndexOf('[');
        string kind = bracket < 0 ? n : n[..bracket];
        int length = 0;
        if (bracket >= 0 && !int.TryParse(n[(bracket + 1)..].TrimEnd(']'), out length)) return null;
        return kind switch
        {
            "INT" or "INTEGER" => bracket < 0 ? (object)0 : new int[Math.Max(0, length)],
            "FLOAT" or "DOUBLE" or "NUMBER" => bracket < 0 ? 0.0 : new double[Math.Max(0, length)],
            _ => null
        };
    }

    private static void Log(string text)
    {
        try { File.AppendAllText("/tmp/veltevik-bus.log", $"{DateTimeOffset.Now:HH:mm:ss} {text}\n"); } catch { }
    }

    private static object Parse(string kind, string text) => kind switch
    {
        "I" => int.TryParse(text, out int i) ? i : 0,
        "F" or "D" => double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0,
        "IA" => text.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray(),
        "FA" => text.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray(),
        "B" => DecodeHex(text),
        _ => text
    };

    /// <summary>
    /// A byte-array dataref (BYTE[n]) sent as hex lands as an int array of its bytes; everything else
    /// goes through <see cref="Parse"/> unchanged.
    /// </summary>
    public static object ParseFor(string? type, string kind, string text)
    {
        if (kind == "B" && type is not null
            && Normalize(type).StartsWith("BYTE[", StringComparison.Ordinal))
            return HexBytes(text).Select(b => (int)b).ToArray();
        return Parse(kind, text);
    }

    private static byte[] HexBytes(string hex)
    {
        if (hex.Length % 2 == 1) hex += "0";
        var bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }

    private static string DecodeHex(string hex)
    {
        var bytes = HexBytes(hex);
        int end = Array.IndexOf(bytes, (byte)0);
        return Encoding.UTF8.GetString(end < 0 ? bytes : bytes[..end]);
    }

    private static string FormatValue(string type, object value)
    {
        string t = Normalize(type);
        if (t == "BYTE" || t == "DATA" || t == "STRING" || t.StartsWith("BYTE[", StringComparison.Ordinal))
        {
            string s = value?.ToString() ?? "";
            return Convert.ToHexString(Encoding.UTF8.GetBytes(s)).ToLowerInvariant();
        }
        if (value is double[] da) return string.Join(',', da.Select(v => v.ToString("G9", System.Globalization.CultureInfo.InvariantCulture)));
        if (value is int[] ia) return string.Join(',', ia);
        return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "0";
    }

    private static string Normalize(string type)
    {
        if (string.IsNullOrWhiteSpace(type)) return "FLOAT";
        return type.Trim().ToUpperInvariant();
    }

    private bool _connectPending;
    private DateTimeOffset _connectStarted;

    private void Drop()
    {
        Owned.Clear();
        NetworkMode = null;
        try { _client?.Close(); } catch { }
        _client = null;
        _stream = null;
    }

    public void Dispose()
    {
        lock (LiveBuses) LiveBuses.RemoveAll(w => !w.TryGetTarget(out XPlanePluginBus? b) || ReferenceEquals(b, this));
        _stop = true;
        _connectPending = false;
        Drop();
    }

    private void RaiseVideoFrame(int id, int w, int h, byte[] jpg)
    {
        try { VideoFrame?.Invoke(id, w, h, jpg); } catch { }
    }
}
