/*
 * Handles the panel list and the screen-capture layers of the panel editor. Panel-list rows carry
 * a PanelEntry whose file is read on demand to start a new panel, clone a panel, merge
 * instruments, launch a panel or feed the aviation data wizard. The host can take over the wizard,
 * the download and the launch through delegate properties. Capture layers in
 * `_vm.Document.Captures` become canvas tiles in `_captureTiles` and list thumbnails in
 * `_captureThumbs`, which a 100 ms timer refreshes while `_captureHolds` holds any id.
 * `PlaceCapture` adds to that hold set and the list's remove action drops ids from it, keeping
 * acquire and release calls on the capture hub paired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.Panel;
using static InstrumentStudio.Core.Aviation.DataWizard;
using CatalogItem = InstrumentStudio.Core.Library.CatalogItem;
using SimulationPanel.Desktop.ViewModels;

namespace SimulationPanel.Desktop.Views;

public partial class PanelsView : UserControl
{
    /// <summary>
    /// When `HostNewPanelNote` returns any non-null value, a modal notice with a single Continue
    /// button is shown first. Only whether a value came back matters; its text is not displayed.
    /// Closing the notice by any means still goes on to create the panel.
    /// </summary>
    private async void OnNewPanelButton(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var note = HostNewPanelNote?.Invoke();
        if (note != null)
        {
            var no = new Button { Content = "Continue" };
            var dlg = new Window { Title = "New panel", Width = 460, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 10, Children = { new TextBlock { Text = "You can create and edit a new panel. Saving needs Builder ($4/month or $39/year).", TextWrapping = Avalonia.Media.TextWrapping.Wrap }, no } } };
            no.Click += (_, _) => dlg.Close();
            // Awaiting the dialog means `OnNewPanel` runs only after the notice has closed.
            await dlg.ShowDialog(HostWindow!);
        }
        OnNewPanel(sender, e);
    }

    /// <summary>
    /// Clones the selected panel into a new, unsaved document. If the source file fails to load,
    /// the exception message goes to the status bar and nothing else happens.
    /// </summary>
    private async void OnClonePanel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if ((PanelList.SelectedItem as ListBoxItem)?.Tag is not PanelEntry entry) return;
        PanelDocument src;
        try { src = PanelDocumentIO.Load(entry.Path); }
        catch (System.Exception ex) { StatusText.Text = ex.Message; return; }
        var name = new TextBox { Text = entry.Name + " copy", Watermark = "Name" };
        var left = new TextBox { Text = "0", Watermark = "Left" };
        var top = new TextBox { Text = "0", Watermark = "Top" };
        var yes = new Button { Content = "Create copy" };
        var no = new Button { Content = "Cancel" };
        // Only the Create copy button sets this flag, so Cancel or closing the window with its
        // frame leaves it false and aborts the clone.
        bool made = false;
        var dlg = new Window { Title = "Clone panel", Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 8, Children = { new TextBlock { Text = "The source panel is not changed. The copy opens here and is not saved until you save it.", TextWrapping = Avalonia.Media.TextWrapping.Wrap }, name,
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { left, top, yes, no } } } } };
        yes.Click += (_, __) => { made = true; dlg.Close(); };
        no.Click += (_, __) => dlg.Close();
        await dlg.ShowDialog(HostWindow!);
        // The discard question comes after the dialog, so the current document is put at risk only
        // once the user has committed to the copy.
        if (!made || !await ConfirmDiscardAsync()) return;
        // A blank or whitespace name falls back to the default; for example, source "Cockpit" with
        // an empty box gives "Cockpit copy". Typed names are trimmed.
        var doc = new PanelDocument { Name = string.IsNullOrWhiteSpace(name.Text) ? entry.Name + " copy" : name.Text!.Trim() };
        // An empty array is passed as the instruments already present, because the new document
        // starts with none.
        doc.Instruments.AddRange(PanelCopy.Import(src.Instruments, System.Array.Empty<PanelInstrument>()));
        doc.Display.Placement = "custom";
        // Text that does not parse as an integer, such as "12.5" or "", leaves that coordinate at
        // the Display default instead of failing.
        if (int.TryParse(left.Text, out var cx)) doc.Display.X = cx;
        if (int.TryParse(top.Text, out var cy)) doc.Display.Y = cy;
        doc.Display.Width = src.Display.Width;
        doc.Display.Height = src.Display.Height;
        // No file path is passed, so the copy is not tied to any file.
        ReplaceDocument(doc, null, "");
        StatusText.Text = $"Copied {doc.Instruments.Count} instrument(s) from {entry.Name}. That file was not changed.";
    }

    /// <summary>
    /// Merges another panel file's instruments into the open document. The current instruments are
    /// passed to `PanelCopy.Import` alongside the source instruments, and the source file is only
    /// read.
    /// </summary>
    private void ImportPanelInstruments(string path)
    {
        PanelDocument src;
        try { src = PanelDocumentIO.Load(path); } catch (System.Exception e) { StatusText.Text = e.Message; return; }
        var added = PanelCopy.Import(src.Instruments, _vm.Document.Instruments);
        _vm.Document.Instruments.AddRange(added);
        // The canvas is rebuilt after the add so the new instruments get tiles.
        RebuildCanvas();
        StatusText.Text = $"{added.Count} instrument(s) copied onto this panel. {Path.GetFileName(path)} was not changed.";
    }

    private void SetupPanelListMenu()
    {
        // Tunnel routing with handledEventsToo set lets a right-click select the row under the
        // pointer before the ListBox or the context menu handles the press. The Opening check
        // below then sees that row.
        PanelList.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(PanelList).Properties.IsRightButtonPressed) return;
            SelectRowAt(e.Source as Avalonia.Visual);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        var wiz = new MenuItem
        {
            Name = "PanelListDataWizardItem",
            Header = "Set up aviation data…",
        };
        ToolTip.SetTip(wiz, "Step-by-step: buy aviation data, use your aviation data on this computer, then download. Opens on the next step to do.");
        wiz.Click += async (_, _) => await RunPanelListDataWizard();
        PanelListMenu.Items.Add(wiz);
        // The menu is cancelled unless the current selection is a panel row. A right-click that
        // hits no row leaves any earlier selection in place.
        PanelListMenu.Opening += (_, e) =>
        {
            if ((PanelList.SelectedItem as ListBoxItem)?.Tag is not PanelEntry)
                e.Cancel = true;
        };
    }

    /// <summary>
    /// Finds the row by trying, in order, the source itself, its visual ancestors and its logical
    /// ancestors, which covers presses on templated content. Returns false and leaves the selection
    /// alone when none of these is a ListBoxItem.
    /// </summary>
    public bool SelectRowAt(Avalonia.Visual? source)
    {
        var item = source as ListBoxItem
            ?? (source?.FindAncestorOfType<ListBoxItem>())
            ?? ((Avalonia.LogicalTree.ILogical?)source)?.FindLogicalAncestorOfType<ListBoxItem>();
        if (item == null) return false;
        PanelList.SelectedItem = item;
        return true;
    }

    /// <summary>Downloads the given data targets; when unset, the view downloads them itself.</summary>
    public System.Func<System.Collections.Generic.IReadOnlyList<string>, System.Threading.Tasks.Task>? HostDownloadData { get; set; }

    /// <summary>Runs the aviation data wizard in the host; when unset, the view shows its own wizard.</summary>
    public System.Func<ScopeBags, Scope, string?, System.Threading.Tasks.Task>? HostAviationDataWizard { get; set; }

    /// <summary>
    /// Returns an empty list, never an exception, when no panel row is selected, the file no longer
    /// exists or loading throws.
    /// </summary>
    public IReadOnlyList<Instrument> SelectedPanelInstruments()
    {
        var entry = (PanelList.SelectedItem as ListBoxItem)?.Tag as PanelEntry;
        if (entry is null || !File.Exists(entry.Path))
            return System.Array.Empty<Instrument>();
        try { return PanelMenuText.PanelInstruments(PanelDocumentIO.Load(entry.Path)); }
        catch { return System.Array.Empty<Instrument>(); }
    }

    /// <summary>Instruments of all panels in the list, each once.</summary>
    public IReadOnlyList<Instrument> ShownPanelsInstruments()
    {
        var result = new List<Instrument>();
        // Instruments are de-duplicated by Uuid, ignoring case, with the first panel in list order
        // winning. For example, "ABC" on one panel and "abc" on a later one count once.
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // When ItemsSource is null the result is empty, even if rows exist.
        if (PanelList.ItemsSource is not System.Collections.IEnumerable shown) return result;
        foreach (var item in shown)
        {
            if (item is not ListBoxItem row || row.Tag is not PanelEntry entry || !File.Exists(entry.Path))
                continue;
            try
            {
                foreach (var instrument in PanelMenuText.PanelInstruments(PanelDocumentIO.Load(entry.Path)))
                    if (seen.Add(instrument.Uuid)) result.Add(instrument);
            }
            catch { /* a damaged panel file contributes nothing here */ }
        }
        return result;
    }

    /// <summary>The Library pane's highlighted item, otherwise the selected instruments.</summary>
    public IReadOnlyList<Instrument> HighlightedOrMarkedInstruments()
    {
        // A library selection with a non-blank Uuid wins outright. Its Uuid is trimmed, and a
        // blank Name falls back to the item's Type.
        if (LibraryList.SelectedItem is CatalogItem item && !string.IsNullOrWhiteSpace(item.Uuid))
            return new[] { new Instrument(item.Uuid.Trim(), string.IsNullOrWhiteSpace(item.Name) ? item.Type : item.Name) };
        // Otherwise the canvas selection is used, skipping instruments with a blank Uuid.
        return SelectedInstruments()
            .Where(instrument => !string.IsNullOrWhiteSpace(instrument.Uuid))
            .Select(instrument => new Instrument(instrument.Uuid.Trim(), InstrumentName(instrument)))
            .ToList();
    }

    /// <summary>
    /// Aviation data wizard for the selected panel-list row.
    /// </summary>
    private async System.Threading.Tasks.Task RunPanelListDataWizard()
    {
        var entry = (PanelList.SelectedItem as ListBoxItem)?.Tag as PanelEntry;
        if (entry == null) return;
        var instruments = SelectedPanelInstruments();
        // Without an owning Window the method returns silently, and this happens before the host
        // branch, so the host wizard also needs one.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;

        // Every scope is computed up front so the wizard can switch between them. The wizard opens
        // on the highlighted-panel scope.
        var scopes = new ScopeBags
        {
            HighlightedPanel = instruments,
            ShownInPanelsList = ShownPanelsInstruments(),
            HighlightedInstrument = HighlightedOrMarkedInstruments(),
            All = DataWizard.LibraryContext(),
            Scope0Available = false,
        };

        // The delegate is read once into a local, so the null check and the call use the same
        // value.
        var hostRunWizard = HostAviationDataWizard;
        if (hostRunWizard is not null)
        {
            // When the host runs the wizard, it also owns any download, and this view does nothing
            // further.
            await hostRunWizard(scopes, Scope.HighlightedPanel, $"panel {entry.Name}");
            return;
        }

        var result = await InstrumentStudio.Ui.DataWizardWindow.Show(
            owner, scopes, Scope.HighlightedPanel, $"panel {entry.Name}");
        // Any result other than Download ends the flow without touching the status bar.
        if (result != InstrumentStudio.Ui.DataWizardWindow.Result.Download) return;

        // Download targets come from the highlighted-panel bag only.
        var targets = DataWizard.DownloadTargets(scopes.Resolve(Scope.HighlightedPanel));
        var host = HostDownloadData;
        // A host downloader takes the targets. Otherwise the view downloads them itself below.
        if (host != null) { await host(targets); return; }
        try
        {
            var updates = await InstrumentStudio.Ui.DataWizardWindow.DownloadAllAsync(
                targets,
                new System.Progress<DataProgress>(p => StatusText.Text = $"{p.Message}…"));
            StatusText.Text = string.Join(" ", updates.Select(x => x.Message));
        }
        catch (System.Exception e) { StatusText.Text = "Data check failed: " + e.Message; }
    }

    public System.Func<string, bool>? RunPanelFile { get; set; }

    private void OnPanelListLaunch(object? sender, RoutedEventArgs e)
    {
        LaunchSelectedPanel();
    }

    /// <summary>
    /// Returns true only when the delegate accepted the file. A false result from the delegate is
    /// reported as the panel already running in another window.
    /// </summary>
    public bool LaunchSelectedPanel()
    {
        var entry = (PanelList.SelectedItem as ListBoxItem)?.Tag as PanelEntry;
        if (entry is null) return false;
        if (!File.Exists(entry.Path))
        {
            StatusText.Text = "That panel file is gone: " + entry.Path;
            // The list is refreshed so the row for the vanished file is dropped.
            RefreshPanelList();
            return false;
        }
        try
        {
            if (!RunPanelFile!(entry.Path))
            {
                StatusText.Text = entry.Name + " is already running in another Studio window.";
                return false;
            }
            StatusText.Text = "Launched " + entry.Name + ".";
            return true;
        }
        catch (System.Exception ex) { ShowError("Could not launch the panel", ex.Message); return false; }
    }
    /// <summary>
    /// Rebuilds `_captureTiles` from the document. Parked captures get no tile, which is why later
    /// lookups in `_captureTiles` use TryGetValue.
    /// </summary>
    private void AddCaptureVisuals()
    {
        _captureTiles.Clear();
        foreach (var cap in (_vm.Document.Captures ?? new System.Collections.Generic.List<InstrumentStudio.Core.Panel.WindowCaptureLayer>())
                     .Where(c => !c.Parked))
        {
            var info = InstrumentStudio.Core.Panel.PopoutCaptureHub.Slot(cap.Id).Read();
            bool isSel = _selected.Contains(cap.Id);
            var border = new Border
            {
                Width = Math.Max(1, cap.Width), Height = Math.Max(1, cap.Height),
                BorderBrush = isSel ? Avalonia.Media.Brushes.Gold : new Avalonia.Media.SolidColorBrush(
                    Avalonia.Media.Color.FromRgb(0x00, 0x96, 0xb4)),
                BorderThickness = new Avalonia.Thickness(2),
                Background = new Avalonia.Media.SolidColorBrush(
                    Avalonia.Media.Color.FromArgb(0x28, 0x00, 0x96, 0xb4)),
                Tag = cap,
            };
            var preview = new Avalonia.Controls.Image
            {
                Stretch = Avalonia.Media.Stretch.Fill,
                IsHitTestVisible = false,
            };
            // The Skia bitmap is disposed as soon as it has been converted. A null snapshot, when
            // no preview exists yet, leaves the image empty.
            using (var snap = CroppedPreview(cap))
                if (snap != null) preview.Source = ToAvalonia(snap);
            var label = new TextBlock
            {
                Text = InstrumentStudio.Core.Panel.CaptureSource.Label(cap, info.Status, info.Detail),
                Foreground = Avalonia.Media.Brushes.White, FontSize = 12,
                Margin = new Avalonia.Thickness(4), IsHitTestVisible = false,
            };
            // The resize grip sits in the bottom-right corner, sized by `EdgeSnapScreenPx` and
            // tagged "capture-resize". It is not hit-testable, so pointer input lands on the outer
            // border.
            var handle = new Border
            {
                Width = EdgeSnapScreenPx, Height = EdgeSnapScreenPx,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
                Background = isSel
                    ? Avalonia.Media.Brushes.Gold
                    : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(0x6E, 0x74, 0x80)),
                IsHitTestVisible = false, Tag = "capture-resize",
            };
            // Child order matters: `UpdateCapturePreviews` expects the image at index 0 and the
            // label at index 1.
            var slot = new Grid();
            slot.Children.Add(preview);
            slot.Children.Add(label);
            slot.Children.Add(handle);
            border.Child = slot;
            Canvas.SetLeft(border, cap.X); Canvas.SetTop(border, cap.Y);
            DesignCanvas.Children.Add(border);
            // Tiles are keyed by capture id for `ApplyStackOrder` and the preview refresh.
            _captureTiles[cap.Id] = border;
        }
    }
    /// <summary>
    /// Instrument and capture tiles are merged into one id-keyed map for `StackCanvas.Apply`.
    /// Captures are added second, so a capture id equal to an instrument key replaces that
    /// instrument's control.
    /// </summary>
    private void ApplyStackOrder()
    {
        var order = InstrumentStudio.Core.Panel.PanelStack.Order(
            _vm.Document.Instruments,
            _vm.Document.Captures ?? new System.Collections.Generic.List<InstrumentStudio.Core.Panel.WindowCaptureLayer>());
        var controls = new System.Collections.Generic.Dictionary<string, Control>();
        foreach (var kv in _tiles) controls[kv.Key] = kv.Value;
        foreach (var kv in _captureTiles) controls[kv.Key] = kv.Value;
        StackCanvas.Apply(DesignCanvas, order, controls);
    }
    /// <summary>
    /// Pumps the hub's pending stops, syncs the hub only when captures exist, and polls the capture
    /// choice. It then redraws each capture's tile image and label and its list thumbnail. Parked
    /// captures have no tile but still get their thumbnail refreshed.
    /// </summary>
    private void UpdateCapturePreviews()
    {
        InstrumentStudio.Core.Panel.PopoutCaptureHub.PumpStops();
        var caps = _vm.Document.Captures
            ?? new System.Collections.Generic.List<InstrumentStudio.Core.Panel.WindowCaptureLayer>();
        if (caps.Count > 0)
            InstrumentStudio.Core.Panel.PopoutCaptureHub.Sync(caps);
        PollCaptureChoice();
        foreach (var cap in caps)
        {
            var info = InstrumentStudio.Core.Panel.PopoutCaptureHub.Slot(cap.Id).Read();
            var caption = InstrumentStudio.Core.Panel.CaptureSource.Label(cap, info.Status, info.Detail);
            if (_captureTiles.TryGetValue(cap.Id, out var tile) && tile is Border tileBorder
                && tileBorder.Child is Grid child)
            {
                // Children are matched by index and type, so a tile built with a different layout
                // is skipped instead of throwing.
                if (child.Children[0] is Avalonia.Controls.Image layerImage)
                    using (var snap = CroppedPreview(cap))
                        layerImage.Source = snap == null ? null : ToAvalonia(snap);
                if (child.Children.Count > 1 && child.Children[1] is TextBlock captureLabel)
                    captureLabel.Text = caption;
            }
            if (_captureThumbs.TryGetValue(cap.Id, out var thumb))
                using (var snap = CroppedPreview(cap))
                    thumb.Source = snap == null ? null : ToAvalonia(snap);
        }
    }

    /// <summary>Keeps the capture pictures on the canvas and in the capture list current while captures are held.</summary>
    private void EnsureCaptureTimer()
    {
        // The timer is created once and reused. At 100 ms it refreshes at most ten times a second.
        if (_captureTimer == null)
        {
            _captureTimer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _captureTimer.Tick += (_, _) =>
            {
                // The timer stops itself as soon as no capture is held, and a later call to this
                // method starts it again.
                if (_captureHolds.Count == 0) { _captureTimer.Stop(); return; }
                UpdateCapturePreviews();
            };
        }
        if (!_captureTimer.IsEnabled) _captureTimer.Start();
    }

    /// <summary>
    /// Fills the Screen captures list: one row per kept window, with its picture and name. A row
    /// drags onto the panel; its right-click menu sends a placed capture to the back or forgets it.
    /// </summary>
    private void RefreshCaptureList()
    {
        // The thumbnail map is rebuilt together with the rows, so ids of forgotten captures are no
        // longer refreshed.
        CaptureList.Children.Clear();
        _captureThumbs.Clear();
        var captures = _vm.Document.Captures ?? new System.Collections.Generic.List<InstrumentStudio.Core.Panel.WindowCaptureLayer>();
        if (captures.Count == 0)
        {
            CaptureList.Children.Add(new TextBlock
            {
                Text = "No screen captures yet.",
                Opacity = 0.7,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(6),
            });
            return;
        }
        foreach (var layer in captures)
        {
            var thumb = new Avalonia.Controls.Image
            {
                Width = 64, Height = 40,
                Stretch = Avalonia.Media.Stretch.Uniform,
                IsHitTestVisible = false,
            };
            using (var snap = CroppedPreview(layer))
                if (snap != null) thumb.Source = ToAvalonia(snap);
            // Registering the thumbnail by id lets the timer update it in place without rebuilding
            // the list.
            _captureThumbs[layer.Id] = thumb;
            var name = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(layer.Name) ? "Screen capture" : layer.Name,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            };
            var where = new TextBlock
            {
                Text = layer.Parked ? "Not on the panel" : "On the panel",
                FontSize = 11, Opacity = 0.7,
            };
            var row = new Border
            {
                Padding = new Avalonia.Thickness(4),
                Background = Avalonia.Media.Brushes.Transparent,
                Tag = layer,
                Child = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 8,
                    Children = { thumb, new StackPanel { Children = { name, where } } },
                },
            };
            ToolTip.SetTip(row, "Drag onto the panel to place it.");
            // A fresh menu is built on every right-click, so Send to back appears only while the
            // capture is placed.
            row.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(row).Properties.IsRightButtonPressed) return;
                var menu = new ContextMenu();
                if (!layer.Parked)
                {
                    var back = new MenuItem { Header = "Send to back" };
                    back.Click += async (_, _) =>
                    {
                        // The same permission check used for placement gates restacking. Passing
                        // false sends the capture to the back, the opposite of the true passed on
                        // placement.
                        if (await AllowPlaceCapture()) RestackCapture(layer.Id, false);
                    };
                    menu.Items.Add(back);
                }
                var remove = new MenuItem { Header = "Remove from Screen captures" };
                remove.Click += async (_, _) =>
                {
                    // The steps run in this order: confirm, drop the capture from the document
                    // list, release the editor hold if this view held one, remove it from the hub,
                    // clear the selection, mark the document dirty, then rebuild the canvas and
                    // the list.
                    if (!await ConfirmCapture("Remove from Screen captures", CaptureActions.RemoveSourcePrompt(layer.Name))) return;
                    CaptureActions.Forget(captures, layer);
                    // Release is called only when the id was in `_captureHolds`, so it pairs with
                    // the single Acquire in `PlaceCapture`.
                    if (_captureHolds.Remove(layer.Id)) PopoutCaptureHub.Release("editor", layer.Id);
                    PopoutCaptureHub.Remove(layer.Id);
                    _selected.Remove(layer.Id);
                    MarkDirty("capture removed");
                    RebuildCanvas();
                    RefreshCaptureList();
                };
                menu.Items.Add(remove);
                menu.Open(row);
                e.Handled = true;
            };
            // Holding the left button while moving starts a copy drag whose data carries only the
            // capture id under `CaptureDragFormat`.
            row.PointerMoved += async (_, e) =>
            {
                if (e.Source is Button) return;
                if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
                var data = new DataObject();
                data.Set(CaptureDragFormat, layer.Id);
                await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy);
            };
            CaptureList.Children.Add(row);
        }
    }

    /// <summary>
    /// Places a kept capture dragged from the Screen captures list, centred where it was dropped,
    /// on top of the panel.
    /// </summary>
    private async System.Threading.Tasks.Task PlaceCapture(string id, Avalonia.Point at)
    {
        // Nothing happens when the id is unknown or placement is refused.
        var layer = _vm.Document.Captures?.FirstOrDefault(c => c.Id == id);
        if (layer == null || !await AllowPlaceCapture()) return;
        // Centres the capture on the drop point and clamps it at 0. For example, a drop at (300,
        // 200) with a 200×100 layer gives X 200 and Y 150, while a drop at X 50 would give -50 and
        // becomes 0.
        layer.X = Math.Max(0, Math.Round(at.X - layer.Width / 2));
        layer.Y = Math.Max(0, Math.Round(at.Y - layer.Height / 2));
        layer.Parked = false;
        // Acquire runs only when the id is newly held, so placing an already placed capture again
        // does not acquire it twice.
        if (_captureHolds.Add(layer.Id)) PopoutCaptureHub.Acquire("editor", layer.Id);
        MarkDirty("capture placed");
        RestackCapture(layer.Id, true);
        RefreshCaptureList();
        // Focus returns to the canvas so keyboard input reaches it after the drop.
        DesignCanvas.Focus();
    }

    /// <summary>
    /// Layer preview, cropped to the configured rectangle.
    /// </summary>
    private static SkiaSharp.SKBitmap? CroppedPreview(InstrumentStudio.Core.Panel.WindowCaptureLayer layer)
    {
        // The full preview copy is disposed when the method ends, so every path returns a new
        // bitmap that the caller must dispose, as the callers' using blocks do.
        using var full = InstrumentStudio.Core.Panel.PopoutCaptureHub.Slot(layer.Id).CopyPreview();
        if (full == null) return null;
        var src = InstrumentStudio.Core.Panel.WindowCaptureCrop.Rect(
            full.Width, full.Height, layer.CropLeft, layer.CropTop, layer.CropRight, layer.CropBottom);
        // With an empty crop rectangle a copy is returned, because `full` itself is disposed on
        // return.
        if (src.IsEmpty) return full.Copy();
        // The target is at least 1×1, and the source rectangle is drawn into the whole target,
        // scaled to fit.
        var cropped = new SkiaSharp.SKBitmap(Math.Max(1, src.Width), Math.Max(1, src.Height), isOpaque: false);
        using (var canvas = new SkiaSharp.SKCanvas(cropped))
            canvas.DrawBitmap(full, src, new SkiaSharp.SKRect(0, 0, cropped.Width, cropped.Height));
        return cropped;
    }
}
