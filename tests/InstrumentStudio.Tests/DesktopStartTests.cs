using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Desktop.Views;
using SimulationPanel.Desktop.Views;

[assembly: AvaloniaTestApplication(typeof(InstrumentStudio.Tests.DesktopTestApp))]

namespace InstrumentStudio.Tests;

/// <summary>The program's own App on Avalonia's headless platform.</summary>
public static class DesktopTestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<InstrumentStudio.Desktop.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

[Collection("process-wide")]
public class DesktopStartTests
{
    // App.OnFrameworkInitializationCompleted builds the window only under a desktop lifetime,
    // which the headless platform lacks; this is its plain start: StartupArgs.Parse, new MainWindow,
    // then the tab for the mode.
    static MainWindow Start(params string[] args)
    {
        var startup = StartupArgs.Parse(args);
        var window = new MainWindow();
        if (startup.Mode == StartupMode.Studio) window.ShowInstrumentTab();
        else window.ShowPanelsTab();
        window.Show();
        return window;
    }

    [AvaloniaFact]
    public void Plain_start_shows_the_six_tabs_with_the_panels_view_selected()
    {
        using var temp = new TempFolder();
        VeltevikSettings.FileOverride = Path.Combine(temp.Path, "settings.json");
        try
        {
            var window = Start();
            var tabs = window.FindControl<TabControl>("MainTabs")!;
            Assert.Equal(["Panels", "Instrument", "Mock Flight", "Hardware", "Flight Plans", "Publish"],
                tabs.Items.OfType<TabItem>().Select(t => t.Header as string));
            var selected = Assert.IsType<TabItem>(tabs.SelectedItem);
            Assert.Equal("Panels", selected.Header);
            Assert.Same(window.Panels, Assert.IsType<ContentControl>(selected.Content).Content);
            Assert.True(window.Panels.IsVisible);
            window.Close();
            Assert.False(window.IsVisible);
            Dispatcher.UIThread.RunJobs();
        }
        finally { VeltevikSettings.FileOverride = null; }
    }

    [AvaloniaFact]
    public void Studio_start_selects_the_instrument_tab()
    {
        using var temp = new TempFolder();
        VeltevikSettings.FileOverride = Path.Combine(temp.Path, "settings.json");
        try
        {
            var window = Start("--studio");
            var tabs = window.FindControl<TabControl>("MainTabs")!;
            Assert.Equal("Instrument", (tabs.SelectedItem as TabItem)?.Header);
            window.Close();
            Assert.False(window.IsVisible);
            Dispatcher.UIThread.RunJobs();
        }
        finally { VeltevikSettings.FileOverride = null; }
    }

    // Settings > Folders... moves the folder card into its own window, filled in, and back on close.
    [AvaloniaFact]
    public void Settings_folders_opens_the_folder_card_in_its_window_and_takes_it_back()
    {
        using var temp = new TempFolder();
        VeltevikSettings.FileOverride = Path.Combine(temp.Path, "settings.json");
        try
        {
            var window = Start("--studio");
            var host = window.FindControl<ContentControl>("FoldersHost")!;
            var card = Assert.IsAssignableFrom<Control>(host.Content);
            var settings = window.FindControl<Menu>("MainMenu")!.Items.OfType<MenuItem>().Single(m => m.Header as string == "_Settings");
            Click(settings.Items.OfType<MenuItem>().Single());

            var folders = window.OwnedWindows.Single(w => w.Title == "Folders");
            Assert.Null(host.Content);
            Assert.Same(folders, TopLevel.GetTopLevel(card));
            Assert.False(string.IsNullOrEmpty(window.FindControl<SelectableTextBlock>("NewInstrumentPathText")!.Text));
            folders.Close();
            Assert.Same(card, host.Content);
            window.Close();
            Dispatcher.UIThread.RunJobs();
        }
        finally { VeltevikSettings.FileOverride = null; }
    }
}
