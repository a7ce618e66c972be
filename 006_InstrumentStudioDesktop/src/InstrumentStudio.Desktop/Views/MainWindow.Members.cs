using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Controls.ApplicationLifetimes;
using InstrumentStudio.Core;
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
    // The Hardware tab's "Inputs mapped" log listens to the boards only while the tab is on screen.
    private void WireInputsHeard()
    {
        _onInputHeard = (board, line, link) => Dispatcher.UIThread.Post(() =>
        {
            if (MainTabs.SelectedItem == HardwareTab) AddInputHeard(DateTime.Now, board, link, line);
            else { _inputsLog.Add(DateTime.Now, board, link, line); _inputsDirty = true; }
        });
        MainTabs.SelectionChanged += (_, e) =>
        {
            if (e.Source != MainTabs) return;
            Live.Hardware.LineHeardFrom -= _onInputHeard;
            if (MainTabs.SelectedItem != HardwareTab) return;
            Live.Hardware.LineHeardFrom += _onInputHeard;
            if (_inputsDirty) ShowInputsHeard();
        };
        Closed += (_, _) => Live.Hardware.LineHeardFrom -= _onInputHeard;
    }

    private async Task CopyInputsHeardAsync()
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null) await clipboard.SetTextAsync(_inputsLog.Text());
    }

    // A second launch hands its command (open an instrument, open it on its DataRefs, stop) to this Studio.
    private void WireHandoff() => StudioHandoff.ListenCommands(HandleStudioCommand);

    public void HandleStudioCommand(string verb, string arg)
    {
        if (verb == "stop")
        {
            _closingForStop = true;
            (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
            return;
        }
        if ((verb != "open" && verb != "datarefs") || string.IsNullOrWhiteSpace(arg)) return;
        try
        {
            _vm.LoadInstrument(arg, false);
            ShowOutput();
            ShowInstrument();
            ShowInstrumentTab();
            StatusText.Text = _vm.Status;
            LoadedText.Text = _vm.LoadedName;
            UpdateLoadedHeader();
            if (verb == "datarefs") OpenDatarefsFor(arg);
        }
        catch (Exception ex)
        {
            ShowOpenError(arg, ex);
        }
    }

    // The DataRefs window of the instrument just loaded from this path.
    private void OpenDatarefsFor(string path) => OpenDatarefsWindow(PackageLoader.Open(path), _vm.LoadedId, path);
}
