using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using InstrumentStudio.Core.Aviation;

namespace InstrumentStudio.Ui;

/// <summary>The one-time, plain-language notice shown before
/// Studio first listens on the network: Windows shows its own
/// firewall prompt as Studio opens the port, and the sim's
/// machine has to be allowed through Private networks to reach
/// it. It explains what the prompt is and what to tick, then
/// remembers the choice so it is not shown again.</summary>
public static class LanFirewallWindow
{
    /// <summary>Shown before Studio opens a port, while the notice
    /// still needs showing. False means the pilot backed out; a cancel
    /// is not remembered, so the next visit asks again.</summary>
    public static async System.Threading.Tasks.Task<bool> AllowListenAsync(Window? owner)
    {
        if (!LanFirewallNotice.NeedsPrompt()) return true;
        var agreed = await ShowAsync(owner);
        if (agreed) LanFirewallNotice.RememberContinued();
        return agreed;
    }

    /// <summary>Refreshes LAN sharing. When a parent seat is set up,
    /// the notice is asked first, and declining it turns listening
    /// off.</summary>
    public static async System.Threading.Tasks.Task StartLanShareAsync(Window? owner)
    {
        var declined = ParentSeat.Load() != null && !await AllowListenAsync(owner);
        if (declined) LanDataService.Refresh(listen: false);
        else LanDataService.Refresh(listen: true);
    }

    private static async System.Threading.Tasks.Task<bool> ShowAsync(Window? owner)
    {
        var go = false;
        var dlg = new Window
        {
            Title = "Windows may ask to allow Studio on the network",
            Width = 520,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#1B1E24")),
        };
        var body = new TextBlock
        {
            Text =
                "Studio is about to listen on your network so this computer "
                + "can share aviation data with your other cockpit computers, "
                + "or find a computer that is already sharing it.\n\n"
                + "Windows may ask to allow Simulation Instruments Studio "
                + "through Windows Firewall.\n\n"
                + "Check Private networks (home or work) and choose Allow "
                + "access. Leave Public unchecked unless you understand the "
                + "risk of allowing this on a cafe, airport, or other public "
                + "network.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#D0D3D8")),
        };
        var go_btn = new Button { Content = "Continue", IsDefault = true };
        var cancel_btn = new Button { Content = "Cancel", IsCancel = true };
        go_btn.Click += (_, _) => { go = true; dlg.Close(); };
        cancel_btn.Click += (_, _) => { go = false; dlg.Close(); };
        dlg.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 12,
            Children =
            {
                body,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel_btn, go_btn },
                },
            },
        };
        if (owner != null) await dlg.ShowDialog(owner);
        else { var closed = new TaskCompletionSource(); dlg.Closed += (_, _) => closed.TrySetResult(); dlg.Show(); await closed.Task; }
        return go;
    }
}
