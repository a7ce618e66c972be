using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using InstrumentStudio.Core.App;
using SimulationPanel.Desktop.Views;

namespace SimulationPanel.Desktop;

/// <summary>
/// Studio lives in the tray, running panels show or hide together, and the process leaves on
/// Quit or once nothing is open any more.
/// </summary>
public static class AppTray
{
    private static IClassicDesktopStyleApplicationLifetime? _desktop;
    private static TrayIcon? _icon;
    /// <summary>True once the tray shut the process down.</summary>
    public static bool Exiting { get; private set; }
    private static NativeMenuItem? _toggle;
    private static Window? _builder;
    private static bool _hidden;

    public static bool Active => _icon != null;

    /// <summary>Tray instead of "process ends with the last window"; the builder window is
    /// tracked so the tray can bring it back.</summary>
    public static void Start(IClassicDesktopStyleApplicationLifetime desktop, Window builder)
    {
        _desktop = desktop;
        // Closing the last window no longer ends the process; Quit and the idle check do.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Track(builder);

        var openBuilder = new NativeMenuItem("Open Simulation Instruments Studio");
        openBuilder.Click += (_, _) => Builder().Activate();
        _toggle = new NativeMenuItem("Hide panels");
        _toggle.Click += (_, _) => TogglePanels();
        var hardware = new NativeMenuItem("Hardware…");
        hardware.Click += (_, _) =>
        {
            var b = Builder(); b.Activate(); PanelShell.FindView(b)?.OpenDevices();
        };
        var pairing = new NativeMenuItem("Pairing code") { IsVisible = false };
        pairing.Click += (_, _) => TabletPairWindow.BringForward();
        TabletPairWindow.CodeAnnounced += code =>
        {
            pairing.Header = string.IsNullOrEmpty(code) ? "Pairing code" : $"Pairing code  {code}";
            pairing.IsVisible = !string.IsNullOrEmpty(code);
            if (!string.IsNullOrEmpty(code)) { if (_icon != null) _icon.ToolTipText = $"Pairing code  {code}"; }
            else if (_icon != null) _icon.ToolTipText = "Simulation Instruments";
        };
        var quit = new NativeMenuItem("Quit");
        quit.Click += (_, _) => Quit();

        var menu = new NativeMenu();
        menu.Items.Add(openBuilder);
        menu.Items.Add(_toggle);
        menu.Items.Add(hardware);
        menu.Items.Add(pairing);
        // About is a Mac convention: the tray only offers it on macOS.
        if (OperatingSystem.IsMacOS())
        {
            var about = new NativeMenuItem("About…");
            about.Click += (_, _) =>
            {
                var w = new Window { Title = "About Simulation Instruments Studio", Width = 520,
                    SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = new StackPanel
                    {
                        Margin = new Avalonia.Thickness(16),
                        Children = { new TextBlock { Text = TrayAbout.DescribeRunning(),
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap } }
                    } };
                w.Show();
            };
            menu.Items.Add(about);
        }
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(quit);

        _icon = new TrayIcon
        {
            ToolTipText = "Simulation Instruments",
            Menu = menu,
            Icon = TrayHost.MakeIcon(),
            IsVisible = true
        };
        _icon.Clicked += (_, _) => Builder().Activate();
        TrayIcon.SetIcons(Avalonia.Application.Current!, new TrayIcons { _icon });

        PanelLauncher.RunningChanged += () => { UpdateToggle(); ExitIfIdle(); };
        UpdateToggle();
        TabletTrayPairing.Install();
    }

    private static void Track(Window builder)
    {
        _builder = builder;
        builder.Closed += (_, _) =>
        {
            if (_builder == builder) _builder = null;
            ExitIfIdle();
        };
    }

    private static Window Builder()
    {
        if (_builder != null) { _builder.Show(); return _builder; }
        var w = PanelShell.OpenDesigner();
        Track(w);
        return w;
    }

    public static void TogglePanels()
    {
        _hidden = !_hidden && PanelLauncher.Running.Count > 0;
        foreach (var (_, win) in PanelLauncher.Running.ToList())
        {
            if (_hidden) win.Hide(); else win.Show();
        }
        UpdateToggle();
    }

    private static void UpdateToggle()
    {
        if (PanelLauncher.Running.Count == 0) _hidden = false;
        if (_toggle == null) return;
        _toggle.Header = _hidden ? "Show panels" : "Hide panels";
        _toggle.IsEnabled = PanelLauncher.Running.Count > 0;
    }

    public static bool ShouldExit(bool builderOpen, int runningPanels) =>
        !builderOpen && runningPanels == 0 &&
        InstrumentStudio.Core.Panel.TabletStreams.Current?.Running != true;

    private static void ExitIfIdle()
    {
        if (ShouldExit(_builder != null, PanelLauncher.Running.Count)) Shutdown();
    }

    private static void Quit()
    {
        TabletTrayPairing.StopOfferingCodes();   // panels closed below would otherwise open a code
        PanelLauncher.CloseAll();
        var b = _builder;
        if (b != null)
        {
            b.Close();
            // Studio had unsaved work and cancelled: quitting must not leave a tray with no way
            // back — the tray stays and the pending code may open a window again.
            if (_builder != null) TabletTrayPairing.AllowCodes();
            else if (!Exiting) Shutdown();
        }
        else Shutdown();
    }

    private static void Shutdown()
    {
        Exiting = true;
        if (_icon != null) _icon.IsVisible = false;
        _icon = null;
        _desktop?.Shutdown();
    }
}
