using System.Collections.Concurrent;
using System.Text.Json;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.PanelStream;
using InstrumentStudio.Core.Sealing;

namespace SimulationPanel.Desktop.Views;

public partial class PanelsView : UserControl
{
    private void SyncWindowPrefs()
    {
        if (LockedBox is null) return; // designer-built instance: controls not initialized yet
        _fillingDisplay = true;
        var display = _vm.Document.Display;
        var hw = _vm.Document.Hardware;
        LockedBox.IsChecked = display.Locked;
        TopmostBox.IsChecked = display.AlwaysOnTop;
        FocusableBox.IsChecked = display.Focusable;
        ClickThroughBox.IsChecked = display.ClickThrough;
        WindowLeft.Text = (display.X ?? 0).ToString();
        WindowTop.Text = (display.Y ?? 0).ToString();
        if (DesignWidth is not null) DesignWidth.Text = (display.Width ?? 1920).ToString();
        if (DesignHeight is not null) DesignHeight.Text = (display.Height ?? 1080).ToString();
        BackgroundMode.SelectedIndex = display.BackgroundMode switch
        {
            "layout" => 0, "transparent" => 2, "image" => 3, _ => 1,
        };
        BackgroundColorBox.Text = string.IsNullOrWhiteSpace(display.BackgroundColor) ? "#000000" : display.BackgroundColor;
        BackgroundImageBox.Text = display.BackgroundImage ?? "";
        var custom = string.Equals(display.Placement, "custom", StringComparison.OrdinalIgnoreCase);
        CustomPos.IsVisible = custom;
        if (CustomSizeBox is not null)
            CustomSizeBox.IsVisible = string.Equals(_vm.Document.Display.Placement, "pixels", StringComparison.OrdinalIgnoreCase);
        BackgroundImageBox.IsVisible = BackgroundMode.SelectedIndex == 3;
        BackgroundColorBox.IsVisible = BackgroundMode.SelectedIndex is 0 or 1;
        _fillingDisplay = false;
        ShowPictureSize();
        ShowDevices();
    }

    /// The tablet settings: reset the two picture choices from the panel, and list the feeds
    /// the running stream holds.
    private void ShowPictureSize()
    {
        if (PictureSizeBox is null || PictureMaxResolution is null || PictureMaxFps is null) return;
        var tablet = TabletLayout.IsTablet(_vm.Document.Display);
        PictureSizeBox.IsVisible = tablet;

        // The feeds of the running stream, each marked as streaming or still waiting.
        var feeds = TabletStreams.Current?.Feeds ?? Array.Empty<TabletFeed>();
        if (PictureFeeds is not null)
            PictureFeeds.Text = feeds.Count == 0
                ? ""
                : string.Join("\n", feeds.Select(f => $"{(f.Connected ? "Streaming" : "Waiting")}  "
                    + $"{(string.IsNullOrWhiteSpace(f.PanelName) ? "panel" : f.PanelName)}"
                    + (string.IsNullOrWhiteSpace(f.ViewerId) ? "" : $"  {f.ViewerId}")));
        if (!tablet) return;

        // The chosen target.
        var active = TabletLayout.Active(_vm.Document);
        if (active is null) return;
        var mode = TabletStreamSize.For(active);
        var differs = StreamFrame.MaxFpsDiffers(active.Width, active.Height,
            active.DecoderLong, active.DecoderShort);

        // Guarded: pushing the loaded values back into the boxes must not itself save a change
        // (changing a setting marks the panel dirty).
        _pictureQuiet = true;
        PictureMaxResolution.Content = TabletStreamSize.ResolutionLabel(active.Width, active.Height);
        PictureMaxFps.Content = TabletStreamSize.FpsLabel(active.Width, active.Height,
            active.DecoderLong, active.DecoderShort);
        PictureMaxFps.IsEnabled = differs;
        // Pick what the panel actually streams: the higher-fps size only when the two sizes
        // differ and that is what is set; otherwise maximum resolution.
        PictureMaxResolution.IsChecked = !(mode == "max-fps" && differs);
        PictureMaxFps.IsChecked = differs && mode == "max-fps";
        _pictureQuiet = false;
    }

    private void OnPictureSize(object? sender, RoutedEventArgs e)
    {
        // Loading or refilling a panel also fires Checked/Unchecked, and writing those back out
        // would mark an unchanged panel dirty just for being opened.
        if (_pictureQuiet || _fillingDisplay) return;
        var target = TabletLayout.Active(_vm.Document);
        if (target is null || PictureMaxFps is null) return;

        var mode = PictureMaxFps.IsChecked == true
            ? "max-fps" : "max-resolution";
        target.StreamSize = mode;
        TabletStreamSizeMemory.Set(target.ViewerId, mode);

        // Let a running stream change size now rather than at the next launch, but only when
        // it is showing this panel.
        if (TabletStreams.Current is { } active
            && active.Feeds.Any(f => f.Connected && f.ViewerId == target.ViewerId))
        {
            active.Aim(target.ViewerId, _vm.Document.Name);
            active.Start(_vm.Document, target.Width, target.Height,
                active.Token ?? "", active.Port);
        }
    }

    private void WriteWindowPrefs()
    {
        if (DisplayList is null || LockedBox is null) return;
        var display = _vm.Document.Display;
        var options = Math.Max(1, Screens.All.Count);
        var picked = DisplayList.SelectedItem as string ?? "";
        // The tablet devices, listed from _tabletListStart on.
        var leds = _vm.Document.Tablets ?? [];
        var onTablet = DisplayList.SelectedIndex >= _tabletListStart
                       && DisplayList.SelectedIndex < _tabletListStart + leds.Count;
        var chosenCustomSize = picked.StartsWith("Custom size", StringComparison.OrdinalIgnoreCase);
        var chosenCustomPosition = picked.StartsWith("Custom position", StringComparison.OrdinalIgnoreCase);
        var placement = onTablet ? "tablet" : chosenCustomSize ? "pixels"
            : chosenCustomPosition ? "custom" : "display";
        var changedPlacement = !string.Equals(display.Placement, placement, StringComparison.OrdinalIgnoreCase);
        if (changedPlacement)
        {
            display.Placement = placement;
            display.Fullscreen = placement == "display";
        }
        if (onTablet)
        {
            var device = DisplayList.SelectedIndex - _tabletListStart;
            if (device >= 0 && device < leds.Count)
            {
                _vm.Document.ActiveTabletId = leds[device].Id;
                // Mirror the device into the size fields.
                display.Width = leds[device].Width;
                display.Height = leds[device].Height;
            }
        }
        if (placement == "display")
        {
            var choice = Math.Clamp(DisplayList.SelectedIndex, 0, options - 1);
            if (choice < _displayOrder.Count)
            {
                // Save the screen the user actually picked, not whatever row currently holds that
                // slot.
                var chosenDisplay = _displayOrder[choice].Screen;
                var priorIndex = display.ScreenIndex;
                if (priorIndex != chosenDisplay.RawIndex)
                    display.ScreenIndex = chosenDisplay.RawIndex;
                if (priorIndex != chosenDisplay.RawIndex || changedPlacement)
                    display.DeviceName = chosenDisplay.DeviceName;
            }
            else if (display.ScreenIndex != choice)
            {
                display.ScreenIndex = choice;
            }
        }
        if (int.TryParse(WindowLeft.Text, out var left)) SetOptionalPoint(display.X, left, v => display.X = v);
        if (int.TryParse(WindowTop.Text, out var top)) SetOptionalPoint(display.Y, top, v => display.Y = v);
        if (chosenCustomSize && DesignWidth is not null && int.TryParse(DesignWidth.Text, out var dw) && dw > 0) display.Width = dw;
        if (chosenCustomSize && DesignHeight is not null && int.TryParse(DesignHeight.Text, out var dh) && dh > 0) display.Height = dh;
        // Fullscreen placement is derived from the placement above, not from its own toggle.
        display.Locked = LockedBox.IsChecked ?? false;
        display.AlwaysOnTop = TopmostBox.IsChecked ?? false;
        display.Focusable = FocusableBox.IsChecked ?? false;
        display.ClickThrough = ClickThroughBox.IsChecked ?? false;
        display.BackgroundMode = BackgroundMode.SelectedIndex switch
        {
            0 => "layout", 2 => "transparent", 3 => "image", _ => "solid"
        };
        display.BackgroundColor = string.IsNullOrWhiteSpace(BackgroundColorBox.Text) ? "#000000" : BackgroundColorBox.Text.Trim();
        display.BackgroundImage = string.IsNullOrWhiteSpace(BackgroundImageBox.Text) ? null : BackgroundImageBox.Text.Trim();
        CustomPos.IsVisible = chosenCustomPosition;
        if (CustomSizeBox is not null)
            CustomSizeBox.IsVisible = string.Equals(_vm.Document.Display.Placement, "pixels", StringComparison.OrdinalIgnoreCase);
        BackgroundImageBox.IsVisible = display.BackgroundMode == "image";
        BackgroundColorBox.IsVisible = display.BackgroundMode is "solid" or "layout";
        MarkDirty("window-prefs");
    }

    private static void SetOptionalPoint(int? stored, int parsed, Action<int?> assign)
    {
        if (stored is not null)
        {
            if (stored.Value != parsed)
                assign(parsed);
            return;
        }
        if (parsed != 0)
            assign(parsed);
    }

    private void OnAddDevice(object? sender, RoutedEventArgs e)
    {
        _vm.Document.Hardware.Devices.Add(new PanelDevice { Name = $"Device {_vm.Document.Hardware.Devices.Count + 1}" });
        ShowDevices();
    }

    private void ShowDevices()
    {
        if (DeviceSummary is null) return; // designer-built instance: controls not initialized yet
        SyncNice();
        RefreshHardwareTray();
        var devices = _vm.Document.Hardware.Devices;
        var nice = !_vm.Document.Hardware.NiceEnabled ? "NICE off"
            : _vm.Document.Hardware.NiceChannel is "1" or "2" or "3" or "4" ? $"NICE channel {_vm.Document.Hardware.NiceChannel}"
            : string.Equals(_vm.Document.Hardware.NiceChannel, "any", StringComparison.OrdinalIgnoreCase) ? "NICE any channel"
            : "No NICE channel";
        DeviceSummary.Text = devices.Count == 0
            ? $"{nice} · no devices"
            : $"{nice} · " + string.Join(", ", devices.Select(d => d.Name + (d.TargetLabel is { } t ? $" → {t}" : "")));
    }

    private string InstrumentName(PanelInstrument inst)
    {
        // The catalogue knows the display names. The path basename is only a fallback for
        // packages the catalogue does not list.
        var name = _vm.Library.Items.FirstOrDefault(i => i.LocalPath != null && i.LocalPath == inst.PackagePath)?.Name
                   ?? _vm.Library.Items.FirstOrDefault(i => !string.IsNullOrEmpty(inst.Uuid) && i.Uuid == inst.Uuid)?.Name;
        if (name == null)
        {
            var p = inst.PackagePath;
            name = p == null ? inst.StoreId ?? "Instrument" : Path.GetFileName(p.TrimEnd('\\', '/'));
        }
        return name;
    }

    private async void OnDeviceConfig(object? sender, RoutedEventArgs e)
    {
        try { await new DeviceConfigWindow(_vm.Document, InstrumentName).ShowDialog(HostWindow); }
        catch (Exception ex) { StatusText.Text = $"Hardware setup failed: {ex.Message}"; }
        ShowDevices();
    }

    private void OnCloseAllPanels(object? sender, RoutedEventArgs e) => PanelLauncher.CloseAll();

    private void OnCloseThisPanel(object? sender, RoutedEventArgs e) => EditorRun()?.Close();

    private PanelRunWindow? EditorRun()
    {
        if (_editorRun != null && (ReferenceEquals(_editorRunDoc, _vm.Document)
                                   || (_panelPath != null && PanelLauncher.Open.TryGetValue(Path.GetFullPath(_panelPath), out var byPath)
                                       && ReferenceEquals(byPath, _editorRun))))
            return _editorRun;
        return _panelPath != null && PanelLauncher.Open.TryGetValue(Path.GetFullPath(_panelPath), out var open) ? open : null;
    }

    /// Test-only: stop pairing and refresh the launch buttons.
    public void ResetLaunchForTests()
    {
        _pairing.Stop();
        SyncLaunchUi();
    }

    /// Keep the run-layer buttons honest: the label, close menu, status line, and
    /// picture size tracker all follow which panel windows are actually open.
    private void SyncLaunchUi()
    {
        var running = PanelLauncher.Running.ToList();
        var editorRunning = EditorRun() != null;
        if (TabletStreams.Current?.Running != true) _pairing.NoteHostEnded();
        var stream = TabletStreams.Current;
        var aimed = TabletLayout.Active(_vm.Document);
        var streamingHere = aimed is not null && (stream?.Feeds.Any(f => f.Connected && f.ViewerId == aimed.ViewerId) ?? false);
        var tablet = TabletLayout.IsTablet(_vm.Document.Display);
        // The button offers to stop a stream only when the panel on it is the one streaming, or
        // the only one there is.
        var offersStop = !(streamingHere && stream?.Shows(aimed!.ViewerId, _vm.Document) != true)
                         && (streamingHere || (stream?.Feeds.Count == 0
                                               && (stream?.Running == true || _pairing.ShowsStop)));
        var stopping = offersStop;
        var label = stopping ? "Stop streaming"
            : tablet ? "Stream to Device"
            : editorRunning ? "Close panel" : "Launch panel";
        LaunchLabel.Text = label;
        ToolTip.SetTip(LaunchButton, stopping
            ? "Stop sending this panel to the tablet or phone."
            : tablet
                ? "Send this panel to the paired tablet or phone running Simulation Panel."
                : editorRunning
                    ? "Close the window that is showing this panel."
                    : "Open this panel in its own window on the display chosen below.");
        LaunchButton.Classes.Set("danger", editorRunning || stopping);
        LaunchButton.Classes.Set("go", !editorRunning && !stopping);
        if (!editorRunning) _restartPending.Clear();
        CloseMenu.IsEnabled = running.Count > 0;
        CloseThisMenu.IsEnabled = editorRunning;
        RunningMenu.IsEnabled = running.Count > 0;
        var items = new List<object>();
        foreach (var (name, win) in running)
        {
            var item = new MenuItem { Header = $"Close {name}" };
            item.Click += (_, _) => win.Close();
            items.Add(item);
        }
        if (running.Count > 1)
        {
            items.Add(new Separator());
            var all = new MenuItem { Header = "Close all" };
            all.Click += (_, _) => PanelLauncher.CloseAll();
            items.Add(all);
        }
        if (items.Count == 0) items.Add(new MenuItem { Header = "(none)" });
        RunningMenu.ItemsSource = items;
        StatusText.Text = running.Count switch { 0 => StatusText.Text, 1 => "1 panel running.", _ => $"{running.Count} panels running." };
        ShowPictureSize();
    }

    private void OnLaunch(object? sender, RoutedEventArgs e)
    {
        // A connected tablet that shows another panel gets this one streamed to it.
        var aimed = TabletLayout.Active(_vm.Document);
        var streamingHere = aimed is not null && (TabletStreams.Current?.Feeds.Any(f =>
            f.Connected && f.ViewerId == aimed.ViewerId) ?? false);
        if (TabletLayout.IsTablet(_vm.Document.Display) && streamingHere)
        {
            if (TabletStreams.Current?.Shows(aimed!.ViewerId, _vm.Document) != true)
            {
                LaunchTabletStream();
                return;
            }
        }
        if (LaunchLabel?.Text == "Stop streaming")
        {
            // Stop the aimed feed, not the hub: other panels keep streaming. Without a feed
            // carrying this panel's id, a single connected feed is stopped, else the whole stream.
            var viewer = aimed?.ViewerId;
            var stream = TabletStreams.Current;
            if (!string.IsNullOrEmpty(viewer) && stream is not null && stream.Feeds.Any(f => f.ViewerId == viewer))
                stream.StopViewer(viewer!);
            else if (stream is not null && stream.Feeds.Count(f => f.Connected) == 1)
                stream.StopViewer(stream.Feeds.First(f => f.Connected).ViewerId);
            else stream?.Stop();
            _pairing.DismissWhileRunning();
            if (TabletPairWindow.IsOpen) TabletPairWindow.Completed();
            SyncLaunchUi();
            return;
        }
        var running = EditorRun();
        if (running != null)
        {
            running.Close();
            return;
        }
        WriteWindowPrefs();
        if (TabletLayout.IsTablet(_vm.Document.Display)) { LaunchTabletStream(); return; }
        if (_vm.Document.Instruments.Count == 0)
        {
            StatusText.Text = "Add an instrument, then launch the panel.";
            return;
        }

        // Relative package paths are resolved against the repository root when that folder
        // exists locally.
        var root = FindRepoRoot();
        foreach (var inst in _vm.Document.Instruments)
        {
            if (string.IsNullOrWhiteSpace(inst.PackagePath) || Path.IsPathRooted(inst.PackagePath)) continue;
            var local = Path.GetFullPath(Path.Combine(root, inst.PackagePath));
            if (Directory.Exists(local)) inst.PackagePath = local;
        }
        try
        {
            _probe?.Dispose(); _probe = null;   // GUI and Lua contexts must not coexist
            // Named file -> its file name; unsaved -> the document name.
            var title = _panelPath != null ? Path.GetFileNameWithoutExtension(_panelPath) : _vm.Document.Name;
            var doc = _vm.Document;
            var win = PanelLauncher.RunLive(doc, _panelPath, title);
            if (win == null)
                ShowError("Panel already running",
                    "This panel is already running in another Simulation Instruments window (Studio or the auto-launch helper). Close it there first.");
            else
            {
                _editorRun = win;
                _editorRunDoc = doc;
                win.PropertySaved += (_, _, _) => Avalonia.Threading.Dispatcher.UIThread.Post(ShowDirtyState);
                win.Closed += (_, _) =>
                {
                    if (ReferenceEquals(_editorRun, win))
                    {
                        _editorRun = null;
                        _editorRunDoc = null;
                    }
                    Avalonia.Threading.Dispatcher.UIThread.Post(SyncLaunchUi);
                };
                SyncLaunchUi();
            }
        }
        catch (Exception ex)
        {
            // Tell the user the cause, and keep the full text in a log where it can still be read.
            var text = LuaErrorText.Describe(ex);
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SimulationPanel");
            try
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "launch.log"),
                    $"--- {DateTime.Now:yyyy-MM-dd HH:mm:ss} launch failed\n{text}\n{ex}\n\n");
            }
            catch { }
            ShowError("Could not launch the panel", text + "\n\n(Details logged to " + Path.Combine(dir, "launch.log") + ")");
        }
    }
    /// Names a test root vs a published one in the title and the launch window.
    public static string DevTag => TrustRoot.IsDev ? "  [DEV: test root]" : "";

    /// The screens of the window this view sits in, or of the main window while it sits in none.
    private ScreenSet Screens => new((TopLevel.GetTopLevel(this)
        ?? (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow)
        ?.Screens?.All ?? []);

    private sealed record ScreenSet(IReadOnlyList<Avalonia.Platform.Screen> All);

    /// The hardware tray: what the panel has handy to host, its instruments and devices, with the
    /// NICE knob first while NICE is on.
    private void RefreshHardwareTray()
    {
        if (_hwTray is null) return;
        var list = new StackPanel { Spacing = 4 };
        list.Children.Add(new TextBlock { Text = "Hardware tray", FontWeight = Avalonia.Media.FontWeight.SemiBold });
        foreach (var item in PanelTray.Shown(_vm.Document, _shownNice.Item1, _shownNice.Item2))
        {
            var row = new DockPanel();
            if (!item.Auto)
            {
                var remove = new Button { Content = "Remove", VerticalAlignment = VerticalAlignment.Center };
                var id = item.Id;
                remove.Click += (_, _) => { if (PanelTray.Remove(_vm.Document, id)) MarkDirty("tray"); RefreshHardwareTray(); };
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
            }
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = item.Name, FontWeight = Avalonia.Media.FontWeight.SemiBold });
            text.Children.Add(new TextBlock { Text = item.Subtitle, FontSize = 11 });
            row.Children.Add(text);
            list.Children.Add(row);
        }
        var add = new Button { Content = "Add hardware..." };
        add.Click += async (_, _) => await AddHardwareAsync();
        list.Children.Add(add);
        _hwTray.Content = list;
    }

    /// Add hardware: a controller set up in the add-device dialog joins the tray, or updates its entry there.
    private async System.Threading.Tasks.Task AddHardwareAsync()
    {
        try
        {
            var dialog = new InstrumentStudio.Ui.AddDeviceWindow(PortBroker.HoldForFlash, null);
            await dialog.ShowDialog(HostWindow!);
            if (dialog.Result is { } result)
            {
                PanelTray.AddDevice(_vm.Document, result, out var updatedExisting);
                MarkDirty("tray");
                StatusText.Text = updatedExisting
                    ? "This " + result.Board + " is already in the Hardware list; updated the existing entry instead of adding another."
                    : "Added " + result.DeviceName + " to the Hardware tray.";
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Add hardware failed: " + ex.Message;
        }
        RefreshHardwareTray();
    }
}
