/*
 * Drives the main window's Mock Flight panel and its Hardware tab. The mock panel builds one
 * slider per value in MockFlight.All, plus checkboxes for magnetic variation, GPS failure and the
 * radios. Each user change goes to the view model and then refreshes the instrument.
 * SyncMockSliders pushes view model state back into those controls, with _settingMock set so their
 * handlers do not write it back again. The hardware half lists saved profiles and connected
 * boards, loads the open instrument's declared hardware functions, and builds a wiring row for
 * each one. In each row a controller box, a channel box and pin buttons write into the shared
 * _assign set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Desktop.ViewModels;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow : Window
{
    private void OnOverrideChanged(object sender, RoutedEventArgs e)
    {
        if (_gateReverting) return;   // programmatic RevertMockFlight(), not a user action
        // A refused change returns here, so the view model's override and the drive text stay as
        // they were.
        if (RefuseGatedMockFlight()) return;
        ApplyOverride();
    }

    /// <summary>
    /// The checkbox state is stored before the text, sim link and instrument are refreshed, so each
    /// of them can read the new value.
    /// </summary>
    void ApplyOverride()
    {
        // IsChecked is a nullable bool; comparing with true turns both null and false into false.
        _vm.TestFlightOverride = OverrideBox.IsChecked == true;
        UpdateDriveText();
        RefreshSimLink();
        _instrument?.Refresh();
    }

    void UpdateDriveText()
    {
        // The text follows _vm.TestFlightActive rather than the checkbox itself, so it reflects
        // whatever the view model decides from the override.
        DriveText.Text = _vm.TestFlightActive
            ? "These values reach the instrument now."
            : "X-Plane is connected, so the instrument shows sim data. Turn Mock Flight on to drive it from here instead.";
    }

    /// <summary>Builds one slider per mock value, grouped by their group, then the radio checkboxes.</summary>
    void BuildMockSliders()
    {
        // Clearing first makes the build repeatable without duplicate rows; the dictionary entries
        // and the box fields are then overwritten with the new controls.
        MockPanel.Children.Clear();

        // GroupBy keeps groups in the order their first member appears and keeps members in source
        // order, so the panel follows the order of MockFlight.All.
        foreach (var group in MockFlight.All.GroupBy(v => v.Group))
        {
            MockPanel.Children.Add(new TextBlock { Text = group.Key.ToUpperInvariant(), Classes = { "group" }, Margin = new(0, 12, 0, 4) });

            foreach (var v in group)
            {
                // The value readout exists before the slider so the ValueChanged closure below can
                // capture it.
                var value = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#D0D3D8")) };
                var label = new TextBlock { Text = v.Label, Foreground = new SolidColorBrush(Color.Parse("#D0D3D8")) };
                ToolTip.SetTip(label, string.Join("\n", v.Targets.Select(t => t.Name)));   // the raw DataRef, not a guess

                // Column 0 takes the remaining width for the label, and column 1 sizes to the
                // value text, which keeps the number at the right edge.
                var readout = new Grid { ColumnDefinitions = new("*,Auto") };
                readout.Children.Add(label);
                Grid.SetColumn(value, 1);
                readout.Children.Add(value);

                // LargeChange is ten steps, so a value with Step 0.5 moves by 5 per large change.
                var slider = new Slider
                {
                    Minimum = v.Min,
                    Maximum = v.Max,
                    Value = _vm.Mock[v.Key],
                    SmallChange = v.Step,
                    LargeChange = v.Step * 10,
                };
                slider.ValueChanged += (_, e) =>
                {
                    // The readout is updated before the _settingMock check, so programmatic syncs
                    // also refresh the displayed number.
                    value.Text = Format(v, e.NewValue);
                    if (_settingMock) return;                       // syncing to a key, not a drag
                    _vm.SetMock(v.Key, e.NewValue);
                    _instrument?.Refresh();
                };
                // The initial Value was set before the handler was attached, so the readout text
                // is written once by hand here.
                value.Text = Format(v, slider.Value);
                // Sliders are kept by key so SyncMockSliders can find "hdg", "trk" and "magvar"
                // later.
                _mockSliders[v.Key] = (slider, value);

                MockPanel.Children.Add(readout);
                MockPanel.Children.Add(slider);

                // The magnetic variation is the one environment value that is also derived from
                // position, so the checkbox that hands it back belongs right under its slider.
                if (v.Key == "magvar")
                {
                    // This checkbox is built only under the "magvar" slider, and its initial state
                    // comes from the view model.
                    var auto = new CheckBox
                    {
                        Content = "Auto from position (WMM)",
                        IsChecked = _vm.Mock.MagVarAuto,
                        Foreground = new SolidColorBrush(Color.Parse("#D0D3D8")),
                    };
                    ToolTip.SetTip(auto, "East positive. Magnetic heading/track/DTK = true - variation.");
                    auto.IsCheckedChanged += (_, _) =>
                    {
                        if (_settingMock) return;
                        // The view model changes first. The sync posted next runs after this
                        // handler returns and reads _vm.Mock back into the slider with
                        // _settingMock set, so that write does not call SetMock again.
                        _vm.SetMagVarAuto(auto.IsChecked == true);
                        Dispatcher.UIThread.Post(SyncMockSliders, DispatcherPriority.Background);   // takes the slider's place, or drops back to it
                        _instrument?.Refresh();
                    };
                    // The field lets SyncMockSliders update this checkbox later.
                    _magAutoBox = auto;
                    MockPanel.Children.Add(auto);

                    // The GPS failure box also sits under the magvar slider, so it appears inside
                    // that value's group.
                    var gps = new CheckBox
                    {
                        Content = "GPS failed",
                        IsChecked = _vm.Mock.GpsFailed,
                        Foreground = new SolidColorBrush(Color.Parse("#D0D3D8")),
                    };
                    ToolTip.SetTip(gps, "Fails the GPS. X-Plane reads sim/operation/failures/rel_gps as 6 (inoperative). " +
                        "Microsoft Flight Simulator reads L:VELTEVIK_GNS430_GPS_FAIL and L:VELTEVIK_GNS530_GPS_FAIL.");
                    gps.IsCheckedChanged += (_, _) =>
                    {
                        if (_settingMock) return;
                        _vm.SetGpsFailed(gps.IsChecked == true);
                        _instrument?.Refresh();
                    };
                    _gpsFailBox = gps;
                    MockPanel.Children.Add(gps);
                }
            }
        }

        // The radio section always comes after every mock group.
        MockPanel.Children.Add(new TextBlock { Text = "RADIOS", Classes = { "group" }, Margin = new(0, 12, 0, 4) });
        // The second argument to SetComAudio is true for the receive boxes and false for the
        // transmit boxes; the first is the COM number.
        AddComBox("COM1 receive", "Monitor COM1. Writes sim/atc/com1_rx, L:VELTEVIK_GNS430_COM1_RX and L:VELTEVIK_GNS530_COM1_RX.",
            () => _vm.Mock.Com1Receive, v => _vm.SetComAudio(1, true, v));
        AddComBox("COM1 transmit", "Pilot is transmitting on COM1. Writes sim/atc/com1_tx, L:VELTEVIK_GNS430_COM1_TX and L:VELTEVIK_GNS530_COM1_TX.",
            () => _vm.Mock.Com1Transmit, v => _vm.SetComAudio(1, false, v));
        AddComBox("COM2 receive", "Monitor COM2. Writes sim/atc/com2_rx, L:VELTEVIK_GNS430_COM2_RX and L:VELTEVIK_GNS530_COM2_RX.",
            () => _vm.Mock.Com2Receive, v => _vm.SetComAudio(2, true, v));
        AddComBox("COM2 transmit", "Pilot is transmitting on COM2. Writes sim/atc/com2_tx, L:VELTEVIK_GNS430_COM2_TX and L:VELTEVIK_GNS530_COM2_TX.",
            () => _vm.Mock.Com2Transmit, v => _vm.SetComAudio(2, false, v));
    }

    /// <summary>
    /// get is read only once, for the initial state, and set runs on each user toggle. The label
    /// doubles as the _comBoxes key, and SyncMockSliders looks boxes up by these exact strings, so
    /// renaming a label silently stops its sync.
    /// </summary>
    void AddComBox(string label, string tip, Func<bool> get, Action<bool> set)
    {
        var box = new CheckBox { Content = label, IsChecked = get(), Foreground = new SolidColorBrush(Color.Parse("#D0D3D8")) };
        ToolTip.SetTip(box, tip);
        box.IsCheckedChanged += (_, _) =>
        {
            if (_settingMock) return;
            set(box.IsChecked == true);
            _instrument?.Refresh();
        };
        _comBoxes[label] = box;
        MockPanel.Children.Add(box);
    }

    /// <summary>
    /// For Step &gt;= 1 the value is rounded to a whole number: 123.6 gives "124" plus the unit,
    /// and 124.5 gives "124" because Math.Round rounds halves to even. For smaller steps one
    /// decimal is shown in the current culture, so 3.14 gives "3.1".
    /// </summary>
    static string Format(MockValue v, double x) =>
        (v.Step >= 1 ? Math.Round(x).ToString("0") : x.ToString("0.0")) + " " + v.Unit;

    /// <summary>
    /// Only heading, track and magvar sliders are resynced. Heading and track take _vm.MapHeading
    /// and _vm.MapTrack rather than the raw mock entries. Missing keys or null boxes are skipped.
    /// </summary>
    void SyncMockSliders()
    {
        _settingMock = true;
        try
        {
            if (_mockSliders.TryGetValue("hdg", out var h)) h.slider.Value = _vm.MapHeading;
            if (_mockSliders.TryGetValue("trk", out var t)) t.slider.Value = _vm.MapTrack;
            if (_mockSliders.TryGetValue("magvar", out var m)) m.slider.Value = _vm.Mock["magvar"];
            if (_magAutoBox is not null) _magAutoBox.IsChecked = _vm.Mock.MagVarAuto;
            if (_gpsFailBox is not null) _gpsFailBox.IsChecked = _vm.Mock.GpsFailed;
            if (_comBoxes.TryGetValue("COM1 receive", out var c11)) c11.IsChecked = _vm.Mock.Com1Receive;
            if (_comBoxes.TryGetValue("COM1 transmit", out var c12)) c12.IsChecked = _vm.Mock.Com1Transmit;
            if (_comBoxes.TryGetValue("COM2 receive", out var c21)) c21.IsChecked = _vm.Mock.Com2Receive;
            if (_comBoxes.TryGetValue("COM2 transmit", out var c22)) c22.IsChecked = _vm.Mock.Com2Transmit;
        }
        finally
        {
            // Resetting the flag in finally means a throwing setter cannot leave every mock
            // handler muted.
            _settingMock = false;
        }
    }

    private void OnCenterAircraft(object sender, RoutedEventArgs e)
    {
        // Centering changes the map, so the image source is reassigned from the view model's new
        // frame.
        _vm.CenterOnAircraft();
        MapImage.Source = _vm.MapFrame;
    }

    private void OnHwRefresh(object sender, RoutedEventArgs e) => HwRefresh();
    // Hardware tab --------------------------------------------------------------

    void HwRefresh()
    {
        // The Changed subscription is added once per window; without _hwWatching each refresh
        // would stack another handler. The handler posts to the UI thread and reloads only while
        // the Hardware tab is showing the instrument whose id changed.
        if (!_hwWatching)
        {
            _hwWatching = true;
            HwRuntimeDeclarations.Changed += uuid => Dispatcher.UIThread.Post(() =>
            { if (MainTabs.SelectedItem == HardwareTab && uuid == _vm.LoadedId) HwLoadFunctions(); });
        }
        // Saved profiles come first, labelled with their device and port, for example "X  (saved,
        // P)", or just "X  (saved)" when Port is null.
        var rows = new List<HwEntry>();
        var profiles = HardwareProfile.LoadAll();
        foreach (var p in profiles)
            rows.Add(new HwEntry(p.Device + "  (saved" + (p.Port is null ? "" : ", " + p.Port) + ")", p));
        // Live board tables, so a board plugged in right now is pickable even before first use.
        try
        {
            // A connected board is added only when no saved profile has the same name, ignoring
            // case. Any exception from the live enumeration is swallowed, leaving just the saved
            // rows.
            foreach (var b in InstrumentStudio.Core.Live.Hardware.Boards())
                if (!profiles.Any(p => p.Device.Equals(b.Name, StringComparison.OrdinalIgnoreCase)))
                    rows.Add(new HwEntry(b.Name + "  (connected)",
                        new HardwareProfile { Device = b.Name, Pins = HardwareProfile.FromCfg(b.Pins) }));
        }
        catch { }
        // The list is set before the other refresh steps, which KnownDevices later reads through
        // ItemsSource.
        HwDeviceList.ItemsSource = rows;
        HwPorts();
        HwShow(_hw);
        HwLoadFunctions();
        HwCheckTools();
    }

    /// <summary>Every hardware name worth offering: registered, connected, or assigned.</summary>
    IEnumerable<string> KnownDevices()
    {
        // Device names come from the listed rows plus every assigned device. Blank names are
        // dropped, and Distinct ignores case and keeps the first spelling seen.
        var names = new List<string>();
        if (HwDeviceList.ItemsSource is IEnumerable<HwEntry> rows)
            names.AddRange(rows.Select(e => e.Profile.Device));
        foreach (var d in _assign.Devices.Values) names.Add(d);
        return names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The hardware functions the open instrument's script declares, with their wiring rows.</summary>
    void HwLoadFunctions()
    {
        // Both panels are cleared first so a reload, including the no-instrument case, never shows
        // stale rows.
        HwFnRows.Children.Clear();
        HwChannelRows.Children.Clear();
        var uuid = _vm.LoadedId;
        var root = _vm.LoadedRootPath;
        // With no instrument loaded, the declarations, fixed ids and assignment are reset.
        // Conflicts and channels are still redrawn so they empty out too.
        if (string.IsNullOrEmpty(uuid) || root is null)
        {
            _decls = [];
            _directIds = [];
            _assign = new HwAssignmentSet();
            HwInstrumentText.Text =
                "Add hardware inputs to this instrument. Choose the interface controller, define the pins your " +
                "hardware is connected to, and connect each pin to one of the instrument's input functions.";
            HwWiringPanel.IsVisible = false;
            HwShowConflicts();
            HwChannels();
            return;
        }
        // The assignment is reloaded from storage only when the instrument changes, so edits held
        // in _assign for the same instrument survive a refresh.
        if (_assign.Uuid != uuid) _assign = HwAssignmentSet.Load(uuid);
        _assign.Instrument = _vm.LoadedType ?? "";
        // Declarations found in the instrument's folder are merged with the ones the running script registered.
        _decls = HwRuntimeDeclarations.Merge(HwDeclarationScanner.ScanFolder(root), uuid);
        _directIds = HwDeclarationScanner.ScanIdsFolder(root);
        HwWiringPanel.IsVisible = true;
        // The fixed-id sentence is empty when there are none; with two, it starts " 2 hardware
        // id(s) are fixed…" and is appended to either message below.
        var fixedLine = _directIds.Count == 0 ? ""
            : $" {_directIds.Count} hardware id(s) are fixed in the script (fixed hardware ids) " +
              "and bind straight to their controller and pin.";
        HwInstrumentText.Text = (_decls.Count > 0
            ? $"{_vm.LoadedType}: {_decls.Count} hardware function(s), unassigned ones show (none). " +
              $"Saved in {HwAssignmentSet.FileFor(uuid)}."
            : (_vm.LoadedType ?? "This instrument") + " declares no named hw_* functions.") + fixedLine;
        // Each declaration gets an editable row bound to its entry in _assign, so edits in the row
        // change that shared set.
        foreach (var d in _decls)
            HwFnRows.Children.Add(HwFunctionRow(d, _assign.For(d)));
        // Fixed ids are shown as read-only text, and the channel part appears only when the
        // reference has a non-empty channel.
        foreach (var di in _directIds)
            HwFnRows.Children.Add(new TextBlock
            {
                Text = $"\"{di.Id}\"  ->  {di.Ref.Board.Name}" +
                       $"{(di.Ref.Channel.Length > 0 ? ", channel " + di.Ref.Channel : "")}" +
                       $", pin {di.Ref.Pin.Label} (GPIO {di.Ref.Pin.Gpio}). Fixed in the script.",
                Classes = { "hint" },
                Margin = new Thickness(0, 2, 0, 2)
            });
        HwChannels();
        HwShowConflicts();
    }

    /// <summary>One hardware function: a pin box that builds itself from its controller's pin table.</summary>
    Control HwFunctionRow(HwDeclaration d, HwAssignment a)
    {
        // The columns are name 190, kind 110, controller 200 and channel 64, with the rest going
        // to the signal pins.
        var row = new Grid { ColumnDefinitions = new("190,110,200,64,*") };
        var name = new TextBlock
        {
            Text = d.Name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 6, 0)
        };
        row.Children.Add(name);
        var kind = new TextBlock { Text = d.KindText, VerticalAlignment = VerticalAlignment.Center, Opacity = 0.75 };
        Grid.SetColumn(kind, 1);
        row.Children.Add(kind);

        // When a.Board matches no known board, SelectedItem is null and the placeholder shows.
        var board = new ComboBox
        {
            ItemsSource = HwBoards.All.Select(b => b.Name).ToList(),
            SelectedItem = HwBoards.Find(a.Board)?.Name,
            PlaceholderText = "Choose controller",
            Margin = new Thickness(0, 0, 6, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        ToolTip.SetTip(board, HwIdCatalog.FindBoard(a.Board)?.Description);
        Grid.SetColumn(board, 2);
        row.Children.Add(board);
        // An empty assigned channel is shown as "Channel A".
        var channel = new ComboBox
        {
            ItemsSource = HwBoards.Channels.Select(ch => "Channel " + ch).ToList(),
            SelectedItem = "Channel " + (string.IsNullOrEmpty(a.Channel) ? "A" : a.Channel),
            Margin = new Thickness(0, 0, 6, 0)
        };
        Grid.SetColumn(channel, 3);
        row.Children.Add(channel);

        var signalRows = new StackPanel();
        Grid.SetColumn(signalRows, 4);
        row.Children.Add(signalRows);
        // One pin choice per signal: a dial's Pin A and Pin B, a switch's positions.
        IReadOnlyList<string> signals = d.Signals.Count > 0 ? d.Signals : [d.Name];
        // shownAll holds the indices of signals whose full pin grid is open. There is one
        // WrapPanel per signal, and index i in RefreshPins is both the signal and its panel.
        var shownAll = new HashSet<int>();
        foreach (var _ in signals) signalRows.Children.Add(new WrapPanel());
        // Changing the controller or channel rebuilds every signal's pins, but nothing is stored
        // in the assignment until a pin is clicked.
        board.SelectionChanged += (_, _) => RefreshAllPins();
        channel.SelectionChanged += (_, _) => RefreshAllPins();
        void RefreshAllPins() { for (var i = 0; i < signals.Count; i++) RefreshPins(i); }

        // When the selected board is the assigned one and the full grid has not been opened, this
        // shows a compact note; otherwise it shows every pin of the selected board.
        void RefreshPins(int i)
        {
            var sig = signals[i];
            var pins = (WrapPanel)signalRows.Children[i];
            var showAll = shownAll.Contains(i);
            pins.Children.Clear();
            // The signal name is shown only when there is more than one signal to tell apart.
            if (signals.Count > 1)
                pins.Children.Add(new TextBlock { Text = sig, Width = 70, VerticalAlignment = VerticalAlignment.Center });
            // With no selection in the combo, the assigned board is used.
            var b = HwBoards.Find((board.SelectedItem as string) ?? a.Board);
            var unchanged = b is not null && b.Name == a.Board;
            // && binds tighter than ||, so this reads: no board, or the same board with the grid
            // still closed.
            if (b is null || unchanged && !showAll)
            {
                // For pin "D3" on channel "B" the note reads "D3 (Channel B, its polarity)"; with
                // no channel the channel part is left out.
                var note = new TextBlock
                {
                    Text = b is null
                        ? "Choose a controller to show its pins."
                        : $"{a.Pins.GetValueOrDefault(sig)} ({(string.IsNullOrEmpty(a.Channel) ? "" : "Channel " + a.Channel + ", ")}its polarity)",
                    Classes = { "hint" }, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                pins.Children.Add(note);
                if (b is not null)
                {
                    var all = new Button { Content = "Other controllers…", Margin = new Thickness(0, 0, 6, 0) };
                    // The button marks only this signal as opened and rebuilds just its panel.
                    all.Click += (_, _) => { shownAll.Add(i); RefreshPins(i); };
                    pins.Children.Add(all);
                }
            }
            else
            {
                foreach (var p in b.Pins)
                {
                    var pinButton = new Button
                    {
                        Content = p.Label, Width = 50, Margin = new Thickness(0, 0, 4, 3),
                        Padding = new Thickness(2, 2), MinHeight = 26, FontSize = 11, Tag = p,
                        Background = HwIdCatalog.FindPin(b.Name, p.Label)?.DontUse == true ? new SolidColorBrush(Color.Parse("#300000")) : null
                    };
                    ToolTip.SetTip(pinButton, HwIdCatalog.Describe(b.Name, p.Label) ?? p.ToString());
                    // Assigned and missing pins stand out; input-only pins are the only real USB I/O.
                    if (a.Pins.GetValueOrDefault(sig) == p.Label) pinButton.BorderBrush = new SolidColorBrush(Color.Parse("#4FB0FF"));
                    if (a.Pins.GetValueOrDefault(sig) == p.Label && _assign.InConflict(a, sig)) pinButton.BorderBrush = new SolidColorBrush(Color.Parse("#FF6060"));
                    pinButton.Click += (_, _) =>
                    {
                        // The click stores the pin for this signal, writes the row's board and
                        // channel through PersistAssignment, and then redraws this signal so the
                        // highlight moves.
                        a.Pins[sig] = p.Label;
                        PersistAssignment();
                        RefreshPins(i);
                    };
                    pins.Children.Add(pinButton);
                }
                // Once the grid has been shown, the index stays in shownAll, so later refreshes
                // keep the grid even when the board matches the assignment again.
                shownAll.Add(i);
            }
        }
        // The row's controller and channel go into the assignment; Save wiring writes the file.
        void PersistAssignment()
        {
            // The board is written only when the selection names a known board. The channel drops
            // its prefix, so "Channel B" is stored as "B".
            if (HwBoards.Find(board.SelectedItem as string) is { } chosen) a.Board = chosen.Name;
            if (channel.SelectedItem is string ch) a.Channel = ch.Replace("Channel ", "");
            HwShowConflicts();
        }
        // The first build runs here, since the combo handlers fire only on later selection
        // changes.
        RefreshAllPins();
        return row;
    }
}
