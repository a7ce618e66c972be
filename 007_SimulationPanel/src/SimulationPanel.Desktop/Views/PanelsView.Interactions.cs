using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.PanelStream;
using InstrumentStudio.Ui;

namespace SimulationPanel.Desktop.Views;

/// <summary>
/// The tablet display: choosing a viewer and its design size, pairing and streaming the panel to
/// it, and the text scale of instruments. One partial of PanelsView.
/// </summary>
public partial class PanelsView
{
    private Control SightRow(ViewerSight sight, Action chosen)
    {
        var row = new Button { Content = SightText(sight), Tag = sight, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        row.Click += (_, _) =>
        {
            // Only one chosen: the last click decides, and every other row steps back.
            if (_chosenRow != null)
            {
                _chosenRow.Background = Brushes.Transparent;
                if (_chosenInk != null) _chosenRow.Foreground = _chosenInk;
            }
            _chosenInk = row.Foreground;
            _chosenSight = row.Tag as ViewerSight ?? sight;
            _chosenRow = row;
            row.Background = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0x8C));
            row.Foreground = Brushes.White;
            if (_tabletNext != null) _tabletNext.IsEnabled = true;
            chosen();
        };
        return row;
    }

    private Control SavedRow(TabletTarget target, Action chosen)
    {
        var row = new Button { Content = target.Name, HorizontalAlignment = HorizontalAlignment.Stretch };
        row.Click += (_, _) =>
        {
            _chosenSight = new ViewerSight
            {
                Id = target.ViewerId, Name = target.Name, Address = target.Address,
                UsableWidth = target.Width, UsableHeight = target.Height,
                DecoderLong = target.DecoderLong, DecoderShort = target.DecoderShort,
            };
            if (_tabletNext != null) _tabletNext.IsEnabled = true;
            chosen();
        };
        var drifted = target.ReportedUsableWidth > 0
            && (target.ReportedUsableWidth != target.Width || target.ReportedUsableHeight != target.Height);
        var facts = target.Name + "  design " + target.Width + " x " + target.Height
            + (target.ReportedUsableWidth > 0 ? "  last report " + target.ReportedUsableWidth + " x " + target.ReportedUsableHeight : "")
            + "  picture " + TabletStreamSize.For(target);
        var note = new TextBlock
        {
            Text = drifted ? "The viewer size changed. The layout stays at the design size until you change it." : "Saved target.",
            TextWrapping = TextWrapping.Wrap, Opacity = 0.75,
        };
        var fit = new Button { Content = "Set design size to the reported viewport", IsVisible = drifted };
        fit.Click += (_, _) =>
        {
            TabletLayout.AdoptUsableSize(target);
            if (_vm.Document.ActiveTabletId == target.Id)
            {
                // Mirror the new size into the view the operator is editing, or the next save
                // would write the old one back.
                _vm.Document.Display.Width = target.Width;
                _vm.Document.Display.Height = target.Height;
            }
            StatusText.Text = "Design size is now " + target.Width + " x " + target.Height + ". Instruments were not moved.";
            FillDisplays();
            RebuildCanvas();
        };
        var card = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x46, 0x4A, 0x52)), BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Child = new StackPanel { Spacing = 4, Children = { row, new TextBlock { Text = facts, TextWrapping = TextWrapping.Wrap }, note, fit } },
        };
        return card;
    }

    private void ClosePairing(bool stopHost)
    {
        if (_pairEnding) return;
        _pairEnding = true;
        try
    {
        if (stopHost)
        {
            // A stream serves every paired viewer at once, so closing the window of one must not
            // end the picture on the others. When another viewer still has a picture flowing,
            // detach only this one. Only when this one is the last does the whole stream stop.
            var viewerId = TabletLayout.Active(_vm.Document)?.ViewerId;
            var stream = TabletStreams.Current;
            var othersKeep = stream != null && stream.Feeds.Any(f => f.Connected && !string.Equals(f.ViewerId, viewerId, StringComparison.Ordinal));
            stream?.UseResume(null, null);
            if (othersKeep && !string.IsNullOrEmpty(viewerId))
            {
                stream!.StopViewer(viewerId!);
                StatusText.Text = "Stream stopped on this tablet. The others are still showing their panels.";
            }
            else
            {
                // Give the stop screens a moment on the tablets, so the apps see "stopped" and
                // release, rather than the picture being cut off under them.
                stream?.WaitQuiet(400);
                stream?.Stop();
                StatusText.Text = "Stream stopped.";
            }
            _pairing.Stop();
        }
        else
        {
            // Leaving the code page: the stream keeps running.
            _pairing.DismissWhileRunning();
        }
        if (TabletPairWindow.IsOpen) TabletPairWindow.Completed();
        if (!_pairing.Listening) _streamWatch?.Stop();
        SyncLaunchUi();
    }
        finally { _pairEnding = false; }
    }

    /// Ask a tablet that is showing another app to come to the front, and time the request from
    /// when it was sent, so a tablet that never answers is reported as such instead of leaving the
    /// pair page waiting.
    private void AskWake(TabletTarget target)
    {
        _wakeName = target.Name;
        _wakeStarted = DateTime.UtcNow;
        _wakeAnswered = false;
        TabletWake.Send(target.Address, HostIdentity.DisplayName(), 9740, ok =>
        {
            if (ok) Avalonia.Threading.Dispatcher.UIThread.Post(() => _wakeAnswered = true);
        });
    }

    private void StreamWatchTick()
    {
        if (!_pairing.Listening) { _streamWatch?.Stop(); return; }

        // A wakeup that never gets an answer: the same sentence as a picture that would not come.
        if (!_wakeAnswered && _wakeStarted is DateTime sent)
        {
            var pictureFlowing = TabletStreams.Current?.PictureFlowing == true;
            var line = TabletWake.Status(pictureFlowing, sent, DateTime.UtcNow, _wakeName!);
            if (line != null)
            {
                _wakeAnswered = true;
                StatusText.Text = line;
            }
            else if (pictureFlowing)
            {
                _wakeAnswered = true;
            }
        }

        var stream = TabletStreams.Current;

        // The pair window is showing a code while another device connected: the order the hub
        // opened the streams is not a fact to show the person, so the verified picture decides.
        if (TabletPairWindow.IsOpen && TabletPairPolicy.PictureIsThisViewer(
            TabletPairWindow.PairingViewer, stream?.Feeds.Select(f => (f.ViewerId, f.Connected))))
        {
            TabletPairWindow.Completed("picture " + TabletPairWindow.PairingViewer);
            _pairing.DismissWhileRunning();
        }

        // Only a stream that has ended ends anything.
        if (TabletStreams.Current?.Running == true) return;
        _pairing.NoteHostEnded();
        StatusText.Text = "The stream stopped.";
        if (TabletPairWindow.IsOpen) ClosePairing(stopHost: false);
        else SyncLaunchUi();
        _streamWatch?.Stop();
    }

    private void WatchStream()
    {
        _streamWatch ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        if (!_streamWatchHooked)
        {
            _streamWatchHooked = true;
            _streamWatch.Tick += (_, _) => PeriodicTrace.Run("stream-watch", StreamWatchTick);
        }
        if (!_streamWatch.IsEnabled) _streamWatch.Start();
    }

    /// <summary>Show the drawn panel on the chosen tablet: a tablet already showing it or trusted
    /// streams straight away, anything else opens the window with the code to type on the tablet,
    /// while the stream is already waiting.</summary>
    private void LaunchTabletStream()
    {
        var target = TabletLayout.Active(_vm.Document);
        if (target == null) { StatusText.Text = "Choose a device first."; return; }
        var stream = TabletStreams.Current;
        if (stream == null) { StatusText.Text = "This window cannot start a stream."; return; }

        // The test picture follows the device being edited and the picture the devices show.
        stream.Aim(target.ViewerId, _vm.Document.Name);

        // A picture already going out for this panel asks nobody again. So does a panel built
        // anew while that picture is still out: it belongs to this session, and the device keeps
        // the key it proved already.
        if (stream.Shows(target.ViewerId, _vm.Document)
            || (stream.SessionOpen && stream.Feeds.Count <= 1 && stream.Feeds.All(f => f.ViewerId == target.ViewerId || string.IsNullOrEmpty(f.ViewerId))))
        {
            var good = stream.Start(_vm.Document, target.Width, target.Height, stream.Token ?? TabletStreams.NewToken(), stream.Port > 0 ? stream.Port : 9740);
            if (good == null) TabletPanelMemory.Remember(target.ViewerId!, _panelPath);
            _pairing.MarkListening(good == null);
            StatusText.Text = good == null ? "Showing this panel on " + target.Name + "." : good;
            SyncLaunchUi();
            return;
        }

        // A tablet already approved on this machine, in this run or from the trust list, streams
        // its working panel as soon as the stream is up, with no code.
        var tier = StudioLicense.Current(null, null);
        var alwaysTrust = TabletTrust.IsTrusted(target.ViewerId, tier);
        var inSession = TabletTrust.InSession(target.ViewerId);
        var silent = TabletPairPolicy.Decide(TabletPairPolicy.Entry.PanelBuilder, tier, alwaysTrust, alwaysTrust || inSession, rememberedPanel: false, codeWasShown: true, inThisSession: inSession);
        if (silent.Silent)
        {
            stream.UseResume(target.ViewerId, null);
            stream.UseApproval((kind, _) => TabletPairWindow.OnUi(() =>
            {
                if (kind == "resume") return null;
                var refusal = PairPrompt.Admit(kind, TabletPairWindow.Refused);
                if (refusal == null && kind == "code") { TabletTrust.Grant(target.ViewerId, tier); TabletTrust.NoteSession(target.ViewerId); }
                return refusal;
            }));
            var silentMessage = stream.Start(_vm.Document, target.Width, target.Height, TabletStreams.NewToken(), 9740);
            if (silentMessage == null) TabletPanelMemory.Remember(target.ViewerId!, _panelPath);
            _pairing.MarkListening(silentMessage == null);
            if (silentMessage == null) { WatchStream(); AskWake(target); }
            else { stream.UseResume(null, null); stream.UseApproval(null); }
            StatusText.Text = silentMessage == null ? "Waiting for " + target.Name + "." : silentMessage;
            SyncLaunchUi();
            return;
        }

        if (!_pairing.TryOpen())
        {
            if (TabletPairWindow.IsOpen) TabletPairWindow.BringForward();
            return;
        }
        var token = TabletStreams.NewToken();
        var attempt = _pairing.Attempt;
        stream.UseResume(null, null);
        stream.UseApproval((kind, _) => TabletPairWindow.OnUi(() =>
        {
            if (!_pairing.IsCurrent(attempt)) return "denied";
            var refusal = PairPrompt.Admit(kind, TabletPairWindow.Refused);
            if (refusal == null && kind == "code") { TabletTrust.Grant(target.ViewerId, tier); TabletTrust.NoteSession(target.ViewerId); }
            return refusal;
        }));
        var message = stream.Start(_vm.Document, target.Width, target.Height, token, 9740);
        if (message == null) TabletPanelMemory.Remember(target.ViewerId!, _panelPath);
        _pairing.MarkListening(message == null);
        if (message == null) { WatchStream(); AskWake(target); }
        StatusText.Text = message == null ? "Waiting for the device." : message;
        SyncLaunchUi();
        if (message != null) { _pairing.Stop(); return; }
        if (stream.CodeUsed) stream.RefreshCode();
        TabletPairWindow.Open(new TabletPairPrompt
        {
            ViewerId = target.ViewerId,
            TabletName = string.IsNullOrWhiteSpace(target.Name) ? "Tablet" : target.Name,
            Code = stream.PairCode ?? "",
            Computer = HostIdentity.DisplayName(),
            Network = TabletPairCopy.ThisNetwork(),
            BasicNote = silent.BasicNote,
        },
        // Stop only when the tablet really is showing this panel. Closing the dialog
        // while a code is still pending just lets it lapse, and the stream keeps waiting.
        onClosed: () =>
        {
            var live = TabletStreams.Current;
            var id = target.ViewerId;
            var showing = live?.Feeds.Any(f => f.Connected && f.ViewerId == id) == true;
            ClosePairing(stopHost: TrayPairing.StopOnDialogClose(live?.HelloAccepted == true, showing));
        },
        onRefresh: () =>
        {
            var fresh = stream.RefreshCode();
            if (fresh == null)
                TabletPairWindow.SetStatus("A device is already connected, so the code stays.");
            else
                TabletPairWindow.SetCode(fresh);
        });
    }

    /// <summary>Set the selected instruments' own text scale. Values below 1 are how a long
    /// translated or product-specific label fits the box the layout allows it.</summary>
    private void ShowTextScale(PanelInstrument clicked)
    {
        var targets = _selected.Contains(clicked.InstanceId)
            ? SelectedInstruments().ToList()
            : new List<PanelInstrument> { clicked };
        var before = targets.ToDictionary(t => t, t => t.TextScale);
        Button Chip(string text, Action act)
        {
            var button = new Button { Content = text };
            button.Click += (_, _) => act();
            return button;
        }
        var slider = new Slider { Minimum = 0.5,
            Maximum = 2.0,
            Value = clicked.TextScale ?? 1.0, TickFrequency = 0.05, IsSnapToTickEnabled = true,
            MinWidth = 220, VerticalAlignment = VerticalAlignment.Center };
        var label = new TextBlock { Width = 44, VerticalAlignment = VerticalAlignment.Center, TextAlignment = Avalonia.Media.TextAlignment.Right };
        slider.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            label.Text = PanelTextScale.Label(slider.Value);
            foreach (var t in targets) t.TextScale = PanelTextScale.Normalize(slider.Value);
            StatusText.Text = "Text scale " + label.Text + ". Save applies it to the panel.";
            ShowProperties();
            RebuildCanvas();
        };
        label.Text = PanelTextScale.Label(slider.Value);
        var w = new Avalonia.Controls.Window { Title = "Text scale", SizeToContent = SizeToContent.WidthAndHeight, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };

        Button Choice(double value, string text) => Chip(text, () => { slider.Value = value; });
        var quick = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (var f in new[] { 0.75, 1.0, 1.25, 1.5 })
            quick.Children.Add(Choice(f, PanelTextScale.Label(f)));

        // Cancel puts whatever the selection held a moment ago back, not the clicked value.
        var done = false;
        void Restore()
        {
            if (done) return;
            foreach (var t in targets) t.TextScale = before.TryGetValue(t, out var v) ? v : null;
            ShowProperties();
            RebuildCanvas();
            done = true;
            w.Close();
        }
        w.Closed += (_, _) => { if (!done) Restore(); };
        w.Content = new StackPanel { Margin = new Thickness(12), Spacing = 8, Children =
        {
            new TextBlock { Text = (targets.Count == 1 ? InstrumentName(clicked) : targets.Count + " instruments") + ": text size, times the global size", TextWrapping = TextWrapping.Wrap, MaxWidth = 300 },
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { slider, label } },
            quick,
            new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 6, Children =
            {
                Chip("Reset to 1.0", () => { slider.Value = 1.0; }),
                Chip("Cancel", Restore),
                Chip("OK", () => { done = true; w.Close(); })
            } }
        } };
        var owner = TopLevel.GetTopLevel(this) as Avalonia.Controls.Window;
        if (owner != null) w.ShowDialog(owner); else w.Show();
    }
}
