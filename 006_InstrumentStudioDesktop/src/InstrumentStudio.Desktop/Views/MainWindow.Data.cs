using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Desktop.ViewModels;
using InstrumentStudio.Ui;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow
{
    // The instrument whose data state is on screen; cleared so the next refresh reads it again.
    private string? _dataStatusFor;

    // The Details card's data box: what the shown instrument declared it needs and whether it is here.
    private void UpdateDataBox(string? uuid)
    {
        uuid = string.IsNullOrWhiteSpace(uuid) ? null : uuid;
        if (uuid == _dataUuid && uuid == _dataStatusFor) return;
        if (uuid != _dataUuid) DataResultText.Text = "";
        _dataUuid = uuid;
        _dataStatusFor = uuid;
        DataPack.DataStatus? status = null;
        if (uuid is not null)
        {
            try { status = DataPack.Status(uuid, null, _dataInstrumentRoot); }
            catch (Exception ex) { MainViewModel.ReportAppError("read data state", ex); }
        }
        DataBox.IsVisible = status is not null;
        if (status is null) return;
        DataStateText.Text = status.Text;
        DataDisclaimerText.Text = DataWizard.SimOnlyDisclaimer;
    }

    // A loaded instrument that declares data is checked once per session, quietly.
    private void MaybeAutoCheckData(string? uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid) || _dataBusy || DataCycleNotice.AutoCheckDisabled) return;
        if (!_dataAutoChecked.Add(uuid)) return;
        if (DataPack.Declared(uuid) is null) return;
        _ = RunDataCheckAsync(new[] { uuid }, manual: false);
    }

    // Checks and downloads the data of these instruments, and says what came down.
    private Task DownloadDataFor(IReadOnlyList<string> uuids) => RunDataCheckAsync(uuids, manual: true);

    // A check that isn't manual stays quiet except for real updates.
    private async Task RunDataCheckAsync(IReadOnlyList<string> uuids, bool manual)
    {
        if (_dataBusy || uuids.Count == 0) return;
        _dataBusy = true;
        _dataCts?.Dispose();
        _dataCts = new CancellationTokenSource();
        var ct = _dataCts.Token;
        if (manual)
        {
            DataProgressBar.IsVisible = true;
            DataProgressBar.IsIndeterminate = true;
            DataResultText.Text = "Checking the store…";
        }
        // The worker reports off the UI thread; Progress posts back to it.
        var progress = new Progress<DataProgress>(p =>
        {
            if (!manual) return;
            DataProgressBar.IsIndeterminate = p.Fraction is null;
            if (p.Fraction is double f) DataProgressBar.Value = f * 100;
            DataResultText.Text = p.Message;
        });

        IReadOnlyList<DataUpdateResult> results;
        try
        {
            results = await DataWizardWindow.DownloadAllAsync(uuids, progress, ct);
        }
        catch (OperationCanceledException)
        {
            results = [new DataUpdateResult(DataUpdateState.Cancelled, null!, null!, "Data download cancelled. Partial files were kept.")];
        }
        catch (Exception ex)
        {
            results = [new DataUpdateResult(DataUpdateState.Failed, null!, null!, $"Data check failed: {ex.Message}")];
        }
        finally
        {
            _dataBusy = false;
            _dataCts?.Dispose();
            _dataCts = null;
            DataProgressBar.IsVisible = false;
        }

        var updated = results.Any(r => r.State == DataUpdateState.Updated);
        if (results.FirstOrDefault(r => r.State == DataUpdateState.NoLicense) is { } missing)
            _lockedDataBuy = missing.BuyUrl;
        var text = DataUpdateText.Join(results,
            "Reload the panel (or restart in the Instrument tab) to use the new data.");
        _dataStatusFor = null;
        if (manual || updated)
        {
            DataResultText.Text = text;
            StatusText.Text = text;
        }
    }

    // The loaded instrument's properties, one editor each; rebuilt only when names or values change,
    // and not while one of its boxes is being typed in.
    private void RefreshProps()
    {
        var props = _vm.UserProperties;
        var sig = string.Join("\u0002", props.Select(p => p.Name + "\u0003" + p.Value));
        if (sig == _propSig) return;
        if (FocusManager?.GetFocusedElement() is TextBox { Tag: PropFieldState }) return;
        _propSig = sig;
        _fillingProps = true;
        try
        {
            PropList.Children.Clear();
            foreach (var p in props) PropList.Children.Add(PropRow(p));
        }
        finally { _fillingProps = false; }
        UpdateResetProps();
    }

    private Control PropRow(UserPropSpec p)
    {
        var row = new StackPanel { Spacing = 2 };
        var label = new TextBlock { Text = p.Name, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        if (!string.IsNullOrWhiteSpace(p.Description)) ToolTip.SetTip(label, p.Description);
        row.Children.Add(label);
        void Write(string value)
        {
            if (_fillingProps) return;
            _vm.SetUserProp(p.Name, value);
            UpdateResetProps();
        }
        switch (p.Type)
        {
            case "boolean":
                var check = new CheckBox { IsChecked = p.Value.Equals("true", StringComparison.OrdinalIgnoreCase) };
                check.IsCheckedChanged += (_, _) => Write(check.IsChecked == true ? "true" : "false");
                row.Children.Add(check);
                break;
            case "enum":
                var combo = new ComboBox { ItemsSource = p.Options, SelectedItem = p.Value, HorizontalAlignment = HorizontalAlignment.Stretch };
                combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is string v) Write(v); };
                row.Children.Add(combo);
                break;
            default:
                var box = new TextBox { Text = p.Value, Tag = new PropFieldState(p.Value), Watermark = p.DefaultText };
                void Commit()
                {
                    var st = (PropFieldState)box.Tag!;
                    var text = box.Text ?? "";
                    if (text == st.Committed) return;
                    st.Committed = text;
                    Write(text);
                }
                box.KeyDown += (_, e) =>
                {
                    if (e.Key != Key.Enter || box.AcceptsReturn) return;
                    Commit();
                    e.Handled = true;
                };
                box.LostFocus += (_, _) => Commit();
                row.Children.Add(box);
                break;
        }
        return row;
    }
}
