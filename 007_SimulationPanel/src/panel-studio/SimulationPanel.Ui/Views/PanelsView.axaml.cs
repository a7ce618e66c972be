/*
 * Rebuilds the design canvas from the view model's document, with one bordered tile per instrument
 * plus capture visuals, and handles presses and moves on it: selecting, band selection, dragging,
 * single and group resizing, and snapping. RebuildCanvas is the hub that most presses and choices
 * end in, so they change shared state such as _selected, _vm.Selected, _origins and the drag flags
 * and let it redraw everything. Tile pictures come from PreviewFor, which tries a chain of sources
 * and caches the result per package path, failures included. Capture layers stay acquired from
 * PopoutCaptureHub for as long as the document lists them. ConcealStudio hides the visible studio
 * windows and returns a disposable built from each window's saved state and visibility.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Path = System.IO.Path;
using SimulationPanel.Desktop.ViewModels;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Ui;
using SkiaSharp;

namespace SimulationPanel.Desktop.Views;

public partial class PanelsView : UserControl
{
    // ---------------- canvas ----------------

    private void RebuildCanvas()
    {
        RefreshHardwareTray();
        // Clearing the children and _tiles together keeps the id-to-tile map in step with the
        // canvas, because every tile Border is recreated below.
        DesignCanvas.Children.Clear();
        _tiles.Clear();

        // Capture visuals go in before any tile, and ApplyStackOrder then sets the final drawing
        // order.
        AddCaptureVisuals();
        // Instruments are added in ascending Z, so lower-Z tiles come earlier in the children
        // list.
        foreach (var inst in _vm.Document.Instruments.OrderBy(i => i.Z))
        {
            // Tag holds the InstanceId, and the press handler tests for a string Tag to tell a
            // tile from other borders. Selected tiles get a gold border.
            var tile = new Border
            {
                Width = inst.Width,
                Height = inst.Height,
                BorderBrush = _selected.Contains(inst.InstanceId) ? Brushes.Gold
                    : new SolidColorBrush(Color.FromRgb(70, 74, 82)),
                BorderThickness = new Thickness(2),
                Background = new SolidColorBrush(Color.FromRgb(22, 24, 28)),
                Tag = inst.InstanceId,
            };
            var content = new DockPanel();
            // Thumbnails are decoded once per package.
            var preview = PreviewFor(inst, CatalogFor(inst));
            if (preview is not null)
            {
                var image = new Image { Source = preview, Stretch = Stretch.Uniform };
                RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
                content.Children.Add(image);
            }

            // Font size follows tile width: width 140 gives 10, clamped to 12; 210 gives 15; 420
            // gives 30, clamped to 18.
            var caption = new TextBlock
            {
                Text = TileName(inst),
                Foreground = Brushes.White,
                FontSize = Math.Clamp(inst.Width / 14, 12, 18),
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Margin = new Thickness(4),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            DockPanel.SetDock(caption, Dock.Bottom);
            content.Children.Add(caption);

            // The Grid stacks content, the optional overlay and the corner marker in one cell,
            // with later children drawn on top.
            var tileBody = new Grid();
            tileBody.Children.Add(content);
            // A library slot may have no bundle yet.
            if (string.IsNullOrWhiteSpace(inst.PackagePath))
            {
                // An instrument with no PackagePath gets an overlay over its picture and caption.
                tileBody.Children.Add(StoreOverlay(inst));
            }

            // The corner square only marks the resize spot. It is not hit-testable, so the press
            // reaches the tile and PlacementGesture.OnHandle decides from the position whether it
            // is a resize.
            tileBody.Children.Add(new Border
            {
                Width = EdgeSnapScreenPx,
                Height = EdgeSnapScreenPx,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 1, 1),
                Background = _selected.Contains(inst.InstanceId) ? Brushes.Gold
                    : new SolidColorBrush(Color.FromRgb(110, 116, 128)),
                CornerRadius = new CornerRadius(2, 0, 2, 0),
                IsHitTestVisible = false,
            });

            tile.Child = tileBody;
            Canvas.SetLeft(tile, inst.X);
            Canvas.SetTop(tile, inst.Y);
            DesignCanvas.Children.Add(tile);
            // Later lookups, such as opening a tile's menu, go through this map rather than
            // searching the canvas.
            _tiles[inst.InstanceId] = tile;
        }

        // Drawing order first, before the area outline and group chrome are added.
        ApplyStackOrder();

        // ScreenArea gives the canvas size plus a text for the usable area shown to the user.
        var (aw, ah, area) = ScreenArea();
        DesignCanvas.Width = aw;
        DesignCanvas.Height = ah;
        // The outline sits at ZIndex -1 and ignores hits, so it draws below the tiles and never
        // takes a click meant for empty canvas.
        DesignCanvas.Children.Add(_areaOutline = new Border
        {
            Width = aw,
            Height = ah,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0, 188, 212)),
            BorderThickness = new Thickness(2),
            IsHitTestVisible = false,
            ZIndex = -1,
        });
        AreaText.Text = "Usable area: " + area;
        ResetScaleSlider();
        ApplyZoom();
        AddGroupChrome();
        // For the size readout, an instrument selection takes precedence over a selected capture.
        if (_vm.Selected is not null)
        {
            ShowSize(_vm.Selected);
        }
        else
        {
            var selectedCapture = SelectedCapture();
            if (selectedCapture is not null)
            {
                ShowCaptureSelection(selectedCapture);
            }
        }
        // With several instruments selected, this hint replaces whatever ShowSize wrote above.
        if (_selected.Count > 1)
        {
            SelectedText.Text = "Drag the gold handle to resize the group.";
        }
        else if (_vm.Selected is null && SelectedCapture() is null)
        {
            SelectedText.Text = "Click an instrument on the panel to size, place or set it up.";
        }

        ShowSelectedHeading();
        ShowProperties();
        ShowDescriptionForPlaced();
        // Running on every rebuild means capture holds follow the document after any edit.
        HoldCaptures();
        Checkpoint();
    }

    /// <summary>
    /// Reconciles _captureHolds with the document's capture ids under the "editor" holder. For
    /// example, holds {a, b} and document {b, c} acquire c and release a. HashSet.Add returning
    /// false keeps an id from being acquired twice. A null Captures list counts as empty and
    /// releases every hold. The timer is only ensured when at least one capture exists.
    /// </summary>
    private void HoldCaptures()
    {
        var wanted = (_vm.Document.Captures ?? new()).Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var id in wanted)
        {
            if (_captureHolds.Add(id))
            {
                PopoutCaptureHub.Acquire("editor", id);
            }
        }
        // ToList takes a copy because the loop removes from the set it is filtering.
        foreach (var gone in _captureHolds.Where(id => !wanted.Contains(id)).ToList())
        {
            _captureHolds.Remove(gone);
            PopoutCaptureHub.Release("editor", gone);
        }
        if (wanted.Count > 0)
        {
            EnsureCaptureTimer();
        }
    }

    /// <summary>
    /// Collects the host window and every running panel window, and Distinct drops duplicates.
    /// State and visibility are recorded before anything is hidden, since Hide changes IsVisible.
    /// Only windows that were visible get hidden.
    /// </summary>
    private IDisposable ConcealStudio()
    {
        var windows = new List<Window>();
        if (HostWindow is not null)
        {
            windows.Add(HostWindow);
        }
        foreach (var (_, window) in PanelLauncher.Running)
        {
            windows.Add(window);
        }
        var saved = windows
            .Distinct()
            .Select(w => (w, w.WindowState, w.IsVisible))
            .ToList();
        foreach (var (window, _, isVisible) in saved)
        {
            if (isVisible)
            {
                window.Hide();
            }
        }
        return new RestoreWindows(saved);
    }

    /// <summary>
    /// CaptureWindowRestore.ShouldShow decides from the saved visibility whether to show the window
    /// at all. Calls from another thread re-post themselves to the UI thread. A minimized window
    /// comes back as Normal so it actually appears.
    /// </summary>
    private static void BringBack(Window? window, WindowState state, bool wasVisible)
    {
        if (window is null || !CaptureWindowRestore.ShouldShow(wasVisible))
        {
            return;
        }
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => BringBack(window, state, wasVisible));
            return;
        }
        try
        {
            window.WindowState = state == WindowState.Minimized ? WindowState.Normal : state;
            window.Show();
            window.Activate();
        }
        catch
        {
            // The window may already be gone. There's nothing to bring back.
        }
    }

    /// <summary>
    /// _choosingCapture lets only one choice run at a time. A pending layer is taken from the hub
    /// and finished without awaiting.
    /// </summary>
    private void PollCaptureChoice()
    {
        if (_choosingCapture || !PopoutCaptureHub.TryTakeChoice(out var layer) || layer is null)
        {
            return;
        }

        _choosingCapture = true;
        _ = FinishCaptureChoice(layer);
    }

    /// <summary>
    /// Picker errors go to NotePickerFailure instead of propagating. The finally block clears the
    /// flag and rebuilds even on failure, so the next poll can take a new choice.
    /// </summary>
    private async Task FinishCaptureChoice(WindowCaptureLayer layer)
    {
        try
        {
            await PopoutCaptureHub.ChooseAsync(layer);
        }
        catch (Exception ex)
        {
            PopoutCaptureHub.NotePickerFailure(ex);
        }
        finally
        {
            _choosingCapture = false;
            RebuildCanvas();
            RefreshCaptureList();
        }
    }

    /// <summary>
    /// Naming order is the catalog name, then a readable folder name, then the first eight
    /// characters of Uuid.
    /// </summary>
    private string TileName(PanelInstrument inst)
    {
        // A library slot is named for its model whether or not the bundle is here yet.
        var known = CatalogFor(inst)?.Name;
        if (!string.IsNullOrEmpty(known))
        {
            return known;
        }
        // Otherwise show the bundle folder's name readably, instead of a UUID stub.
        if (!string.IsNullOrWhiteSpace(inst.PackagePath))
        {
            // TrimEnd matters because a trailing separator would give an empty file name.
            // GetFileNameWithoutExtension also drops anything after the last dot, so a folder
            // named "gauge.v2" reads as "gauge".
            var folder = Path.GetFileNameWithoutExtension(inst.PackagePath.TrimEnd('\\', '/'));
            if (!string.IsNullOrEmpty(folder))
            {
                return PanelSlotMatcher.Readable(folder);
            }
        }
        return inst.Uuid.Length >= 8 ? inst.Uuid.Substring(0, 8) : inst.Uuid;
    }

    /// <summary>
    /// The tile picture: the catalog item's preview if set, else the package's own
    /// preview.png, the library's preview, a thumbnail or a render of its panel.
    /// </summary>
    private static Bitmap? PreviewFor(PanelInstrument inst, CatalogItem? item = null)
    {
        // The catalog item's own preview comes first.
        var saved = item?.PreviewPath;
        if (!string.IsNullOrEmpty(saved) && File.Exists(saved))
        {
            // Catalog previews are keyed by preview path in the same cache as packages. A cached
            // null is ignored here, so a failed load is retried on the next call.
            if (PreviewCache.TryGetValue(saved, out var cached) && cached is not null)
            {
                return cached;
            }
            var image = TryLoad(saved);
            if (image is not null)
            {
                PreviewCache[saved] = image;
                return image;
            }
        }

        // Without a package, only the catalog preview can supply a picture.
        if (string.IsNullOrWhiteSpace(inst.PackagePath))
        {
            return null;
        }
        // The package-path key is checked only after the catalog preview misses, so a later
        // catalog preview still wins over a cached package result.
        if (PreviewCache.TryGetValue(inst.PackagePath, out var hit))
        {
            return hit;       // null included, so a failed render isn't redone every refresh
        }

        Bitmap? result = null;
        var png = Path.Combine(inst.PackagePath, "preview.png");
        if (File.Exists(png))
        {
            result = TryLoad(png);
        }
        // Then the library's preview for the package.
        if (result is null)
        {
            var service = LibraryFolders.PackagePreview(inst.PackagePath);
            if (service is not null) result = TryLoad(service);
        }
        // Then a cached or freshly rendered thumbnail.
        if (result is null)
        {
            // The try covers only the ThumbRenderer calls. A throw there leaves result null and
            // moves on to TryRender.
            try
            {
                var thumb = ThumbRenderer.CachePath(inst.PackagePath);
                // A thumbnail cached earlier is used without rendering again.
                if (File.Exists(thumb)
                    || ThumbRenderer.TryRender(inst.PackagePath, thumb))
                {
                    result = TryLoad(thumb);
                }
            }
            catch
            {
                // Fall back to rendering in-process below.
            }
        }
        if (result is null)
        {
            result = TryRender(inst.PackagePath);
        }
        // A bundled background can look odd as a preview, but a panel with no
        // shipped picture has nothing better to show.
        if (result is null)
        {
            var background = Path.Combine(inst.PackagePath, "resources", "background.png");
            if (File.Exists(background))
            {
                result = TryLoad(background);
            }
        }

        // Cache the outcome either way so a build is attempted at most once per package.
        PreviewCache[inst.PackagePath] = result;
        return result;
    }

    private static Bitmap? TryLoad(string path)
    {
        try { return new Bitmap(path); }
        catch { return null; }
    }

    /// <summary>
    /// Renders the package's panel in-process, isolated, as the last way to get a tile picture.
    /// </summary>
    private static Bitmap? TryRender(string packagePath)
    {
        try
        {
            // The package is opened and its info read inside the outer try, so a bad package
            // yields null rather than an exception.
            var info = PackageLoader.ReadInfo(PackageLoader.Open(packagePath));
            var host = new LuaInstrumentHost(info, new SimBus(), null);
            // Isolated is set before Load, so loading already runs in that mode.
            host.Api.Isolated = true;
            try
            {
                host.Load();
                // The Skia render is encoded to PNG at quality 100 and decoded into an Avalonia
                // Bitmap from a copy of the encoded bytes. A null encode result gives no picture.
                using var bmp = host.Scene.Render();
                using var img = SKImage.FromBitmap(bmp);
                using var data = img.Encode(SKEncodedImageFormat.Png, 100);
                if (data is null)
                {
                    return null;
                }
                using var ms = new MemoryStream(data.ToArray());
                return new Bitmap(ms);
            }
            finally
            {
                (host as IDisposable)?.Dispose();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The menu of the panel itself, where nothing is under the pointer: its devices.</summary>
    private ContextMenu CanvasMenu()
    {
        // The single menu item calls OnDeviceConfig directly with a null sender and fresh event
        // args.
        var menu = new ContextMenu();
        var devices = new MenuItem { Header = "Devices..." };
        devices.Click += (_, _) => OnDeviceConfig(null, new Avalonia.Interactivity.RoutedEventArgs());
        menu.Items.Add(devices);
        return menu;
    }

    // ---------------- click / drag / double-click ----------------

    private void OnCanvasPressed(object? sender, PointerPressedEventArgs e)
    {
        // All hit positions are in canvas coordinates, the same space as instrument X and Y.
        var mouse = e.GetPosition(DesignCanvas);
        bool extend = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // The group's grip starts a group resize.
        if (IsGroupHandle(e.Source))
        {
            // The group grip is checked before anything else, so a press on it never falls through
            // to selection.
            BeginGroupResize(mouse);
            // Keep the stream coming if the pointer leaves the canvas mid-drag.
            e.Pointer.Capture(DesignCanvas);
            return;
        }
        // A capture layer handles its own press.
        if (CaptureFrom(e.Source) is { } hit)
        {
            _ = OnCaptureTilePressedAsync(e, hit);
            return;
        }

        var id = InstrumentId(e.Source);
        if (id is null)
        {
            // A Shift press on empty canvas keeps the current selection. Any empty press still
            // cancels drag and both sizing modes.
            if (!extend)
            {
                _selected.Clear();
                _vm.Selected = null;
            }
            _drag = null;
            _sizing = false;
            _groupSizing = false;
            RebuildCanvas();
            if (e.GetCurrentPoint(DesignCanvas).Properties.IsRightButtonPressed)
            {
                // No instrument or capture under the pointer: offer the canvas menu.
                CanvasMenu().Open(DesignCanvas);
                return;
            }
            // Only the primary button goes on to capture presses and band selection.
            if (!e.GetCurrentPoint(DesignCanvas).Properties.IsLeftButtonPressed)
            {
                return;
            }
            // A press that a capture takes goes no further.
            if (TryCapturePress(mouse, e))
            {
                return;
            }
            // Empty canvas drags out a selection box. Shift adds to what's there.
            _bandKeep = new HashSet<string>(_selected);
            _bandStart = mouse;
            _band = new Rectangle
            {
                StrokeThickness = 1,
                IsHitTestVisible = false,
                Width = 0,
                Height = 0,
            };
            Canvas.SetLeft(_band, mouse.X);
            Canvas.SetTop(_band, mouse.Y);
            DesignCanvas.Children.Add(_band);
            e.Pointer.Capture(DesignCanvas);
            return;
        }

        // An id with no matching instrument is ignored.
        var inst = _vm.Document.Instruments.FirstOrDefault(i => i.InstanceId == id);
        if (inst is null)
        {
            return;
        }

        if (e.GetCurrentPoint(DesignCanvas).Properties.IsRightButtonPressed)
        {
            // Keep a whole group selected when acting on one of its members.
            if (!_selected.Contains(inst.InstanceId))
            {
                _selected.Clear();
                _selected.Add(inst.InstanceId);
            }
            _vm.Selected = inst;
            _drag = null;
            _sizing = false;
            _groupSizing = false;
            RebuildCanvas();
            if (_tiles.TryGetValue(inst.InstanceId, out var t))
            {
                // The tile is looked up after RebuildCanvas because the rebuild replaced every
                // Border, and the menu needs the new one.
                TileMenu(inst.InstanceId).Open(t);
            }
            e.Handled = true;
            return;
        }

        // Shift toggles membership. If the press removed the instrument, _vm.Selected moves to the
        // first document instrument still selected, or null when none remain.
        if (extend)
        {
            if (!_selected.Add(inst.InstanceId))
            {
                _selected.Remove(inst.InstanceId);
            }
            _vm.Selected = _selected.Contains(inst.InstanceId)
                ? inst
                : _vm.Document.Instruments.FirstOrDefault(i => _selected.Contains(i.InstanceId));
        }
        else if (!_selected.Contains(inst.InstanceId))
        {
            _selected.Clear();
            _selected.Add(inst.InstanceId);
            _vm.Selected = inst;
        }
        else
        {
            // Pressing an already selected member keeps the whole selection, so the group drags
            // together.
            _vm.Selected = inst;
        }
        // After Shift removes an instrument, _drag is null and nothing moves.
        _drag = _selected.Contains(inst.InstanceId) ? inst : null;
        _press = mouse;
        _sizing = false;
        _groupSizing = false;
        // The tile is the source itself or its nearest Border ancestor. Resizing starts only for a
        // single selection pressed on the handle, tested in tile-local coordinates.
        if (_drag is not null && e.Source is Control src)
        {
            var tile = src as Border ?? src.FindAncestorOfType<Border>();
            if (tile is not null && tile.Tag is string)
            {
                var inTile = e.GetPosition(tile);
                _sizing = _selected.Count == 1
                    && PlacementGesture.OnHandle(inTile.X, inTile.Y, tile.Width, tile.Height);
            }
        }
        // Start positions are recorded before the rebuild. Every later move is computed from these
        // origins.
        RememberOrigins();
        RebuildCanvas();
        e.Pointer.Capture(DesignCanvas);
        // Tell the runtime an editor drag is under way.
        if (_drag is not null)
        {
            PanelRuntime.EditorDragging = true;
        }
    }

    private void OnCanvasMoved(object? sender, PointerEventArgs e)
    {
        var currentPoint = e.GetCurrentPoint(DesignCanvas);
        var properties = currentPoint.Properties;
        // Moves without the left button held do nothing. Otherwise the band, group sizing, single
        // sizing and dragging are tried in that order.
        if (!properties.IsLeftButtonPressed)
        {
            return;
        }
        var mouse = e.GetPosition(DesignCanvas);
        // The selection box follows the pointer instead of dragging instruments.
        if (_band is not null)
        {
            UpdateBand(mouse);
            return;
        }
        if (_groupSizing)
        {
            ResizeGroup(mouse);
            return;
        }
        // A selected id that is not an instrument is treated as a capture and sized as one.
        if (_sizing && _selected.Count == 1)
        {
            var id = _selected.First();
            if (_origins.TryGetValue(id, out var o))
            {
                var member = _vm.Document.Instruments.FirstOrDefault(i => i.InstanceId == id);
                if (member is not null)
                {
                    ResizeOne(member, o, mouse);
                }
                else
                {
                    SizeCapture(id, o, mouse);
                }
            }
            return;
        }

        // Nothing moves unless an instrument or a capture is being dragged.
        if (_drag is null
            && !_origins.Keys.Any(key => _vm.Document.Captures?.Any(c => c.Id == key) == true))
        {
            return;
        }
        // The delta is measured from the press point, not the previous event, so positions are
        // recomputed from the origins each time and errors never accumulate. For example, a press
        // at (10,10) and the pointer at (25,4) give dx 15 and dy -6, applied to each origin.
        var dx = mouse.X - _press.X;
        var dy = mouse.Y - _press.Y;
        foreach (var (id, o) in _origins)
        {
            var (nx, ny) = PlacementGesture.Move(o.L, o.T, dx, dy);
            var member = _vm.Document.Instruments.FirstOrDefault(i => i.InstanceId == id);
            if (member is not null)
            {
                member.X = nx;
                member.Y = ny;
            }
            else if (_vm.Document.Captures?.FirstOrDefault(c => c.Id == id) is { } cap)
            {
                cap.X = nx;
                cap.Y = ny;
            }
        }
        // Holding Alt turns snapping off. Otherwise every dragged instrument is moved by
        // the same snap correction.
        var fineControl = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        double sx = 0, sy = 0;
        var snapped = !fineControl && TrySnapDelta(out sx, out sy);
        if (!fineControl && TryPanelEdgeSnap(sx, sy, out var px, out var py))
        {
            sx = px;
            sy = py;
            snapped = true;
        }
        if (snapped)
        {
            foreach (var id in _origins.Keys)
            {
                var member = _vm.Document.Instruments.FirstOrDefault(i => i.InstanceId == id);
                if (member is not null)
                {
                    member.X = Math.Max(0, member.X + sx);
                    member.Y = Math.Max(0, member.Y + sy);
                }
            }
        }
        // PlaceSelection runs after every move, whether or not it snapped.
        PlaceSelection();
    }
}
