/*
 * Lists Bluetooth LE controllers found by a scan, lets the user connect one through the hardware
 * bus or forget a remembered one, and shows remembered devices with a live state label. Opening
 * the window fills the remembered list, starts a one-second refresh timer, checks that a transport
 * exists and the radio is available, then starts a scan. Closing cancels any running scan and
 * stops the timer. Connect and Forget look up the device by the selected row index in backing
 * lists that are built in the same order as the labels shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using InstrumentStudio.Core;

namespace InstrumentStudio.Ui;

/// <summary>Pairing screen for Bluetooth LE controllers: scan, connect, remembered ones (firmware 5).</summary>
public sealed class BleScanWindow : Window
{
    private static readonly Avalonia.Media.IBrush Bg = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1B1E24"));

    private readonly HardwareBus _bus;
    private readonly TextBlock _status = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Opacity = 0.8 };
    private readonly ListBox _found = new() { MinHeight = 120 };
    private readonly ListBox _saved = new() { MinHeight = 90 };
    private readonly Button _scan = new() { Content = "Scan" };
    private readonly Button _connect = new() { Content = "Connect", IsEnabled = false };
    private readonly Button _forget = new() { Content = "Forget", IsEnabled = false };
    /// <summary>
    /// Drives ShowSaved once a second, only between Opened and Closing, so connection state and
    /// help text stay current.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Token source for the scan in progress; a new scan or closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// Index-aligned with the labels in _found, which is what lets Connect map a selected row back
    /// to a device.
    /// </summary>
    private List<BleDeviceInfo> _foundItems = [];
    private List<BleDeviceInfo> _savedItems = [];
    /// <summary>
    /// True only while the status line holds help text from ShowSaved, so clearing it later never
    /// wipes a scan summary or connect message.
    /// </summary>
    private bool _showingHelp;

    public BleScanWindow(HardwareBus bus)
    {
        _bus = bus;
        Title = "Bluetooth controllers";
        Width = 480;
        Height = 520;
        SizeToContent = SizeToContent.Height; // the status line at the bottom stays on screen
        Background = Bg;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _scan.Click += async (_, _) => await Scan();
        _connect.Click += (_, _) => Connect();
        _forget.Click += (_, _) => Forget();
        // Selection only enables the buttons; Connect and Forget still check the index because the
        // lists can be replaced after selection.
        _found.SelectionChanged += (_, _) => _connect.IsEnabled = _found.SelectedIndex >= 0;
        _saved.SelectionChanged += (_, _) => _forget.IsEnabled = _saved.SelectedIndex >= 0;

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(14),
            Spacing = 8,
            Children =
            {
                new SelectableTextBlock
                {
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Text = "Bluetooth LE controllers (ESP32 / S3 / C3 with Studio firmware 5 or later) show up here. Power the controller, Scan, pick it and Connect. Studio remembers it and reconnects on its own; no pairing in system settings. USB wins when both are connected.",
                },
                new SelectableTextBlock
                {
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Opacity = 0.8,
                    Text = "Tips: plug a USB Bluetooth adapter into a USB 3 port, not a front-panel port, an older USB 2 port or a hub. Don't pair the controller in Windows settings; Studio connects without pairing.",
                },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _scan } },
                new SelectableTextBlock { Text = "Found", FontWeight = Avalonia.Media.FontWeight.SemiBold },
                _found,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _connect } },
                new SelectableTextBlock { Text = "Remembered", FontWeight = Avalonia.Media.FontWeight.SemiBold },
                _saved,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _forget } },
                _status,
            },
        };

        _tick.Tick += (_, _) => ShowSaved();
        Opened += async (_, _) =>
        {
            ShowSaved();
            _tick.Start();
            // With no transport, scanning is disabled but the remembered list and its timer still
            // run.
            if (Ble.Transport is null)
            {
                _status.Text = "Bluetooth LE is not available in this build of Studio on this system.";
                _scan.IsEnabled = false;
                return;
            }
            // The Scan button stays enabled here, so the user can retry after turning Bluetooth
            // on.
            if (!await Ble.Transport.AvailableAsync())
            {
                _status.Text = "Bluetooth is off or this computer has no Bluetooth radio.";
                return;
            }
            await Scan();
        };
        Closing += (_, _) =>
        {
            _cancel?.Cancel();
            _tick.Stop();
        };
    }

    private async Task Scan()
    {
        if (Ble.Transport is not { } transport) return;
        // Cancels an earlier scan still running; that call ends in the OperationCanceledException
        // catch below without touching the lists.
        _cancel?.Cancel();
        _cancel = new CancellationTokenSource();
        _scan.IsEnabled = false;
        _status.Text = "Scanning for 6 s...";
        try
        {
            // Runs the six-second scan off the UI thread; the code after the await updates
            // controls.
            var found = await Task.Run(() => transport.ScanAsync(TimeSpan.FromSeconds(6), _cancel.Token));
            _foundItems = found.ToList();
            var connected = _bus.BleStore.All().Where(d => _bus.BleConnected(d.Id)).ToList();
            // Drops devices already connected, comparing ids case-insensitively: if A and B are
            // found and A is connected, only B is listed.
            _foundItems = _foundItems.Where(f => !connected.Any(c => c.Id.Equals(f.Id, StringComparison.OrdinalIgnoreCase))).ToList();
            _found.ItemsSource = _foundItems.Select(d => Ble.FoundLabel(d.Name, d.Id)).ToList();
            // The count passed is after filtering, so it excludes connected devices.
            _status.Text = BleLog.ScanSummary(_foundItems.Count, connected.Select(d => Ble.DisplayName(d.Name, d.Id)).ToList());
            // The status now holds the summary, so a later ShowSaved with no help leaves it in
            // place.
            _showingHelp = false;
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { _status.Text = "Scan failed: " + e.Message; }
        finally { _scan.IsEnabled = true; }
    }

    private void Connect()
    {
        if (_found.SelectedIndex < 0 || _found.SelectedIndex >= _foundItems.Count) return;
        var pick = _foundItems[_found.SelectedIndex];
        _bus.AddBle(pick);
        _status.Text = "Connecting to " + Ble.DisplayName(pick.Name, pick.Id) + "... it shows as connected below within a few seconds.";
        // Refreshes at once so the new device appears without waiting for the next tick.
        ShowSaved();
    }

    private void Forget()
    {
        if (_saved.SelectedIndex < 0 || _saved.SelectedIndex >= _savedItems.Count) return;
        var pick = _savedItems[_saved.SelectedIndex];
        _bus.ForgetBle(pick.Id);
        _status.Text = "Forgot " + Ble.DisplayName(pick.Name, pick.Id) + ".";
        ShowSaved();
    }

    /// <summary>Fills the "remembered" list with name + live state and shows any help text.</summary>
    private void ShowSaved()
    {
        // Reassigning ItemsSource can drop the selection, so the index is kept and restored if
        // still in range. It restores by position, not by device.
        var kept = _saved.SelectedIndex;
        _savedItems = _bus.BleStore.All().ToList();
        var now = DateTime.UtcNow;
        _saved.ItemsSource = _savedItems
            .Select(d => Ble.DisplayName(d.Name, d.Id) + BleLog.Label(_bus.BleConnected(d.Id), _bus.BleStatusOf(d.Id), now))
            .ToList();
        // Only the first device with non-null help is shown; help for later devices waits until
        // the earlier one has none.
        var help = _savedItems
            .Select(d => BleLog.Help(Ble.DisplayName(d.Name, d.Id), _bus.BleConnected(d.Id), _bus.BleStatusOf(d.Id), now))
            .FirstOrDefault(h => h is not null);
        if (help is not null) { _status.Text = help; _showingHelp = true; }
        else if (_showingHelp) { _status.Text = ""; _showingHelp = false; }
        if (kept >= 0 && kept < _savedItems.Count) _saved.SelectedIndex = kept;
    }
}
