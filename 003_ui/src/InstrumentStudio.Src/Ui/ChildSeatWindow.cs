/*
 * Shows a modal dialog that links this computer to another computer's data subscription on the
 * local network. Candidate computers come either from a timed network discovery, which first asks
 * for firewall permission, or from a typed address. Use then attaches through the LAN data client,
 * refreshes the data service and closes. ShowFound keeps the found list and the ListBox items in
 * the same order, so the selected index picks the matching entry. The status text first reports an
 * existing live link or a freed note, and the method returns attached once the dialog closes.
 */
using InstrumentStudio.Core.Aviation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
namespace InstrumentStudio.Ui;
public static class ChildSeatWindow
{
    public static async Task<bool> Show(Window owner)
    {
        var attached = false;
        var dlg = new Window
        {
            Title = "Use a data subscription from another computer",
            Width = 520,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#1B1E24")),
        };

        var note = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#D0D3D8")),
            Text = "The other computer must already be using your data subscription, and both computers must be on the same network. "
                + "This does not use one of the 2 computers on the subscription. This computer keeps the data while that computer keeps the subscription. "
                + "If that computer frees it, this computer stops using the data. Only do this on your own network: any computer here can ask to use the subscription while the signed-in computer keeps it.",
        };
        var result = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#C9A227")) };
        var list = new ListBox { MaxHeight = 140 };
        var address = new TextBox { Watermark = "Or type the address, such as 192.168.1.20" };
        var find = new Button { Content = "Find computers on this network" };
        var use = new Button { Content = "Use that computer's subscription" };
        var close = new Button { Content = "Close" };
        var found = new List<DiscoveredParent>();

        // Find stays disabled until the search ends, so two searches cannot overlap.
        find.Click += async (_, _) =>
        {
            find.IsEnabled = false;
            // If firewall permission is refused, no discovery runs, but a typed address still
            // works.
            if (!await LanFirewallWindow.AllowListenAsync(dlg))
            {
                result.Text = "Not looking on the network. You can still type the other computer's address.";
                find.IsEnabled = true;
                return;
            }
            result.Text = "Searching for another Simulation Instruments Studio session…";
            // The discovery object is disposed when this handler ends, after its results have been
            // read.
            using var disc = new LanDataDiscovery();
            disc.Start();
            if (disc.Error != null)
            {
                result.Text = disc.Error + " You can still type the other computer's address.";
            }
            else
            {
                // Waits a fixed 1.6 seconds for replies, then takes a snapshot of what was found.
                await Task.Delay(1600);
                ShowFound(disc.Found());
            }
            find.IsEnabled = true;
        };

        use.Click += async (_, _) =>
        {
            use.IsEnabled = false;
            try
            {
                string? addr = null;
                var port = 0;
                // A list choice is used only while the address box is blank, so any typed text
                // wins over the selection. The bounds check guards against an index that does not
                // match the current found list.
                if (list.SelectedIndex >= 0 && list.SelectedIndex < found.Count && string.IsNullOrWhiteSpace(address.Text))
                {
                    addr = found[list.SelectedIndex].Address;
                    port = found[list.SelectedIndex].Port;
                }
                else if (!LanDataBeacon.TryParseAddress(address.Text, out addr, out port))
                {
                    result.Text = "Choose a computer from the list, or type its address.";
                    use.IsEnabled = true;
                    return;
                }
                result.Text = "Asking that computer to share its subscription…";
                var saved = await LanDataClient.AttachAsync(addr, port);
                // A refresh failure is ignored, because the attach has already succeeded by this
                // point.
                try { LanDataService.Refresh(true); }
                catch { }
                attached = true;
                // A blank email leaves out the "for" part, and a blank parent label falls back to
                // the address that was used.
                result.Text = "This computer now uses the data subscription" + (string.IsNullOrWhiteSpace(saved.Email) ? "" : " for " + saved.Email)
                    + " from " + (string.IsNullOrWhiteSpace(saved.ParentLabel) ? addr : saved.ParentLabel) + ".";
                dlg.Close();
            }
            catch (Exception ex)
            {
                // Any attach error is shown as-is. Use is re-enabled below, so another try is
                // possible.
                result.Text = ex.Message;
            }
            use.IsEnabled = true;
        };
        close.Click += (_, _) => dlg.Close();

        void ShowFound(IReadOnlyList<DiscoveredParent> rows)
        {
            // Replaces found with a new list, so indices match the rebuilt ListBox items. The
            // first entry is preselected when there are any.
            found = rows.ToList();
            list.Items.Clear();
            foreach (var row in found) list.Items.Add(row.Label);
            if (found.Count == 0)
            {
                result.Text = "No computer sharing a data subscription was found. It must be on and already using the subscription. You can type its address.";
                return;
            }
            list.SelectedIndex = 0;
            result.Text = "Found " + found.Count + ". Choose one, or type an address, then use that computer's subscription.";
        }

        // An existing link is reported only while it is live. Otherwise a note about a freed link,
        // if there is one, is shown instead.
        var existing = ChildSeat.IsLive() ? ChildSeat.Load() : null;
        if (existing != null)
            result.Text = "This computer already uses the subscription from " + (string.IsNullOrWhiteSpace(existing.ParentLabel) ? "another computer" : existing.ParentLabel) + ".";
        else
        {
            var freed = ChildSeat.FreedNote();
            if (freed != null) result.Text = freed;
        }

        dlg.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 8,
            Children =
            {
                note,
                find,
                list,
                address,
                use,
                result,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { close }
                }
            }
        };
        // Unlike the activation dialog, this always opens modally, so attached reflects the user's
        // actions before it is returned.
        await dlg.ShowDialog(owner);
        return attached;
    }
}
