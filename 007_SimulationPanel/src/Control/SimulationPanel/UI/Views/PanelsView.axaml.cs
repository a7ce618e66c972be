/*
 * Handles pointer gestures on the design canvas: rubber-band selection, scaling several
 * instruments together around a gold group frame, resizing one instrument or window capture, and
 * snapping selections to other instruments' corners or to the panel edges. The methods share one
 * selection set (_selected), the tile maps (_tiles, _captureTiles) and a snapshot of starting
 * rectangles (_origins). BeginGroupResize must run before ResizeGroup, because it records the
 * fixed box that every later scale is measured against. On release, OnCanvasReleased finalizes any
 * band, calls Checkpoint and clears the drag flags. Property sheets for instruments are read from
 * their package path and cached per path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using static InstrumentStudio.Core.LuaInstrumentHost;
using InstrumentStudio.Core.Panel;
namespace SimulationPanel.Desktop.Views;

public partial class PanelsView : UserControl
{
    /// <summary>
    /// Dragging to the left of the start point gives a crossing selection: a green dashed box that
    /// picks any instrument it touches. Dragging right gives a window selection: a blue box that
    /// needs the instrument fully inside. Example: start (100,100) and pointer (50,160) is
    /// crossing, with rect (50,100,50,60).
    /// </summary>
    private void UpdateBand(Point pos)
    {
        if (_band == null) return;
        var cross = pos.X < _bandStart.X;
        var rect = new Rect(_bandStart, pos).Normalize();
        Canvas.SetLeft(_band, rect.X);
        Canvas.SetTop(_band, rect.Y);
        _band.Width = rect.Width;
        _band.Height = rect.Height;
        _band.Stroke = cross ? new SolidColorBrush(Color.FromRgb(60, 200, 90), 1)
                             : new SolidColorBrush(Color.FromRgb(60, 140, 255), 1);
        _band.Fill = cross ? new SolidColorBrush(Color.FromArgb(40, 60, 200, 90), 1)
                           : new SolidColorBrush(Color.FromArgb(40, 60, 140, 255), 1);
        _band.StrokeDashArray = cross ? new Avalonia.Collections.AvaloniaList<double> { 4, 3 } : null;

        // The selection is rebuilt from scratch on every move, so instruments drop out again when
        // the box shrinks. _bandKeep holds the ids that stay selected regardless of the box.
        _selected.Clear();
        foreach (var id in _bandKeep) _selected.Add(id);
        foreach (var inst in _vm.Document.Instruments)
        {
            var r = new Rect(inst.X, inst.Y, inst.Width, inst.Height);
            if (cross ? rect.Intersects(r) : rect.Contains(r)) _selected.Add(inst.InstanceId);
        }
        // Tile borders are recoloured in place instead of rebuilding the canvas, which keeps
        // feedback cheap while the pointer moves.
        foreach (var (id, border) in _tiles)
            border.BorderBrush = _selected.Contains(id) ? Brushes.Gold
                                                        : new SolidColorBrush(Color.FromRgb(70, 74, 82), 1);
        SelectedText.Text = cross ? "Crossing selection: everything the box touches."
                                  : "Window selection: everything fully inside the box.";
        ShowSelectedHeading();
    }

    private void FinishBand(Point pos)
    {
        // Applies the release position one last time, so the final selection matches where the
        // pointer stopped.
        UpdateBand(pos);
        if (_band != null) DesignCanvas.Children.Remove(_band);
        _band = null;
        // The last instrument in document order that is still selected becomes the primary
        // selection, or null if the box caught none. Captures are not considered here.
        _vm.Selected = _vm.Document.Instruments.LastOrDefault(i => _selected.Contains(i.InstanceId));
        RebuildCanvas();
    }

    private void OnCanvasReleased(object? sender, PointerReleasedEventArgs e)
    {
        // The band is finished first, so the size or capture readout below reflects the final
        // selection.
        if (_band != null) FinishBand(e.GetPosition(DesignCanvas));
        PanelRuntime.EditorDragging = false;
        var cap = SelectedCapture();
        if (cap != null) ShowCaptureSelection(cap);
        else if (_vm.Selected != null) ShowSize(_vm.Selected);
        // Runs on every release, including plain clicks, before the gesture flags are reset.
        Checkpoint();
        _drag = null;
        _sizing = false;
        _groupSizing = false;
        e.Pointer.Capture(null);
    }

    private void AddGroupChrome()
    {
        // The references are cleared first, so that with fewer than two instruments selected
        // PlaceSelection finds no chrome to move.
        _groupFrame = null;
        _groupHandle = null;
        if (!TryGroupBounds(out var x, out var y, out var w, out var h)) return;
        _groupFrame = new Border
        {
            Width = w,
            Height = h,
            BorderBrush = Brushes.Gold,
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(_groupFrame, x);
        Canvas.SetTop(_groupFrame, y);
        DesignCanvas.Children.Add(_groupFrame);
        _groupHandle = new Border
        {
            Width = 14,
            Height = 14,
            Background = Brushes.Gold,
            Tag = "group-resize",
            Cursor = new Cursor(StandardCursorType.BottomRightCorner),
        };
        // The 14-pixel handle is offset by half its size so it is centred on the box's
        // bottom-right corner.
        Canvas.SetLeft(_groupHandle, x + w - 7);
        Canvas.SetTop(_groupHandle, y + h - 7);
        DesignCanvas.Children.Add(_groupHandle);
    }

    private void BeginGroupResize(Point pos)
    {
        _press = pos;
        _groupSizing = true;
        _sizing = false;
        _drag = null;
        RememberOrigins();
        // The box is captured once, at the start of the gesture. ResizeGroup scales from these
        // fixed values and the _origins snapshot, not from the live positions.
        TryGroupBounds(out _boxX, out _boxY, out _boxW, out _boxH);
        PanelRuntime.EditorDragging = true;
    }

    private void ResizeGroup(Point pos)
    {
        // Guards the aspect division against a zero-sized box.
        if (_boxW < 1 || _boxH < 1) return;
        var aspect = _boxW / _boxH;
        var dx = Math.Max(80, pos.X - _boxX);
        var dy = Math.Max(80, pos.Y - _boxY);
        // Locks the aspect ratio by shrinking whichever axis is relatively larger, with a minimum
        // of 80 on each axis. Example: box 200x100 at (0,0) with the pointer at (300,180) gives dx
        // 300, dy 180; 300/180 is below the aspect of 2, so dy becomes 150.
        if (dx / dy > aspect) dx = Math.Max(80, dy * aspect);
        else dy = Math.Max(80, dx / aspect);

        // Snaps the new corner to the nearest corner of an unselected instrument. The snap is
        // accepted only if the aspect-derived height also lands within Snap of that corner's Y.
        if (TryNearestCorner(new Point(_boxX + dx, _boxY + dy), out var target))
        {
            var snappedW = Math.Max(80, target.X - _boxX);
            var snappedH = snappedW / aspect;
            if (Math.Abs((_boxY + snappedH) - target.Y) <= Snap)
            {
                dx = snappedW;
                dy = snappedH;
            }
        }

        // Because the aspect is locked, width alone gives the scale; in the example above this is
        // 300/200 = 1.5.
        var scale = dx / _boxW;
        foreach (var pair in _origins)
        {
            var inst = _vm.Document.Instruments.FirstOrDefault(i => i.InstanceId == pair.Key);
            if (inst == null) continue;
            // Positions are scaled about the box's top-left corner, so the relative layout is
            // kept. Sizes are floored at 40 separately, so small members can end up larger than
            // their proportional size. Captures in _origins find no instrument and are skipped.
            inst.X = _boxX + (pair.Value.L - _boxX) * scale;
            inst.Y = _boxY + (pair.Value.T - _boxY) * scale;
            inst.Width = Math.Max(40, pair.Value.W * scale);
            inst.Height = Math.Max(40, pair.Value.H * scale);
        }
        PlaceSelection();
        SelectedText.Text = "Scaled together.";
        ShowSelectedHeading();
    }

    private void ResizeOne(PanelInstrument inst, (double X, double Y, double W, double H) start, Point pos)
    {
        // Position and size come from the gesture; afterwards only the width and height may be
        // snapped.
        var g = PlacementGesture.Size(start.X, start.Y, start.W, start.H, pos.X, pos.Y);
        inst.X = g.X;
        inst.Y = g.Y;
        var ratio = AspectOf(inst);
        var w = g.W;
        var h = g.H;
        var bestW = w;
        // Only candidates closer than 17 are considered, and a match is then applied only if it is
        // also within Snap.
        var bestDist = 17.0;
        foreach (var other in _vm.Document.Instruments.Where(i => !_selected.Contains(i.InstanceId)))
        {
            // Candidate widths are another instrument's width and the distances from the start X
            // to its left and right edges. Candidates under 80 are ignored. Example: a dragged
            // width of 195 next to an instrument 200 wide gives bestDist 5 and bestW 200.
            foreach (var width in new[] { other.Width, other.X - start.X, other.X + other.Width - start.X })
                if (width >= 80 && Math.Abs(width - w) < bestDist)
                {
                    bestDist = Math.Abs(width - w);
                    bestW = width;
                }
            foreach (var height in new[] { other.Height, other.Y - start.Y, other.Y + other.Height - start.Y })
                if (height >= 80 && Math.Abs(height - h) < bestDist)
                {
                    bestDist = Math.Abs(height - h);
                    // A height match is turned into a width through the aspect ratio, so one best
                    // candidate wins across both axes.
                    bestW = height * ratio;
                }
        }
        if (bestDist <= Snap)
        {
            w = Math.Max(80, bestW);
            // Height follows the snapped width to keep the ratio. Without a snap, the gesture's
            // width and height are used unchanged and are not aspect-locked.
            h = Math.Max(80, w / ratio);
        }
        inst.Width = w;
        inst.Height = h;
        PlaceSelection();
        ShowSize(inst);
    }

    /// <summary>
    /// Pushes model coordinates onto the existing tiles without rebuilding the canvas. Each id is
    /// looked up as an instrument first and then as a capture.
    /// </summary>
    private void PlaceSelection()
    {
        foreach (var id in _selected)
        {
            var inst = _vm.Document.Instruments.FirstOrDefault(i => i.InstanceId == id);
            if (inst != null && _tiles.TryGetValue(id, out var tile))
            {
                Canvas.SetLeft(tile, inst.X);
                Canvas.SetTop(tile, inst.Y);
                tile.Width = inst.Width;
                tile.Height = inst.Height;
            }
            else if (_vm.Document.Captures?.FirstOrDefault(c => c.Id == id) is { } cap
                     && _captureTiles.TryGetValue(id, out var window))
            {
                Canvas.SetLeft(window, cap.X);
                Canvas.SetTop(window, cap.Y);
                window.Width = cap.Width;
                window.Height = cap.Height;
            }
        }
        // The frame only exists if AddGroupChrome created it for two or more instruments.
        if (_groupFrame != null && _groupHandle != null && TryGroupBounds(out var x, out var y, out var w, out var h))
        {
            Canvas.SetLeft(_groupFrame, x);
            Canvas.SetTop(_groupFrame, y);
            _groupFrame.Width = w;
            _groupFrame.Height = h;
            Canvas.SetLeft(_groupHandle, x + w - 7);
            Canvas.SetTop(_groupHandle, y + h - 7);
        }
    }

    private void RememberOrigins()
    {
        _origins.Clear();
        foreach (var inst in _vm.Document.Instruments)
            if (_selected.Contains(inst.InstanceId))
                _origins[inst.InstanceId] = (inst.X, inst.Y, inst.Width, inst.Height);
        // Parked captures are left out, so they do not move with the selection.
        foreach (var cap in _vm.Document.Captures ?? new List<WindowCaptureLayer>())
            if (!cap.Parked && _selected.Contains(cap.Id))
                _origins[cap.Id] = (cap.X, cap.Y, cap.Width, cap.Height);
    }

    private void SizeCapture(string id, (double X, double Y, double W, double H) start, Point pos)
    {
        var cap = _vm.Document.Captures?.FirstOrDefault(c => c.Id == id);
        if (cap == null) return;
        // Captures get no snapping and no aspect lock.
        var g = PlacementGesture.Size(start.X, start.Y, start.W, start.H, pos.X, pos.Y);
        cap.X = g.X;
        cap.Y = g.Y;
        cap.Width = g.W;
        cap.Height = g.H;
        PlaceSelection();
    }

    /// <summary>
    /// Returns the union rectangle of the selected instruments; captures are ignored. Example:
    /// (0,0,50,50) and (100,20,40,40) give x 0, y 0, w 140, h 60. A single selected item returns
    /// false.
    /// </summary>
    private bool TryGroupBounds(out double x, out double y, out double w, out double h)
    {
        x = y = w = h = 0;
        var items = _vm.Document.Instruments.Where(i => _selected.Contains(i.InstanceId)).ToList();
        if (items.Count < 2) return false;
        x = items.Min(i => i.X);
        y = items.Min(i => i.Y);
        w = items.Max(i => i.X + i.Width) - x;
        h = items.Max(i => i.Y + i.Height) - y;
        return w > 0 && h > 0;
    }

    /// <summary>
    /// Finds the smallest corner-to-corner offset from any selected instrument to any unselected
    /// one. Adding (sx, sy) to the drag lines those two corners up. This checks every pair of
    /// corners, sixteen for each pair of instruments.
    /// </summary>
    private bool TrySnapDelta(out double sx, out double sy)
    {
        sx = sy = 0;
        const double tol = 17;
        var best = tol;
        foreach (var inst in _vm.Document.Instruments.Where(i => _selected.Contains(i.InstanceId)))
        {
            foreach (var mc in Corners(inst))
            {
                foreach (var other in _vm.Document.Instruments.Where(i => !_selected.Contains(i.InstanceId)))
                {
                    foreach (var oc in Corners(other))
                    {
                        var dx = oc.X - mc.X;
                        var dy = oc.Y - mc.Y;
                        var d = Math.Sqrt(dx * dx + dy * dy);
                        if (d < best) { best = d; sx = dx; sy = dy; }
                    }
                }
            }
        }
        return best <= Snap;
    }

    /// <summary>
    /// Adjusts a proposed move delta so that the selection's bounding box sticks to the panel
    /// edges. Bottom is checked before top and right before left, so when both edges of an axis are
    /// within range, the bottom or right edge wins.
    /// </summary>
    private bool TryPanelEdgeSnap(double sx, double sy, out double ox, out double oy)
    {
        ox = sx;
        oy = sy;
        var panelW = DesignCanvas?.Width ?? double.NaN;
        var panelH = DesignCanvas?.Height ?? double.NaN;
        // The canvas Width and Height are NaN until a size is assigned, and edge snapping is
        // skipped in that case.
        if (double.IsNaN(panelW) || double.IsNaN(panelH) || panelW <= 0 || panelH <= 0) return false;
        var selected = _vm.Document.Instruments.Where(i => _selected.Contains(i.InstanceId)).ToList();
        if (selected.Count == 0) return false;
        var zoom = ZoomHost?.LayoutTransform is ScaleTransform zoomScale ? zoomScale.ScaleX : 1.0;
        if (zoom <= 0) zoom = 1;
        // The threshold is given in screen pixels and converted to canvas units. At zoom 2 it
        // covers half as many canvas units, so it feels the same at any zoom.
        var edgePx = EdgeSnapScreenPx / zoom;
        var left = selected.Min(i => i.X) + sx;
        var top = selected.Min(i => i.Y) + sy;
        var right = selected.Max(i => i.X + i.Width) + sx;
        var bottom = selected.Max(i => i.Y + i.Height) + sy;
        var snapped = false;
        if (Math.Abs(panelH - bottom) <= edgePx)
        {
            oy = sy + (panelH - bottom);
            snapped = true;
        }
        else if (Math.Abs(top) <= edgePx)
        {
            oy = sy - top;
            snapped = true;
        }
        if (Math.Abs(panelW - right) <= edgePx)
        {
            ox = sx + (panelW - right);
            snapped = true;
        }
        else if (Math.Abs(left) <= edgePx)
        {
            ox = sx - left;
            snapped = true;
        }
        return snapped;
    }

    private bool TryNearestCorner(Point from, out Point hit)
    {
        hit = default;
        var best = 17.0;
        foreach (var other in _vm.Document.Instruments.Where(i => !_selected.Contains(i.InstanceId)))
            foreach (var c in Corners(other))
            {
                var d = Math.Sqrt(Math.Pow(c.X - from.X, 2) + Math.Pow(c.Y - from.Y, 2));
                if (d < best)
                {
                    best = d;
                    hit = c;
                }
            }
        // The starting best of 17 and the final Snap test together bound how far away a corner can
        // be matched.
        return best <= Snap;
    }

    private static IEnumerable<Point> Corners(PanelInstrument inst)
    {
        // The corners are yielded in this order: top-left, top-right, bottom-left, bottom-right.
        yield return new Point(inst.X, inst.Y);
        yield return new Point(inst.X + inst.Width, inst.Y);
        yield return new Point(inst.X, inst.Y + inst.Height);
        yield return new Point(inst.X + inst.Width, inst.Y + inst.Height);
    }

    private string? InstrumentId(object? source)
    {
        // Walks up the parent chain from the event source, so a click on a tile's inner content
        // still resolves to the tile Border whose Tag is a known instrument id.
        for (Control? c = source as Control; c != null; c = c.Parent as Control)
            if (c is Border b && b.Tag is string id && _tiles.ContainsKey(id)) return id;
        return null;
    }

    private static bool IsGroupHandle(object? source)
    {
        for (Control? c = source as Control; c != null; c = c.Parent as Control)
            if (c is Border && c.Tag is string id && id == "group-resize") return true;
        return false;
    }

    private void SeedProperties(PanelInstrument inst)
    {
        var changed = false;
        // Only missing properties are filled with their defaults; existing values are never
        // overwritten, and MarkDirty runs only if something was added.
        foreach (var spec in SpecsFor(inst))
            if (!inst.Properties.ContainsKey(spec.Name))
            {
                inst.Properties[spec.Name] = spec.DefaultText;
                changed = true;
            }
        if (changed) MarkDirty("properties");
    }

    private IReadOnlyList<UserPropSpec> SpecsFor(PanelInstrument inst)
        => SheetFor(inst).Properties;

    private PropertySheet SheetFor(PanelInstrument inst)
    {
        // A blank package path gets a fresh empty sheet, and that sheet is not cached.
        if (string.IsNullOrWhiteSpace(inst.PackagePath)) return new PropertySheet(Array.Empty<UserPropSpec>(), null);
        if (_specs.TryGetValue(inst.PackagePath, out var cached)) return cached;
        try { cached = ReadPropertySheet(inst.PackagePath); }
        catch (Exception ex)
        {
            StatusText.Text = "Could not read user properties: " + ex.Message;
            // A failed read is cached as an empty sheet, so the package is not read again and the
            // error shows only once per path.
            cached = new PropertySheet(Array.Empty<UserPropSpec>(), null);
        }
        _specs[inst.PackagePath] = cached;
        return cached;
    }
}
