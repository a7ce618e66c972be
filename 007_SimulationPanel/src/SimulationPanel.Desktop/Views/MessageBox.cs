using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace SimulationPanel.Desktop.Views;

/// <summary>A plain modal question that answers in place, for callers that cannot await.</summary>
public static class MessageBox
{
    /// <summary>
    /// Shows <paramref name="text"/> with OK and Cancel and waits for the answer; true only for OK.
    /// A destructive question has no default button, so Enter alone cannot confirm it.
    /// </summary>
    public static bool Confirm(string title, string text, bool destructive = false, Window? owner = null)
    {
        var answer = false;
        var dlg = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        var ok = new Button { Content = "OK", IsDefault = !destructive };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        ok.Click += (_, _) => { answer = true; dlg.Close(); };
        cancel.Click += (_, _) => dlg.Close();
        dlg.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { ok, cancel },
                },
            },
        };
        using var closed = new CancellationTokenSource();
        dlg.Closed += (_, _) => closed.Cancel();
        if (owner is null) dlg.Show();
        else _ = dlg.ShowDialog(owner);
        // Runs the UI loop here until the window closes, so the answer is known on return.
        Dispatcher.UIThread.MainLoop(closed.Token);
        return answer;
    }
}
