/*
 * Shows an instrument's dataref bindings as editable rows, lets the author push values to a
 * connected sim, and edits the translation rows between the two sims. The constructor loads a
 * DatarefTable and turns each binding into a Row, a set of controls that also holds that row's
 * live-subscription state. A 250 ms timer drives RefreshLive, which resubscribes a row when its
 * name or wire type changes, repaints the cached value and enables or greys the send controls.
 * Sending classifies the name through RowSend and delivers it through Live.Sim or the X-Plane
 * plugin bus. Save validates every row, writes the table, then writes the translation rows. Each
 * subscription is torn down through StopLive before its row is dropped or the window closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.VELTEVIKApi;

namespace InstrumentStudio.Desktop.Views;

/// <summary>An editable table of the instrument's datarefs and their conversion overrides, with live
/// values from the connected sim, send controls and the translation rows between the two sims.</summary>
public partial class DatarefsWindow : Window
{
    /// <summary>
    /// Which source a row's live value comes from; RefreshLive chooses how to read the value from
    /// this, and None means no subscription, so a null value is formatted.
    /// </summary>
    enum LiveKind
    {
        None,
        XPlane,
        SimVar,
        Local,
        Input
    }
    /// <summary>
    /// An empty root, as the parameterless constructor passes, skips loading the table and building
    /// the Translation table.
    /// </summary>
    readonly string _root;
    readonly string _uuid;
    readonly string _loadedPath; // the loaded .veltevik, when the instrument is a package
    readonly Action<string> _setStatus;
    readonly Action _changed; // the workspace's "the build is stale now" hook
    readonly DatarefTable _table;
    readonly List<Row> _rows = new();
    /// <summary>
    /// Names offered in every row's Dataref drop-down and counted in the note above the table.
    /// </summary>
    readonly IReadOnlyList<string> _subscribed;
    /// <summary>
    /// Cleared when that row is removed, and OnBrowseSim also checks it is still in _rows before
    /// filling it.
    /// </summary>
    Row _lastRow; // the box the author last clicked into; Browse fills it
    readonly XPlanePluginBus _xplane;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so RefreshLive can touch the controls directly; it
    /// runs only between Opened and Closed.
    /// </summary>
    readonly DispatcherTimer _liveTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    readonly List<XlateRow> _xlate = new(); // the Translation table's rows, for reset and save

    /// <summary>
    /// Passes an empty root and a null uuid, so the table starts empty and no translations are
    /// read.
    /// </summary>
    public DatarefsWindow() : this("", null, null, Array.Empty<string>(), _ => { })
    {
    }

    public DatarefsWindow(string root, string uuid, string loadedPath, IReadOnlyList<string> subscribed,
        Action<string> setStatus, Action changed = null, XPlanePluginBus xplane = null)
    {
        InitializeComponent();
        _root = root;
        _uuid = uuid;
        _loadedPath = loadedPath;
        _subscribed = subscribed;
        _setStatus = setStatus;
        _changed = changed;
        _xplane = xplane;
        // With a root, LoadMerged builds the table from the root, the uuid and the loaded package
        // path.
        _table = root.Length == 0 ? new DatarefTable() : DatarefOverrides.LoadMerged(root, uuid, loadedPath);
        foreach (var b in _table.Bindings) Add(b);
        SubscribedNote.Text = subscribed.Count == 0
            ? "No dataref subscriptions found in the instrument logic."
            : subscribed.Count + " datarefs subscribed by the instrument logic are listed in the Dataref column.";
        // A null location, including one caused by an exception in SaveLocation, gives the generic
        // tooltip.
        var location = SaveLocation();
        ToolTip.SetTip(SaveButton, location == null
            ? "Saves your conversion changes for this instrument."
            : "Saves your changes (not the instrument's own files) to:\n" + location);
        BuildTranslations();
        // Live values are polled: each row subscribes to its own dataref and caches the last value,
        // and the timer repaints the cached values.
        _liveTimer.Tick += (_, _) => RefreshLive();
        // The immediate RefreshLive fills the Live column at once instead of after the first 250
        // ms tick.
        Opened += (_, _) =>
        {
            FitToScreen(); // re-centre once the real size is known, shrinking to fit a small screen
            RefreshLive();
            _liveTimer.Start();
        };
        // The timer is stopped before the rows so no later tick can resubscribe a row that was
        // just stopped.
        Closed += (_, _) =>
        {
            _liveTimer.Stop();
            foreach (var row in _rows) StopLive(row);
        };
    }

    /// <summary>Where Save puts the overrides, for the Save tooltip; null when it cannot be told.</summary>
    string SaveLocation()
    {
        // The overrides file for the uuid comes first; only when that is null is the sidecar next
        // to the loaded package used, and any exception yields null.
        try
        {
            return DatarefOverrides.FileFor(_uuid)
                   ?? (string.IsNullOrWhiteSpace(_loadedPath) ? null : DatarefTable.SidecarFor(_loadedPath));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A new row starts as a single FLOAT with no conversion, the same defaults Browse uses when it
    /// has to append a row.
    /// </summary>
    void OnAdd(object sender, RoutedEventArgs e) =>
        Add(new DatarefBinding { Type = "FLOAT", Count = 1, Conversion = "none" });

    void OnBrowseSim(object sender, RoutedEventArgs e)
    {
        // The picker's callback fills the last-focused row if it is still listed, otherwise it
        // appends a new row; nothing is saved until Save.
        var window = new SimVariablesWindow(Live.Sim, name =>
        {
            var target = _lastRow != null && _rows.Contains(_lastRow) ? _lastRow : null;
            if (target == null)
            {
                Add(new DatarefBinding { Type = "FLOAT", Count = 1, Conversion = "none" });
                // Add appends to the end of _rows, so this is the row just created.
                target = _rows[^1];
            }

            target.Dataref.Text = name;
            _setStatus(name + " picked. Save, then run the instrument again to use it.");
        });
        window.ShowDialog(this);
    }

    void Add(DatarefBinding binding)
    {
        // Row builds the controls; Add wires focus tracking and a Remove button, lays the controls
        // out in one horizontal line and adds that line to Rows.
        var row = new Row(binding, _subscribed);
        _rows.Add(row);
        // Remember which box was touched last, so Browse fills the one the author meant.
        row.Dataref.GotFocus += (_, _) => _lastRow = row;
        row.Value.GotFocus += (_, _) => _lastRow = row;
        var remove = new Button { Content = "Remove", Margin = new Thickness(8, 0, 0, 0) };
        // The subscription is stopped before the row is dropped so its callback does not stay
        // registered, and _lastRow is cleared so Browse never writes into a detached row.
        remove.Click += (_, _) =>
        {
            StopLive(row);
            _rows.Remove(row);
            if (_lastRow == row) _lastRow = null;
            Rows.Children.Remove(row.Panel);
        };
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        line.Children.Add(row.Value);
        line.Children.Add(row.Live);
        line.Children.Add(row.Dataref);
        line.Children.Add(row.Type);
        line.Children.Add(row.Count);
        line.Children.Add(row.Index);
        line.Children.Add(row.Conversion);
        // Send controls sit between Conversion and Remove; AddSendControls also sets their first
        // enabled state.
        AddSendControls(row, line);
        line.Children.Add(remove);
        row.Panel = line;
        Rows.Children.Add(line);
    }

    void OnSave(object sender, RoutedEventArgs e)
    {
        // FirstOrDefault stops at the first error, so later rows are not re-validated here; their
        // outlines are already kept current by the TextChanged handlers.
        var error = _rows.Select(r => r.Validate()).FirstOrDefault(m => m != null);
        if (error != null)
        {
            _setStatus("Not saved: " + error + " Fix the boxes outlined in red.");
            return;
        }

        // Bindings are replaced in on-screen order, each read through Row.Read, which clamps the
        // count to at least 1.
        _table.Bindings = _rows.Select(r => r.Read()).ToList();
        try
        {
            // If this throws, the translation rows are not saved and _changed is not raised.
            DatarefOverrides.Save(_table, _uuid, _loadedPath);
            SaveTranslations();
            _setStatus("Dataref conversions saved. Run the instrument again to use them.");
            _changed?.Invoke();
        }
        catch (Exception ex)
        {
            _setStatus("Could not save dataref conversions: " + ex.Message);
        }
    }

    /// <summary>
    /// Confirm returns false unless its first button is clicked, so closing the dialog cancels.
    /// </summary>
    async void OnRestore(object sender, RoutedEventArgs e)
    {
        if (!await Confirm("Restore stock settings",
                "Discard every dataref conversion change for this instrument and go back to the settings it shipped with?"))
            return;
        try
        {
            // On failure the method returns before touching the rows, so the on-screen edits stay.
            DatarefOverrides.Restore(_uuid, _loadedPath);
        }
        catch (Exception ex)
        {
            _setStatus("Could not restore stock settings: " + ex.Message);
            return;
        }

        // Reloads with DatarefTable.Load from the root rather than the merged loader, then
        // rebuilds every row after stopping its subscription; the Translation table is left as it
        // is.
        _table.Bindings = DatarefTable.Load(_root).Bindings;
        foreach (var row in _rows) StopLive(row);
        _rows.Clear();
        Rows.Children.Clear();
        foreach (var b in _table.Bindings) Add(b);
        _setStatus("Stock dataref settings restored. Run the instrument again to use them.");
        _changed?.Invoke();
    }

    // ---- the Translation table ---------------

    void BuildTranslations()
    {
        // Nothing is built when no root was given.
        if (_root.Length == 0) return;
        // Ensure is called once for each connected sim, with "to-msfs" for SimConnect and
        // "to-xplane" for the plugin bus; whatever Show then returns for the uuid is displayed.
        var source = MsfsRows.ReadScripts(_root);
        // Fill rows for whichever sims are connected.
        if (Live.Sim.IsOpen)
            MsfsRows.Ensure(_uuid, "instrument", source, "to-msfs", true, _root);
        if (_xplane is { IsOpen: true })
            MsfsRows.Ensure(_uuid, "instrument", source, "to-xplane", true, _root);
        ShowTranslations(MsfsRows.Show(_uuid));
    }

    /// <summary>
    /// Clears the rows, the panels and _xlate first, so it can be called again; with no rows only
    /// the note is shown and no header is added.
    /// </summary>
    void ShowTranslations(IReadOnlyList<MsfsRows.Resolved> rows)
    {
        _xlate.Clear();
        TranslateRows.Children.Clear();
        TranslateHead.Children.Clear();
        if (rows.Count == 0)
        {
            TranslateNote.Text = "Translation rows are filled in the first time this instrument is opened while Microsoft Flight Simulator or X-Plane is connected.";
            return;
        }
        TranslateNote.Text = "Suggested values are filled in automatically. Change any box to override it. Reset puts " +
                             "that row, or every row, back to the suggestion. A later Studio update changes only the boxes you did not edit.";
        // Header widths match the XlateRow box widths (88, 240, 240, 100, 64, 64, 56), so the
        // columns line up.
        foreach (var (text, width) in new[] { ("Direction", 88.0), ("From", 240.0), ("To", 240.0), ("Unit", 100.0), ("Scale", 64.0), ("Offset", 64.0), ("Sign", 56.0) })
            TranslateHead.Children.Add(new SelectableTextBlock { Text = text, Width = width, Foreground = new SolidColorBrush(Color.Parse("#E8E8E8")) });
        foreach (var row in rows)
            AddTranslation(row);
    }

    void AddTranslation(MsfsRows.Resolved row)
    {
        var line = new XlateRow(row);
        _xlate.Add(line);
        var reset = new Button { Content = "Reset", Width = 64 };
        // Resets this row to its defaults, then saves at once; SaveTranslations reads every line's
        // boxes, so edits already typed in other translation rows are written too.
        reset.Click += (_, _) =>
        {
            ApplySuggestion(line.Source);
            line.Load(line.Source);
            SaveTranslations();
            _setStatus("Translation row reset to the suggested value.");
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Children.Add(line.Direction);
        panel.Children.Add(line.From);
        panel.Children.Add(line.To);
        panel.Children.Add(line.Unit);
        panel.Children.Add(line.Scale);
        panel.Children.Add(line.Offset);
        panel.Children.Add(line.Sign);
        panel.Children.Add(reset);
        TranslateRows.Children.Add(panel);
    }

    /// <summary>
    /// A row counts as unmapped again when its default other side is blank.
    /// </summary>
    static void ApplySuggestion(MsfsRows.Resolved row)
    {
        row.Other = row.DefaultOther;
        row.Unit = row.DefaultUnit;
        row.Scale = row.DefaultScale;
        row.Offset = row.DefaultOffset;
        row.Sign = row.DefaultSign;
        row.Unmapped = string.IsNullOrWhiteSpace(row.DefaultOther);
    }

    /// <summary>
    /// Copies each line's boxes back into its Resolved source, captures it, and saves the whole
    /// list in one call.
    /// </summary>
    void SaveTranslations()
    {
        var rows = new List<MsfsRows.SavedRow>();
        foreach (var line in _xlate)
        {
            line.Source.Other = (line.To.Text ?? "").Trim();
            line.Source.Unit = (line.Unit.Text ?? "").Trim();
            // A typed scale within 1e-9 of the default is stored as the default itself; for
            // example, a default of 0.5 typed as 0.5000000000001 stays exactly 0.5. Text that does
            // not parse leaves the stored value unchanged.
            if (double.TryParse(line.Scale.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale))
                line.Source.Scale = Math.Abs(scale - line.Source.DefaultScale) < 1e-9 ? line.Source.DefaultScale : scale;
            if (double.TryParse(line.Offset.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var offset))
                line.Source.Offset = Math.Abs(offset - line.Source.DefaultOffset) < 1e-9 ? line.Source.DefaultOffset : offset;
            // Index 1 is the "−" item; any other index, including no selection (-1), means +1.
            line.Source.Sign = line.Sign.SelectedIndex == 1 ? -1 : 1;
            // Unmapped only when both the default and the typed other side are blank.
            line.Source.Unmapped = string.IsNullOrWhiteSpace(line.Source.DefaultOther) && string.IsNullOrWhiteSpace(line.Source.Other);
            rows.Add(MsfsRows.Capture(line.Source));
        }
        MsfsRows.Save(_uuid, rows);
    }

    async void OnResetTranslations(object sender, RoutedEventArgs e)
    {
        // Returns before asking when there is nothing to reset.
        if (_xlate.Count == 0)
        {
            _setStatus("No translation rows to reset.");
            return;
        }
        if (!await Confirm("Reset translations", "Put every translation row back to the suggested value?"))
            return;
        // Every row is reset in memory first, then everything is written with a single save.
        foreach (var line in _xlate)
        {
            ApplySuggestion(line.Source);
            line.Load(line.Source);
        }
        SaveTranslations();
        _setStatus("Translation rows reset to the suggested values. Run the instrument again to use them.");
    }

    /// <summary>
    /// WorkingArea is in physical pixels while Width is in device-independent units, so dividing by
    /// Scaling converts between them. Example: 1920 px at scaling 1.5 gives 1280, minus a 40 margin
    /// = 1240; a 1400-wide window shrinks to max(MinWidth, 1240), and x = X + (1920 − 1240 × 1.5) /
    /// 2 = X + 30.
    /// </summary>
    void FitToScreen()
    {
        try
        {
            var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (screen == null) return;
            // A zero or negative scaling is treated as 1 to keep the division meaningful.
            var scale = screen.Scaling <= 0 ? 1 : screen.Scaling;
            var fits = screen.WorkingArea.Width / scale - 40;
            if (Width > fits) Width = Math.Max(MinWidth, fits);
            var x = screen.WorkingArea.X + (int)((screen.WorkingArea.Width - Width * scale) / 2);
            // Clamped so the window never starts left of or above the working area; the current
            // vertical position is kept otherwise.
            Position = new PixelPoint(Math.Max(screen.WorkingArea.X, x),
                Math.Max(screen.WorkingArea.Y, Position.Y));
        }
        catch
        {
            // Leave the default placement.
        }
    }

    void AddSendControls(Row row, StackPanel line)
    {
        // The four controls are stored on the Row so UpdateSendControls can enable them and
        // tooltip them on every refresh.
        row.SendValue = new TextBox { Width = 64, Watermark = "value" };
        row.Send = new Button { Content = "Send", Padding = new Thickness(8, 2) };
        row.Inc = new Button { Content = "+", Width = 30, HorizontalContentAlignment = HorizontalAlignment.Center };
        row.Dec = new Button { Content = "−", Width = 30, HorizontalContentAlignment = HorizontalAlignment.Center };
        row.Send.Click += (_, _) => SendRow(row);
        // Enter in the value box sends the value, and is marked handled so it goes no further.
        row.SendValue.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                SendRow(row);
                e.Handled = true;
            }
        };
        row.Inc.Click += (_, _) => StepRow(row, true);
        row.Dec.Click += (_, _) => StepRow(row, false);
        line.Children.Add(row.SendValue);
        line.Children.Add(row.Send);
        line.Children.Add(row.Inc);
        line.Children.Add(row.Dec);
        UpdateSendControls(row);
    }

    /// <summary>Why a row cannot be written to the live sim right now, or null when it can. Classifies
    /// the name (RowSend) first, then the state of the link behind it: SimConnect for the local
    /// kinds, the plugin bus for sim/... datarefs.</summary>
    string SendBlocked(Row row, out string name, out RowSend.Kind kind)
    {
        // Classification comes first, then the link behind the kind: the bus for X-Plane,
        // SimConnect plus WasmReady for L: variables, and SimConnect alone for every other kind.
        name = (row.Dataref.Text ?? "").Trim();
        kind = RowSend.Classify(name);
        var sim = Live.Sim;
        switch (kind)
        {
            case RowSend.Kind.None:
                // An empty name and an unrecognised name give different messages.
                return name.Length == 0 ? "Type a dataref or sim variable first."
                    : "Not a sim name this window can send to (use B:, K:, L:, A: or an X-Plane sim/... dataref).";
            case RowSend.Kind.XPlane:
                return _xplane is { IsOpen: true } ? null : "X-Plane is not connected.";
            case RowSend.Kind.Local:
                if (!sim.IsOpen) return "Microsoft Flight Simulator is not connected.";
                return sim.WasmReady ? null : "L: variables need the Simulation Instruments add-on installed in the sim.";
            default:
                return sim.IsOpen ? null : "Microsoft Flight Simulator is not connected.";
        }
    }

    /// <summary>Greys the row's send controls when there is nowhere to deliver, and says why on hover.</summary>
    void UpdateSendControls(Row row)
    {
        // Returns until AddSendControls has created all four controls.
        if (row.Send == null || row.Inc == null || row.Dec == null || row.SendValue == null) return;
        var why = SendBlocked(row, out var name, out var kind);
        var live = why == null;
        // The chained assignment gives all four controls the same enabled state.
        row.Dec.IsEnabled = row.SendValue.IsEnabled = row.Inc.IsEnabled = row.Send.IsEnabled = live;
        // When blocked, every tooltip shows the reason; otherwise the step tips depend on the
        // kind: K: events name their partner event, and B: inputs describe the _INC/_DEC fallback.
        var upTip = !live ? why : kind switch
        {
            RowSend.Kind.Input => "Turn up: the event's _INC partner when the aircraft has one, otherwise its current value + 1",
            RowSend.Kind.KEvent => "Send " + RowSend.KStepPartner(name, true),
            _ => "Current live value + 1"
        };
        var downTip = !live ? why : kind switch
        {
            RowSend.Kind.Input => "Turn down: the event's _DEC partner when the aircraft has one, otherwise its current value - 1",
            RowSend.Kind.KEvent => "Send " + RowSend.KStepPartner(name, false),
            _ => "Current live value - 1"
        };
        ToolTip.SetTip(row.Send, live ? "Set " + name + " to the typed number" : why);
        ToolTip.SetTip(row.Inc, upTip);
        ToolTip.SetTip(row.Dec, downTip);
        ToolTip.SetTip(row.SendValue, live ? "Number to send (use a dot for decimals)" : why);
        // Tooltips must show on disabled controls, or a greyed button could not explain why it is
        // grey.
        ToolTip.SetShowOnDisabled(row.Send, true);
        ToolTip.SetShowOnDisabled(row.Inc, true);
        ToolTip.SetShowOnDisabled(row.Dec, true);
        ToolTip.SetShowOnDisabled(row.SendValue, true);
    }

    /// <summary>Set the row to the number typed in its send box. Sends the value and lets the Live
    /// column show whether the sim kept it; nothing is saved in the row.</summary>
    void SendRow(Row row)
    {
        var why = SendBlocked(row, out var name, out var kind);
        if (why != null)
        {
            _setStatus("Not sent: " + why);
            return;
        }

        // Checks run in order: link state, empty text, validation, parse; each failure reports to
        // the status line, except a parse failure after validation passed, which returns silently.
        var text = (row.SendValue?.Text ?? "").Trim();
        if (text.Length == 0)
        {
            _setStatus("Not sent: type a number first.");
            return;
        }

        // Validated as FLOAT whatever the row's Type box says, because the value always goes out
        // as a double.
        var problem = DatarefInputValidator.ValidateValue("FLOAT", text);
        if (problem != null)
        {
            _setStatus("Not sent: " + problem);
            return;
        }

        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return;
        Deliver(row, name, kind, value);
    }

    /// <summary>Nudge the row's value up or down and send it. K: events fire their step partner;
    /// B: input events use their _INC or _DEC partner when there is one, else step from the value
    /// last read from the sim; everything else steps from the Live value.</summary>
    void StepRow(Row row, bool up)
    {
        var why = SendBlocked(row, out var name, out var kind);
        if (why != null)
        {
            _setStatus("Not sent: " + why);
            return;
        }

        var link = Live.Sim;
        // Every step is exactly ±1.
        var step = up ? 1.0 : -1.0;
        switch (kind)
        {
            case RowSend.Kind.KEvent:
                // A key event has no value to nudge: fire its up or down partner.
                var partner = RowSend.KStepPartner(name, up);
                // The partner name is stripped of its prefix and sent with a data value of 0.
                link.Transmit(SimConnectLink.Strip(partner), 0);
                _setStatus("Sent " + partner + ".");
                return;
            case RowSend.Kind.Input:
                // Prefer the input event's own step partner.
                var suggested = SimVariablePicker.StepPartner(
                    from d in link.Inputs.All select d.Name, name, up ? "INC" : "DEC");
                if (suggested != null)
                {
                    Deliver(row, suggested, kind, 1);
                    return;
                }

                // Without a partner, steps from the cached input value; if none is cached,
                // ReadInput asks the sim for it and the author presses again, since nothing waits
                // for the reply here.
                if (link.Inputs.TryGetValue(SimConnectLink.Strip(name), out var current))
                {
                    Deliver(row, name, kind, current + step);
                    return;
                }
                link.ReadInput(name);
                _setStatus("Reading the current value of " + name + " from the sim. Press "
                           + (up ? "+" : "−") + " again in a moment.");
                return;
        }

        // Other kinds step from the value cached by the live subscription; strings and non-numeric
        // values are refused. Example: Live shows 3.5, so + sends 4.5.
        if (row.LiveValue is not IConvertible c || row.LiveValue is string)
        {
            _setStatus("No live value for " + name + " yet. Wait for the Live column, then try again.");
            return;
        }

        // Converted with the invariant culture so a cached number turns into a double the same way
        // on every locale.
        var current2 = System.Convert.ToDouble(c, CultureInfo.InvariantCulture);
        Deliver(row, name, kind, current2 + step);
    }

    /// <summary>Deliver one value to the sim the way its kind is written: input event, key event,
    /// L: variable, SimVar or X-Plane dataref.</summary>
    void Deliver(Row row, string name, RowSend.Kind kind, double v)
    {
        var link = Live.Sim;
        // The status text uses the invariant culture, so a decimal is always shown with a dot.
        var text = v.ToString(CultureInfo.InvariantCulture);
        try
        {
            switch (kind)
            {
                case RowSend.Kind.Input:
                    // Input events report whether the sim accepted the value, so they return with
                    // their own message instead of the generic one below.
                    _setStatus(link.SetInput(name, v)
                        ? "Sent " + text + " to " + name + "."
                        : "Microsoft Flight Simulator did not accept " + text + " for " + name + ".");
                    return;
                case RowSend.Kind.KEvent:
                    // Rounded to an int, then cast to uint in the default unchecked context, so
                    // negative values wrap: -1 becomes 4294967295.
                    link.Transmit(SimConnectLink.Strip(name), (uint)(int)System.Math.Round(v));
                    break;
                case RowSend.Kind.Local:
                    link.SetLocal(name, v);
                    break;
                case RowSend.Kind.SimVar:
                    var (varname, unit) = RowSend.SplitSimVar(name);
                    link.Set(varname, unit, v);
                    break;
                case RowSend.Kind.XPlane:
                    var xpRow = row.Read();
                    // The row's element is 1-based with 0 meaning the whole value; both 0 and 1
                    // map to index 0 here, and element 3 maps to 2.
                    _xplane.Set(name, xpRow.WireType, v, Math.Max(0, xpRow.Index - 1));
                    break;
                default:
                    return;
            }

            // The kinds that reach this point give no acknowledgement, so the Live column is the
            // only sign the write took effect.
            _setStatus("Sent " + text + " to " + name +
                       ". If the Live value does not change, the sim does not allow writing it.");
        }
        catch (Exception ex)
        {
            _setStatus("Could not send to " + name + ": " + ex.Message);
        }
    }

    // ---- the Live column: subscribe while open, repaint cached values on a timer -----------

    /// <summary>Re-read each row: resubscribe when its dataref or type changes, and repaint the Live
    /// column from the cached value.</summary>
    void RefreshLive()
    {
        // Runs on every timer tick and once when the window opens.
        var sim = Live.Sim;
        foreach (var row in _rows)
        {
            var b = row.Read();
            var name = (b.Dataref ?? "").Trim();
            // The key joins name and wire type, so changing either one resubscribes. An empty name
            // gives "", and that differs from the null StopLive leaves, so a blank row is stopped
            // once and then left alone.
            var key = name.Length == 0 ? "" : name + "|" + b.WireType; // a type change resubscribes too
            if (key != row.LiveKey)
            {
                // A failed StartLive sets LiveKey to "" or null, so the next tick sees a different
                // key and tries again.
                StopLive(row);
                row.LiveKey = key;
                if (key.Length > 0) StartLive(row, name, b.WireType);
            }

            object raw = null;
            if (name.Length > 0)
            {
                // Input rows read the sim's input cache directly rather than LiveValue; other
                // kinds show their cached value only while their link is open, otherwise null is
                // formatted.
                if (row.LiveKind == LiveKind.Input)
                    raw = sim.IsOpen && sim.Inputs.TryGetValue(SimConnectLink.Strip(name), out var iv) ? iv : null;
                else if (row.LiveKind == LiveKind.XPlane)
                    raw = _xplane is { IsOpen: true } ? row.LiveValue : null;
                else if (row.LiveKind != LiveKind.None)
                    raw = sim.IsOpen ? row.LiveValue : null;
            }

            row.Live.Text = LiveValueText.Format(raw, b);
            // Runs every tick so the send buttons follow a sim connecting or disconnecting within
            // 250 ms.
            UpdateSendControls(row); // the send buttons follow whether a sim is there to receive
        }
    }

    /// <summary>
    /// Branches in order: L: variables, input events, A: names or a slash-free name while
    /// SimConnect is open, then X-Plane. A slash-free name with SimConnect closed therefore falls
    /// through to the X-Plane branch.
    /// </summary>
    void StartLive(Row row, string name, string wireType)
    {
        var sim = Live.Sim;
        // Clears any value left by the previous key so the Live column does not show it under the
        // new name.
        row.LiveValue = null;
        try
        {
            if (SimConnectLink.IsLocal(name))
            {
                if (!sim.IsOpen) { row.LiveKey = ""; return; } // no sim: show "-" and retry next refresh
                Action<double> cb = v => row.LiveValue = v;
                sim.WatchLocal(name, cb);
                row.LiveKind = LiveKind.Local;
                row.Stop = () => sim.UnwatchLocal(cb);
            }
            else if (SimConnectLink.IsInput(name))
            {
                if (!sim.IsOpen) { row.LiveKey = ""; return; }
                // Input rows register no Stop action; their value is read from sim.Inputs in
                // RefreshLive.
                sim.ReadInput(name);
                row.LiveKind = LiveKind.Input;
            }
            else if (name.StartsWith("A:", StringComparison.OrdinalIgnoreCase) || (!name.Contains('/') && sim.IsOpen))
            {
                // "A:VARNAME,units" - a SimVar requested from SimConnect
                if (!sim.IsOpen) { row.LiveKey = ""; return; }
                // "A:NAME,feet" becomes spec "NAME" with units "feet"; without a comma the units
                // are "number". A comma at position 0 is not treated as a separator.
                var spec = name.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ? name[2..] : name;
                var units = "number";
                var comma = spec.IndexOf(',');
                if (comma > 0)
                {
                    units = spec[(comma + 1)..].Trim();
                    spec = spec[..comma].Trim();
                }

                var id = sim.Request(spec, units, v => row.LiveValue = v);
                // A request id of 0 is treated as failure and retried on the next refresh.
                if (id == 0) { row.LiveKey = ""; return; }
                row.LiveKind = LiveKind.SimVar;
                row.Stop = () => sim.CancelRequest(id);
            }
            else
            {
                Action<object> cb;
                int id;
                if (_xplane is { IsOpen: true })
                {
                    cb = v => row.LiveValue = v;
                    id = _xplane.SubscribeRemote(name, wireType, cb);
                    row.LiveKind = LiveKind.XPlane;
                    row.Stop = () => _xplane.UnsubscribeRemote(id, cb);
                }
                else row.LiveKey = ""; // not connected - retried next refresh
            }
        }
        catch
        {
            // Any exception resets the row; LiveKey becomes null, so the next refresh tries again.
            StopLive(row);
        }
    }

    /// <summary>
    /// Resets every piece of live state; errors from the stop action are swallowed so one bad
    /// unsubscribe cannot block the rest of a close or restore.
    /// </summary>
    static void StopLive(Row row)
    {
        try { row.Stop?.Invoke(); } catch { /* best effort */ }
        row.Stop = null;
        row.LiveKind = LiveKind.None;
        row.LiveKey = null;
        row.LiveValue = null;
    }

    /// <summary>
    /// Modal to this window; result becomes true only through the first button, and any other way
    /// of closing leaves it false.
    /// </summary>
    async Task<bool> Confirm(string title, string text)
    {
        var result = false;
        var box = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var ok = new Button { Content = "Restore" };
        var cancel = new Button { Content = "Cancel" };
        ok.Click += (_, _) =>
        {
            result = true;
            box.Close();
        };
        cancel.Click += (_, _) => box.Close();
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        panel.Children.Add(ok);
        panel.Children.Add(cancel);
        var content = new StackPanel { Margin = new Thickness(16) };
        content.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(panel);
        box.Content = content;
        await box.ShowDialog(this);
        return result;
    }

    /// <summary>The Translation table's editable mirror of one resolved row.</summary>
    sealed class XlateRow
    {
        public MsfsRows.Resolved Source { get; set; }
        public TextBox Direction { get; }
        public TextBox From { get; }
        public TextBox To { get; }
        public TextBox Unit { get; }
        public TextBox Scale { get; }
        public TextBox Offset { get; }
        public ComboBox Sign { get; }

        public XlateRow(MsfsRows.Resolved row)
        {
            Source = row;
            Direction = Box("", 88);
            // Direction and From are read-only; only To, Unit, Scale, Offset and Sign are edited.
            Direction.IsReadOnly = true;
            From = Box("", 240);
            From.IsReadOnly = true;
            To = Box("", 240);
            Unit = Box("", 100);
            Scale = Box("", 64);
            Offset = Box("", 64);
            Sign = new ComboBox { Width = 56, ItemsSource = new[] { "+", "−" } };
            Load(row);
        }

        public void Load(MsfsRows.Resolved row)
        {
            // Reassigns Source, so a reload can rebind the boxes to another row.
            Source = row;
            var msfs = row.Direction == "to-msfs";
            // A trailing " *" marks a row with no match yet.
            Direction.Text = (msfs ? "MSFS" : "X-Plane") + (row.Unmapped ? " *" : "");
            From.Text = row.Key;
            To.Text = row.Other;
            Unit.Text = row.Unit;
            Scale.Text = row.Scale.ToString(CultureInfo.InvariantCulture);
            Offset.Text = row.Offset.ToString(CultureInfo.InvariantCulture);
            // A negative sign selects the "−" item, index 1, which SaveTranslations maps back to
            // -1.
            Sign.SelectedIndex = row.Sign < 0 ? 1 : 0;
            var note = row.Unmapped
                ? "No suggested match. Type the other side, then Save. Reset clears it."
                : "Suggested " + (string.IsNullOrWhiteSpace(row.DefaultOther) ? "(none)" : row.DefaultOther);
            ToolTip.SetTip(To, note);
        }

        static TextBox Box(string text, double width) => new()
        {
            Text = text,
            Width = width,
            Background = new SolidColorBrush(Color.Parse("#1B1E24")),
            Foreground = new SolidColorBrush(Color.Parse("#E8E8E8"))
        };
    }

    /// <summary>One editable dataref row: value, live value, name, type, count, element and conversion,
    /// plus its send controls.</summary>
    sealed class Row
    {
        /// <summary>
        /// The binding's script name; Read falls back to the dataref name when this is blank.
        /// </summary>
        readonly string _script;
        /// <summary>
        /// Replaced by the line Add builds, so Remove can take that line off the Rows panel.
        /// </summary>
        public StackPanel Panel { get; set; } = new();
        public TextBox Value { get; }
        public TextBox Live { get; }
        public AutoCompleteBox Dataref { get; }
        public ComboBox Type { get; }
        public TextBox Count { get; }
        public TextBox Index { get; }
        public ComboBox Conversion { get; }
        /// <summary>
        /// Name and wire type last subscribed; null after StopLive and "" while waiting to retry.
        /// </summary>
        public string LiveKey { get; set; }
        /// <summary>
        /// Written by the subscription callbacks and read by RefreshLive and StepRow.
        /// </summary>
        public object LiveValue { get; set; }
        public LiveKind LiveKind { get; set; }
        /// <summary>
        /// Undoes the current subscription; null when there is none, as for input events.
        /// </summary>
        public Action Stop { get; set; }
        public TextBox SendValue { get; set; }
        public Button Send { get; set; }
        public Button Inc { get; set; }
        public Button Dec { get; set; }

        public Row(DatarefBinding binding, IReadOnlyList<string> subscribed)
        {
            _script = binding.Script;
            Value = Box(binding.Value, 120);
            Live = new TextBox
            {
                Text = "-",
                Width = 130,
                IsReadOnly = true,
                Focusable = true, // so a note can be selected and copied, while readOnly still blocks editing
                Background = new SolidColorBrush(Color.Parse("#14171C")),
                Foreground = new SolidColorBrush(Color.Parse("#7FD1A8")),
                BorderThickness = new Thickness(0)
            };
            ToolTip.SetTip(Live, "Live value from the sim (read-only)");
            // A copy of the subscribed names, with the binding's own dataref put first when it is
            // missing, so the current name always appears in the list.
            var items = subscribed.ToList();
            if (!string.IsNullOrWhiteSpace(binding.Dataref) && !items.Contains(binding.Dataref))
                items.Insert(0, binding.Dataref);
            Dataref = new AutoCompleteBox
            {
                Text = binding.Dataref,
                Width = 260,
                ItemsSource = items,
                FilterMode = AutoCompleteFilterMode.ContainsOrdinal,
                MinimumPrefixLength = 0,
                MaxDropDownHeight = 320,
                Watermark = "sim/... dataref"
            };
            ToolTip.SetTip(Dataref, "Type a dataref or pick one the instrument subscribes to");
            // With MinimumPrefixLength 0, opening on focus shows every name before anything is
            // typed.
            Dataref.GotFocus += (_, _) => { if (items.Count > 0) Dataref.IsDropDownOpen = true; };
            Type = new ComboBox
            {
                Width = 90,
                ItemsSource = new[] { "FLOAT", "INT", "DOUBLE", "STRING" },
                SelectedItem = NormType(binding.Type)
            };
            Count = Box(binding.Count.ToString(), 48);
            Index = Box(binding.Index.ToString(), 72);
            ToolTip.SetTip(Index, "Element: 0 = the whole value; 1, 2, ... = that element of an array dataref");

            // Highlight bad fields as the author types.
            Count.TextChanged += (_, _) => Validate();
            Index.TextChanged += (_, _) => Validate();
            Conversion = new ComboBox
            {
                Width = 160,
                ItemsSource = DatarefTable.Conversions.Select(c => c.Item2).ToList()
            };
            // An unknown conversion id selects the entry at index 1.
            Conversion.SelectedIndex = IndexOf(binding.Conversion);
        }

        /// <summary>
        /// Count is checked first; element validation gets the parsed count only when the count is
        /// valid, otherwise null. The count error wins when both fail.
        /// </summary>
        public string Validate()
        {
            var countError = DatarefInputValidator.ValidateCount(Count.Text);
            int? count = countError == null && int.TryParse(Count.Text, out var c) ? c : null;
            var elementError = DatarefInputValidator.ValidateElement(Index.Text, count);
            Mark(Count, countError, "Count: how many values the dataref holds (1 = single value)");
            Mark(Index, elementError, "Element: 0 = the whole value; 1, 2, ... = that element of an array dataref");
            return countError ?? elementError;
        }

        /// <summary>
        /// An error gives a red 2-pixel border and puts the message in the tooltip; no error clears
        /// the border values back to the style's own and restores the help tip.
        /// </summary>
        static void Mark(TextBox box, string error, string tip)
        {
            box.BorderBrush = error == null ? null : new SolidColorBrush(Color.Parse("#E5484D"));
            box.BorderThickness = error == null ? new Thickness(1) : new Thickness(2);
            if (error == null) { box.ClearValue(TextBox.BorderBrushProperty); box.ClearValue(TextBox.BorderThicknessProperty); }
            ToolTip.SetTip(box, error ?? tip);
        }

        /// <summary>
        /// An out-of-range conversion reads as "none", an unparseable or sub-1 count as 1, an
        /// unparseable element as 0 (the whole value), and a missing type as FLOAT.
        /// </summary>
        public DatarefBinding Read()
        {
            var name = Dataref.Text ?? "";
            var conversion = Conversion.SelectedIndex >= 0 && Conversion.SelectedIndex < DatarefTable.Conversions.Length
                ? DatarefTable.Conversions[Conversion.SelectedIndex].Item1
                : "none";
            int.TryParse(Count.Text, out var count);
            int.TryParse(Index.Text, out var index);
            if (count < 1) count = 1;
            return new DatarefBinding
            {
                Value = Value.Text ?? "",
                Dataref = name,
                Script = string.IsNullOrWhiteSpace(_script) ? name : _script,
                Type = Type.SelectedItem as string ?? "FLOAT",
                Count = count,
                Index = index,
                Conversion = conversion
            };
        }

        static TextBox Box(string text, double width) => new()
        {
            Text = text,
            Width = width,
            Background = new SolidColorBrush(Color.Parse("#1B1E24")),
            Foreground = new SolidColorBrush(Color.Parse("#E8E8E8"))
        };

        /// <summary>
        /// Case-insensitive: "int" becomes "INT"; null or any unlisted type becomes FLOAT.
        /// </summary>
        static string NormType(string type)
        {
            var up = (type ?? "FLOAT").ToUpperInvariant();
            return up is "FLOAT" or "INT" or "DOUBLE" or "STRING" ? up : "FLOAT";
        }

        /// <summary>
        /// Case-insensitive search of the conversion ids; a miss returns 1.
        /// </summary>
        static int IndexOf(string id)
        {
            for (var i = 0; i < DatarefTable.Conversions.Length; i++)
                if (string.Equals(DatarefTable.Conversions[i].Item1, id, StringComparison.OrdinalIgnoreCase)) return i;
            return 1;
        }
    }
}
