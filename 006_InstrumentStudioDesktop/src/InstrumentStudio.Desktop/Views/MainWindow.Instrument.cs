using System.IO;
using System.Linq;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using static InstrumentStudio.Core.Live;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Sealing;
using InstrumentStudio.Desktop.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow : Window
{
    // Show the instrument window at the size the instrument asks for.
    private void ShowInstrument()
    {
        int w = _vm.RequestedWidth, h = _vm.RequestedHeight;
        if (w <= 0 || h <= 0) return;

        string key = WindowPositionStore.Key(_vm.LoadedId, _vm.LoadedPath);
        if (_instrument is null || !_instrument.IsVisible)
        {
            var win = new InstrumentWindow(_vm)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
            };
            win.Closing += (_, _) => SaveInstrumentPosition(win);
            win.RunRequested = () => OnRunInstrument(win, new Avalonia.Interactivity.RoutedEventArgs());
            win.StopRequested = () => OnStopInstrument(win, new Avalonia.Interactivity.RoutedEventArgs());
            // The host's X closes the window; stop the simulation then, but not when
            // the window is closing because we stopped it ourselves.
            win.Closed += (_, _) =>
            {
                if (!_closingForStop && _vm.IsRunning) _vm.Stop();
            };
            _instrument = win;
            _placedKey = null;
        }

        // A different instrument is loaded: give it its remembered position.
        if (key != _placedKey)
        {
            if (_placedKey is not null) SaveInstrumentPosition(_instrument);
            var saved = WindowPositionStore.Get(key);
            PlaceInstrument(w, h, saved is null ? null : (saved.X, saved.Y));
            _placedKey = key;
            _fitW = w;
            _fitH = h;
        }
        else if (w != _fitW || h != _fitH)
        {
            // The size changed: place it again from where the window is now.
            PlaceInstrument(w, h, (_instrument.Position.X, _instrument.Position.Y));
            _fitW = w;
            _fitH = h;
        }
        if (!_instrument.IsVisible) _instrument.Show(this);
        _instrument.Refresh();
        WindowFocus.BringToFront(_instrument);
    }

    // Put the instrument window on a monitor. `saved` is where it was last left;
    // null means start over on the preview's monitor. The math lives in Core
    // (WindowPlacement); this only supplies the platform measurements — DIP sizes
    // and physical frame size.
    private void PlaceInstrument(int w, int h, (int X, int Y)? saved)
    {
        if (_instrument is null) return;

        // Only headless hosts have no screens; normally there is one.
        if (Screens.All is not { Count: > 0 } screens)
        {
            _instrument.Fit(w, h);
            return;
        }

        var areas = screens
            .Select(s => new WorkArea(new PxRect(s.WorkingArea.X, s.WorkingArea.Y,
                                                 s.WorkingArea.Width, s.WorkingArea.Height),
                                      s.Scaling))
            .ToList();
        double dpiScale = (Screens.ScreenFromWindow(this) ?? screens[0]).Scaling;

        // The frame we ask for, measured once it is up; before that, the estimate.
        var frame = FrameSize ?? new Size(ClientSize.Width + 16,
                                          ClientSize.Height + 39);
        int frameW = (int)Math.Round(Math.Max(0, frame.Width - ClientSize.Width) * dpiScale);
        int frameH = (int)Math.Round(Math.Max(0, frame.Height - ClientSize.Height) * dpiScale);

        // The client rect sits at the frame's centre; the rest is border and title bar.
        int side = frameW / 2;
        var border = _instrument.SystemDecorations == SystemDecorations.None
            ? new FrameInsets(0, 0, 0, 0)
            : new FrameInsets(side, Math.Max(0, frameH - side), frameW - side, side);

        var placement = WindowPlacement.Place(new PxRect(Position.X, Position.Y,
                                                         (int)Math.Round(frame.Width * dpiScale),
                                                         (int)Math.Round(frame.Height * dpiScale)),
            areas, w, h, border, saved);

        _instrument.Position = new PixelPoint(placement.Window.X, placement.Window.Y);
        // Re-apply in DIPs now that we know the right screen's scale.
        _instrument.FitClient(placement.ClientWidthDip, placement.ClientHeightDip);
    }

    // Close the instrument window on Stop, but only if it is open.
    private void CloseInstrumentOnStop()
    {
        var w = _instrument;
        if (w is null || !w.IsVisible) return;
        SaveInstrumentPosition(w);
        _closingForStop = true;
        try { w.Close(); } finally { _closingForStop = false; }
    }

    // Remember where the instrument is on the monitor it is on.
    private void SaveInstrumentPosition(InstrumentWindow win)
    {
        if (_placedKey is null || win != _instrument) return;
        try
        {
            var pos = win.Position;
            var screen = Screens.ScreenFromWindow(win);
            string? bounds = screen is null ? null
                : $"{screen.Bounds.X},{screen.Bounds.Y},{screen.Bounds.Width},{screen.Bounds.Height}";
            WindowPositionStore.Set(_placedKey, new WindowPositionStore.Entry(pos.X, pos.Y, bounds));
        }
        catch (ObjectDisposedException) { /* the window is already gone */ }
        catch (Exception ex) { MainViewModel.ReportAppError("save window position", ex); }
    }

    // ---- map input: click/drag sets the point, right-drag pans, wheel zooms ----

    private void OnMapPressed(object? s, Avalonia.Input.PointerPressedEventArgs e)
    {
        var p = e.GetCurrentPoint(MapImage).Properties;
        if (p.IsRightButtonPressed)
        {
            _mapPanning = true;
            _panLast = e.GetPosition(MapImage);
            e.Pointer.Capture(MapImage);
            e.Handled = true;
            return;
        }
        if (!p.IsLeftButtonPressed) return;
        if (!PlaceAt(e.GetPosition(MapImage))) return; // no picture to place on
        _mapDragging = true;
        e.Pointer.Capture(MapImage);
        e.Handled = true;
    }

    private void OnMapMoved(object? s, Avalonia.Input.PointerEventArgs e)
    {
        if (_mapPanning)
        {
            var q = e.GetPosition(MapImage);
            if (MapDisplayedSize() is var (w, h))
            {
                _vm.PanMap((q.X - _panLast.X) / w, (q.Y - _panLast.Y) / h);
                MapImage.Source = _vm.MapFrame;
            }
            _panLast = q;
            return;
        }
        if (!_mapDragging) return;
        PlaceAt(e.GetPosition(MapImage)); // keep following past the edge
    }

    private void OnMapReleased(object? s, Avalonia.Input.PointerReleasedEventArgs e)
    {
        if (_mapPanning) { _mapPanning = false; e.Pointer.Capture(null); return; }
        if (!_mapDragging) return;
        _mapDragging = false;
        e.Pointer.Capture(null);
    }

    private void OnMapCaptureLost(object? s, Avalonia.Input.PointerCaptureLostEventArgs e)
    {
        _mapDragging = false; _mapPanning = false;
    }

    // Screen size of the shown picture: Uniform stretch within the Image's box.
    private (double W, double H)? MapDisplayedSize()
    {
        if (MapImage.Source is not Avalonia.Media.Imaging.Bitmap bmp) return null;
        var b = MapImage.Bounds;
        if (b.Width <= 0 || b.Height <= 0) return null;
        double f = Math.Min(b.Width / bmp.PixelSize.Width, b.Height / bmp.PixelSize.Height);
        return (bmp.PixelSize.Width * f, bmp.PixelSize.Height * f);
    }

    // Convert `p` to 0..1 and move the point; false when there is no picture.
    private bool PlaceAt(Point p)
    {
        if (NormClamped(MapImage, p) is not var (u, v)) return false;
        _vm.PlaceOnMap(u, v);
        SyncMockSliders();
        MapImage.Source = _vm.MapFrame;
        _instrument?.Refresh();
        RefreshSimLink();
        AltValue.Text = ((int)_vm.Altitude) + " ft";
        return true;
    }

    // Wheel: zoom around the cursor.
    private void OnMapWheel(object? s, Avalonia.Input.PointerWheelEventArgs e)
    {
        double f = e.Delta.Y > 0 ? 0.8 : 1.25;
        if (Norm(MapImage, e.GetPosition(MapImage)) is var (u, v)) _vm.ZoomMapAt(f, u, v);
        else _vm.ZoomMap(f);
        MapImage.Source = _vm.MapFrame;
        e.Handled = true;
    }

    private void OnChartPicked(object? s, SelectionChangedEventArgs e)
    {
        if (_vm is null || MapImage is null) return;
        if (s is not ComboBox { SelectedIndex: >= 0 } box) return;
        _vm.MapChartIndex = box.SelectedIndex;
        MapImage.Source = _vm.MapFrame;
    }

    // Same as Norm, but drags stay on the picture.
    private static (double X, double Y)? NormClamped(Avalonia.Controls.Image image, Point p)
    {
        if (image.Source is not Avalonia.Media.Imaging.Bitmap bmp) return null;
        var b = image.Bounds;
        if (b.Width <= 0 || b.Height <= 0) return null;
        double f = Math.Min(b.Width / bmp.PixelSize.Width, b.Height / bmp.PixelSize.Height);
        double w = bmp.PixelSize.Width * f, h = bmp.PixelSize.Height * f;
        double x = p.X - (b.Width - w) / 2.0, y = p.Y - (b.Height - h) / 2.0;
        return (Math.Clamp(x / w, 0, 1), Math.Clamp(y / h, 0, 1));
    }

    private void OnZoomIn(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _vm.ZoomMap(0.8);
        MapImage.Source = _vm.MapFrame;
    }

    private void OnZoomOut(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _vm.ZoomMap(1.25);
        MapImage.Source = _vm.MapFrame;
    }

    // Normalized 0..1, or null outside the picture; the image is stretched Uniform.
    private static (double X, double Y)? Norm(Avalonia.Controls.Image image, Point p)
    {
        if (image.Source is not Avalonia.Media.Imaging.Bitmap bmp) return null;
        int iw = bmp.PixelSize.Width, ih = bmp.PixelSize.Height;
        var b = image.Bounds;
        if (b.Width <= 0 || b.Height <= 0) return null;
        double scale = Math.Min(b.Width / iw, b.Height / ih);
        double dw = iw * scale, dh = ih * scale;
        double x = p.X - (b.Width - dw) / 2.0;
        double y = p.Y - (b.Height - dh) / 2.0;
        if (x < 0 || y < 0 || x > dw || y > dh) return null;
        return (x / dw, y / dh);
    }

    private async void OnSealAndPublish(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!await EnsurePublisher()) return;
        string? folder = _vm.LoadedPath;
        string? preset = string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder) ? null : folder;
        await new PublishWizardWindow(preset).ShowDialog(this);
    }

    // Seal a whole designs folder in one go.
    private async void OnBulkSeal(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!await EnsurePublisher()) return;
        string? folder = _vm.LoadedPath;
        string? preset = string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder) ? null : Path.GetDirectoryName(folder);
        await new BulkSealWindow(preset).ShowDialog(this);
    }

    private async void OnActivateLicense(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Install file (.sislic)",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(".sislic file") { Patterns = new[] { "*.sislic", "*.json" } } },
        });
        if (files.Count == 0) return;
        string? path = files[0].TryGetLocalPath();
        if (path is null) return;

        // A sealed license goes through its own install.
        if (PackLicenseInstall.IsSealedLicense(path))
        {
            var full = PackLicenseInstall.Install(path, null, null, null);
            StatusText.Text = full.Message;
            if (full.Installed) UpdatePublisherGate();
            return;
        }

        _vm.InstallLicense(path);
        UpdatePublisherGate();
        StatusText.Text = "This computer: " + _vm.License.Edition + ". " + _vm.License.Message;
    }

    private void OnExit(object? s, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    private void RefreshSimLink()
    {
        bool xp = _vm.XPlaneConnected;
        bool msfs = Sim.IsOpen;
        var notice = SimStatus.Current();
        SimLink.Content = SimStatus.Text(xp, msfs, notice) + (_vm.PluginBus.IsRemote ? " · " + _vm.PluginBus.Host : "");
        SimLink.Foreground = new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.Parse(SimStatus.Color(xp, msfs, notice)));
        // Offer the add-on install when the notice calls for it.
        MsfsAddonInstall.IsVisible = SimStatus.OffersInstall(notice);
    }

    // One touch instead of a page of steps. Run silent, show the result.
    private async void OnInstallMsfsAddon(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        bool simRunning = Sim.IsOpen || MsfsAddonInstaller.SimulatorRunning();
        var r = MsfsAddonInstaller.InstallDetected(Sim.SimProduct, simRunning);
        StatusText.Text = r.Text.Replace('\n', ' ');
        RefreshSimLink();
        await ShowNotice("MSFS add-on", r.Text);
    }


    // Ctrl+Z belongs to a focused text box' own editing — or its remembered value — not to
    // the instrument's property list; everywhere else the list's undo applies when it has
    // something to take back.
    private bool PropUndoApplies(TextBox? focused)
        => InstrumentStudio.Core.App.PropertyUndoStack.Applies(
            CurrentTabName,
            focused is not null,
            focused?.Tag is PropFieldState,
            focused?.Tag is PropFieldState st && (focused.Text ?? "") != st.Committed);

    // Set every property back to its default, after asking.
    private async void OnResetProps(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (!_vm.CanResetProps()) { UpdateResetProps(); return; }
        if (!await AskYesNo("Reset to defaults",
            "Set every property of this instrument back to its default value? Ctrl+Z restores the current values.")) return;
        if (!_vm.ResetPropsToDefaults()) { UpdateResetProps(); return; }
        RefreshAfterPropChange();
    }

    // Reset is enabled only when there is something to reset.
    private void UpdateResetProps() => ResetPropsButton.IsEnabled = _vm.CanResetProps();

    // Rebuild the panel from restored values — and put a running instrument on them too
    // (a reset says so outright, and undo means get it back the way it was).
    private void RefreshAfterPropChange()
    {
        _propSig = "";
        if (_vm.IsRunning) OnRestartInstrument(this, new Avalonia.Interactivity.RoutedEventArgs());
        else _vm.RefreshPreview();
        UpdateResetProps();
    }

    // One step on the property undo stack, refreshed; false with nothing left to move.
    private bool DoPropUndo(bool redo)
    {
        if (!_vm.StepPropUndo(redo)) return false;
        RefreshAfterPropChange();
        return true;
    }

    private void OnInstrumentTabKeyDown(object? s, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Handled || e.Key != Avalonia.Input.Key.Enter || e.KeyModifiers != Avalonia.Input.KeyModifiers.None) return;
        var src = e.Source as Avalonia.Controls.Control;
        bool multilineBox = src is TextBox tb && tb.AcceptsReturn;
        bool realControl = src is Avalonia.Controls.Primitives.ToggleButton or Avalonia.Controls.Button
            or ComboBox or Avalonia.Controls.ListBox or Avalonia.Controls.ListBoxItem
            or MenuItem or TreeView or TreeViewItem;
        if (InstrumentEnterKey.Decide(false, multilineBox, realControl, _vm.IsLoaded, _vm.IsRunning) != EnterAction.Restart) return;
        e.Handled = true;
        OnRestartInstrument(this, new Avalonia.Interactivity.RoutedEventArgs());
    }

    // Show details about the instrument in the Instruments tab, including where its
    // folder lives so you can manage files yourself.
    private void UpdateInstrumentDetails()
    {
        var selected = Picker.List.SelectedItem as CatalogItem;
        var loaded = _vm.LoadedPath;
        var item = InstrumentDetails.DetailsFor(selected, _libItems, loaded);
        bool loading = InstrumentDetails.ShowProperties(loaded, selected?.LocalPath);
        PropsCard.IsVisible = loading;
        DetailsCard.IsVisible = item is not null;
        NoSelectionText.IsVisible = item is null && !loading;
        _dataInstrumentRoot = item?.LocalPath is { } pp && Directory.Exists(pp) ? pp : null;
        UpdateDataBox(item?.Uuid);
        MaybeAutoCheckData(_vm.LoadedId);

        if (ReferenceEquals(item, _detailsItem) && loaded == _detailsLoaded) return;
        _detailsItem = item; _detailsLoaded = loaded;
        if (item is null) return;

        DetailsName.Text = item.Name;
        DetailsMeta.Text = InstrumentDetails.Meta(item);
        bool publishedKey = !string.IsNullOrWhiteSpace(item.Uuid);
        SetupInstrumentButton.IsVisible = publishedKey;
        ShareInstrumentButton.IsVisible = publishedKey;

        // The description renders as markdown.
        DetailsDescriptionHost.Content = InstrumentStudio.Ui.MarkdownView.Render(
            InstrumentDetails.DescriptionText(item), "#D0D3D8");
        DetailsPath.Text = item.LocalPath ?? "";
        DetailsHint.Text = InstrumentDetails.Hint(item, loaded);
    }
}
