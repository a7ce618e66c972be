/*
 * Runs the Connect Device dialog, which lists devices found on the network and saved tablets, lets
 * the user choose one with a picture size, and writes that choice into the panel document. The
 * dialog's handlers are local functions and lambdas that share the page number, the size mode and
 * the dialog's controls, while the chosen sighting, row and Next button live in fields so the
 * Device choice methods can read and change them. A finder started for the dialog raises sighting
 * events that are posted to the UI thread, and a two-second timer rebuilds the list. Connect
 * stores the choice, asks the device to show the picture and stops the finder; after the dialog
 * closes the panel is saved and, if a device was applied, its stream is launched. The file also
 * holds the library lock-badge refresh, removal of a bought item and a dialog that shows and
 * re-checks a purchase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.PanelStream;
using InstrumentStudio.Core.Sealing;
using InstrumentStudio.Ui;
using View = Avalonia.Controls.Control;

namespace SimulationPanel.Desktop.Views;

/// <summary>
/// The Connect Device dialog. A finder listens on port 9741. The user picks
/// exactly one device and its picture size. Connect keeps the choice and
/// Cancel discards it.
/// </summary>
public partial class PanelsView
{
    /// <summary>
    /// The handler starts the async dialog without awaiting it, because the routed event handler
    /// returns void.
    /// </summary>
    private void OnConnectDevice(object? sender, RoutedEventArgs e) => AddTabletFromDiscoveryAsync();

    /// Add a device from the finder. Opens Connect Device; anything the user
    /// applies is added as a tablet with its picture size.
    private async void AddTabletFromDiscoveryAsync()
    {
        // Lets the stream layer prepare for listening, if anything is attached to that hook,
        // before the finder starts.
        TabletStreams.PrepareListen?.Invoke();
        // The choice fields are shared with the Device choice methods, so a choice from an earlier
        // dialog must not carry over.
        _chosenSight = null; _chosenRow = null;
        _chosenInk = null; _tabletNext = null;

        // The list is created when missing, because the Connect handler and the row builders
        // search and add to it.
        _vm.Document.Tablets ??= new List<TabletTarget>();
        var snapTablets = _vm.Document.Tablets.Select(CloneTablet).ToList();
        string? snapId = _vm.Document.ActiveTabletId;
        var snapPlacement = _vm.Document.Display.Placement;
        int? snapW = _vm.Document.Display.Width, snapH = _vm.Document.Display.Height;

        var rows = new StackPanel { Spacing = 8 };
        TextBlock? empty = null;
        // Kept in a field so RefreshFindState can tell the dialog is gone once the field is set
        // back to null.
        _finder = new ViewerDiscovery(9741);

        var status = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        var manual = new TextBox { Watermark = "Device address if multicast is blocked" };
        // sizeMode starts at max-resolution to match the radio that starts checked; the radio
        // handlers only take a value while sizeSetting is false.
        string sizeMode = "max-resolution"; string? sizeFor = null; bool sizeSetting = false;
        // Maps a device address, compared ordinally, to the size last picked for it in this
        // dialog.
        var sizePicked = new Dictionary<string, string>(StringComparer.Ordinal);
        var sizeResolution = new RadioButton { GroupName = "tablet-stream-size", IsChecked = true, Content = "4K UHD, 60 frames per second" };
        var sizeFps = new RadioButton { GroupName = "tablet-stream-size", Content = "4K UHD, 30 frames per second" };
        var sizeChoice = new StackPanel { Spacing = 4, IsVisible = false, Margin = new Thickness(0, 8, 0, 8),
            Children = { new TextBlock { Text = "Picture size", FontWeight = FontWeight.SemiBold },
                         sizeResolution, sizeFps } };
        sizeResolution.IsCheckedChanged += (_, _) => { if (!sizeSetting && sizeResolution.IsChecked == true) sizeMode = "max-resolution"; };
        sizeFps.IsCheckedChanged += (_, _) => { if (!sizeSetting && sizeFps.IsChecked == true) sizeMode = "max-fps"; };
        // Both collections are emptied and refilled on every rebuild of the list.
        var sightRows = new List<(ViewerSight Sight, Button Row)>();
        var savedRows = new Dictionary<TabletTarget, (string Name, Control Detail)>();

        var dialog = new Window
        {
            Title = "Connect Device", Width = 720, Height = 560, MinWidth = 480, MinHeight = 360,
            CanResize = true, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        AbovePanels.Prepare(dialog);

        var manualRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { new TextBlock { Text = "Direct address", VerticalAlignment = VerticalAlignment.Center }, manual } };
        var step = new TextBlock
        {
            Text = "Pick the device. Only one device can be connected. Choosing another stops the current stream.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        var next = new Button { Content = "Next", IsEnabled = false };
        // Published to the field so OnSelectionEnabled can enable Next as soon as a row is chosen.
        _tabletNext = next;
        var back = new Button { Content = "Back", IsVisible = false };
        var apply = new Button { Content = "Connect", IsVisible = false, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button { Content = "Cancel" };
        var find = new Button { Content = "Search" };
        manualRow.Children.Add(find);
        // Search is disabled until the query returns; RefreshAddressesAsync enables it again even
        // when the query throws.
        find.Click += async (_, _) => { find.IsEnabled = false; await RefreshAddressesAsync(); RefreshFindState(); };

        // page 0 is the device list and page 1 is the review page; connectAfter and applied are
        // read after the dialog closes.
        int page = 0;
        bool connectAfter = false;
        bool applied = false;
        next.Click += async (_, _) =>
        {
            // The handler only moves forward from the device list.
            if (page != 0) return;
            // A device that is not the live picture cannot be chosen. Ask for
            // the change, bring the picture up, and stay on this screen. The
            // user picks again once the device shows the picture.
            TabletTarget? chosen = ChosenTarget;
            // A fresh sighting may already be a saved tablet; its ViewerId is used to find that
            // tablet so the picture check sees the saved address too.
            if (chosen == null && _chosenSight != null)
                chosen = _vm.Document.Tablets.FirstOrDefault(t => t.ViewerId == _chosenSight.Id);
            // Only applies while a stream is pending. The choice is cleared, so Next turns off
            // until the user picks again.
            if (TabletStreams.Pending && SelectionNeedsPicture(chosen, _chosenSight))
            {
                // Clearing the row before ShowSelectedPreview removes the highlight from the row
                // that was chosen.
                _chosenSight = null; _chosenRow = null; _chosenInk = null;
                SelectedName = GetSelectedName(); ShowSelectedPreview();
                await EnsurePictureForTabletAsync();
                status.Text = "The device is not showing the picture. Turning it on now. Pick the device again when the picture appears.";
                RefreshFindState();
                return;
            }
            // Moving to the review page swaps Next for Connect and Back.
            page = 1;
            apply.IsVisible = true; back.IsVisible = true; next.IsVisible = false;
            // The size choice is offered for a found device, or for a saved tablet that has a
            // network address; a tablet with only a design size gets none.
            sizeChoice.IsVisible = _chosenSight != null || (ChosenTarget != null && LooksReal(ChosenTarget));
            step.Text = ChosenTarget != null
                ? $"Review \"{ChosenTarget.Name}\". Connect keeps the choice and closes this window."
                : "Review the device. Cancel discards the choice.";
        };
        // Back only works from the review page and returns the whole dialog to its opening state.
        back.Click += (_, _) => { if (page != 1) return; page = 0; ResetWizard(); };
        apply.Click += async (_, _) =>
        {
            // Remember the picture size on the device and restart its stream.
            if (_chosenSight != null || (ChosenTarget != null && LooksReal(ChosenTarget)))
            {
                // The chosen device becomes the panel's tablet, with the picture size picked for it.
                var target = _chosenSight != null ? TabletLayout.FromSight(_chosenSight) : ChosenTarget!;
                // The picked mode is only kept when the device's size has a different maximum
                // frame rate; otherwise it is stored as max-resolution. For example, with 30
                // frames per second picked on such a device, the value stored is max-resolution.
                target.StreamSize = StreamFrame.MaxFpsDiffers(target.Width, target.Height) ? sizeMode : "max-resolution";
                // The size is also remembered by viewer id, when the device has one, outside this
                // dialog.
                if (!string.IsNullOrEmpty(target.ViewerId)) TabletStreamSizeMemory.Set(target.ViewerId, target.StreamSize);
                // A tablet matches when it is the same object or has the same non-empty ViewerId;
                // the && binds before the ||, so two tablets with empty ids never match. A match
                // is replaced, otherwise the target is added.
                int index = _vm.Document.Tablets.FindIndex(t => t == target || !string.IsNullOrEmpty(t.ViewerId) && t.ViewerId == target.ViewerId);
                if (index >= 0) _vm.Document.Tablets[index] = target; else _vm.Document.Tablets.Add(target);
                // The chosen tablet becomes active and the display takes its placement and size.
                _vm.Document.ActiveTabletId = target.Id;
                _vm.Document.Display.Placement = "tablet";
                _vm.Document.Display.Width = target.Width;
                _vm.Document.Display.Height = target.Height;
                // A found device's address wins over the saved tablet's; an empty address skips
                // the size memory.
                string ip = _chosenSight?.Address ?? (ChosenTarget?.Address ?? "");
                if (ip.Length > 0) sizePicked[ip] = target.StreamSize;
                // With a non-empty address this is the size just stored for it, otherwise null.
                string? sizeChoice = ip.Length > 0 && sizePicked.TryGetValue(ip, out var moved) ? moved : null;
                // Only show the picture on the devices marked Shows the picture.
                {
                    // A found device is reached through its id, address and the version read from
                    // its name; a saved tablet is reached through the document.
                    if (_chosenSight != null)
                        await ViewerPicture.ShowAsync(_chosenSight.Id, _chosenSight.Address,
                            ViewerDiscovery.AddonVersionOf(_chosenSight.Name), false,
                            sizeChoice);
                    else if (ChosenTarget != null)
                        await ViewerPicture.ShowAsync(_vm.Document, ChosenTarget, false, sizeChoice);
                }
                // Only a real device launches the stream after the dialog closes.
                connectAfter = true;
            }
            // applied is set even when no device was chosen, so the document is still saved on
            // Connect.
            applied = true;
            // The finder is stopped before the window closes; its disposal happens in the finally
            // block after ShowDialog returns.
            await _finder.StopAsync();
            dialog.Close();
        };
        cancel.Click += (_, _) => dialog.Close();
        var choices = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { back, cancel } };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Children = { next, apply } };
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { choices, actions }
        };
        // The Next and Connect buttons sit in the auto-sized right column; Back and Cancel fill
        // the left.
        Grid.SetColumn(actions, 1);
        // The DockPanel docks children in order and, by default, the last child, the scrolling
        // list, fills the space left over.
        dialog.Content = new DockPanel
        {
            Margin = new Thickness(Snap),
            Children = { step, status, manualRow, footer, sizeChoice, new ScrollViewer { Content = rows } }
        };
        DockPanel.SetDock(step, Dock.Top);
        DockPanel.SetDock(status, Dock.Top);
        DockPanel.SetDock(manualRow, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(sizeChoice, Dock.Bottom);

        // Handlers are attached before Start so the first sightings also refresh the list.
        _finder.OnViewer += OnViewerDiscovered;
        _finder.OnGone += OnViewerGone;
        try
        {
            _finder.Start();
            status.Text = "Click a device, then Next.";
            // A failed interface query is shown in the status line but does not stop the dialog.
            try { _finder.QueryInterfaces(); } catch (Exception ex) { status.Text = ex.Message; }
            RefreshSightRows();

            // Every two seconds the list is rebuilt directly, even while a row is chosen; the
            // rebuild marks the chosen device again.
            var timer = new Avalonia.Threading.DispatcherTimer(
                TimeSpan.FromSeconds(2), Avalonia.Threading.DispatcherPriority.Normal,
                (_, _) => RefreshSightRows());
            timer.Start();
            try
            {
                await RefreshAddressesAsync();
                // ShowDialog completes only when the window closes; the timer is stopped right
                // after.
                await dialog.ShowDialog(HostWindow);
            }
            finally { timer.Stop(); }
        }
        catch (Exception ex)
        {
            // If starting the finder fails, the dialog still opens with the error so the user can
            // cancel.
            status.Text = $"Discovery did not start: {ex.Message}";
            await dialog.ShowDialog(HostWindow);
        }
        finally
        {
            // Setting the field to null makes later posted refreshes return early.
            _finder.Dispose(); _finder = null;
        }

        // Saving needs an existing panel file; without one only a status message is shown.
        if (applied)
        {
            if (_panelPath != null && File.Exists(_panelPath))
            {
                // The choice is the source, so the saved panel keeps no tablet.
                // The live instrument keeps the device and its picture size.
                PanelDocumentIO.Save(_panelPath, _vm.Document);
                MarkSaved();
            }
            else StatusText.Text = PairingCopy.DesignKept("$4/month or $39/year");
        }
        // The displays are refilled whether or not anything was applied.
        FillDisplays();
        if (connectAfter) LaunchTabletStream();
        // The Next button belongs to the closed dialog, so it and the choice fields are dropped
        // before the canvas is rebuilt.
        _tabletNext = null;
        _chosenRow = null; _chosenInk = null; _chosenSight = null;
        RebuildCanvas();

        // Rebuilds the list in three groups: devices seen now, devices known from earlier sessions
        // that are not seen now, and saved tablets with an address. The empty-list message is
        // added last.
        void RefreshSightRows()
        {
            // The row collections are rebuilt from scratch, so old buttons stop being referenced
            // by them.
            rows.Children.Clear(); sightRows.Clear(); savedRows.Clear();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in rows.Children)
            {
                // The one the viewer is showing out loud reads in its own
                // colour, so it never looks disabled or unclickable.
                if ((r as View)?.DataContext is ViewerSight sv)
                {
                    if (_chosenSight != null && SameTablet(sv, _chosenSight))
                    {
                        r.Classes.Set("selected-tablet", true);
                        r.Classes.Set("showing-tablet", true);
                    }
                    else if (TabletStreams.PoweredOn.Contains(sv.Address))
                    {
                        r.Classes.Set("selected-tablet", false);
                        r.Classes.Set("showing-tablet", true);
                    }
                    else
                    {
                        r.Classes.Set("selected-tablet", false);
                        r.Classes.Set("showing-tablet", false);
                    }
                    continue;
                }
                if ((r as View)?.DataContext is not TabletTarget tt) continue;
                if (ChosenTarget == tt || (_chosenSight != null && SameDevice(tt, _chosenSight))
                    || TabletStreams.PoweredOn.Contains(tt.Address))
                {
                    r.Classes.Set("selected-tablet", true);
                    r.Classes.Set("showing-tablet",
                        ChosenTarget == tt || TabletStreams.PoweredOn.Contains(tt.Address));
                }
                else r.Classes.Set("selected-tablet", false);
            }
            // Only sightings the stream layer counts as real devices are listed.
            foreach (var sight in _finder.Sightings.Where(TabletStreams.IsRealDevice))
            {
                // A sighting that matches a saved tablet is skipped here, because the saved-tablet
                // group below shows it.
                if (_vm.Document.Tablets.Any(t => SameDevice(t, sight)))
                {
                    continue;
                }
                // A sighting without a name is shown as Tablet; the address line shows No address
                // when it has none.
                string title = string.IsNullOrWhiteSpace(sight.Name) ? "Tablet" : sight.Name; string subtitle = FormatMenuAddress(sight.Address);
                // seen is filled here but not read in the rest of this method.
                seen.Add(sight.Id);
                var row = new Button { HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch };
                row.Classes.Add("app-tile");
                var mark = new Grid { Width = Snap, Height = Snap };
                mark.Children.Add(new Border { Classes = { "tile-mark" } });
                mark.Children.Add(new TextBlock { Text = "", Classes = { "tile-mark-letter" } });
                var view = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = title, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                            MaxLines = 1, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                        new TextBlock { Text = subtitle, Classes = { "tile-detail" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                            MaxLines = 1, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                    }
                };
                var wide = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(mark, 0);             wide.Children.Add(mark);
                Grid.SetColumn(view, 1);             wide.Children.Add(view);
                row.Content = wide;
                // The sighting is the row's data context, so ChosenTarget is null for these rows.
                row.DataContext = sight;
                row.Click += (_, _) => ChooseCandidate(sight, row, null);
                // Clearing _chosenRow first makes ChooseCandidate save this row's own foreground
                // as the ink.
                row.DoubleTapped += (_, _) => { if (!TabletStreams.SightingAlreadyAdded(_vm.Document.Tablets, sight)) _chosenRow = null; ChooseCandidate(sight, row, null); if (TabletStreams.SightingAlreadyAdded(_vm.Document.Tablets, sight)) { } else next.Command?.Execute(null); };
                // A rebuild makes new buttons, so the device that was chosen is chosen again on
                // its new row.
                if (_chosenSight != null && SameTablet(sight, _chosenSight)) ChooseCandidate(sight, row, null);   // still the choice after a rebuild
                sightRows.Add((sight, row));
                rows.Children.Add(row);
            }
            // Devices remembered from an earlier session. Nothing is lost when
            // the finder restarts, and the addresses are refreshed so a device
            // that got a new lease is found again.
            var fresh = _finder.Sightings.Select(s => ViewerDiscovery.Canonical(s.Address))
                .ToHashSet(StringComparer.Ordinal);
            var saved = _finder.KnownViewers()
                .Where(k => !fresh.Contains(ViewerDiscovery.Canonical(k.Address))
                    && ViewerDiscovery.Canonical(k.Address).Length > 0)
                .Select(k => new ViewerSight
                {
                    Id = k.Id, Name = k.Name, Address = k.Address,
                })
                .ToList();
            // The heading appears only when at least one known device is listed.
            if (saved.Count > 0)
            {
                rows.Children.Add(new TextBlock { Text = "Connect before", FontWeight = FontWeight.SemiBold,
                    Margin = new Thickness(0, 8, 0, 0) });
                foreach (var sight in saved)
                {
                    string title = string.IsNullOrWhiteSpace(sight.Name) ? "Tablet" : sight.Name;
                    var srow = new Button { HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch };
                    srow.Classes.Add("app-tile");
                    var smark = new Grid { Width = Snap, Height = Snap };
                    smark.Children.Add(new Border { Classes = { "tile-mark" } });
                    smark.Children.Add(new TextBlock { Text = "", Classes = { "tile-mark-letter" } });
                    var sview = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = title, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                MaxLines = 1, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                            new TextBlock { Text = "Last address " + FormatMenuAddress(sight.Address),
                                Classes = { "tile-detail" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                MaxLines = 1, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                        }
                    };
                    var swide = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(smark, 0);      swide.Children.Add(smark);
                    Grid.SetColumn(sview, 1);      swide.Children.Add(sview);
                    srow.Content = swide;
                    srow.DataContext = sight;
                    srow.Click += (_, _) => ChooseCandidate(sight, srow, null);
                    srow.DoubleTapped += (_, _) =>
                    {
                        // Same order as the fresh rows: the choice is cleared when the device is
                        // not yet a saved tablet, so the ink is captured again.
                        if (!TabletStreams.SightingAlreadyAdded(_vm.Document.Tablets, sight)) _chosenRow = null;
                        ChooseCandidate(sight, srow, null);
                        // A known device that is already a saved tablet stays chosen without
                        // moving to the next page.
                        if (TabletStreams.SightingAlreadyAdded(_vm.Document.Tablets, sight)) return;
                        next.Command?.Execute(null);
                    };
                    if (_chosenSight != null && SameTablet(sight, _chosenSight)) ChooseCandidate(sight, srow, null);
                    rows.Children.Add(srow);
                }
            }
            // Only saved tablets with a network address are listed; design-only sizes are left
            // out.
            foreach (var row in _vm.Document.Tablets.Where(LooksReal))
            {
                string title = row.Name; string subtitle = FormatMenuAddress(row.Address);
                var item = new Button { HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch };
                item.Classes.Add("app-tile");
                var mark = new Grid { Width = Snap, Height = Snap };
                mark.Children.Add(new Border { Classes = { "tile-mark" } });
                mark.Children.Add(new TextBlock { Text = "", Classes = { "tile-mark-letter" } });
                var view = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = title, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                            MaxLines = 1, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                        new TextBlock { Text = subtitle + "   or double-click to choose", Classes = { "tile-detail" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                            MaxLines = 1, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                    }
                };
                var part = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(mark, 0);             part.Children.Add(mark);
                Grid.SetColumn(view, 1);             part.Children.Add(view);
                item.Content = part;
                // The tablet is the data context, so ChosenTarget returns it once this row is
                // chosen.
                item.DataContext = row;
                // No sighting is passed, so ChosenTarget and the saved address decide what Connect
                // applies.
                item.Click += (_, _) => ChooseCandidate(null, item, null);
                item.DoubleTapped += (_, _) =>
                {
                    ChooseCandidate(null, item, null);
                    // A double click raises Connect's click at once, skipping the review page; the
                    // size stored is the current size mode.
                    apply.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                };
                // ChosenTarget still compares against the old row's tablet, which is the same
                // object, so the saved choice survives the rebuild.
                if (ChosenTarget == row) ChooseCandidate(null, item, null);
                savedRows[row] = (title, item);
                rows.Children.Add(item);
            }
            // The message shows whenever nothing is seen on the network, even if remembered or
            // saved rows are listed.
            empty = new TextBlock { Text = "No device is listening yet. Check the device is powered on and on this network.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            empty.IsVisible = !_finder.Sightings.Any();
            rows.Children.Add(empty);
            // The Next button is re-evaluated because the rebuild may have changed the choice.
            OnSelectionEnabled(0);
        }

        void RefreshFindState()
        {
            // The field is dropped before the checks, and a rebuild that follows creates a new
            // message.
            empty = null;
            // The dialog has closed and the finder is disposed, so there is nothing to refresh.
            if (_finder == null) return;
            // Rebuilding the list while the user is picking one closes the
            // drop down. Leave the list as it is until a choice is made.
            if (_chosenSight != null || _chosenRow != null) return;
            RefreshSightRows();
        }

        // With no direct address it queries every network interface; otherwise it asks the typed
        // address on port 9741, trimmed of spaces.
        async Task RefreshAddressesAsync()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(manual.Text)) _finder?.QueryInterfaces();
                else _finder?.Query(manual.Text.Trim(), 9741);
            }
            catch (Exception ex) { status.Text = ex.Message; }
            // Search is enabled again whether the query worked or failed.
            find.IsEnabled = true;
            await Task.CompletedTask;
        }

        void OnViewerDiscovered(ViewerSight sight)
        {
            // Finder events post the refresh to the UI thread, where the row controls can be
            // changed.
            _ = Dispatcher.UIThread.InvokeAsync(RefreshFindState);
        }
        void OnViewerGone(ViewerSight sight)
        {
            _ = Dispatcher.UIThread.InvokeAsync(RefreshFindState);
        }

        // Returns the dialog to the device list with no choice, no typed address and the size
        // options hidden.
        void ResetWizard()
        {
            // The preview field is cleared too, so no old row keeps a highlight reference.
            _chosenSight = null; _chosenRow = null; _chosenInk = null; _chosenPreview = null;
            status.Text = "Click a device, then Next.";
            manual.Text = "";
            manualRow.IsVisible = true;
            sizeChoice.IsVisible = false;
            back.IsVisible = false;
            apply.IsVisible = false;
            next.IsVisible = true;
            step.Text = "Pick the device. Only one device can be connected. Choosing another stops the current stream.";
            // The list is rebuilt directly, because with the choice cleared RefreshFindState would
            // not hold it back anyway.
            RefreshSightRows();
            RefreshFindState();
        }
    }

    #region Libraries

    /// <summary>Remove something you bought, on this machine.</summary>
    /// <remarks>
    /// <paramref name="sender"/> is the button in the row. The item is the
    /// row's data context, so the thing removed is the row that was clicked.
    /// </remarks>
    private async void RemoveLicensedAsync(object? sender, RoutedEventArgs e)
    {
        // A row without an installed path has nothing to remove, so the handler returns.
        var item = (sender as Control)?.DataContext as CatalogItem;
        if (item?.LocalPath is not { } localPath) return;
        bool done = await RemoveFromThisComputerAsync(HostWindow, item.Name, localPath,
            text => StatusText.Text = text, null);
        // The badges are redrawn here only when the removal succeeded and LibrariesChanged has no
        // handler.
        if (done && LibrariesChanged is null) RefreshLockBadges();
    }

    /// <summary>Redraws the library icons, so a purchase added or removed shows its lock state.</summary>
    public void RefreshLockBadges()
    {
        // The selection is saved because resetting the source clears it.
        var item = Picker.List.SelectedItem;
        var src = Picker.List.ItemsSource;
        // Setting the source to null and back makes the list rebuild its items, so each icon reads
        // its lock state again.
        Picker.List.ItemsSource = null; Picker.List.ItemsSource = src;
        Picker.List.SelectedItem = item;
    }

    #endregion
    #region License detail

    /// <summary>
    /// See your purchase on this computer and check it now. It always closes
    /// with Close.
    /// </summary>
    /// <param name="sender">The button in the row, whose row is the purchase.</param>
    private async void ShowPurchaseAsync(object? sender, RoutedEventArgs e)
    {
        // The purchase comes from the clicked row's data context.
        if ((sender as Control)?.DataContext is not CatalogItem item) return;
        if (item.LocalPath is not { } localPath) return;   // not bought and not installed
        // The license travels with the pack, so look up the pack this
        // purchase belongs to.
        string? packId = LicenseRemoval.PackIdOf(localPath);
        if (packId == null)
        {
            StatusText.Text = $"\"{item.Name}\" is not a packaged and protected pack, so there is no purchase for it on this computer.";
            return;
        }
        // Every copy on this machine, in every folder. A computer can hold
        // several, and checking all of them is the point of the button.
        var installed = LicenseRemoval.LocalLicenseFiles(localPath, packId);
        // With ??= only the first license that loads gives the notice; later files are not opened
        // once one has.
        string? detail = null;
        foreach (var (file, _) in installed)
            try { detail ??= SealedLicense.Load(file).@record.notice; }
            catch { /* a license that will not open still leaves the button */ }

        // With no license installed the status says so; otherwise it shows the last stored check
        // result for the pack.
        var status = new TextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold,
            Text = installed.Count == 0 ? "Nothing for this pack is installed on this computer."
                 : LicenseCheck.StatusLine(LicenseCheck.Get(CheckState, packId)),
        };
        var dlg = new Window
        {
            Title = "Purchase on this computer", Width = 460, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // Checking is only offered when at least one license was found.
        var check = new Button { Content = "Check now", MinWidth = 90, IsEnabled = installed.Count > 0 };
        check.Click += async (_, _) =>
        {
            // The button stays off while the check runs, so the check cannot be started twice.
            check.IsEnabled = false;
            status.Text = "Checking...";
            // Each copy is checked where it is, against a licence issued for
            // that computer.
            await LicenseCheck.RunAsync(InstrumentStudio.Core.Sealing.SealedLicense.LicensesFolder, CheckState,
                InstrumentStudio.Core.Sealing.MachineId.Current(),
                LicenseRemoval.BaseUrl(), _libFolders.Folders.ToList(), force: true);
            status.Text = LicenseCheck.StatusLine(LicenseCheck.Get(CheckState, packId));
            check.IsEnabled = true;
        };
        var close = new Button { Content = "Close", MinWidth = 90 };
        close.Click += (_, _) => dlg.Close();
        dlg.Content = new StackPanel
        {
            Margin = new Thickness(Snap),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = item.Name, FontSize = 14 },
                new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Text = detail ?? "Studio checks about once a week, when online, whether this purchase is still valid. If the purchase was refunded, it is removed from this computer. If this computer is offline, the instrument keeps working indefinitely." },
                status,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right, Children = { check, close } },
            },
        };
        await dlg.ShowDialog(HostWindow);
    }

    #endregion

    #region Device choice

    /// <summary>The row last shown as chosen in Connect Device.</summary>
    private Button? _chosenPreview;

    /// <summary>The name of the device chosen in Connect Device.</summary>
    private string? SelectedName { get; set; }

    /// <summary>The saved tablet behind the chosen row, when the row is one.</summary>
    private TabletTarget? ChosenTarget => _chosenRow?.DataContext as TabletTarget;

    /// <summary>
    /// A saved tablet's name wins over the sighting's name.
    /// </summary>
    private string? GetSelectedName() => ChosenTarget?.Name ?? _chosenSight?.Name;

    /// <summary>Only one row reads as chosen: the last choice decides, the row shown before steps back.</summary>
    private void ShowSelectedPreview()
    {
        // The previous row loses its highlight only when it is not the row being chosen again;
        // ClearValue lets its styled colours come back.
        if (_chosenPreview != null && _chosenPreview != _chosenRow)
        {
            _chosenPreview.ClearValue(BackgroundProperty);
            _chosenPreview.ClearValue(ForegroundProperty);
        }
        // The row is remembered so the next choice can take the highlight off it.
        _chosenPreview = _chosenRow;
        if (_chosenRow != null)
        {
            _chosenRow.Background = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0x8C));
            _chosenRow.Foreground = Brushes.White;
        }
        // Next is re-evaluated for the first page after every change of choice.
        OnSelectionEnabled(0);
    }

    /// <summary>Choose a device row: a sighting, or a saved tablet when <paramref name="sight"/> is null.</summary>
    private void ChooseCandidate(ViewerSight? sight, Button row, Action? chosen)
    {
        // The ink is read before the row is highlighted, so it holds the row's own foreground;
        // choosing the same row again keeps the ink saved first.
        if (_chosenRow != row) _chosenInk = row.Foreground;
        // The sighting is set before the name, because GetSelectedName falls back to the sighting
        // when the row is not a saved tablet.
        _chosenSight = sight;
        _chosenRow = row;
        SelectedName = GetSelectedName();
        ShowSelectedPreview();
        chosen?.Invoke();
    }

    /// <summary>Next is offered on the first page once a device is chosen.</summary>
    private void OnSelectionEnabled(int page)
    {
        // Next is on only on page 0 with a sighting or row chosen; with no dialog open the field
        // is null and nothing changes.
        if (_tabletNext != null) _tabletNext.IsEnabled = page == 0 && (_chosenSight != null || _chosenRow != null);
    }

    /// <summary>The chosen device is neither asked to show the picture nor receiving it.</summary>
    private static bool SelectionNeedsPicture(TabletTarget? target, ViewerSight? sight)
    {
        // The saved tablet's id and address are taken before the sighting's.
        string? id = target?.ViewerId ?? sight?.Id;
        string address = ViewerDiscovery.Canonical(target?.Address ?? sight?.Address);
        // A choice with neither an id nor an address is not asked to show the picture.
        if (string.IsNullOrEmpty(id) && address.Length == 0) return false;
        // A device whose address is already powered on needs nothing more.
        if (address.Length > 0 && TabletStreams.PoweredOn.Contains(address)) return false;
        // Otherwise it needs the picture unless the policy says the current stream's feeds, given
        // as viewer id and connected flag, already show it; with no current stream null is passed.
        return !TabletPairPolicy.PictureIsThisViewer(id, TabletStreams.Current?.Feeds.Select(f => (f.ViewerId, f.Connected)));
    }

    /// <summary>Asks the panel's active tablet to bring up the picture the stream is waiting to send.</summary>
    private async Task EnsurePictureForTabletAsync()
    {
        // This asks the panel's active tablet, not the chosen row, and only when it has a network
        // address.
        var target = TabletLayout.Active(_vm.Document);
        if (target != null && LooksReal(target))
            await ViewerPicture.ShowAsync(_vm.Document, target, false, null);
    }

    /// <summary>A saved tablet that is a device on the network, not only a design size.</summary>
    private static bool LooksReal(TabletTarget target) => ViewerDiscovery.Canonical(target.Address).Length > 0;

    /// <summary>
    /// The single tablet is wrapped in an array so the stream layer's check for already added
    /// sightings decides the match.
    /// </summary>
    private static bool SameDevice(TabletTarget target, ViewerSight sight) =>
        TabletStreams.SightingAlreadyAdded(new[] { target }, sight);

    /// <summary>
    /// The address is shown in canonical form, and an empty result reads No address.
    /// </summary>
    private static string FormatMenuAddress(string? address)
    {
        var canonical = ViewerDiscovery.Canonical(address);
        return canonical.Length > 0 ? canonical : "No address";
    }

    #endregion
}
