using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Desktop.ViewModels;
using InstrumentStudio.Desktop.Views;
using InstrumentStudio.WindowCapture;
using SimulationPanel.Desktop;
using SimulationPanel.Desktop.Views;
using StudioApp = InstrumentStudio.Core.App.StudioLicense;

namespace InstrumentStudio.Desktop;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        Ui.Responsive.Install();
        StudioApp.EnableInternalTest();

        // Panel shell lives in Core; the desktop supplies the capture backend + log channel.
        PopoutCaptureHub.Fault = (where, ex) => MainViewModel.ReportAppError(where, ex);
        CaptureTrace.LogFile = Path.Combine(
            InstrumentStudio.Core.App.CrashLogs.LogsDir(), "capture-trace.log");
        PopoutCaptureHub.Use(WindowCaptureService.Create());
        TabletStreams.Use(new DesktopTabletStream());

        TabletPairWindow.Log = Veltevik.Stream.StreamLog.Note;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Drop any stale App-path file from a prior build before either the
        // Studio or the Panels UI touches the SDK.
        InstrumentStudio.Core.App.StudioPathFile.Write(null, null);
        MacDockIcon.Set();                                     // the Dock logo on a plain `dotnet` run
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            MainViewModel.ReportAppError("UI", e.Exception);
            e.Handled = true;                                  // keep the app alive; the report log has it
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            MainViewModel.ReportAppError("task", e.Exception);
            e.SetObserved();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) MainViewModel.ReportAppError("fatal", ex);
            try
            {
                Veltevik.Stream.WebRtcPeer.FinishProcess(() =>
                {
                    try { TabletStreams.Current?.Stop(); }
                    catch (Exception x) { MainViewModel.ReportAppError("exit", x); }
                });
            }
            catch (Exception x) { MainViewModel.ReportAppError("exit", x); }
        };   // keep the last error in the report log

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // One tray, one window. First launch sets the mode: Studio → Designer,
            // Panels → Panels. The other shows only when asked.
            var startup = StartupArgs.Parse(desktop.Args!);
            StudioBeacon.Arm(startup.Mode);
            if (startup.Mode == StartupMode.Default && (
                !string.IsNullOrWhiteSpace(LaunchOptions.Instrument) || LaunchOptions.DebugHold))
                startup = startup with { Mode = StartupMode.Studio };
            // The panel backend asks for "the Studio window"; the desktop owns which
            // window that is.
            PanelShell.OpenDesigner = () =>
            {
                var w = desktop.Windows.OfType<MainWindow>().FirstOrDefault() ?? new MainWindow();
                w.ShowPanelsTab();
                if (!w.IsVisible) w.Show();
                return w;
            };
            PanelShell.FindView =
                w => (w as MainWindow)?.Panels;

            // A launch that carries a command hands it to an already-running
            // Studio before starting a second one.
            if (startup.Mode != StartupMode.Panels && startup.Run.Count == 0
                && StudioHandoff.LaunchCommand() is { } toSend
                && (StudioHandoff.TrySendCommand(toSend.Verb, toSend.Arg)
                    || toSend.Verb == "stop"))
            {
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown(0));
                base.OnFrameworkInitializationCompleted();
                return;
            }

            if (startup.Mode == StartupMode.Panels)
                StudioHandoff.Listen(studio =>
                {
                    var w = PanelShell.OpenDesigner();
                    if (studio && w is MainWindow m) m.ShowInstrumentTab();
                    w.Activate();
                });
            else if (startup.Run.Count == 0 && string.IsNullOrWhiteSpace(LaunchOptions.Instrument)
                     && !LaunchOptions.DebugHold && StudioHandoff.TrayRunning()
                     && StudioHandoff.TrySignal(startup.Mode == StartupMode.Studio))
            {
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown(0));
                base.OnFrameworkInitializationCompleted();
                return;
            }
            desktop.ShutdownRequested += (_, _) => TabletTrayPairing.StopOfferingCodes();

            // A second `--instrument` (or `--stop`) for an already-running Studio
            // arrives by file, not argv.
            if (startup.Mode == StartupMode.Panels || startup.Run.Count == 0)
                StudioHandoff.ListenCommands((verb, arg) =>
                {
                    var w = PanelShell.OpenDesigner();
                    if (w is MainWindow m) m.HandleStudioCommand(verb, arg);
                    w.Activate();
                });

            // The whole Panels UI lives in PanelsView; the host is just a window
            // around it.
            if (!SimulationPanel.Desktop.PanelStartup.Start(desktop, startup))
            {
                var window = new MainWindow();
                if (startup.Mode == StartupMode.Studio) window.ShowInstrumentTab();
                else window.ShowPanelsTab();
                desktop.MainWindow = window;
                AppTray.Start(desktop, window);
                SimulationPanel.Desktop.PanelLauncher.MigrateLegacyStartup();
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}
