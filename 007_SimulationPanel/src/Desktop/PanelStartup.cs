using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;

namespace SimulationPanel.Desktop;

/// <summary>
/// The two starts that open no Studio window: <c>--run &lt;file.sispanel|.sisset&gt;</c> runs the
/// named panels straight away, <c>--tray</c> starts the auto-launch helper in the tray.
/// </summary>
public static class PanelStartup
{
    /// <summary>True when the launch was one of these and is handled; false leaves the usual
    /// Studio window to the host.</summary>
    public static bool Start(IClassicDesktopStyleApplicationLifetime desktop, StartupArgs startup)
    {
        if (startup.Run.Count > 0)
        {
            RunPanels(desktop, startup.Run);
            return true;
        }
        if (startup.Mode == StartupMode.Tray)
        {
            TrayHost.Start(desktop);
            return true;
        }
        return false;
    }

    /// <summary>Each name is a panel or a set of them; the process ends with the last panel closed,
    /// or at once when none could be opened.</summary>
    private static void RunPanels(IClassicDesktopStyleApplicationLifetime desktop, IReadOnlyList<string> names)
    {
        desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;
        var opened = 0;
        foreach (var name in names)
        {
            List<string> paths;
            try { paths = PanelLauncher.Expand(name); }
            catch (Exception ex) { LaunchTimer.Log($"cannot read {name}: {ex.Message}"); continue; }
            foreach (var path in paths)
            {
                try
                {
                    if (PanelLauncher.Run(path) is not null) opened++;
                }
                catch (Exception ex) { LaunchTimer.Log($"cannot run {path}: {ex.Message}"); }
            }
        }
        if (opened == 0)
            Dispatcher.UIThread.Post(() => desktop.Shutdown(1));
    }
}
