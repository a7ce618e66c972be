using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using SkiaSharp;

namespace SimulationPanel.Desktop.Views;

/// <summary>A running panel: one window that pumps a <see cref="PanelRuntime"/> and shows what it composes.</summary>
public sealed class PanelRunWindow : Window
{
    /// <summary>Every open panel window.</summary>
    public static class Panels
    {
        private static readonly List<PanelRunWindow> Open = [];

        public static IReadOnlyList<PanelRunWindow> All => Open.ToList();

        internal static void Add(PanelRunWindow w) => Open.Add(w);

        internal static void Remove(PanelRunWindow w) => Open.Remove(w);
    }

    /// <summary>The panel window most recently opened or activated; null when none is open.</summary>
    public static PanelRunWindow? Running { get; private set; }

    /// <summary>The one simulator bus the open panels share; null while no panel is open.</summary>
    public static XPlanePluginBus? Live { get; private set; }

    /// <summary>Raised once a panel's instruments are loaded and it is ready for values.</summary>
    public static event Action? InstrumentsReady;

    private static int _liveUsers;

    private readonly PanelMockFeed _mockFeed = new();
    private readonly FixedDeviceRouter _router = new();
    /// <summary>What this window declared to the controllers, so they forget it when it closes.</summary>
    private readonly string _declaredKey = "fixed-device " + Guid.NewGuid() + " ";
    private readonly Image _image = new() { Stretch = Avalonia.Media.Stretch.Uniform };
    /// <summary>A notice over the panel's foot, such as the end of a Demo Flight.</summary>
    private readonly TextBlock _notice = new()
    {
        IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Padding = new Thickness(12, 8),
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
        Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E0202020")), Foreground = Avalonia.Media.Brushes.White,
    };
    private readonly DispatcherTimer _timer;
    private Action<PanelRuntime.Pick?>? _pick;
    private readonly PixelRect? _screen;

    public PanelRuntime Runtime { get; }

    /// <summary>Where the panel was loaded from, if from a file.</summary>
    public string? SavePath { get; set; }

    /// <summary>A running instrument changed one of its user properties (instance id, name, value);
    /// on a live run the open document keeps the new value.</summary>
    public event Action<string, string, string>? PropertySaved;

    /// <summary>True while a pick on the panel waits for a click.</summary>
    public bool Picking => _pick != null;

    public PanelRunWindow(PanelDocument doc, PanelDocument? live = null)
    {
        Live ??= new XPlanePluginBus();
        _liveUsers++;
        Runtime = new PanelRuntime(doc, Live) { LiveDocument = live };
        Runtime.PropertyChanged += (id, name, value) =>
        {
            if (live?.Instruments.FirstOrDefault(i => i.InstanceId == id) is { } placed && Runtime.Placement(id) is { } running)
                placed.Properties = new Dictionary<string, string>(running.Properties);
            PropertySaved?.Invoke(id, name, value);
        };
        Title = string.IsNullOrWhiteSpace(doc.Name) ? "Panel" : doc.Name;
        _screen = ScreenFor(doc.Display);
        Width = Math.Max(PanelSize(doc).W, 100);
        Height = Math.Max(PanelSize(doc).H, 100);
        Topmost = doc.Display.AlwaysOnTop;
        if (_screen is { } screen)
        {
            Position = screen.Position;
            if (doc.Display.Fullscreen) WindowState = WindowState.FullScreen;
        }
        else if (string.Equals(doc.Display.Placement, "custom", StringComparison.OrdinalIgnoreCase))
            Position = new PixelPoint(doc.Display.X ?? 0, doc.Display.Y ?? 0);
        Content = new Panel { Children = { _image, _notice } };
        Runtime.DemoFlightEnded += notice => Dispatcher.UIThread.Post(() => { _notice.Text = notice; _notice.IsVisible = true; });
        Panels.Add(this);
        Running = this;
        Activated += (_, _) => Running = this;
        _image.PointerPressed += OnPressed;
        _image.PointerReleased += (_, e) => { var p = ToPanel(e.GetPosition(_image)); Runtime.Pointer(p.X, p.Y, false); };
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(1000.0 / Math.Max(Runtime.FastestHz, 1)), DispatcherPriority.Render, (_, _) => Render());
        // The panel's fixed devices: their setup lines go to their controllers (again after a reconnect),
        // and each line those controllers send drives the control it is bound to.
        foreach (var d in doc.Hardware.Devices)
            foreach (var (line, n) in FixedDeviceRouter.SetupLines(d).Select((line, n) => (line, n)))
                InstrumentStudio.Core.Live.Hardware.Declare(_declaredKey + d.Id + " " + n, d.BoardName, line);
        InstrumentStudio.Core.Live.Hardware.LineHeard += OnControllerLine;
        Opened += (_, _) => { _timer.Start(); InstrumentsReady?.Invoke(); };
        Closed += (_, _) =>
        {
            _timer.Stop();
            InstrumentStudio.Core.Live.Hardware.LineHeard -= OnControllerLine;
            InstrumentStudio.Core.Live.Hardware.Forget(_declaredKey);
            Panels.Remove(this);
            if (Running == this) Running = Panels.All.LastOrDefault();
            Runtime.Dispose();
            _mockFeed.Dispose();
            if (--_liveUsers == 0) { Live?.Dispose(); Live = null; }
        };
    }

    public IReadOnlyList<InstrumentStudio.Core.VELTEVIKApi.VELTEVIKRuntime.HwInput>? HwInputs(string instanceId) =>
        Runtime.HwInputs(instanceId);

    /// <summary>True while the panel is running this instrument.</summary>
    public bool HasInstrument(string instanceId) => Runtime.Contains(instanceId);

    /// <summary>Restarts one instrument with new user properties; null on success, else why not.</summary>
    public string? RestartInstrument(string instanceId, IReadOnlyDictionary<string, string> properties) =>
        Runtime.Restart(instanceId, properties);

    /// <summary>Resets one instrument's <paramref name="scope"/> and restarts it; null on success, else why not.</summary>
    public string? ResetInstrument(string instanceId, string scope) => Runtime.Reset(instanceId, scope);

    public void SetRefreshHz(string instanceId, int? hz) => Runtime.SetRefreshHz(instanceId, hz);

    /// <summary>The next click on the panel names the control under it (null when there is none).</summary>
    public void BeginPick(Action<PanelRuntime.Pick?> picked) => _pick = picked;

    public void CancelPick() => _pick = null;

    public void FeedMock(IReadOnlyList<KeyValuePair<string, object>> batch)
    {
        if (_mockFeed.Offer(batch!)) Dispatcher.UIThread.Post(() => _mockFeed.Drain(Runtime.Bus));
    }

    public void ClearMock()
    {
        if (_mockFeed.OfferClear()) Dispatcher.UIThread.Post(() => _mockFeed.Drain(Runtime.Bus));
    }

    /// <summary>The screen chosen for a panel placed on a display, as the designer measures it; else null.</summary>
    private PixelRect? ScreenFor(PanelDisplay d)
    {
        var all = Screens?.All ?? [];
        if (!string.Equals(d.Placement, "display", StringComparison.OrdinalIgnoreCase) || all.Count == 0) return null;
        return all[DisplayNumbering.Resolve(d, ScreenNames.Infos(all))].Bounds;
    }

    /// <summary>The panel's size: its screen's on a display, else the display's when set, else the extent of its instruments.</summary>
    private (int W, int H) PanelSize(PanelDocument d) => _screen is { } s ? (s.Width, s.Height) :
        (d.Display.Width ?? (int)Math.Ceiling(d.Instruments.Select(i => i.X + i.Width).DefaultIfEmpty(0).Max()),
         d.Display.Height ?? (int)Math.Ceiling(d.Instruments.Select(i => i.Y + i.Height).DefaultIfEmpty(0).Max()));

    private Point ToPanel(Point p)
    {
        var w = Math.Max(PanelSize(Runtime.Document).W, 1);
        var h = Math.Max(PanelSize(Runtime.Document).H, 1);
        var s = Math.Min(_image.Bounds.Width / w, _image.Bounds.Height / h);
        if (s <= 0) return p;
        var ox = (_image.Bounds.Width - w * s) / 2;
        var oy = (_image.Bounds.Height - h * s) / 2;
        return new Point((p.X - ox) / s, (p.Y - oy) / s);
    }

    /// <summary>A line from a controller, off the UI thread: what it means for the fixed devices drives the instruments,
    /// as the open document binds them on a live run.</summary>
    private void OnControllerLine(string board, string line) => Dispatcher.UIThread.Post(() =>
    {
        _router.Configure((Runtime.LiveDocument ?? Runtime.Document).Hardware.Devices);
        foreach (var a in _router.Input(board, line))
            Runtime.Drive(a.Instance, a.Control, a.Kind, a.Value, a.Hw);
    });

    private void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        var p = ToPanel(e.GetPosition(_image));
        if (_pick is { } done)
        {
            _pick = null;
            done(Runtime.PickAt(p.X, p.Y));
            return;
        }
        Runtime.Pointer(p.X, p.Y, true);
    }

    private void Render()
    {
        Runtime.Pump();
        if (!Runtime.TakeChanged() && _image.Source != null) return;
        var size = PanelSize(Runtime.Document);
        var display = Runtime.Document.Display;
        SKColor? solid = display.BackgroundMode == "solid" && SKColor.TryParse(display.BackgroundColor, out var colour) ? colour : null;
        using var frame = Runtime.Compose(Math.Max(size.W, 1), Math.Max(size.H, 1), solid);
        var bmp = new WriteableBitmap(new PixelSize(frame.Width, frame.Height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var fb = bmp.Lock())
        using (var converted = frame.Copy(SKColorType.Bgra8888))
        {
            unsafe
            {
                Buffer.MemoryCopy((void*)converted.GetPixels(), (void*)fb.Address,
                    (long)fb.RowBytes * frame.Height, (long)converted.RowBytes * frame.Height);
            }
        }
        (_image.Source as IDisposable)?.Dispose();
        _image.Source = bmp;
    }
}
