/*
 * Edits the panel document's fixed devices, one card per device, each tied to a controller taken
 * from the saved-controller list. Handlers write straight into the document's PanelDevice objects
 * as the user changes a control. Rebuild throws away and recreates every card, while FillPins and
 * the matrix refill callback redraw only one card's pin area. The two pin learns subscribe to the
 * live hardware's LineHeard event and run a pumping timer, and both store their teardown in
 * _learnStop, so starting one ends any other and Escape, Remove or closing the window can stop it.
 * Panel picks go through PanelRunWindow.Running, and the top of the window edits the strip
 * settings held in the document and in Live.Nice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.VELTEVIKApi;

namespace SimulationPanel.Desktop.Views;

// Configure the panel's fixed-installation devices: button, switch, encoder or
// key matrix, wired to a controller you already saved. The widget belongs to one
// controller and you pick which board it is (a panel can have several).
public sealed class DeviceConfigWindow : Window
{
    /// <summary>
    /// The document whose hardware devices and instruments this window edits in place; nothing is
    /// buffered here, so each change is in the document as soon as a handler runs.
    /// </summary>
    private readonly PanelDocument _doc;
    /// <summary>
    /// Supplied by the caller to turn an instrument into the text shown in front of control and
    /// hardware-input names.
    /// </summary>
    private readonly Func<PanelInstrument, string> _name;

    /// <summary>
    /// Holds the device cards, or the hint text when there are none; Rebuild clears and refills it.
    /// </summary>
    private readonly StackPanel _list = new() { Spacing = 6 };

    private readonly Dictionary<string, IReadOnlyList<string>> _controls = new();

    // Cancels a pin learn that is still running when the window goes, so the
    // panel cannot keep listening to hardware that was never told to stop.
    private Action? _learnStop;
    /// <summary>
    /// The field is cleared before the teardown runs, so a second call, or one made from inside the
    /// teardown, finds null and does nothing. A null _learnStop is also what the learn callbacks
    /// check to drop lines that were posted after their learn ended.
    /// </summary>
    private void StopLearn() { var stop = _learnStop; _learnStop = null; stop?.Invoke(); }

    private static IBrush Dim => new SolidColorBrush(Color.Parse("#8A8F99"));

    // What a button, switch and dial are, how to connect one, and how a
    // hardware input declared by the instrument fits in.
    private static Control FixedDeviceHelp()
    {
        // Local factory for the collapsed, wrapping help sections, so the help takes one line per
        // heading until the user opens one.
        Expander Section(string header, string body) => new() { Header = header, IsExpanded = false,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            Content = new SelectableTextBlock { Text = body, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#A0A5AF")), Margin = new Thickness(0, 4, 0, 0) } };
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = "Fixed devices", FontWeight = FontWeight.Bold });
        panel.Children.Add(Section("What it is",
            "A button, switch, or encoder wired to a controller you already saved."));
        panel.Children.Add(Section("How to connect it",
            "Pick the controller and its pins, then pick the control on the running panel. The instrument does not need hw_ functions."));
        panel.Children.Add(Section("Hardware input",
            "If the instrument declares hw_button_add, hw_switch_add, or hw_dial_add, pick one under Hardware input. The device drives that input the same way the pins would."));
        return panel;
    }

    /// <summary>
    /// Builds the top settings, the Add and Close buttons and the scrolling card list, and wires
    /// Escape and Closed to end learns and picks.
    /// </summary>
    public DeviceConfigWindow(PanelDocument doc, Func<PanelInstrument, string> name)
    {
        _doc = doc;
        _name = name;
        Title = "Fixed devices";
        // Sized for the widest device row: its pin combos overflow a 520-wide window.
        Width = 760; Height = 580;

        var addDevice = new Button { Content = "Add fixed device" };
        // The name comes from the current count, so with two devices the new one is "Device 3";
        // names are not checked against each other, and after a removal a count-based name can
        // repeat.
        addDevice.Click += (_, _) =>
        {
            _doc.Hardware.Devices.Add(new PanelDevice
            {
                Name = "Device " + (_doc.Hardware.Devices.Count + 1),
                Kind = "veltevik",                  // a fixed widget lives on a saved board
            });
            // A full rebuild is needed because the card list is only ever built by Rebuild.
            Rebuild();
        };
        // Escape backs out of whatever this window is doing: a pin learn or a pick
        // on the panel.
        KeyDown += (_, k) =>
        {
            // Only Escape is handled; every other key passes through untouched.
            if (k.Key != Avalonia.Input.Key.Escape) return;
            var run = PanelRunWindow.Running;
            // A pick in progress takes priority: if a pick and a learn are both running, the first
            // Escape ends only the pick and a second one ends the learn.
            if (run is not null && run.Picking)
            {
                run.CancelPick();
                // Rebuilding recreates every card, which returns the pick button and its Cancel
                // button to their idle state.
                Rebuild();
                k.Handled = true;
            }
            else if (_learnStop is not null) { StopLearn(); Rebuild(); k.Handled = true; }
        };
        var close = new Button { Content = "Close" };
        close.Click += (_, _) => Close();

        var niceOn = new CheckBox { Content = "Enable NICE SystemOne strip", IsChecked = doc.Hardware.NiceEnabled };
        // IsChecked is nullable, so comparing with false makes the indeterminate state count as
        // enabled.
        niceOn.Click += (_, _) => doc.Hardware.NiceEnabled = niceOn.IsChecked != false;

        var nice = new ComboBox();
        nice.Items.Add("Any");
        nice.Items.Add("None");
        for (int i = 1; i <= 4; i++) nice.Items.Add(i.ToString());
        // Index 0 is "Any", 1 is "None" and 2 to 5 are channels 1 to 4, so a stored "3" shows
        // index 4; any other stored value, null included, shows "None".
        nice.SelectedIndex = doc.Hardware.NiceChannel switch
        {
            "any" => 0,
            "1" or "2" or "3" or "4" => int.Parse(doc.Hardware.NiceChannel) + 1,
            _ => 1,
        };
        // The reverse of the mapping above: index 4 stores "3", and index 1 or a cleared selection
        // of -1 stores "none".
        nice.SelectionChanged += (_, _) => doc.Hardware.NiceChannel = nice.SelectedIndex switch
        {
            0 => "any",
            >= 2 and <= 5 => (nice.SelectedIndex - 1).ToString(),
            _ => "none",
        };

        // revState holds the two reverse flags the checkboxes show; syncingReverse is raised while
        // code, not the user, sets the boxes, so the handlers skip those changes.
        var revState = new ReverseToggles();
        bool syncingReverse = false;
        var niceSteps = new ComboBox();
        niceSteps.Items.Add("Half steps");
        niceSteps.Items.Add("Full steps");
        niceSteps.Items.Add("Quarter steps");
        // Steps 2 shows Full, 1 shows Quarter, and any other value shows Half; the handler maps
        // back index 1 to 2, index 2 to 1 and index 0 to 4.
        niceSteps.SelectedIndex = Live.Nice.Steps == 2 ? 1 : Live.Nice.Steps == 1 ? 2 : 0;
        niceSteps.SelectionChanged += (_, _) =>
        {
            // A cleared selection of -1 would otherwise be sent to the strip as 4.
            if (syncingReverse || niceSteps.SelectedIndex < 0) return;
            Live.Nice.SetSteps(niceSteps.SelectedIndex switch { 1 => 2, 2 => 1, _ => 4 });
        };

        // Reverse is a hardware write: the strip applies it when the machine can
        // take it; otherwise the checkbox snaps back to what the strip reports.
        var niceReverse = new CheckBox { Content = "Frame card reversed" };
        var niceReverseIn = new CheckBox { Content = "Center card reversed" };
        niceReverse.Click += (_, _) => ToggleReverse(outerClicked: true);
        niceReverseIn.Click += (_, _) => ToggleReverse(outerClicked: false);
        // The clicked box's new value is paired with the other flag as revState holds it, and
        // Click also gets the current time; what it returns is sent to the strip. If SetReverse
        // returns false, revState is reset to the flags the strip reports, and SyncReverse then
        // redraws both boxes, so a rejected click visibly snaps back.
        void ToggleReverse(bool outerClicked)
        {
            if (syncingReverse) return;     // a sync is not a click
            var (outer, inner) = outerClicked
                ? revState.Click(niceReverse.IsChecked == true, revState.Inner, DateTime.UtcNow)
                : revState.Click(revState.Outer, niceReverseIn.IsChecked == true, DateTime.UtcNow);
            if (!Live.Nice.SetReverse(outer, inner))
                revState.Revert(Live.Nice.ReversedOuter, Live.Nice.ReversedInner);
            SyncReverse();
        }
        // Copies revState onto both boxes with syncingReverse raised, so any handler triggered by
        // the assignment returns early.
        void SyncReverse()
        {
            syncingReverse = true;
            niceReverse.IsChecked = revState.Outer;
            niceReverseIn.IsChecked = revState.Inner;
            syncingReverse = false;
        }
        // Seeds the flags from the strip before the window first shows them.
        revState.Revert(Live.Nice.ReversedOuter, Live.Nice.ReversedInner);
        SyncReverse();

        // Closing ends any learn, which removes its LineHeard handler and stops its timer, and
        // cancels a pick the running panel may still hold for a card here.
        Closed += (_, _) =>
        {
            StopLearn();
            PanelRunWindow.Running?.CancelPick();
        };

        var top = new StackPanel { Spacing = 8 };
        top.Children.Add(FixedDeviceHelp());
        top.Children.Add(addDevice);
        top.Children.Add(new StackPanel { Spacing = 6, Children = { niceOn, nice, niceSteps, niceReverse, niceReverseIn } });

        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = _list,
            Padding = new Thickness(0, 0, 8, 0),
        };

        // Paint order is child order, so the settings above come before this
        // scroll: however far the device cards are scrolled, none of them covers it.
        var body = new DockPanel();
        // The two docked children must be added before the scroll, because the DockPanel's last
        // child fills whatever space remains.
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(close, Dock.Bottom);
        body.Children.Add(top);
        body.Children.Add(close);
        body.Children.Add(scroll);
        Content = body;

        // The initial fill of the card list.
        Rebuild();
    }

    /// <summary>
    /// Empty parts are dropped: board "B", channel "2" and port "COM3" gives "B, channel 2, COM3",
    /// while an empty channel gives "B, COM3".
    /// </summary>
    private static string BoardText(AddedDevice b) =>
        b.Board + (string.IsNullOrEmpty(b.Channel) ? "" : ", channel " + b.Channel) + (string.IsNullOrEmpty(b.Port) ? "" : ", " + b.Port);

    /// <summary>
    /// Reloads the saved controllers on every call, so a controller saved while the window is open
    /// shows up after the next rebuild.
    /// </summary>
    private void Rebuild()
    {
        _list.Children.Clear();
        // A fixed device lives on a controller the user saved, not on a live
        // serial scan.
        List<AddedDevice> boards;
        // A load that throws is treated as having no saved controllers, so the window still opens.
        try
        {
            // Entries without a prefix and the strip's own entry, matched case-insensitively, are
            // left out of the controller choices.
            boards = AddedDevices.Load().Where(b =>
                    !string.IsNullOrEmpty(b.Prefix)
                    && !b.Prefix.Equals("NICE", StringComparison.OrdinalIgnoreCase)).ToList();
        }
        catch { boards = new List<AddedDevice>(); }

        // This warning does not return: existing devices still get cards, and their controller
        // combos are disabled.
        if (boards.Count == 0)
            _list.Children.Add(new SelectableTextBlock
            {
                Text = "No controllers saved yet. Controllers are added on the Hardware tab with Add controller…",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.Parse("#C9A227")),
            });
        if (_doc.Hardware.Devices.Count == 0)
        {
            _list.Children.Add(new SelectableTextBlock
            {
                Text = "No fixed devices yet. Click Add fixed device.",
                Foreground = Dim,
            });
            return;
        }
        // The cards are built from a copy of the device list.
        foreach (var d in _doc.Hardware.Devices.ToList())
            _list.Children.Add(DeviceCard(d, boards));
    }

    // One widget, wired to one controller you already saved. The card edits its
    // own controller, pins and what it controls.
    private Control DeviceCard(PanelDevice d, List<AddedDevice> boards)
    {
        var title = new SelectableTextBlock
        {
            FontWeight = FontWeight.Bold,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        void Retitle() => title.Text = FixedDeviceRouter.Title(d);
        Retitle();

        var board = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        board.Items.Add("(pick a controller)");
        foreach (var b in boards)
            board.Items.Add(BoardText(b));
        // Never scan here either: that would substitute live hardware for the
        // device's own controller.
        int current = boards.FindIndex(b => b.Prefix.Equals(d.Prefix ?? "", StringComparison.OrdinalIgnoreCase)
                                         && b.Channel.Equals(d.Channel ?? "", StringComparison.OrdinalIgnoreCase));
        board.SelectedIndex = current + 1;
        // With no saved controllers the combo only holds the placeholder, so it is disabled.
        board.IsEnabled = boards.Count > 0;

        var label = new TextBox { Text = d.Label, Watermark = "Label (optional)" };
        // The label is saved when focus leaves the box; blank or whitespace-only text stores null,
        // anything else is trimmed.
        label.LostFocus += (_, _) => { d.Label = string.IsNullOrWhiteSpace(label.Text) ? null : label.Text.Trim(); Retitle(); };

        var address = new SelectableTextBlock { FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        // The connection check uses d.BoardName with "/0" appended, the same key both learns check
        // before they send anything.
        void RefreshAddress()
        {
            if (string.IsNullOrEmpty(d.BoardName)) { address.Text = "Pick a controller."; return; }
            bool connected = Live.Hardware.IsConnected(d.BoardName + "/0");
            address.Text = d.BoardName + (string.IsNullOrEmpty(d.Port) ? "" : " on " + d.Port) + (connected ? " (connected)" : " (not connected)");
        }
        RefreshAddress();

        var find = new Button { Content = "Find my controller" };
        // Takes a baseline of ports, then polls every 400 ms for up to 20 seconds, which is 50
        // polls, and stops at the first poll where watcher.Update returns a port. The button stays
        // disabled meanwhile, so a second click cannot start a second loop.
        find.Click += async (_, _) =>
        {
            // Unplug and plug back in tells us which port it is; nothing is sent.
            var baseline = SerialPortList.List();
            var watcher = new PortWatcher(baseline.Select(p => p.Port));
            address.Text = "Unplug the controller, then plug it back in...";
            find.IsEnabled = false;
            string? found = null;
            bool unexpectedlyGone = false;
            for (int waited = 0; waited < 20_000; waited += 400)
            {
                await System.Threading.Tasks.Task.Delay(400);
                var now = SerialPortList.List().Select(p => p.Port).ToList();
                // Once the saved port is missing from any poll, the flag stays set and only
                // decides which timeout message is shown.
                if (!string.IsNullOrEmpty(d.Port) && !now.Contains(d.Port, StringComparer.OrdinalIgnoreCase))
                    unexpectedlyGone = true;
                found = watcher.Update(now);
                if (found is not null) break;
            }
            find.IsEnabled = true;
            if (found is not null)
            {
                // Only the port is updated; the chosen controller, prefix and channel stay as they
                // were.
                d.Port = found;
                RefreshAddress();
            }
            else
                address.Text = unexpectedlyGone
                    ? "The controller went away but did not come back within 20 seconds."
                    : "No controller was plugged in within 20 seconds.";
        };

        var type = new ComboBox { MinWidth = 120 };
        foreach (var t in new[] { "Button", "Switch", "Encoder", "Button matrix" }) type.Items.Add(t);
        // The stored type is lowercased, and null or an unknown value falls back to Button.
        type.SelectedIndex = (d.Type ?? "button").ToLowerInvariant() switch { "switch" => 1, "encoder" => 2, "matrix" => 3, _ => 0 };

        // The pins this board type has, so a pin is a named pin a person can spot
        // on the chip instead of a number they have to count.
        var pinsPanel = new StackPanel { Spacing = 6 };
        var status = new SelectableTextBlock { FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Dim };

        // What the widget operates: a control on the running panel, picked by
        // touching or clicking it, or a hardware input the instrument declared.
        // A matrix maps each key on its own, so the row is hidden for it.
        var ctlRowHolder = new Panel { IsVisible = !FixedDeviceRouter.IsMatrix(d) };
        var controlText = new SelectableTextBlock
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 12,
        };
        // "No control picked." shows when no instance is set, or when there is neither a control
        // index of 0 or more nor a hardware name. Otherwise the text adds the instrument's name or
        // a note that it has gone, and the label falls back to a 1-based number, so TargetControl
        // 2 shows "Control 3".
        void RefreshControl()
        {
            var other = _doc.Instruments.FirstOrDefault(i => i.InstanceId == d.TargetInstance);
            controlText.Text = d.TargetInstance is null || (d.TargetControl < 0 && string.IsNullOrWhiteSpace(d.TargetHw)) ? "No control picked."
                : ((other is not null ? _name(other) + ": " : "(instrument no longer on the panel) ")
                   + (d.TargetLabel ?? "Control " + (d.TargetControl + 1)));
        }
        RefreshControl();

        // A switch the instrument declared itself (hw_button_add and friends), so a
        // hardware switch belongs to the instrument rather than the panel config.
        var hwBox = new ComboBox { MinWidth = 160, PlaceholderText = "Hardware input" };
        // hwItems lines up index for index with hwBox.Items, with null at index 0 for "(none)";
        // filling tells SelectionChanged to ignore the changes that refilling causes.
        var hwItems = new List<(string Instance, string Name)?>();
        bool filling = false;
        void RefillHw()
        {
            filling = true;
            hwBox.Items.Clear();
            hwItems.Clear();
            hwBox.Items.Add("(none)"); hwItems.Add(null);
            int selected = 0;
            // Inputs come from the running panel when there is one, and otherwise from scanning
            // each instrument. Only inputs that fit the device type are listed, and the selection
            // stays on "(none)" if the current target is not among them.
            foreach (var i in _doc.Instruments)
                foreach (var h in (PanelRunWindow.Running?.HwInputs(i.InstanceId)
                                   ?? PanelRuntime.ScanHwInputs(i)))
                {
                    if (!FixedDeviceRouter.HwFits(d.Type, h.Kind)) continue;
                    // hw_dial_add shows as Dial and hw_switch_add as Switch; any other kind shows
                    // as Button.
                    string kind = h.Kind == "hw_dial_add" ? "Dial"
                                  : h.Kind == "hw_switch_add" ? "Switch" : "Button";
                    hwBox.Items.Add(_name(i) + ": " + h.Name + " (" + kind + ")");
                    hwItems.Add((i.InstanceId, h.Name));
                    if (d.TargetInstance == i.InstanceId && d.TargetHw == h.Name) selected = hwItems.Count - 1;
                }
            hwBox.SelectedIndex = selected;
            // The combo is hidden when only "(none)" is listed, unless a hardware target is
            // already set, so an existing choice stays visible.
            hwBox.IsVisible = hwItems.Count > 1 || !string.IsNullOrWhiteSpace(d.TargetHw);
            filling = false;
        }
        hwBox.SelectionChanged += (_, _) =>
        {
            // Skips the changes that refilling causes and any index outside the parallel list.
            if (filling || hwBox.SelectedIndex < 0 || hwBox.SelectedIndex >= hwItems.Count) return;
            if (hwItems[hwBox.SelectedIndex] is { } h)
            {
                // Picking an input sets the control index to -1, so RefreshControl and the title
                // go by the hardware target. Picking "(none)" clears the target only when it was a
                // hardware input, so a panel-control target survives.
                d.TargetInstance = h.Instance; d.TargetHw = h.Name;
                d.TargetControl = -1; d.TargetLabel = FixedDeviceRouter.HwLabel(h.Name);
            }
            else if (!string.IsNullOrWhiteSpace(d.TargetHw))
            {
                d.TargetHw = null; d.TargetInstance = null; d.TargetLabel = null;
            }
            RefreshControl();
            Retitle();
        };
        // Refilling on open picks up inputs the instruments declared since the last fill.
        hwBox.DropDownOpened += (_, _) => { if (!filling) RefillHw(); };
        RefillHw();

        var pick = new Button { Content = "Pick on panel" };
        var cancelPick = new Button { Content = "Cancel", IsVisible = false };
        // The pick button stays disabled until the panel reports a result or the user cancels. The
        // result is posted to the UI thread before any control or device field is touched.
        pick.Click += (_, _) =>
        {
            var run = PanelRunWindow.Running;
            if (run is null)
            {
                controlText.Text = "The panel is not running. Launch the panel, then click Pick on panel again.";
                return;
            }
            controlText.Text = "Touch or click a button, switch or dial on the running panel (Escape cancels).";
            cancelPick.IsVisible = true;
            pick.IsEnabled = false;
            run.BeginPick(picked =>
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    cancelPick.IsVisible = false;
                    pick.IsEnabled = true;
                    if (picked is null)
                    {
                        controlText.Text = "No button, switch or dial there. Click Pick on panel to try again.";
                        return;
                    }
                    d.TargetInstance = picked.InstanceId;
                    d.TargetControl = picked.Control;
                    d.TargetLabel = picked.Label;
                    // A panel control now drives this widget, not a hardware input.
                    d.TargetHw = null;
                    // Refilling puts the hardware combo back on "(none)", because TargetHw has
                    // just been cleared.
                    RefillHw();
                    RefreshControl();
                    Retitle();
                });
            });
        };
        // Cancelling restores the buttons and the control text on this card; no device field is
        // changed.
        cancelPick.Click += (_, _) =>
        {
            PanelRunWindow.Running?.CancelPick();
            cancelPick.IsVisible = false;
            pick.IsEnabled = true;
            RefreshControl();
        };

        board.SelectionChanged += (_, _) =>
        {
            // A cleared selection gives -2 and the placeholder gives -1, and both take the else
            // branch, which clears the controller fields.
            int ix = board.SelectedIndex - 1;          // index 0 is "(pick a controller)"
            if (ix >= 0 && ix < boards.Count)
            {
                var b = boards[ix];
                // A different controller type gets a different pin layout, so
                // pins picked for the last one are wrong for this one.
                bool changedBoard = !string.Equals(d.BoardType, b.Board, StringComparison.OrdinalIgnoreCase);
                d.BoardType = b.Board;             // which kind of board
                d.Prefix = b.Prefix;               // which saved controller
                d.Channel = b.Channel;
                d.Port = b.Port;                   // where to find it
                d.Kind = "veltevik";                    // it runs on a controller you already saved
                // Address takes d.BoardName as read after the new prefix and channel have been
                // set.
                d.Address = d.BoardName;
                if (changedBoard) { d.PinA = d.PinB = d.PinPush = null; d.RowPins.Clear(); d.ColPins.Clear(); }
                // The matrix id is chosen from the whole device list with this device passed in.
                if (FixedDeviceRouter.IsMatrix(d))
                    d.MatrixId = FixedDeviceRouter.FreeMatrixId(_doc.Hardware.Devices, d);
            }
            else
            {
                d.BoardType = d.Prefix = null; d.Port = null;   // none yet
                // The channel is stored as an empty string, not null.
                d.Channel = "";
            }
            RefreshAddress();
            FillPins();
            Retitle();
        };

        type.SelectionChanged += (_, _) =>
        {
            // Types other than encoder lose B and Push, and a matrix also loses A and gets a
            // matrix id. Row and column pins and learned keys are kept either way.
            d.Type = type.SelectedIndex switch { 1 => "switch", 2 => "encoder", 3 => "matrix", _ => "button" };
            if (d.Type != "encoder") { d.PinB = null; d.PinPush = null; }
            if (d.Type == "matrix")
            {
                d.PinA = null;
                d.MatrixId = FixedDeviceRouter.FreeMatrixId(_doc.Hardware.Devices, d);
            }
            ctlRowHolder.IsVisible = d.Type != "matrix";
            // A hardware input that does not fit the new type no longer drives it.
            if (!string.IsNullOrWhiteSpace(d.TargetHw))
            {
                // With no running panel, inputs come from scanning the instrument named by the
                // target; with no target instance, the running panel is asked about an empty id.
                var inputs = PanelRunWindow.Running?.HwInputs(d.TargetInstance ?? "")
                             ?? _doc.Instruments.Where(i => i.InstanceId == d.TargetInstance)
                                                .SelectMany(i => PanelRuntime.ScanHwInputs(i)).ToList();
                // The hardware target survives only if that instrument still declares an input
                // with the same name that fits the new type.
                if (!inputs.Any(x => x.Name == d.TargetHw && FixedDeviceRouter.HwFits(d.Type, x.Kind)))
                {
                    d.TargetHw = null; d.TargetInstance = null; d.TargetLabel = null;
                }
            }
            RefillHw();
            RefreshControl();
            FillPins();
            Retitle();
        };

        // Redraws the card's pin area for the current board type and device type; without a board
        // definition it shows only a hint.
        void FillPins()
        {
            pinsPanel.Children.Clear();
            var def = HwBoards.Find(d.BoardType);
            if (def is null)
            {
                pinsPanel.Children.Add(new SelectableTextBlock { Text = "Pick a controller first.", Foreground = Dim, FontSize = 12 });
                return;
            }
            // The pin list is copied once, so every combo built below shares the same index order.
            var pins = def.Pins.ToList();

            // A combo listing the pins, with the chosen one selected. Choosing the
            // first entry clears the pin: the push on an encoder is optional.
            ComboBox PinCombo(int? value, bool optional, Action<int?> set)
            {
                var c = new ComboBox { MinWidth = 90 };
                c.Items.Add(optional ? "(none)" : "(pick)");
                foreach (var p in pins) c.Items.Add(p.Label);
                int selected = value is { } v ? pins.FindIndex(p => p.Gpio == v) + 1 : 0;
                c.SelectedIndex = selected;
                c.SelectionChanged += (_, _) =>
                {
                    set(c.SelectedIndex <= 0 ? null : pins[c.SelectedIndex - 1].Gpio);
                    Retitle();
                };
                return c;
            }

            // A key matrix: row and column pins, and the keys learned on them.
            if (FixedDeviceRouter.IsMatrix(d))
            {
                // The matrix editor gets the same combo and layout helpers, and a refill callback
                // that redraws this pin area and the title.
                FillMatrix(d, def, pinsPanel, status, PinCombo, Line, Lbl, () => { FillPins(); Retitle(); });
                return;
            }

            bool encoder = string.Equals(d.Type, "encoder", StringComparison.OrdinalIgnoreCase);

            var learn = new Button { Content = encoder ? "Learn pins" : "Pick by pressing" };
            // The callback redraws the pins so the combos show whatever the learn assigned.
            learn.Click += (_, _) => StartLearn(d, def, encoder, status, () => { FillPins(); Retitle(); });

            if (!encoder)
            {
                pinsPanel.Children.Add(Line(
                    Lbl("Pin"), PinCombo(d.PinA, false, v => d.PinA = v),
                    learn));
            }
            else
            {
                // Swapping A and B reverses the direction. If the panel turns the
                // wrong way, the pins are right and this is the fix.
                var reverse = new Button { Content = "Reverse direction" };
                // The swap is a tuple assignment, so A and B exchange values in one step,
                // including a null on either side.
                reverse.Click += (_, _) => { (d.PinA, d.PinB) = (d.PinB, d.PinA); FillPins(); Retitle(); };
                pinsPanel.Children.Add(Line(
                    Lbl("A"), PinCombo(d.PinA, false, v => d.PinA = v),
                    Lbl("B"), PinCombo(d.PinB, false, v => d.PinB = v),
                    Lbl("Push"), PinCombo(d.PinPush, true, v => d.PinPush = v)));
                pinsPanel.Children.Add(Line(learn, reverse));
            }
            // The status block is added last, below the pin combos.
            pinsPanel.Children.Add(status);
        }
        FillPins();

        var remove = new Button { Content = "Remove" };
        // Stops any learn first, because _learnStop belongs to the window and may be running for
        // this card, then removes the device and rebuilds every card.
        remove.Click += (_, _) => { StopLearn(); _doc.Hardware.Devices.Remove(d); Rebuild(); };

        // Row 0 holds the title and the Remove button, rows 1 to 4 hold the labelled fields, and
        // row 5 holds the control row.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"),
        };

        // Puts a label in column 0 and the control in column 1 of the given row.
        void Row(int r, string text, Control c)
        {
            var l = new SelectableTextBlock { Text = text, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), FontSize = 12 };
            Grid.SetRow(l, r); Grid.SetRow(c, r); Grid.SetColumn(c, 1);
            c.Margin = new Thickness(0, 2, 0, 2);
            grid.Children.Add(l); grid.Children.Add(c);
        }

        // The remove button sits top right on the title row.
        var head = new DockPanel();
        DockPanel.SetDock(remove, Dock.Right);
        head.Children.Add(remove);
        head.Children.Add(title);
        Grid.SetColumnSpan(head, 2);
        grid.Children.Add(head);

        Row(1, "Controller", board);
        Row(2, "Label", label);
        var addressRow = new DockPanel();
        DockPanel.SetDock(find, Dock.Right);
        addressRow.Children.Add(find);
        addressRow.Children.Add(address);
        Row(3, "Address", addressRow);
        Row(4, "Type", new StackPanel { Spacing = 6, Children = { type, pinsPanel } });

        ctlRowHolder.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6,
            Children = { pick, hwBox, cancelPick, controlText },
        });
        var controlLabel = new SelectableTextBlock { Text = "Control", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), FontSize = 12 };
        // Binding the label's visibility to the holder makes hiding the control row for a matrix
        // hide its label as well.
        controlLabel.Bind(Visual.IsVisibleProperty, ctlRowHolder.GetObservable(Visual.IsVisibleProperty));
        Grid.SetRow(controlLabel, 5);
        Grid.SetRow(ctlRowHolder, 5);
        Grid.SetColumn(ctlRowHolder, 1);
        ctlRowHolder.Margin = new Thickness(0, 2, 0, 2);
        grid.Children.Add(controlLabel);
        grid.Children.Add(ctlRowHolder);

        return new Border
        {
            Background = new SolidColorBrush(Color.Parse("#232730")),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Child = grid,
        };
    }

    // Rows x Cols wired pins. Each list grows by its own "add" combo, and each
    // key is learned by pressing it.
    private void FillMatrix(PanelDevice d, HwBoardDef def, StackPanel panel,
                            TextBlock status,
                            Func<int?, bool, Action<int?>, ComboBox> pinCombo,
                            Func<Control[], StackPanel> line, Func<string, TextBlock> label,
                            Action refill)
    {
        // A scrolling row of pins, so a long list does not widen the window.
        void PinsOf(string name, List<int> list)
        {
            var row = line(new Control[] { label(name) });
            for (int i = 0; i < list.Count; i++)
            {
                // A copy of the loop variable, so each handler keeps its own index.
                int at = i;
                row.Children.Add(pinCombo(list[at], true, v =>
                {
                    // Choosing the placeholder on an existing entry removes it; choosing a pin
                    // replaces it, and this path does not check for duplicates.
                    if (v is { } p) list[at] = p; else list.RemoveAt(at);
                    refill();
                }));
            }
            // The add combo is shown only while a list has fewer than 8 pins, and it appends a pin
            // only if the list does not already hold it.
            if (list.Count < 8)
                row.Children.Add(pinCombo(null, true, v => { if (v is { } p && !list.Contains(p)) list.Add(p); refill(); }));
            panel.Children.Add(new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = row,
            });
        }

        PinsOf("Row pins", d.RowPins);
        PinsOf("Column pins", d.ColPins);
        panel.Children.Add(new SelectableTextBlock
        {
            FontSize = 11, Foreground = Dim, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text = "Rows are driven low one at a time and columns read with pull-ups. Diodes on each key allow several keys at once.",
        });
        // A pin in both lists only triggers a warning; nothing is removed.
        if (d.RowPins.Intersect(d.ColPins).Any())
            panel.Children.Add(new SelectableTextBlock
            {
                FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#C9A227")),
                Text = "A pin is both a row and a column.",
            });

        // One line per key. Learn listens for the key being pressed, which says
        // which row meets which column.
        void LearnKey(Action<int, int> got) => LearnMatrixKey(d, status, got);

        // Iterates a copy of the key list, because Remove edits d.Keys.
        foreach (var key in d.Keys.ToList())
        {
            var text = new SelectableTextBlock { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            void Retitle() => text.Text = FixedDeviceRouter.KeyTitle(key);
            Retitle();
            var learn = new Button { Content = "Learn" };
            // Learning an existing key overwrites its row and column in place; unlike Add, this
            // does not check whether another key already has that pair.
            learn.Click += (_, _) => LearnKey((r, c) => { key.Row = r; key.Col = c; refill(); });
            var pick = new Button { Content = "Pick on panel" };
            pick.Click += (_, _) =>
            {
                var run = PanelRunWindow.Running;
                if (run is null)
                {
                    status.Text = "The panel is not running. Launch the panel, then click Pick on panel again.";
                    return;
                }
                status.Text = "Touch or click the button for this key on the running panel (Escape cancels).";
                // Unlike the card-level pick, no buttons are disabled here; only the status text
                // tracks the pick.
                run.BeginPick(picked =>
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        if (picked is null) { status.Text = "No button, switch or dial there."; return; }
                        key.TargetInstance = picked.InstanceId;
                        key.TargetControl = picked.Control;
                        key.TargetLabel = picked.Label;
                        status.Text = "";
                        Retitle();
                    });
                });
            };
            var remove = new Button { Content = "Remove" };
            remove.Click += (_, _) => { d.Keys.Remove(key); refill(); };
            panel.Children.Add(line(new Control[] { learn, pick, remove, text }));
        }
        var add = new Button { Content = "Add key (press it)" };
        // A press on a row and column pair that is already a key adds nothing, but the area is
        // still redrawn.
        add.Click += (_, _) => LearnKey((r, c) =>
        {
            if (!d.Keys.Any(k => k.Row == r && k.Col == c))
                d.Keys.Add(new MatrixKey { Row = r, Col = c });
            refill();
        });
        panel.Children.Add(line(new Control[] { add }));
        panel.Children.Add(status);
    }

    // Listen for one key press on the matrix and report its row and column.
    private void LearnMatrixKey(PanelDevice d, TextBlock status, Action<int, int> got)
    {
        StopLearn();
        if (string.IsNullOrEmpty(d.BoardName)) { status.Text = "Pick a controller first."; return; }
        if (d.RowPins.Count == 0 || d.ColPins.Count == 0) { status.Text = "Pick the row and column pins first."; return; }
        var hw = Live.Hardware;
        if (!hw.IsConnected(d.BoardName + "/0")) { status.Text = d.BoardName + " is not connected."; return; }
        foreach (var setup in FixedDeviceRouter.SetupLines(d))
            hw.SendLine(d.BoardName, setup);
        // The board and matrix id are captured, so later edits to d do not redirect a learn that
        // is already running.
        string board = d.BoardName;
        int id = d.MatrixId;
        status.Text = "Press the key on the matrix (Escape cancels)...";
        var started = DateTime.UtcNow;
        Action<string, string> onLine = (from, text) =>
        {
            // Hardware events arrive on a background thread; UI work goes
            // through the dispatcher.
            if (!from.Equals(board, StringComparison.OrdinalIgnoreCase)) return;
            if (FixedDeviceRouter.LearnKey(id, text) is not { } rc) return;
            var (row, col) = rc;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // A result posted after a cancel or a timeout finds _learnStop null and is
                // dropped.
                if (_learnStop is null) return;
                StopLearn();
                got(row, col);
                // Rows and columns are zero-based inside the device and one-based in the message:
                // row 0 and column 2 read "row 1, column 3".
                status.Text = $"Learned row {row + 1}, column {col + 1}.";
            });
        };
        hw.LineHeard += onLine;
        // Every 50 ms, the timer pumps the listener unless PumpedWithin(250) reports that
        // something else did, and it ends the learn after 20 seconds.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        timer.Tick += (_, _) =>
        {
            if (!hw.PumpedWithin(250)) hw.PumpListen();
            if (DateTime.UtcNow - started > TimeSpan.FromSeconds(20))
            {
                StopLearn();
                status.Text = "No key was pressed within 20 seconds. Check the row and column pins.";
            }
        };
        timer.Start();
        // The teardown is stored last. Both the timer and the handler check _learnStop, so it must
        // be set for a heard key to count.
        _learnStop = () =>
        {
            timer.Stop();
            hw.LineHeard -= onLine;
        };
    }

    // The guided pin learn: configure the board's pins as inputs, listen to what
    // the firmware reports while the user presses or turns, and assign the pins
    // it names.
    private void StartLearn(PanelDevice d, HwBoardDef def, bool encoder,
                            TextBlock status, Action done)
    {
        StopLearn();
        if (string.IsNullOrEmpty(d.BoardName)) { status.Text = "Pick a controller first."; return; }
        var hw = Live.Hardware;
        if (!hw.IsConnected(d.BoardName + "/0")) { status.Text = d.BoardName + " is not connected."; return; }
        foreach (var p in def.Pins)
            hw.SendLine(d.BoardName, "IN " + p.Gpio);
        var learner = new FixedDeviceRouter.Learner(encoder);
        string board = d.BoardName;
        status.Text = encoder ? "Turn the knob one click clockwise (Escape cancels)..."
                              : "Press the button or flip the switch (Escape cancels)...";
        var started = DateTime.UtcNow;
        DateTime? abDone = null;

        // Stop listening, keep whatever pins were learned, and report.
        void Finish(string text)
        {
            StopLearn();
            if (learner.A is { } a) d.PinA = a;
            if (encoder && learner.B is { } b) d.PinB = b;
            if (encoder && learner.Push is { } push) d.PinPush = push;
            done();
            status.Text = text;
        }

        Action<string, string> onLine = (from, line) =>
        {
            // Hardware events arrive on a background thread; UI work goes
            // through the dispatcher.
            if (!from.Equals(board, StringComparison.OrdinalIgnoreCase)) return;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Lines that arrive after the learn ended, or that Feed does not accept, are
                // ignored.
                if (_learnStop is null || !learner.Feed(line)) return;
                if (!encoder)
                {
                    Finish("Learned pin " + FixedDeviceRouter.Label(def.Name, learner.A!.Value) + ".");
                }
                else if (learner.Push is not null)
                {
                    Finish("Learned A, B and Push.");
                }
                else if (learner.Done && abDone is null)
                {
                    // A turn saw both wires change and no push, which is a
                    // legal encoder. Give Push 6 seconds to show itself before
                    // finishing without one.
                    abDone = DateTime.UtcNow;
                    status.Text = "A and B learned. Press the knob now to learn Push (optional)...";
                }
            });
        };
        hw.LineHeard += onLine;
        // Heard lines only flow while something is pumping the listener, so pump
        // from here while the learn runs, unless something else already is.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        timer.Tick += (_, _) =>
        {
            if (!hw.PumpedWithin(250)) hw.PumpListen();
            // Once the grace period has run, the learn finishes without Push.
            if (abDone is { } t && DateTime.UtcNow - t > TimeSpan.FromSeconds(6))
            { Finish("Learned A and B (no Push)."); return; }
            // The 20-second limit applies only before A and B are done; the message tells whether
            // no pin changed or only pin A was found.
            if (abDone is null && DateTime.UtcNow - started > TimeSpan.FromSeconds(20))
                Finish(learner.A is null ? "Nothing changed within 20 seconds." : "Only one pin changed. Check the wiring and try again.");
        };
        timer.Start();
        // Set after the timer starts; Finish and StopLearn rely on this teardown to stop the timer
        // and detach the handler.
        _learnStop = () =>
        {
            timer.Stop();
            hw.LineHeard -= onLine;
        };
    }

    /// <summary>
    /// Lays the given controls out left to right with fixed spacing.
    /// </summary>
    private static StackPanel Line(params Control[] items)
    {
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }

    /// <summary>
    /// The small, vertically centred caption used in front of pin combos.
    /// </summary>
    private static TextBlock Lbl(string s) =>
        new() { Text = s, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, FontSize = 12 };
}
