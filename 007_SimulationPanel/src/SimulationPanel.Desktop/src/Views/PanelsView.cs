/*
 * Builds the catalogue-row and panel-row context menus, the license-check window and a set of
 * small modal dialogs for the PanelsView control. Each menu is built fresh on each click from the
 * row's DataContext, and its handlers report back through the shared StatusText line. The dialogs
 * here are all laid out by BuildDialog and shown modally over FindOwnerWindow. In each one, a
 * button's click handler writes a captured local and closes the window, and the awaiting method
 * then returns that local. Network checks and panel searches run on the thread pool, and any UI
 * update from them is posted back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Sealing;
using InstrumentStudio.Ui;
using SimulationPanel.Desktop.Licensing;

namespace SimulationPanel.Desktop.Views;

/// <summary>Downloads, receiving, and addons — the panels we can drive on this machine.</summary>
public partial class PanelsView : UserControl
{
    // Ask the store once more, then tell the user which packs went away
    // because the purchase was refunded.
    private void RefreshRemoved()
    {
        // Collects the first seal id of each library folder so the store check also covers packs
        // found there; folders with no seal id add nothing.
        var extra = new List<string>();
        foreach (var item in _libFolders.Folders)
            if (SealedLicense.SealIds(item).FirstOrDefault() is { } id)
                extra.Add(id);

        // The task is not awaited, so the method returns at once and the store check runs in the
        // background.
        System.Threading.Tasks.Task.Run(async () =>
        {
            // Keeps only the pairs whose answer is Refunded and takes the first element of each
            // for the message.
            var gone = (await LicenseCheck.RunAsync(
                    SealedLicense.LicensesFolder, CheckState, MachineId.Current(),
                    LicenseRemoval.BaseUrl(), extra))
                .Where(p => p.Item2 == LicenseCheck.Answer.Refunded)
                .Select(p => p.Item1)
                .ToList();
            // When nothing was refunded, no message is shown and nothing is reloaded; otherwise
            // the UI work is posted because controls must be touched on the UI thread.
            if (gone.Count > 0)
                Dispatcher.UIThread.Post(() =>
                {
                    StatusText.Text = "Removed because the purchase was refunded: "
                                      + string.Join(", ", gone);
                    // Reloads the libraries so the removed packs drop out of the list.
                    LoadAllLibraries();
                });
        });
    }

    // A catalogue row's menu: the instrument data, hiding the row (the file
    // is not deleted), the panel's folder and, for a bought panel, the store
    // page and the activation code.
    private void OnAddonRowContextHint(object sender, TappedEventArgs e)
    {
        if (sender is not Border border || border.DataContext is not CatalogItem item) return;
        // The hidden state is read once when the menu opens, so the header text and the action of
        // the hide item always agree with each other.
        var hiddenNow = LibraryHide.IsHidden(item);
        // Pointer placement opens the menu where the tap happened.
        var menu = new ContextMenu { Placement = PlacementMode.Pointer };
        var items = new List<Control>();

        var data = new MenuItem { Header = "Instrument data…" };
        data.Click += async (_, _) => await RunLibraryInstrumentDataWizard(item);
        items.Add(data);

        var hide = new MenuItem
        {
            Header = hiddenNow ? "Show in list again" : "Hide from list",
        };
        // Only the hidden flag changes; the file on disk stays where it is.
        hide.Click += (_, _) =>
        {
            if (hiddenNow)
                LibraryHide.Show(item);
            else
                LibraryHide.Hide(item);

            StatusText.Text = hiddenNow
                ? $"{item.Name} is in the list again. The file was not deleted."
                : $"{item.Name} is hidden from the list. The file was not deleted.";
        };
        items.Add(hide);

        var open = new MenuItem { Header = "Open panel folder" };
        open.Click += (_, _) =>
        {
            // The item does nothing when the row has no local path.
            var p = item.LocalPath;
            if (p != null)
                StatusText.Text = InstrumentPicker.ShowInExplorer(p)
                    ? $"Opened: {p}"
                    : $"Could not open: {p}";
        };
        items.Add(open);

        // The store entries appear only for items with a non-blank BuyUrl, and the activation
        // entry also needs a non-empty Id.
        if (!string.IsNullOrWhiteSpace(item.BuyUrl))
        {
            // Copied into locals so the click handlers use the values read when the menu was
            // built.
            var buyUrl = item.BuyUrl!;
            var buyItem = new MenuItem { Header = "Open store page" };
            buyItem.Click += (_, _) =>
                StatusText.Text = StoreLinks.Open(buyUrl)
                    ? "Opened the store in your web browser."
                    : "Could not open the web browser.";
            items.Add(buyItem);

            if (!string.IsNullOrEmpty(item.Id))
            {
                var pack = item.Id!;
                var activate = new MenuItem { Header = "Activation code…" };
                activate.Click += async (_, _) =>
                {
                    var owner = HostWindow;
                    // The activation window needs an owner window; without one, only a hint is
                    // shown.
                    if (owner is null)
                    {
                        StatusText.Text = "Open Simulation Instruments Studio to type the code.";
                        return;
                    }

                    // Stops if the activation window reports false; on true, the pack is handed to
                    // HostEditInstrument, if one is set.
                    if (!await ActivationCodeWindow.Show(owner, pack)) return;

                    StatusText.Text = $"Saved on this computer. Opening {item.Name}.";
                    HostEditInstrument?.Invoke(pack);
                };
                items.Add(activate);
            }
        }

        menu.ItemsSource = items;
        menu.Open(border);
    }

    // One pack's license: the last answer from the store, and a button that
    // asks the store again.
    private async Task ShowLicenseCheck(string packId)
    {
        // Shows the answer already stored in CheckState, without asking the network.
        var status = new TextBlock
        {
            Text = LicenseCheck.StatusLine(LicenseCheck.Get(CheckState, packId)),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460,
        };
        var check = new Button { Content = "Check now" };
        var close = new Button { Content = "Close", IsCancel = true };
        var dlg = BuildDialog("License", packId, status, check, close);

        check.Click += async (_, _) =>
        {
            // Disabling the button while waiting prevents a second, overlapping check; afterwards
            // all library folders have been checked and this pack's line is re-read.
            check.IsEnabled = false;
            status.Text = "Checking...";
            await LicenseCheck.RunAsync(
                SealedLicense.LicensesFolder, CheckState, MachineId.Current(),
                LicenseRemoval.BaseUrl(), _libFolders.Folders.ToList(), null, null, true);
            status.Text = LicenseCheck.StatusLine(LicenseCheck.Get(CheckState, packId));
            check.IsEnabled = true;
        };
        close.Click += (_, _) => dlg.Close();

        await dlg.ShowDialog(FindOwnerWindow());
    }

    /// <summary>
    /// Builds one menu entry that picks the named aircraft when clicked.
    /// </summary>
    private MenuItem PanelAircraftItem(string name)
    {
        var option = new MenuItem { Header = name };
        option.Click += (_, _) => PickPanelAircraft(name);
        return option;
    }

    private void OnPanelCardRowRightClick(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control c || c.DataContext is not PanelEntry entry) return;

        var point = e.GetCurrentPoint(c);
        // Only a right press opens the menu, and marking it handled stops the press from reaching
        // other handlers.
        if (point.Properties.IsRightButtonPressed)
        {
            e.Handled = true;
            var menu = new ContextMenu();

            IReadOnlyList<AircraftPack> addonPacks;
            // If the add-on cannot be read, the error goes to the status line and no menu opens.
            try
            {
                addonPacks = AircraftPacks.For(entry);
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Could not read the add-on: {ex.Message}";
                return;
            }

            var rows = new List<object>();
            foreach (var ac in addonPacks)
            {
                // Copied per iteration so each entry's handler removes its own aircraft.
                var name = ac.Name;
                var removeOption = new MenuItem { Header = $"Remove \"{name}\"" };
                removeOption.Click += async (_, _) => await RemovePanelAircraftAsync(entry, name);
                rows.Add(removeOption);
            }

            menu.ItemsSource = rows;
            menu.Open(c);
        }
    }

    // Keeps a "start with Windows" box in step with the launcher setting while
    // the box is on screen.
    private static void FollowStartWithWindows(CheckBox box)
    {
        // Posting makes sure the box is changed on the UI thread, whatever thread raises the
        // event.
        void OnStartWithWindowsChanged(bool on) =>
            Dispatcher.UIThread.Post(() => box.IsChecked = on);

        // The static event is joined only while the box is on screen and left on detach, so it
        // stops holding and updating a box that is gone.
        box.AttachedToVisualTree += (_, _) => PanelLauncher.StartWithWindowsChanged += OnStartWithWindowsChanged;
        box.DetachedFromVisualTree += (_, _) => PanelLauncher.StartWithWindowsChanged -= OnStartWithWindowsChanged;
    }

    /// <summary>
    /// Rows match by Path rather than by reference; every row's Tag must be a PanelEntry or the
    /// cast throws, and null is returned when no row matches.
    /// </summary>
    private static ListBoxItem? RowFor(IEnumerable<ListBoxItem> rows, PanelEntry keep) =>
        rows.FirstOrDefault(i => ((PanelEntry)i.Tag!).Path == keep.Path);

    /// <summary>
    /// Runs the folder search on the thread pool so the UI stays responsive.
    /// </summary>
    private static Task<List<FoundPanel>> SearchPanelsAsync(IReadOnlyList<string> roots, string folder) =>
        Task.Run(() => PanelFinder.Search(roots, folder, null, default));

    // Yes/no question: the yes button is the default one, the other cancels.
    private async Task<bool> ConfirmAsync(string title, string message, string yesText, string noText)
    {
        // Stays false when the window is closed by its frame or Escape, so closing counts as no.
        var ok = false;
        // Assigned only after the buttons exist; the click handlers read it later, when clicked.
        Window dialog = null!;

        Button MakeButton(string text, bool yes)
        {
            var b = new Button
            {
                Content = text,
                MinWidth = 84,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            if (yes)
            {
                b.Classes.Add("accent");
                b.IsDefault = true;
            }
            else
            {
                b.IsCancel = true;
            }
            b.Click += (_, _) =>
            {
                ok = yes;
                dialog.Close();
            };
            return b;
        }

        // The no button comes first, so in the right-aligned row yes sits at the far right.
        dialog = BuildDialog(title, message, null, MakeButton(noText, false), MakeButton(yesText, true));
        await dialog.ShowDialog(FindOwnerWindow());
        return ok;
    }

    /// <summary>
    /// Unlike ConfirmAsync, neither button is default or cancel, so Enter and Escape pick nothing;
    /// closing the window returns false.
    /// </summary>
    private async Task<bool> AskToGoAsync(string title, string message, string goText, string stopText)
    {
        var go = false;
        Window dialog = null!;

        Button MakeButton(string label, bool ok)
        {
            var b = new Button
            {
                Content = label,
                MinWidth = 90,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            b.Click += (_, _) =>
            {
                go = ok;
                dialog.Close();
            };
            return b;
        }

        dialog = BuildDialog(title, message, null, MakeButton(stopText, false), MakeButton(goText, true));
        await dialog.ShowDialog(FindOwnerWindow());
        return go;
    }

    /// <summary>
    /// The callback runs only on a button click; closing the window by other means calls nothing.
    /// </summary>
    private async Task ChooseAsync(string title, string message, string acceptText, string declineText,
        Action<bool> choose)
    {
        Window dlg = null!;

        Button MakeButton(string text, bool accept)
        {
            var b = new Button
            {
                Content = text,
                MinWidth = 90,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            b.Click += (_, _) =>
            {
                choose(accept);
                dlg.Close();
            };
            return b;
        }

        dlg = BuildDialog(title, message, null, MakeButton(declineText, false), MakeButton(acceptText, true));
        await dlg.ShowDialog(FindOwnerWindow());
    }

    // Asks for one line of text; null when the user cancels.
    private async Task<string?> PromptAsync(string title, string label, string initial)
    {
        string? result = null;
        var box = new TextBox { Text = initial, MinWidth = 320 };
        var okButton = new Button { Content = "OK", IsDefault = true };
        var cancelButton = new Button { Content = "Cancel", IsCancel = true };
        var dlg = BuildDialog(title, label, box, cancelButton, okButton);

        okButton.Click += (_, _) =>
        {
            result = box.Text;
            dlg.Close();
        };
        cancelButton.Click += (_, _) => dlg.Close();
        // Focusing and selecting all on open lets typing replace the initial text at once.
        dlg.Opened += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };

        await dlg.ShowDialog(FindOwnerWindow());
        return result;
    }

    // The ticked panels (each box's Tag is its FoundPanel) and which of the
    // two buttons was used; null when the window is closed.
    private async Task<(IReadOnlyList<FoundPanel>, bool)?> PickFoundPanelsAsync(string title, string message,
        List<CheckBox> boxes, string addText, string addAndOpenText)
    {
        (IReadOnlyList<FoundPanel>, bool)? result = null;
        Window dlg = null!;

        // Read at click time, so it reflects the boxes ticked then; an unset (null) check state
        // counts as not ticked, and each Tag must be a FoundPanel.
        List<FoundPanel> Selected() =>
            boxes.Where(b => b.IsChecked.GetValueOrDefault())
                .Select(b => (FoundPanel)b.Tag!)
                .ToList();

        Button MakeButton(string text, Action act, bool primary = false)
        {
            var b = new Button
            {
                Content = text,
                MinWidth = 90,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                IsDefault = primary,
            };
            b.Click += (_, _) =>
            {
                act();
                dlg.Close();
            };
            return b;
        }

        var list = new StackPanel { Spacing = 4 };
        foreach (var box in boxes)
            list.Children.Add(box);
        var scroll = new ScrollViewer { Content = list, MaxHeight = 420 };

        // The second flag is true only for the add-and-open button, which is also the default;
        // both buttons can return an empty list when nothing is ticked.
        dlg = BuildDialog(title, message, scroll,
            MakeButton(addText, () => result = (Selected(), false)),
            MakeButton(addAndOpenText, () => result = (Selected(), true), true));
        await dlg.ShowDialog(FindOwnerWindow());
        return result;
    }

    /// <summary>
    /// Stacks the wrapped message, the optional body and a right-aligned row of buttons in the
    /// order given; the window fits its content, cannot be resized and is centered on its owner.
    /// </summary>
    private static Window BuildDialog(string title, string message, Control? body, params Control[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        foreach (var button in buttons)
            row.Children.Add(button);

        var content = new StackPanel { Spacing = 12, Margin = new Thickness(16) };
        content.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 });
        if (body != null)
            content.Children.Add(body);
        content.Children.Add(row);

        return new Window
        {
            Title = title,
            Content = content,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
    }
}
