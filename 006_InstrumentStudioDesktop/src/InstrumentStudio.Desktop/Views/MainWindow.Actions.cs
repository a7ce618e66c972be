using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Ui;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow : Window
{
    // Puts the output box on the clipboard and briefly confirms it on the button.
    private async void CopyOutputClick(object? sender, RoutedEventArgs _)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null) return;
        await clipboard.SetTextAsync(OutputBox.Text ?? "");
        if (sender is Button button)
        {
            button.Content = "Copied";
            await Task.Delay(1200);
            button.Content = "Copy output";
        }
    }

    // The LAN addresses in their own window, so they're easy to read off from
    // somewhere else (a phone, an iPad) when pairing a remote.
    private async void LanButtonClick(object? sender, RoutedEventArgs _)
    {
        var addresses = TrayAbout.LanAddresses();
        var text = TrayAbout.LanLine(addresses);

        var dlg = new Window
        {
            Title = "This computer's address",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#1B1E24"), 1),
        };

        var copy = new Button { Content = "Copy", MinWidth = 80 };
        copy.Click += async (_, _) =>
        {
            var paste = string.Join(Environment.NewLine, addresses);
            if (paste.Length == 0) paste = text;
            var clipboard = dlg.Clipboard;
            if (clipboard != null)
                await clipboard.SetTextAsync(paste);
            copy.Content = "Copied";
        };
        var close = new Button { Content = "OK", MinWidth = 80 };
        close.Click += (_, _) => dlg.Close();

        dlg.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(18),
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = "Type one of these into Simulation Panel.",
                    Foreground = new SolidColorBrush(Color.Parse("#8A8F99"), 1),
                    TextWrapping = TextWrapping.Wrap,
                },
                new SelectableTextBlock
                {
                    Text = text,
                    FontSize = 16,
                    Foreground = new SolidColorBrush(Color.Parse("#E6E9EF"), 1),
                    TextWrapping = TextWrapping.Wrap,
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { copy, close },
                },
            },
        };

        await dlg.ShowDialog(this);
    }

    // Restore puts firmware back on a board that couldn't otherwise be reached:
    // a new board, or one that won't answer on the network.
    private async void HwRestoreClick(object? sender, RoutedEventArgs _)
    {
        if (HwPortBox.SelectedItem is not string port)
        {
            HwFwLog("Choose the controller's USB port first.");
            return;
        }

        // Backups land in the default folder, so the picker opens there.
        var folder = FirmwareBackup.DefaultFolder();
        Directory.CreateDirectory(folder);

        var provider = StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = "Choose a firmware backup",
            AllowMultiple = false,
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(new Uri(folder)),
            FileTypeFilter = new[] { new FilePickerFileType("Firmware backup") { Patterns = new[] { "*.bin" } } },
        };
        var picked = await provider.OpenFilePickerAsync(options);
        var restoreFile = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        if (restoreFile is null) return;

        // A file that can't be a firmware backup is refused before anything is
        // written: Restore writes it over the board and cannot undo it.
        var problem = FirmwareBackup.CheckRestoreFile(restoreFile);
        if (problem is not null) { HwFwLog(problem); return; }

        var sidecar = FirmwareBackup.ReadSidecar(restoreFile);
        var detail = sidecar is null
            ? ""
            : $"\n\nBacked up {sidecar.Date} from {sidecar.Chip} ({sidecar.Mac}).";

        var ok = false;
        var box = new Window
        {
            Title = "Restore firmware",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var restore = new Button { Content = "Restore", Classes = { "danger" }, Background = new SolidColorBrush(Color.Parse("#C0392B"), 1), Foreground = Brushes.White };
        box.Styles.AddRange(AddDeviceWindow.DangerStyles());
        var cancel = new Button { Content = "Cancel", IsDefault = true, IsCancel = true };
        restore.Click += (_, _) => { ok = true; box.Close(); };
        cancel.Click += (_, _) => box.Close();
        box.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = $"Restore {Path.GetFileName(restoreFile)} to the controller on {port}?{detail}"
                           + "\n\nEverything on the controller is replaced by the backup.",
                    TextWrapping = TextWrapping.Wrap,
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, restore },
                },
            },
        };
        await box.ShowDialog(this);
        if (!ok) { HwFwLog("Cancelled. Nothing was written."); return; }

        await HwOnPort(async boardPort =>
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                if (await FirmwareBackup.RestoreAsync(boardPort, restoreFile, HwFwLog))
                    HwFwLog($"Done in {sw.Elapsed.TotalSeconds:0.0}s. The controller has been rebooted.");
            }
            catch (Exception ex)
            {
                HwFwLog($"Restore failed: {ex.Message}");
            }
        });
    }

#if false
    // Runs the data check or download for an instrument. A check that isn't
    // manual runs in the background and stays quiet except for real updates.
    private async Task CheckDataAsync(string uuid, bool manual)
    {
        if (_dataBusy) return;
        _dataBusy = true;
        _dataAutoChecked.Add(uuid);
        _dataCts?.Dispose();
        _dataCts = new CancellationTokenSource();
        var ct = _dataCts.Token;

        var onScreen = string.Equals(_dataUuid, uuid, StringComparison.OrdinalIgnoreCase);
        GetDataButton.IsEnabled = false;
        if (CancelDataButton is not null) CancelDataButton.IsVisible = true;
        if (onScreen)
        {
            DataProgressBar.IsVisible = true;
            DataProgressBar.IsIndeterminate = true;
            DataResultText.Text = manual ? "Checking the store…" : "Checking the store for data in the background…";
        }

        // The worker fires progress off the UI thread, so marshalling is the
        // recipient's job. IProgress does exactly that.
        var progress = new Progress<DataProgress>(p =>
        {
            DataProgressBar.IsIndeterminate = double.IsNaN(p.Fraction);
            if (!double.IsNaN(p.Fraction))
                DataProgressBar.Value = p.Fraction * 100;
            var line = string.IsNullOrWhiteSpace(p.Detail)
                ? p.Message
                : $"{p.Message}: {p.Detail}";
            DataResultText.Text = line;
            BundleLog(line);
        });

        IReadOnlyList<DataUpdateResult> results;
        try
        {
            results = await Task.Run(() => BundleDataUpdater.RunAllAsync(
                InstrumentDataCatalog.Requirements(uuid), progress, ct), ct);
        }
        catch (OperationCanceledException)
        {
            results = new[]
            {
                new DataUpdateResult(DataUpdateState.Cancelled, null, null,
                    "Data download cancelled. Partial files were kept.", null),
            };
        }
        catch (Exception ex)
        {
            results = new[]
            {
                new DataUpdateResult(DataUpdateState.Failed, null, null,
                    $"Data check failed: {ex.Message}", null),
            };
        }

        _dataBusy = false;
        _dataCts?.Dispose();
        _dataCts = null;
        DataProgressBar.IsVisible = false;
        if (CancelDataButton is not null) CancelDataButton.IsVisible = false;

        var updated = results.Any(r => r.State == DataUpdateState.Updated);
        var missing = results.FirstOrDefault(r => r.State == DataUpdateState.Missing);
        if (string.Equals(_dataUuid, uuid, StringComparison.OrdinalIgnoreCase))
        {
            _lockedDataBuy = missing?.BuyUrl;
            BuyDataButton.IsVisible = missing is not null;
            BuyDataButton.IsEnabled = missing is not null;
        }

        var text = DataUpdateText.Join(results,
            "Reload the panel (or restart in the Instrument tab) to use the new data.");
        // The result line only changes if the same instrument is still on screen.
        if (string.Equals(_dataUuid, uuid, StringComparison.OrdinalIgnoreCase))
        {
            DataResultText.Text = !manual && !updated &&
                                  !results.Any(r => r.State == DataUpdateState.Cancelled)
                ? ""
                : text;
            RefreshDataState();
        }
        else
        {
            GetDataButton.IsEnabled = true;
        }

        // A manual check is always acknowledged in the status line, even when
        // nothing came down; otherwise the background check stays silent.
        if (updated || manual) StatusText.Text = text;
    }
#endif
}
