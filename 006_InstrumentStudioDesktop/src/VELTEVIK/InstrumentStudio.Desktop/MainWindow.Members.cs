using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core.Aviation;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow
{
    /// <summary>A question with two named answers; true when the first is picked.</summary>
    private async Task<bool> AskButtons(string title, string text, string yesLabel, string noLabel)
    {
        var dlg = new Window
        {
            Title = title, Width = ShortHeight, SizeToContent = SizeToContent.Height, CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        };
        var result = false;
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 12 };
        panel.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        var row = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
        };
        var no = new Button { Content = noLabel, MinWidth = 90 };
        no.Click += (_, _) => dlg.Close();
        row.Children.Add(no);
        var yes = new Button { Content = yesLabel, MinWidth = 90, IsDefault = true };
        yes.Click += (_, _) => { result = true; dlg.Close(); };
        row.Children.Add(yes);
        panel.Children.Add(row);
        dlg.Content = panel;
        await dlg.ShowDialog<bool?>(this);
        return result;
    }

    // Start-with-Windows turned on or off elsewhere (the Panels tab's Settings cog): the menu item follows.
    private void OnStartWithWindowsChanged(bool on) =>
        Dispatcher.UIThread.Post(() => StartAutoLaunchItem.IsChecked = on);

    // The aviation-data cycle check: once when the window opens, then every poll interval. A result
    // from an older check (the watch restarted meanwhile) is dropped.
    private void StartDataCycleWatch()
    {
        StopDataCycleWatch();
        _dataCycleTimer = new DispatcherTimer { Interval = DataCycleNotice.PollInterval };
        _dataCycleTimer.Tick += (_, _) => CheckDataCycle();
        _dataCycleTimer.Start();
        CheckDataCycle();
    }

    private void StopDataCycleWatch()
    {
        _dataCycleTimer?.Stop();
        _dataCycleTimer = null;
        _dataCycleCts?.Cancel();
        _dataCycleCts = null;
        _dataCycleGeneration++;
    }

    private async void CheckDataCycle()
    {
        _dataCycleCts?.Cancel();
        var cts = _dataCycleCts = new CancellationTokenSource();
        int generation = ++_dataCycleGeneration;
        DataCycleNotice.Notice? notice;
        try { notice = await DataCycleNotice.CheckAsync(ct: cts.Token); }
        catch { return; }
        if (notice is null || generation != _dataCycleGeneration) return;
        NewDataItem.IsVisible = notice.Show && notice.MenuText != null;
        if (notice.MenuText != null) NewDataItem.Header = notice.MenuText;
        DataCycleBannerText.IsVisible = notice.Show && notice.Banner != null;
        DataCycleBannerText.Text = notice.Banner;
    }
}
