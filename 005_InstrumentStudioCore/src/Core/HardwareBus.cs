using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Core.Panel;

namespace InstrumentStudio.Core;

/// <summary>
/// One route to a hardware board: a serial port, a TCP socket, or a BLE link. Hello carries the board name.
/// </summary>
public sealed class HardwareBus
{
    private sealed class HwClient
    {
        // BLE frames queued for this board and not yet written.
        public int BlePending;
        public HwClient(TcpClient client) { Tcp = client; }
        public HwClient(SerialPort port, string portName) { Serial = port; PortName = portName; }
        public string PortName { get; } = "";
        public HwClient(IBleConnection link) { Ble = link; }
        // Wire test seam: this client behaves as USB (IsSerial) but its I/O goes through the BLE path,
        // so identity, dedup and reconnect-replay run exactly as they do for a real COM port.
        public HwClient(IBleConnection link, string usbPort) { Ble = link; PortName = usbPort; FakeUsb = true; }
        public bool FakeUsb { get; }
        public TcpClient Tcp { get; }
        public SerialPort Serial { get; }
        public IBleConnection Ble { get; }
        public bool IsSerial => Serial is not null || FakeUsb;
        public bool IsBle => Ble is not null && !FakeUsb;
        public DateTime OpenedAt { get; } = DateTime.UtcNow;
        // Runs when this client is closed, so its record goes with it.
        public Action OnClosed { get; set; }
        public DateTime HelloAt { get; set; } = DateTime.MinValue;
        public bool AskedWho { get; set; }
        public bool Replayed { get; set; }
        // BLE frames queue here so writes go out in order; a concurrent write landing in the middle
        // of a frame reads back as unknown commands.
        public Task BleTail = Task.CompletedTask;
        public DateTime LastHeard { get; set; } = DateTime.UtcNow;
        public StringBuilder Pending { get; } = new();
        public string Name { get; set; } = "";
        public List<string> Pins { get; } = new();
        public bool Connected
        {
            get { try { return Tcp?.Connected ?? Serial?.IsOpen ?? Ble?.Connected ?? false; } catch { return false; } }
        }
        public object WriteLock { get; } = new();
        public void Close() { try { Tcp?.Close(); } catch { } try { Serial?.Close(); } catch { } try { Ble?.Dispose(); } catch { } try { OnClosed?.Invoke(); } catch { } }
        /// <summary>
        /// Read on a thread of its own rather than by <see cref="Pump"/>.
        /// </summary>
        public bool Threaded { get; init; }
    }

    /// <summary>
    /// How a port identified itself when probed.
    /// </summary>
    public enum ProbeResult
    {
        Unknown,
        Board,
        Nice
    }

    public const int WifiPort = 4731;
    public const string DefaultBoardHost = "192.168.4.1";
    private const string ClaimOwner = "hardware";
    // Bigger than any burst control output has produced, small enough that one silent link cannot eat memory.
    private const int MaxBleBacklog = 256;
    private TcpListener? _wifi;
    private bool _wifiOff;
    private bool _clientForced;
    private Thread? _usbThread;
    private Thread? _bleThread;
    private static int _busIds;

    private static bool WifiEnabled => Environment.GetEnvironmentVariable("VELTEVIK_HW_WIFI") == "1";

    private readonly List<HwClient> _boards = new();
    private readonly Dictionary<string, Action<double, bool>> _pins = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _usbGate = new();
    // One probe per port, for how long the connection survives.
    private readonly ConcurrentDictionary<string, byte> _usbOpen = new(StringComparer.OrdinalIgnoreCase);
    // Ports that answered for something else. Cleared when the port is gone so a controller plugged back
    // in is looked at again.
    private readonly ConcurrentDictionary<string, byte> _usbRejected = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _bleGate = new();
    private readonly ConcurrentDictionary<string, byte> _bleOpen = new(StringComparer.OrdinalIgnoreCase);
    // When each saved board may next be retried.
    private readonly ConcurrentDictionary<string, DateTime> _bleRetry = new(StringComparer.OrdinalIgnoreCase);
    // Wakes the BLE loop early, so a freshly added board is tried at once.
    private readonly AutoResetEvent _bleWake = new(false);
    private readonly ConcurrentQueue<HwClient> _connected = new();
    private readonly ConcurrentQueue<(HwClient Board, string Line)> _lines = new();
    private string _clientHost = DefaultBoardHost;
    private int _clientPort = WifiPort;
    private DateTime _lastPing = DateTime.MinValue;
    private readonly Dictionary<string, (string Board, string Line)> _declared = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Action<string>> _keyed = new(StringComparer.OrdinalIgnoreCase);
    // Heartbeat epoch: monotonic ms of the last wake pump, far in the past while unknown. Long: Interlocked needs ref long on x86.
    private long _lastPump = long.MinValue / 2;

    // Window for reconnect HELLO dedup; see Accept.
    private static readonly TimeSpan HelloRepeatWindow = TimeSpan.FromSeconds(3);

    /// <summary>On by default. Off keeps this bus from probing serial ports at all.</summary>
    public bool ScanUsb { get; init; } = true;

    /// <summary>
    /// The devices remembered across launches. Owned by the process rather than by any one app, so a
    /// second app added later hears of every board rather than only the first.
    /// </summary>
    public BleDeviceStore BleStore { get; init; } = BleDeviceStore.Default;

    /// <summary>
    /// How many times a board's link has failed to come up, and the reason the latest attempt gave.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Count, string Reason)> _bleFail = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// When each board's current run of attempts began, for the status reported about it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _bleFirstTry = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Port names that usually belong to a USB serial bridge.</summary>
    private static readonly string[] BridgeHints =
        { "usbmodem", "usbserial", "wchusbserial", "SLAB_USBtoUART", "ttyUSB", "ttyACM" };

    /// <summary>
    /// How long to wait before trying a saved BLE board again.
    /// </summary>
    public static readonly TimeSpan BleRetry = TimeSpan.FromSeconds(5);

    /// <summary>The most a single connection attempt may take. A dead controller may never
    /// report a failure, which would leave the board greyed for as long as that lasted.</summary>
    public static readonly TimeSpan BleConnectLimit = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long a watched link may go without any line before it is judged dead;
    /// see <see cref="WatchSilence"/>.
    /// </summary>
    public static readonly TimeSpan SilentLimit = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long to wait after connecting before asking a board who it is. BLE needs more:
    /// its notifications arrive on other threads, so the answer can land before the listener
    /// notices the client, and then no name is ever recorded.
    /// </summary>
    public static readonly TimeSpan BleWhoAfter = TimeSpan.FromMilliseconds(1500);

    /// <summary>How long to wait on a port that has not volunteered a HELLO, before asking it directly.</summary>
    public static readonly TimeSpan HelloWait = TimeSpan.FromMilliseconds(1200);

    /// <summary>The longest one port may spend being identified, whatever answers.</summary>
    public static readonly TimeSpan ProbeLimit = TimeSpan.FromMilliseconds(2500);

    /// <summary>
    /// How long one BLE write may take before its connection is declared dead. Windows takes this
    /// call offline and only reports failure after minutes, so the write runs off the caller and is
    /// given at most this long.
    /// </summary>
    private static readonly TimeSpan BleWriteLimit = TimeSpan.FromSeconds(5);

    public static int NextBusId() => Interlocked.Increment(ref _busIds);

    /// <summary>
    /// Remember a line under <paramref name="key"/> so it is said again to the board after every reconnect,
    /// and send it now.
    /// </summary>
    public void Declare(string key, string board, string line)
    {
        _declared[key] = (board, line);
        EnsureSerial();
        EnsureWifi();
        EnsureClient();
        Send(board, line + "\n");
    }

    public void SendLine(string board, string line)
    {
        EnsureSerial();
        EnsureWifi();
        EnsureClient();
        Send(board, line + "\n");
    }

    /// <summary>Write raw bytes to a board over its serial or TCP link; false when no link took them.</summary>
    public bool SendBytes(string board, byte[] data)
    {
        var sent = false;
        foreach (var c in _boards.ToArray())
        {
            if (!c.Connected || c.IsBle || Shadowed(c) || !c.Name.Equals(board, StringComparison.OrdinalIgnoreCase)) continue;
            lock (c.WriteLock)
            {
                try
                {
                    if (c.Serial is { } serial) serial.Write(data, 0, data.Length);
                    else if (c.Tcp is { } tcp) tcp.GetStream().Write(data, 0, data.Length);
                    else continue;
                    sent = true;
                }
                catch { c.Close(); }
            }
        }
        return sent;
    }

    /// <summary>The baud rate of a board's serial link, or null when it has none.</summary>
    public int? BaudOf(string board)
    {
        foreach (var c in _boards.ToArray())
        {
            if (!c.Connected || c.Serial is not { } serial || !c.Name.Equals(board, StringComparison.OrdinalIgnoreCase)) continue;
            try { return serial.BaudRate; }
            catch { }
        }
        return null;
    }

    public bool SetBaud(string board, int baud)
    {
        var set = false;
        foreach (var c in _boards.ToArray())
        {
            if (c.Serial is not { } serial || !c.Name.Equals(board, StringComparison.OrdinalIgnoreCase)) continue;
            lock (c.WriteLock)
            {
                try { serial.BaudRate = baud; set = true; }
                catch (Exception ex) { Console.WriteLine($"[hw] {board} baud {baud}: {ex.Message}"); }
            }
        }
        return set;
    }

    /// <summary>Bind a handler for whole lines that start with <paramref name="key"/> ("VERB pin").</summary>
    public void BindKey(string key, Action<string> onLine)
    {
        _keyed[key] = onLine;
        EnsureSerial();
        EnsureWifi();
        EnsureClient();
    }

    public static (string? Board, string Pin) SplitPin(string pin) => Split(pin);

    public static string Escape(string text) =>
        text.Replace("%", "%25").Replace("\r", "%0D").Replace("\n", "%0A");

    public static string Unescape(string text) =>
        text.Replace("%0A", "\n").Replace("%0a", "\n").Replace("%0D", "\r").Replace("%0d", "\r").Replace("%25", "%");

    public bool IsOpen => _boards.Exists(b => b.Connected && !Shadowed(b));

    public bool IsConnected(string pin)
    {
        var (board, _) = Split(pin);
        if (string.IsNullOrEmpty(board)) return IsOpen;
        return _boards.Exists(b => b.Connected && !Shadowed(b) && b.Name.Equals(board, StringComparison.OrdinalIgnoreCase));
    }

    public void StopClient() { _clientStop = true; }

    /// <summary>Connect out to a board at <paramref name="host"/>, whether or not Wi-Fi is switched on.</summary>
    public void ConfigureClient(string host, int port = WifiPort)
    {
        _clientHost = host?.Trim() ?? "";
        _clientPort = port > 0 ? port : WifiPort;
        _clientForced = true;
        EnsureClient();
    }

    public void Query(string pin)
    {
        var (board, bare) = Split(pin);
        Send(board, string.IsNullOrEmpty(bare) ? "QUERY\n" : "QUERY " + bare + "\n");
    }

    /// <summary>
    /// Reduce a pin id to its GPIO number, keeping any "board/" prefix: digits stay as they are, a known
    /// board pin id is looked up, an analog name (A0…) counts from the board's first analog pin, and a
    /// GPIO/IO/D suffix gives its number. Anything else is returned trimmed.
    /// </summary>
    public static string NormalizePin(string hwId)
    {
        if (string.IsNullOrWhiteSpace(hwId)) return "";
        var id = hwId.Trim();
        var slash = id.IndexOf('/');
        var prefix = slash > 0 ? id[..(slash + 1)] : "";
        var bare = slash <= 0 ? id : id[(slash + 1)..];
        if (bare.All(char.IsDigit)) return prefix + bare;
        if (HwBoards.ParseId(bare) is { } parsed)
            return prefix + parsed.Pin.Gpio.ToString(CultureInfo.InvariantCulture);
        var analog = Regex.Match(bare, @"(?:^|_)A(\d{1,2})$", RegexOptions.IgnoreCase);
        if (analog.Success)
        {
            var upper = bare.ToUpperInvariant();
            var first = upper.Contains("MEGA") ? 54 : upper.Contains("LEONARDO") || upper.Contains("MICRO") ? 18 : 14;
            var last = first == 54 ? 15 : first == 18 ? 5 : 7;
            var n = int.Parse(analog.Groups[1].Value, CultureInfo.InvariantCulture);
            if (n <= last) return prefix + (first + n).ToString();
        }
        var gpio = Regex.Match(bare, @"(?:GPIO_?|IO|D|_)(\d+)$", RegexOptions.IgnoreCase);
        return gpio.Success ? prefix + gpio.Groups[1].Value : id;
    }

    /// <summary>The boards connected and named, each with the pins it has listed.</summary>
    public IReadOnlyList<HwBoard> Boards()
    {
        EnsureUsb();
        EnsureWifi();
        EnsureClient();
        return _boards.Where(b => b.Connected && !string.IsNullOrEmpty(b.Name) && !Shadowed(b))
            .Select(b => new HwBoard(b.Name, b.Pins.ToArray())).ToArray();
    }

    /// <summary>Each open serial port that has a named board on it, with that name.</summary>
    public IReadOnlyDictionary<string, string> UsbControllerPorts()
    {
        var ports = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var b in _boards.ToArray())
                if (b.IsSerial && b.PortName.Length > 0 && b.Connected && !string.IsNullOrEmpty(b.Name))
                    ports[b.PortName] = b.Name;
        }
        catch { }
        return ports;
    }

    /// <summary>
    /// Let go of a serial port and claim it for flashing firmware. False when it could not be claimed
    /// within about four seconds.
    /// </summary>
    public bool HoldPortForFlash(string port)
    {
        foreach (var c in _boards.ToArray())
            if (c.IsSerial && SerialClaims.SameDevice(c.PortName, port))
                c.Close();
        if (SerialClaims.IsClaimedByOther(port, "flash")) NiceBus.Yield(port);
        for (var i = 0; i < 40; i++)
        {
            if (SerialClaims.TryClaim(port, "flash")) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    public static void EndFlash(string port)
    {
        SerialClaims.Release(port, "flash");
    }

    /// <summary>Give a flashed port back, so the scan probes it afresh.</summary>
    public void ReturnPort(string port)
    {
        foreach (var key in _usbRejected.Keys.Where(k => SerialClaims.SameDevice(k, port)).ToArray())
            _usbRejected.TryRemove(key, out _);
        EndFlash(port);
    }

    /// <summary>
    /// Offer one board a configuration over whichever link reaches it: USB, Wi-Fi or Bluetooth.
    ///
    /// Addressed configuration goes to the links picked out for it. When none is picked, it is sent
    /// by board name, as any other line would be.
    /// </summary>
    public void PushConfig(string board, IReadOnlyList<string> lines,
                           string? current = null, string? port = null)
    {
        EnsureUsb(); EnsureWifi();
        var links = _boards.ToArray();
        var targets = PickLinks(links.Select(c => (c.Name, c.PortName)).ToList(), board, current, port)
            .Select(i => links[i]).Where(c => !Shadowed(c)).ToList();

        // With no link picked out, send by board name.
        void Send(string text)
        {
            if (targets.Count == 0) { this.Send(board, text); return; }
            foreach (var c in targets) Write(c, text);
        }
        if (!string.IsNullOrWhiteSpace(board)) Send("BOARD " + board.Trim() + "\n");
        Send("CFG CLEAR\n");
        foreach (var l in lines) { var t = l.Trim(); if (t.Length > 0) Send("CFG " + t + "\n"); }
        Send("CFG END\n");
    }

    /// <summary>
    /// Pick out the links <see cref="PushConfig"/> should write to; an empty result means every link,
    /// because there was nothing that could address one.
    ///
    /// The name the board has given of itself comes first, the current name before the requested one;
    /// the port its link runs on is used only when no name matches.
    /// </summary>
    public static IReadOnlyList<int> PickLinks(
        IReadOnlyList<(string Board, string Port)> links, string board, string current, string? port)
    {
        foreach (var name in new[] { current, board })
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            var found = Enumerable.Range(0, links.Count)
                .Where(i => links[i].Board.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (found.Count > 0) return found;
        }
        // Named only by its port.
        if (!string.IsNullOrWhiteSpace(port))
            return Enumerable.Range(0, links.Count)
                .Where(i => SerialClaims.SameDevice(links[i].Port ?? "", port)).ToList();

        // Nothing to address a link by.
        return [];
    }

    /// <summary>
    /// Point the Wi-Fi board at an access point: write a WIFI credential (and host address) over every
    /// open board link. Used to self-bootstrap retained Wi-Fi so a missing Wi-Fi block can be added to
    /// a board already reachable by USB or Bluetooth, without a computer on the same network.
    /// </summary>
    public void PushNetwork(string board, string ssid, string password, string host)
    {
        EnsureUsb(); EnsureWifi();
        Send(board, "WIFI " + ssid.Trim() + " " + password + "\n");
        if (!string.IsNullOrWhiteSpace(host))
            Send(board, "HOST " + host.Trim() + "\n");
    }

    /// <summary>
    /// One self-contained attempt at a board's setup listener, for a connection made from outside this
    /// bus: the new-device dialog reaches a board that is not enrolled yet, so it is not over any bridge
    /// the host opened and cannot be heard through the port here. Returns false when nothing answers.
    /// </summary>
    public static bool TrySetup(string address, string ssid, string password, string host, string board)
    {
        try
        {
            using var socket = new TcpClient();
            if (!ConnectWithin(socket, address, WifiPort, TimeSpan.FromSeconds(2)))
                return false;
            using var stream = socket.GetStream();
            var text = $"WIFI {ssid.Trim()} {password}\nHOST {host.Trim()}\nBOARD {board.Trim()}\n";
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Bind a hardware channel; a device may span several boards (a relay pair), keyed by `"board/pin"`.</summary>
    public void Bind(int id, string pin, Action<double, bool> onValue)
    {
        if (!string.IsNullOrWhiteSpace(pin)) _pins[pin] = onValue;
        EnsureSerial();  // a board link may be opening
        EnsureWifi();
        EnsureClient();
    }

    public void Write(string kind, string pin, object value)
    {
        var (board, bare) = Split(pin);
        var verb = kind.Contains("led", StringComparison.OrdinalIgnoreCase) ? "LED"
                 : kind.Contains("pwm", StringComparison.OrdinalIgnoreCase) ? "PWM"
                 : kind.Contains("dac", StringComparison.OrdinalIgnoreCase) ? "DAC"
                 : kind.Contains("chr", StringComparison.OrdinalIgnoreCase) ? "CHR"
                 : kind.Contains("stepper", StringComparison.OrdinalIgnoreCase) && kind.Contains("speed", StringComparison.OrdinalIgnoreCase) ? "SPEED"
                 : kind.Contains("stepper", StringComparison.OrdinalIgnoreCase) ? "STEP" : "OUT";
        Send(board, FormattableString.Invariant($"{verb} {bare} {value}\n"));
    }

    /// <summary>Post a typed value to one endpoint.</summary>
    public void Message(string pin, int messageId, string type, string payload)
    {
        var (board, bare) = Split(pin);
        Send(board, $"MSG {bare} {messageId} {type} {Escape(payload)}\n");
    }

    /// <summary>
    /// Pump without moving the heartbeat epoch, so a pump from a listener thread does not count as
    /// the owning thread being alive.
    /// </summary>
    public void PumpListen()
    {
        var epoch = Interlocked.Read(ref _lastPump);
        Pump();
        Interlocked.Exchange(ref _lastPump, epoch);
    }

    /// <summary>
    /// True if the last wake pump is no older than <paramref name="ms"/>. An unknown epoch counts as
    /// unresponsive, not healthy.
    /// </summary>
    public bool PumpedWithin(int ms)
    {
        var last = Interlocked.Read(ref _lastPump);
        return Environment.TickCount64 - last <= ms;
    }

    /// <summary>
    /// Pump only when the last wake pump is stale; returns whether it pumped.
    /// </summary>
    public bool PumpIfIdle(int ms = 250)
    {
        if (PumpedWithin(ms)) { return false; }
        PumpListen();
        return true;
    }

    /// <summary>
    /// Dispatch back on the thread that owns the bus: reading boards, remembering what is declared, and
    /// replaying it when a board finishes connecting.
    /// </summary>
    public void Pump()
    {
        Interlocked.Exchange(ref _lastPump, Environment.TickCount64);
        EnsureUsb();
        EnsureBle();
        EnsureWifi();
        DrainClient();

        if (_wifi is null) return;
        while (_wifi.Pending())
        {
            var socket = _wifi.AcceptTcpClient();
            socket.NoDelay = true;
            _boards.Add(new HwClient(socket));
        }

        foreach (var board in _boards.ToArray())
        {
            // Threaded clients are read on their own thread.
            if (board.Threaded) continue;
            try
            {
                var stream = board.Tcp!.GetStream();
                while (stream.DataAvailable)
                {
                    var b = stream.ReadByte();
                    if (b < 0) break;
                    if (b == '\n' || b == '\r')
                    {
                        if (board.Pending.Length > 0) Accept(board, board.Pending.ToString().Trim());
                        board.Pending.Clear();
                    }
                    else
                    {
                        board.Pending.Append((char)b);
                        if (board.Pending.Length > 512) board.Pending.Clear();  // no line ending in sight: drop what piled up
                    }
                }
            }
            catch { board.Close(); }
        }
        _boards.RemoveAll(b => !b.Connected);
    }


    private void DrainClient()
    {
        _boards.RemoveAll(b => b.Threaded && !b.Connected);
        while (_connected.TryDequeue(out var board)) _boards.Add(board);
        while (_lines.TryDequeue(out var item))
            if (_boards.Contains(item.Board))
                Accept(item.Board, item.Line);

        // Say again what is declared to each named board that has not heard it since it connected.
        foreach (var board in _boards.ToArray())
        {
            if (!board.Replayed && board.Name.Length > 0 && board.Connected && !Shadowed(board)) Replay(board);
            if (board.IsBle && !board.AskedWho && board.Name.Length == 0
                && DateTime.UtcNow - board.OpenedAt > BleWhoAfter)
            {
                // A BLE board that has not named itself is asked once.
                board.AskedWho = true;
                Write(board, "WHO\n");
            }
        }
        if (DateTime.UtcNow - _lastPing < TimeSpan.FromSeconds(2)) return;
        _lastPing = DateTime.UtcNow;
        foreach (var board in _boards.ToArray())
        {
            if (!board.Connected) continue;
            // A watched link that has gone silent is dropped; the rest are pinged.
            if (WatchSilence(board) && DateTime.UtcNow - board.LastHeard > SilentLimit) board.Close();
            else Write(board, "PING\n");
        }
    }

    /// <summary>
    /// Whether a link is judged dead by silence: a BLE link, or a TCP board the bus reads itself.
    /// Serial ports and the outbound client are left to their own readers.
    /// </summary>
    private static bool WatchSilence(HwClient board) => board.IsBle || (!board.IsSerial && !board.Threaded);

    private Thread? _clientThread;
    private volatile bool _clientStop;

    private void EnsureClient()
    {
        if (_clientThread is not null) return;
        if (!WifiEnabled && !_clientForced) return;  // only with VELTEVIK_HW_WIFI=1 or a configured client
        var env = Environment.GetEnvironmentVariable("VELTEVIK_HW_HOST");
        if (env is not null) _clientHost = env.Trim();
        if (int.TryParse(Environment.GetEnvironmentVariable("VELTEVIK_HW_HOST_PORT"), out var p) && p > 0)
            _clientPort = p;
        // An empty host, "0" or "off" disables the outbound connection.
        if (_clientHost.Length == 0 || _clientHost is "0" or "off") return;

        _clientThread = new Thread(ClientLoop) { IsBackground = true, Name = "VELTEVIK hardware client" };
        _clientThread.Start();
    }

    // Connects out to the board host, reads its lines, and tries again after a pause when the link drops.
    private void ClientLoop()
    {
        while (!_clientStop)
        {
            var host = _clientHost;
            if (host.Length == 0 || host is "0" or "off") { Thread.Sleep(1000); continue; }
            TcpClient? tcp = null;
            try
            {
                tcp = new TcpClient { NoDelay = true, ReceiveTimeout = 6000, SendTimeout = 2000 };
                if (!ConnectWithin(tcp, host, _clientPort, TimeSpan.FromSeconds(2))) throw new IOException("connect timeout");
                var board = new HwClient(tcp) { Threaded = true };
                _connected.Enqueue(board);
                using var reader = new StreamReader(tcp.GetStream(), Encoding.ASCII);
                while (!_clientStop)
                {
                    var line = reader.ReadLine();
                    if (line is null) break;
                    line = line.Trim();
                    if (line.Length > 0) _lines.Enqueue((board, line));
                }
            }
            catch { }
            finally { try { tcp?.Close(); } catch { } }
            if (!_clientStop) Thread.Sleep(3000);
        }
    }

    /// <summary>
    /// Connect without the Windows stall. TcpClient.Connect ignores its timeout, so a quiet network used to hold the calling thread for minutes.
    /// </summary>
    public static bool ConnectWithin(TcpClient client, string host, int port, TimeSpan limit)
    {
        using var cancel = new CancellationTokenSource(limit);
        Task attempt;
        try { attempt = client.ConnectAsync(host, port, cancel.Token).AsTask(); }
        catch { return false; }
        // Observe the outcome of an abandoned connect, so its exception is never left unobserved.
        attempt.ContinueWith(t => t.Exception, CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        try { attempt.Wait(limit + TimeSpan.FromSeconds(1)); }
        catch { return false; }
        return attempt.IsCompletedSuccessfully && client.Connected;
    }

    private void Accept(HwClient board, string line)
    {
        // Any line proves the link is alive, for the silence watchdog.
        board.LastHeard = DateTime.UtcNow;
        // The name this line is reported under: a HELLO's own name, else the board's, else its port or BLE name.
        var isHello = line.StartsWith("HELLO", StringComparison.OrdinalIgnoreCase)
                      && (line.Length == 5 || line[5] == ' ');
        var name = isHello
            ? (HelloName(line) is { Length: > 0 } h ? h : FallbackName(board))
            : (board.Name.Length > 0 ? board.Name : FallbackName(board));
        try { LineHeardFrom?.Invoke(name, line, LinkKindOf(board.IsSerial, board.IsBle)); }
        catch (Exception ex) { Console.WriteLine("[hw] listener: " + ex.Message); }
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 1 && parts[0].Equals("HELLO", StringComparison.OrdinalIgnoreCase))
        {
            var claimed = HelloName(line);
            if (claimed.Length == 0) claimed = FallbackName(board);
            var now = DateTime.UtcNow;
            // The same HELLO again within a short window is one greeting, not a reconnect.
            var repeat = board.Replayed && claimed.Equals(board.Name, StringComparison.OrdinalIgnoreCase)
                && (now - board.HelloAt) < HelloRepeatWindow;
            board.HelloAt = now; board.Name = claimed; board.Pins.Clear();
            if (repeat) return;
            board.Replayed = false;
            // A board another link already serves is not replayed to.
            if (!Shadowed(board)) Replay(board);
            return;
        }
        // PONG only answers a PING.
        if (parts.Length >= 1 && parts[0].Equals("PONG", StringComparison.OrdinalIgnoreCase)) return;
        // Lines from a board another link already serves are left to that link.
        if (Shadowed(board)) return;

        if (parts.Length >= 1 && parts[0].Equals("PINS", StringComparison.OrdinalIgnoreCase))
        {
            // PINS BEGIN, then one PINS line per pin, then PINS END.
            if (parts.Length < 2 || parts[1].Equals("END", StringComparison.OrdinalIgnoreCase)) return;
            if (parts[1].Equals("BEGIN", StringComparison.OrdinalIgnoreCase)) { board.Pins.Clear(); return; }
            var pin = line[parts[0].Length..].Trim();
            if (pin.Length > 0) board.Pins.Add(pin);
            return;
        }
        HandleLine(board.Name, line);
    }

    /// <summary>
    /// The name in a board's HELLO. A token that is the build it is running rather than a name gives "".
    /// </summary>
    public static string HelloName(string line)
    {
        var tokens = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2 || !tokens[0].Equals("HELLO", StringComparison.OrdinalIgnoreCase)) return "";
        return LooksLikeVersion(tokens[1]) ? "" : tokens[1];
    }

    /// <summary>
    /// That second token is a build, not a name: a release tag (veltevik-bridge-0.0.46) or a build folder
    /// (stage70/4).
    /// </summary>
    public static bool LooksLikeVersion(string token) =>
        token.Contains('/') || Regex.IsMatch(token, @"^veltevik-[a-z0-9]+[-/]\d", RegexOptions.IgnoreCase);

    /// <summary>
    /// What a board answers to before it has said anything: a BLE peripheral's display name, or the
    /// serial port it is on.
    /// </summary>
    private static string FallbackName(HwClient board) =>
        board.IsBle ? Ble.DisplayName("", board.Ble!.Id) : board.PortName;

    /// <summary>How a board is reached, as the user would name it.</summary>
    public static string LinkKindOf(bool serial, bool ble) =>
        ble ? "Bluetooth LE" : serial ? "USB" : "Wi-Fi";

    /// <summary>Every line a board sends, before it is routed: (board, line, link kind).</summary>
    public event Action<string, string, string>? LineHeardFrom;

    /// <summary>
    /// Say again what one board is asked of, on its own link: what was declared for every board and
    /// for this one by name.
    /// </summary>
    private void Replay(HwClient board)
    {
        board.Replayed = true;
        foreach (var entry in _declared.Values)
            if (string.IsNullOrEmpty(entry.Board) || entry.Board.Equals(board.Name, StringComparison.OrdinalIgnoreCase))
                Write(board, entry.Line + "\n");
        Write(board, "QUERY\n"); // ask where it stands now
    }

    /// <summary>
    /// Whether another connection already speaks with this one's board. Two links are
    /// one controller when they name themselves identically, as a Bluetooth pairing
    /// also surfaces over a USB bridge chip sharing its product id.
    /// </summary>
    private bool Shadowed(HwClient board)
    {
        if (board.Name.Length == 0) return false;
        return IsShadowed(Rank(board), _boards
            .Where(o => !ReferenceEquals(o, board) && o.Connected
                     && o.Name.Equals(board.Name, StringComparison.OrdinalIgnoreCase))
            .Select(Rank));
    }

    /// <summary>
    /// Serial over radio over TCP: the more distant carrier steps aside, so one device never
    /// ships twice because a single port can back both a bridge and its pairing.
    /// </summary>
    private static int Rank(HwClient b) => TransportRank(b.IsSerial, b.IsBle);

    public static int TransportRank(bool serial, bool ble) =>
        serial ? 0 : ble ? 1 : 2;

    /// <summary>Whether any other transport offers the same device better than this one does.</summary>
    public static bool IsShadowed(int rank, IEnumerable<int> twinRanks) =>
        twinRanks.Any(r => r < rank);

    /// <summary>
    /// Report every board's line to one listener, without making it own a channel: a logger records what controls are
    /// doing and attaches to none of them.
    /// </summary>
    public event Action<string, string>? LineHeard;

    /// <summary>
    /// Forget everything that was declared under <paramref name="keyPrefix"/>, so it is no longer replayed.
    /// </summary>
    public void Forget(string keyPrefix)
    {
        foreach (var key in _declared.Keys.Where(k => k.StartsWith(keyPrefix, StringComparison.Ordinal)).ToList())
            _declared.Remove(key);
    }

    private void HandleLine(string? board, string line)
    {
        try { LineHeard?.Invoke(board ?? "", line); }
        catch (Exception ex) { Console.WriteLine("[hw] listener: " + ex.Message); }
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 1 && parts[0].Equals("ERR", StringComparison.OrdinalIgnoreCase))
        { Console.WriteLine("[hw] " + (board ?? "?") + " " + line); return; }

        // Lines keyed by verb and pin go to their own handler.
        if (parts.Length >= 2)
        {
            if (_keyed.TryGetValue(parts[0] + " " + parts[1], out var k)) { k(line); return; }
            // A bare pin from a named board also matches a handler keyed by board/pin.
            if (!string.IsNullOrEmpty(board) &&
                _keyed.TryGetValue(parts[0] + " " + board + "/" + parts[1], out k)) { k(line); return; }
        }
        if (parts.Length < 3 || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return;
        Deliver(parts[0], parts[1], value);
        // A bare pin from a named board also reaches a channel bound as board/pin.
        if (!string.IsNullOrEmpty(board) && !parts[1].Contains('/')) Deliver(parts[0], board + "/" + parts[1], value);
    }

    private void Deliver(string verb, string pin, double value)
    {
        if (!_pins.TryGetValue(pin, out var onValue)) return;
        var pressed = verb.Equals("BTN", StringComparison.OrdinalIgnoreCase) && value > 0.5;
        onValue(value, pressed);
    }

    /// <summary>
    /// The BLE transport to use; a test assigns a simulated one here. When unset, the platform's
    /// <see cref="Ble.Transport"/> is resolved on demand.
    /// </summary>
    public IBleTransport? BleTransport { get; init; }
    private IBleTransport? Transport => BleTransport ?? Ble.Transport;

    private void EnsureSerial()
    {
        EnsureUsb();
        EnsureBle();
    }

    /// <summary>Start the BLE connection loop, if there is a transport and the loop is not running yet.</summary>
    public void EnsureBle()
    {
        if (_bleThread is not null || Transport is null) return;
        if (Environment.GetEnvironmentVariable("VELTEVIK_HW_BLE") == "0") return;
        lock (_bleGate)
        {
            if (_bleThread is not null) return;
            _bleThread = new Thread(BleLoop) { IsBackground = true, Name = "VELTEVIK hardware BLE" };
            _bleThread.Start();
        }
    }

    /// <summary>
    /// Add (or rename) a device given its address, and try it at once.
    /// </summary>
    public void AddBle(BleDeviceInfo device)
    {
        BleStore.Remember(device);
        _bleRetry.TryRemove(device.Id, out _);  // a named device is wanted now; first attempt is at once
        _bleFail.TryRemove(device.Id, out _);
        _bleFirstTry.TryRemove(device.Id, out _);
        EnsureBle();
        _bleWake.Set();
    }

    /// <summary>
    /// Stop connecting to a device and drop its link.
    /// </summary>
    public void ForgetBle(string id)
    {
        BleStore.Forget(id);
        _bleFail.TryRemove(id, out _);
        _bleFirstTry.TryRemove(id, out _);
        foreach (var board in _boards.ToArray())
            if (board.Ble is not null && board.Ble.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                board.Close();
    }

    /// <summary>Whether a device's link is up right now, so the cog shows who is actually talking.</summary>
    public bool BleConnected(string id) => _bleOpen.ContainsKey(id);

    /// <summary>How a device's link is getting on, for the cog to say about a board that is off.</summary>
    public BleStatus BleStatusOf(string id)
    {
        var reason = _bleFail.TryGetValue(id, out var fail) ? fail.Reason : null;
        var since = _bleFirstTry.TryGetValue(id, out var first) ? (DateTime?)first : null;
        var attempts = _bleFail.TryGetValue(id, out var n) ? n.Count : 0;
        return new(attempts, reason, since, BleLog.IsPaired(id));
    }

    /// <summary>
    /// Record one failed connection and say what it was and how long to leave it alone. The reason is
    /// the one the operating system gave for this attempt when it gave one, else
    /// <paramref name="fallback"/>.
    /// </summary>
    private void BleFailed(string id, string fallback)
    {
        var reason = BleLog.TakeWhy(id) ?? fallback;
        var n = _bleFail.AddOrUpdate(id, (1, reason), (_, o) => (o.Count + 1, reason)).Count;
        var wait = BleLog.RetryGap(BleRetry, n, reason);
        _bleRetry[id] = DateTime.UtcNow + wait;
        BleLog.Write($"connect {id}: failed (try {n}): {reason}; next try in {(int)wait.TotalSeconds} s");
    }

    /// <summary>
    /// Whether a connection attempt may go ahead now: never while the device is open, and not before
    /// its retry time.
    /// </summary>
    public static bool BleDue(bool open, DateTime? retryAt, DateTime now)
        => !open && (retryAt == null || now >= retryAt.Value);

    private void BleLoop()
    {
        while (true)
        {
            try
            {
                var transport = Transport;
                var now = DateTime.UtcNow;
                if (transport is not null)
                    foreach (var dev in BleStore.All())
                        if (BleDue(_bleOpen.ContainsKey(dev.Id),
                                   _bleRetry.TryGetValue(dev.Id, out var t) ? t : null, now))
                            BleConnect(transport, dev);
            }
            catch (Exception ex)
            {
                // A failed pass is logged and the loop goes on.
                BleLog.Write("bluetooth loop: " + ex.GetType().Name + " " + ex.Message);
                LaunchTimer.Log("BLE loop error: " + ex.GetType().Name + " " + ex.Message);
            }
            _bleWake.WaitOne(TimeSpan.FromSeconds(2));
        }
    }

    /// <summary>
    /// Connect and wire one saved device, giving the attempt at most <see cref="BleConnectLimit"/>.
    /// </summary>
    private void BleConnect(IBleTransport transport, BleDeviceInfo dev)
    {
        // The ceiling falls on every attempt, not only once one fails: an attempt that takes
        // minutes is a failure by any other name, and it passes none of these tests on the way.
        // Set optimistically, so that a connection that genuinely succeeds does not turn around
        // and retry itself after ten seconds.
        _bleRetry[dev.Id] = DateTime.UtcNow + BleRetry;
        _bleFirstTry.TryAdd(dev.Id, DateTime.UtcNow);
        BleLog.TakeWhy(dev.Id);   // a stale reason must not answer for this attempt

        IBleConnection? link = null;
        try
        {
            using var cancel = new CancellationTokenSource(BleConnectLimit);
            var attempt = transport.ConnectAsync(dev.Id, cancel.Token);
            if (!attempt.Wait(BleConnectLimit + TimeSpan.FromSeconds(2)))
            {
                // Abandoned rather than waited on, because this is a scan loop and the
                // next device is owed its turn. A link that completes after the timeout is
                // disposed here rather than left open: it carries no writes, and nothing
                // waits on it, so the board would simply never be used.
                attempt.ContinueWith(t => { try { t.Result?.Dispose(); } catch { } });
                BleFailed(dev.Id, "timed out after " + (int)BleConnectLimit.TotalSeconds + " s");
                return;
            }
            link = attempt.Result;
        }
        catch (Exception ex)
        {
            var cause = ex is AggregateException a ? a.InnerException ?? a : ex;
            BleFailed(dev.Id, cause is OperationCanceledException
                ? "timed out after " + (int)BleConnectLimit.TotalSeconds + " s"
                : cause.GetType().Name + ": " + cause.Message);
            return;
        }
        if (link == null || !link.Connected)
        {
            link?.Dispose();
            BleFailed(dev.Id, link == null ? "the controller did not answer"
                                           : "the link dropped while connecting");
            return;
        }
        _bleFail.TryRemove(dev.Id, out _);
        _bleFirstTry.TryRemove(dev.Id, out _);
        BleLog.Write($"connect {dev.Id}: connected");
        LaunchTimer.Log("BLE connected  " + dev.Id);
        var board = new HwClient(link) { Threaded = true };
        var lines = new BleLineReassembler();
        _bleOpen[dev.Id] = 0;
        // Notifications and disconnection arrive on platform threads; lines reach the bus
        // thread through the queue.
        link.Received += data =>
        {
            List<string> feed;
            lock (lines) feed = lines.Feed(data);
            foreach (var line in feed) _lines.Enqueue((board, line));
        };
        link.Disconnected += () =>
        {
            _bleOpen.TryRemove(dev.Id, out _);
            _bleRetry[dev.Id] = DateTime.UtcNow + BleRetry;
            BleLog.Write($"connect {dev.Id}: disconnected");
            LaunchTimer.Log("BLE disconnected  " + dev.Id);
            board.Close();
        };
        board.OnClosed = () => _bleOpen.TryRemove(dev.Id, out _);
        _connected.Enqueue(board);
    }

    public Action AttachUsbForTest(IBleConnection link, string usbPort)
    {
        // Channel + Received mirror BleConnect so Write/Send/Ble.Write reach this connection.
        var board = new HwClient(link, usbPort) { Threaded = true };
        var lines = new BleLineReassembler();
        link.Received += data =>
        {
            List<string> feed;
            lock (lines) feed = lines.Feed(data);
            foreach (var line in feed) _lines.Enqueue((board, line));
        };
        _connected.Enqueue(board);
        return board.Close;
    }

    public void EnsureUsb()
    {
        if (_usbThread is not null) return;
        if (!ScanUsb) return;  // this bus does not scan serial ports
        lock (_usbGate)
        {
            if (_usbThread is not null) return;
            if (Environment.GetEnvironmentVariable("VELTEVIK_HW_USB") == "0")
            {
                // Scanning is switched off, but the scan is still reported done, so nothing
                // waits on a scan that will never run.
                _usbThread = new Thread(() => { });
                SerialClaims.HardwareScanDone.Set();
                return;
            }
            _usbThread = new Thread(UsbLoop) { IsBackground = true, Name = "VELTEVIK hardware USB" };
            _usbThread.Start();
        }
    }

    private void UsbLoop()
    {
        var baud = int.TryParse(Environment.GetEnvironmentVariable("VELTEVIK_HW_BAUD"), out var b) && b > 0 ? b : 115200;
        while (true)
        {
            // Read each pass, as the port lists read it, so the two never disagree.
            var forced = Environment.GetEnvironmentVariable("VELTEVIK_HW_PORT")?.Trim() ?? "";
            try
            {
                var present = forced.Length > 0 ? [forced] : CandidatePorts();
                // Bluetooth serial ports are left out of the scan.
                if (forced.Length == 0)
                {
                    var bluetooth = BluetoothComPorts();
                    present.RemoveAll(bluetooth.Contains);
                }
                // A rejected port that is gone is forgotten, so whatever is plugged in there later is probed again.
                foreach (var port in _usbRejected.Keys.Where(k => !present.Contains(k, StringComparer.OrdinalIgnoreCase)).ToArray())
                    _usbRejected.TryRemove(port, out _);
                // Every port not yet open, rejected or claimed elsewhere is probed, all in parallel.
                Task.WaitAll(present
                    .Where(port => !_usbOpen.ContainsKey(port)
                                   && !_usbRejected.ContainsKey(port)
                                   && !SerialClaims.IsClaimedByOther(port, ClaimOwner))
                    .ToList()
                    .Select(port => Task.Run(() => Probe(port, baud, requireHello: forced.Length == 0))).ToArray());
            }
            catch { }
            // Tell anyone waiting that a scan pass has finished.
            SerialClaims.HardwareScanDone.Set();
            Thread.Sleep(3000);
        }
    }

    /// <summary>
    /// The serial ports Windows lists as Bluetooth links.
    /// </summary>
    private static HashSet<string> BluetoothComPorts()
    {
        var ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows()) return ours;
        try
        {
            foreach (var s in SerialPortList.List())
                if (s.Bluetooth) ours.Add(s.Port);
        }
        catch { }
        return ours;
    }

    private static List<string> CandidatePorts()
    {
        IEnumerable<string> all;
        if (OperatingSystem.IsWindows()) all = SerialPort.GetPortNames();
        else if (OperatingSystem.IsMacOS())
            all = DevFiles("cu.*").Where(n => BridgeHints.Any(h => n.Contains(h, StringComparison.OrdinalIgnoreCase))
                                              || n.Contains("usb", StringComparison.OrdinalIgnoreCase));
        else all = DevFiles("ttyUSB*").Concat(DevFiles("ttyACM*"));
        // Ports the program is told to use for something else are left alone.
        var skip = new[] { Environment.GetEnvironmentVariable("VELTEVIK_FI_PORT"), Environment.GetEnvironmentVariable("VELTEVIK_NICE_PORT") }
            .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!).ToArray();
        return all.Distinct(StringComparer.OrdinalIgnoreCase)
                   .Where(n => !skip.Any(k => SerialClaims.SameDevice(k, n)))
                   .OrderBy(n => BridgeHints.Any(h => n.Contains(h, StringComparison.OrdinalIgnoreCase)) ? 0 : 1)
                   .ThenBy(n => int.TryParse(new string(n.Where(char.IsDigit).ToArray()), out var d) ? d : int.MaxValue)
                   .ThenBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static IEnumerable<string> DevFiles(string pattern)
    {
        try { return Directory.GetFiles("/dev", pattern); } catch { return []; }
    }

    /// <summary>
    /// Probe one port and, when a board answers, open it as a client. Returns the board's name, or
    /// null when the port carries none of ours.
    /// </summary>
    private string? Probe(string name, int baud, bool requireHello)
    {
        // A port claimed elsewhere is left alone and tried again on a later scan.
        if (!SerialClaims.TryClaim(name, ClaimOwner)) return null;
        SerialPort? port = null;
        try
        {
            port = new SerialPort(name, baud)
            {
                Handshake = Handshake.None, DtrEnable = false, RtsEnable = false,
                ReadTimeout = 100, WriteTimeout = 500, NewLine = "\n", Encoding = Encoding.ASCII
            };
            port.Open();
            var buffer = new StringBuilder();
            var early = new List<string>();
            var open = port;
            var started = DateTime.UtcNow;
            if (requireHello && Converse(s => open.Write(s),
                    () => ReadLines(open, buffer),
                    () => DateTime.UtcNow - started, early) != ProbeResult.Board)
            {
                _usbRejected[name] = 0;  // greeted, but not as a board
                return null;             // the finally releases the port
            }
            // Ask who it is unless it has already said HELLO.
            var helloAt = early.FindIndex(l => l.StartsWith("HELLO ", StringComparison.OrdinalIgnoreCase));
            if (helloAt < 0) port.Write("WHO\n");
            var board = new HwClient(port, name) { Threaded = true };
            _usbOpen[name] = 0;
            _connected.Enqueue(board);
            foreach (var line in helloAt < 0 ? early : early.Skip(helloAt))
                _lines.Enqueue((board, line));
            var owned = port;
            port = null; // the reader thread owns it now
            new Thread(() => SerialReader(board, owned, buffer)) { IsBackground = true, Name = "VELTEVIK hardware " + name }.Start();
            var who = helloAt >= 0 ? HelloName(early[helloAt]) : "";
            return who.Length > 0 ? who : "ESP32";
        }
        catch { return null; }
        finally
        {
            // Released at once on any failure, or the next scan finds the port it just stopped with.
            if (port is not null) { try { port.Close(); } catch { } SerialClaims.Release(name, ClaimOwner); }
        }
    }

    /// <summary>
    /// Speak to a port until it has answered or the probe runs out of time.
    ///
    /// A board declares its name at once. A controller does not: it only ever answers a question, so
    /// after a moment of silence it is asked one.
    /// </summary>
    public static ProbeResult Converse(Action<string> write, Func<IEnumerable<string>> read,
        Func<TimeSpan> elapsed, List<string> early)
    {
        var asked = false;
        while (elapsed() < ProbeLimit)
        {
            if (!asked && elapsed() > HelloWait) { write("WHO\nPING\n"); asked = true; }
            early.AddRange(read());
            var verdict = ProbeVerdict(early);
            if (verdict != ProbeResult.Unknown) return verdict;
        }
        return ProbeVerdict(early);
    }

    /// <summary>
    /// What each named port carries: the board name, where one was found. A port already open is taken
    /// from what its board has said rather than probed again; the others are probed now, in parallel.
    /// </summary>
    public IReadOnlyDictionary<string, string> CheckPortsNow(IEnumerable<string> ports)
    {
        var found = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var baud = int.TryParse(Environment.GetEnvironmentVariable("VELTEVIK_HW_BAUD"), out var b) && b > 0 ? b : 115200;
        var controllers = UsbControllerPorts();
        var fresh = new List<string>();
        foreach (var port in ports.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (controllers.TryGetValue(port, out var held))
            {
                found[port] = held;
                continue;
            }
            // Open here or claimed elsewhere: left alone.
            if (_usbOpen.ContainsKey(port) || SerialClaims.IsClaimedByOther(port, ClaimOwner)) continue;
            _usbRejected.TryRemove(port, out _);
            fresh.Add(port);
        }
        Task.WaitAll(fresh.Select(port => Task.Run(() => { var who = Probe(port, baud, true); if (who is not null) found[port] = who; })).ToArray());
        return found;
    }

    /// <summary>
    /// What the lines a port sent add up to. A board answers for itself, at once; a controller only ever
    /// says PONG, which nothing else sends on a line of its own.
    /// </summary>
    public static ProbeResult ProbeVerdict(IEnumerable<string> lines)
    {
        var sawBoard = false;
        foreach (var line in lines)
        {
            if (line.Equals("HELLO NICE", StringComparison.OrdinalIgnoreCase)) return ProbeResult.Nice;
            if (line.StartsWith("HELLO ", StringComparison.OrdinalIgnoreCase)
                || line.Equals("PONG", StringComparison.OrdinalIgnoreCase)) sawBoard = true;
        }
        // Nothing heard yet is not a rejection.
        return sawBoard ? ProbeResult.Board : ProbeResult.Unknown;
    }

    private void SerialReader(HwClient board, SerialPort port, StringBuilder buffer)
    {
        var name = board.PortName;
        var quiet = DateTime.UtcNow;
        try
        {
            // IsOpen is not enough: on Windows an unplugged port can stay open for as long as something
            // holds the handle, so the port list is checked once a second as well.
            while (port.IsOpen)
            {
                var lines = ReadLines(port, buffer);
                // A port that turns out to carry the controller is rejected and let go.
                if (ProbeVerdict(lines) == ProbeResult.Nice)
                {
                    _usbRejected[name] = 0;
                    break;
                }
                foreach (var line in lines) _lines.Enqueue((board, line));
                if (DateTime.UtcNow - quiet < TimeSpan.FromSeconds(1)) continue;
                quiet = DateTime.UtcNow;
                if (!(OperatingSystem.IsWindows()
                    ? SerialPort.GetPortNames().Contains(name, StringComparer.OrdinalIgnoreCase)
                    : File.Exists(name))) break;
            }
        }
        catch { }
        finally { board.Close(); _usbOpen.TryRemove(name, out _); SerialClaims.Release(name, ClaimOwner); }
    }

    /// <summary>Only what has arrived, in case the board has not finished.</summary>
    private static List<string> ReadLines(SerialPort port, StringBuilder buffer)
    {
        var lines = new List<string>();
        string chunk;
        try { chunk = port.ReadExisting(); }
        catch (TimeoutException) { chunk = ""; }
        if (chunk.Length == 0) { Thread.Sleep(20); return lines; }
        buffer.Append(chunk);
        while (true)
        {
            var text = buffer.ToString();
            var i = text.IndexOf('\n');
            if (i < 0) break;
            var line = text.Substring(0, i).Trim('\r', ' ', '\0');
            buffer.Remove(0, i + 1);
            if (line.Length > 0) lines.Add(line);
        }
        if (buffer.Length > 512) buffer.Clear();  // no line ending in sight: drop what piled up
        return lines;
    }

    // ---------------------------------------------------------------- Wi-Fi (listening board)
    //
    // With VELTEVIK_HW_WIFI=1 the bus listens for boards on WifiPort (VELTEVIK_HW_WIFI_PORT picks another)
    // and also connects out to the board host.

    /// <summary>Listen for the gateway board. Once; the listener stays up with the process.</summary>
    private void EnsureWifi()
    {
        if (_wifi is not null || _wifiOff) return;
        if (!WifiEnabled) { _wifiOff = true; return; }  // not a gateway: never own a listener
        var port = int.TryParse(Environment.GetEnvironmentVariable("VELTEVIK_HW_WIFI_PORT"), out var p) ? p : WifiPort;
        try { _wifi = new TcpListener(System.Net.IPAddress.Any, port); _wifi.Start(); }
        catch { _wifi = null; _wifiOff = true; }   // port in use elsewhere: cannot open, this process never will own it
    }

    /// <param name="board">Addressee; empty sends to every board.</param>
    private void Send(string board, string text)
    {
        // Boards another link already serves are skipped.
        foreach (var c in _boards.ToArray())
            if ((string.IsNullOrEmpty(board) || c.Name.Equals(board, StringComparison.OrdinalIgnoreCase)) && !Shadowed(c))
                Write(c, text);
    }

    private static void Write(HwClient client, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        lock (client.WriteLock)
        {
            var ble = client.Ble;
            if (ble is not null)
            {
                // Bounded: once the backlog is full, new frames are dropped rather than queued.
                if (Interlocked.Increment(ref client.BlePending) > MaxBleBacklog) { Interlocked.Decrement(ref client.BlePending); return; }
                client.BleTail = client.BleTail.ContinueWith(_ =>
                {
                    // No onward writes once it has failed: each one waits out the full limit, so they
                    // would go back to back and re-freeze the thing this was written to keep off the caller.
                    try { if (client.Connected) BleSend(client, ble, bytes); }
                    finally { Interlocked.Decrement(ref client.BlePending); }
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
                return;
            }
            try
            {
                var serial = client.Serial;
                if (serial is not null) serial.Write(bytes, 0, bytes.Length);
                else client.Tcp?.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch { client.Close(); }
        }
    }

    /// <summary>
    /// Send one frame as BLE packets no wider than the link allows, off the caller. A write the
    /// platform never completes stalls only this link's queue, and only for <see cref="BleWriteLimit"/>.
    /// </summary>
    private static void BleSend(HwClient client, IBleConnection ble, byte[] bytes)
    {
        try
        {
            foreach (var chunk in Ble.Chunks(bytes, ble.MaxWrite))
            {
                if (!Task.Run(() => ble.WriteAsync(chunk)).Wait(BleWriteLimit))
                    throw new IOException("BLE write timeout");
            }
        }
        catch { client.Close(); }
    }

    /// <summary>"board/pin" → ("board", "pin"); unqualified → (null, "pin").</summary>
    private static (string? Board, string Pin) Split(string pin)
    {
        var slash = pin.IndexOf('/');
        return slash <= 0 ? (null, pin) : (pin[..slash], pin[(slash + 1)..]);
    }
}
