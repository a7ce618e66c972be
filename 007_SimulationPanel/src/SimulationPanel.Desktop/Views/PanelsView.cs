/*
 * Drives the library pane of the panel editor: switching between the panels, captures and
 * instruments modes, listing saved panel files with search and sim filters, and showing a selected
 * panel's details and aircraft chips. The panel list is rebuilt from the catalog into freshly
 * built rows, so selection is restored by file path after each refresh or filter. Opening a panel
 * goes through a discard check before loading. Thumbnails are taken from the live design canvas
 * when possible, otherwise drawn as a block schematic from the saved document. A found-panels
 * checklist dialog and a drag source for panel rows complete the library's file handling.
 */
using System.ComponentModel;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Ui;

namespace SimulationPanel.Desktop.Views;

public partial class PanelsView : UserControl
{
    // --- Library 3-way mode (Panels / Captures / Instruments) ---

    /// <summary>
    /// The single source of truth for what the library's mode toggle shows.
    /// Updates the 3-radio state, shows/hides the filtered instrument
    /// picker (Instruments only), swaps the left pane (Panels thumbnail
    /// list vs captures list), and — when <paramref
    /// name="remember"/> — persists the choice + refreshes the list.
    /// </summary>
    public void SetLibraryMode(string mode, bool remember)
    {
        // Any mode string other than "panels" or "captures" is treated as instruments, so exactly
        // one radio is checked and the stored value is always one of the three known names.
        bool panelMode = mode == "panels";
        bool captureMode = mode == "captures";
        LibModePanels.IsChecked = panelMode;
        LibModeCaptures.IsChecked = captureMode;
        LibModeInstruments.IsChecked = !panelMode && !captureMode;
        Picker.IsVisible = !panelMode && !captureMode;
        PanelPane.IsVisible = panelMode;
        CapturePane.IsVisible = captureMode;
        if (remember)
        {
            VeltevikSettings.SetString(
                LibraryModeKey,
                captureMode ? "captures" : panelMode ? "panels" : "instruments");
        }
        // Only the mode now shown is refreshed; the instruments mode needs no list load, just a
        // reset prompt and cleared chips.
        if (panelMode)
        {
            RefreshPanelList();
        }
        else if (captureMode)
        {
            RefreshCaptureList();
        }
        else
        {
            DescText.Text = "Select an instrument in the library or on the panel.";
            ShowAircraftChips(null);
        }
    }

    private void OnPanelListRefresh(object? sender, RoutedEventArgs e) => RefreshPanelList();

    public void RefreshPanelList()
    {
        // The folder is read on every refresh, so a changed Panels folder setting takes effect on
        // the next refresh without restarting the view.
        var folder = InstrumentStudio.Core.App.PanelsFolder.Current();
        _panelEntries = PanelCatalog.List(folder);
        FillPanelAircraftChoices();
        // Backfill thumbnails for panels saved before they existed.
        foreach (var e in _panelEntries.Where(entry => !entry.HasThumbnail))
        {
            // These backfilled thumbnails use the schematic (fromCanvas: false) because the canvas
            // shows the open panel, not this file; rows pick the new file up because PanelRow
            // checks the thumbnail path on disk rather than HasThumbnail.
            try { SaveThumbnail(e.Path, PanelDocumentIO.Load(e.Path), fromCanvas: false); } catch { /* skip unreadable panels */ }
        }
        // Replacing ItemsSource and SelectedItem can raise the filter event; the flag makes
        // OnPanelFilter ignore those, so the list is filtered once, by the explicit call below.
        _fillingPanelFilters = true;
        string? keepSim = PanelSimFilter.SelectedItem as string;
        var sims = PanelCatalog.SimChoices(_panelEntries);
        PanelSimFilter.ItemsSource = sims;
        // The previous sim choice survives a refresh only if some panel still offers it; otherwise
        // the filter resets to "Any".
        PanelSimFilter.SelectedItem = keepSim is not null && sims.Contains(keepSim) ? keepSim : "Any";
        _fillingPanelFilters = false;
        ApplyPanelFilter();
    }

    private void OnPanelFilter(object? sender, RoutedEventArgs e)
    {
        if (_fillingPanelFilters)
        {
            return;
        }
        ApplyPanelFilter();
    }

    private void ApplyPanelFilter()
    {
        // Rows are rebuilt as new ListBoxItem objects, so the old selection cannot be kept by
        // reference and is matched by file path instead.
        var keep = (PanelList.SelectedItem as ListBoxItem)?.Tag as PanelEntry;   // keep the selected panel across re-filters
        var shown = PanelCatalog.Filter(_panelEntries, PanelSearch.Text, PanelSimFilter.SelectedItem as string, PanelAircraftFilter.Text);
        var items = shown.Select(PanelRow).ToList();
        PanelList.ItemsSource = items;
        PanelList.SelectedItem = keep is null ? null : items.FirstOrDefault(i => ((PanelEntry)i.Tag!).Path == keep.Path);
        PanelOpenButton.IsEnabled = PanelList.SelectedItem is not null;
        // Three messages: an empty folder hint, "3 of 10 panels" when the filter hides some, or a
        // plain count with singular handling such as "1 panel" versus "4 panels".
        PanelCountText.Text = _panelEntries.Count == 0
            ? "No panels in " + InstrumentStudio.Core.App.PanelsFolder.Current() + " yet. Save a panel, or use Find panels."
            : shown.Count != _panelEntries.Count
                ? $"{shown.Count} of {_panelEntries.Count} panels"
                : $"{shown.Count} panel{(shown.Count == 1 ? "" : "s")}";
    }

    /// <summary>Thumbnail + name + instrument count / matched sims line. Tooltip = full path.</summary>
    private ListBoxItem PanelRow(PanelEntry e)
    {
        // A fixed 64×36 dark frame keeps rows aligned even when no thumbnail loads and the border
        // stays empty.
        var thumb = new Border
        {
            Width = 64,
            Height = 36,
            CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(Color.Parse("#0B0C0F")),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var bmp = LoadBitmap(e.ThumbnailPath);
        if (bmp is not null)
        {
            thumb.Child = new Image { Source = bmp, Stretch = Stretch.Uniform };
        }
        // Sim codes from the match rules are mapped to names and deduplicated, and the catch-all
        // "Any" is shown as "any sim", for example "5 instruments · any sim".
        var sims = e.Match.Select(m => AircraftMatch.SimNameFromCode(m.Sim)).Distinct().ToList();
        var sub = $"{e.Instruments} instrument{(e.Instruments == 1 ? "" : "s")}"
                  + (sims.Count > 0 ? " · " + string.Join(", ", sims.Select(s => s == "Any" ? "any sim" : s)) : "");
        var text = new StackPanel
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = e.Name, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = sub, FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#8A8F99")), TextTrimming = TextTrimming.CharacterEllipsis },
            },
        };
        Grid.SetColumn(text, 1);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Children = { thumb, text } };
        var item = new ListBoxItem { Content = grid, Tag = e, Padding = new Thickness(4, 3) };
        ToolTip.SetTip(item, e.Path);
        // The panel currently open in the editor is shown in italics; a null open path marks no
        // row.
        if (_panelPath is not null && PathCmp.SamePathOrFalse(_panelPath, e.Path))
        {
            item.FontStyle = FontStyle.Italic;
        }
        return item;
    }

    private static Bitmap? LoadBitmap(string path)
    {
        try
        {
            // The file is read fully into memory before decoding, so the bitmap keeps no handle on
            // the thumbnail file and SaveThumbnail can overwrite it later; missing or undecodable
            // files yield null.
            return File.Exists(path) ? new Bitmap(new MemoryStream(File.ReadAllBytes(path))) : null;
        }
        catch
        {
            return null;
        }
    }

    private void OnPanelListSelect(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection, for example after a filter hides the selected row, disables Open
        // and clears the aircraft chips.
        var entry = (PanelList.SelectedItem as ListBoxItem)?.Tag as PanelEntry;
        PanelOpenButton.IsEnabled = entry is not null;
        if (entry is not null)
        {
            ShowPanelDescription(entry);
        }
        else
        {
            ShowAircraftChips(null);
        }
    }

    /// <summary>
    /// Builds two views of one entry: a compact summary in DescText and a full multi-line caption
    /// as its tooltip listing author, file, ID, usage and auto-launch state.
    /// </summary>
    public void ShowPanelDescription(PanelEntry e)
    {
        var captionBuilder = new StringBuilder();   // hover caption: every detail, for auditing that Used on: is right
        captionBuilder.AppendLine(e.Name);
        if (!string.IsNullOrWhiteSpace(e.Author))
        {
            captionBuilder.AppendLine("Author: " + e.Author);
        }
        captionBuilder.AppendLine($"Instruments: {e.Instruments}");
        captionBuilder.AppendLine("Saved: " + e.Modified.ToString("g"));
        captionBuilder.AppendLine("File: " + e.Path);
        captionBuilder.AppendLine("Panel ID: " + e.Uuid);
        if (!string.IsNullOrWhiteSpace(e.CopiedFrom))
        {
            captionBuilder.AppendLine("Copied from: " + e.CopiedFrom);
        }
        captionBuilder.AppendLine();
        var used = e.UsedOn;
        if (used.Count == 0)
        {
            captionBuilder.AppendLine("Used on: no aircraft yet (set it with Auto-launch...).");
        }
        else
        {
            captionBuilder.AppendLine("Used on:");
            foreach (var u in used)
            {
                captionBuilder.AppendLine("  • " + u);
            }
        }
        captionBuilder.AppendLine();
        try
        {
            // Auto-launch settings are read from storage here; any failure while loading or
            // formatting drops only the auto-launch lines, not the rest of the caption.
            var settings = AutoLaunchSettings.Load();
            var onStart = settings.Panels.Any(p => PathCmp.SamePathOrFalse(p, e.Path));
            foreach (var al in PanelCatalog.AutoLaunchLines(e.AutoLaunch, e.Match, onStart, settings.StartWithWindows))
            {
                captionBuilder.AppendLine(al);
            }
        }
        catch
        {
            // caption is best-effort
        }
        if (!string.IsNullOrWhiteSpace(e.Description))
        {
            captionBuilder.AppendLine().AppendLine(e.Description.Trim());
        }
        // The on-start flag is read again for the compact text, defaulting to false if loading
        // fails, so a broken settings file still yields a description.
        var onStartNow = false;
        try
        {
            onStartNow = AutoLaunchSettings.Load().Panels.Any(p => PathCmp.SamePathOrFalse(p, e.Path));
        }
        catch
        {
        }
        DescText.Text = PanelCatalog.CompactDescription(e.Name, e.Description, e.UsedOn, e.AutoLaunch, e.Match, onStartNow);
        // TrimEnd removes the trailing newline left by the last AppendLine so the tooltip has no
        // empty final line.
        ToolTip.SetTip(DescText, captionBuilder.ToString().TrimEnd());
        ClearInstrumentDescriptionExtras();
        ShowAircraftChips(e);
    }

    private void OnPanelListDoubleTap(object? sender, TappedEventArgs e) => OpenSelectedPanel();

    private void OnPanelListOpen(object? sender, RoutedEventArgs e) => OpenSelectedPanel();

    /// <summary>
    /// Async void wrapper lets the double-tap and button handlers start the open without awaiting;
    /// the bool result is discarded here.
    /// </summary>
    private async void OpenSelectedPanel() => await OpenSelectedPanelAsync();

    /// <summary>
    /// Returns true only when a panel was actually opened; false means no selection, a vanished
    /// file, or the user kept unsaved changes.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> OpenSelectedPanelAsync()
    {
        var entry = (PanelList.SelectedItem as ListBoxItem)?.Tag as PanelEntry;
        if (entry is null)
        {
            return false;
        }
        if (!File.Exists(entry.Path))
        {
            StatusText.Text = "That panel file is gone: " + entry.Path;
            // The list is refreshed so the row for the deleted file disappears.
            RefreshPanelList();
            return false;
        }
        if (!await ConfirmDiscardAsync())
        {
            return false;
        }
        OpenPanelFile(entry.Path);
        ApplyPanelFilter();   // the open panel becomes the italic "current" row
        return true;
    }

    // --- Thumbnails ---

    /// <summary>
    /// Snap the design canvas as it looks right now (background + live
    /// instruments) so the library shows what you built, not a schematic
    /// block layout. Falls back to the block schematic when the canvas
    /// can't be captured (hidden, too small, or a render exception).
    /// </summary>
    private void SaveThumbnail(string panelPath, PanelDocument doc, bool fromCanvas)
    {
        var file = PanelCatalog.ThumbnailFor(panelPath);
        try
        {
            // The live canvas is used only when requested and when it is visible and at least Snap
            // pixels in each dimension; otherwise control skips straight to the schematic.
            if (fromCanvas && DesignCanvas.Bounds.Width >= Snap && DesignCanvas.Bounds.Height >= Snap && DesignCanvas.IsEffectivelyVisible)
            {
                var size = new PixelSize((int)DesignCanvas.Bounds.Width, (int)DesignCanvas.Bounds.Height);
                using var rtb = new RenderTargetBitmap(size);
                rtb.Render(DesignCanvas);
                // Height keeps the canvas aspect ratio at ThumbWidth wide, so a 1920×1080 canvas
                // gives ThumbWidth×0.5625 rounded; very tall canvases cap at a square and very
                // wide ones floor at 20 pixels.
                var h = System.Math.Clamp((int)System.Math.Round(ThumbWidth * size.Height / (double)size.Width), 20, ThumbWidth);
                using var scaled = rtb.CreateScaledBitmap(new PixelSize(ThumbWidth, h), BitmapInterpolationMode.HighQuality);
                scaled.Save(file);
                // Returning here skips the schematic; reaching the code below means the canvas
                // path was not taken or threw.
                return;
            }
        }
        catch
        {
            // fall through to the schematic
        }
        try
        {
            WriteSchematicThumbnail(doc, file);
        }
        catch
        {
            // no thumbnail is fine — the list shows a placeholder
        }
    }

    /// <summary>Block schematic of a saved file: background color + instrument rects in z order.</summary>
    public static void WriteSchematicThumbnail(PanelDocument doc, string file)
    {
        // Canvas extent is the declared display size grown to cover the farthest instrument edge,
        // so instruments placed past the display bounds still fit in the picture.
        double canvasW = doc.Display.Width ?? 0, canvasH = doc.Display.Height ?? 0;
        foreach (var i in doc.Instruments)
        {
            canvasW = System.Math.Max(canvasW, i.X + i.Width);
            canvasH = System.Math.Max(canvasH, i.Y + i.Height);
        }
        // A document with no display size and no instruments gives zero extents; any extent below
        // Snap falls back to 1920 or 1080 to avoid dividing by a tiny width.
        if (canvasW < Snap)
        {
            canvasW = 1920;
        }
        if (canvasH < Snap)
        {
            canvasH = 1080;
        }
        const int thumbW = 160;
        // For a 1920×1080 extent this gives round(160×1080/1920) = 90 pixels high.
        var thumbH = System.Math.Clamp((int)System.Math.Round(thumbW * canvasH / canvasW), 20, ThumbWidth);
        var scale = thumbW / canvasW;
        using var rtb = new RenderTargetBitmap(new PixelSize(ThumbWidth, thumbH));
        using (var dc = rtb.CreateDrawingContext())
        {
            var bg = Color.TryParse(doc.Display.BackgroundColor, out var c) ? c : Colors.Black;
            dc.FillRectangle(new SolidColorBrush(bg), new Rect(0, 0, thumbW, thumbH));
            var fill = new SolidColorBrush(Color.Parse("#2A2F38"));
            var border = new Pen(new SolidColorBrush(Color.Parse("#6C7484")), 1);
            // Drawing in ascending Z order paints higher instruments over lower ones, as on the
            // canvas.
            foreach (var inst in doc.Instruments.OrderBy(i => i.Z))
            {
                // Each block is at least 2 pixels on a side so very small instruments remain
                // visible after scaling.
                var r = new Rect(inst.X * scale, inst.Y * scale, System.Math.Max(2, inst.Width * scale), System.Math.Max(2, inst.Height * scale));
                // Near-square instruments, whose width and height differ by less than 1, get a
                // radius of half the shorter side and so render as circles; others get 2-pixel
                // corners.
                var round = System.Math.Abs(inst.Width - inst.Height) < 1 ? System.Math.Min(r.Width, r.Height) / 2 : 2;
                dc.DrawRectangle(fill, border, r, round, round);
            }
        }
        rtb.Save(file);
    }

    // --- Find panels ---

    private async void OnFindPanels(object? sender, RoutedEventArgs e) => await FindPanelsAsync();

    /// <summary>Show FindPanelsAsync's checklist and return the picks + chosen action (copy/move). Null when cancelled.</summary>
    private async System.Threading.Tasks.Task<(IReadOnlyList<FoundPanel> Panels, bool Move)?> AskFoundPanelsAsync(List<FoundPanel> found, string folder)
    {
        // Without a host window there is no owner for the modal dialog, so the method reports a
        // cancel.
        if (HostWindow is null)
        {
            return null;
        }
        (IReadOnlyList<FoundPanel> Panels, bool Move)? result = null;
        // Only panels outside both the Panels folder and any Archive folder start ticked; the
        // others are listed but left for the user to opt in.
        var boxes = found.Select(f => new CheckBox { IsChecked = !f.InPanelsFolder && !f.InArchive, Tag = f, Content = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = f.Name + (f.InPanelsFolder ? "  (already in your Panels folder)" : f.InArchive ? "  (in an Archive folder)" : ""), FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = f.Path, FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#8A8F99")), TextWrapping = TextWrapping.Wrap },
            },
        } }).ToList();
        var dlg = new Window { Title = "Find panels on this computer", Width = 560, MinWidth = 360, Height = 460, MinHeight = 260, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        // Add copies may return an empty pick list when nothing is ticked; that is distinct from
        // the null returned on cancel.
        var copy = Button("Add copies", () => result = (boxes.Where(b => b.IsChecked == true).Select(b => (FoundPanel)b.Tag!).ToList(), false), isDefault: true);
        var move = Button("Move to Panels folder", () =>
        {
            var picked = boxes.Where(b => b.IsChecked == true).Select(b => (FoundPanel)b.Tag!).ToList();
            // The archive-specific warning is used only when at least one panel is ticked and
            // every ticked one is in an Archive folder.
            var onlyArchive = picked.Count > 0 && picked.All(p => p.InArchive);
            var msg = onlyArchive
                ? "Every panel you ticked is a fixed version you already approved (in an Archive folder). Move them off this computer into your Panels folder?"
                : "Move the ticked panels off this computer into your Panels folder?";
            if (!MessageBox.Confirm("Move panels", msg, destructive: true, owner: dlg))
            {
                // Declining the confirmation leaves result null, and the shared click wrapper
                // still closes the dialog, so a declined move acts as a cancel.
                return;
            }
            result = (picked, true);
        });
        foreach (var b in new[] { copy, move, Button("Cancel", () => { }) })
        {
            b.Margin = new Thickness(8, 4, 0, 0);
            buttons.Children.Add(b);
        }
        var header = new TextBlock { Text = "Found " + found.Count + " panel file" + (found.Count == 1 ? "" : "s") + " outside your Panels folder (" + folder + "). Add copies leaves the originals where they are; Move takes them out of their current folder.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        var stack = new StackPanel { Spacing = 6 };
        foreach (var b in boxes)
        {
            stack.Children.Add(b);
        }
        // In the DockPanel the header is docked top and buttons bottom, and the scrollable
        // checklist, added last, fills the remaining space.
        var content = new DockPanel { Margin = new Thickness(Snap), Children = { header, buttons, new ScrollViewer { Content = stack } } };
        dlg.Content = content;
        // result is set by a button callback before the dialog closes; closing the window by its
        // frame leaves it null.
        await dlg.ShowDialog(HostWindow);
        return result;

        // Each button runs its action and then closes the dialog, so every choice, including
        // Cancel, ends the dialog.
        Button Button(string text, System.Action onClick, bool isDefault = false)
        {
            var button = new Button { Content = text, IsDefault = isDefault };
            button.Click += (_, _) =>
            {
                onClick();
                dlg.Close();
            };
            return button;
        }
    }

    /// <summary>
    /// Lets a panel row be dragged out of the list; the drag carries the
    /// panel file's path.
    /// </summary>
    private void SetupPanelDrag()
    {
        // handledEventsToo lets this handler see presses the list's own selection handling has
        // already marked handled.
        PanelList.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(PanelList).Properties.IsLeftButtonPressed)
            {
                return;
            }
            _panelPress = e.GetPosition(PanelList);
            // The dragged entry is the row under the pointer, found by walking up from the event
            // source, falling back to the selected row when the press is not on a row.
            _panelDrag = (e.Source is Control source ? Avalonia.VisualTree.VisualExtensions.FindAncestorOfType<ListBoxItem>(source)?.Tag : null) as PanelEntry
                ?? (PanelList.SelectedItem as ListBoxItem)?.Tag as PanelEntry;
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        PanelList.AddHandler(InputElement.PointerMovedEvent, async (_, e) =>
        {
            if (_panelPress is not { } start || _panelDrag is null)
            {
                return;
            }
            // Releasing the button before the threshold cancels the pending drag so later moves do
            // nothing.
            if (!e.GetCurrentPoint(PanelList).Properties.IsLeftButtonPressed)
            {
                _panelPress = null;
                return;
            }
            var delta = e.GetPosition(PanelList) - start;
            // A drag starts only after the pointer moves at least 8 pixels in combined X and Y
            // distance, so ordinary clicks and double-taps still select and open.
            if (System.Math.Abs(delta.X) + System.Math.Abs(delta.Y) < 8)
            {
                return;
            }
            var path = _panelDrag.Path;
            // State is cleared before the await so pointer moves during the drag operation cannot
            // start a second drag.
            _panelPress = null;
            _panelDrag = null;
            var data = new DataObject();
            data.Set(PanelDragFormat, path);
            await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }
}
