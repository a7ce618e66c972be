namespace InstrumentStudio.Desktop.Views;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Ui;

/// <summary>
/// Hardware wiring management: channel rows and their controller matches, pin conflicts,
/// controller profiles and their pin configs, ports, and firmware tools.
/// </summary>
public partial class MainWindow {
    // ---- wiring management ---------------------------------------------------

    /// <summary>Rebuilds the routing table: the instrument's expected hardware channels.</summary>
    private void HwChannels() {
        HwChannelRows.Children.Clear();
        // the hardware channels = each assigned controller + channel, and each directly
        // identified controller with a channel
        var keep = _assign.Assignments.Where(a => _decls.Any(d => d.Name == a.Name) && HwBoards.Find(a.Board) != null)
                                      .Select(a => HwAssignmentSet.ChannelKey(a.Board, a.Channel))
            .Concat(_directIds.Where(d => d.Ref.Channel.Length > 0)
                              .Select(d => HwAssignmentSet.ChannelKey(d.Ref.Board.Name, d.Ref.Channel)));
        var added = AddedDevices.Load();
        var channels = HwChannelList.Keys(keep, _assign.Devices.Keys, added);
        if (channels.Count == 0)
        {
            HwChannelRows.Children.Add(new TextBlock
            {
                Classes = { "hint" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Text = "No channels yet. Add one below, or choose a controller for a function.",
            });
        }
        foreach (var key in channels)
        {
            var parts = key.Split('|');
            var choices = new List<string> { AnyBoard };
            choices.AddRange(KnownDevices());
            _assign.Devices.TryGetValue(key, out var mapped);
            if (!string.IsNullOrWhiteSpace(mapped) && !choices.Contains(mapped)) choices.Add(mapped);
                  var holder = new ComboBox { ItemsSource = choices, SelectedItem = string.IsNullOrWhiteSpace(mapped) ? AnyBoard : mapped, MinWidth = 200 };
                  ToolTip.SetTip(holder, "Edit: the connected controller this controller + channel is matched to.");

            holder.SelectionChanged += (_, _) =>
            {
                var pick = holder.SelectedItem as string;
                if (pick == null || pick == AnyBoard) _assign.Devices.Remove(key);
                else _assign.Devices[key] = pick;
                HwShowConflicts();
            };
            var remove = new Button { Content = "Remove" };
            ToolTip.SetTip(remove, "Removes this channel: its controller match, and the added controller if it was added with Add controller.");

            remove.Click += (_, _) =>
            {
                _assign.Devices.Remove(key);                       // this assignment only: the other channels stay
                var record = HwChannelList.AddedFor(key, AddedDevices.Load());
                if (record != null) AddedDevices.Remove(record.Prefix, record.Channel);
                HwLog.Text += $"Removed {parts[0]}, channel {parts[1]}." +
                    (string.IsNullOrEmpty(_assign.Uuid) ? "" : " Save wiring to keep it.") + "\n";
                HwChannels(); HwShowConflicts();
            };
            HwChannelRows.Children.Add(new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                Children =
                {
                    new TextBlock { Text = $"{parts[0]}, channel {parts[1]}", Width = 260, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                    holder,
                    remove,
                },
            });
        }
        // Add row: controller + channel, always reachable - this is how to add a
        // controller that is not on the instrument's list yet
        var boards = HwBoards.All.Where(b => b.HasChannel).Select(b => b.Name).ToList();
        var boardBox = new ComboBox { ItemsSource = boards, SelectedIndex = 0, MinWidth = 200 };
        var chBox = new ComboBox { ItemsSource = HwBoards.Channels, SelectedIndex = 0, MinWidth = 60 };
        var addChannel = new Button { Content = "Add channel" };
        ToolTip.SetTip(addChannel, "Adds a row for this controller + channel. Then choose which connected controller it is.");

        addChannel.Click += (_, _) =>
        {
            if (boardBox.SelectedItem is not string b || chBox.SelectedItem is not string ch) return;
            var key = HwAssignmentSet.ChannelKey(b, ch);
            if (!_assign.Devices.ContainsKey(key))
                _assign.Devices[key] = VeltevikProtocol.DeviceName(HwBoards.Find(b)?.AmPrefix ?? "", ch);
            HwLog.Text += $"Added {b}, channel {ch}." +
                (string.IsNullOrEmpty(_assign.Uuid) ? " Load an instrument and save wiring to keep it." : " Save wiring to keep it.") + "\n";
            HwChannels(); HwShowConflicts();
        };
        var addDevice = new Button { Content = "Add controller…" };
        ToolTip.SetTip(addDevice, "Sets up a new controller (firmware and channel) and adds it here.");

        addDevice.Click += (s, e) => OnHwAddDevice(s, e);
        HwChannelRows.Children.Add(new WrapPanel
        {
            Margin = new Thickness(0, 4, 0, 0),
            Children =
            {
                boardBox, new TextBlock { Text = "channel", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(6, 0) },
                chBox, addChannel, addDevice,
            },
        });
    }

    /// <summary>Shows the pin conflicts between functions and highlights the pickers involved.</summary>
    private void HwShowConflicts()
    {
        // the wiring as Save wiring would keep it: same mapping, only the
        // assignments of declared functions
        var preview = new HwAssignmentSet
        {
            Uuid = _assign.Uuid,
            Devices = _assign.Devices,
            Assignments = _assign.Assignments.Where(a => _decls.Any(d => d.Name == a.Name)).ToList(),
        };
        var conflicts = preview.Conflicts();
        HwConflictText.IsVisible = conflicts.Count > 0;
        HwConflictText.Text = conflicts.Count == 0 ? "" : "Pin conflict: " + string.Join("\n", conflicts);
        foreach (var row in HwFnRows.Children.OfType<Grid>())
        {
            var name = row.Children.OfType<TextBlock>().FirstOrDefault()?.Text;
            var assn = preview.Assignments.FirstOrDefault(x => x.Name == name);
            foreach (var box in row.Children.OfType<WrapPanel>().SelectMany(w => w.Children.OfType<StackPanel>()).SelectMany(s => s.Children.OfType<ComboBox>()))
            {
                bool inConflict = assn is not null && box.Tag is string nodeKey && preview.InConflict(assn, nodeKey);
                box.BorderBrush = inConflict ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E06C6C")) : null;
                box.BorderThickness = inConflict ? new Thickness(2) : new Thickness(1);
            }
        }
    }

    /// <summary>Saves the instrument's wiring and reports any pin conflicts left.</summary>
    private void OnHwSaveAssign(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_assign.Uuid)) { HwLog.Text = "Load an instrument first."; return; }
        try
        {
            var path = _assign.Save();
            var conflicts = _assign.Conflicts();
            HwLog.Text = "Saved " + path + (conflicts.Count > 0 ? "\nStill has pin conflicts:\n" + string.Join("\n", conflicts) : "") +
                (_vm.IsRunning ? "\nRestart the instrument to apply the new pins." : "\nApplied when the instrument runs.");
        }
        catch (Exception ex) { HwLog.Text = "Could not save: " + ex.Message; }
    }

    /// <summary>Saves the wiring, then sends the controller the pins wired to it.</summary>
    private void OnHwSaveWiring(object? sender, RoutedEventArgs e)
    {
        OnHwSaveAssign(sender, e);
        if (string.IsNullOrEmpty(_assign.Uuid) || (HwLog.Text?.StartsWith("Could not", StringComparison.Ordinal) ?? false))
            return;                                                          // unsaved wiring: do not send it
        var saved = HwLog.Text ?? "";
        if (!HwCollect(out var error)) { HwLog.Text = saved + "\nPins not sent: " + error; return; }
        if (_hw.Pins.Count == 0) { HwLog.Text = saved + "\nNo pins sent: nothing is routed to " + _hw.Device + " (select a controller in step 1)."; return; }
        OnHwSend(sender, e);
        HwLog.Text = saved + "\n" + HwLog.Text;
    }

    // ---- hardware profiles ---------------------------------------------------

    /// <summary>New profile: a blank one named new-device, with the list selection cleared.</summary>
    private void OnHwNew(object? sender, RoutedEventArgs e)
    {
        HwDeviceList.SelectedItem = null;
        HwShow(new HardwareProfile { Device = "new-device" });
    }

    /// <summary>Loads the selected profile into the form.</summary>
    private void OnHwDeviceSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (HwDeviceList.SelectedItem is HwEntry entry) HwShow(entry.Profile);
    }

    /// <summary>Fills the form from a profile.</summary>
    private void HwShow(HardwareProfile p)
    {
        _hw = p;
        _hwSentAs = p.Device;                 // nothing sent under a new name yet: nothing to release
        HwNameBox.Text = p.Device;
        PortPicker.SetContext(HwPortBox, p.Device, p.Port);
        PortPicker.Fill(HwPortBox);
    }

    /// <summary>Scans the ports for the controller.</summary>
    private void OnHwPorts(object? sender, RoutedEventArgs e) => HwPorts();
    /// <summary>Scans USB ports, probes the controller, and reports what each port answered.</summary>
    private async void HwPorts()
    {
        PortPicker.SetContext(HwPortBox, _hw.Device, _hw.Port);
        PortPicker.SetStatus(HwPortBox, HwPortStatus);
        PortPicker.SetIdentify(HwPortBox, true);    // Scan probes
        if (!_hwFwBusy) await PortPicker.Check(HwPortBox);
        else PortPicker.Fill(HwPortBox);
    }

    /// <summary>Copies the form onto the profile. False with a message when something is wrong.</summary>
    private bool HwCollect(out string error)
    {
        error = "";
                  _hw.Device = (HwNameBox.Text ?? "").Trim();
                  _hw.Port = HwPortBox.SelectedItem as string;
                  if (_hw.Device.Length == 0) { error = "Give the controller a name (step 1)."; return false; }
        var assigned = _assign.FirmwareRows(_hw.Device, _hw.Board);
        if (assigned.Count > 0) _hw.Pins = assigned;
        foreach (var pin in _hw.Pins)
            if (pin.CfgLine() == null)
            {
                error = "\"" + pin.Name + "\" uses a pin the Studio firmware cannot take (" + pin.Kind + " " + pin.Pins + "; ESP32 GPIO 0-48).";
                return false;
            }
          return true;
    }

    /// <summary>Saves the controller profile under its name.</summary>
    private void OnHwSave(object? sender, RoutedEventArgs e)
    {
        if (!HwCollect(out var error)) { HwLog.Text = error; return; }
        try { HwLog.Text = "Saved " + _hw.Save() + "\n" + string.Join("\n", _hw.CfgLines()); }
        catch (Exception ex) { HwLog.Text = "Could not save: " + ex.Message; }
    }

    /// <summary>Sends the controller the pin lines routed to it.</summary>
    private void OnHwSend(object? sender, RoutedEventArgs e)
    {
        if (!HwCollect(out var error)) { HwLog.Text = error; return; }
        if (_hw.Pins.Count == 0)
        {
            HwLog.Text = "No buttons, switches or dials are routed to " + _hw.Device + ". Pick ESP32 controllers above, or map their channel to this device.";
            return;
        }
        try
        {
            // was renamed: release the old local entry once the device accepts the new config
            // (never on failure: the old entry is then the only name the device has)
            Live.Hardware.PushConfig(_hw.Device, _hw.CfgLines(), _hwSentAs, _hw.Port);
            _hwSentAs = _hw.Device;        // the next rename releases exactly this one
            HwLog.Text = "Sent " + _hw.CfgLines().Count + " pin lines to " + _hw.Device + ":\n" + string.Join("\n", _hw.CfgLines());
        }
        catch (Exception ex) { HwLog.Text = "Could not send: " + ex.Message; }
    }

    /// <summary>Add controller: opens the setup dialog, logs what it added, then refreshes the list.</summary>
    private async void OnHwAddDevice(object? sender, RoutedEventArgs e)
    {
        var dialog = new AddDeviceWindow(PortBroker.HoldForFlash, () => Live.Hardware.UsbControllerPorts());
        await dialog.ShowDialog(this);
        var done = dialog.Result;
        if (done != null)
            HwLog.Text += "Added " + done.DeviceName + " (" + done.Board + ", channel " + done.Channel + ").\n";
        HwRefresh();
    }

    /// <summary>Opens the Bluetooth controller scan, then refreshes the list.</summary>
    private async void OnHwBluetooth(object? sender, RoutedEventArgs e)
    {
        await new BleScanWindow(Live.Hardware).ShowDialog(this);
        HwRefresh();
    }

    // ---- tab: flashing firmware and its tools ---------------------------------

    /// <summary>Checks the host tools for firmware work.</summary>
    private void OnHwCheckTools(object? sender, RoutedEventArgs e) => HwCheckTools();

    /// <summary>Opens the bridge app page in the browser.</summary>
    private void OnBridgeAppLink(object? sender, RoutedEventArgs e)
    {
        var page = InstrumentStudio.Core.FlightPlans.FlightPlanBridgeLinks.Url;
        if (page == null) return;
        try { Process.Start(new ProcessStartInfo { FileName = page, UseShellExecute = true }); }
        catch (Exception ex) { OutputBox.Text += "Could not open " + InstrumentStudio.Core.FlightPlans.FlightPlanBridgeLinks.Url + ": " + ex.Message + "\n"; }
    }

    /// <summary>Opens the download page of each host tool, then checks the tools again.</summary>
            private void OnHwGetTools(object? sender, RoutedEventArgs e)
    {
        var msg = new List<string>();
        foreach (var (tool, page) in FirmwareTools.GetToolsPages())
        {
            try { Process.Start(new ProcessStartInfo { FileName = page, UseShellExecute = true }); msg.Add("Opened the " + tool + " download page: " + page); }
            catch (Exception ex) { msg.Add("Could not open the " + tool + " page (" + ex.Message + "). Open it yourself: " + page); }
        }
        msg.Add("Install what you need from those pages, then press Check tools. Studio does not download or install anything.");
        HwLog.Text = string.Join("\n", msg);
        HwCheckTools();
    }

    /// <summary>Writes a line to the hardware tab log, from any thread.</summary>
    private void HwFwLog(string line) => Avalonia.Threading.Dispatcher.UIThread.Post(() => { HwLog.Text += line + "\n"; HwLog.CaretIndex = HwLog.Text?.Length ?? 0; });

    /// <summary>Runs work on the chosen port while holding it; reports why when it cannot.</summary>
    private async Task HwOnPort(Func<string, Task> work)
    {
        if (_hwFwBusy) return;                       // a job is already in progress
        var chosen = HwPortBox.SelectedItem;
        var port = chosen as string;
              if (port == null) { HwFwLog("Choose the controller's USB port first."); return; }
        _hwFwBusy = true;
        PortPicker.SetPaused(HwPortBox, true);
        bool held = false;
        try
        {
            // take the shared port from whoever holds it before working on it
            if (!await Task.Run(() => PortBroker.HoldForFlash(port)))
            { HwFwLog(PortSafety.BusyMessage(port)); return; }
            held = true;
            if (!await PortSafety.CanOpenAsync(port, TimeSpan.FromSeconds(3)))
                { HwFwLog(PortSafety.BusyMessage(port)); return; }
            await work(port);
        }
        catch (Exception ex) { HwFwLog("Failed: " + ex.Message); }
        finally
        {
            if (held) PortBroker.Release(port);
            _hwFwBusy = false;
            PortPicker.SetPaused(HwPortBox, false);
        }
    }

    /// <summary>Backs up the firmware of the controller on the chosen port.</summary>
    private async void OnHwBackupFirmware(object? sender, RoutedEventArgs e)
        => await HwOnPort(port => FirmwareBackup.BackupAsync("ESP32", port, HwFwLog));

    /// <summary>Opens the flash firmware dialog with the offered ports, then refreshes the list.</summary>
    private async void OnHwFlashFirmware(object? sender, RoutedEventArgs e)
    {
        if (_hwFwBusy) return;
        var offered = HwPortBox.ItemsSource as IEnumerable<string>;
        var ports = offered != null ? offered.ToList() : new List<string>();
        _hwFwBusy = true;
        try
        { await new FlashFirmwareWindow(PortBroker.HoldForFlash, PortBroker.Release, ports, PortPicker.UserPick(HwPortBox), _hw.Device, _hw.Port).ShowDialog(this); }
        finally { _hwFwBusy = false; }
        HwRefresh();
    }

    /// <summary>Shows the host tools report, coloured by its tone.</summary>
    private void HwCheckTools()
    {
        var (tone, text) = FirmwareTools.Report();
        HwToolsText.Text = text;
        ToolTip.SetTip(HwToolsText, FirmwareTips.For(text));
        HwToolsText.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(StatusTones.Color(tone)));
    }

    private static void HwTone(TextBox box, string text) =>
        box.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(StatusTones.Color(StatusTones.Of(text))));
}
