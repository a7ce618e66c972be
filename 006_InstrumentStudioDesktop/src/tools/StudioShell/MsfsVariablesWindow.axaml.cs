/*
 * A window that lists the input events and L: variables a connected sim reports, lets the user
 * narrow them by search text, hands a chosen name back through a callback, and can set or step the
 * value of a selected input event. Load fills the full list from the link, ShowList filters it and
 * stores the filtered items in the list's Tag so a selected index maps back to an item. Change and
 * value events from the link are posted to the UI thread to reload or redraw, and are unsubscribed
 * when the window closes. The status line shows the last send result while one is held in _result,
 * and otherwise a connection summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using InstrumentStudio.Core;

namespace InstrumentStudio.Desktop.Views
{
    /// <summary>
    /// Browse what a connected MSFS sim exposes: its SimConnect input events
    /// and its L: variables (listed once the Simulation Instruments add-on is
    /// installed in the sim). Picks whatever runs on the sim, not the fixed
    /// catalogue.
    /// </summary>
    public sealed partial class SimVariablesWindow : Window
    {
        /// <summary>
        /// The link is both the source of the lists and the target of every send; its events are
        /// subscribed in the constructor and removed on Closed.
        /// </summary>
        private readonly SimConnectLink _sim;
        /// <summary>
        /// Receives the chosen name when Use runs.
        /// </summary>
        private readonly Action<string> _pick;
        private readonly TextBox _search;
        private readonly ListBox _list;
        private readonly TextBlock _status;
        private readonly TextBox _value;
        private readonly TextBlock _current;
        private readonly Button _send, _inc, _dec;
        /// <summary>
        /// The outcome of the last send or step. While it is non-null it replaces the summary in
        /// the status line, and changing the selection clears it.
        /// </summary>
        private string _result;
        /// <summary>
        /// The unfiltered list from the last Load, so typing in the search box filters it again
        /// without asking the sim.
        /// </summary>
        private List<SimVariablePicker.Item> _all = new List<SimVariablePicker.Item>();

        /// <summary>
        /// Uses Live.Sim and a callback that discards the name, so Use then only closes the window.
        /// </summary>
        public SimVariablesWindow() : this(Live.Sim, _ => { }) { }

        public SimVariablesWindow(SimConnectLink sim, Action<string> pick)
        {
            _sim = sim;
            _pick = pick;
            Title = "MSFS variables";
            Width = 560;
            Height = 560;
            Background = new SolidColorBrush(Color.Parse("#121417"));
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _search = new TextBox { Watermark = "Search, e.g. AUTOPILOT HDG" };
            _search.Background = new SolidColorBrush(Color.Parse("#1B1E24"));
            _search.Foreground = new SolidColorBrush(Color.Parse("#E8E8E8"));
            // Every keystroke filters _all again; nothing is read from the sim.
            _search.TextChanged += (_, __) => ShowList();
            _list = new ListBox();
            // Double-tapping a row does the same as the Use button.
            _list.DoubleTapped += (_, __) => Use();
            _status = new SelectableTextBlock
            {
                Foreground = new SolidColorBrush(Color.Parse("#8A8F98")),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            };

            var use = new Button { Content = "Use" };
            use.Click += (_, __) => Use();
            var refresh = new Button { Content = "Refresh" };
            ToolTip.SetTip(refresh, "Read the list again from Microsoft Flight Simulator");
            refresh.Click += (_, __) => Refresh();

            // The order matters: _result is cleared before ShowStatus so the summary comes back,
            // and a fresh read is requested for input events so that OnValue can later update the
            // "Now:" text that ShowCurrent first fills from the cached value or "reading...".
            _list.SelectionChanged += (_, __) =>
            {
                _result = null;
                UpdateSend();
                ShowStatus();
                string name = Selected();
                if (name != null && SimConnectLink.IsInput(name)) _sim.ReadInput(name);
                ShowCurrent();
            };

            _current = new SelectableTextBlock
            {
                Foreground = new SolidColorBrush(Color.Parse("#8A8F98")),
                VerticalAlignment = VerticalAlignment.Center,
            };
            _value = new TextBox { Watermark = "Value", Width = 90 };
            _value.Background = new SolidColorBrush(Color.Parse("#1B1E24"));
            _value.Foreground = new SolidColorBrush(Color.Parse("#E8E8E8"));
            // Enter sends at once; marking it handled keeps the key from being processed further.
            _value.KeyDown += (_, e) =>
            {
                if (e.Key == Avalonia.Input.Key.Enter) { Send(); e.Handled = true; }
            };
            // Validating on each change keeps the red border and tooltip in step with the text;
            // the returned error is not needed here.
            _value.TextChanged += (_, __) => ValueError();
            _send = new Button { Content = "Send to sim" };
            ToolTip.SetTip(_send,
                "Set the selected input event in Microsoft Flight Simulator to this value");
            _send.Click += (_, __) => Send();
            _inc = new Button { Content = "Inc" };
            ToolTip.SetTip(_inc,
                "Turn up: the event's _INC partner when there is one, otherwise its current value + 1");
            _inc.Click += (_, __) => Step("INC", 1);
            _dec = new Button { Content = "Dec" };
            ToolTip.SetTip(_dec,
                "Turn down: the event's _DEC partner when there is one, otherwise its current value - 1");
            _dec.Click += (_, __) => Step("DEC", -1);

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Avalonia.Thickness(12, 8, 12, 0),
                Children =
                {
                    new SelectableTextBlock
                    {
                        Text = "Selected input event:",
                        Foreground = new SolidColorBrush(Color.Parse("#8A8F98")),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    _value, _send, _inc, _dec, _current,
                },
            };

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Avalonia.Thickness(12),
                Children = { use, refresh, _status },
            };
            var dock = new DockPanel();
            // DockPanel docks children in the order they are added, so actions, added first, sits
            // at the very bottom with the row above it, and _list, added last, fills the space
            // that is left.
            DockPanel.SetDock(actions, Dock.Bottom);
            DockPanel.SetDock(row, Dock.Bottom);
            DockPanel.SetDock(_search, Dock.Top);
            _search.Margin = new Avalonia.Thickness(12, 12, 12, 8);
            _list.Margin = new Avalonia.Thickness(12, 0);
            dock.Children.Add(actions);
            dock.Children.Add(row);
            dock.Children.Add(_search);
            dock.Children.Add(_list);
            Content = dock;

            // These are removed on Closed so the link stops calling into a window that is gone.
            _sim.Inputs.Changed += OnChanged;
            _sim.LocalNamesChanged += OnChanged;
            _sim.Inputs.ValueChanged += OnValue;
            Closed += (_, __) =>
            {
                _sim.Inputs.Changed -= OnChanged;
                _sim.LocalNamesChanged -= OnChanged;
                _sim.Inputs.ValueChanged -= OnValue;
            };
            // Load shows whatever the link already holds, Refresh then asks the sim for new lists,
            // and UpdateSend disables the value controls until an input event is selected.
            Load();
            Refresh();
            UpdateSend();
        }

        /// <summary>
        /// Posting runs Load on the UI thread, where the controls may be touched, whichever thread
        /// raised the event.
        /// </summary>
        private void OnChanged() { Avalonia.Threading.Dispatcher.UIThread.Post(Load); }

        /// <summary>
        /// The event's name is ignored; ShowCurrent reads the current selection instead.
        /// </summary>
        private void OnValue(string _) { Avalonia.Threading.Dispatcher.UIThread.Post(ShowCurrent); }

        /// <summary>
        /// The value the sim reported for an input event, with or without its
        /// B: prefix.
        /// </summary>
        private double? CurrentOf(string name)
        {
            double value;
            // The prefix test ignores case, so "b:X" and "B:X" both look up "X". The result is
            // null while no value is stored for the name.
            string bare = name.StartsWith("B:", StringComparison.OrdinalIgnoreCase)
                ? name.Substring(2) : name;
            return _sim.Inputs.TryGetValue(bare, out value) ? value : (double?)null;
        }

        private void ShowCurrent()
        {
            string name = Selected();
            // For example, a stored 2.5 shows as "Now: 2.5" with a dot in any culture; L:
            // variables get no text.
            _current.Text = name != null && SimConnectLink.IsInput(name)
                ? "Now: " + (CurrentOf(name) is double v
                    ? v.ToString(CultureInfo.InvariantCulture) : "reading...")
                : "";
        }

        private void Refresh()
        {
            // These only ask the sim. Load shows the current contents straight away, and if the
            // answers arrive later, the Changed events subscribed in the constructor reload the
            // list again.
            _sim.RefreshInputs();
            _sim.RequestLocalNames();
            Load();
        }

        private void Load()
        {
            _all = SimVariablePicker.Live(_sim);
            ShowList();
        }

        private void ShowList()
        {
            var live = SimVariablePicker.Filter(_all, _search.Text);
            // Each row reads as the name, three spaces, then the kind in brackets; the Tag keeps
            // the matching items at the same indexes, so the name is never parsed back out of this
            // text.
            _list.ItemsSource = live.Select(
                i => i.Name + "   (" + i.Kind + ")").ToList();
            _list.Tag = live;
            // A new ItemsSource can drop the selection, so the buttons and status are recomputed.
            UpdateSend();
            ShowStatus();
        }

        private void ShowStatus()
        {
            if (_result != null) { _status.Text = _result; return; }
            // For example "120 input events, 0 L: variables", followed by the add-on hint while
            // WasmReady is false.
            _status.Text = !_sim.IsOpen
                ? "Microsoft Flight Simulator is not running. Start a flight, then press Refresh."
                : _sim.Inputs.All.Count + " input events, " + _sim.LocalNames.Count
                    + " L: variables" + (_sim.WasmReady ? ""
                        : ". Install the Simulation Instruments add-on in the sim"
                          + " to list L: variables.");
        }

        private string Selected()
        {
            var live = _list.Tag as List<SimVariablePicker.Item>;
            // Null when nothing is selected, when the Tag holds no item list, or when the index
            // falls outside the filtered list.
            return live == null || _list.SelectedIndex < 0
                || _list.SelectedIndex >= live.Count ? null : live[_list.SelectedIndex].Name;
        }

        private void UpdateSend()
        {
            // All four controls are enabled only for input events; L: variables can be picked with
            // Use but not sent from here.
            bool input = Selected() != null && SimConnectLink.IsInput(Selected());
            _send.IsEnabled = _value.IsEnabled = _dec.IsEnabled = _inc.IsEnabled = input;
        }

        private void Send()
        {
            string name = Selected();
            if (name == null || !SimConnectLink.IsInput(name)) return;
            // A send is blocked on any validator error, even for a blank box, whereas the red
            // border appears only for non-blank text.
            string error = ValueError();
            if (error != null)
            {
                Report("Not sent: " + error);
                return;
            }
            double parsed;
            // Invariant culture with NumberStyles.Float means "2.5" parses and "2,5" does not; if
            // the validator passed but parsing fails, nothing is sent and nothing is reported.
            if (!double.TryParse(_value.Text?.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out parsed)) return;
            Deliver(name, parsed);
        }

        /// <summary>
        /// Checks the value box as a FLOAT with the dataref validator, marks the
        /// box red while its text is wrong and returns the error.
        /// </summary>
        private string ValueError()
        {
            string text = _value.Text ?? "";
            string error = Core.VELTEVIKApi.DatarefInputValidator.ValidateValue("FLOAT", text);
            // A blank box is not marked red, so an untouched field does not look wrong.
            bool wrong = error != null && text.Trim().Length > 0;
            if (wrong)
            {
                _value.BorderBrush = new SolidColorBrush(Color.Parse("#E5484D"));
                _value.BorderThickness = new Avalonia.Thickness(2);
            }
            else
            {
                // Clearing the local values brings back the theme's border instead of fixing new
                // colours.
                _value.ClearValue(TextBox.BorderBrushProperty);
                _value.ClearValue(TextBox.BorderThicknessProperty);
            }
            ToolTip.SetTip(_value, wrong ? error
                : "Number to send, e.g. 1, 0 or 2.5 (use a dot for decimals)");
            return error;
        }

        /// <summary>
        /// Turn an input event up or down: send 1 to its _INC/_DEC partner when
        /// there is one, otherwise step the event's current value by one.
        /// </summary>
        private void Step(string step, double fallback)
        {
            string name = Selected();
            if (name == null || !SimConnectLink.IsInput(name)) return;
            // The partner is looked for among all input event names the link knows, not only the
            // filtered ones, and it is sent 1.
            string partner = SimVariablePicker.StepPartner(_sim.Inputs.All.Select(d => d.Name), name, step);
            if (partner != null) { Deliver(partner, 1); return; }
            // When no target comes back, a read is requested and the user is asked to press again
            // once the value has arrived.
            double? target = MsfsInputEvents.StepTarget(CurrentOf(name), fallback);
            if (target.HasValue) Deliver(name, target.Value);
            else
            {
                _sim.ReadInput(name);
                Report("Reading the current value of " + name
                    + " from the sim. Press " + (fallback > 0 ? "Inc" : "Dec")
                    + " again in a moment.");
            }
        }

        private void Deliver(string name, double value)
        {
            // Invariant formatting makes the message show a dot decimal, matching what the value
            // box accepts.
            string number = value.ToString(CultureInfo.InvariantCulture);
            // Without a connection nothing is sent and the reason goes to the status line.
            if (!_sim.IsOpen)
            {
                Report("Microsoft Flight Simulator is not connected."
                    + " Start a flight, then try again.");
                return;
            }
            bool sent = _sim.SetInput(name, value);
            // This redraws "Now:" from the cached value; any new value the sim reports arrives
            // later through OnValue.
            ShowCurrent();
            Report(sent
                ? "Sent " + number + " to " + name + "."
                : "Microsoft Flight Simulator did not accept " + number + " for " + name + ".");
        }

        private void Report(string text)
        {
            // Kept so that later ShowStatus calls, such as those from ShowList, keep showing it
            // until the selection changes.
            _result = text;
            ShowStatus();
        }

        private void Use()
        {
            var live = _list.Tag as List<SimVariablePicker.Item>;
            // Without a valid selection nothing is picked and the window stays open.
            if (live == null || _list.SelectedIndex < 0 || _list.SelectedIndex >= live.Count) return;
            _pick(live[_list.SelectedIndex].Name);
            Close();
        }
    }
}
