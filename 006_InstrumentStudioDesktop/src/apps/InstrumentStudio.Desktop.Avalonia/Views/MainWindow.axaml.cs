using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.CodeDom.Compiler;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Sealing;
using InstrumentStudio.Desktop.ViewModels;
using InstrumentStudio.Ui;
using SimulationPanel.Desktop.Views;
using InstrumentStudio.Core.Library;
using Path = System.IO.Path;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow : Window
{
    // Hover tip shown on the main window's Override control (shared: the
    // window-cached tab selector carries the same control).
    private const string OverrideTip = "On: Mock Flight values, map position and a loaded flight plan win over the simulator for the Instrument tab and every running panel. Off: they are used only when no sim is connected. Set values and load a plan on the Mock Flight tab.";
    // Guard set while the Advanced Controls dialog is being refused, so the
    // reverted checkboxes' own Changed events do nothing.
    private bool _gateReverting;
    // Ask once per run before stopping the helper from the Stop-helper item.
    public const string StopHelperQuestion = "Auto-launch will no longer start with Windows, but the helper is still running in the notification area. Stop it now?";
    private int _tickQueued;
    private readonly System.Timers.Timer _timer;
    private InstrumentWindow? _instrument;
    // Details tab size at the last fit: the window is resized once per size
    // change, never every tick.
    private int _fitW;
    private int _fitH;
    // Key of the last auto-placed panel (setup+size): we never keep pushing a
    // panel the user moved.
    private string? _placedKey;
    private bool _wasRunning;

    // Set while filling the library tree programmatically (folder/instrument
    // item restore) so the TreeView's selection events never re-enter
    // themselves.
    private bool _fillingLibrary;
    // Bumps on every library scan; a worker whose number is stale (Refresh
    // clicked again or the folder changed) stops quietly instead of racing
    // the newer scan on the shared index files.
    private int _libScan;
    // Watches the 3D-model folder set: retarget/splitter/menu make or break a
    // library, so create/rename/delete refresh it by themselves instead of
    // waiting for the 15 s poll.
    private LibraryFolderWatcher? _libWatch;
    private (string Id, string Name)? _defaults;   // package id of the bundled default tree item
    // closing shut the window on purpose (File > Exit / helper Quit), so the
    // keep-running-in-the-tray handler must let it through
    private bool _closingForStop;
    // dragging the Details map image pans the picture (also what the trackpad
    // drag gesture and a second finger's tap deliver)
    private bool _mapDragging;
    // ...and how far since the press, so a stationary press can be capped
    private bool _mapPanning;
    private Avalonia.Point _panLast;
    // set while the launch rows are filled in code; the Changed events then
    // write nothing back
    private bool _fillingProps;

    private DispatcherTimer? _dataCycleTimer;
    private CancellationTokenSource? _dataCycleCts;
    private Ellipse? _accountDataDot;
    private int _dataCycleGeneration;
    private string? _dataUuid;
    private string? _dataInstrumentRoot;
    private bool _dataBusy;
    private CancellationTokenSource? _dataCts;
    private string? _lockedDataBuy;
    private bool _dataCtsCancelled;
    // Hardware tab's "Inputs mapped" log: every preference I/O the app was
    // addressed with while the tab is on screen. Subscribed only while the
    // tab is active, so it stays silent (and costs one delegate compare on
    // the send path) the rest of the time. _inputsDirty defers the log-
    // rendering walk of the chart tree to the next tab selection instead of
    // running it on every addressed group.
    private Action<string, string, string>? _onInputHeard;
    private bool _inputsDirty;
    private PanelsView? _panels;

    // 790 admits the wide toolbar's single row (every menu, status, Override
    // + helper, notice and timer): 780 was not quite enough and pushed the
    // button onto a second row. Below it the toolbar is the narrow two rows
    // instead.
    public const double NarrowWidth = 790;
    // the recorded 1035x690 screenshot: N5 status cards have to row up
    public const double MediumWidth = 1000;
    public const double ShortHeight = 640;
    // the 7-inch ~1285x760 display: the Hardware setup stops stacking under
    // the tree and goes back beside it (the tree pins to its split)
    public const double TinyHeight = 470;
    private bool _layoutReady;
    private bool _narrow;
    private bool _medium;
    private bool _short;
    private bool _syncingTabs;
    private object? _overrideContent;
    private bool _tiny;
    // path data (24-grid), reused from the top-bar icon: checked state is the
    // same glyph in the brand red.
    private const string PlanePath = "M21,16V14L13,9V3.5A1.5,1.5 0 0,0 11.5,2A1.5,1.5 0 0,0 10,3.5V9L2,14V16L10,13.5V19L8,20.5V22L11.5,21L15,22V20.5L13,19V13.5L21,16Z";
    private TextBox? _textFocus;
    private Separator? _panelFileSeparator;
    public const string StoreUrl = "https://store.example/";
    private bool _settingMock;
    private CheckBox? _magAutoBox;
    private CheckBox? _gpsFailBox;
    // last folder pushed to the page (null = auto). Reset when the page opens
    // so a fresh visit re-seeds from the currently broadcasting sim.
    private string? _hwSentAs;
    private bool _hwWatching;

    // names behind the "any controller" items, the split+combo in every
    // mapping row and the channels add-row's combo
    private const string AnyBoard = "(any controller)";
    // re-entrancy guard for the connected-device firmware check (set while
    // ensuring one board per vendor; cleared in finally)
    private bool _hwFwBusy;
    // which library item the last rescan should select
    private string? _highlightAfterScan;
    private bool _fillingNice;
    // the folders window, when open (its host does not survive a rebuild)
    private Window? _foldersWindow;

    // polls the external X-Plane sim; failure count decides when to offer
    // the plugin
    private int _xpFailedChecks;
    private bool _pluginOffered;

    // Stays off (no allocation, no tick) until a panel is adopted; lives for the window's life once on.
    private DispatcherTimer? _runStateTimer;
    // last status-bar text, so the Details refresh can tell which states matter
    private string _lastStatus = "";
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.Grid ShellGrid;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.Menu MainMenu;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.MenuItem LicensesMenu;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.MenuItem NewDataItem;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.MenuItem DataWizardItem;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.MenuItem StudioLicenseItem;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.MenuItem FreeComputerItem;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.MenuItem StartAutoLaunchItem;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.MenuItem AdvancedMenu;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.MenuItem StudioHelpMenu;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.MenuItem TroubleshootingItem;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.MenuItem OnlineTroubleshootingItem;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.MenuItem ReportBugItem;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.MenuItem RequestFeatureItem;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.MenuItem SendCrashLogsItem;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.MenuItem HelpStoreItem;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.StackPanel SimStatusBox;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.CheckBox OverrideBox;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock SimLabel;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.Shapes.Ellipse SimDot;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.Grid CompactTabBar;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.ComboBox TabPicker;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TabControl MainTabs;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TabItem PanelsTab;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.ContentControl PanelsHost;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TabItem InstrumentTab;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.Grid InstrumentGrid;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.Border InstrumentBar;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock LoadedHeader;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.SelectableTextBlock LoadedPathText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock RunStateText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock LoadedText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock LibraryNoteText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::InstrumentStudio.Ui.InstrumentPicker Picker;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.Border DetailsCard;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock DetailsName;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock DetailsMeta;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.ContentControl DetailsDescriptionHost;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.SelectableTextBlock DetailsPath;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock DetailsHint;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.StackPanel DataBox;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock DataStateText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock DataDisclaimerText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.ProgressBar DataProgressBar;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock DataResultText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.Border PropsCard;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.CheckBox NiceKnobBox;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.StackPanel PropList;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock NoSelectionText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.Grid MockGrid;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock DriveText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBox RouteBox;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock RouteMessage;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock AltValue;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.Slider AltSlider;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.StackPanel MockPanel;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock MapNoteText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.ComboBox ChartPicker;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.Image MapImage;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock SectionalStatusText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TabItem HardwareTab;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBox HwInputsLog;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBox HwLog;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TabControl HwTabs;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.ListBox HwDeviceList;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBox HwNameBox;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.ComboBox HwPortBox;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock HwPortStatus;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock HwInstrumentText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.StackPanel HwWiringPanel;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.StackPanel HwFnRows;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.SelectableTextBlock HwConflictText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.StackPanel HwChannelRows;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.SelectableTextBlock HwToolsText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TabItem FlightPlansTab;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock BridgeComingSoon;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.CheckBox BridgeEnabledBox;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.CheckBox BridgeLoadBox;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock BridgeStatusText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TabItem PublishTab;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.Border PublisherInvite;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock PublisherStateText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.ContentControl FoldersHost;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.SelectableTextBlock NewInstrumentPathText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.SelectableTextBlock PanelsFolderPathText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.SelectableTextBlock GnsPathText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.SelectableTextBlock XPlanePathText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.SelectableTextBlock MsfsPathText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.SelectableTextBlock WatchPathText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock WatchText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock RxpStatusText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock XPlaneStatusText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock MsfsStatusText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.GridSplitter OutputSplitter;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.DockPanel OutputDock;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBox OutputBox;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock DataCycleBannerText;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.3.0")]
    internal global::Avalonia.Controls.TextBlock StatusText;

    private async Task ActivateWithCodeFromMenu()
    {
        var picked = await this.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the instrument package to activate",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Sealed instrument package") { Patterns = ["*.sisx"] }]
        });
        if (picked.Count == 0) return;
        var path = picked[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path)) return;
        if (await ActivateWithCodeAsync(path))
            OpenPackageFile(path);
    }

    private async Task<bool> ActivateWithCodeAsync(string sisxPath)
    {
        return await ActivationCodeWindow.Show(this, sisxPath);
    }

    private async Task AddPackLicenseAndReopen(string sisxPath)
    {
        var picked = await this.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Enter order code for this pack",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Pack file (.sislic)") { Patterns = ["*.sislic", "*.json"] }]
        });
        if (picked.Count == 0) return;
        var path = picked[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path)) return;
        if (!PackLicenseInstall.IsSealedLicense(path))
        {
            await ShowNotice("Enter order code", "That file is not a pack purchase. Choose the .sislic file for this instrument.");
            return;
        }

        var installed = PackLicenseInstall.Install(path, null, null, null);
        if (!installed.Installed)
        {
            await ShowNotice("Enter order code", installed.Message);
            return;
        }
        // pack files carry pack_id + order_code; still verify the .sisx matches this pack
        if (installed.PackLicense)
        {
            var packId = OpenErrors.PackageIdOf(sisxPath);
            if (packId != null && installed.PackageId != null
                && !string.Equals(packId, installed.PackageId, StringComparison.Ordinal))
            {
                await ShowNotice("Enter order code",
                    "That file is for a different pack. It was saved, but " + Path.GetFileName(sisxPath) + " is still not unlocked on this computer.");
                return;
            }
        }

        UpdatePublisherGate();
        OpenPackageFile(sisxPath);
    }

    private void OpenPackageFile(string path)
    {
        try
        {
            _vm.LoadInstrument(path, false);
            var (showPath, note) = RememberInLibrary(path);
            if (!string.Equals(Path.GetFullPath(showPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
            {
                // reopen the library copy so identity/source match it
                try { _vm.LoadInstrument(showPath, false); }
                catch { }
            }
            ShowOutput();
            ShowInstrument();
            ShowInstrumentTab();
            StatusText.Text = note ?? _vm.Status;
            LoadedText.Text = _vm.LoadedName;
            UpdateLoadedHeader();
            ScanLibrary();
            _panels?.ReloadLibraries();
        }
        catch (Exception ex)
        {
            ShowOpenError(path, ex);
        }
    }

    /// <summary>
    /// Opening a .sisx is how a package joins the library: it is placed into
    /// the active install folder (or the default instruments folder), and a
    /// library root added on the way is saved to the library-root list.
    /// Path = the path open loads next. Note = a one-line status when the add
    /// failed, named with the cause; null when it worked.
    /// </summary>
    private (string Path, string? Note) RememberInLibrary(string path)
    {
        try
        {
            var roots = LibraryRoots.All();
            var installFolder = LibraryFolders.Load().ActiveInstallFolder ?? UserFolders.DefaultInstrumentsFolder();
            var placed = PackageLibrary.Place(path, roots, installFolder);
            if (placed.AddedRoot)
                LibraryRoots.Save(roots);
            return (placed.Path, null);
        }
        catch (Exception ex)
        {
            return (path, "Opened, but it could not be added to the instrument list: " + ex.Message);
        }
    }

    public bool MockFlightOn => _vm.TestFlightOverride;
    private bool MockGated => !FeatureChecked(AdvancedControls.MockFlight);

    public MenuItem AdvancedFeatureItem(AdvancedFeature f)
    {
        EnsureFeatureItems();
        return _featureItems[f];
    }

    private bool FeatureChecked(AdvancedFeature f)
    {
        return _featureChecked.TryGetValue(f, out bool on) ? on : AdvancedControls.IsChecked(f);
    }
}
