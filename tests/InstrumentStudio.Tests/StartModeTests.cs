using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Desktop;
using InstrumentStudio.Desktop.Views;
using SimulationPanel.Desktop;
using SimulationPanel.Desktop.Views;

namespace InstrumentStudio.Tests;

// Jobs 6, 7 and 56: the start modes App.OnFrameworkInitializationCompleted joins. The headless
// platform has no desktop lifetime, so a small one stands in for it and the same classes are called.
[Collection("process-wide")]
public class StartModeTests
{
    // Avalonia's own lifetime, never started: Shutdown raises Exit, which records the exit code.
    sealed class Desktop : IDisposable
    {
        public readonly ClassicDesktopStyleApplicationLifetime Lifetime = new();
        public int? ExitCode;
        public Desktop() => Lifetime.Exit += (_, e) => ExitCode = e.ApplicationExitCode;
        public void Dispose() => Lifetime.Dispose();
    }

    static string Panel(TempFolder temp, string name, bool? autoLaunch = null, params PanelMatch[] match)
    {
        var path = Path.Combine(temp.Path, name + ".sispanel");
        PanelDocumentIO.Save(path, new PanelDocument
        {
            Name = name, AutoLaunch = autoLaunch, Match = match.ToList(),
            Instruments = [new PanelInstrument { InstanceId = "g1", PackagePath = "gauge", Width = 100, Height = 100 }],
        });
        return path;
    }

    // Awaiting hands the UI thread back, so the watcher's DispatcherTimer ticks.
    static async Task Pump(Func<bool> done)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < 15000) await Task.Delay(50);
        Assert.True(done());
    }

    static void Clean()
    {
        PanelLauncher.CloseAll();
        Dispatcher.UIThread.RunJobs();
        VeltevikSettings.FileOverride = null;
        AutoLaunchSettings.FileOverride = null;
        PanelLauncher.StartupFolderOverride = null;
        AircraftWatcher.TrayHostRunningHere = false;
    }

    [Fact]
    public void Launch_flags_choose_the_mode_and_the_panels_to_run()
    {
        // What Program.cs leaves in argv: a plain start is Default (App then picks Studio for an
        // instrument or --debug, and hands --instrument/--stop to a running Studio).
        Assert.Equal(StartupMode.Default, StartupArgs.Parse([]).Mode);
        Assert.Equal(StartupMode.Panels, StartupArgs.Parse(["--panels", "--studio"]).Mode);
        Assert.Equal(StartupMode.Tray, StartupArgs.Parse(["--studio", "--TRAY"]).Mode);
        Assert.Equal(StartupMode.Studio, StartupArgs.Parse(["--instrument", "x"]).Mode);
        var run = StartupArgs.Parse(["--run", "a.sispanel", "--run=\"b.sisset\"", "--run", "", "f"]);
        Assert.Equal(["a.sispanel", "b.sisset"], run.Run);
        Assert.Equal(["", "f"], run.Rest);
    }

    // A second `--datarefs <folder>` launch hands its command to the running Studio, which opens
    // the instrument on the Instrument tab with its DataRefs window.
    [AvaloniaFact]
    public void A_second_launch_hands_its_instrument_to_the_running_studio()
    {
        using var temp = new TempFolder();
        VeltevikSettings.FileOverride = Path.Combine(temp.Path, "settings.json");
        var gauge = TempFolder.Instrument(temp, "gauge", "print('hi')");
        var running = new MainWindow();   // the running Studio listens for commands
        running.ShowPanelsTab();
        running.Show();
        try
        {
            LaunchOptions.Instrument = gauge;
            LaunchOptions.OpenDatarefs = true;
            var (verb, arg) = StudioHandoff.LaunchCommand()!.Value;
            var inbox = Path.Combine(temp.Path, "handoff");
            Assert.True(StudioHandoff.TrySendCommand(verb, arg, inbox));
            foreach (var (v, a) in StudioHandoff.TakeCommands(inbox)) running.HandleStudioCommand(v, a);

            Assert.Equal("Instrument", (running.FindControl<TabControl>("MainTabs")!.SelectedItem as TabItem)?.Header);
            Assert.StartsWith("Loaded 100×100 gauge", running.FindControl<TextBlock>("StatusText")!.Text);
            Assert.Single(running.OwnedWindows.OfType<DatarefsWindow>());
            Assert.Empty(StudioHandoff.TakeCommands(inbox));
        }
        finally
        {
            LaunchOptions.Instrument = null;
            LaunchOptions.OpenDatarefs = false;
            foreach (var w in running.OwnedWindows.ToList()) w.Close();
            running.Close();
            Clean();
        }
    }

    // `--run <set.sisset>` runs each panel of the set in its own window, no designer;
    // a run with nothing to open ends the process with 1.
    [AvaloniaFact]
    public void Run_opens_each_panel_of_a_set_and_a_run_of_nothing_exits_with_one()
    {
        using var temp = new TempFolder();
        VeltevikSettings.FileOverride = Path.Combine(temp.Path, "settings.json");
        TempFolder.Instrument(temp, "gauge", "print('hi')");
        var one = Panel(temp, "one");
        var two = Panel(temp, "two");
        var set = temp.Write("both.sisset", "# my set\none.sispanel\n\n\"two.sispanel\"\n");
        try
        {
            using var desktop = new Desktop();
            Assert.True(PanelStartup.Start(desktop.Lifetime, StartupArgs.Parse(["--run", set])));
            Assert.Equal(ShutdownMode.OnLastWindowClose, desktop.Lifetime.ShutdownMode);
            Assert.True(PanelLauncher.Open[one].IsVisible);
            Assert.True(PanelLauncher.Open[two].HasInstrument("g1"));
            Dispatcher.UIThread.RunJobs();
            Assert.Null(desktop.ExitCode);

            using var none = new Desktop();
            Assert.True(PanelStartup.Start(none.Lifetime, StartupArgs.Parse(["--run", Path.Combine(temp.Path, "missing.sisset")])));
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(1, none.ExitCode);
        }
        finally { Clean(); }
    }

    // Jobs 7 and 56: the `--tray` helper watches the loaded aircraft (X-Plane stand-in) and opens the
    // auto-launch panel that matches it, closing it when another aircraft loads; a second launch brings
    // the Studio window up, and stopping it from the Studio closes the panels and ends the process.
    [AvaloniaFact]
    public async Task Tray_helper_opens_the_auto_launch_panel_for_the_loaded_aircraft()
    {
        using var temp = new TempFolder();
        var port = StandIn.FreePort();
        using var xplane = new StandIn("stubs/xplane/xplane_standin.py", "--port", port.ToString(), "--bind", "127.0.0.1", "--icao", "C172");
        VeltevikSettings.FileOverride = temp.Write("settings.json", "{\"simulatorComputer\":\"127.0.0.1:" + port + "\"}");
        AutoLaunchSettings.FileOverride = Path.Combine(temp.Path, "autolaunch.json");
        TempFolder.Instrument(temp, "gauge", "print('hi')");
        var auto = Panel(temp, "auto", true, new PanelMatch { Sim = "xpl", Aircraft = ["C172"] });
        var other = Panel(temp, "other", true, new PanelMatch { Sim = "xpl", Aircraft = ["B738"] });
        new AutoLaunchSettings { Panels = [auto, other] }.Save();
        var (designer, designers) = (PanelShell.OpenDesigner, 0);
        try
        {
            using var desktop = new Desktop();
            Assert.True(PanelStartup.Start(desktop.Lifetime, StartupArgs.Parse(["--tray"])));
            Assert.True(PanelLauncher.IsTrayRunning());
            await Pump(() => PanelLauncher.Open.ContainsKey(auto));
            Assert.False(PanelLauncher.Open.ContainsKey(other));
            xplane.Process.StandardInput.WriteLine("aircraft B738");   // the panel opened for the C172 closes
            await Pump(() => PanelLauncher.Open.ContainsKey(other) && !PanelLauncher.Open.ContainsKey(auto));

            // a second plain launch rings the helper, which brings the Studio window up
            PanelShell.OpenDesigner = () => { designers++; return new Window(); };
            Assert.True(StudioHandoff.TrayRunning() && StudioHandoff.TrySignal(studio: false));
            await Pump(() => designers == 1);

            PanelLauncher.StopTray();   // "Stop it now" in the Studio
            Assert.True(Ui.Pump(() => desktop.ExitCode == 0));   // not awaited: the shutdown ends the UI loop
            Assert.Empty(PanelLauncher.Running);
            Assert.False(PanelLauncher.IsTrayRunning());
        }
        finally { PanelShell.OpenDesigner = designer; Clean(); }
    }

    // Start auto-launch with the system writes the `--tray` autostart entry and removes it
    // (and a legacy-named one) when turned off; the Studio's start check then starts the helper.
    [Fact]
    public void Start_with_the_system_writes_the_tray_autostart_and_the_start_check_launches_it()
    {
        using var temp = new TempFolder();
        AutoLaunchSettings.FileOverride = Path.Combine(temp.Path, "autolaunch.json");
        PanelLauncher.StartupFolderOverride = Path.Combine(temp.Path, "autostart");
        var (running, launch) = (PanelLauncher.IsTrayRunning, PanelLauncher.LaunchTray);
        var launched = 0;
        PanelLauncher.IsTrayRunning = () => false;
        PanelLauncher.LaunchTray = () => launched++;
        try
        {
            PanelLauncher.StartupCheck(force: true);
            Assert.Equal(0, launched);   // nothing asks for the helper yet

            var legacy = temp.Write("autostart/Simulation Instruments Panel auto-launch.desktop", "");
            PanelLauncher.MigrateLegacyStartup();
            Assert.True(File.Exists(legacy));   // off: a legacy entry is not turned into a live one

            PanelLauncher.SetStartWithWindows(true);
            var entry = Path.Combine(PanelLauncher.StartupFolder, PanelLauncher.StartupName + ".desktop");
            Assert.Contains("--tray\n", File.ReadAllText(entry));
            Assert.False(File.Exists(legacy));
            Assert.True(PanelLauncher.StartWithWindows && PanelLauncher.StartupShortcutExists);
            PanelLauncher.StartupCheck(force: true);
            Assert.Equal(1, launched);

            PanelLauncher.SetStartWithWindows(false);
            Assert.False(PanelLauncher.StartupShortcutExists || PanelLauncher.StartWithWindows);
            Assert.True(AutoLaunchSettings.Load().StartWithWindowsChosen);
        }
        finally
        {
            (PanelLauncher.IsTrayRunning, PanelLauncher.LaunchTray) = (running, launch);
            Clean();
        }
    }

    // The Studio's tray keeps the process while the designer or a panel is open, hides and
    // shows the running panels together, and ends the process once nothing is open.
    [AvaloniaFact]
    public void App_tray_keeps_the_process_until_the_last_window_closes()
    {
        using var temp = new TempFolder();
        VeltevikSettings.FileOverride = Path.Combine(temp.Path, "settings.json");
        TempFolder.Instrument(temp, "gauge", "print('hi')");
        try
        {
            using var desktop = new Desktop();
            var builder = new Window();
            builder.Show();
            AppTray.Start(desktop.Lifetime, builder);
            Assert.Equal(ShutdownMode.OnExplicitShutdown, desktop.Lifetime.ShutdownMode);
            var menu = TrayIcon.GetIcons(Avalonia.Application.Current!)!.Single().Menu!;
            var toggle = menu.Items.OfType<NativeMenuItem>().Single(i => i.Header == "Hide panels");
            Assert.False(toggle.IsEnabled);

            var panel = PanelLauncher.Run(Panel(temp, "one"));
            Assert.True(toggle.IsEnabled);
            AppTray.TogglePanels();
            Assert.Equal(("Show panels", false), (toggle.Header, panel.IsVisible));
            AppTray.TogglePanels();
            Assert.True(panel.IsVisible);

            builder.Close();
            Assert.Null(desktop.ExitCode);   // a panel still runs
            panel.Close();
            Assert.Equal(0, desktop.ExitCode);
            Assert.True(AppTray.Exiting);
        }
        finally
        {
            // The tray is started once per process: later tests must not shut this test's lifetime down again.
            typeof(AppTray).GetField("_desktop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                .SetValue(null, null);
            Clean();
        }
    }
}
