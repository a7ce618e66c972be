using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Desktop.ViewModels;
using InstrumentStudio.Ui;
using SimulationPanel.Desktop;
using SimulationPanel.Desktop.Views;
using Veltevik.Stream;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow : Window
{
    private readonly Dictionary<AdvancedFeature, bool> _featureChecked = [];
    private readonly Dictionary<AdvancedFeature, MenuItem> _featureItems = [];

    // Advanced menu feature set: built once, menu items kept so refreshes can mirror changes made in the
    // Advanced tab.
    private void EnsureFeatureItems()
    {
        if (_featureItems.Count > 0)
        {
            return;
        }
        foreach (var f in AdvancedControls.Features)
        {
            var item = new MenuItem
            {
                Header = f.Name,
                ToggleType = MenuItemToggleType.CheckBox,
                Tag = f,
            };
            ToolTip.SetTip(item, f.Tip);
            item.Click += (_, _) =>
            {
                var on = !FeatureChecked(f);
                AdvancedControls.SetChecked(f, on);
                ApplyAdvancedFeature(f, on);
            };
            AdvancedMenu.Items.Add(item);
            _featureItems[f] = item;
        }
    }

    private void InitAdvancedFeatures()
    {
        EnsureFeatureItems();
        foreach (var (f, item) in _featureItems)
        {
            item.IsChecked = FeatureChecked(f);
        }
        SyncMockFlight();
    }

    /// <summary>Toggle one feature from the home window (and the Advanced tab checkbox).</summary>
    public void ApplyAdvancedFeature(AdvancedFeature f, bool on)
    {
        EnsureFeatureItems();
        _featureChecked[f] = on;
        if (_featureItems.TryGetValue(f, out var item))
        {
            item.IsChecked = on;
        }
        SyncMockFlight();
    }

    private void SyncMockFlight()
    {
        var gated = MockGated;
        if (gated && OverrideBox.IsChecked == true)
        {
            _gateReverting = true;
            OverrideBox.IsChecked = false;
            _gateReverting = false;
            ApplyOverride();
        }
        OverrideBox.IsEnabled = true;
        OverrideBox.Opacity = gated ? 0.4 : 1.0;
        OverrideBox.Classes.Set("gated", gated);
        SyncOverrideTip();
    }

    private void SyncOverrideTip()
    {
        var f = AdvancedControls.MockFlight;
        var gatedTip = AdvancedControls.GatedTip(f, FeatureChecked(f)) ?? OverrideTip;
        ToolTip.SetTip(OverrideBox, _narrow ? "Mock Flight on. " + gatedTip : gatedTip);
        ToolTip.SetShowOnDisabled(OverrideBox, true); // visible even while the checkbox is gated off
    }

    /// <summary>When gated, refuse a manual Mock Flight toggle: revert it and show the status message.
    /// Returns true when the click was refused.</summary>
    private bool RefuseGatedMockFlight()
    {
        if (!MockGated || _gateReverting || OverrideBox.IsChecked != true)
        {
            return false;
        }
        _gateReverting = true;
        OverrideBox.IsChecked = false;
        _gateReverting = false;
        var f = AdvancedControls.MockFlight;
        StatusText.Text = AdvancedControls.GatedMessage(f, FeatureChecked(f));
        ToolTip.SetIsOpen(OverrideBox, true); // the popup may not auto-show on a gated control
        return true;
    }

    /// <summary>Hook invoked when Start-with-Windows is turned off while the tray helper is running: asks
    /// whether to stop it too. Null falls back to the dialog in SetStartAutoLaunchAsync.</summary>
    public Func<Task<bool>>? AskStopHelperOverride { get; set; }

    // Start auto-launch with Windows, plus its exit message in the log: "exit" only when Studio really quit.
    // A silent Start-with-Windows flip or a closed Auto-launch window is a bug, so it must leave a trace.
    private void SetupAutoLaunchStartup()
    {
        StartAutoLaunchItem.IsChecked = SafeStartWithWindows();
        PanelLauncher.StartWithWindowsChanged += OnStartWithWindowsChanged;
        Closed += (_, _) =>
        {
            PanelLauncher.StartWithWindowsChanged -= OnStartWithWindowsChanged;
            var open = PanelLauncher.RunningLabels();
            var list = open.Count == 0 ? "none" : string.Join(", ", open);
            LaunchTimer.Log(AppTray.Exiting ? "Studio exit, open panels: " + list : "Studio hidden to the tray, open panels: " + list);
        };
        PanelLauncher.StartupCheck(false);
        // A panel that opens its instruments through Sim Link asks the Studio for its own connection over a
        // pipe. The test host process must not create that pipe.
        if (Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "")
            .StartsWith("testhost", StringComparison.OrdinalIgnoreCase) == false)
        {
            StudioPanelPipe.StartServer();
            Closed += (_, _) => StudioPanelPipe.StopServer();
        }
    }

    // "Start Auto-Launch with Windows…" under Advanced (next to Mock Flight): turns Start-with-Windows on/off.
    // Turning it off asks whether to stop the running tray too. Checked = on.
    // Reading the setting can fail on a managed Windows, and this must report off instead of dying silently.
    private static bool SafeStartWithWindows()
    {
        try { return PanelLauncher.StartWithWindows; }
        catch { return false; }
    }

    private async void OnStartAutoLaunch(object? sender, RoutedEventArgs e)
    {
        await SetStartAutoLaunchAsync(!SafeStartWithWindows());
    }

    /// <summary>Turn Start-with-Windows on or off — the Advanced item and the auto-launch tray menu both
    /// use this, so the check state and the prompt to stop a running tray stay in one place.</summary>
    public async Task SetStartAutoLaunchAsync(bool on)
    {
        try
        {
            // Turning it on registers the autorun setting, then starts the tray right away so
            // launchers work this session without an extra click.
            PanelLauncher.SetStartWithWindows(on);
            StartAutoLaunchItem.IsChecked = on;
            if (on)
            {
                PanelLauncher.StartTrayIfNeeded();
                return;
            }
            // Turning it off while the tray is running asks whether to stop it or keep it running on its own.
            if (!PanelLauncher.IsTrayRunning())
            {
                return;
            }
            var stop = AskStopHelperOverride != null
                ? await AskStopHelperOverride()
                : await AskButtons("Auto-launch", StopHelperQuestion, "Stop it now", "Keep running");
            if (stop)
            {
                PanelLauncher.StopTray();
            }
        }
        catch (Exception e)
        {
            // A failed autorun write must not close the Auto-launch window:
            // say what happened and leave the checkbox showing the state actually stored.
            StartAutoLaunchItem.IsChecked = SafeStartWithWindows();
            await ShowNotice("Auto-launch", "Could not change Start auto-launch with Windows: " + e.Message);
        }
    }

    public bool TickQueued => Volatile.Read(ref _tickQueued) == 1;

    private readonly MainViewModel _vm = new();
    private bool _ignoreAlt = true;
    private readonly List<CatalogItem> _libItems = [];
    private readonly CatalogFilter _libFilter = new();
    private object _detailsItem = new();     // last shown Details target
    private string _detailsLoaded = "\u0001"; // instrument whose metadata is on screen
    private string _propSig = "";            // datarefs the About-loaded line was built from
    private readonly HashSet<string> _dataAutoChecked = new(StringComparer.OrdinalIgnoreCase);
    private readonly InputLineLog _inputsLog = new(500);
    private GridLength _outputHeight = new(140);
    // Top-menu panel entries; each panel adds a submenu (open / options / Pop Out)
    private readonly List<MenuItem> _panelMenus = [];
    // Panel-menu entries toggled by scope, and an entry per open pop-out window (set in RefreshPanelMenu)
    private readonly List<(MenuItem item, string scope)> _routed = [];
    private readonly List<MenuItem> _panelFileItems = [];
    private readonly List<MenuItem> _instrumentFileItems = [];
    // Mock Flight sliders: avionics panel key -> (slider, readout)
    private readonly Dictionary<string, (Slider slider, TextBlock readout)> _mockSliders = [];
    private readonly Dictionary<string, CheckBox> _comBoxes = [];

    private HardwareProfile _hw = new();
    private HwAssignmentSet _assign = new();
    private List<HwDeclaration> _decls = [];
    private List<HwDirectId> _directIds = [];
    private string _baseTitle = $"Simulation Instruments Studio {BuildInfo.Short}";
    public MainWindow()
    {
        InitializeComponent(true);
        DataContext = _vm;
        _vm.MapDataRequired += ShowMapDataRequired;
        _vm.MapReady += bmp => { if (MapImage != null) MapImage.Source = bmp; };
        _vm.ForeFlight.FileArrived += path => Avalonia.Threading.Dispatcher.UIThread.Post(() => ImportForeFlight(path));
        BindChrome();
        InitAdvancedFeatures();
        // Mock Flight feeds every open panel window live until the override turns off (then each clears back
        // to the simulator), so a panel opened before OR after a manual override change both pick it up.
        _vm.PublishToPanels = batch =>
        {
            foreach (var w in PanelRunWindow.Panels.All)
            {
                w.FeedMock(batch);
            }
            // Tablets Stream is this window's own panel (it lives in Studio, not PanelRunWindow.Panels)
            TabletStreams.Current?.FeedMock(batch);
        };
        // Mock Flight off clears the mock layer only: the simulator keeps feeding.
        _vm.ClearExtraOverrides = () =>
        {
            foreach (var w in PanelRunWindow.Panels.All)
            {
                w.ClearMock();
            }
            TabletStreams.Current?.ClearMock();
        };
        // A panel restored at launch exists only once the launcher has fed it its instruments, which can be
        // after Mock Flight switched on (the saved override state wins at start): push the mock into it then.
        PanelRunWindow.InstrumentsReady += () =>
        {
            if (_vm.TestFlightOverride) _vm.RepublishMock();
        };
        // Same race on the other side: Mock Flight switched on before the Tablets Stream host existed would
        // leave it streaming simulator values for good.
        TabletStreams.HostReady += () =>
        {
            if (_vm.TestFlightOverride) _vm.RepublishMock();
        };
        SetupAutoLaunchStartup();
        SetupPanelsTab();
        // Start the LAN data service once the window is open, so a firewall question has a window to own it.
        // With a parent seat saved and listening refused, the service only refreshes.
        Opened += async (_, _) =>
        {
            try
            {
                if (ParentSeat.Load(null) != null && !await LanFirewallWindow.AllowListenAsync(this)) LanDataService.Refresh(false);
                else LanDataService.Start();
            }
            catch { }
        };
        _ignoreAlt = false;
        _timer = new System.Timers.Timer(50);
        _timer.Elapsed += (_, _) =>
        {
            // The timer ticks at 20 Hz off the UI thread: post ONE update to the UI thread at a time,
            // not one per tick.
            if (Interlocked.Exchange(ref _tickQueued, 1) == 1) return;
            Dispatcher.UIThread.Post(() =>
        {
            Volatile.Write(ref _tickQueued, 0);
            ShowOutput();
            _vm.Tick();
            RefreshSimLink();
            RefreshPlanStatus();
            RefreshProps();
            UpdateInstrumentDetails();
            UpdateMenuScope();
            _instrument?.Refresh();
            // Read once: Restart's Stop and Run change it on another thread.
            var running = _vm.IsRunning;
            if (_wasRunning && !running)
            {
                CloseInstrumentOnStop();
            }
            else if (!_wasRunning && running && (_instrument == null || !_instrument.IsVisible))
            {
                ShowInstrument();        // run starts: instrument opens and takes focus
            }
            _wasRunning = running;
            if (_vm.MapFrame != null) MapImage.Source = _vm.MapFrame;
            ShowOutput();
        });
        };
        _timer.Start();
        WireHandoff();
        WireInputsHeard();
        // Remember where the visible Instrument window sits when Studio closes.
        Closing += (_, _) =>
        {
            var inst = _instrument;
            if (inst != null && inst.IsVisible) SaveInstrumentPosition(inst);
        };
        Closed += (_, _) =>
        {
            _libWatch?.Dispose();
            _timer.Dispose();
            StopDataCycleWatch();
            _vm.Bridge.Dispose();
        };
        Opened += (_, _) =>
        {
            StartDataCycleWatch();
        };
        Activated += (_, _) =>
        {
            // The Studio window has the user's attention: canned / Mock Flight values take over the connection.
            if (!OnPanelsTab) _vm.ClaimNice();
        };
        Opened += (_, _) =>
        {
            // Size the window to its content, shrunk a little so it is clearly smaller than the screen
            FitDefaultSize();
        };
        Opened += (_, _) =>
        {
            // Opening an instrument from outside (Explorer, a shortcut) picks it up here
            OpenFromLaunch();
        };
        Opened += async (_, _) =>
        {
            // An unfinished publish comes back as an offer to finish it. A failure here must never take
            // Studio with it.
            try { await PublishWizardWindow.OfferPendingAsync(this); }
            catch (Exception ex)
            {
                StatusText.Text = "Could not check for unfinished publishing: " + ex.Message;
                // Also record the failure in a log file in the temp folder.
                try
                {
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "veltevik-studio-errors.log"),
                        DateTime.Now.ToString("s") + " pending-publish\n" + ex + "\n\n");
                }
                catch { }
            }
        };
    }

    private void OpenFromLaunch()
    {
        if (string.IsNullOrWhiteSpace(LaunchOptions.Instrument))
        {
            return;
        }
        try
        {
            _vm.LoadInstrument(LaunchOptions.Instrument, LaunchOptions.DebugHold);
            ShowOutput();
            ShowInstrument();
            StatusText.Text = _vm.Status;
            LoadedText.Text = _vm.LoadedName;
            UpdateLoadedHeader();
            // The instrument author's own doorway: straight to its datarefs window for debugging
            if (LaunchOptions.OpenDatarefs)
            {
                OpenDatarefsFor(LaunchOptions.Instrument);
            }
        }
        catch (Exception ex)
        {
            ShowOpenError(LaunchOptions.Instrument, ex);
        }
    }

    private async void OnAbout(object? sender, RoutedEventArgs e)
    {
        await AboutWindow.Show(this, "Simulation Instruments Studio",
            "Edition: " + _vm.License.Edition + "\n" + _vm.License.Message);
    }

    // Top-left of the window: the loaded instrument (its type, else the folder name)
    // and the Simulation Instruments Studio label
    private void UpdateLoadedHeader()
    {
        RefreshNiceKnob();
        var path = _vm.LoadedPath;
        var name = path == null ? null : _vm.LoadedType ?? Path.GetFileName(path.TrimEnd('\\', '/'));
        Title = (name == null ? "" : name + " — ") + "Simulation Instruments Studio" + PublishWizardWindow.DevTag;
        LoadedHeader.Text = name ?? "No instrument loaded";
        LoadedPathText.Text = path ?? "Pick one from the library on the Instrument tab.";
        ToolTip.SetTip(LoadedPathText, path);
    }

    private void BindChrome()
    {
        StartRunStateWatch();
        UpdateLoadedHeader();
        LoadedText.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty)
            {
                UpdateLoadedHeader();
            }
        };
        SetupLibrary();
        SetupTabs();
        SetupUiRework();
        StatusText.Text = _vm.Status;
        RefreshSimLink();
        LoadedText.Text = _vm.LoadedName;
        UpdateLoadedHeader();
        AltSlider.Value = _vm.Altitude;
        AltValue.Text = ((int)_vm.Altitude) + " ft";
        _vm.ZoomMap(1);
        MapImage.Source = _vm.MapFrame;
    }

    private void OnHardware(object? sender, RoutedEventArgs e)
    {
        new HardwareWindow().Show(this);
    }

    private async void OnOpenInstrument(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Open instrument folder",
            AllowMultiple = false,
        });
        if (folders.Count == 0)
        {
            return;
        }
        var path = folders[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            _vm.LoadInstrument(path, false);
            ShowOutput();
            ShowInstrument();
            StatusText.Text = _vm.Status;
            LoadedText.Text = _vm.LoadedName;
            UpdateLoadedHeader();
        }
        catch (Exception ex)
        {
            ShowOpenError(path, ex);
        }
    }

    private async void OnDatarefs(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_vm.LoadedPath))
        {
            var notice = new Window
            {
                Title = "X-Plane datarefs",
                Width = 360,
                Height = 140,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new TextBlock
                {
                    Text = "Open an instrument first.",
                    Margin = new Thickness(16),
                    TextWrapping = TextWrapping.Wrap,
                },
            };
            await notice.ShowDialog(this);
            return;
        }
        var root = PackageLoader.Open(_vm.LoadedPath);
        OpenDatarefsWindow(root, _vm.LoadedId, _vm.LoadedPath);
    }

    private void OpenDatarefsWindow(string root, string uuid, string loadedPath)
    {
        new DatarefsWindow(root, uuid, loadedPath, _vm.SubscribedDatarefs(root), text =>
        {
            _vm.SetStatus(text);
            StatusText.Text = text;
        }, RefreshCustomDatarefBadges, _vm.PluginBus).Show(this);
    }

    private static string LibraryRoot => NewInstrumentFolder.Current(LibraryRoots.All(), LibraryRoots.DefaultRoot);

    private void SetupLibrary()
    {
        Picker.ShowStoreFilters = false;
        Picker.ShowNewButton = true;
        Picker.NewRequested += (_, _) => OnNewInstrument();
        Picker.FilterChanged += (_, _) => FillLibrary();
        LibraryHide.Changed += () => Dispatcher.UIThread.Post(FillLibrary);
        Picker.OpenItem = item =>
        {
            var path = item.LocalPath;
            if (path != null)
            {
                OpenFromLibrary(path);
            }
        };
        Picker.ItemMenu = item =>
        {
            var menu = new ContextMenu();
            var panelItem = PanelsView.MenuItemFor(item.LocalPath, item.Name, () => this, s => StatusText.Text = s);
            if (panelItem != null)
            {
                menu.Items.Add(panelItem);
            }
            AddStudioItems(item, menu);
            menu.Items.Add(new Separator());
            foreach (var common in Picker.CommonMenuItems(item, s => StatusText.Text = s))
            {
                menu.Items.Add(common);
            }
            menu.Items.Add(new Separator());
            var folders = new MenuItem { Header = "Select folders containing instruments…" };
            ToolTip.SetTip(folders, "Settings > Folders… > Library folders… — choose which folders Studio lists instruments from.");
            folders.Click += OnLibraryFolders;
            menu.Items.Add(folders);
            return menu;
        };
        Picker.List.DoubleTapped += (_, _) => OpenSelectedLibraryItem();
        Picker.List.SelectionChanged += (_, _) => UpdateInstrumentDetails();
        Picker.List.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                OpenSelectedLibraryItem();
                e.Handled = true;
            }
        };
        ScanLibrary();
        EnsureLibraryWatch();
    }

    // A row click always opens.
    private void OpenSelectedLibraryItem()
    {
        if (Picker.List.SelectedItem is CatalogItem { LocalPath: { } p })
            OpenFromLibrary(p);
    }

    /// <summary>
    /// Puts the notice in the status line and shows it in a small modal
    /// "Map data required" box with a single Close button.
    /// </summary>
    private async void ShowMapDataRequired(string notice)
    {
        StatusText.Text = notice;

        var close = new Button
        {
            Content = "Close",
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = notice, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(close);

        var box = new Window
        {
            Title = "Map data required",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel,
        };
        close.Click += (_, _) => box.Close();
        await box.ShowDialog(this);
    }

    private async void ScanLibrary()
    {
        var roots = LibraryRoots.All();
        var scan = ++_libScan;
        LibraryNoteText.Text = "Loading your library folders…";
        await LibraryLoader.Run(Picker, roots, found =>
        {
            _libItems.Clear();
            _libItems.AddRange(found);
            ThumbRenderer.Attach(_libItems, (item, png) => Dispatcher.UIThread.Post(() => item.PreviewPath = png));
            FillLibrary();
        }, () => scan == _libScan);
    }

    private void EnsureLibraryWatch()
    {
        _libWatch ??= new LibraryFolderWatcher();
        _libWatch.Start(LibraryRoots.All(), () => Dispatcher.UIThread.Post(() =>
        {
            ScanLibrary();
            _panels?.ReloadLibraries();
        }));
    }
}
