/*
 * Shows a dialog where the user picks a serial port and a firmware image and flashes it, while the
 * host app gives up the port for the duration through caller-supplied hold and release delegates.
 * Port listing, status text, checking and plug-in detection are handed to PortPicker, and each
 * call is made with _port. Two pieces of state gate every action: _busy is set while a flash runs,
 * and _detecting is non-null while plug-in detection waits. Flash runs its checks, then hold, a
 * port-open test, an optional backup and the write, and its finally block always re-enables the
 * controls.
 */
namespace InstrumentStudio.Desktop.Views;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Ui;

/// <summary>
/// Update controller firmware: pick the controller's USB port and the firmware .bin, then flash it.
/// Studio hands over its own USB connection to the controller first and takes it back afterwards.
/// A firmware image is offered when one can be found.
/// </summary>
public sealed class FlashFirmwareWindow : Window
{
    /// <summary>
    /// Passed to PortPicker.DetectPlugIn as the wait limit; the countdown callback in Detect shows
    /// the seconds still left.
    /// </summary>
    public static readonly TimeSpan DetectTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Plain-language steps, plus how to identify the right port.
    /// </summary>
    public const string Instructions =
        "1. Connect the controller to this computer with a USB cable.\n"
        + "2. Pick the controller's USB port below.\n"
        + "3. Choose the firmware file (.bin). The Studio ESP32 firmware is chosen when it is available.\n"
        + "4. A backup of the firmware now on the controller is offered first, so it can be put back later with Restore firmware.\n"
        + "5. Press Flash. Do not unplug the controller until the log says it has finished (about a minute).\n"
        + "6. The controller restarts and reconnects on its own.\n\n"
        + "Studio asks each USB port whether it runs Studio firmware; a port that answers is marked Studio controller. Other USB ports are checked for an ESP32 chip and shown with its type and ID (for example ESP32 (A0:A3:B3:28:93:22)); this check briefly restarts the controller. A port marked \"not an ESP32\" is some other device.\n\n"
        + "Not sure which port? Press Detect by plugging in, then plug the controller in (or unplug it and plug it back in). The port that appears is selected. A port that appears while this window is open is suggested too.\n\n"
        + "If the controller will not connect, hold its BOOT button while flashing starts, and release it once writing begins.";

    private readonly ComboBox _port = new() { MinWidth = 420 };
    private readonly TextBlock _portStatus = new() { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Opacity = 0.75 };
    private readonly TextBox _file = new() { Watermark = "Firmware file (.bin)" };
    private readonly CheckBox _backup = new() { Content = "Back up the controller's current firmware first (recommended)", IsChecked = true };
    private readonly TextBox _log = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 180, FontFamily = new("Consolas,Menlo,monospace"), FontSize = 12 };
    private readonly TextBlock _result = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = Avalonia.Media.FontWeight.Bold };
    private readonly Button _flash = new() { Content = "Flash", Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#C0392B")), Foreground = Avalonia.Media.Brushes.White };
    private readonly Button _close = new() { Content = "Close", IsCancel = true };
    private readonly Button _detect = new() { Content = "Detect by plugging in…" };
    public ComboBox PortBox => _port;
    /// <summary>
    /// Called on a thread-pool thread with the port name; a false result means the app could not
    /// let go of the port, and the flash stops before anything is written.
    /// </summary>
    private readonly Func<string, bool> _hold;
    /// <summary>
    /// Called from Flash's finally block only when _hold returned true, so the app gets the port
    /// back even after a failed backup or flash.
    /// </summary>
    private readonly Action<string> _release;
    /// <summary>
    /// Non-null only while Detect is waiting. It also serves as the in-progress flag that Refresh
    /// and Flash check, and it turns the Detect button into a cancel toggle.
    /// </summary>
    private CancellationTokenSource? _detecting;
    /// <summary>
    /// True from the moment Flash passes its checks until its finally block runs; while set,
    /// closing, Detect, Refresh and the port check on open are all refused.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Uses a hold that always succeeds, a release that does nothing, and no port or controller
    /// context.
    /// </summary>
    public FlashFirmwareWindow() : this(_ => true, _ => { }, Array.Empty<string>(), null) { }

    public FlashFirmwareWindow(Func<string, bool> hold, Action<string> release, IReadOnlyList<string> ports, string? selectedPort, string? controller = null, string? controllerPort = null)
    {
        _hold = hold;
        _release = release;
        PortPicker.SetContext(_port, controller, controllerPort);
        Title = "Flash firmware";
        Width = 620;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        PortPicker.SetUserPick(_port, selectedPort);
        PortPicker.SetStatus(_port, _portStatus);
        PortPicker.SetIdentify(_port, true);
        PortPicker.Fill(_port);
        // The port check starts once the window is shown and is skipped if a flash is already
        // running.
        Opened += async (_, _) => { if (!_busy) await PortPicker.Check(_port); };
        // When no image is found the box is left empty, and Flash then reports the error from
        // CheckFirmwareImage.
        _file.Text = FirmwareBackup.FindFirmwareImage() ?? "";

        var refresh = new Button { Content = "Refresh" };
        refresh.Click += (_, _) => RefreshPorts();

        _detect.Click += async (_, _) => await Detect();
        // Cancels a pending detection so DetectPlugIn stops waiting after the window is gone.
        Closed += (_, _) => _detecting?.Cancel();

        var browse = new Button { Content = "Browse…" };
        browse.Click += async (_, _) => await Browse();

        _flash.Click += async (_, _) => await Flash();
        _close.Click += (_, _) => Close();
        // Blocks every way of closing, including Escape through the IsCancel button, while a flash
        // is in progress.
        Closing += (_, e) => { if (_busy) e.Cancel = true; };

        // The USB port row is full width so long serial names are readable; Refresh and Detect sit beside it.
        var portRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        // Overrides the MinWidth of 420 set in the field initializer so the star column controls
        // the width.
        _port.MinWidth = 0;
        _port.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        refresh.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        _detect.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        portRow.Children.Add(_port);
        Grid.SetColumn(refresh, 1); portRow.Children.Add(refresh);
        Grid.SetColumn(_detect, 2); portRow.Children.Add(_detect);

        _file.MinWidth = 0;
        _file.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        var fileRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        fileRow.Children.Add(_file);
        browse.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        Grid.SetColumn(browse, 1); fileRow.Children.Add(browse);

        var stack = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 10 };
        stack.Children.Add(new SelectableTextBlock { Text = "HOW TO FLASH", FontWeight = Avalonia.Media.FontWeight.Bold });
        stack.Children.Add(new SelectableTextBlock { Text = Instructions, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        stack.Children.Add(new SelectableTextBlock { Text = "USB port" });
        stack.Children.Add(portRow);
        stack.Children.Add(_portStatus);
        stack.Children.Add(new SelectableTextBlock { Text = "Firmware file" });
        stack.Children.Add(fileRow);
        stack.Children.Add(_backup);
        stack.Children.Add(new SelectableTextBlock { Text = "Everything on the controller is replaced by the chosen firmware.", Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#E0B04F")), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        stack.Children.Add(_log);
        stack.Children.Add(_result);
        stack.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Children = { _close, _flash },
        });
        Content = stack;
    }

    private async void RefreshPorts()
    {
        // Ignored while flashing or detecting, so the port list cannot change under either
        // operation.
        if (!_busy && _detecting is null) await PortPicker.Check(_port);
    }

    /// <summary>
    /// The plain way to find the port: press Detect, then plug the controller in (or unplug it and
    /// plug it back in). The port that appears is selected. Pressing again cancels.
    /// </summary>
    private async Task Detect()
    {
        // A second press only cancels; the first Detect call's finally block then restores the
        // button and clears the state.
        if (_detecting is not null) { _detecting.Cancel(); return; }
        if (_busy) return;
        _detecting = new();
        _detect.Content = "Cancel";
        _result.Text = "";
        try
        {
            // Returns the name of the port that appeared, or null on timeout or cancellation.
            string? port = await PortPicker.DetectPlugIn(_port, DetectTimeout, _detecting.Token, left => _portStatus.Text = $"Plug in the controller now (or unplug it and plug it back in)… {left} s");
            _portStatus.Text = "";
            // A null port after cancellation means the user pressed Cancel or closed the window,
            // so no message is shown; a null port without cancellation means the timeout passed.
            _result.Text = port is not null ? $"Found the controller on {port}." : _detecting.IsCancellationRequested ? "" : "No new port appeared. Check the USB cable (some cables only charge) and try again.";
        }
        finally
        {
            // Cleared here so the next press starts a new detection and Flash and Refresh see that
            // no detection is running.
            _detecting.Dispose();
            _detecting = null;
            _detect.Content = "Detect by plugging in…";
        }
    }

    private async Task Browse()
    {
        // Open where the firmware file is; the default firmware folder otherwise.
        string? current = _file.Text;
        // For example, with the text C:\fw\a.bin and C:\fw present, the picker opens in C:\fw;
        // blank text or a missing folder falls back to FirmwareBackup.DefaultFolder().
        string? directory = !string.IsNullOrWhiteSpace(current) && Path.GetDirectoryName(current) is { } folder && Directory.Exists(folder) ? folder : FirmwareBackup.DefaultFolder();
        Avalonia.Platform.Storage.IStorageFolder? start = null;
        try
        {
            // Any failure here leaves start null, and the picker then uses its own default
            // location.
            if (Directory.Exists(directory)) start = await StorageProvider.TryGetFolderFromPathAsync(new Uri(directory));
        }
        catch { /* Not critical, just the dialog's default start folder. */ }

        var files = await StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "Choose a firmware file",
            AllowMultiple = false,
            SuggestedStartLocation = start,
            FileTypeFilter = [new("Firmware image") { Patterns = ["*.bin"] }],
        });
        // TryGetLocalPath returns null for items that have no local path; the text then stays as
        // it was.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path) _file.Text = path;
    }

    private void Log(string line)
    {
        // FirmwareBackup calls Log during its work, so each line is posted to the UI thread, and
        // the caret moves to the end to keep the newest line in view.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _log.Text += line + "\n";
            _log.CaretIndex = _log.Text?.Length ?? 0;
        });
    }

    private async Task Flash()
    {
        // The checks below return before any state changes, so a refused press leaves the window
        // exactly as it was.
        if (_busy) return;
        _result.Text = "";
        if (_detecting is not null)
        {
            _result.Text = "Still waiting for the controller to be plugged in. Press Cancel first.";
            return;
        }
        if (PortPicker.IsChecking(_port))
        {
            _result.Text = "Still checking the ports. Try again in a moment.";
            return;
        }
        if (_port.SelectedItem is not string port) { _result.Text = "Pick the controller's USB port first."; return; }
        // Surrounding spaces are trimmed, and a non-null result from CheckFirmwareImage is a
        // message for the user.
        string? imagePath = _file.Text?.Trim();
        string? imageError = FirmwareBackup.CheckFirmwareImage(imagePath);
        if (imageError is not null) { _result.Text = imageError; return; }

        // Everything locked here is unlocked in the finally block, however the try block ends.
        _busy = true;
        _flash.IsEnabled = false;
        _close.IsEnabled = false;
        _port.IsEnabled = false;
        _detect.IsEnabled = false;
        // Stops PortPicker's own port activity while the port is in use for flashing.
        PortPicker.SetPaused(_port, true);
        // Record how far the flash got, so the finally block knows whether to release the port and
        // log the reconnect.
        bool released = false;
        bool flashed = false;
        try
        {
            Log($"Releasing {port} from Studio while flashing...");
            // Runs on a worker thread so a slow handover does not freeze the window.
            bool handedOver = await Task.Run(() => _hold(port));
            // Returning here still runs the finally block; released is still false, so _release is
            // not called.
            if (!handedOver) { _result.Text = PortSafety.BusyMessage(port); return; }
            released = true;
            // Prove the port really is ours before writing; keep trying a few seconds because
            // releasing can still be finishing.
            if (!await PortSafety.CanOpenAsync(port, TimeSpan.FromSeconds(3))) { _result.Text = PortSafety.BusyMessage(port); return; }
            if (_backup.IsChecked == true)
            {
                // Saving the firmware running now makes it recoverable.
                if (await FirmwareBackup.BackupAsync("ESP32", port, Log) is null)
                { _result.Text = "The backup did not finish, so nothing was flashed. Untick the backup box to flash without one."; return; }
            }
            // imagePath has already been accepted by CheckFirmwareImage above.
            bool ok = await FirmwareBackup.FlashImageAsync(port, imagePath!, Log);
            flashed = ok;
            // Only a successful write is recorded with PortPicker.
            if (flashed) PortPicker.RememberFlash(_port, port);
            _result.Text = ok ? "Done. The controller restarts and reconnects on its own." : "Flash failed. See the log above. If the controller will not connect, hold BOOT while flashing starts.";
        }
        catch (Exception ex) { _result.Text = $"Failed: {ex.Message}"; }
        finally
        {
            // Runs after success, failure or an exception, as long as the handover succeeded.
            if (released)
            {
                _release(port);
                if (flashed) Log($"Studio is reconnecting to {port}.");
            }
            _busy = false;
            _flash.IsEnabled = true;
            _close.IsEnabled = true;
            _port.IsEnabled = true;
            _detect.IsEnabled = true;
            PortPicker.SetPaused(_port, false);
        }
    }
}
