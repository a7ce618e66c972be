/*
 * Wires the Panel tool's UI events to the rest of the view. It covers canvas focus, the
 * scale-slider gesture, zoom on resize, a periodic timer for simulator status and unsaved changes,
 * window open and close, and dragging items out of the library. OnOpened loads the libraries and
 * the starting panel document before it rebuilds the canvas and takes a baseline. The dirty state
 * compares the document's JSON against the baseline string kept in _savedJson. A library drag is
 * armed by pointer press in _libPress and _libItem, and move or release clears both.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Ui;

namespace SimulationPanel.Desktop.Views;

/// <summary>
/// The Panel tool: the design canvas and the instrument library.
/// </summary>
public partial class PanelsView : UserControl
{
    // ---- thumbnails ----
    private static readonly Dictionary<string, Bitmap> PreviewCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A small labelled chip that shows a state.</summary>
    internal static Control StateChip(string s)
    {
        // The bottom border is 2 pixels against 1 on the other sides, and the text size is taken
        // from EdgeSnapScreenPx.
        var c = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x2E, 0x33, 0x3D)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x46, 0x4C, 0x5A)),
            BorderThickness = new Thickness(1, 1, 1, 2), CornerRadius = new CornerRadius(5),
            Padding = new Thickness(7, 2), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = s, FontSize = EdgeSnapScreenPx, Foreground = Brushes.White }
        };
        return c;
    }

    // ---- help: how to use the design canvas ----
    private static readonly (string Section, (string Task, string[] Keys)[] Rows)[] HelpSections =
    {
        ("Adding instruments", new (string, string[])[]
        {
            ("Add an instrument where you drop it", new[] { "Drag from library" }),
            ("Add an instrument at the top-left", new[] { "Double-click" }),
            ("See author, price, and status", new[] { "Hover in library" }),
            ("Buy a Premium instrument placed as a preview", new[] { "Buy button" })
        }),
        ("Selecting", new (string, string[])[]
        {
            ("Select one instrument", new[] { "Click" }),
            ("Add to or remove from the selection", new[] { "Shift", "Click" }),
            ("Window select: only instruments fully inside", new[] { "Drag left → right" }),
            ("Crossing select: anything the box touches", new[] { "Drag right → left" }),
            ("Add a box selection to the current one", new[] { "Shift", "Drag" }),
            ("Clear the selection", new[] { "Click empty space" })
        }),
        ("Moving and sizing", new (string, string[])[]
        {
            ("Move; edges and corners snap to neighbors", new[] { "Drag" }),
            ("Resize; snaps to a neighbor's size or edges", new[] { "Drag corner grip" }),
            ("Scale several instruments together", new[] { "Gold handle" }),
            ("Zoom several selected instruments 25% to 200%", new[] { "Scale slider" }),
            ("Type an exact top-left position", new[] { "Right-click", "Set position" }),
            ("Type an exact size", new[] { "Width / Height" }),
            ("Scale everything to fill the display", new[] { "Fill display" })
        }),
        ("Right-click menu", new (string, string[])[]
        {
            ("Preset sizes: 100% native, 75%, 50%, 25%", new[] { "Size" }),
            ("Match the nearest instrument's size", new[] { "Match size" }),
            ("Copy the selection, offset slightly", new[] { "Duplicate" }),
            ("Change stacking order", new[] { "Bring to front", "Send to back" })
        }),
        ("Editing", new (string, string[])[]
        {
            ("Undo the last change", new[] { "Ctrl", "Z" }),
            ("Redo", new[] { "Ctrl", "Y" }),
            ("Remove the selection", new[] { "Delete" }),
            ("Open this help", new[] { "F1" }),
            ("Close the running panel (or right-click it)", new[] { "Close panel" })
        }),
        ("View", new (string, string[])[]
        {
            ("Zoom the design view (layout is unchanged)", new[] { "Zoom" }),
            ("Cyan border: the usable area of the chosen display", new[] { "Show panel on" })
        })
    };

    // ---- design canvas ----
    private void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Any press on the canvas moves keyboard focus to it; the press is not otherwise handled
        // here.
        DesignCanvas.Focus();
    }

    // ---- scale slider ----
    private void OnScaleSliderPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // The slider reports changes to every property, so only Value changes drive OnScaleSlider.
        if (e.Property == RangeBase.ValueProperty)
            OnScaleSlider();
    }

    private void OnNiceFontPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only FontSize changes trigger SyncNiceFonts; other property changes on the sender are
        // ignored.
        if (e.Property == TemplatedControl.FontSizeProperty)
            SyncNiceFonts();
    }

    /// <summary>Mouse-up at the end of a scale-slider drag.</summary>
    private void OnScaleSliderSettled(object? _, PointerReleasedEventArgs? e) => EndScaleSlider();

    /// <summary>
    /// A scale-slider gesture can end by pointer release, capture loss, key up or focus loss, and
    /// each routes to EndScaleSlider, so it may run more than once per gesture.
    /// </summary>
    private void OnScaleSliderCaptureLost(object? sender, PointerCaptureLostEventArgs e) => EndScaleSlider();

    private void OnScaleSliderKeyUp(object? sender, KeyEventArgs e) => EndScaleSlider();

    private void OnScaleSliderLostFocus(object? sender, RoutedEventArgs e) => EndScaleSlider();

    private void OnCanvasSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Only the first zoom entry re-applies zoom when the canvas resizes; with any other entry
        // selected, a resize leaves the zoom as it is.
        if (ZoomList.SelectedIndex == 0)
            ApplyZoom();
    }

    // ---- lifetime ----
    private void OnSimTimerTick(object? sender, EventArgs e)
    {
        // Each tick runs the three refresh steps in this order inside PeriodicTrace.Run under the
        // "sim-timer" tag.
        PeriodicTrace.Run("sim-timer", () =>
        {
            RefreshSimLink();
            ShowDirtyState();
            AdoptNewTablet();
        });
    }

    /// <summary>What the connection line says about the simulators.</summary>
    private void RefreshSimLink()
    {
        // xp is true only when the running panel's bus, or the probe if there is none, reports
        // IsOpen; if both are null it is false.
        bool xp = (PanelRunWindow.Live ?? _probe)?.IsOpen == true;
        bool msfs = InstrumentStudio.Core.Live.Sim.IsOpen;
        var notice = InstrumentStudio.Core.SimStatus.Current();
        SimLink.Text = InstrumentStudio.Core.SimStatus.Text(xp, msfs, notice);
        // The colour string from SimStatus is parsed on every tick, and Color.Parse throws on text
        // it cannot read.
        SimLink.Foreground = new SolidColorBrush(Color.Parse(InstrumentStudio.Core.SimStatus.Color(xp, msfs, notice)));
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Stopping the timer first means no tick can reach _probe after it is disposed below.
        _simTimer.Stop();
        // Running panels are closed only when the tray is not active; with the tray active they
        // keep running.
        if (!AppTray.Active)
            PanelLauncher.CloseAll();
        _probe?.Dispose();
    }

    private async void OnOpened(object? sender, EventArgs e)
    {
        // The retry is started and not awaited, so its outcome and any exception are not observed
        // here.
        _ = InstrumentStudio.Core.Sealing.LicenseRemoval.RetryPendingAsync(null);
        StartLicenseChecks();
        FillDisplays();
        string root = FindRepoRoot();
        string samples = Path.Combine(root, "samples", "instruments");
        // _repoSamples stays null when the samples folder does not exist under the root.
        _repoSamples = Directory.Exists(samples) ? samples : null;
        _storeCatalog = Path.Combine(root, "samples", "store", "catalog.json");
        string? synced = await SyncSamplesAsync(root);
        LoadAllLibraries();
        // A path returned by the sample sync takes priority over the default panel path.
        string panelPath = synced ?? DefaultPanelPath(root);
        if (File.Exists(panelPath))
        {
            // If the file is missing, the view model keeps whatever document it already had.
            _vm.Document = PanelDocumentIO.Load(panelPath);
            // Relative package paths are made absolute against the root, so root /r and
            // "samples/instruments/a" become /r/samples/instruments/a; blank or rooted paths are
            // left as they are.
            foreach (PanelInstrument inst in _vm.Document.Instruments)
                if (!string.IsNullOrWhiteSpace(inst.PackagePath) && !Path.IsPathRooted(inst.PackagePath))
                    inst.PackagePath = Path.GetFullPath(Path.Combine(root, inst.PackagePath));
        }
        RefreshLibrary();
        RebuildCanvas();
        FillDisplays();
        RefreshCaptureList();
        // The baseline is taken only after loading, path rewriting and the canvas rebuild.
        AcceptOpenBaseline();
        // The event is marshalled onto the UI thread with Post before SyncLaunchUi touches
        // controls.
        PanelLauncher.RunningChanged += () => Dispatcher.UIThread.Post(SyncLaunchUi);
        SyncLaunchUi();
        StatusText.Text = _vm.Status;
    }

    // ---- library ----
    private void OnLibraryChanged(object? sender, EventArgs e)
    {
        RefreshLibrary();
    }

    private void QueueLibraryRefresh()
    {
        // Posting queues the refresh on the UI thread, so this can be called from any thread.
        Dispatcher.UIThread.Post(RefreshLibrary);
    }

    private void OnLibraryPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press arms a library drag.
        if (!e.GetCurrentPoint(LibraryList).Properties.IsLeftButtonPressed)
            return;
        _libPress = e.GetPosition(LibraryList);
        // If the pressed element's DataContext is not a CatalogItem, _libItem is null and no drag
        // starts.
        _libItem = (e.Source as Control)?.DataContext as CatalogItem;
    }

    private async void OnLibraryPointerMoved(object? sender, PointerEventArgs e)
    {
        // A drag needs both a recorded press and an item from OnLibraryPointerPressed.
        if (_libPress is not { } press || _libItem is null)
            return;
        if (!e.GetCurrentPoint(LibraryList).Properties.IsLeftButtonPressed)
        {
            _libPress = null;
            return;
        }
        var delta = e.GetPosition(LibraryList) - press;
        // Movement is measured as |dx| + |dy|, so 5 right and 3 down gives 8 and starts the drag,
        // while 4 and 3 gives 7 and waits.
        if (Math.Abs(delta.X) + Math.Abs(delta.Y) < 8)
            return;
        var item = _libItem;
        // Both fields are cleared before awaiting, so moves during the drag cannot start a second
        // one.
        _libPress = null;
        _libItem = null;
        var data = new DataObject();
        // Only the catalog item's Id travels in the drag data, under LibraryFormat.
        data.Set(LibraryFormat, item.Id);
        await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy);
    }

    private void OnLibraryPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _libPress = null;
        _libItem = null;
    }

    // ---- selection and dirty state ----
    private bool IsSelected(PanelInstrument i) => _selected.Contains(i.InstanceId);

    private void AcceptBaseline(string phase)
    {
        string json = PanelDocumentIO.ToJson(_vm.Document);
        // A trace note is written only when an earlier non-empty baseline exists and the new JSON
        // differs from it.
        if (_savedJson is { Length: > 0 } && json != _savedJson)
            CaptureTrace.Note("dirty", phase + " baseline " + PanelDirtyDiff.Describe(_savedJson, json)
                + " caller=" + PanelDirtyDiff.Caller());
        _savedJson = json;
        // Resetting _dirtyNoted lets the next change away from this baseline be noted again.
        _dirtyNoted = false;
        ShowDirtyState();
    }

    internal static MenuItem MenuEntry(string text, Action act)
    {
        var item = new MenuItem { Header = text };
        item.Click += (_, _) => act();
        return item;
    }

    private InstrumentStudio.Core.Aviation.DataWizard.Instrument WizardInstrument(PanelInstrument i) =>
        new(i.Uuid.Trim(), InstrumentName(i));

    /// <summary>The simulator root reported by the live bus, or by the probe when none runs.</summary>
    private string? ReportedSimRoot()
    {
        // The same fallback as RefreshSimLink applies: the running panel's bus first, then the
        // probe.
        InstrumentStudio.Core.XPlanePluginBus? bus = PanelRunWindow.Live ?? _probe;
        if (bus is null)
            return null;
        return bus.ReportedRoot;
    }
}
