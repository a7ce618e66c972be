using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;

namespace SimulationPanel.Desktop;

/// <summary>
/// The launches that open no Studio window: <c>--run</c> opens the named panels (or sets) on their own,
/// and <c>--tray</c> is the auto-launch helper, which stays in the background, follows the aircraft the
/// sims have loaded and opens each auto-launch panel that matches it.
/// </summary>
public static class PanelStartup
{
    private const string HelperMutex = @"Local\SimulationPanelAutoLaunch";
    private const string HelperQuit = @"Local\SimulationPanelAutoLaunchQuit";
    private static Mutex? _helper;
    private static AircraftWatcher? _watcher;

    /// <summary>Starts the launch when it is one of these; false leaves the usual window to the caller.</summary>
    public static bool Start(IClassicDesktopStyleApplicationLifetime desktop, StartupArgs startup)
    {
        if (startup.Mode == StartupMode.Tray) return StartHelper(desktop);
        if (startup.HasRun) return RunPanels(startup.Run);
        return false;
    }

    /// <summary>Opens each named panel; the process ends with the last of their windows.</summary>
    private static bool RunPanels(IReadOnlyList<string> names)
    {
        int opened = 0;
        foreach (var name in names)
        {
            try
            {
                foreach (var path in PanelLauncher.Expand(name))
                {
                    try { if (PanelLauncher.Run(path) != null) opened++; }
                    catch (Exception ex) { LaunchTimer.Log($"panel not opened: {path}  {ex.Message}"); }
                }
            }
            catch (Exception ex) { LaunchTimer.Log($"panel set not read: {name}  {ex.Message}"); }
        }
        return opened > 0;
    }

    /// <summary>One helper per user: a second one leaves at once. It ends when its quit event is set.</summary>
    private static bool StartHelper(IClassicDesktopStyleApplicationLifetime desktop)
    {
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _helper = new Mutex(true, HelperMutex, out var mine);
        if (!mine)
        {
            _helper.Dispose();
            _helper = null;
            Dispatcher.UIThread.Post(() => desktop.Shutdown(0));
            return true;
        }
        desktop.Exit += (_, _) =>
        {
            try { _helper?.ReleaseMutex(); } catch (ApplicationException) { }
            _helper?.Dispose();
            _helper = null;
        };
        var quit = new EventWaitHandle(false, EventResetMode.AutoReset, HelperQuit);
        new Thread(() =>
        {
            quit.WaitOne();
            Dispatcher.UIThread.Post(() => desktop.Shutdown(0));
        }) { IsBackground = true, Name = "auto-launch quit" }.Start();

        AircraftWatcher.TrayHostRunningHere = true;
        AircraftMatch.Loaded += LaunchMatching;
        _watcher = new AircraftWatcher();
        return true;
    }

    /// <summary>Opens every auto-launch panel that matches the aircraft and is not open here or elsewhere.</summary>
    private static void LaunchMatching(LoadedAircraft aircraft)
    {
        List<string> panels;
        try { panels = AutoLaunchSettings.Load().Panels.Where(File.Exists).ToList(); }
        catch (Exception ex) { LaunchTimer.Log($"auto-launch settings not read: {ex.Message}"); return; }
        foreach (var path in panels)
        {
            try
            {
                var doc = PanelDocumentIO.Load(path);
                if (doc.AutoLaunch != true || !AircraftMatch.PanelMatches(doc, aircraft)) continue;
                if (PanelLauncher.Open.ContainsKey(Path.GetFullPath(path)) || PanelLauncher.RunningElsewhere(path)) continue;
                Dispatcher.UIThread.Post(() =>
                {
                    try { PanelLauncher.Run(path); }
                    catch (Exception ex) { LaunchTimer.Log($"auto-launch failed: {path}  {ex.Message}"); }
                });
            }
            catch (Exception ex) { LaunchTimer.Log($"auto-launch skipped: {path}  {ex.Message}"); }
        }
    }
}
