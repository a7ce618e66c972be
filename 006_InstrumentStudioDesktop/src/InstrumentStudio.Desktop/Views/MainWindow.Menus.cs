using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.FlightPlans;
using InstrumentStudio.Core.Publishing;
using InstrumentStudio.Core.Sealing;
using InstrumentStudio.Core.Setup;
using Veltevik.Stream;
using InstrumentStudio.Ui;
using InstrumentStudio.BleHost;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow : Window
{
    private void BuildRoutedMenus(MenuItem file, MenuItem edit)
    {
        AddHandler(KeyDownEvent, OnPropUndoKey, RoutingStrategies.Tunnel);

        // The Panels tab's own File entries are kept and shown only on that tab.
        _panelFileItems.Clear();
        _panelFileItems.AddRange(file.Items.OfType<MenuItem>()
            .Where(i => i.Name is "RunningMenu" or "CloseThisMenu" or "CloseMenu"));
        file.Items.Clear();
        file.Items.Add(Routed("_New…", "new", "Ctrl+N"));
        file.Items.Add(Routed("_Open…", "open", "Ctrl+O"));
        var openPackage = Routed("Open _package (.siff / .sisx / .zip)…", "openpackage", "Ctrl+Shift+O");
        ToolTip.SetTip(openPackage,
            "Instrument tab: open a packed instrument. A packaged and protected pack that is not on this computer yet can be activated with its purchase code.");
        file.Items.Add(openPackage);
        var activate = new MenuItem
        {
            Header = "Activate with _code…",
            Name = "ActivateWithCodeItem",
        };
        ToolTip.SetTip(activate,
            "Unlock a packaged and protected instrument (.sisx) with the code from your purchase (VELTEVIK-XXXX-XXXX-XXXX).");
        activate.Click += async (_, _) => await ActivateWithCodeFromMenu();
        file.Items.Add(activate);
        var close = Routed("_Close instrument", "close", "Ctrl+W");
        file.Items.Add(close);
        _instrumentFileItems.Clear();
        _instrumentFileItems.Add(openPackage);
        _instrumentFileItems.Add(close);
        file.Items.Add(Routed("_Save", "save", "Ctrl+S"));
        file.Items.Add(Routed("Save _As…", "saveas", "Ctrl+Shift+S"));
        file.Items.Add(new Separator());
        file.Items.Add(Routed("Create _desktop shortcut…", "desktopshortcut", null));
        file.Items.Add(Routed("Add to S_tart menu…", "startshortcut", null));
        if (_panelFileItems.Count > 0)
        {
            var panelSeparator = new Separator();
            file.Items.Add(panelSeparator);
            foreach (var item in _panelFileItems)
                file.Items.Add(item);
            _panelFileSeparator = panelSeparator;
        }
        file.Items.Add(new Separator());
        var exit = new MenuItem { Header = "E_xit" };
        exit.Click += (_, _) => Close();
        file.Items.Add(exit);

        edit.Items.Clear();
        edit.Items.Add(Routed("_Undo", "undo", "Ctrl+Z"));
        edit.Items.Add(Routed("_Redo", "redo", "Ctrl+Y"));
        edit.Items.Add(new Separator());
        edit.Items.Add(Routed("Cu_t", "cut", "Ctrl+X"));
        edit.Items.Add(Routed("_Copy", "copy", "Ctrl+C"));
        edit.Items.Add(Routed("_Paste", "paste", "Ctrl+V"));
        edit.Items.Add(Routed("_Delete", "delete", "Delete"));
        edit.Items.Add(new Separator());
        edit.Items.Add(Routed("Select _all", "selectall", "Ctrl+A"));
        edit.SubmenuOpened += (_, _) => UpdateMenuScope();
        file.SubmenuOpened += (_, _) => UpdateMenuScope();

        // Remember the last text box that had focus; a menu taking focus
        // does not clear it.
        AddHandler(GotFocusEvent, (_, e) =>
        {
            if (e.Source is TextBox box)
            {
                _textFocus = box;
                return;
            }
            if (e.Source is Control control
                && control.FindAncestorOfType<Menu>() == null
                && control is not MenuItem)
                _textFocus = null;
        }, RoutingStrategies.Bubble, true);
    }

    private void SwapFileItems(bool panelsTab)
    {
        foreach (var item in _panelFileItems)
            item.IsVisible = panelsTab;
        if (_panelFileSeparator != null)
            _panelFileSeparator.IsVisible = panelsTab;
        foreach (var item in _instrumentFileItems)
            item.IsVisible = !panelsTab;
    }

    internal IReadOnlyList<string> VisibleFileHeaders(MenuItem file) =>
        file.Items.OfType<MenuItem>()
            .Where(i => i.IsVisible)
            .Select(i => (i.Header as string ?? "").Replace("_", ""))
            .ToList();

    // The focused text box, while it can still take the edit commands.
    private TextBox? LiveText
    {
        get
        {
            var box = _textFocus;
            if (box == null || !box.IsEffectivelyVisible || !box.IsEffectivelyEnabled)
                return null;
            return box;
        }
    }

    private string RoutedTarget(string action) =>
        MenuScope.Target(action, CurrentTabName, LiveText != null, _vm.HasInstrument);

    private void OnPropUndoKey(object sender, KeyEventArgs e)
    {
        var mods = e.KeyModifiers;
        if ((mods & (KeyModifiers.Control | KeyModifiers.Meta)) == 0 || (mods & KeyModifiers.Alt) != 0)
            return;
        bool shift = (mods & KeyModifiers.Shift) != 0;
        // Ctrl+Z undoes, Ctrl+Shift+Z and Ctrl+Y redo.
        bool? redo = e.Key switch
        {
            Key.Z => shift,
            Key.Y when !shift => true,
            _ => null,
        };
        if (redo == null)
            return;
        var focused = FocusManager?.GetFocusedElement() as TextBox;
        if (!PropUndoApplies(focused))
            return;
        DoPropUndo(redo.Value);
        e.Handled = true;
    }

    private void UpdateRoutedItems()
    {
        foreach (var (item, action) in _routed)
        {
            item.IsEnabled = action == "undo" && PropUndoApplies(LiveText)
                ? _vm.PropUndo.CanUndo
                : action == "redo" && PropUndoApplies(LiveText)
                    ? _vm.PropUndo.CanRedo
                    : RoutedTarget(action) != "";
        }
    }

    private bool RunRouted(string action)
    {
        if ((action == "undo" || action == "redo") && PropUndoApplies(LiveText))
            return DoPropUndo(action == "redo");
        var args = new RoutedEventArgs();
        switch (RoutedTarget(action))
        {
            case "panels":
                if (_panels == null)
                    return false;
                _panels.HostCommand(action);
                return true;
            case "text":
                var box = LiveText;
                if (box == null)
                    return false;
                switch (action)
                {
                    case "undo": box.Undo(); break;
                    case "redo": box.Redo(); break;
                    case "cut": box.Cut(); break;
                    case "copy": box.Copy(); break;
                    case "paste": box.Paste(); break;
                    case "selectall": box.SelectAll(); break;
                    case "delete":
                        if (box.SelectionEnd != box.SelectionStart)
                            box.SelectedText = "";
                        break;
                }
                box.Focus();
                return true;
            case "instrument":
                if (action == "new")
                    OnNewInstrument();
                else if (action == "open")
                    OnOpenInstrument(this, args);
                else if (action == "openpackage")
                    OnOpenSiff(this, args);
                else if (action == "close")
                    CloseInstrument();
                else if (action == "saveas")
                    SaveInstrumentAs();
                return true;
            case "hardware":
                if (action == "save")
                    OnHwSaveAssign(this, args);
                else if (action == "saveas")
                    OnHwSave(this, args);
                return true;
            default:
                return false;
        }
    }

    private async void OnRoutedShortcuts(object sender, RoutedEventArgs e)
    {
        if (OnPanelsTab && _panels != null)
            _panels.HostCommand("help");
        else
            await KeyboardShortcutsWindow.Show(this, CurrentTabName);
    }

    private void CloseInstrument()
    {
        if (!_vm.HasInstrument)
            return;
        CloseInstrumentOnStop();
        _instrument = null;
        _placedKey = null;
        _vm.Unload();
        Picker.List.SelectedItem = null;
        StatusText.Text = _vm.Status;
        LoadedText.Text = _vm.LoadedName;
        UpdateLoadedHeader();
        _propSig = "\u0001";
        RefreshProps();
        UpdateMenuScope();
    }

    private async void SaveInstrumentAs()
    {
        var loaded = _vm.LoadedPath;
        if (string.IsNullOrWhiteSpace(loaded))
            return;
        if (!InstrumentSaveAs.CanSaveAs(loaded))
        {
            StatusText.Text = "Packaged and protected instruments can't be copied. Open the source folder to use Save As.";
            return;
        }
        if (!await EnsureCreatorForInstrumentSave())
        {
            StatusText.Text = "Not saved. Saving needs Builder ($4/month or $39/year).";
            return;
        }
        if (DraftInstruments.IsDraft(loaded))
        {
            SaveDraftToLibrary();
            return;
        }
        string source;
        try
        {
            source = _vm.LoadedRootPath ?? loaded;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Save As: " + ex.Message;
            return;
        }
        var roots = LibraryRoots.All();
        var startPath = roots.FirstOrDefault(Directory.Exists) ?? LibraryRoots.DefaultRoot;
        IStorageFolder? startFolder = null;
        try
        {
            startFolder = await StorageProvider.TryGetFolderFromPathAsync(startPath);
        }
        catch { }
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Save instrument as: choose the folder for the copy",
            AllowMultiple = false,
            SuggestedStartLocation = startFolder,
        });
        if (picked.Count == 0)
            return;
        var folder = picked[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(folder))
            return;
        string target;
        try
        {
            target = InstrumentSaveAs.Copy(source, folder, null);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Save As failed: " + ex.Message;
            return;
        }
        _highlightAfterScan = target;
        OpenFromLibrary(target);
        ScanLibrary();
        bool inLibrary = roots.Any(r => target.StartsWith(
            Path.GetFullPath(r).TrimEnd('\\', '/') + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase));
        StatusText.Text = "Saved a copy as " + target
            + (inLibrary ? "" : ". That folder is not a library folder; add it in Settings > Library folders… to list it.");
    }

    private async void OnShareInstrument(object sender, RoutedEventArgs e)
    {
        if (Picker.List.SelectedItem is CatalogItem item)
            await OpenShareForItem(item);
    }

    private void AddSetupMenu(CatalogItem item, ContextMenu menu)
    {
        if (string.IsNullOrWhiteSpace(item.Uuid))
            return;
        var setup = new MenuItem
        {
            Header = "Set up…",
            Name = "SetupInstrumentItem",
        };
        ToolTip.SetTip(setup,
            "Connect this instrument to your simulator and aircraft. You can change the settings by hand afterward.");
        setup.Click += async (_, _) => await OpenSetupForItem(item);
        var share = new MenuItem
        {
            Header = "Share this setup…",
            Name = "ShareSetupItem",
        };
        ToolTip.SetTip(share,
            "Send your settings, aircraft, and simulator for review. Other people will not see them until Contoso Labs approves them.");
        share.Click += async (_, _) => await OpenShareForItem(item);
        menu.Items.Add(setup);
        menu.Items.Add(share);
    }

    private async void OnSetupInstrument(object sender, RoutedEventArgs e)
    {
        // Button "Set up...": set up the highlighted library item, else the
        // loaded instrument. The Picker context menu's entry reaches
        // OpenSetupForItem directly.
        if (Picker.List.SelectedItem is CatalogItem picked)
        {
            await OpenSetupForItem(picked);
            return;
        }
        if (_vm.LoadedPath != null)
        {
            var loaded = _libItems.FirstOrDefault(i =>
                InstrumentDetails.SamePath(i.LocalPath, _vm.LoadedPath));
            if (loaded != null)
                await OpenSetupForItem(loaded);
        }
    }

    private async System.Threading.Tasks.Task OpenSetupForItem(CatalogItem item)
    {
        if (string.IsNullOrWhiteSpace(item.Uuid))
            return;
        // This instrument's user_properties, from the open host while it is open, else from
        // its source file, so the wizard can offer Configure…
        var wizard = await SetupUi.ShowWizard(
            this, item.Uuid, item.Name, SettingsFor(item), item.Author);
        if (wizard.Outcome == SetupOutcome.Finished && wizard.Values.Count > 0)
        {
            // The values go to the open copy when the instrument is open,
            // else to its folder's settings file, keyed by the setup UUID.
            var folder = item.LocalPath;
            if (folder != null)
            {
                if (InstrumentDetails.SamePath(_vm.LoadedPath, folder))
                    _vm.ApplyUserProps(wizard.Values);
                else
                    SetupListSource.WriteProps(folder, item.Uuid, wizard.Values);
                StatusText.Text = "Settings saved for " + item.Name + ".";
            }
        }
        // The wizard's closing notice goes on the status line.
        if (!string.IsNullOrWhiteSpace(wizard.Notice))
            StatusText.Text = wizard.Notice;
    }

    private async System.Threading.Tasks.Task OpenShareForItem(CatalogItem item)
    {
        if (string.IsNullOrWhiteSpace(item.Uuid))
            return;
        // The current values, as the instrument shows them, ride along with
        // the request.
        var values = ValuesFor(item);
        var result = await SetupUi.ShowShare(
            this, item.Uuid, item.Name, values);
        if (!string.IsNullOrWhiteSpace(result.Notice))
            StatusText.Text = result.Notice;
    }

    // The names the instrument declares as user_properties, from the open instrument when
    // it is this one, else read out of its file. Empty when nothing can be read.
    private List<InstrumentSetting> SettingsFor(CatalogItem item)
    {
        var list = new List<InstrumentSetting>();
        if (_vm.LoadedPath != null
            && InstrumentDetails.SamePath(_vm.LoadedPath, item.LocalPath))
        {
            foreach (var spec in _vm.UserProperties)
                list.Add(new InstrumentSetting(spec.Name, spec.Description));
            return list;
        }
        var folder = item.LocalPath;
        if (folder == null) return list;
        try
        {
            foreach (var spec in LuaInstrumentHost.ReadUserProperties(folder))
                list.Add(new InstrumentSetting(spec.Name, spec.Description));
        }
        catch { }
        return list;
    }

    // The current values: from the open instrument when it is this one,
    // else from this folder's own settings file.
    private Dictionary<string, string> ValuesFor(CatalogItem item)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (_vm.LoadedPath != null
            && InstrumentDetails.SamePath(_vm.LoadedPath, item.LocalPath))
        {
            foreach (var spec in _vm.UserProperties) dict[spec.Name] = spec.Value;
            return dict;
        }
        var folder = item.LocalPath;
        if (folder == null) return dict;
        foreach (var kv in SetupListSource.ReadProps(folder, item.Uuid))
            dict[kv.Key] = kv.Value;
        return dict;
    }

    private void FitDefaultSize()
    {
        try
        {
            var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (screen == null || WindowState != WindowState.Normal) return;
            double scale = screen.Scaling <= 0 ? 1.0 : screen.Scaling;
            var wa = screen.WorkingArea;
            double waW = wa.Width / scale, waH = wa.Height / scale;
            double w = Math.Max(MinWidth, waW - 16), h = Math.Max(MinHeight, waH - 40);
            Width = w;
            Height = h;
            int px = (int)(wa.X + (wa.Width - (w + 16) * scale) / 2);
            int py = (int)(wa.Y + Math.Max(0, (wa.Height - (h + 40) * scale) / 2));
            Position = new PixelPoint(Math.Max(wa.X, px), Math.Max(wa.Y, py));
        }
        catch { }
    }

    private void OnStoreLink(object sender, RoutedEventArgs e) => OpenStore(StoreUrl);

    // The locked data purchase's checkout when one is set, else the
    // data-cycle checkout.
    private void OnBuyData(object sender, RoutedEventArgs e) =>
        OpenStore(StoreLinks.CheckoutOr(_lockedDataBuy, StoreLinks.DataCycleCheckout));
    private void OpenStore(string url)
    {
        // Opens the link in the person's own web browser.
        StatusText.Text = StoreLinks.Open(url)
            ? "Opened the store in your web browser."
            : "Could not open the web browser. The store is at " + url;
    }

    private void SetupTabs()
    {
        BridgeAppLink.Content = FlightPlanBridgeLinks.LinkText;
        BridgeAppLink.IsVisible = FlightPlanBridgeLinks.HasLink;
        BridgeComingSoon.IsVisible = !BridgeAppLink.IsVisible;
        if (BridgeAppLink.IsVisible)
            ToolTip.SetTip(BridgeAppLink, FlightPlanBridgeLinks.Url);

        HwLog.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty) HwTone(HwLog, HwLog.Text);
        };

        BuildMockSliders();
        UpdateDriveText();
        UpdatePublisherGate();

        // Refresh the live list when the Hardware tab is shown.
        MainTabs.SelectionChanged += (_, e) =>
        {
            if (e.Source == MainTabs && MainTabs.SelectedItem == HardwareTab) HwRefresh();
        };
    }

    private async void OnLibraryFolders(object sender, RoutedEventArgs e)
    {
        if (await LibraryFoldersWindow.Show(this, true))
        {
            ScanLibrary();
            EnsureLibraryWatch();
            _panels?.ReloadLibraries();
        }
    }

    // The keyboard shortcuts, as one list.
    private async void OnKeyboardShortcuts(object sender, RoutedEventArgs e)
    {
        await KeyboardShortcutsWindow.Show(this);
    }

    private void OnOpenStore(object sender, RoutedEventArgs e) => OpenUrl(StoreUrl);

    // Help > Report a Bug / Request a Feature: the site's form, with this build and OS filled in.
    private void OnReportBug(object sender, RoutedEventArgs e) => OpenUrl(FeedbackLink.ForThisComputer(FeedbackLink.Kind.Bug));

    private void OnRequestFeature(object sender, RoutedEventArgs e) => OpenUrl(FeedbackLink.ForThisComputer(FeedbackLink.Kind.Feature));

    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// What this machine can seal with: its stored Publisher identity, and its state
    /// as text. Public and static so the state is testable.
    /// </summary>
    public static (bool Ready, string Text) PublisherState()
    {
        var path = SealAndPublish.DefaultLicensePath;
        if (!File.Exists(path))
            return (false, "No Publisher file installed (" + path + ").");
        try
        {
            var id = SealAndPublish.LoadPublisher(path);
            return (true, "Publisher: " + id.PublisherId + ".");
        }
        catch (Exception ex)
        {
            return (false, "Publisher file found but not usable here: " + ex.Message);
        }
    }

    /// <summary>
    /// The gate on sealing: sealing and publishing need the stored Publisher
    /// identity, and the Publisher part on the subscription.
    /// </summary>
    private void UpdatePublisherGate()
    {
        var (ready, text) = PublisherState();
        // the subscription gate: the Publisher part owns sealing
        var tier = StudioLicense.Current();
        if (ready && !StudioLicense.CanSeal(tier))
        {
            ready = false;
            text = "Packaging and protecting needs Publisher ($29/month or $199/year). "
                 + "Publisher lets you package and protect your instruments and sell them. "
                 + "Activate Publisher with your purchase email and store code, or get it from the store.";
        }
        SealButton.IsEnabled = BulkSealButton.IsEnabled = PendingButton.IsEnabled = ready;
        PublisherInvite.IsVisible = !ready;
        PublisherStateText.Text = text;
        // each seal control says why it is off
        string? why = ready
            ? null
            : "Packaging and protecting needs Publisher ($29/month or $199/year). "
              + "Publisher lets you package and protect instruments and sell them.";
        foreach (Control seal in new Control[] { SealButton, BulkSealButton, PendingButton })
        {
            ToolTip.SetTip(seal, why);
            ToolTip.SetShowOnDisabled(seal, true);
        }
        // drop what sealed access was worked out under the old state
        SealedAccess.Forget();
    }
}
