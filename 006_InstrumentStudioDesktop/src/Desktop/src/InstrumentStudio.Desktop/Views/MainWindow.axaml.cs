using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.Aviation.DataWizard;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Ui;
using SimulationPanel.Desktop.Views;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow
{
    private struct DeclaredPacks
    {
        public HashSet<string> seen;
        public List<string> list;
    }

    private struct WizardInstruments
    {
        public HashSet<string> seen;
        public List<Instrument> all;
    }

    // Start-with-Windows is a Studio setting; reflect its state on the menu item.
    private void ShowAutoLaunchState(bool on)
        => Dispatcher.UIThread.Post(() => StartAutoLaunchItem.IsChecked = on);

    private async void OnActivateWithCode(object? a, RoutedEventArgs b) => await ActivateWithCodeFromMenu();

    // --- Instrument library (left): open on click / Enter ---

    private void OnNewInstrumentRequested(object? a, EventArgs b) => OnNewInstrument();

    private void OnLibraryChanged(object? a, EventArgs b) => FillLibrary();

    // Can be called off the UI thread, so marshal to it.
    private void RefreshLibraryLater()
        => Dispatcher.UIThread.Post(FillLibrary);

    private void OnLibraryItemOpen(CatalogItem item)
    {
        if (item.LocalPath is { } p)
            OpenFromLibrary(p);
    }

    // The picker asks us to build the right-click menu – it owns the list, we own the Studio
    // actions and the Folders hook.
    //
    // Order: Panels' "Install in MSFS" (first), the Studio actions, the shared picker actions,
    // then the scan-folder picker.
    private ContextMenu BuildLibraryMenu(CatalogItem item)
    {
        var menu = new ContextMenu();
        var install = PanelsView.MenuItemFor(item.LocalPath, item.Name,
            () => this, s => StatusText.Text = s);
        if (install is not null) menu.Items.Add(install);

        AddStudioItems(item, menu);

        menu.Items.Add(new Separator());
        foreach (var m in Picker.CommonMenuItems(item, s => StatusText.Text = s)) menu.Items.Add(m);

        menu.Items.Add(new Separator());
        var folders = new MenuItem { Header = "Select folders containing instruments…" };
        ToolTip.SetTip(folders, "Settings > Folders… > Library folders… — choose which folders Studio lists instruments from.");
        folders.Click += OnLibraryFolders;
        menu.Items.Add(folders);
        return menu;
    }

    // A row click always opens.
    private void OpenSelectedLibraryItem()
    {
        if (Picker.List.SelectedItem is CatalogItem { LocalPath: { } p })
            OpenFromLibrary(p);
    }

    private void OnLibraryTapped(object? a, Avalonia.Input.TappedEventArgs b) => OpenSelectedLibraryItem();

    // Arrow-key selection in the list updates the details card.
    private void OnLibrarySelectionChanged(object? a, SelectionChangedEventArgs b) => UpdateInstrumentDetails();

    private void OnLibraryKeyDown(object? a, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        OpenSelectedLibraryItem();
        e.Handled = true;
    }

    private static void AddDeclaredPack(string? u, ref DeclaredPacks a)
    {
        if (u is null || DataPack.Declared(u) is null || !a.seen.Add(u)) return;
        a.list.Add(u);
    }

    // === Hardware Inputs tab ===

    private void ResetInputsCopyLabel()
        => HwInputsCopy.Content = "Copy all";

    private static void AddInstruments(IEnumerable<Instrument>? items, ref WizardInstruments a)
    {
        if (items is null) return;
        foreach (var i in items)
            if (!string.IsNullOrWhiteSpace(i.Uuid) && a.seen.Add(i.Uuid))
                a.all.Add(i);
    }

    // === Tabs + visual refresh ===

    private void OnTabPickerChanged(object? a, SelectionChangedEventArgs b)
    {
        if (_syncingTabs) return;
        if (TabPicker.SelectedItem is not ComboBoxItem { Tag: TabItem page }) return;
        MainTabs.SelectedItem = page;            // sync goes through the TabControl (below)
    }

    // The “Open Publisher” shortcut.
    private void OnOpenPublisher(object? a, RoutedEventArgs b) => MainTabs.SelectedItem = PublishTab;

    private void OnMainTabsChanged(object? a, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, MainTabs)) return;
        SyncTabPicker();
    }

    private void OnSimLinkPropertyChanged(object? a, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ContentControl.ContentProperty ||
            e.Property == TemplatedControl.ForegroundProperty)
            SyncSimIcon();
    }

    private bool IsCurrentTab(ComboBoxItem i) => ReferenceEquals(i.Tag, MainTabs.SelectedItem);

    private void OnExit(object? a, RoutedEventArgs b) => Close();

    private void OnMenuScopeClick(object? a, RoutedEventArgs b) => UpdateMenuScope();

    private void OnMenuScopeOpened(object? a, RoutedEventArgs b) => UpdateMenuScope();

    // Remember text inputs as they get focus (the scope is latched before
    // the Edit menu opens — see UpdateMenuScope). Menu-bar focus never replaces it.
    private void OnAnyGotFocus(object? a, GotFocusEventArgs e)
    {
        if (e.Source is TextBox tb) _textFocus = tb;
        else if (e.Source is Control c &&
            c.FindAncestorOfType<Avalonia.Controls.Menu>() is null && c is not MenuItem)
            _textFocus = null;
    }

    private void OnHwLogPropertyChanged(object? a, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == TextBox.TextProperty) HwTone(HwLog, HwLog.Text);
    }

    private void OnHardwareTabSelected(object? a, SelectionChangedEventArgs e)
    {
        if (ReferenceEquals(e.Source, MainTabs) && ReferenceEquals(MainTabs.SelectedItem, HardwareTab))
            HwRefresh();
    }

    /// <summary>An alert line reads "⚠ CODE: message" — the message follows the code.</summary>
    internal static string AlertMessage(string item)
    {
        var s = item.StartsWith("⚠ ", StringComparison.Ordinal) ? item["⚠ ".Length..] : item;
        var i = s.IndexOf(": ", StringComparison.Ordinal);
        return i >= 0 ? s[(i + 2)..] : s;
    }
}
