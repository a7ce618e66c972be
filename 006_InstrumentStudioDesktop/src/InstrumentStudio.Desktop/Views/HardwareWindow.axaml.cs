/*
 * Lists the controllers that Live.Hardware reports, lets the user edit a list of pin lines for the
 * selected one, and sends that list or WiFi settings to it. A one-second timer pumps Live.Hardware
 * and then posts RefreshBoards to the UI thread. RefreshBoards reassigns the selection, which
 * raises SelectionChanged and so calls LoadSelected, which copies that board's pins into _pins.
 * Add and double-tap removal change _pins and redraw it through RefreshPins. The timer is disposed
 * when the window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using InstrumentStudio.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace InstrumentStudio.Desktop.Views
{
    /// <summary>Sets up ESP32 hardware controllers: finds each one on the network,
    /// shows what it has reported, and sends a pin list.</summary>
    public partial class HardwareWindow : Window
    {
        readonly List<string> _pins = new();
        readonly System.Timers.Timer _timer;
        string _selected = "";

        public HardwareWindow()
        {
            InitializeComponent();
            BoardList.SelectionChanged += (_, _) => LoadSelected();
            PinList.DoubleTapped += (_, _) =>
            {
                if (PinList.SelectedItem is string pin) { _pins.Remove(pin); RefreshPins(); }
            };
            _timer = new System.Timers.Timer(1000);
            // Elapsed fires on a System.Timers thread, so the list update is posted to the UI
            // thread and not run here.
            _timer.Elapsed += (_, _) => { Live.Hardware.PumpIfIdle(); Dispatcher.UIThread.Post(RefreshBoards); };
            _timer.Start();
            Closed += (_, _) => _timer.Dispose();
            RefreshBoards();
        }

        void RefreshBoards()
        {
            var names = Live.Hardware.Boards().Select(b => b.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Prefers the current selection, then the last loaded name; if neither is in the new
            // list, the first board is selected.
            var keep = (BoardList.SelectedItem as string) ?? _selected;
            BoardList.ItemsSource = names;
            if (names.Count > 0) BoardList.SelectedItem = names.Contains(keep) ? keep : names[0];
        }

        void LoadSelected()
        {
            // Reselecting the loaded board returns early while _pins has entries, so the timer's
            // refresh does not overwrite local edits; an empty list is reloaded from the board.
            if (BoardList.SelectedItem is not string name || name == _selected && _pins.Count > 0) return;
            _selected = name;
            var board = Live.Hardware.Boards().FirstOrDefault(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            _pins.Clear();
            if (board != null) _pins.AddRange(board.Pins);
            RefreshPins();
        }

        void RefreshPins()
        {
            PinList.ItemsSource = null;
            // Binds an array copy, so the control shows _pins only as of the last RefreshPins
            // call.
            PinList.ItemsSource = _pins.ToArray();
        }

        /// <summary>
        /// Text of " 4 " becomes "BTN 4"; empty text adds nothing.
        /// </summary>
        void OnAddButton(object sender, RoutedEventArgs e) => Add(PinA.Text is { Length: > 0 } p ? "BTN " + p.Trim() : null);
        void OnAddSwitch(object sender, RoutedEventArgs e) => Add(PinA.Text is { Length: > 0 } p ? "SW " + p.Trim() : null);
        void OnAddEncoder(object sender, RoutedEventArgs e)
        {
            var a = PinA.Text?.Trim(); var b = PinB.Text?.Trim(); var c = PinC.Text?.Trim();
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return;
            // A and B are required and C is optional, so a=12, b=13 and no C give "DIAL 12 13".
            Add(string.IsNullOrEmpty(c) ? $"DIAL {a} {b}" : $"DIAL {a} {b} {c}");
        }
        void Add(string? line) { if (string.IsNullOrWhiteSpace(line)) return; _pins.Add(line!); RefreshPins(); }

        void OnSendPins(object sender, RoutedEventArgs e)
        {
            if (BoardList.SelectedItem is not string name || string.IsNullOrWhiteSpace(name)) return;
            // Sends the whole edited list under the selected board's name.
            Live.Hardware.PushConfig(name, _pins, null, null);
        }

        void OnSendNetwork(object sender, RoutedEventArgs e)
        {
            if (BoardList.SelectedItem is not string name || string.IsNullOrWhiteSpace(name)) return;
            Live.Hardware.PushNetwork(name, Ssid.Text ?? "", Password.Text ?? "", Host.Text ?? "");
        }

        /// <summary>A new controller that is not on the network yet: it is still in its
        /// own setup network and answers at its setup address.</summary>
        void OnSendSetup(object sender, RoutedEventArgs e)
        {
            var ok = HardwareBus.TrySetup(string.IsNullOrWhiteSpace(SetupAddress.Text) ? "192.168.4.1" : SetupAddress.Text.Trim(),
                Ssid.Text ?? "", Password.Text ?? "", Host.Text ?? "", _selected is { Length: > 0 } ? _selected : "ESP32");
            // The result is shown only in the window title.
            Title = ok
                ? "ESP32 hardware - WiFi settings sent"
                : "ESP32 hardware - no controller answered at the setup address";
        }
    }
}
