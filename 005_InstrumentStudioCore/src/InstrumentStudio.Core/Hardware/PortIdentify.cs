namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// What identifying a serial port found out: the board's prefix, its
/// channel and firmware, or a note when the port could not be opened.
/// </summary>
public sealed record PortIdentity(string Port, string? Prefix, string? Channel,
                                  string? Firmware, string? Note = null)
{
    public bool IsVeltevik => Prefix != null;
    public bool IsNice => string.Equals(Prefix, "NICE", StringComparison.OrdinalIgnoreCase);

    /// <summary>The catalog device this identity names: the NICE board, or
    /// the board with the same prefix; else null.</summary>
    public AddDeviceBoard? Device => Prefix is null ? null
        : IsNice ? AddDeviceCatalog.All.First(b => b.Nice)
        : AddDeviceCatalog.All.FirstOrDefault(b => !b.Nice
            && b.Prefix.Equals(Prefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>The identify row: device name, channel and firmware, or the note.</summary>
    public string Summary => Note ?? (IsVeltevik
        ? (Device?.Name ?? Prefix)
          + (string.IsNullOrEmpty(Channel) ? "" : ", channel " + Channel)
          + (string.IsNullOrEmpty(Firmware) ? "" : " (firmware " + Firmware + ")")
        : "no Studio firmware");
}

/// <summary>
/// Hardware identification of serial ports. Sends WHO to each port and
/// parses the reply; when no VELTEVIK reply comes, reopens the port with a reset
/// to catch the board's boot announcement.
/// </summary>
public static class PortIdentify
{
    /// <summary>How long to listen for a reply, and for a boot announcement after a reset.</summary>
    public static readonly TimeSpan Quick = TimeSpan.FromMilliseconds(900);
    public static readonly TimeSpan Boot  = TimeSpan.FromMilliseconds(2600);

    /// <summary>Bluetooth ports and ports the app has in use are never probed.</summary>
    public static bool ShouldProbe(SerialPortInfo p, Func<string, bool> inUse)
        => !p.Bluetooth && !inUse(p.Port);

    /// <summary>A real serial identification channel; with reset, DTR is raised
    /// on open so the board restarts and announces itself.</summary>
    private sealed class SerialIdentifyPort : IIdentifyPort, IDisposable
    {
        private readonly System.IO.Ports.SerialPort _sp;
        public SerialIdentifyPort(string port, bool reset)
        {
            _sp = new System.IO.Ports.SerialPort(port, 115200)
            { NewLine = "\n", ReadTimeout = 100, WriteTimeout = 300,
              DtrEnable = reset, RtsEnable = false };
            _sp.Open();
        }
        public void Write(string text) => _sp.Write(text);
        public string ReadExisting() => _sp.ReadExisting();
        public void Dispose()
        {
            try { _sp.Close(); } catch { }
            _sp.Dispose();
        }
    }

    /// <summary>Parse the lines gathered while probing a port.</summary>
    public static PortIdentity Parse(string port, IEnumerable<string> lines)
    {
        string? prefix = null, mac = null, fw = null;
        foreach (var raw in lines)
        {
            var line = raw.Trim('\r', ' ');
            var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) continue;
            switch (t[0].ToUpperInvariant())
            {
                case "HELLO":
                    if (t.Length >= 3 && t[2].StartsWith("veltevik-", StringComparison.OrdinalIgnoreCase) && fw == null)
                        fw = t[2];
                    if (VeltevikProtocol.ParseId(line) is var (hp, hm))
                    {
                        prefix ??= hp;
                        mac ??= hm;
                    }
                    else if (fw != null && fw.StartsWith("veltevik-esp32", StringComparison.OrdinalIgnoreCase) && prefix == null)
                        prefix = "ESP32";
                    else if (t.Length >= 2 && t[1].Equals("ESP32", StringComparison.OrdinalIgnoreCase) && prefix == null)
                        prefix = "ESP32";
                    break;
                case "ID": {
                    if (VeltevikProtocol.ParseId(line) is var (ip, mc))
                    { prefix ??= ip; if (string.IsNullOrEmpty(mac)) mac = mc; }
                    break;
                }
                case "INFO":
                    // INFO NICE FW <fw>: the firmware comes from here.
                    if (t.Length >= 4 && t[1].Equals("NICE", StringComparison.OrdinalIgnoreCase)
                        && t[2].Equals("FW", StringComparison.OrdinalIgnoreCase))
                        fw = t[3];
                    break;
            }
        }
        // A NICE board reports no channel.
        if (prefix != null && prefix.Equals("NICE", StringComparison.OrdinalIgnoreCase)) mac = "";
        return new PortIdentity(port, prefix, mac, fw);
    }

    /// <summary>Identify one port, sending WHO until a reply lands. When no VELTEVIK
    /// reply comes and the port is not an ESP32, reopen it with a reset and
    /// read the boot announcement.</summary>
    public static async Task<PortIdentity> AskAsync(string port,
        Func<string, bool, IIdentifyPort> open, bool esp32 = false,
        TimeSpan? quick = null, TimeSpan? boot = null,
        CancellationToken cancel = default)
    {
        try
        {
            using (var p = open(port, false))
            {
                var lines = await Converse(p, quick ?? Quick, cancel);
                var id0 = Parse(port, lines);
                if (id0.IsVeltevik || esp32 || cancel.IsCancellationRequested)
                    return id0;
            }
            using (var p = open(port, true))
            {
                var lines = await Converse(p, boot ?? Boot, cancel);
                return Parse(port, lines);
            }
        }
        catch (Exception ex) // port busy / gone
        {
            return new PortIdentity(port, null, null, null, "could not open (" + ex.GetType().Name.Replace("Exception", "") + ")");
        }
    }

    /// <summary>Identify the given serial ports concurrently. Ports in use by
    /// the app and Bluetooth ports are skipped. Cancelable. A known port keeps
    /// its carried-over result and is not probed again.</summary>
    public static async Task<IReadOnlyDictionary<string, PortIdentity>> IdentifyAllAsync(
        IEnumerable<SerialPortInfo> ports, Func<string, bool> inUse,
        IReadOnlyDictionary<string, PortIdentity>? known,
        Func<string, bool, IIdentifyPort> open,
        TimeSpan? quick = null, TimeSpan? boot = null,
        CancellationToken cancel = default)
    {
        var result = new Dictionary<string, PortIdentity>(StringComparer.OrdinalIgnoreCase);
        var todo = new List<SerialPortInfo>();
        foreach (var p in ports)
        {
            if (known != null && known.TryGetValue(p.Port, out var carried)) result[p.Port] = carried;
            else if (ShouldProbe(p, inUse)) todo.Add(p);
        }
        var all = await Task.WhenAll(todo.Select(p =>
            Task.Run(() => AskAsync(p.Port, open, quick: quick, boot: boot, cancel: cancel))));
        foreach (var id in all) result[id.Port] = id;
        return result;
    }

    /// <summary>WHO conversation for one identity transport. Send WHO every
    /// 400 ms until a HELLO line arrives, then keep reading for a short quiet
    /// window, never past the total limit.</summary>
    public static async Task<List<string>> Converse(IIdentifyPort port, TimeSpan limit,
                                                    CancellationToken cancel = default)
    {
        var lines = new List<string>();
        var buf = "";
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var nextWho = TimeSpan.Zero;
        TimeSpan? until = null;
        while (sw.Elapsed < (until ?? limit) && !cancel.IsCancellationRequested)
        {
            if (until == null && sw.Elapsed >= nextWho)
            { try { port.Write("WHO\n"); } catch { } nextWho = sw.Elapsed + TimeSpan.FromMilliseconds(400); }
            try { buf += port.ReadExisting(); } catch { }
            int nl;
            while ((nl = buf.IndexOf('\n')) >= 0)
            {
                var line = buf[..nl].Trim('\r', ' ');
                buf = buf[(nl + 1)..];
                if (line.Length == 0) continue;
                lines.Add(line);
                if (until == null && line.StartsWith("HELLO ", StringComparison.OrdinalIgnoreCase))
                    until = sw.Elapsed + TimeSpan.FromMilliseconds(300);
            }
            await Task.Delay(40);
        }
        return lines;
    }

    /// <summary>The "port — identity" string a port shows as, everywhere it's shown.</summary>
    public static string Label(string port, PortIdentity? id)
        => id == null ? port : port + " — " + id.Summary;

    /// <summary>Which single device a set of identifications points at — the one
    /// a newly wired port most plausibly is; null when ambiguous or nothing found.</summary>
    public static AddDeviceBoard? SuggestDevice(IEnumerable<PortIdentity> found)
    {
        var ds = found.Select(f => f.Device).Where(d => d != null).Distinct().ToList();
        return ds.Count == 1 ? ds[0] : null;
    }

    /// <summary>The host's identification channel — real serial.</summary>
    public static IIdentifyPort OpenSerial(string port, bool reset) => new SerialIdentifyPort(port, reset);
}

/// <summary>Hints about what is connected to a port.</summary>
public sealed record PortHints(string? ForController, string? LastFlashed,
                               string? LastVeltevik, string? Fresh = null);
