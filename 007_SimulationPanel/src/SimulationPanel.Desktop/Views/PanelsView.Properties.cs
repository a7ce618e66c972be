using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Ui;

namespace SimulationPanel.Desktop.Views;

/// <summary>
/// Lets the author build a simulation panel by placing any installed instrument
/// package at any spot, at any size.
/// </summary>
public partial class PanelsView : UserControl
{
    /// <summary>The selected instrument's properties, one control per declared property.</summary>
    private void ShowProperties()
    {
        PropList.Children.Clear();
        if (_vm.Selected is null)
        {
            var selectedCapture = SelectedCapture();
            PropHint.Text = selectedCapture == null ? "Select an instrument. Values are saved with this panel."
                : string.IsNullOrWhiteSpace(selectedCapture.Title) ? "Screen capture. It has no instrument properties." : selectedCapture.Title;
            return;
        }
        SeedProperties(_vm.Selected);
        var sheet = SheetFor(_vm.Selected);
        var props = sheet.Properties;
        PropHint.Text = props.Count == 0
            ? "This instrument does not declare user properties."
            : "Saved on this copy of the instrument when the panel is saved.";
        _fillingProps = true;  // so the first refresh only shows values, it never writes
        var help = HelpLinks.Create(sheet.HelpUrl, "Help");
        if (help != null)
        {
            PropList.Children.Add(help);
        }
        AddNiceKnobChoice(_vm.Selected);
        foreach (var spec in props)
        {
            var name = spec.Name;
            // The property label, then its own help page where it has one.
            // The description reads below it.
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(new TextBlock { Text = spec.Name, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            var help2 = HelpLinks.Create(spec.HelpUrl, "?");
            if (help2 != null)
            {
                head.Children.Add(help2);
            }
            PropList.Children.Add(head);
            if (!string.IsNullOrWhiteSpace(spec.Description))
            {
                PropList.Children.Add(new TextBlock
                {
                    Text = spec.Description, Foreground = new SolidColorBrush(Color.FromRgb(138, 143, 153)), FontSize = 11, TextWrapping = TextWrapping.Wrap,
                });
            }

            var current = _vm.Selected.Properties.TryGetValue(name, out var v) ? v : spec.DefaultText;
            if (spec.Type == "boolean")
            {
                var box = new CheckBox { Content = "On", IsChecked = current == "true" || current == "1" };
                box.PropertyChanged += (_, ev) =>
                {
                    if (ev.Property == ToggleButton.IsCheckedProperty)
                    {
                        WriteProp(name, box.IsChecked == true ? "true" : "false");
                    }
                };
                ApplyLock(_vm.Selected, name, box);
                PropList.Children.Add(box);
            }
            else if (spec.Type == "enum" && spec.Options.Count > 0)
            {
                var combo = new ComboBox { ItemsSource = spec.Options, SelectedItem = spec.Options.Contains(current) ? current : spec.Options[0] };
                combo.SelectionChanged += (_, _) =>
                {
                    if (combo.SelectedItem is string pick)
                    {
                        WriteProp(name, pick);
                    }
                };
                ApplyLock(_vm.Selected, name, combo);
                PropList.Children.Add(combo);
            }
            else
            {
                var range = spec.Type is "integer" or "real" or "percentage" && spec.Min.HasValue ? $"{spec.Type}  {spec.Min} to {spec.Max}" : spec.Type == "table" ? "JSON table" : spec.Type;
                PropList.Children.Add(new TextBlock { Text = range, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(110, 115, 128)) });
                var box = new TextBox { Text = current };
                if (spec.Type == "table")
                {
                    box.AcceptsReturn = true;
                }
                box.LostFocus += (_, _) => WriteProp(name, box.Text ?? "");
                if (spec.Type != "table")
                {
                    box.KeyDown += (_, k) =>
                    {
                        if (k.Key == Key.Enter)
                        {
                            WriteProp(name, box.Text ?? "");
                            k.Handled = true;
                        }
                    };
                }
                ApplyLock(_vm.Selected, name, box);
                PropList.Children.Add(box);
            }
        }
        _fillingProps = false;
    }

    /// <summary>
    /// The NICE knob choice for this instrument: the instrument's own
    /// setting, or "On" and "Off" recorded on this copy. Encoders wired
    /// with hw_* work whatever the choice.
    /// </summary>
    private void AddNiceKnobChoice(PanelInstrument inst)
    {
        var settingLabel = "Instrument setting (" + (NiceKnobSetting.Get(inst.Uuid) ? "on" : "off") + ")";
        var choices = new[] { settingLabel, "On", "Off" };
        PropList.Children.Add(new TextBlock { Text = "NICE knob", FontWeight = FontWeight.SemiBold });
        PropList.Children.Add(new TextBlock
        {
            Text = "Off: clicks on this copy never select its dials for the NICE knob. Encoders wired with hw_* still work.",
            Foreground = new SolidColorBrush(Color.FromRgb(138, 143, 153)), FontSize = 11, TextWrapping = TextWrapping.Wrap,
        });
        var combo = new ComboBox { ItemsSource = choices, SelectedIndex = inst.NiceKnob == null ? 0 : (inst.NiceKnob == true ? 1 : 2), Margin = new Thickness(0, 0, 0, 8) };
        combo.SelectionChanged += (_, _) =>
        {
            if (_fillingProps || _vm.Selected == null)
            {
                return;
            }
            inst.NiceKnob = combo.SelectedIndex == 0 ? null : (combo.SelectedIndex == 1);
            MarkDirty("property");
        };
        PropList.Children.Add(combo);
    }

    /// <summary>Saves one property's text onto the copy now, not only at a save.</summary>
    private void WriteProp(string name, string value)
    {
        if (_fillingProps || _vm.Selected is null)
        {
            return;
        }
        var changed = !_vm.Selected.Properties.TryGetValue(name, out var old) || old != value;
        _vm.Selected.Properties[name] = value;
        if (changed)
        {
            MarkDirty("property");
        }
        // A changed property on a running instrument asks, once the boxes
        // settle, whether to restart that instrument.
        if (changed)
        {
            var run = EditorRun();
            if (run != null && run.HasInstrument(_vm.Selected.InstanceId))
            {
                _restartPending.Add(_vm.Selected.InstanceId);
                AskRestartSoon(_vm.Selected.InstanceId);
            }
        }
    }

    /// <summary>
    /// Shows the how-to-restart question a moment after the last change, so
    /// typing a number does not ask with every keystroke; a new change pushes
    /// the question out again.
    /// </summary>
    private void AskRestartSoon(string instanceId)
    {
        _restartAskFor = instanceId;
        _restartAsk ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        _restartAsk.Stop();
        _restartAsk.Tick -= OnRestartAsk;
        _restartAsk.Tick += OnRestartAsk;
        _restartAsk.Start();
    }

    private async void OnRestartAsk(object? sender, EventArgs e)
    {
        _restartAsk?.Stop();
        if (_restartAskFor is not { } id)
        {
            return;
        }
        _restartAskFor = null;
        var inst = _vm.Document.Instruments.FirstOrDefault(i => i.InstanceId == id);
        if (inst == null || !_restartPending.Contains(id))
        {
            return;
        }
        var window = (TopLevel.GetTopLevel(this)) as Window;
        var dialog = new ConfirmDialog(
            "Restart " + Path.GetFileName(inst.PackagePath) + " now?",
            "A property change goes to an instrument when it starts. This one is running, so it needs a restart.\n\n" +
            "Restart now keeps the values above and puts the new one in on its own, in step with this pass, without leaving the tab.\n" +
            "Restart later keeps the old running until the instrument starts again by itself, or until it is opened again in this tab.");
        if (window == null)
        {
            ApplyNow(inst);
            return;
        }
        var pick = await dialog.ShowDialog<bool>(window);
        if (pick)
        {
            ApplyNow(inst);
        }
        else
        {
            StatusText.Text = "Saved. " + Path.GetFileName(inst.PackagePath) + " keeps the previous values until it starts again by itself, or until it is opened again in this tab.";
        }
    }

    /// <summary>Restarts this instrument now, keeping the values above.</summary>
    private void ApplyNow(PanelInstrument inst)
    {
        var run = EditorRun();
        if (run == null)
        {
            return;
        }
        StatusText.Text = "Restarting " + Path.GetFileName(inst.PackagePath) + "...";
        Dispatcher.UIThread.Post(() =>
        {
            var error = run.RestartInstrument(inst.InstanceId, inst.Properties);
            if (error == null)
            {
                _restartPending.Remove(inst.InstanceId);
                StatusText.Text = "Instrument restarted with the new values.";
            }
            else
            {
                StatusText.Text = "Restart failed; the instrument keeps its previous values. " + error;
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// The width and height of the selection applied, what lock keeps and what
    /// both look like in the boxes. A screen capture keeps the picture's own
    /// aspect unless its lock is off.
    /// </summary>
    private void OnSizeText(object? sender, RoutedEventArgs e)
    {
        if (_fillingSize)
        {
            return;
        }
        if (_vm.Selected is null)
        {
            if (SelectedCapture() is { } layer)
            {
                if (!double.TryParse(WidthBox.Text, out var tileWidth))
                {
                    tileWidth = layer.Width;
                }
                if (!double.TryParse(HeightBox.Text, out var tileHeight))
                {
                    tileHeight = layer.Height;
                }
                // The changed box carries the change, the other follows to
                // keep the picture's own aspect when the lock is on.
                if (AspectLink?.IsChecked != false)
                {
                    (tileWidth, tileHeight) = CaptureSource.LockAspect(tileWidth, tileHeight, CaptureSource.PictureAspect(layer), sender != HeightBox);
                }
                layer.Width = Math.Max(40, tileWidth);
                layer.Height = Math.Max(40, tileHeight);
                if (_captureTiles.TryGetValue(layer.Id, out var tile))
                {
                    tile.Width = layer.Width;
                    tile.Height = layer.Height;
                }
                ShowCaptureSelection(layer);
            }
            return;
        }
        if (!double.TryParse(WidthBox.Text, out var width))
        {
            width = _vm.Selected.Width;
        }
        if (!double.TryParse(HeightBox.Text, out var height))
        {
            height = _vm.Selected.Height;
        }
        width = Math.Max(80, width);
        height = Math.Max(80, height);
        if (AspectLink.IsChecked == true)
        {
            var ratio = AspectOf(_vm.Selected);
            if (sender == HeightBox)
            {
                width = Math.Max(80, height * ratio);
            }
            else
            {
                height = Math.Max(80, width / ratio);
            }
        }
        _vm.Selected.Width = width;
        _vm.Selected.Height = height;
        if (_tiles.TryGetValue(_vm.Selected.InstanceId, out var shown))
        {
            shown.Width = width;
            shown.Height = height;
        }
        ShowSize(_vm.Selected);
    }

    private void OnSizeKey(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            OnSizeText(sender, e);
        }
    }

    /// <summary>When the aspect lock is switched on, the height follows the width at once.</summary>
    private void OnAspectLink(object? sender, RoutedEventArgs e)
    {
        if (AspectLink.IsChecked == true && _vm.Selected is null && SelectedCapture() is { } layer)
        {
            // A capture keeps the picture's own aspect when the lock comes on.
            var locked = CaptureSource.LockAspect(layer.Width, layer.Height, CaptureSource.PictureAspect(layer), true);
            layer.Width = locked.Item1;
            layer.Height = locked.Item2;
            if (_captureTiles.TryGetValue(layer.Id, out var layerTile))
            {
                layerTile.Width = layer.Width;
                layerTile.Height = layer.Height;
            }
            ShowCaptureSelection(layer);
            return;
        }
        if (AspectLink.IsChecked != true || _vm.Selected is null)
        {
            return;
        }
        var ratio = AspectOf(_vm.Selected);
        _vm.Selected.Height = Math.Max(80, _vm.Selected.Width / ratio);
        if (_tiles.TryGetValue(_vm.Selected.InstanceId, out var tile))
        {
            tile.Height = _vm.Selected.Height;
        }
        ShowSize(_vm.Selected);
    }

    private void ShowSize(PanelInstrument inst)
    {
        _fillingSize = true;
        WidthBox.Text = inst.Width.ToString("0");
        HeightBox.Text = inst.Height.ToString("0");
        _fillingSize = false;
        SelectedText.Text = $"{inst.Width:0} x {inst.Height:0} at {inst.X:0}, {inst.Y:0}";
        ShowSelectedHeading();
    }

    /// <summary>The selected screen capture, when exactly one capture is selected.</summary>
    private WindowCaptureLayer? SelectedCapture()
    {
        if (_selected.Count != 1 || _vm.Selected != null)
        {
            return null;
        }
        var id = _selected.First();
        return _vm.Document.Captures?.FirstOrDefault(c => c.Id == id && !c.Parked);
    }

    /// <summary>
    /// Shows a screen capture's size and position in the size row, which
    /// serves instruments and captures alike.
    /// </summary>
    private void ShowCaptureSelection(WindowCaptureLayer layer)
    {
        _fillingSize = true;
        WidthBox.Text = layer.Width.ToString("0");
        HeightBox.Text = layer.Height.ToString("0");
        _fillingSize = false;
        SelectedText.Text = $"{layer.Width:0} x {layer.Height:0} at {layer.X:0}, {layer.Y:0}";
        ShowSelectedHeading();
    }

    /// <summary>
    /// Names the selection for the size row: an instrument's name for a
    /// selected instrument, the capture window's own name for a selected
    /// screen capture.
    /// </summary>
    private void ShowSelectedHeading()
    {
        if (SelectedHeading == null)
        {
            return;
        }
        if (SelectedCapture() is { } layer)
        {
            SelectedHeading.Text = CaptureActions.SelectionHeading(layer.Name);
            if (SizeRow != null)
            {
                // The size row serves a selected screen capture too.
                SizeRow.IsVisible = true;
            }
            return;
        }
        var shown = _selected.Count == 0 && _vm.Selected != null ? 1 : _selected.Count;
        SelectedHeading.Text = SelectedHeadingText(shown, shown == 1 ? _vm.Selected is { } inst ? InstrumentName(inst) : null : null);
        if (SizeRow != null)
        {
            SizeRow.IsVisible = SelectedCapture() != null || shown > 0;
        }
    }

    /// <summary>The selection heading's words, shared with the editor's Add menu.</summary>
    public static string SelectedHeadingText(int count, string? name)
    {
        if (count <= 0)
        {
            return "No instrument selected";
        }
        return count == 1
            ? $"{(string.IsNullOrWhiteSpace(name) ? "Instrument" : name)}: size and position"
            : $"{count} instruments: size and position";
    }

    public bool NiceHelpExpanded =>
        string.Equals(VeltevikSettings.GetString(NiceHelpExpandedKey), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Puts the NICE intro and its state on the page.</summary>
    private void SyncNice()
    {
        if (NiceHelp == null)
        {
            return;
        }
        var expanded = NiceHelpExpanded;
        NiceHelp.Text = expanded ? NiceHelpText : NiceShortText;
        if (NiceMoreButton != null)
        {
            NiceMoreButton.Content = expanded ? "Show less" : "Show more";
        }
        if (NiceKnobCheck != null)
        {
            _syncingNice = true;
            NiceKnobCheck.IsChecked = _vm.Document.Hardware.NiceEnabled;
            _syncingNice = false;
        }
        SyncNiceFonts();
    }

    /// <summary>
    /// Keeps the NICE panel's controls the size of the editor's own controls. The device
    /// summary follows the launch button's font size, the NICE check one notch smaller.
    /// </summary>
    private void SyncNiceFonts()
    {
        if (LaunchButton == null || NiceKnobCheck == null || DeviceSummary == null)
        {
            return;
        }
        var body = LaunchButton.FontSize;
        DeviceSummary.FontSize = body;
        NiceKnobCheck.FontSize = body / 1.2;
        NiceKnobCheck.MinHeight = 32 / 1.2;
    }

    private void OnNiceMore(object? sender, RoutedEventArgs e)
    {
        VeltevikSettings.SetString(NiceHelpExpandedKey, NiceHelpExpanded ? "false" : "true");
        SyncNice();
    }

    private void OnNiceKnobChanged(object? sender, RoutedEventArgs e)
    {
        if (_syncingNice || NiceKnobCheck == null)
        {
            return;
        }
        var on = NiceKnobCheck.IsChecked != false;
        if (_vm.Document.Hardware.NiceEnabled == on)
        {
            return;
        }
        _vm.Document.Hardware.NiceEnabled = on;
        MarkDirty("nice");
        ShowDevices();
        RefreshHardwareTray();
    }

    private static double AspectOf(PanelInstrument inst)
    {
        if (inst.NativeWidth > 0 && inst.NativeHeight > 0)
        {
            return (double)inst.NativeWidth / inst.NativeHeight;
        }
        return !(inst.Height > 0) ? 1 : inst.Width / inst.Height;
    }

    private void OnDisplayChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_fillingDisplay || _displayQuiet > 0 || DisplayList == null || CustomPos == null)
        {
            return;
        }
        WriteWindowPrefs();
        RebuildCanvas();
    }

    /// <summary>
    /// The working area the layout measures for: the tablet area in tablet
    /// mode, otherwise the custom pixel size, the chosen display, or a custom
    /// window, and the words that name it.
    /// </summary>
    private (double Width, double Height, string Source) ScreenArea()
    {
        var display = _vm.Document.Display;
        if (TabletLayout.TabletArea(_vm.Document) is { } tablet)
        {
            return (tablet.Width, tablet.Height, tablet.Label);
        }
        if (string.Equals(display.Placement, "pixels", StringComparison.OrdinalIgnoreCase)
            && display.Width is { } customWidth && display.Height is { } customHeight
            && customWidth > 0 && customHeight > 0)
        {
            return (customWidth, customHeight, $"Custom size, {customWidth} x {customHeight}");
        }
        var screens = Screens.All;
        if (!string.Equals(display.Placement, "custom", StringComparison.OrdinalIgnoreCase) && screens.Count > 0)
        {
            var infos = ScreenNames.Infos(screens);
            var raw = DisplayNumbering.Resolve(display, infos);
            var shown = DisplayNumbering.Order(infos).First(x => x.Screen.RawIndex == raw);
            return (shown.Screen.Width, shown.Screen.Height, $"Display {shown.Number}, {shown.Screen.Width} x {shown.Screen.Height}");
        }
        var fallbackWidth = display.Width is > 0 ? display.Width.Value : 820;
        var fallbackHeight = display.Height is > 0 ? display.Height.Value : 600;
        return (fallbackWidth, fallbackHeight, $"Custom window, {fallbackWidth} x {fallbackHeight}");
    }

    private void ApplyZoom()
    {
        if (ZoomHost == null || ZoomList == null || CanvasScroll == null || DesignCanvas == null)
        {
            return;
        }
        // A named level is the fraction outright; Fit picks whatever shows
        // the whole design in the space around the canvas right now.
        double level;
        switch (ZoomList.SelectedIndex)
        {
            case 1: level = 0.25; break;
            case 2: level = 0.50; break;
            case 3: level = 0.75; break;
            case 4: level = 1.00; break;
            case 5: level = 1.50; break;
            default: level = 0; break;
        }
        var scale = level;
        if (scale <= 0)
        {
            const double borderPad = 32, safety = 20;
            var available = CanvasScroll.Bounds.Width - borderPad - safety;
            var availableHeight = CanvasScroll.Bounds.Height - borderPad - safety;
            var designWidth = DesignCanvas.Width;
            var designHeight = DesignCanvas.Height;
            scale = available > 0 && availableHeight > 0 && designWidth > 0 && designHeight > 0
                && !double.IsNaN(designWidth) && !double.IsNaN(designHeight)
                ? Math.Min(available / designWidth, availableHeight / designHeight)
                : 0.5;
            scale = Math.Clamp(scale, 0.05, 4);
        }
        ZoomHost.LayoutTransform = new ScaleTransform(scale, scale);
        if (_areaOutline != null)
        {
            // Hold the outline at two screen pixels whatever the zoom is.
            _areaOutline.BorderThickness = new Thickness(Math.Max(2, 2 / scale));
        }
    }

    private void OnZoomChanged(object? sender, SelectionChangedEventArgs e) => ApplyZoom();

    /// <summary>
    /// Scales the whole layout to fill the display. Captured screenshots are
    /// part of the layout, so the pictures are fitted along with the
    /// instruments.
    /// </summary>
    private void OnFillDisplay(object? sender, RoutedEventArgs e)
    {
        var size = ScreenArea();
        _vm.Document.Captures ??= new List<WindowCaptureLayer>();
        var changed = LayoutScale.Fit(_vm.Document.Instruments, _vm.Document.Captures, size.Width, size.Height);
        if (!changed)
        {
            return;
        }
        RebuildCanvas();
        StatusText.Text = $"Scaled the layout, including capture pictures, to fill {size.Source}.";
    }

    private void OnWindowPrefs(object? sender, RoutedEventArgs e)
    {
        if (_fillingDisplay)
        {
            return;
        }
        var (oldWidth, oldHeight, oldPlacement) = (_vm.Document.Display.Width, _vm.Document.Display.Height, _vm.Document.Display.Placement);
        WriteWindowPrefs();
        var display = _vm.Document.Display;
        if (display.Width != oldWidth || display.Height != oldHeight ||
            !string.Equals(display.Placement, oldPlacement, StringComparison.OrdinalIgnoreCase))
        {
            RebuildCanvas();
        }
    }
}
