using System.Globalization;
using System.Linq;
using SkiaSharp;

namespace InstrumentStudio.Core;

/// <summary>Puts the designer's running window on a 320x240 touch screen (the CYD's own protocol).
/// Each frame is diffed against the one on the board, the changed rectangles go out as JPEG
/// windows, and the bytes in flight are paced by the board's own FOK/FERR replies.
///
/// <para>The link starts at 115200 and negotiates the wanted rate with the board (BAUD, then
/// BAUD OK on the new rate); a refusal by either end leaves the link at 115200.</para></summary>
public sealed class CydStreamer : IDisposable
{
    public const string EnvBoard = "VELTEVIK_CYD_STREAM"; // e.g. CYD; off when unset
    public const string EnvBaud = "VELTEVIK_CYD_BAUD";    // optional, default 2000000
    public const string EnvQuality = "VELTEVIK_CYD_QUALITY";
    public const int BootBaud = 115200;
    private readonly AutoResetEvent _wake = new(false);
    private readonly HardwareBus _bus;
    private readonly string _board;
    private readonly int _wantBaud;
    private readonly int _quality;
    private readonly Action<double, double, bool> _pointer;
    private readonly Thread _thread;
    private readonly object _gate = new();
    private readonly Queue<int> _pending = new(); // sizes of windows handed to the board
    private volatile int _linkBaud = BootBaud;     // what the board's serial port is set to
    private SKBitmap? _latest;
    private CydFit _fit;
    private volatile bool _stop;
    private int _inFlight;
    private const int WindowBytes = 1024 * 12;
    private const int MaxFps = 30;
    private volatile bool _resend;
    private volatile int _baudAgreed;
    private volatile bool _negotiated;
    private bool _touchDown;

    public int LinkBaud => _linkBaud;
    public long FramesSent { get; private set; }
    public long BytesSent { get; private set; }

    public CydStreamer(HardwareBus bus, string board, int baud, int quality,
        Action<double, double, bool> pointer)
    {
        _bus = bus;
        _board = board;
        _wantBaud = Math.Clamp(baud, BootBaud, 2_000_000);
        _quality = Math.Clamp(quality, 1, 100);
        _pointer = pointer;
        _bus.LineHeard += OnLine;
        _thread = new Thread(Loop) { IsBackground = true, Name = "veltevik-cyd-stream" };
        _thread.Start();
    }

    /// <summary>Starts streaming when <see cref="EnvBoard"/> names an attached board, or returns
    /// null otherwise.</summary>
    public static CydStreamer? FromEnvironment(HardwareBus bus, Action<double, double, bool> pointer)
    {
        string? board = Environment.GetEnvironmentVariable(EnvBoard);
        if (string.IsNullOrWhiteSpace(board)) return null;
        int baud = int.TryParse(Environment.GetEnvironmentVariable(EnvBaud), out int b) ? b : 2_000_000;
        int quality = int.TryParse(Environment.GetEnvironmentVariable(EnvQuality), out int q) ? q : 70;
        Console.WriteLine($"[cyd] streaming to {board.Trim()} at up to {baud} baud");
        return new CydStreamer(bus, board.Trim(), baud, quality, pointer);
    }

    /// <summary>Hands over the newest frame; a slower board simply drops frames meanwhile.</summary>
    public void Offer(SKBitmap frame)
    {
        if (_stop) return;
        CydFit fit = CydFit.For(frame.Width, frame.Height);
        var fitted = new SKBitmap(320, 240, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(fitted))
        using (var paint = new SKPaint { FilterQuality = SKFilterQuality.Medium, IsAntialias = true })
        {
            canvas.Clear(SKColors.Black);
            canvas.DrawBitmap(frame, fit.Dest, paint);
        }
        lock (_gate)
        {
            _latest?.Dispose();
            _latest = fitted;
            _fit = fit;
        }
        _wake.Set();
    }

    private void OnLine(string board, string line)
    {
        if (!board.Equals(_board, StringComparison.OrdinalIgnoreCase)) return;
        if (line.StartsWith("FOK", StringComparison.Ordinal)
            || line.StartsWith("FERR", StringComparison.Ordinal))
        {
            lock (_pending)
            {   // the reply answers the oldest window this board holds
                if (_pending.Count > 0) _inFlight -= _pending.Dequeue();
            }
            if (line[1] == 'E') _resend = true; // the framebuffer is unknown after an error
            _wake.Set();
        }
        else if (line.StartsWith("BAUD OK ", StringComparison.Ordinal)
            && int.TryParse(line[8..], out int agreed))
        {
            _baudAgreed = agreed; // the board's own rate after the switch
            _wake.Set();
        }
        else if (line.StartsWith("BAUD FALLBACK", StringComparison.Ordinal))
        {
            // the board is back at BootBaud; the next frame goes out at BootBaud again
            Reset();
            return;
        }
        else if (line.StartsWith("HELLO ", StringComparison.Ordinal))
        {   // the board lost her framebuffer somehow: start over from nothing
            _linkBaud = _bus.BaudOf(_board) ?? BootBaud;
            _negotiated = false;
            _resend = true;
            lock (_pending) { _pending.Clear(); _inFlight = 0; }
            _wake.Set();
        }
        else if (line.StartsWith("TCH ", StringComparison.Ordinal)) Touch(line);
    }

    /// <summary>Drops back to the safe speed when something says the fast one is gone.</summary>
    private void Reset()
    {
        if (_linkBaud != BootBaud) _bus.SetBaud(_board, BootBaud);
        _linkBaud = BootBaud;
        _negotiated = false;
        _resend = true;
        lock (_pending) { _pending.Clear(); _inFlight = 0; }
    }

    private void Touch(string line)
    {
        // TCH <down|up|move> <sx> <sy>, mapped back through the current fit
        string[] f = line.Split(' ');
        if (f.Length < 4 || !int.TryParse(f[2], out int sx) || !int.TryParse(f[3], out int sy)) return;
        CydFit fit;
        lock (_gate) fit = _fit;
        var p = fit.ToNormal(sx, sy);
        if (f[1] == "down" && p is { } pp) { _touchDown = true; _pointer(pp.X, pp.Y, true); }
        else if (f[1] == "up" && _touchDown) { _touchDown = false; var up = p ?? (0.5, 0.5); _pointer(up.X, up.Y, false); }
    }

    private void Negotiate()
    {
        _negotiated = true;
        if (_linkBaud == _wantBaud) return;
        _baudAgreed = 0;
        _bus.SendLine(_board, $"BAUD {_wantBaud.ToString(CultureInfo.InvariantCulture)}");
        // The board must agree to the same value and the computer must accept the port at the
        // new rate; if either says no, the link stays put.
        long cut = Environment.TickCount64 + 1500;
        while (_baudAgreed == 0 && Environment.TickCount64 < cut && !_stop) _wake.WaitOne(50);
        if (_baudAgreed != _wantBaud) { Console.WriteLine("[cyd] board did not agree to a faster link; staying at 115200"); return; }
        Thread.Sleep(40); // after OK: give the board time to switch
        if (_bus.SetBaud(_board, _wantBaud))
        {
            _linkBaud = _wantBaud;
            _bus.SendLine(_board, "PING"); // confirm the board is listening at the new rate
            Console.WriteLine($"[cyd] link at {_wantBaud} baud");
        }
        else Console.WriteLine("[cyd] this computer refused the faster speed; the board returns to 115200 in 2 s");
    }

    private void Loop()
    {
        uint[] lastSent = Array.Empty<uint>();
        long lastSentAt = 0;
        while (!_stop)
        {
            _wake.WaitOne(200);
            if (_stop) break;
            // At most one frame per 33 ms; a frame held back stays offered (or is replaced by a
            // newer one) and is diffed against lastSent, the frame actually on the board.
            if (Environment.TickCount64 - lastSentAt < 33) { Thread.Sleep(5); _wake.Set(); continue; }
            SKBitmap? f;
            lock (_gate) { f = _latest; _latest = null; }
            if (f is null) continue;
            using (f)
            {
                try
                {
                    // ask the bus which speed the port is at; no answer means the board is gone
                    int? heard = _bus.BaudOf(_board);
                    if (heard is not int h) { _negotiated = false; _resend = true; continue; }
                    _linkBaud = h;
                    if (!_negotiated) Negotiate(); // once per board HELLO, only on a faster link
                    if (_resend) { lastSent = Array.Empty<uint>(); _resend = false; }
                    var px = f.Pixels;
                    var now = px.Select(c => (uint)c).ToArray();
                    // 16x12 tiles
                    var rects = DirtyRects.Diff(lastSent, now, 320, 240, 16, 12);
                    if (rects.Count == 0) continue;
                    bool all = true;
                    foreach (PatchRect r in rects) all &= SendRect(f, r, _quality);
                    lastSent = all ? now : Array.Empty<uint>(); // a failed send is resent whole
                    lastSentAt = Environment.TickCount64;   // the 33 ms hold starts after the air time
                }
                catch (Exception ex) { Console.WriteLine($"[cyd] {ex.Message}"); lastSent = Array.Empty<uint>(); }
            }
        }
    }

    private bool SendRect(SKBitmap frame, PatchRect r, int quality)
    {
        using var sub = new SKBitmap();
        if (!frame.ExtractSubset(sub, new SKRectI(r.X, r.Y, r.Right, r.Bottom))) return false;
        using var image = SKImage.FromBitmap(sub);
        using SKData data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
        if (data.Size > 49_152)
        {   // too large for one window: split along the rows and encode each half on its own;
            // below 32 rows a half cannot shrink by splitting, so quality drops one step instead
            if (r.H >= 32)
            {
                bool a = SendRect(frame, r with { H = r.H / 2 }, quality);
                return a & SendRect(frame, new PatchRect(r.X, r.Y + r.H / 2, r.W, r.H - r.H / 2), quality);
            }
            return quality > MaxFps && SendRect(frame, r, quality - 20);
        }
        byte[] msg = CydFrame.Build(r, data.AsSpan());
        // Wait until the board has room for this window; no reply within a full window's air time
        // plus a second means the board has gone quiet.
        long by = Environment.TickCount64 + 1000 + (long)(CydFrame.WireSeconds(WindowBytes, _linkBaud) * 1000);
        while (Volatile.Read(ref _inFlight) > 0 && Volatile.Read(ref _inFlight) + msg.Length > WindowBytes)
        {
            if (_stop) return false;
            if (Environment.TickCount64 > by)
            {   // no ' FOK' for a full serial window: the board is gone quiet, not slow — forget the
                // frame rather than write into a link nothing answers on
                Console.WriteLine("[cyd] no answer from the board; resending the screen");
                Reset();
                return false;
            }
            _wake.WaitOne(10);
        }
        if (!_bus.SendBytes(_board, msg)) return false;
        lock (_pending) { _pending.Enqueue(msg.Length); _inFlight += msg.Length; }
        FramesSent++;
        BytesSent += msg.Length;
        return true;
    }

    public void Dispose()
    {
        _stop = true;
        _bus.LineHeard -= OnLine;
        _wake.Set();
        _thread.Join(1000);
        lock (_gate) { _latest?.Dispose(); _latest = null; }
    }
}
