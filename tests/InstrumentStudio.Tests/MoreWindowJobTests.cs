using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Desktop.Views;
using InstrumentStudio.Ui;
using SimulationPanel.Desktop;
using SimulationPanel.Desktop.Views;

namespace InstrumentStudio.Tests;

/// <summary>Jobs 9, 26, 28 and 49 through the main window's own menus, lists and buttons, with HOME,
/// settings, the library list and the auto-launch files in a temp folder.</summary>
[Collection("process-wide")]
public class MoreWindowJobTests
{
    sealed class Studio : IDisposable
    {
        public readonly TempFolder Temp = new();
        public readonly string Instruments;
        public readonly MainWindow Window = null!;
        readonly string? _home = Environment.GetEnvironmentVariable("HOME");

        public Studio(Action<Studio>? fill = null)
        {
            Environment.SetEnvironmentVariable("HOME", Temp.Path);
            Directory.CreateDirectory(Path.Combine(Temp.Path, "Documents"));
            VeltevikSettings.FileOverride = Path.Combine(Temp.Path, "settings.json");
            LocalCache.RootOverride = Path.Combine(Temp.Path, "cache");
            SharedLibrary.SharedPathOverride = Path.Combine(Temp.Path, "library-folders.json");
            AutoLaunchSettings.FileOverride = Path.Combine(Temp.Path, "autolaunch.json");
            PanelLauncher.StartupFolderOverride = Path.Combine(Temp.Path, "autostart");
            Instruments = Path.Combine(Temp.Path, "Instruments");
            Directory.CreateDirectory(Instruments);
            SharedLibrary.Save(new SharedLibrary.Data { Folders = [Instruments], InstallFolder = Instruments });
            fill?.Invoke(this);
            Window = new MainWindow();
            Window.Show();
            Dispatcher.UIThread.RunJobs();
        }

        public void Until(Func<bool> done) =>
            Assert.True(Pump(done));

        public T Owned<T>(Func<T, bool>? which = null) where T : Window
        {
            Until(() => Window.OwnedWindows.OfType<T>().Any(w => which?.Invoke(w) ?? true));
            return Window.OwnedWindows.OfType<T>().First(w => which?.Invoke(w) ?? true);
        }

        public MenuItem Menu(string top, string item) =>
            Window.FindControl<Menu>("MainMenu")!.Items.OfType<MenuItem>().First(m => m.Header as string == top)
                .Items.OfType<MenuItem>().First(i => (i.Header as string ?? "").Replace("_", "") == item);

        public void Dispose()
        {
            PanelLauncher.CloseAll();
            for (var i = 0; i < 3 && Window.OwnedWindows.Count > 0; i++)
                foreach (var w in Window.OwnedWindows.ToList()) w.Close();
            Window.Close();
            foreach (var ask in Window.OwnedWindows.ToList())
                Click(ask.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Don't save"));
            Dispatcher.UIThread.RunJobs();
            DraftInstruments.DiscardSession();
            VeltevikSettings.FileOverride = null;
            LocalCache.RootOverride = null;
            SharedLibrary.SharedPathOverride = null;
            AutoLaunchSettings.FileOverride = null;
            PanelLauncher.StartupFolderOverride = null;
            Environment.SetEnvironmentVariable("HOME", _home);
            Temp.Dispose();
        }
    }

    static Button ButtonOf(Window w, string text) => w.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text);

    // On the Instrument tab the File menu carries New/Open/Save As; New on the
    // Basic tier makes a temporary draft through the New instrument window and opens it.
    [AvaloniaFact]
    public void File_New_on_the_Instrument_tab_creates_and_opens_a_draft_instrument()
    {
        using var s = new Studio();
        s.Window.ShowInstrumentTab();
        Dispatcher.UIThread.RunJobs();
        Assert.True(s.Menu("_File", "Open package (.siff / .sisx / .zip)…").IsVisible);
        Assert.True(s.Menu("_File", "Save As…").IsVisible);

        Click(s.Menu("_File", "New…"));
        Click(ButtonOf(s.Owned<Window>(w => w.GetLogicalDescendants().OfType<Button>().Any(b => b.Content as string == "Create temporary draft")), "Create temporary draft"));
        var wizard = s.Owned<Window>(w => w.GetLogicalDescendants().OfType<Button>().Any(b => b.Content as string == "Next"));
        wizard.GetLogicalDescendants().OfType<TextBox>().First(t => t.IsEffectivelyVisible).Text = "Fuel gauge";
        Click(ButtonOf(wizard, "Next"));
        Click(ButtonOf(wizard, "Finish later"));
        s.Until(() => s.Window.FindControl<TextBlock>("StatusText")!.Text == "Loaded 512×512 Fuel gauge. Idle: press Run to start it.");
        Assert.Empty(Directory.EnumerateFileSystemEntries(s.Instruments));   // a draft, not saved into the library
    }

    // Packages dropped on the Panels tab's instrument list are copied into the install folder,
    // a name already there gets a numbered copy, and a file that is not a package is left out.
    [AvaloniaFact]
    public void Packages_dropped_on_the_instrument_list_are_installed_into_the_library()
    {
        using var s = new Studio();
        s.Window.ShowPanelsTab();
        var pkg = Path.Combine(s.Temp.Path, "Gauge.zip");
        System.IO.Compression.ZipFile.CreateFromDirectory(TempFolder.Instrument(s.Temp, "src/Gauge", "print('hi')"), pkg);
        var notes = s.Temp.Write("notes.txt", "not a package");
        var list = s.Window.Panels.FindControl<InstrumentPicker>("Picker")!.List;
        var at = list.TranslatePoint(new Point(list.Bounds.Width / 2, list.Bounds.Height / 2), s.Window)!.Value;
        var status = s.Window.Panels.FindControl<TextBlock>("StatusText")!;
        foreach (var round in new[] { "Gauge.zip", "Gauge (2).zip" })
        {
            var data = new DataObject();
            data.Set(DataFormats.Files, new IStorageItem[] { FileItem(pkg), FileItem(notes) });
            s.Window.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
            s.Window.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Copy);
            s.Until(() => File.Exists(Path.Combine(s.Instruments, round)));
            Assert.StartsWith("Installed 1 of 1 package(s) into " + s.Instruments, status.Text);
        }
        Assert.Equal(2, Directory.GetFiles(s.Instruments).Length);
        s.Until(() => list.ItemCount == 2);
    }

    // Unpack to Instruments folder on a packed instrument of the library: its own uuid is no clash,
    // so it unpacks beside the package under the same name and uuid.
    [AvaloniaFact]
    public void A_packed_instrument_unpacks_into_the_library_without_a_clash_with_itself()
    {
        string source = "", zip = "";
        using var s = new Studio(st =>
        {
            source = TempFolder.Instrument(st.Temp, "src/Gauge", "print('hi')");
            zip = Path.Combine(st.Instruments, "Gauge.zip");
            System.IO.Compression.ZipFile.CreateFromDirectory(source, zip);
        });
        s.Window.ShowInstrumentTab();
        var picker = s.Window.FindControl<InstrumentPicker>("Picker")!;
        CatalogItem? packed = null;
        s.Until(() => (packed = picker.List.Items.OfType<CatalogItem>().FirstOrDefault(i => i.LocalPath == zip)) is not null);

        var menu = picker.ItemMenu!(packed!);
        Click(menu.Items.OfType<MenuItem>().Single(i => i.Header as string == "Unpack to Instruments folder…"));
        var status = s.Window.FindControl<TextBlock>("StatusText")!;
        s.Until(() => status.Text?.StartsWith("Unpacked to ") == true);
        var dest = status.Text!["Unpacked to ".Length..];
        Assert.Equal(("Gauge", PackageLoader.ReadInfo(source).Uuid), (Path.GetFileName(dest), PackageLoader.ReadInfo(dest).Uuid));
        Directory.Delete(dest, true);
    }

    // Panel > Auto-launch... adds the aircraft loaded in the X-Plane stand-in as a rule, saves the
    // panel with it and lists it for the --tray helper; a later panel sees the suggestion bar when that
    // aircraft loads.
    [AvaloniaFact]
    public async Task Auto_launch_rules_are_saved_for_the_helper_and_the_loaded_aircraft_suggests_the_panel()
    {
        using var s = new Studio();
        var port = StandIn.FreePort();
        using var xplane = new StandIn("stubs/xplane/xplane_standin.py", "--port", port.ToString(), "--bind", "127.0.0.1", "--icao", "MISC172");
        SimulatorHost.Set("127.0.0.1:" + port);
        var (running, launch) = (PanelLauncher.IsTrayRunning, PanelLauncher.LaunchTray);
        var launched = 0;
        PanelLauncher.IsTrayRunning = () => false;
        PanelLauncher.LaunchTray = () => launched++;
        PanelsView.NamePromptOverride = _ => "Skyhawk panel";
        try
        {
            s.Window.ShowPanelsTab();
            Click(s.Menu("_Panel", "Auto-launch..."));
            var dialog = s.Owned<Window>(w => w.Title == "Auto-launch Skyhawk panel");
            var addCurrent = ButtonOf(dialog, "Add current aircraft");
            // awaiting hands the UI thread back, so the dialog's watcher and its ticker run
            for (var wait = 0; wait < 300 && !addCurrent.IsEnabled; wait++) await Task.Delay(50);
            Assert.True(addCurrent.IsEnabled);
            Click(addCurrent);
            Assert.Equal("MISC172", dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text);
            Click(ButtonOf(dialog, "Save"));
            var path = Path.Combine(PanelsFolder.Current(), "Skyhawk panel.sispanel");
            s.Until(() => AutoLaunchSettings.Load().Panels.Contains(path));
            var rule = Assert.Single(PanelDocumentIO.Load(path).Match!);
            Assert.Equal(["MISC172"], rule.Aircraft);
            Assert.Equal(1, launched);

            foreach (var w in s.Window.OwnedWindows.ToList()) w.Close();   // the one-time firewall notice
            Click(s.Menu("_Panel", "New panel"));
            Click(ButtonOf(s.Owned<Window>(w => w.Title == "New panel"), "Continue"));   // Basic: saving needs Builder
            s.Until(() => s.Window.OwnedWindows.Count == 0);
            AircraftMatch.Report(new LoadedAircraft("X-Plane", "Misc Skyhawk", "MISC172", "", ""));
            s.Until(() => s.Window.Panels.SuggestionText?.Contains("Skyhawk panel") == true);
        }
        finally
        {
            PanelsView.NamePromptOverride = null;
            (PanelLauncher.IsTrayRunning, PanelLauncher.LaunchTray) = (running, launch);
        }
    }

    // Hardware > Bluetooth... opens on a machine without a BLE host, says so and offers no scan.
    [AvaloniaFact]
    public void Bluetooth_window_says_bluetooth_is_not_available_here()
    {
        using var s = new Studio();
        s.Window.FindControl<TabControl>("MainTabs")!.SelectedItem = s.Window.FindControl<TabItem>("HardwareTab");
        Dispatcher.UIThread.RunJobs();
        Click(s.Window.FindControl<TabItem>("HardwareTab")!.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Bluetooth..."));
        var ble = s.Owned<BleScanWindow>();
        s.Until(() => ble.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Bluetooth LE is not available in this build of Studio on this system."));
        Assert.False(ButtonOf(ble, "Scan").IsEnabled);
    }
}
