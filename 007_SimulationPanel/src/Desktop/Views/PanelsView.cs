using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using static InstrumentStudio.Core.Live;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Samples;
using InstrumentStudio.Core.Setup;
using InstrumentStudio.Ui;

namespace SimulationPanel.Desktop.Views;

/// <summary>
/// Author a panel layout — a <c>.sispanel</c>. Saving asks for the panel's name and writes it
/// to the Panels folder.
/// </summary>

public partial class PanelsView
{
    /// <summary>
    /// Copies the panels, instruments, and libraries the current build ships into the user's
    /// own folders. A sample the user has edited is asked about: the draftsman picks what
    /// happens to each one. Returns the default that was copied in, or null if there isn't
    /// one or the copy didn't run.
    /// </summary>
    private async Task<string?> SyncSamplesAsync(string? repoRoot)
    {
        try
        {
            if (FirstRun.ShouldShow())
            {
                var host = HostWindow;
                if (host is not null)
                {
                    var first = new FirstRunWindow(ShippedSamples(repoRoot));
                    await first.ShowDialog(host);
                    if (first.Completed)
                    {
                        // it wrote the per-user choices; the folders the rest of this copy
                        // uses move with them
                        _libFolders = LibraryFolders.Load();
                    }
                }
            }
            // Premium instruments the build ships go into the install folder when they are
            // missing there.
            var repo = ShippedSamples(repoRoot);
            var lib = LibraryFolders.Load();
            var premiumFrom = PremiumPacks.Shipped(repo);
            if (premiumFrom is not null && FirstRun.PremiumEnabled() && !string.IsNullOrEmpty(lib.InstallFolder))
            {
                try
                {
                    var soon = PremiumPacks.InstallMissing(premiumFrom, lib.InstallFolder);
                    if (soon > 0)
                    {
                        StatusText.Text = $"Added {soon} Premium instruments.";
                        // reread the folders so the new ones are picked up
                        _libFolders = LibraryFolders.Load();
                    }
                }
                catch (Exception ex)
                {
                    StatusText.Text = $"Premium instruments were not copied: {ex.Message}";
                }
            }
            if (repo is null || !FirstRun.SamplesEnabled()) return null;

            var installer = SampleInstaller.ForUser(repo, () =>
                LibraryUuidScan.Scan(lib.Folders.Append(lib.InstallFolder)));
            var plan = installer.Plan();
            var added = installer.InstallMissing(plan);
            // Unchanged installed samples follow an improved build automatically. Only a
            // sample with the user's own changes is asked about below.
            var updated = installer.ApplyShippedUpdates(plan);
            var changed = plan.Changed;
            if (changed.Count > 0)
            {
                var host = HostWindow;
                if (host is not null)
                {
                    var dlg = new SampleUpdateWindow(changed, installer.BackupRoot);
                    await dlg.ShowDialog(host);
                    foreach (var c in changed)   // a change the draftsman didn't decide on is kept
                        try { installer.Apply(c, dlg.Choices.TryGetValue(c, out var d) ? d : SampleChoice.NotNow); }
                        catch (Exception ex) { StatusText.Text = $"Sample {c.Item.Name}: {ex.Message}"; }
                }
            }
            _repoSamples = null;
            if (updated.Count > 0) StatusText.Text = $"Updated {updated.Count} sample(s) to the version in this build.";
            if (added.Count > 0) StatusText.Text =
                $"Installed {added.Count} sample item(s) into {installer.InstrumentsDir} and {installer.PanelsDir}.";
            return installer.InstalledDefaultPanel();
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Samples were not installed: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// Test hook — non-null stands in for the name dialog. Never set in the app.
    /// </summary>
    public static Func<string, string?>? NamePromptOverride { get; set; }

    /// <summary>
    /// The panel's file in the Panels folder, named after the panel. Save asks for a name only
    /// when the panel has none yet; Save As always asks. Escape on the dialog gives null and
    /// nothing is saved.
    /// </summary>
    private async Task<string?> ChoosePanelPathAsync(bool ask)
    {
        var name = _vm.Document.Name;
        if (ask || PanelsFolder.NeedsName(name))
        {
            var chosen = await AskForPanelNameAsync(title: ask ? "Save panel as" : "Name this panel",
                initial: PanelsFolder.NeedsName(name) ? "" : name);
            if (string.IsNullOrWhiteSpace(chosen)) return null;              // Escape — keep what we had
            name = chosen.Trim();
            if (_vm.Document.Name != name) _vm.Document.Name = name;
        }
        var dir = PanelsFolder.Current();
        try { Directory.CreateDirectory(dir); }
        catch (Exception ex) { StatusText.Text = $"Can't create the Panels folder {dir}: {ex.Message}"; return null; }
        var named = Path.Combine(dir, PanelsFolder.SafeName(name) + ".sispanel");
        // Already saved under this name: write it back there.
        if (_panelPath is not null && PathCmp.SamePathOrFalse(_panelPath, named)) return named;
        return PanelsFolder.PathFor(dir, name);
    }

    // ---------------------------------------------------- instrument description + setup

    /// <summary>
    /// Add the right-click actions that set up the clicked instrument or share its setup.
    /// </summary>
    private void AddPanelSetupMenu(PanelInstrument? clicked, ContextMenu menu)
    {
        if (clicked is null || string.IsNullOrWhiteSpace(clicked.Uuid)) return;  // nothing to set up
        var inst = clicked;
        var setup = new MenuItem
        {
            Header = "Set up…",
            Name = "SetupInstrumentItem",
        };
        ToolTip.SetTip(setup, "Connect this instrument to your simulator and aircraft. You can change the settings by hand afterward.");
        setup.Click += async (_, _) => await OpenSetupForPlaced(inst);

        var share = new MenuItem
        {
            Header = "Share this setup…",
            Name = "ShareSetupItem",
        };
        ToolTip.SetTip(share, "Send your settings, aircraft, and simulator for review. Other people will not see them until Simulation Instruments approves them.");
        share.Click += async (_, _) => await OpenShareForPlaced(inst);

        menu.Items.Insert(0, share);
        menu.Items.Insert(0, setup);
    }

    /// <summary>A light nudge after adding an instrument that has a setup to offer.</summary>
    private void OfferSetup(PanelInstrument inst, CatalogItem item)
    {
        // No UUID, or no setup on hand: nothing to offer.
        if (string.IsNullOrWhiteSpace(inst.Uuid)
            || !SetupListSource.HasLocal(inst.Uuid)) return;
        _setupOfferId = inst.InstanceId;
        SetupBannerText.Text =
            $"Set up {item.Name} for your aircraft? You can still change the settings by hand.";
        SetupBanner.IsVisible = true;
    }

    private async void OnSetupBanner(object? sender, RoutedEventArgs e)
    {
        var inst = _vm.Document.Instruments.FirstOrDefault(i => i.InstanceId == _setupOfferId);
            SetupBanner.IsVisible = false;
        if (inst is not null) await OpenSetupForPlaced(inst);
    }

    private void OnSetupBannerDismiss(object? sender, RoutedEventArgs e)
        => SetupBanner.IsVisible = false;

    // -------------------------------------------- the description's action row

    /// <summary>Setup action for the instrument the description is about.</summary>
    private async void OnSetupFromDescription(object? sender, RoutedEventArgs e)
    {
        if (_describedPlaced is not null) await OpenSetupForPlaced(_describedPlaced);
        else if (_describedItem is not null) await OpenSetupForLibrary(_describedItem);
    }

    /// <summary>Share action for the instrument the description is about.</summary>
    private async void OnShareFromDescription(object? sender, RoutedEventArgs e)
    {
        if (_describedPlaced is not null) await OpenShareForPlaced(_describedPlaced);
        else if (_describedItem is not null) await OpenShareForLibrary(_describedItem);
    }

    /// <summary>Who made this instrument, from the catalog it came from — null when we do not know.</summary>
    private string? AuthorOf(string? uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return null;
        return _vm.Library.Items.FirstOrDefault(i => i.Uuid == uuid)?.Author;
    }

    // ---------------------------------------------------- the wizard and the share window

    /// <summary>
    /// Open the setup wizard for an instrument on the panel's table, seeded with anything
    /// already set. The wizard writes nothing itself — it hands the values back, and this
    /// applies them through the panel's own change path (the regulation is read at launch,
    /// so a running instrument is offered the same restart a properties edit offers).
    /// </summary>
    private async Task OpenSetupForPlaced(PanelInstrument inst)
    {
        var host = HostWindow;
        if (host is null || string.IsNullOrWhiteSpace(inst.Uuid)) return;
        var name = InstrumentName(inst);
        var declared = SpecsFor(inst)
            .Select(p => new InstrumentStudio.Core.Setup.InstrumentSetting(p.Name, p.Description))
            .ToList();
        var r = await SetupUi.ShowWizard(host, inst.Uuid, name, declared, AuthorOf(inst.Uuid));
        if (r.Outcome == InstrumentStudio.Core.Setup.SetupOutcome.Finished) ApplySetupValues(inst, r.Values);
        if (!string.IsNullOrWhiteSpace(r.Notice)) StatusText.Text = r.Notice;
    }

    /// <summary>Share the non-default settings of an instrument on the panel's table.</summary>
    private async Task OpenShareForPlaced(PanelInstrument inst)
    {
        var host = HostWindow;
        if (host is null || string.IsNullOrWhiteSpace(inst.Uuid)) return;
        var r = await SetupUi.ShowShare(host, inst.Uuid, InstrumentName(inst), inst.Properties);
        if (!string.IsNullOrWhiteSpace(r.Notice)) StatusText.Text = r.Notice;
    }

    /// <summary>Open the wizard for a catalog entry that is not on a panel — the settings are
    /// read from the instrument's own files, and filled in on disk, no panel involved.</summary>
    private async Task OpenSetupForLibrary(CatalogItem item)
    {
        var host = HostWindow;
        if (host is null || string.IsNullOrWhiteSpace(item.Uuid)) return;
        var r = await SetupUi.ShowWizard(host, item.Uuid, item.Name, SettingsForLibrary(item), item.Author);
        if (r.Outcome == InstrumentStudio.Core.Setup.SetupOutcome.Finished && r.Values.Count > 0)
        {
            var path = item.LocalPath;
            if (path is not null) SetupListSource.WriteProps(path, item.Uuid, r.Values);
        }
        if (!string.IsNullOrWhiteSpace(r.Notice)) StatusText.Text = r.Notice;
        else if (r.Outcome == InstrumentStudio.Core.Setup.SetupOutcome.Finished && r.Values.Count > 0)
            StatusText.Text = $"Settings saved for {item.Name}.";
    }

    /// <summary>Share the non-default settings of a catalog entry that is not on a panel.</summary>
    private async Task OpenShareForLibrary(CatalogItem item)
    {
        var host = HostWindow;
        if (host is null || string.IsNullOrWhiteSpace(item.Uuid)) return;
        var savedPath = item.LocalPath;
        var saved = savedPath is not null
            ? SetupListSource.ReadProps(savedPath, item.Uuid)
            : new Dictionary<string, string>();
        var r = await SetupUi.ShowShare(host, item.Uuid, item.Name, saved, null, null);
        if (!string.IsNullOrWhiteSpace(r.Notice)) StatusText.Text = r.Notice;
    }

    /// <summary>The names and descriptions an instrument declares for itself, read from its file.</summary>
    private List<InstrumentStudio.Core.Setup.InstrumentSetting> SettingsForLibrary(CatalogItem item)
    {
        var all = new List<InstrumentStudio.Core.Setup.InstrumentSetting>();
        if (item.LocalPath is not { } path) return all;
        try
        {
            foreach (var p in LuaInstrumentHost.ReadUserProperties(path))
                all.Add(new InstrumentStudio.Core.Setup.InstrumentSetting(p.Name, p.Description));
        }
        catch { }
        return all;
    }

    /// <summary>
    /// Put wizard values on a placed instrument: the same dictionary the properties file
    /// uses, so Save writes it and the render path already handles it; a running instance
    /// gets the same restart offer an edit gets (a properties block is read when the
    /// instrument's process starts).
    /// </summary>
    private void ApplySetupValues(PanelInstrument inst, IReadOnlyDictionary<string, string> values)
    {
        if (values.Count == 0) return;
        var changed = false;
        foreach (var kv in values)
        {
            // Case-insensitive, like properties are stored: drop a same-named key first.
            string? stale = null;
            foreach (var existing in inst.Properties.Keys)
            {
                if (existing.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)
                    && !existing.Equals(kv.Key, StringComparison.Ordinal)) { stale = existing; break; }
            }
            if (stale is not null) inst.Properties.Remove(stale);
            if (!inst.Properties.TryGetValue(kv.Key, out var prev) || prev != kv.Value) changed = true;
            inst.Properties[kv.Key] = kv.Value;
        }
        if (!changed) return;                 // everything was already what it would be set to
        MarkDirty("setup");
        var run = EditorRun();
        if (run is not null && run.HasInstrument(inst.InstanceId))
        {
            _restartPending.Add(inst.InstanceId);
            AskRestartSoon(inst.InstanceId);
        }
        if (_vm.Selected?.InstanceId == inst.InstanceId) ShowProperties();
    }

    private void ShowInstrumentDescriptionExtras(CatalogItem item, PanelInstrument? placed)
    {
        _describedItem = item;
        _describedPlaced = placed;
        SetupActions.IsVisible = !string.IsNullOrWhiteSpace(item.Uuid);   // nothing to set up, or share
        DescMarkdown.Content = string.IsNullOrWhiteSpace(item.Description)
            ? null
            : MarkdownView.Render(item.Description.Trim(), "#C8CCD4");
    }

    private void ClearInstrumentDescriptionExtras()
    {
        _describedItem = null;
        _describedPlaced = null;
        SetupActions.IsVisible = false;
        DescMarkdown.Content = null;
    }

    // ---------------------------------------------------- panel suggestion for the loaded aircraft

    /// <summary>Test seam: the text of the visible switch bar, null when hidden.</summary>
    public string? SuggestionText => (_suggestBar?.IsVisible ?? false) ? _suggestion?.Message : null;

    private void SetupAircraftSuggest()
    {
        AircraftMatch.Loaded += OnAircraftLoadedForPanels;
        Sim.AircraftChanged += OnMsfsAircraftPath;
        DetachedFromVisualTree += (_, _) =>
        {
            AircraftMatch.Loaded -= OnAircraftLoadedForPanels;
            Sim.AircraftChanged -= OnMsfsAircraftPath;
        };
    }

    /// <summary>The MSFS reader reported the loaded aircraft's path — fed into the same
    /// suggestion path the other simulators use.</summary>
    private static void OnMsfsAircraftPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var product = Sim.SimProduct;
        AircraftMatch.Report(new LoadedAircraft(
            product.Length > 0 ? product : "MSFS", AutoLaunchSims.MsfsMatchText(path),
            "", "", path));
    }

    // The reader sends from a background thread; the bar is UI.
    private void OnAircraftLoadedForPanels(LoadedAircraft a)
        => Dispatcher.UIThread.Post(() => OfferPanelFor(a));

    /// <summary>
    /// The panels in the autolaunch list that exist on disk and can be read.
    /// </summary>
    private IEnumerable<(string Path, PanelDocument Document)> KnownPanels()
    {
        var candidates = new List<string>();
        try { candidates.AddRange(AutoLaunchSettings.Load().Panels); }
        catch { }
        foreach (var path in candidates.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            PanelDocument? doc = null;
            try { doc = PanelDocumentIO.Load(path); } catch { }   // unreadable JSON: not a match, not a crash
            if (doc is not null) yield return (path, doc);
        }
    }

    /// <summary>Test seam: drives the reader→bar path without a window.</summary>
    internal void OfferPanelFor(LoadedAircraft a)
        => OfferPanel(PanelSuggest.Pick(a, KnownPanels(), _panelPath, _vm.Document));

    /// <summary>Act on a decided target (null / in-use are PanelSuggest's business, not ours).</summary>
    public void OfferPanel(PanelSuggestion? s)
    {
        if (s is null) { HideSuggestion(); return; }
        if (s.Mode == PanelAutoMode.Auto && !IsDirty)
        {
            HideSuggestion();
            OpenPanelFile(s.Path);                       // unsaved edits still get the bar
            StatusText.Text = $"Switched to {s.Document.Name} for the loaded aircraft.";
            return;
        }
        ShowSuggestion(s);
    }

    private void ShowSuggestion(PanelSuggestion s)
    {
        _suggestion = s;
        if (_suggestBar is null)
        {
            var text = new TextBlock { Name = "SuggestText",
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            var switchBtn = new Button { Name = "SuggestSwitch", Content = "Switch", MinWidth = 80,
                HorizontalContentAlignment = HorizontalAlignment.Center };
            switchBtn.Click += async (_, _) =>
            {
                var s = _suggestion;
                if (s is null) return;
                HideSuggestion();
                if (await ConfirmDiscardAsync()) OpenPanelFile(s.Path);
            };
            var dismiss = new Button { Name = "SuggestDismiss", Content = "Dismiss", MinWidth = 80,
                HorizontalContentAlignment = HorizontalAlignment.Center };
            dismiss.Click += (_, _) => HideSuggestion();
            var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto,6,Auto") };
            Grid.SetColumn(switchBtn, 2);
            Grid.SetColumn(dismiss, 4);
            bar.Children.Add(text);
            bar.Children.Add(switchBtn);
            bar.Children.Add(dismiss);
            _suggestBar = new Border { Name = "PanelSuggestBar", Padding = new Thickness(10, 6),
                Child = bar, Background = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128), 1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(80, 128, 128, 128), 1),
                BorderThickness = new Thickness(0, 0, 0, 1) };
            DockPanel.SetDock(_suggestBar, Dock.Top);
            // Right under the menu — above the dock, so it is seen on every tab.
            RootDock.Children.Insert(RootDock.Children.IndexOf(PanelMenu) + 1, _suggestBar);
        }
        ((TextBlock)((Grid)_suggestBar.Child!).Children[0]).Text = $"{s.Message} Switch to it?";
        _suggestBar.IsVisible = true;
    }

    private void HideSuggestion()
    {
        _suggestion = null;
        if (_suggestBar is not null) _suggestBar.IsVisible = false;
    }

    // ---------------------------------------------------- start up: panel hardware

    private static TabletTarget CloneTablet(TabletTarget t)
        => new TabletTarget { Id = t.Id, Name = t.Name,
            Width = t.Width, Height = t.Height, Orientation = t.Orientation,
            Address = t.Address, DeviceName = t.DeviceName, ViewerId = t.ViewerId,
            ReportedUsableWidth = t.ReportedUsableWidth, ReportedUsableHeight = t.ReportedUsableHeight,
            ReportedPhysicalWidth = t.ReportedPhysicalWidth, ReportedPhysicalHeight = t.ReportedPhysicalHeight,
            InsetLeft = t.InsetLeft, InsetTop = t.InsetTop,
            InsetRight = t.InsetRight, InsetBottom = t.InsetBottom,
            Density = t.Density, Rotation = t.Rotation };

    private static bool SameTablet(ViewerSight a, ViewerSight b)
        => (!string.IsNullOrEmpty(a.Id) && a.Id == b.Id)
            || (a.Address == b.Address && a.Name == b.Name);

    // Stream dot: the viewer ids (the beacon ships them) against the live streaming feeds.
    private static string SightText(ViewerSight sight)
    {
        var tag = ViewerBeacon.ShortCode(sight.Id);
        var name = string.IsNullOrEmpty(tag) ? sight.Name : $"{tag}  {sight.Name}";
        var live = InstrumentStudio.Core.Panel.TabletStreams.Current?.Feeds
            .FirstOrDefault(f => f.Connected && f.ViewerId == sight.Id);
        var streaming = live is { PanelName.Length: > 0 } ? $"  streaming {live.Value.PanelName}" : "";
        return name + streaming
            + $"  usable {sight.UsableWidth} x {sight.UsableHeight}  physical "
            + $"{sight.PhysicalWidth} x {sight.PhysicalHeight}  rotation {sight.Rotation}"
            + $"  from {sight.Address}";
    }

    // Every pixel reading that decides the panel's size — name plus shape alone would let a
    // viewer that came back with different sizes slip through with a stale size.
    private static string SavedKey(TabletTarget t)
        => $"{t.Name}|{t.Width}x{t.Height}|{t.ReportedUsableWidth}x{t.ReportedUsableHeight}|"
            + $"{InstrumentStudio.Core.PanelStream.TabletStreamSize.For(t)}";

    /// <summary>Sync the children with the desired controls, reusing in place where they
    /// already match, so a row that stays is not torn out of the visual tree.</summary>
    private static void SyncRows(global::Avalonia.Controls.Controls children, IReadOnlyList<Control> want)
    {
        for (var i = children.Count - 1; i >= 0; i--)
            if (!want.Contains(children[i])) children.RemoveAt(i);
        for (var j = 0; j < want.Count; j++)
            if (j >= children.Count || !ReferenceEquals(children[j], want[j]))
            {
                // A row that exists but is out of place moves; a brand-new one inserts.
                var from = children.IndexOf(want[j]);
                if (from >= 0) children.Move(from, j);
                else children.Insert(j, want[j]);
            }
    }
}
