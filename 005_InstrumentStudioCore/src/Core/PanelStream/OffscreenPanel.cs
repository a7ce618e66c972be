using InstrumentStudio.Core.Panel;
using SkiaSharp;

namespace InstrumentStudio.Core.PanelStream;

/// <summary>
/// A panel that renders off-screen on its own thread and publishes the result as NV12 for encoding.
/// </summary>
public sealed class OffscreenPanel : IDisposable
{
    private readonly SimBus _bus;
    private readonly bool _ownBus;
    private PanelRuntime _runtime;

    private readonly StreamDiagnostics _diagnostics;
    private byte[]? _lastNv12;
    private byte[]? _convert;
    private readonly LatestFrame<Nv12Picture> _frames = new();
    private readonly System.Collections.Concurrent.ConcurrentQueue<Action> _inbox = new();
    private readonly StreamInput _input = new();
    private readonly object _state = new();

    /// <summary>
    /// The owner the capture windows are acquired and released under. It is unique per panel so several panels
    /// on one machine never share a window.
    /// </summary>
    private readonly string _captureOwner = "stream-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Tracks which capture images changed since the last tick, so a new one forces a redraw.
    /// </summary>
    private readonly CaptureFrameWatch _captureWatch = new();

    private readonly PanelMockFeed _mockFeed = new();
    private readonly int _fps;
    private int _force;
    private int _reportedScripts;
    private int _nv12Allocated;

    /// <summary>
    /// Canvases of the Nv12 picture recycling between renders. Only two are ever in flight, one with the encoder
    /// and one unread in the slot, so anything beyond four is not recycling and is left to the collector.
    /// </summary>
    private readonly Stack<byte[]> _freeNv12 = new();

    private SKBitmap? _bgra;

    /// <summary>
    /// The panel composited at its full Display geometry before being fitted down. Null when the panel needs
    /// nothing but the one frame, so the common case keeps a single composite and no copy.
    /// </summary>
    private SKBitmap? _full;

    /// <summary>The design-to-frame mapping to hand the stream, which fits a non-uniform panel wholly inside the
    /// frame and so matches neither the full render nor this frame's own size.</summary>
    private DesignLetterbox _box;

    /// <param name="scale">
    /// The scale one composite runs at, above 0 and at most 1.
    /// </param>
    /// <param name="bus">The data the panel reads. When null the panel owns one to the simulator's plugin, which
    /// is its headless default; when supplied it is shared with whatever renders this panel elsewhere and must
    /// outlive it.</param>
    public OffscreenPanel(PanelDocument document, SimBus? bus, int width, int height, int framesPerSecond = 30, StreamDiagnostics? diagnostics = null, double scale = 1.0)
    {
        StreamFormats.RequireEven(width, height);
        if (!(scale > 0) || !(scale <= 1))
        {
            throw new ArgumentOutOfRangeException(nameof(scale), "The stream scale is above 0 and at most 1.");
        }
        Scale = scale;
        if (framesPerSecond is < 1 or > 30)
        {
            throw new ArgumentOutOfRangeException(nameof(framesPerSecond), "The stream cap is 30 frames per second.");
        }
        Width = width;
        Height = height;
        _fps = framesPerSecond;
        _ownBus = bus == null;
        _bus = bus ?? new XPlanePluginBus();
        _runtime = new PanelRuntime(document, _bus) { LiveDocument = document };
        _diagnostics = diagnostics ?? new StreamDiagnostics();
    }

    public PanelDocument Document => _runtime.Document;
    public int Width { get; }
    public int Height { get; }

    /// <summary>NV12 canvases ever allocated. Reported as a standing figure so a worker that keeps allocating
    /// shows here without reading out a whole loop.</summary>
    public int Nv12Allocated => _nv12Allocated;

    /// <summary>The scale the panel composites at, as a fraction of the frame. Translates pointer input back to
    /// its own design coordinates.</summary>
    public double Scale { get; }
    public StreamDiagnostics Diagnostics => _diagnostics;
    public LatestFrame<Nv12Picture> Frames => _frames;
    public bool Running => _thread != null;

    /// <summary>
    /// Offers a mailbox value batch without blocking and posts one drain only for a fresh offer. The sim poll must
    /// never wait, in particular never on this panel marshalling back to that poll.
    /// </summary>
    public void FeedMock(IReadOnlyList<KeyValuePair<string, object>> batch)
    {
        if (_mockFeed.Offer(batch))
        {
            Post(DrainMock);
        }
    }

    public void ClearMock()
    {
        if (_mockFeed.OfferClear())
        {
            Post(DrainMock);
        }
    }

    private void DrainMock()
    {
        try
        {
            _mockFeed.Drain(_bus);
        }
        catch (Exception ex)
        {
            _diagnostics.EncoderError = _diagnostics.EncoderError.Length > 0 ? _diagnostics.EncoderError : "mock feed: " + ex.Message;
        }
    }

    /// <summary>Forces the next render regardless of whether any value changed, so a keyframe request is honoured
    /// on a static scene. Safe from any thread.</summary>
    public void RequestFrame() => Interlocked.Exchange(ref _force, 1);

    /// <summary>Runs the work on the stream thread, the only one that touches the runtime. Run inline while that
    /// thread is not running, so the runtime stays editable between start and the first frame.</summary>
    public void Post(Action work)
    {
        if (work == null)
        {
            throw new ArgumentNullException(nameof(work));
        }
        if (_thread == null || Thread.CurrentThread == _thread)
        {
            work();
            return;
        }
        _inbox.Enqueue(work);
    }

    /// <summary>Every touch that reached the panel, whatever its source.</summary>
    public Action<string>? TouchLog { get; set; }

    /// <summary>Applies a viewer command on the stream thread and reports the touch it made.</summary>
    public void PostCommand(StreamCommand frameCommand) => Post(() =>
    {
        // A pointer on a letterboxed frame maps back into the panel's own design space first, so the click lands
        // where the pilot saw it.
        StreamCommand command;
        if (frameCommand.Kind == "pointer" && _box.Scale > 0)
        {
            var (dx, dy) = _box.ToDesign(frameCommand.X, frameCommand.Y);
            command = new StreamCommand
            {
                Kind = frameCommand.Kind,
                X = dx,
                Y = dy,
                Down = frameCommand.Down,
                Instance = frameCommand.Instance,
                Control = frameCommand.Control,
                Knob = frameCommand.Knob,
                Value = frameCommand.Value,
            };
        }
        else
        {
            command = frameCommand.Unscaled(Scale);
        }
        bool accepted = _input.Apply(_runtime, command, _diagnostics);
        string hit = command.Kind == "pointer" ? _runtime.TouchHit(command.X, command.Y) : "";
        try
        {
            TouchLog?.Invoke(StreamTouch.Line(command, string.IsNullOrEmpty(hit) ? null : hit, accepted));
        }
        catch
        {
            // The log is a report of what arrived; a write that fails must not end the session.
        }
    });

    /// <summary>Puts back every control this panel changed on behalf of the remote client. Called on disconnect
    /// and at shutdown, so a stale viewer cannot leave the instrument driven by a panel nobody shows.</summary>
    public void ReleaseHeldInput() => Post(() => _input.Release(_runtime, _diagnostics));

    /// <summary>Reads a value off the stream thread, the only one that may touch the runtime. A handle made on
    /// another thread races the renderer's own access, and the failure is a crash rather than an error. Runs
    /// inline while the stream is not running, so a caller can read before the first frame.</summary>
    public T Query<T>(Func<PanelRuntime, T> read)
    {
        T value = default!;
        Exception? error = null;
        using var done = new ManualResetEventSlim(false);
        Post(() =>
        {
            try
            {
                value = read(_runtime);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                done.Set();
            }
        });
        var thread = _thread;
        if (thread != null && Thread.CurrentThread != thread)
        {
            while (!done.Wait(20))
            {
                if (!thread.IsAlive && (_thread == null || _thread == thread))
                {
                    while (_inbox.TryDequeue(out Action? work))
                    {
                        work();
                    }
                }
            }
        }
        if (error != null)
        {
            throw error;
        }
        return value;
    }

    /// <summary>
    /// Replaces the document the panel renders from, on the stream thread and at the next frame boundary, so an
    /// edit to the file appears without ending the stream.
    /// </summary>
    public void ReplaceDocument(PanelDocument document)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }
        Post(() =>
        {
            foreach (WindowCaptureLayer cap in _runtime.Document.Captures ?? new List<WindowCaptureLayer>())
            {
                PopoutCaptureHub.Release(_captureOwner, cap.Id);
            }
            _runtime.Dispose();
            _runtime = new PanelRuntime(document, _bus) { LiveDocument = document };
            _lastNv12 = null;
            _bgra?.Dispose();
            _bgra = null;
            _full?.Dispose();
            _full = null;
            Interlocked.Exchange(ref _force, 1);
            foreach (WindowCaptureLayer cap in document.Captures ?? new List<WindowCaptureLayer>())
            {
                PopoutCaptureHub.Acquire(_captureOwner, cap.Id);
            }
        });
    }

    public void Start()
    {
        lock (_state)
        {
            if (_thread != null)
            {
                return;
            }
            _stop = false;
            _thread = new Thread(Loop) { IsBackground = true, Name = "veltevik-offscreen-panel" };
            _thread.Start();
            NiceChannels.Activate(this, _runtime.Document.Hardware.EffectiveNiceChannel);
            foreach (WindowCaptureLayer cap in _runtime.Document.Captures ?? new List<WindowCaptureLayer>())
            {
                PopoutCaptureHub.Acquire(_captureOwner, cap.Id);
            }
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_state)
        {
            _stop = true;
            thread = _thread;
        }
        thread?.Join(TimeSpan.FromSeconds(2));
        lock (_state)
        {
            _thread = null;
        }
    }

    private volatile bool _stop;
    private long _sequence;
    private Thread? _thread;

    /// <summary>
    /// Renders one frame synchronously. Only the stream thread may call it.
    ///
    /// <para>This is the unit tested directly, because the worker loop around it adapts to real time and cannot be
    /// driven to an exact count.</para>
    /// </summary>
    public unsafe void TickOnce()
    {
        if (_thread != null && Thread.CurrentThread != _thread)
        {
            throw new InvalidOperationException("The panel runtime is owned by its stream thread.");
        }

        while (_inbox.TryDequeue(out Action? work))
        {
            work();
        }

        using (NiceChannels.Pumping(this))
        {
            if (Live.Nice.Pump())
            {
                RequestFrame();
            }
        }

        var renderClock = System.Diagnostics.Stopwatch.StartNew();
        _runtime.Pump();
        ReportScripts();

        var dirty = _runtime.TakeDirtyRects();
        bool forced = Interlocked.Exchange(ref _force, 0) == 1;
        var captures = _runtime.Document.Captures ?? new List<WindowCaptureLayer>();
        if (captures.Count > 0)
        {
            PopoutCaptureHub.PumpStops();
            PopoutCaptureHub.Sync(captures);
        }

        // A capture layer's new image has to force a redraw, or a read-only window shows the previous picture
        // until something else changes.
        var captureDirty = new List<SKRectI>();
        if (captures.Count > 0)
        {
            _captureWatch.NoteAdopted(captures);
            _captureWatch.Collect(captures, captureDirty);
        }

        if (_bgra != null && dirty.Count == 0 && captureDirty.Count == 0 && !forced)
        {
            renderClock.Stop();
            // Nothing changed: the last picture is offered again only while the slot is empty.
            if (_lastNv12 != null && !_frames.Pending)
            {
                Publish(_lastNv12, repeated: true);
            }
            return;
        }

        EnsureBitmap();
        if (_full == null)
        {
            _box = new DesignLetterbox(0, 0, Width, Height, 1);
            using var canvas = new SKCanvas(_bgra!);
            canvas.Clear(new SKColor(0, 0, 0));
            _runtime.DrawStacked(canvas, null);
        }
        else
        {
            using (var canvas = new SKCanvas(_full))
            {
                canvas.Clear(new SKColor(0, 0, 0));
                _runtime.DrawStacked(canvas, null);
            }
            using (var canvas = new SKCanvas(_bgra!))
            {
                canvas.Clear(new SKColor(0, 0, 0));
                using var paint = new SKPaint { FilterQuality = SKFilterQuality.Low, IsAntialias = true };
                _box = DesignLetterbox.Fit(Width, Height, _full.Width, _full.Height);
                canvas.DrawBitmap(_full, new SKRect(_box.X, _box.Y, _box.X + _box.Width, _box.Y + _box.Height), paint);
            }
        }
        renderClock.Stop();
        _diagnostics.NoteRender(renderClock.Elapsed.TotalMilliseconds);

        var convertClock = System.Diagnostics.Stopwatch.StartNew();
        int nv12Size = StreamFormats.Nv12Length(Width, Height);
        if (_convert == null || _convert.Length != nv12Size)
        {
            _convert = new byte[nv12Size];
            _nv12Allocated++;
            StreamAlloc.NoteNv12();
        }
        byte[] nv12 = _convert;
        BgraNv12.Convert(new ReadOnlySpan<byte>((void*)_bgra!.GetPixels(), _bgra.RowBytes * _bgra.Height), Width, Height, _bgra.RowBytes, nv12);
        convertClock.Stop();
        _diagnostics.NoteConvert(convertClock.Elapsed.TotalMilliseconds);

        // Kept as the picture a tick with nothing changed publishes again.
        _lastNv12 = nv12;
        Publish(nv12, repeated: false);
    }

    private void Publish(byte[] nv12, bool repeated)
    {
        if (repeated)
        {
            _diagnostics.NoteRepeat();
        }

        // Copied into a recycled buffer before it is handed over, so the slot never shares the buffer the next
        // conversion writes into.
        var snapshot = RentNv12(nv12.Length);
        Buffer.BlockCopy(nv12, 0, snapshot, 0, nv12.Length);
        int droppedBefore = _frames.Dropped;
        var displaced = _frames.Publish(new Nv12Picture(snapshot, Width, Height, Interlocked.Increment(ref _sequence), !repeated), countReplacement: !repeated);
        if (displaced != null)
        {
            Recycle(displaced);
        }
        // One shared count, so the loss an encoder reports and the loss the stream can see agree.
        for (int i = _frames.Dropped - droppedBefore; i > 0; i--)
        {
            _diagnostics.NoteDrop();
        }
    }

    /// <summary>Offered back once an encoder has consumed it, from that encoder's own thread. The pool keeps at
    /// most four buffers.</summary>
    public void Recycle(Nv12Picture? picture)
    {
        if (picture == null)
        {
            return;
        }
        lock (_freeNv12)
        {
            if (_freeNv12.Count < 4)
            {
                _freeNv12.Push(picture.Nv12);
            }
        }
    }

    /// <summary>
    /// The next buffer to copy a picture into. A pooled buffer of the wrong length is discarded.
    /// </summary>
    private byte[] RentNv12(int length)
    {
        lock (_freeNv12)
        {
            while (_freeNv12.Count > 0)
            {
                var candidate = _freeNv12.Pop();
                if (candidate.Length == length)
                {
                    return candidate;
                }
            }
        }
        _nv12Allocated++;
        StreamAlloc.NoteNv12();
        return new byte[length];
    }

    private void Loop()
    {
        long period = System.Diagnostics.Stopwatch.Frequency / _fps;
        long next = System.Diagnostics.Stopwatch.GetTimestamp();
        while (!_stop)
        {
            try
            {
                TickOnce();
            }
            catch (Exception ex)
            {
                _diagnostics.EncoderError = "render: " + ex.Message;
            }
            next += period;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (now >= next)
            {
                // Behind schedule: the next frame is timed from now rather than rushed to catch up.
                next = now;
            }
            else
            {
                int msToSleep = (int)((next - now) * 1000 / System.Diagnostics.Stopwatch.Frequency);
                if (msToSleep > 0)
                {
                    Thread.Sleep(msToSleep);
                }
            }
        }
        try
        {
            _input.Release(_runtime, _diagnostics);
        }
        catch
        {
            // Shutdown return failure must not stop the rest of the shutdown sequence.
        }
    }

    private void EnsureBitmap()
    {
        // The frame the encoder reads stays exactly the size it was asked for, so a codec's even-size requirement
        // is met by however the panel is composited rather than by what the window happens to measure.
        bool bitmapMismatch = _bgra == null || _bgra.Width != Width || _bgra.Height != Height;

        // A panel whose own geometry differs from the frame is composited at that geometry and then fitted into
        // the frame. A panel that matches is unchanged: no second composite, no extra copy.
        int fullW = Document.Display.Width is int w && w > 1 ? w : (Scale < 1 ? (int)Math.Ceiling(Width / Scale) : Width);
        int fullH = Document.Display.Height is int h && h > 1 ? h : (Scale < 1 ? (int)Math.Ceiling(Height / Scale) : Height);
        if (fullW != Width || fullH != Height)
        {
            if (_full == null || _full.Width != fullW || _full.Height != fullH)
            {
                _full?.Dispose();
                _full = new SKBitmap(Math.Max(fullW, 1), Math.Max(fullH, 1), SKColorType.Bgra8888, SKAlphaType.Premul);
            }
        }
        else if (_full != null)
        {
            _full.Dispose();
            _full = null;
            _box = new DesignLetterbox(0, 0, Width, Height, 1);
        }

        if (!bitmapMismatch && _bgra != null)
        {
            return;
        }

        _bgra?.Dispose();
        _bgra = new SKBitmap(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul);
    }

    /// <summary>Drains what the panel's scripts said since the last tick and reports each message once, so one
    /// error in a persistent script is not repeated every tick.</summary>
    private void ReportScripts()
    {
        var messages = _runtime.Messages;
        while (_reportedScripts < messages.Count)
        {
            var message = messages[_reportedScripts++];
            _diagnostics.ScriptError = message;
            try
            {
                Note?.Invoke("instrument " + message);
            }
            catch
            {
                // The note is a report to the session log; a write that fails must not end the stream.
            }
        }
    }

    /// <summary>Where a render note for the window's own log goes, set by the session.</summary>
    public Action<string>? Note { get; set; }

    public void Dispose()
    {
        Stop();
        NiceChannels.Unregister(this);
        _mockFeed.Dispose();
        foreach (WindowCaptureLayer cap in _runtime.Document.Captures ?? new List<WindowCaptureLayer>())
        {
            PopoutCaptureHub.Release(_captureOwner, cap.Id);
        }
        _bgra?.Dispose();
        _full?.Dispose();
        _runtime.Dispose();
        if (_ownBus)
        {
            (_bus as IDisposable)?.Dispose();
        }
    }
}
