/*
 * Holds the editor's shared state and wires it up. The constructor builds the one-second sim timer
 * and the pairing launcher, and runs each setup step. Once the view is attached to a window, it
 * hooks that window's close and runs Opened a single time, as soon as the window is visible.
 * FillDisplays rebuilds the placement picker in a fixed order: numbered screens, saved tablets,
 * then "Custom size" and "Custom position". It selects the entry that matches the document's
 * placement, and flags are raised while it does so, so OnDisplayChanged ignores the picker's own
 * events. RefreshLibrary pushes the picker's filter into the view model and rebinds the visible
 * list.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using System.Reflection.PortableExecutable;
using System.Text.Json;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using InstrumentStudio.Core;
using static InstrumentStudio.Core.LuaInstrumentHost;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using SimPanel = InstrumentStudio.Core.Panel;
using SkiaSharp;
using SimulationPanel.Desktop.ViewModels;
using InstrumentStudio.Ui;
using PanelStream = InstrumentStudio.Core.PanelStream;
using Path = System.IO.Path;

#nullable enable

namespace SimulationPanel.Desktop.Views;

public partial class PanelsView : UserControl
{
    /// <summary>
    /// Owns the open document, the library and the current selection; every handler in this class
    /// reads and writes through it.
    /// </summary>
    readonly PanelViewModel _vm = new();
    /// <summary>
    /// Canvas tiles keyed by instance id; OnSizeText and OnAspectLink resize the tile found here
    /// along with the instrument.
    /// </summary>
    readonly Dictionary<string, Border> _tiles = new();
    readonly Dictionary<string, LuaInstrumentHost.PropertySheet> _specs = new();
    /// <summary>
    /// While true, WriteProp and the NICE knob combo return at once, so building the property list
    /// never writes values back or marks the panel dirty.
    /// </summary>
    bool _fillingProps; // property fields updated from code, not typing
    bool _fillingDisplay; // keep the placement picker honest as it changes
    /// <summary>
    /// OnSizeText returns while this is set, so ShowSize and ShowCaptureSelection can fill the
    /// width and height boxes without resizing the selection again.
    /// </summary>
    bool _fillingSize; // keep the size fields honest as tiles move
    PanelInstrument? _drag; // tile being dragged
    Point _press;
    bool _sizing; // the drag is a resize, not a move
    bool _groupSizing; // resizing a group of tiles together
    /// <summary>
    /// Holds instrument ids and capture ids alike; SelectedCapture treats a single id here, with no
    /// selected instrument, as a capture.
    /// </summary>
    readonly HashSet<string> _selected = new(); // tiles picked with shift-click
    readonly Dictionary<string, (double L, double T, double W, double H)> _origins = new(); // each tile at grab time
    Border? _groupFrame; // outline around the selected tiles while they are moved/resized together
    Border? _groupHandle; // their handle
    double _boxX, _boxY, _boxW, _boxH; // accumulated group change, kept by edge snapping
    const double Snap = 16; // grid size for arranging instruments
    XPlanePluginBus? _probe;                      // for the NICE controls race check

    readonly DispatcherTimer _simTimer;

    IReadOnlyList<NumberedScreen> _displayOrder = Array.Empty<NumberedScreen>();
    /// <summary>
    /// Index of the first tablet entry in DisplayList; it stays -1 until FillDisplays has run.
    /// </summary>
    int _tabletListStart = -1;
    /// <summary>
    /// A counter rather than a flag: each FillDisplays adds one and removes it later at Background
    /// priority, so selection events queued by a rebuild are still ignored by OnDisplayChanged.
    /// </summary>
    int _displayQuiet;

    const string LibraryFormat = "veltevik-catalog-id";
    public const string PanelDragFormat = "veltevik-panel-path"; // a panel card dragged out (launch, or drop onto the canvas)
    public const string CaptureDragFormat = "veltevik-capture-id";
    Point? _libPress; // grab point, so a slow click does not start a drag
    CatalogItem? _libItem; // and which one
    readonly HashSet<string> _captureHolds = []; // capture ids currently shown on the canvas
    bool _choosingCapture; // a capture is being added now, whichever way it was started

    Rectangle? _band; // rubber band while dragging on empty canvas
    Point _bandStart; // where the band was pressed
    HashSet<string>? _bandKeep; // tiles already selected, if shift was down

    const double EdgeSnapScreenPx = 12; // how close an edge must be before it jumps to snap (screen pixels)

    // A suite restart needs the whole machine reset, so it sits behind one
    // window after enough consecutive failures, not after each one.
    readonly HashSet<string> _restartPending = new();
    /// <summary>
    /// Created on first use with an 800 ms interval; AskRestartSoon stops and restarts it on each
    /// change, so the question waits for the last edit.
    /// </summary>
    DispatcherTimer? _restartAsk;
    /// <summary>
    /// The instance that the pending question is about; OnRestartAsk clears it before it shows the
    /// dialog.
    /// </summary>
    string? _restartAskFor;
    bool _restartDialogOpen;

    /// <summary>
    /// Stored as "true" or "false"; NiceHelpExpanded compares it without regard to case, so a
    /// missing value reads as collapsed.
    /// </summary>
    public const string NiceHelpExpandedKey = "panels.niceHelpExpanded";
    /// <summary>
    /// SyncNice shows this text while collapsed and NiceHelpText once expanded.
    /// </summary>
    public const string NiceShortText = "A NICE knob can turn any selected dial.";
    bool _syncingNice;
    public const string NiceHelpText = "NICE is the Larkspur Avionics control knob: two concentric rotary encoders and a push switch, like the knobs on many NAV/COM radios. It plugs into a USB port and can control any instrument dial, unless the instrument is set to ignore it. Touch a dial on a touch screen or click it with a mouse to choose it, then turn the NICE knob and it works as if it were wired to that dial. Most pilots fly with one NICE knob for the whole cockpit, so leave this set to Any channel and nothing else is needed. If you use a NICE knob at each screen, give each one the channel of the screen it sits by: press Devices..., or right-click the panel and choose Devices.";

    /// <summary>
    /// ApplyZoom sets its border to Max(2, 2 / scale); at 0.25 zoom that is 8 design units, which
    /// shows as 2 screen pixels.
    /// </summary>
    Border? _areaOutline;
    bool _pictureQuiet;
    PanelRunWindow? _editorRun;
    PanelDocument? _editorRunDoc;
    string? _savedJson;
    bool _dirtyNoted;
    string? _baseTitle;
    readonly Dictionary<string, (double L, double T, double W, double H)> _scaleBase = new();
    double _scaleLeft;
    double _scaleTop;
    bool _scaleBusy;
    readonly Stack<Step> _undo = new();
    readonly Stack<Step> _redo = new();
    string? _lastState;
    PanelDocument? _histDoc;
    bool _restoring;
    readonly HashSet<string> _connectedViewers = new();
    WindowSight? _wizardSight;
    DispatcherTimer? _captureTimer;
    readonly Dictionary<string, Image> _captureThumbs = new();
    public const double CompactWidth = 960;
    bool _compact;
    GridLength _optionsWidth;
    HardwareTrayView? _hwTray;
    (bool, string) _shownNice;
    Window? _hostWindow;
    bool _opened;
    string? _hostTitle;
    string? _panelPath;
    public const string StartupCheckText = "Start the auto-launch helper with Windows";
    LibraryFolders? _libFolders;
    string? _repoSamples;
    string? _storeCatalog;
    int _libScan;
    public const string LibraryModeKey = "panels.libraryMode";
    public const int ThumbWidth = 160;
    List<PanelEntry> _panelEntries = new();
    bool _fillingPanelFilters;
    Point? _panelPress;
    PanelEntry? _panelDrag;
    /// <summary>
    /// Capture tiles keyed by layer id, resized together with the layer in OnSizeText and
    /// OnAspectLink.
    /// </summary>
    readonly Dictionary<string, Control> _captureTiles = new();
    public const string RefreshRateHeader = "Refresh rate";
    public const string RemoveFromComputerText = "Remove from this computer";
    public const string RemoveFromComputerTip = "The pack stays installed. This computer is freed, so you can use the purchase on another computer.";
    string? _setupOfferId;
    CatalogItem? _describedItem;
    PanelInstrument? _describedPlaced;
    Border? _suggestBar;
    PanelSuggestion? _suggestion;
    ViewerDiscovery? _finder;
    ViewerSight? _chosenSight;
    Button? _chosenRow;
    Button? _tabletNext;
    IBrush? _chosenInk;
    readonly PanelStream.PairingLaunch? _pairing;
    bool _pairEnding;
    DispatcherTimer? _streamWatch;
    bool _streamWatchHooked;
    DateTime? _wakeStarted;
    string? _wakeName;
    bool _wakeAnswered;

    public PanelsView()
    {
        InitializeComponent();
        _hwTray = HardwareTray;
        // Started only by Opened, so ticks begin once the host window is shown.
        _simTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _simTimer.Tick += OnSimTimerTick;
        _pairing = new PanelStream.PairingLaunch();
        SetupPicker();
        SetupDescription();
        SetupLibraryDrag();
        SetupLibraryFileDrop();
        SetupPanelListMenu();
        SetupAircraftSuggest();
        // Registered with handledEventsToo, so the release still arrives after the slider itself
        // has handled the pointer.
        ScaleSlider.AddHandler(PointerReleasedEvent, OnScaleSliderSettled, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, true);
        AttachedToVisualTree += (_, _) =>
        {
            // Attachment can happen more than once; the stored window makes the close and open
            // hookups happen only once.
            if (_hostWindow != null || TopLevel.GetTopLevel(this) is not Window host) return;
            _hostWindow = host;
            host.Closed += OnClosed;
            // A window that is already visible will not raise Opened again, so the call is made at
            // once in that case.
            if (host.IsVisible) Opened();
            else host.Opened += (_, _) => Opened();
        };
    }

    /// <summary>The window this view is shown in, for dialogs it owns.</summary>
    Window? HostWindow => _hostWindow ?? TopLevel.GetTopLevel(this) as Window;

    void Opened()
    {
        // Both the attach path and the window's Opened event can get here; the flag keeps the
        // timer start and OnOpened to one run.
        if (_opened) return;
        _opened = true;
        _simTimer.Start();
        OnOpened(_hostWindow, EventArgs.Empty);
    }

    public static string DefaultPanelPath(string root)
    {
        // Uses the six-pack sample when it exists; otherwise it returns the two-gauge path without
        // checking that this file exists.
        var baltic = Path.Combine(root, "samples", "panels", "generic_6_pack.sispanel");
        return File.Exists(baltic) ? baltic : Path.Combine(root, "samples", "panels", "generic_two_gauge.sispanel");
    }

    static string FindRepoRoot()
    {
        // Walks up at most eight folders from the app's base directory, looking for
        // samples/instruments, and falls back to the current directory.
        var dir = AppContext.BaseDirectory;
        for (int i = 0; i < 8; i++)
        {
            if (Directory.Exists(Path.Combine(dir, "samples", "instruments"))) return dir;
            // At a drive root, ".." resolves to the same folder, so the remaining passes check the
            // same place again.
            dir = Path.GetFullPath(Path.Combine(dir, ".."));
        }
        return Directory.GetCurrentDirectory();
    }

    #region Screens

    /// <summary>
    /// Maps a raw screen index to its position in the picker, or 0 (the first display) when no
    /// screen has that index.
    /// </summary>
    int IndexOfRaw(int raw)
    {
        for (int i = 0; i < _displayOrder.Count; i++)
            if (_displayOrder[i].Screen.RawIndex == raw) return i;
        return 0;
    }

    void FillDisplays()
    {
        // Raised before Items.Clear, because clearing and refilling the list changes its
        // selection.
        _displayQuiet++; _fillingDisplay = true;
        DisplayList.Items.Clear();
        var screens = ScreenNames.Infos(Screens.All);
        _displayOrder = DisplayNumbering.Order(screens);
        foreach (var numbered in _displayOrder)
            DisplayList.Items.Add($"Display {numbered.Number}  ·  {numbered.Screen.Width}x{numbered.Screen.Height}"); // You never see the number Windows uses
        // With no screens, a single placeholder takes the first slot, so the tablet and custom
        // entries still follow it.
        if (DisplayList.Items.Count == 0) DisplayList.Items.Add("Display 1  ·  this window");
        _tabletListStart = DisplayList.Items.Count;
        foreach (var tablet in _vm.Document.Tablets ?? new List<TabletTarget>())
            DisplayList.Items.Add(PairingCopy.DisplayItem(tablet.Name, tablet.Width, tablet.Height));
        // These two entries are always last. For example, two screens and one tablet give items 0
        // and 1 for the screens, 2 for the tablet, 3 for "Custom size" and 4 for "Custom
        // position".
        DisplayList.Items.Add("Custom size");
        DisplayList.Items.Add("Custom position");
        var onPixels = string.Equals(_vm.Document.Display.Placement, "pixels", StringComparison.OrdinalIgnoreCase);
        var onCustom = string.Equals(_vm.Document.Display.Placement, "custom", StringComparison.OrdinalIgnoreCase);
        if (TabletLayout.IsTablet(_vm.Document.Display))
        {
            // Position of the active tablet among the saved tablets; when it is not found, the
            // code selects the last item, "Custom position".
            var sel = (_vm.Document.Tablets ?? new List<TabletTarget>()).FindIndex(t => t.Id == _vm.Document.ActiveTabletId);
            DisplayList.SelectedIndex = sel >= 0 ? _tabletListStart + sel : DisplayList.Items.Count - 1;
        }
        else if (onPixels) DisplayList.SelectedIndex = DisplayList.Items.Count - 2;
        else
            DisplayList.SelectedIndex = onCustom ? DisplayList.Items.Count - 1
                : Math.Max(0, IndexOfRaw(DisplayNumbering.Resolve(_vm.Document.Display, screens)));
        // Cleared before SyncWindowPrefs runs; _displayQuiet stays raised until the posted
        // decrement.
        _fillingDisplay = false;
        SyncWindowPrefs();
        Dispatcher.UIThread.Post(() => { if (_displayQuiet > 0) _displayQuiet--; }, DispatcherPriority.Background);

    }

    #endregion
    #region Library


    void RefreshLibrary()
    {
        // Authors come from the whole library, not only the visible items, so the author filter
        // can list every author.
        Picker.SetAuthors(_vm.Library.Items);
        Picker.ApplyTo(_vm.Filter);
        _vm.ApplyFilter();
        LibraryList.ItemsSource = _vm.Visible;
    }
    Avalonia.Controls.ListBox LibraryList => Picker.List;

    void SetupPicker()
    {
        // Every filter change reapplies the filter and rebinds the list.
        Picker.FilterChanged += (_, _) => RefreshLibrary();
        // A change to hidden items is handled later at Background priority rather than inside the
        // event.
        LibraryHide.Changed += () =>
            Dispatcher.UIThread.Post(RefreshLibrary, DispatcherPriority.Background);
        // A double tap adds the item, the same as the Add action.
        LibraryList.DoubleTapped += OnAddFromLibrary;
        Picker.ItemMenu = LibraryMenu;
    }
    #endregion
}
