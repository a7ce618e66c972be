/*
 * Shows a window offering a connected device's saved panels, plus a blank one when offered, and
 * blocks the calling thread until the user picks or cancels, the device drops, or the limit
 * passes. Wait posts Show to the UI thread and polls a TaskCompletionSource every 50 ms. Show
 * builds the window and wires its buttons to Finish, which sets the result and closes the window.
 * The static window field holds the current window, so a new Show closes the previous one. Wait
 * must run off the UI thread, since it sleeps while that thread builds and serves the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core.Panel;

namespace SimulationPanel.Desktop;

/// <summary>
/// The panel a tablet is offered the instant it connects. The button stays disabled until a
/// panel is chosen, because there is no default here, only a choice.
/// </summary>
public static class TabletPanelChoiceWindow
{
    private static readonly IBrush Bg = new SolidColorBrush(Color.Parse("#1B1E24"));
    private static readonly IBrush Text = new SolidColorBrush(Color.Parse("#E6E9EF"));
    private static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#8A8F99"));
    private static readonly IBrush Amber = new SolidColorBrush(Color.Parse("#F5A30B"));

    /// <summary>
    /// The current window, if any; it is only touched from Show, Finish and Close, which run on the
    /// UI thread.
    /// </summary>
    private static Window? _window;

    /// The offer that was chosen, plus whether the wait ran out rather than a choice being made.
    public readonly record struct Result(TabletPanelChoice.Offer? Offer, bool TimedOut);

    /// Shows the choice to the user, returning the offer they picked. `peerGone` ends the wait
    /// once the device has dropped, and `limit` once time has run out, so this never waits forever.
    public static Result Wait(string deviceName, IReadOnlyList<TabletPanelChoice.Offer> offers,
        Func<bool> peerGone, TimeSpan limit)
    {
        // Asynchronous continuations keep code awaiting the task from running inline inside a UI
        // click handler's TrySetResult.
        var src = new TaskCompletionSource<TabletPanelChoice.Offer?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        Dispatcher.UIThread.Post(() => Show(deviceName, offers, src));

        var deadline = DateTime.UtcNow + limit;
        // Polls rather than awaits, so peerGone is checked too; a 30-second limit gives about 600
        // checks.
        while (!src.Task.IsCompleted && DateTime.UtcNow < deadline)
        {
            if (peerGone())
            {
                // TrySetResult in Finish means a click arriving after this return cannot change
                // the result.
                Dispatcher.UIThread.Post(() => Finish(src, null));
                return new Result(null, false);
            }
            Thread.Sleep(50);
        }

        // The task may finish just as the deadline passes; this check reports that choice rather
        // than a timeout.
        if (!src.Task.IsCompleted)
        {
            Dispatcher.UIThread.Post(() => Finish(src, null));
            return new Result(null, true);
        }
        // Null here means the user cancelled or closed the window, which is not a timeout.
        return new Result(src.Task.Result, false);
    }

    private static void Show(string deviceName, IReadOnlyList<TabletPanelChoice.Offer> offers,
        TaskCompletionSource<TabletPanelChoice.Offer?> src)
    {
        // Closing an earlier window fires its Closed handler, which resolves that earlier wait
        // with null.
        Close();

        var w = new Window
        {
            Title = "Choose a panel",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            Topmost = true,
            ShowInTaskbar = true,
            Background = Bg,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };

        // Captured by the row handlers and the show button; it stays null until a row is clicked,
        // which is why the button starts disabled.
        TabletPanelChoice.Offer? selected = null;
        var show = new Button
        {
            Content = "Show this panel",
            IsEnabled = false,
            MinWidth = 140,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Background = Amber,
            Foreground = Brushes.Black,
        };

        var list = new StackPanel { Spacing = 6 };
        // Blank offers get their own button below instead of a row.
        var panels = offers.Where(o => !o.Blank).ToList();
        if (panels.Count == 0)
        {
            list.Children.Add(new TextBlock
            {
                Text = "No saved panels yet.",
                Foreground = Muted,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
        }
        foreach (var offer in panels)
        {
            var row = new Button
            {
                Content = offer.Title,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Tag = offer,
            };
            row.Click += (_, _) =>
            {
                selected = offer;
                show.IsEnabled = true;
                // Clears every row's background so only the clicked row stays highlighted.
                foreach (var b in list.Children.OfType<Button>())
                    b.Background = Brushes.Transparent;
                row.Background = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0x8C));
                row.Foreground = Brushes.White;
            };
            list.Children.Add(row);
        }

        var body = new StackPanel { Margin = new Thickness(22), Spacing = 8 };
        body.Children.Add(new TextBlock
        {
            Text = PairingCopy.ChoosePanel(deviceName),
            Foreground = Text,
            FontSize = 16,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        body.Children.Add(list);

        if (offers.Any(o => o.Blank))
        {
            var blank = new Button
            {
                Content = "New blank panel",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            // Chooses at once with no confirmation; if several offers are blank, the first is
            // used.
            blank.Click += (_, _) => Finish(src, offers.First(o => o.Blank));
            body.Children.Add(blank);
            body.Children.Add(new TextBlock
            {
                Text = "Empty, and the size of this device's screen.",
                Foreground = Muted,
                FontSize = 13,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
        }

        var cancel = new Button
        {
            Content = "Cancel",
            MinWidth = 90,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        cancel.Click += (_, _) => Finish(src, null);

        show.Click += (_, _) =>
        {
            if (selected != null) Finish(src, selected);
        };

        var foot = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 12, 0, 0),
        };
        foot.Children.Add(cancel);
        Grid.SetColumn(show, 1);
        show.HorizontalAlignment = HorizontalAlignment.Right;
        foot.Children.Add(show);
        body.Children.Add(foot);

        w.Content = body;
        // Also runs after Finish closes the window; TrySetResult then has no effect. The identity
        // check stops an old window from clearing a newer one's reference.
        w.Closed += (_, _) =>
        {
            if (ReferenceEquals(_window, w)) _window = null;
            src.TrySetResult(null);
        };
        _window = w;
        w.Show();
        w.Activate();
        w.Topmost = true;
    }

    private static void Finish(TaskCompletionSource<TabletPanelChoice.Offer?> src,
        TabletPanelChoice.Offer? offer)
    {
        src.TrySetResult(offer);
        Close();
    }

    private static void Close()
    {
        var w = _window;
        _window = null;
        if (w == null) return;
        // The reference is cleared before closing, so a failed close cannot leave a stale window
        // behind.
        try { w.Close(); } catch { /* already gone */ }
    }
}
