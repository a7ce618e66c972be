/*
 * Hosts the studio's main window behaviour, spread over several partial pieces of one class. It
 * shows the hardware-inputs log, and it collects instruments for the data wizard from the library,
 * open panel windows and the current data. It handles studio shortcut keys, embeds the panel view
 * as a tab with its menus merged in, and adapts the layout to the window size. Key presses go to
 * PanelsKey before the studio's own shortcuts. A tab change runs ApplyTabChrome, which runs
 * UpdateMenuScope. Size changes run ApplyResponsive, which builds the tab picker on first use.
 * ApplyTabChrome and ApplyResponsive share _outputHeight, the remembered height of the log dock.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Publishing;
using InstrumentStudio.Ui;
using SimulationPanel.Desktop.Views;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Writes the whole accumulated log into the text box and moves the caret to the end. While the
    /// user has text selected it does nothing and tries again every 500 ms, so a selection is never
    /// wiped by a refresh.
    /// </summary>
    void ShowInputsHeard()
    {
        // Unequal selection ends mean some text is selected, and replacing Text would drop that
        // selection.
        if (HwInputsLog.SelectionStart != HwInputsLog.SelectionEnd)
        {
            // A selection collapses only on a further click, so this
            // held until one - writing over a use as careless as selecting
            // reaching for Copy. Check again shortly.
            DispatcherTimer.RunOnce(ShowInputsHeard, TimeSpan.FromMilliseconds(500));
            return;
        }

        // The box is about to match the log, so the pending-refresh flag is cleared here.
        _inputsDirty = false;
        HwInputsLog.Text = _inputsLog.Text();
        // Auto-scroll to the newest line.
        HwInputsLog.CaretIndex = HwInputsLog.Text?.Length ?? 0;
    }

    async void OnHwInputsCopyAll(object? sender, RoutedEventArgs e) => await CopyInputsHeardAsync();

    /// <summary>
    /// The entry is stored in the log at once, even if the refresh below is put off because a
    /// selection is held.
    /// </summary>
    public void AddInputHeard(DateTime at, string controller, string link, string line)
    {
        _inputsLog.Add(at, controller, link, line);
        ShowInputsHeard();
    }

    void OnHwInputsClear(object? sender, RoutedEventArgs e)
    {
        // This path skips the selection check in ShowInputsHeard, so Clear empties the box even
        // while text is selected.
        _inputsLog.Clear();
        // Clear empties the log itself; the tab behind it has to empty too.
        HwInputsLog.Text = "";
    }
}

public partial class MainWindow : Window
{
    /// <summary>
    /// A null launching list with scope0 false makes Scope0Available false, so the wizard offers no
    /// launching-panel scope.
    /// </summary>
    async void OnDataWizard(object? sender, RoutedEventArgs e)
    {
        // Opened from the studio itself rather than from a run window,
        // so there is no launching panel.
        var bags = BuildScopeBags(launching: null, scope0: false);
        var r = await DataWizardWindow.Show(this, bags, DataWizard.Scope.All);
        // Any result other than Download, such as closing the page, ends here with nothing
        // downloaded.
        if (r != DataWizardWindow.Result.Download) return;
        // What the page downloaded, else every download target in scope.
        var uuids = DataWizardWindow.LastDownloadUuids
                    ?? DataWizard.DownloadTargets(bags.Resolve(DataWizard.Scope.All));
        await DownloadDataFor(uuids);
    }

    /// <summary>
    /// Collects instruments from the library context, then from each open panel run window, then
    /// the current data UUID. UUIDs are compared without regard to case, and the first copy wins:
    /// if the library gives "ABC" and a panel gives "abc", only the library's entry is kept. The
    /// three panel-based bags are null when the panel view has not been created.
    /// </summary>
    DataWizard.ScopeBags BuildScopeBags(IReadOnlyList<DataWizard.Instrument>? launching, bool scope0)
    {
        var all = new List<DataWizard.Instrument>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void add(IEnumerable<DataWizard.Instrument> src)
        { foreach (var i in src) if (seen.Add(i.Uuid)) all.Add(i); }
        add(DataWizard.LibraryContext());
        foreach (var r in PanelRunWindow.Panels.All) add(r.Runtime.WizardInstruments());
        // The current data UUID is added last, and only if no earlier source already supplied it.
        // Its name comes from DataWizard.NameOf.
        if (_dataUuid is { } curUuid && seen.Add(curUuid))
            all.Add(new DataWizard.Instrument(curUuid, DataWizard.NameOf(curUuid)));
        // Scope0Available is true only when the caller asks for it and the launching list has at
        // least one instrument; a null or empty list gives false.
        return new DataWizard.ScopeBags
        {
            LaunchingPanel = launching,
            Scope0Available = scope0 && launching is { Count: > 0 },
            All = all,
            ShownInPanelsList = _panels?.ShownPanelsInstruments(),
            HighlightedPanel = _panels?.SelectedPanelInstruments(),
            HighlightedInstrument = _panels?.HighlightedOrMarkedInstruments(),
        };
    }

    /// Every instrument in the open workspace.
    List<DataWizard.Instrument> DataWizardContext()
    {
        // Uses the same case-insensitive de-duplication as BuildScopeBags, but puts the current
        // data UUID first and leaves out the library context.
        var all = new List<DataWizard.Instrument>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_dataUuid is { } uuid && seen.Add(uuid))
            all.Add(new DataWizard.Instrument(uuid, DataWizard.NameOf(uuid)));
        foreach (var r in PanelRunWindow.Panels.All)
            foreach (var i in r.Runtime.WizardInstruments())
                if (seen.Add(i.Uuid)) all.Add(i);
        return all;
    }

    async void OnFreeThisComputer(object? sender, RoutedEventArgs e)
        => await DataWizardWindow.FreeThisComputer(this);
}

/// Keys that belong to the studio rather than to whatever has focus.
public partial class MainWindow : Window
{
    /// <summary>
    /// Ctrl and Meta count the same, so Command works on macOS. Any chord with Alt is ignored.
    /// PanelsKey runs first, and when it returns true none of the shortcuts below run.
    /// </summary>
    void OnShortcutKey(object? sender, KeyEventArgs e)
    {
        var mod = e.KeyModifiers;
        bool ctrl = mod.HasFlag(KeyModifiers.Control) || mod.HasFlag(KeyModifiers.Meta);
        bool shift = mod.HasFlag(KeyModifiers.Shift);
        if (mod.HasFlag(KeyModifiers.Alt)) return;
        if (PanelsKey(e)) return;

        // The handlers expect a click's event args, so they get a fresh empty RoutedEventArgs.
        RoutedEventArgs eNull = new RoutedEventArgs();
        switch (e.Key)
        {
            // Ctrl+Shift+F5 restarts, Shift+F5 stops and plain F5 runs, each only when MenuAllowed
            // permits it on the current tab. Even when the action is not allowed, the break still
            // marks the key as handled.
            case Key.F5 when ctrl && shift: if (MenuAllowed("restart")) OnRestartInstrument(this, eNull); break;
            case Key.F5 when shift && !ctrl: if (MenuAllowed("stop")) OnStopInstrument(this, eNull); break;
            case Key.F5 when !ctrl && !shift: if (MenuAllowed("run")) OnRunInstrument(this, eNull); break;
            case Key.F6 when !ctrl && !shift: if (MenuAllowed("debug")) OnLoadInVsCode(_vm.LoadedPath); break;
            // When RunRouted returns false, the return skips setting Handled, so the key carries
            // on to the focused control.
            case Key.O when ctrl && shift: if (RunRouted("openpackage")) break; return;
            case Key.O when ctrl && !shift: if (RunRouted("open")) break; return;
            case Key.N when ctrl && !shift: if (RunRouted("new")) break; return;
            case Key.W when ctrl && !shift: if (RunRouted("close")) break; return;
            case Key.S when ctrl && !shift: if (RunRouted("save")) break; return;
            case Key.S when ctrl && shift: if (RunRouted("saveas")) break; return;
            case Key.F1 when !ctrl && !shift: OnRoutedShortcuts(this, eNull); break;
            // Any other key is left unhandled for the control that has focus.
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Reports when nothing is waiting and otherwise opens the pending-publish offer. A failure in
    /// either step shows in the status bar instead of escaping this async void handler.
    /// </summary>
    async void OnFinishPendingPublish(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (PendingPublish.Default.Open().Count == 0)
            {
                await ShowNotice("Finish pending publishing",
                    "Nothing is waiting. Every packaged and protected pack has been published.");
                return;
            }
            await PublishWizardWindow.OfferPendingAsync(this);
        }
        catch (Exception ex) { StatusText.Text = "Could not check for unfinished publishing: " + ex.Message; }
    }
}

/// Panels tab: SimulationPanel's UI hosted inside the design window.
public partial class MainWindow : Window
{
    /// The SimulationPanel view hosted in the Panels tab.
    public PanelsView Panels => _panels!;

    /// <summary>
    /// Creates the panel view, puts it in the Panels tab host and merges its detached menus into
    /// the shell menu. The window title follows the panel host's title. ApplyTabChrome runs at the
    /// end so the first tab shown already has the right log and menu state.
    /// </summary>
    void SetupPanelsTab()
    {
        _panels = new PanelsView();
        _panels.OpenPackageRequested += OpenPackageFile;
        PanelsHost.Content = _panels;
        WirePanelsHost();
        WireStudioTiers();
        MergePanelMenus(_panels.DetachMenu());
        _panels.HideHostedSimLink();
        _baseTitle = _panels.HostTitle.Replace("Simulation Instruments Studio",
                                               "Simulation Instruments Studio");
        // Track the panel window's live rename into the window title.
        _panels.HostTitleChanged += t => { _baseTitle = t; UpdateTierChip(); };
        _panels.AttachUnsavedPrompt(this);
        UpdateTierChip();

        MainTabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from selectors nested inside the tabs, so only changes
            // raised by MainTabs itself are acted on.
            if (e.Source == MainTabs) ApplyTabChrome();
        };
        ApplyTabChrome();
    }

    /// The panel host's menus merged into the shell menu; its Help items
    /// move into the studio's Help menu, Shortcuts excepted.
    void MergePanelMenus(List<MenuItem> panelItems)
    {
        // Headers are compared after removing the "_" access-key marks, so "_Help" matches "Help".
        var ph = panelItems.FirstOrDefault(i => (i.Header as string)?.Replace("_", "") == "Help");
        // The panel host's own Library folders commands are dropped.
        foreach (var m in panelItems)
            foreach (var sub in m.Items.OfType<MenuItem>().Where(i => (i.Header as string ?? "").Replace("_", "")
                .StartsWith("Library folders", StringComparison.Ordinal)).ToList())
                m.Items.Remove(sub);
        var priorFile = panelItems.FirstOrDefault(i => (i.Header as string)?.Replace("_", "") == "File");
        var priorEdit = panelItems.FirstOrDefault(i => (i.Header as string)?.Replace("_", "") == "Edit");
        // The routed menus are built only when the panel host supplies both a File and an Edit
        // menu.
        if (priorFile != null && priorEdit != null) BuildRoutedMenus(priorFile, priorEdit);
        // Panel menus go in at the front of MainMenu in their own order, ahead of the studio's
        // menus; the Help menu is not inserted.
        int pos = 0;
        foreach (var panelMenu in panelItems)
        {
            if (panelMenu == ph) continue;
            MainMenu.Items.Insert(pos++, panelMenu);
            // File and Edit stay out of _panelMenus, so UpdateMenuScope never disables them; the
            // other panel menus are enabled only where "panelmenu" is allowed.
            if (panelMenu != priorFile && panelMenu != priorEdit) _panelMenus.Add(panelMenu);
        }
        if (ph == null) return;
        // The items are copied to a list and removed from the panel's Help menu so they can be
        // placed under StudioHelpMenu.
        var helpItems = ph.Items.OfType<MenuItem>().ToList();
        ph.Items.Clear();
        // The studio's About entries make way for the panel host's Help items.
        foreach (var old in StudioHelpMenu.Items.OfType<MenuItem>()
            .Where(i => ((i.Header as string) ?? "").StartsWith("About", StringComparison.Ordinal)).ToList())
            StudioHelpMenu.Items.Remove(old);
        // The panel's Help items go at the top of the studio Help menu in their original order;
        // any item starting with "Shortcuts" is left out and dropped.
        int at = 0;
        foreach (var h in helpItems.Where(h => !((h.Header as string) ?? "").StartsWith("Shortcuts", StringComparison.Ordinal)))
            StudioHelpMenu.Items.Insert(at++, h);
    }

    /// <summary>
    /// Gives an empty string when the selected tab's header is not a plain string.
    /// </summary>
    string CurrentTabName =>
        (((MainTabs.SelectedItem as TabItem)?.Header) as string) ?? "";

    /// Whether a command is enabled on the current tab.
    bool MenuAllowed(string action) => MenuScope.IsEnabled(action, CurrentTabName, _vm.HasInstrument);

    /// <summary>
    /// Enables DatarefsButton by the action name in its Tag and sets every panel menu together. It
    /// then swaps the File items for the current tab and refreshes the routed items.
    /// </summary>
    void UpdateMenuScope()
    {
        foreach (var c in new Control[] { DatarefsButton })
            if (c.Tag is string a) c.IsEnabled = MenuAllowed(a);
        bool onPanels = MenuAllowed("panelmenu");
        foreach (var m in _panelMenus) m.IsEnabled = onPanels;
        SwapFileItems(OnPanelsTab);
        UpdateRoutedItems();
    }

    bool OnPanelsTab => ReferenceEquals(MainTabs.SelectedItem, PanelsTab);

    // The shell log and its splitter collapse on the Panels tab; the
    // dock's height is kept in _outputHeight and restored on leaving.
    void ApplyTabChrome()
    {
        // The dock's height is saved only while the dock is visible, so moving between Panels and
        // another tab does not overwrite it with the collapsed 0. Row 3 holds the 5-pixel splitter
        // and row 4 holds the dock.
        bool onPanels = OnPanelsTab;
        var rows = ShellGrid.RowDefinitions;
        if (onPanels && OutputDock.IsVisible) _outputHeight = rows[4].Height;
        UpdateMenuScope();
        OutputSplitter.IsVisible = !onPanels;
        OutputDock.IsVisible = !onPanels;
        rows[3].Height = onPanels ? new GridLength(0) : new GridLength(5);
        rows[4].Height = onPanels ? new GridLength(0) : _outputHeight;
    }

    /// Switch to the Panels tab from elsewhere in the window.
    public void ShowPanelsTab() => MainTabs.SelectedItem = PanelsTab;

    /// Back to the Instrument tab.
    public void ShowInstrumentTab() => MainTabs.SelectedItem = InstrumentTab;

    /// Selects the tab whose index a menu item carries in its Tag.
    void OnMenuTab(object? sender, RoutedEventArgs e)
    {
        // A Tag of "2" selects the third tab. A non-numeric Tag or an index outside the tab count
        // is ignored.
        if (sender is MenuItem { Tag: string s } && int.TryParse(s, out int i)
            && i >= 0 && i < MainTabs.ItemCount)
            MainTabs.SelectedIndex = i;
    }

    /// Ctrl+1-9 select a tab; on the Panels tab the panel host gets every
    /// other key.
    bool PanelsKey(KeyEventArgs e)
    {
        bool chord = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (chord && !shift)
        {
            if (e.Key >= Key.D1 && e.Key <= Key.D9)
            {
                // Ctrl+1 gives D1 - D1 = 0, the first tab. Ctrl+9 selects only if there are at
                // least nine tabs, but the key counts as handled either way.
                int i = e.Key - Key.D1;
                if (i < MainTabs.ItemCount) MainTabs.SelectedIndex = i;
                e.Handled = true;
                return true;
            }
        }
        // On the Panels tab every other key is passed to the panel host and reported as taken, so
        // studio shortcuts such as F5 or Ctrl+S don't run there.
        if (!OnPanelsTab || _panels == null) return false;
        _panels.HandleHostKey(e);
        return true;
    }
}

/// Responsive layout: below these breakpoints the window trades chrome
/// and columns for drawing space instead of clipping.
public partial class MainWindow : Window
{
    public bool IsNarrowLayout => _narrow;

    public bool IsShortLayout => _short;

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        ApplyResponsive(e.NewSize);
    }

    /// <summary>
    /// Runs once, on the first non-zero size. It keeps the override box's content for later
    /// restoring and lists every tab except Publish in the picker, because Publish has its own
    /// button.
    /// </summary>
    void InitResponsive()
    {
        _layoutReady = true;
        _overrideContent = OverrideBox.Content;
        foreach (var tab in MainTabs.Items.OfType<TabItem>())
        {
            if (tab == PublishTab) continue;
            TabPicker.Items.Add(new ComboBoxItem { Content = PlainText(tab.Header), Tag = tab, MinHeight = 36 });
        }
        TabPicker.SelectionChanged += (_, _) =>
        {
            // _syncingTabs stops the picker from writing back into MainTabs while SyncTabPicker is
            // setting it.
            if (!_syncingTabs && TabPicker.SelectedItem is ComboBoxItem { Tag: TabItem picked })
                MainTabs.SelectedItem = picked;
        };
        PublishPick.Click += (_, _) => MainTabs.SelectedItem = PublishTab;
        MainTabs.SelectionChanged += (_, e) =>
        {
            if (e.Source == MainTabs) SyncTabPicker();
        };
        SimLink.PropertyChanged += (_, e) =>
        {
            if (e.Property == ContentControl.ContentProperty || e.Property == TemplatedControl.ForegroundProperty)
                SyncSimIcon();
        };
        SyncTabPicker();
        SyncSimIcon();
    }

    /// <summary>
    /// On the Publish tab no picker item matches, so the picker shows nothing and PublishPick gets
    /// a 2-pixel bottom border to mark the tab.
    /// </summary>
    void SyncTabPicker()
    {
        _syncingTabs = true;
        TabPicker.SelectedItem = TabPicker.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => ReferenceEquals(i.Tag, MainTabs.SelectedItem));
        _syncingTabs = false;
        bool onPublish = ReferenceEquals(MainTabs.SelectedItem, PublishTab);
        PublishPick.BorderThickness = onPublish ? new Thickness(0, 0, 0, 2) : default;
    }

    /// <summary>
    /// The compact icon mirrors SimLink. Its tooltip repeats the link text, and its dot takes the
    /// link colour, or gray when the link has none.
    /// </summary>
    void SyncSimIcon()
    {
        string text = PlainText(SimLink.Content);
        ToolTip.SetTip(SimIcon, string.IsNullOrEmpty(text) ? "Simulator" : "Simulator: " + text);
        SimDot.Fill = SimLink.Foreground ?? Brushes.Gray;
    }

    /// <summary>
    /// Each flag is acted on only when it differs from its stored field, so repeated resize events
    /// with the same result change nothing.
    /// </summary>
    public void ApplyResponsive(Size size)
    {
        // A zero or negative size is ignored, and setup waits for the first real size.
        if (size.Width <= 0 || size.Height <= 0) return;
        if (!_layoutReady) InitResponsive();

        // Class toggles, not a hard switch to narrow-window mode, so the
        // wide layout returns once the window grows past these again.
        bool phone = size.Width < NarrowWidth;
        bool medium = size.Width < MediumWidth;
        bool compact = size.Height < ShortHeight;
        bool tiny = size.Height < TinyHeight;
        if (phone != _narrow)
        {
            _narrow = phone;
            MainTabs.Classes.Set("compact", phone);
            CompactTabBar.IsVisible = phone;
            // The narrow layout shows a plane icon in the override box; the content saved in
            // InitResponsive comes back when the window widens.
            OverrideBox.Content = phone ? PlaneIcon() : _overrideContent;
            SyncOverrideTip();
            SimLabel.IsVisible = !phone;
            SimLink.IsVisible = !phone;
            SimIcon.IsVisible = phone;
            SimStatusBox.Spacing = phone ? 6 : 14;
            SimStatusBox.Margin = phone ? new(6, 0, 8, 0) : new(12, 0, 18, 0);

            SyncTabPicker();
        }
        if (medium != _medium)
        {
            _medium = medium;
            InstrumentGrid.ColumnDefinitions[0].Width = new GridLength(medium ? 300 : 420);
            MockGrid.ColumnDefinitions[0].Width = new GridLength(medium ? 290 : 330);
        }
        // The dock height is 60 when tiny, 84 when only short and 140 otherwise. It is saved in
        // _outputHeight even while the dock is hidden, so ApplyTabChrome later brings back the new
        // height.
        if (compact != _short)
        {
            _short = compact;
            var logHeight = new GridLength(tiny ? 60 : compact ? 84 : 140);
            _outputHeight = logHeight;
            if (OutputDock.IsVisible) ShellGrid.RowDefinitions[4].Height = logHeight;

            foreach (var box in new TextBox[] { HwInputsLog, HwLog })
            {
                box.Height = compact ? 44 : 90; // about 2 lines
                box.MinHeight = compact ? 36 : 70;
            }
            MapImage.MinHeight = compact ? 100 : 220;

                        // A MaxLines of 0 sets no line limit, so the status text wraps freely
                        // again once the window is tall enough.
                        StatusText.MaxLines = compact ? 1 : 0;
                        StatusText.TextTrimming = compact
                        ? TextTrimming.CharacterEllipsis
                        : TextTrimming.None;
        }
        // The tiny flag can change without the short flag changing, so the dock height is worked
        // out again here.
        if (tiny != _tiny)
        {
            _tiny = tiny;
            var logHeight = new GridLength(tiny ? 60 : compact ? 84 : 140);
            _outputHeight = logHeight;
            if (OutputDock.IsVisible) ShellGrid.RowDefinitions[4].Height = logHeight;
            LibraryNoteText.MaxLines = tiny ? 1 : 0;
            LibraryNoteText.TextTrimming = tiny ? TextTrimming.CharacterEllipsis : TextTrimming.None;
        }

        // The touch class is on whenever the window is narrow or short.
        Classes.Set("touch", phone || compact);
    }
}

/// Helpers
public partial class MainWindow : Window
{
    /// Shared item text with the underlined access-key marks stripped.
    static string PlainText(object? o) => o switch
    {
        null => "",
        string s => s.Replace("_", ""),
        TextBlock tb => tb.Text ?? "",
        ContentControl cc => PlainText(cc.Content),
        _ => o.ToString() ?? "",
    };

    /// The plane glyph with horizontal trail bars cut out of it.
    public static Geometry MockFlightGeometry()
    {
        // Four bars 1.5 units tall across the full 24-unit width; Exclude cuts them out of the
        // plane path, leaving gaps in it.
        var trails = new GeometryGroup();
        foreach (double y in new[] { 4.25, 8.75, 13.25, 17.75 })
            trails.Children.Add(new RectangleGeometry { Rect = new Rect(0, y, 24, 1.5) });
        return new CombinedGeometry(GeometryCombineMode.Exclude, Geometry.Parse(PlanePath), trails);
    }

    /// A 16px plane icon that dims while disabled.
    public static Control PlaneIcon()
    {
        // Follows IsEffectivelyEnabled, so the icon also dims to 0.4 opacity when a parent is
        // disabled.
        var icon = new PathIcon { Width = 16, Height = 16, Data = MockFlightGeometry() };
        icon.PropertyChanged += (_, e) =>
        { if (e.Property == InputElement.IsEffectivelyEnabledProperty) icon.Opacity = icon.IsEffectivelyEnabled ? 1.0 : 0.4; };
        return icon;
    }

    /// A shell menu item that runs a routed action.
    MenuItem Routed(string header, string action, string? gesture = null)
    {
        // The item is recorded in _routed with its action name. A click ignores whether RunRouted
        // succeeded.
        var mi = new MenuItem { Header = header };
        if (gesture != null) mi.InputGesture = KeyGesture.Parse(gesture);
        mi.Click += (_, _) => RunRouted(action);
        _routed.Add((mi, action));
        return mi;
    }
}
