/*
 * Links the main window to the studio licensing tier, temporary instrument drafts, crash-log
 * collection, library context menus, package unpacking, folder settings and the simulator plugin
 * windows. The wiring methods attach handlers and host callbacks to the shared license state and
 * to the panels view. Those paths lead back into this window's open, scan and status methods. Tier
 * changes are posted to the UI thread, where UpdateTierChip dims the Save items and refreshes the
 * publisher gate. Save and packaging actions pass through StudioLicenseWindow.Gate first, so a
 * tier can be activated partway through an action. Shared state includes _vm.LoadedPath, _panels,
 * _libItems, _highlightAfterScan and _foldersWindow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Sealing;
using InstrumentStudio.Ui;
using SimulationPanel.Desktop.Views;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow
{
    // ---------------- Studio tiers ----------------

    private void UpdateTierChip()
    {
        // Reads the tier once so the title, the Save dimming and the tooltips in this pass all
        // reflect the same value.
        var tier = Core.App.StudioLicense.Current();
        Title = Core.App.StudioLicense.TitleWithTier(_baseTitle, tier);
        if (this.FindControl<MenuItem>("StudioLicenseItem") is { } item)
            item.Header = "_Studio tier on this computer…";
        // Dim the Save items and explain the plan in the tooltip when this tier can't save.
        bool canSave = Core.App.StudioLicense.CanSaveInstrument(tier);
        // Visits only two menu levels: each top-level menu and its direct MenuItem children.
        // Deeper submenus are not examined.
        foreach (var top in MainMenu.Items.OfType<MenuItem>())
        foreach (var child in top.Items.OfType<MenuItem>())
        {
            // Strips access-key underscores so "_Save" compares as "Save". A header that is not a
            // string becomes empty and never matches.
            string header = (child.Header as string ?? "").Replace("_", "");
            // An ordinal prefix match catches every header beginning with "Save" except those
            // beginning with "Save wiring", which keep full opacity on any tier.
            if (header.StartsWith("Save", StringComparison.Ordinal) && !header.StartsWith("Save wiring", StringComparison.Ordinal))
            {
                // Running this again after an upgrade restores 1.0 and clears the tip by passing
                // null.
                child.Opacity = canSave ? 1.0 : 0.55; // look disabled, but keep the click: show the plan on demand
                ToolTip.SetTip(child, canSave ? null : "Basic can run but not save. Saving needs Builder ($4/month or $39/year).");
            }
        }
        // Any exception from the publisher gate refresh is discarded, so the title and menu
        // changes above still stand.
        try { UpdatePublisherGate(); } catch { }
    }

    /// <summary>
    /// Subscribes to Changed before starting the status refresh, so a change raised by that refresh
    /// reaches OnTierChanged.
    /// </summary>
    private void WireStudioTiers()
    {
        Core.App.StudioLicense.Changed += OnTierChanged;
        // Refresh the license status in the background.
        _ = Core.App.StudioLicense.RefreshStatusAsync();
        // Detaches on close so the shared Changed event stops calling into this window.
        Closed += (_, _) => Core.App.StudioLicense.Changed -= OnTierChanged;
        // Passes a callback rather than a value, so the license code reads the first item of
        // PublisherState() whenever it asks.
        Core.App.StudioLicense.LegacyPublisherKey = () => PublisherState().Item1;
        // Sweep last session's temp drafts (instruments that were never saved to a folder).
        Core.App.DraftInstruments.SweepStale();
        // Drafts from this session are discarded when the window closes. SweepStale above clears
        // those a previous session left behind.
        Closed += (_, _) => Core.App.DraftInstruments.DiscardSession();
        // Coming back from the license window: refresh the tier and offer to save what was held back.
        StudioLicenseWindow.Activated += fromGate =>
        {
            // Posted rather than called directly, so the tier refresh runs on the UI thread after
            // the Activated handler returns.
            Dispatcher.UIThread.Post(UpdateTierChip);
            // When the license window was reached through a gate, only the publisher gate is
            // refreshed. Otherwise the user is offered a chance to save drafts and panel edits.
            if (!fromGate)
                Dispatcher.UIThread.Post(async () => await OfferSaveDrafts());
            else
                UpdatePublisherGate();
        };
        if (_panels != null)
        {
            // The panels view calls this before a save. It yields the Gate result with Builder as
            // the required tier and no extra button caption.
            _panels.HostCanSave = () => StudioLicenseWindow.Gate(this, "Save panel",
                "Saving needs Builder ($4/month or $39/year). A 7-day free trial is available. " +
                "Basic is free for sim pilots: you can still arrange this panel and launch it, it just can't be saved. " +
                "Activate Builder or Publisher now and the save continues.",
                Core.App.StudioTier.Builder, null);
            // Returns null, meaning no note, when the current tier may save panels. Otherwise it
            // returns the Basic-tier explanation for a new panel.
            _panels.HostNewPanelNote = () => Core.App.StudioLicense.CanSavePanel(Core.App.StudioLicense.Current())
                ? null
                : "New panel. Basic is free for sim pilots: arrange and launch it any time. " +
                  "Saving needs Builder ($4/month or $39/year) (Account > Studio tier on this computer).";
        }
    }

    /// <summary>
    /// Posts to the UI thread because UpdateTierChip touches the title and menu controls.
    /// </summary>
    private void OnTierChanged() => Dispatcher.UIThread.Post(UpdateTierChip);

    private async void OnStudioLicense(object? sender, RoutedEventArgs e)
    {
        await StudioLicenseWindow.Show(this);
        UpdateTierChip();          // in case they activated just now
        UpdatePublisherGate();
    }

    // Once saving is allowed, offer to save a temporary instrument draft and unsaved panel edits.
    private async Task OfferSaveDrafts()
    {
        // Refreshes the gate first, then reads the tier once for both checks below.
        UpdatePublisherGate();
        var tier = Core.App.StudioLicense.Current();

        // 1) Instrument draft
        if (Core.App.StudioLicense.CanSaveInstrument(tier) && Core.App.DraftInstruments.IsDraft(_vm.LoadedPath)
            && await AskYesNo("Save draft instrument",
                "Builder or Publisher is active on this computer. The instrument you are working on is still a temporary draft that disappears when Studio quits. Save it to your instruments library now?"))
            SaveDraftToLibrary();

        // 2) Panel edits
        if (Core.App.StudioLicense.CanSavePanel(tier)
            && _panels is { HasUnsavedChanges: true } panels
            && await AskYesNo("Save panel",
                "Builder or Publisher is active on this computer. Save the panel you are working on now?"))
            await panels.SaveNowAsync();
    }

    /// <summary>
    /// Moves the current draft into the library and reopens it from there. If the move throws, the
    /// instrument stays closed and the status line names the draft's path.
    /// </summary>
    private void SaveDraftToLibrary()
    {
        var path = _vm.LoadedPath;
        // No loaded path means nothing to save.
        if (path == null) return;
        string target;
        try
        {
            CloseInstrument();   // release the engine's file handle before the move
            target = Core.App.DraftInstruments.SaveToLibrary(path, LibraryRoot);
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not save the draft (it is still in {path}): {ex.Message}";
            return;
        }
        // Set before ScanLibrary, so the scan can pick out the newly saved folder.
        _highlightAfterScan = target;
        // Reopens from the library copy, replacing the draft path closed above.
        OpenFromLibrary(target);
        ScanLibrary();
        StatusText.Text = $"Saved the draft instrument to {target}";
    }

    // ---------------- Builder / Publisher gates ----------------

    private async void OnActivatePublisher(object? sender, RoutedEventArgs e)
    {
        await StudioLicenseWindow.Show(this,
            "Packaging and protecting needs Publisher ($29/month or $199/year). Publisher lets you package and protect your instruments and sell them. " +
            "Activate Publisher with your purchase email and store code, or get it from the store.");
        UpdatePublisherGate();
    }

    /// <summary>
    /// Shows the Publisher gate and refreshes the gate display whatever the outcome. It returns
    /// whether the caller may go on.
    /// </summary>
    private async Task<bool> EnsurePublisher()
    {
        bool ok = await StudioLicenseWindow.Gate(this, "Publisher needed",
            "Packaging and protecting needs Publisher ($29/month or $199/year). Publisher lets you package and protect your instruments and sell them. " +
            "Activate Publisher with your purchase email and store code, or get it from the store.",
            Core.App.StudioTier.Publisher, null);
        UpdatePublisherGate();
        return ok;
    }

    /// <summary>
    /// Requires Builder or higher. The dialog text promises the instrument stays open, so callers
    /// continue the save when this returns true.
    /// </summary>
    private Task<bool> EnsureCreatorForInstrumentSave() =>
        StudioLicenseWindow.Gate(this, "Save instrument",
            "Saving needs Builder ($4/month or $39/year). A 7-day free trial is available. " +
            "Activate Builder or Publisher now and your instrument stays open; the save continues.",
            Core.App.StudioTier.Builder, null);

    /// <summary>
    /// Unlike the save gates, this one passes a caption string as its last argument instead of
    /// null.
    /// </summary>
    private Task<bool> NoteNewInstrument() =>
        StudioLicenseWindow.Gate(this, "New instrument",
            "Basic is free for sim pilots: you can create and edit this instrument with the full editor, but saving needs Builder ($4/month or $39/year, 7-day free trial). " +
            "It is kept as a temporary draft, not in your Instruments folder, and it disappears when Studio quits. " +
            "Activate Builder or Publisher at any time while you work and Studio offers to save it.",
            Core.App.StudioTier.Builder, "Create temporary draft");

    private async void OnSendCrashLogs(object? sender, RoutedEventArgs e)
    {
        // Returns before anything is collected if the user declines.
        if (!await AskYesNo("Send crash logs",
                "Crash logs and Event Viewer entries are sent to Skyline Gauges for troubleshooting " +
                "only. They can contain folder paths, your Windows user name, computer name or file names. " +
                "Do not send them if they contain private information (such as paths, emails or personal details). " +
                "Studio builds a zip you can open and check before you attach it.\n\nBuild the zip now?"))
            return;

        StatusText.Text = "Collecting Studio logs and Event Viewer entries for VELTEVIK.exe…";
        string zip;
        try
        {
            // Adds a log file from the system temp folder to the zip alongside the default
            // collection.
            var extra = new[] { Path.Combine(Path.GetTempPath(), "veltevik-studio-errors.log") };
            // Task.Run keeps zip building off the UI thread. The two nulls are passed through to
            // BuildZip as they stand.
            zip = await Task.Run(() => Core.App.CrashLogs.BuildZip(Core.App.CrashLogs.DefaultZipPath(), null, null, extra));
        }
        catch (Exception ex)
        {
            await ShowNotice("Send crash logs", $"Could not build the log zip: {ex.Message}");
            return;
        }

        var appVersion = typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        // UseShellExecute hands the mailto link to the default mail app. A failure is ignored so
        // the folder is still revealed.
        try { Process.Start(new ProcessStartInfo(Core.App.CrashLogs.MailtoUrl(appVersion, zip)) { UseShellExecute = true }); } catch { }
        // Mail links cannot attach files; reveal the zip for drag-and-drop.
        try
        {
            // On Windows, "/select," opens Explorer with the zip highlighted. Elsewhere, the
            // containing folder opens through the shell.
            if (OperatingSystem.IsWindows()) Process.Start("explorer.exe", $"/select,\"{zip}\"");
            else Process.Start(new ProcessStartInfo(Path.GetDirectoryName(zip)!) { UseShellExecute = true });
        }
        catch { }

        // The notice is shown even if the mail app or folder failed to open, because those
        // failures were swallowed above.
        await ShowNotice("Send crash logs",
            "Your mail app opens a message to support@skylinegauges.example. Mail links can't attach files " +
            "by themselves, so the folder with the zip is shown: drag the zip into the message (or use Attach) " +
            "before you send. Check the zip first and don't send it if it contains private information.\n\n" +
            $"Zip: {zip}");
    }

    /// <summary>
    /// Polls the simulator plugin connection every 5 seconds.
    /// </summary>
    private void SetupUiRework()
    {
        // DispatcherTimer ticks on the UI thread. Nothing here stops it, so CheckPluginConnect
        // runs every 5 seconds for as long as the timer lives.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) => CheckPluginConnect();
        timer.Start();
    }

    private void WirePanelsHost()
    {
        // Each item menu the panels view builds gets a separator, then the studio entries from
        // AddStudioItems.
        if (_panels != null)
            _panels.HostItemMenu = (item, menu) => { menu.Items.Add(new Separator()); AddStudioItems(item, menu); };
        // The Panels tab's Libraries dialog signals changes; refresh the Instrument tab's copy
        // and its icons so an added/refreshed lib shows up everywhere without a restart.
        PanelsView.LibrariesChanged = () =>
        {
            // Clearing the ItemsSource drops the selection, so it is saved here and restored after
            // the rebind.
            var item = Picker.List.SelectedItem;     // preserve the Instrument tab's selection
            var src = Picker.List.ItemsSource;
            // Setting the source to null and back to the same object makes the list rebuild its
            // items and icons.
            Picker.List.ItemsSource = null; Picker.List.ItemsSource = src;
            Picker.List.SelectedItem = item;
            _panels?.RefreshLockBadges();            // Panels-tab icons
        };
        if (_panels != null)
            _panels.HostDownloadData = DownloadDataFor;
        if (_panels != null)
            _panels.HostAviationDataWizard = async (bags, preferred, title) =>
            {
                var result = await DataWizardWindow.Show(this, bags, preferred, title);
                // Any result other than Download ends without fetching.
                if (result != DataWizardWindow.Result.Download)
                    return;
                // Resolves the preferred choice among the bags into concrete download targets.
                await DownloadDataFor(Core.Aviation.DataWizard.DownloadTargets(bags.Resolve(preferred)));
            };
        if (_panels != null)
            _panels.HostEditInstrument = path =>
            {
                // Switches to the Instrument tab before opening, so the loaded instrument is
                // visible.
                MainTabs.SelectedItem = InstrumentTab;
                OpenFromLibrary(path);
            };
    }

    private void AddStudioItems(CatalogItem item, ContextMenu menu)
    {
        // A null LocalPath disables Load and keeps both the activation and unpack entries out of
        // the menu.
        var path = item.LocalPath;
        // Activate a sealed package right here with the code from the purchase email.
        if (path != null && SealedPackage.IsSealed(path))
        {
            var activate = new MenuItem { Header = "Activate with code…", Name = "ActivateWithCodeItem" };
            ToolTip.SetTip(activate, "Type the code from your purchase email (VELTEVIK-XXXX-XXXX-XXXX). " +
                                     "Skyline Gauges Studio unlocks it on this computer and opens the instrument.");
            var pack = path;
            activate.Click += async (_, _) =>
            {
                if (await ActivationCodeWindow.Show(this, pack))
                    OpenFromLibrary(pack);
            };
            menu.Items.Add(activate);
        }

        var loadItem = new MenuItem { Header = "Load into Studio", IsEnabled = path != null };
        ToolTip.SetTip(loadItem, "Opens the instrument on the Instrument tab (idle until Run)");
        loadItem.Click += (_, _) =>
        {
            if (path == null) return;
            MainTabs.SelectedItem = InstrumentTab;
            OpenFromLibrary(path);
        };
        // A directory counts as a source folder only when it holds logic.lua.
        bool isFolder = path != null && Directory.Exists(path) && File.Exists(Path.Combine(path, "logic.lua"));
        // Items from the Sealed source are never treated as packed, even if the unpacker could
        // read them.
        bool packed = item.Source != CatalogSource.Sealed && InstrumentUnpacker.CanUnpack(path);
        var vscodeItem = new MenuItem { Header = "Open in VS Code", IsEnabled = isFolder || packed };
        // The tooltip explains whichever of the three states applies: a folder, a packed file, or
        // neither.
        ToolTip.SetTip(vscodeItem, isFolder ? "Opens the instrument folder in VS Code (no debugger)"
            : packed ? "Packed instrument: unpacks it to your Instruments folder first, then opens that folder in VS Code"
            : "Packaged and protected packages (.sisx) cannot be opened in VS Code");
        vscodeItem.Click += async (_, _) =>
        {
            // isFolder implies path is non-null, so the folder opens directly.
            if (isFolder) { OnLoadInVsCode(path!); return; }
            if (!packed || path == null) return;
            if (!await AskButtons(
                    "Open in VS Code",
                    $"{Path.GetFileName(path)} is packed. VS Code needs a source folder.\n\n" +
                    $"Unpack it to your Instruments folder ({LibraryRoot}) and open that in VS Code? The .zip stays as it is.",
                    "Unpack and open", "Cancel"))
                return;
            // UnpackToInstruments returns null on a read failure, a cancelled conflict or a failed
            // unpack. Nothing is opened in those cases.
            var folder = await UnpackToInstruments(path);
            if (folder != null) OnLoadInVsCode(folder);
        };
        menu.Items.Add(loadItem);
        menu.Items.Add(vscodeItem);
        // Menu order: activation when sealed, then Load, the editor entry, the setup entries and,
        // for packed items, Unpack.
        AddSetupMenu(item, menu);
        if (packed)
        {
            var unpackItem = new MenuItem { Header = "Unpack to Instruments folder…" };
            ToolTip.SetTip(unpackItem, $"Copies the instrument's source out of the package into a new folder in {LibraryRoot}. " +
                                       "Never replaces an instrument; the package stays as it is.");
            unpackItem.Click += async (_, _) => { if (path != null) await UnpackToInstruments(path); };
            menu.Items.Add(unpackItem);
        }
    }

    /// <summary>
    /// Conflict-aware unpack of a package into the Instruments library. Returns the new folder, or null.
    /// </summary>
    private async Task<string?> UnpackToInstruments(string zipPath)
    {
        UnpackPlan plan;
        // Leaves the package's own library entry out of the uuid list, so a package is not
        // reported as clashing with itself.
        try { plan = InstrumentUnpacker.Inspect(zipPath, LibraryRoot, _libItems.Where(i => i.LocalPath != zipPath).Select(i => i.Uuid)); }
        catch (Exception ex) { await ShowNotice("Unpack to Instruments folder", $"Could not read {Path.GetFileName(zipPath)}: {ex.Message}"); return null; }
        bool keepBoth = false;
        if (plan.Conflict)
        {
            // Picks one of three messages: both the folder and the uuid are taken, only the folder
            // is taken, or only the uuid is taken.
            var why = plan.FolderTaken && plan.UuidTaken
                ? $"A folder named \"{plan.FolderName}\" and an instrument with the same uuid already exist."
                : plan.FolderTaken
                    ? $"A folder named \"{plan.FolderName}\" already exists in {plan.TargetRoot}."
                    : $"An instrument with the same uuid ({plan.Uuid}) is already in your library.";
            if (!await AskButtons("Unpack to Instruments folder",
                    $"{why}\n\nKeep both: unpack as \"{plan.KeepBothFolderName}\" with a new uuid. Nothing existing is changed.",
                    "Keep both", "Cancel"))
                return null;
            // Keep both is used only after the user confirms. With no conflict, the unpack goes to
            // the planned folder as it is.
            keepBoth = true;
        }
        try
        {
            var dest = InstrumentUnpacker.Unpack(plan, keepBoth, null);
            StatusText.Text = $"Unpacked to {dest}";
            // Marks the new folder for the rescan that follows.
            _highlightAfterScan = dest;
            ScanLibrary();
            return dest;
        }
        catch (Exception ex)
        {
            await ShowNotice("Unpack to Instruments folder", $"Unpack failed; nothing was changed. {ex.Message}");
            return null;
        }
    }

    /// <summary>Re-marks the custom dataref badges and reloads the Panels libraries.</summary>
    private void RefreshCustomDatarefBadges()
    {
        // Badges are re-marked before the panels reload, so the reloaded libraries see the updated
        // marks.
        LibraryLoader.MarkCustomDatarefs(_libItems);
        _panels?.ReloadLibraries();
    }

    private void RefreshNiceKnob()
    {
        // _fillingNice stops the programmatic IsChecked change from reaching OnNiceKnobChanged and
        // writing back to the view model.
        _fillingNice = true;
        // Enabled only when an instrument is loaded and its id is not blank.
        NiceKnobBox.IsEnabled = _vm.HasInstrument && !string.IsNullOrWhiteSpace(_vm.LoadedId);
        NiceKnobBox.IsChecked = _vm.NiceKnobOn;
        _fillingNice = false;
    }

    private void OnNiceKnobChanged(object? sender, RoutedEventArgs e)
    {
        // Ignores changes made while filling the box or while it is disabled.
        if (_fillingNice || !NiceKnobBox.IsEnabled) return;
        _vm.NiceKnobOn = NiceKnobBox.IsChecked == true;
        StatusText.Text = _vm.NiceKnobOn
            ? "NICE knob on for this instrument."
            : "NICE knob off for this instrument: clicks no longer select its dials.";
    }

    // ---------------- Folders: one home for every place VELTEVIK reads or writes ----------------

    private void OnFolders(object? sender, RoutedEventArgs e)
    {
        // Only one Folders window at a time. A second request just brings it to the front.
        if (_foldersWindow != null) { _foldersWindow.Activate(); return; } // already open
        // Returns when the card is absent, as it is while moved elsewhere.
        if (FoldersHost.Content is not Control card) return;
        // A control can have only one parent, so the card is detached from the host before it goes
        // into the dialog.
        FoldersHost.Content = null; // the card moves into the dialog for as long as it is open
        // The three refreshes update the card's texts before it is shown.
        RefreshNewInstrumentFolder();
        RefreshPanelsFolder();
        RefreshPlanStatus();
        var close = new Button { Content = "Close", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        var body = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(close, Dock.Bottom);
        body.Children.Add(close);
        // Horizontal scrolling is disabled, so the card is sized to the dialog's width.
        body.Children.Add(new ScrollViewer { Content = card, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        var win = new Window
        {
            Title = "Folders",
            Width = 900, Height = 560, MinWidth = ShortHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#101216")),
            Content = body,
        };
        // Copies the main window's styles, so the card keeps its look inside the new window.
        win.Styles.AddRange(Styles);
        close.Click += (_, _) => win.Close();
        win.Closed += (_, _) =>
        {
            ((ScrollViewer)((Panel)body).Children[1]).Content = null; // detach before the card moves back
            FoldersHost.Content = card;
            // Clearing the field lets the next OnFolders call build a new dialog.
            _foldersWindow = null;
        };
        _foldersWindow = win;
        win.Show(this);
    }

    private void RefreshPanelsFolder()
    {
        // The "(default)" suffix appears only when no custom panels folder is set.
        PanelsFolderPathText.Text = Core.App.PanelsFolder.Current() + (Core.App.PanelsFolder.IsCustom ? "" : "  (default)");
    }

    /// <summary>
    /// Test seam: bypasses the themed move confirmation so the automated check can drive the move
    /// without a click; production code never sets it. Returning false declines the move.
    /// </summary>
    public static Func<int, bool>? MovePanelsOverride { get; set; }

    /// <summary>Test seam for the folder picker in <see cref="SetPanelsFolderAsync"/>; production code never sets it.</summary>
    public static Func<string?>? PanelsFolderPickOverride { get; set; }

    private async void OnSetPanelsFolder(object? sender, RoutedEventArgs e) => await SetPanelsFolderAsync();

    public async Task SetPanelsFolderAsync()
    {
        // The test override, when set, replaces the folder picker. A null from either one cancels.
        var folder = PanelsFolderPickOverride != null ? PanelsFolderPickOverride() : await PickFolder("Panels folder");
        if (folder == null) return;
        if (Core.App.NewInstrumentFolder.IsCloudFolder(folder))
        {
            await ShowNotice("Panels folder",
                "That folder is synced to the cloud (OneDrive, Dropbox, Google Drive or iCloud). " +
                "Sync can lock or duplicate panel files, so pick a local folder.");
            return;
        }
        var old = Core.App.PanelsFolder.Current();
        // Choosing the folder already in use changes nothing.
        if (Core.Samples.SampleInstaller.SamePath(old, folder)) return;

        // The new folder is stored before any move. If MoveAll throws, the setting still names the
        // new folder and the status line reports the error.
        VeltevikSettings.SetString("folders.panels", folder);
        RefreshPanelsFolder();

        // Counts the panels in the old folder. The question is asked only when there is at least
        // one.
        var count = Core.App.PanelsFolder.Count(old);
        int moved = 0;
        if (count > 0)
        {
            // Gets the singular right: a count of 1 gives "the 1 panel", a count of 3 gives "the 3
            // panels".
            var ask = MovePanelsOverride != null
                ? MovePanelsOverride(count)
                : await AskYesNo("Move panels",
                    $"Move the {count} panel{(count == 1 ? "" : "s")} in {old} to {folder}?");
            if (ask)
            {
                try { moved = Core.App.PanelsFolder.MoveAll(old, folder); }
                catch (Exception ex)
                {
                    StatusText.Text = $"Couldn't move every panel: {ex.Message}";
                    return;
                }
            }
        }
        // For example, "(moved 3)" is appended when three panels moved, and nothing is appended
        // when none did.
        StatusText.Text = $"Panels are saved in {folder}" + (moved > 0 ? $" (moved {moved})" : "");
    }

    private void OnOpenPanelsFolder(object? sender, RoutedEventArgs e)
    {
        var folder = Core.App.PanelsFolder.Current();
        try
        {
            // Creates the folder first so the shell is given a path that exists.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex) { StatusText.Text = $"Can't open {folder}: {ex.Message}"; }
    }

    private void RefreshNewInstrumentFolder()
    {
        // A blank setting shows the default note. The displayed path is LibraryRoot in both cases.
        var custom = VeltevikSettings.GetString("newInstrumentFolder");
        NewInstrumentPathText.Text = LibraryRoot + (string.IsNullOrWhiteSpace(custom)
            ? "  (default: first library folder)" : "");
    }

    private async void OnSetNewInstrumentFolder(object? sender, RoutedEventArgs e)
    {
        var folder = await PickFolder("Folder for new instruments");
        if (folder == null) return;
        if (Core.App.NewInstrumentFolder.IsCloudFolder(folder))
        {
            await ShowNotice("New instrument folder",
                "That folder is synced to the cloud (OneDrive, Dropbox, Google Drive or iCloud). " +
                "Sync can lock or duplicate instrument files, so pick a local folder.");
            return;
        }
        // Stores the choice. The text shown next comes from LibraryRoot, not directly from this
        // folder.
        VeltevikSettings.SetString("newInstrumentFolder", folder);
        RefreshNewInstrumentFolder();
        StatusText.Text = $"New instruments go to {folder}";
    }

    // ---------------- Simulator plugins ----------------

    /// <summary>The X-Plane root as it stands right now.</summary>
    private string CurrentXPlaneRoot => _vm.ForeFlight.XPlaneRoot;

    private void OnSimulatorPlugins(object? sender, RoutedEventArgs e)
        => ShowPluginWindow(null);

    /// <summary>
    /// The plugin bus is passed as a lambda, so the window reads it when needed. The second
    /// callback opens the plugins window with no reason.
    /// </summary>
    private void OnSimulatorComputer(object? sender, RoutedEventArgs e) =>
        SimulatorComputerWindow.ShowFor(this, () => _vm.PluginBus, () => ShowPluginWindow(null));

    /// <summary>
    /// Passes lambdas, so the plugins window reads the current root when it needs it, can open the
    /// Folders dialog, and can write to the status line.
    /// </summary>
    private void ShowPluginWindow(string? reason) =>
        SimulatorPluginsWindow.ShowFor(this, () => CurrentXPlaneRoot,
            () => OnFolders(this, new RoutedEventArgs()), reason, t => StatusText.Text = t);
}
