using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using InstrumentStudio.Core.Panel;
using SkiaSharp;

namespace SimulationPanel.Desktop;

/// <summary>
/// The <c>--tray</c> start: the auto-launch helper. It holds the single-instance mutex the other
/// launches look for, opens each auto-launch panel whose aircraft match the one loaded, brings
/// the Studio window up when a second launch asks for it, and leaves on Quit or when its quit
/// event is set (<see cref="PanelLauncher.StopTray"/>).
/// </summary>
public static class TrayHost
{
    private static Mutex? _mutex;
    private static AircraftWatcher? _watcher;
    private static TrayIcon? _icon;

    public static void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var mutex = new Mutex(true, @"Local\SimulationPanelAutoLaunch", out var created);
        if (!created)
        {
            // Another helper is already running: this one has nothing to do.
            mutex.Dispose();
            Dispatcher.UIThread.Post(() => desktop.Shutdown(0));
            return;
        }
        _mutex = mutex;
        desktop.Exit += (_, _) =>
        {
            try { _mutex?.ReleaseMutex(); } catch { }
            _mutex?.Dispose();
            _mutex = null;
        };

        try
        {
            var quit = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\SimulationPanelAutoLaunchQuit");
            new Thread(() =>
            {
                quit.WaitOne();
                Dispatcher.UIThread.Post(() => Quit(desktop));
            }) { IsBackground = true, Name = "TrayHostQuit" }.Start();
        }
        catch (PlatformNotSupportedException)
        {
            InstrumentStudio.Desktop.StudioHandoff.OnRing(@"Local\SimulationPanelAutoLaunchQuit", () => Dispatcher.UIThread.Post(() => Quit(desktop)));
        }
        catch (Exception ex) { LaunchTimer.Log($"auto-launch quit event: {ex.Message}"); }

        InstrumentStudio.Desktop.StudioHandoff.Listen(studio =>
        {
            var w = PanelShell.OpenDesigner();
            if (studio && w is InstrumentStudio.Desktop.Views.MainWindow m) m.ShowInstrumentTab();
            w.Activate();
        });

        var open = new NativeMenuItem("Open Simulation Instruments Studio");
        open.Click += (_, _) => PanelShell.OpenDesigner().Activate();
        var quitItem = new NativeMenuItem("Quit");
        quitItem.Click += (_, _) => Quit(desktop);
        var menu = new NativeMenu();
        menu.Items.Add(open);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(quitItem);
        _icon = new TrayIcon
        {
            ToolTipText = "Simulation Instruments auto-launch",
            Menu = menu,
            Icon = MakeIcon(),
            IsVisible = true
        };
        TrayIcon.SetIcons(Avalonia.Application.Current!, new TrayIcons { _icon });

        AircraftWatcher.TrayHostRunningHere = true;
        AircraftMatch.Loaded += a => Dispatcher.UIThread.Post(() => LaunchFor(a));
        _watcher = new AircraftWatcher();
    }

    /// <summary>The panels this helper opened, which it closes again when the aircraft changes to one they do not match.</summary>
    private static readonly HashSet<string> AutoLaunched = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Closes the auto-launched panels that no longer match the loaded aircraft, then opens
    /// every listed panel flagged AutoLaunch that matches it and is not open here or in another
    /// Studio already.</summary>
    private static void LaunchFor(LoadedAircraft aircraft)
    {
        AutoLaunched.RemoveWhere(p => !PanelLauncher.Open.ContainsKey(p));   // closed by hand meanwhile
        foreach (var full in AutoLaunched.ToList())
        {
            try { if (AircraftMatch.PanelMatches(PanelDocumentIO.Load(full), aircraft)) continue; }
            catch (Exception ex) { LaunchTimer.Log($"auto-launch {full}: {ex.Message}"); }
            LaunchTimer.Log($"auto-launch closes  {full}  for {aircraft.Sim} {aircraft.Title}");
            PanelLauncher.Close(full);
            AutoLaunched.Remove(full);
        }
        foreach (var path in AutoLaunchSettings.Load().Panels.Where(File.Exists))
        {
            try
            {
                var full = Path.GetFullPath(path);
                if (PanelLauncher.Open.ContainsKey(full) || PanelLauncher.RunningElsewhere(full)) continue;
                var doc = PanelDocumentIO.Load(full);
                if (doc.AutoLaunch != true || !AircraftMatch.PanelMatches(doc, aircraft)) continue;
                LaunchTimer.Log($"auto-launch  {full}  for {aircraft.Sim} {aircraft.Title}");
                PanelLauncher.Run(full);
                AutoLaunched.Add(full);
            }
            catch (Exception ex) { LaunchTimer.Log($"auto-launch {path}: {ex.Message}"); }
        }
    }

    private static void Quit(IClassicDesktopStyleApplicationLifetime desktop)
    {
        PanelLauncher.CloseAll();
        _watcher?.Dispose();
        _watcher = null;
        if (_icon != null) _icon.IsVisible = false;
        _icon = null;
        desktop.Shutdown();
    }

    /// <summary>The tray mark: a round dial with a needle, drawn at 64 px.</summary>
    public static WindowIcon MakeIcon()
    {
        const int size = 64;
        using var bmp = new SKBitmap(size, size, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var cv = new SKCanvas(bmp))
        {
            cv.Clear(SKColors.Transparent);
            using var face = new SKPaint { Color = new SKColor(0x20, 0x24, 0x2C), IsAntialias = true, Style = SKPaintStyle.Fill };
            cv.DrawCircle(size / 2f, size / 2f, size / 2f - 2, face);
            using var rim = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 4f };
            cv.DrawArc(new SKRect(8, 8, size - 8, size - 8), 135f, 270f, false, rim);
            using var needle = new SKPaint { Color = new SKColor(0xE0, 0xB0, 0x4F), IsAntialias = true, StrokeWidth = 5f, StrokeCap = SKStrokeCap.Round };
            cv.DrawLine(size / 2f, size / 2f, size - 16, 18, needle);
        }
        using var png = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return new WindowIcon(new MemoryStream(png.ToArray()));
    }
}
