using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;

namespace InstrumentStudio.Ui;

/// <summary>
/// The instrument list with its author / price / kind filters, plus the shared menu entries for an item.
/// </summary>
public partial class InstrumentPicker : UserControl
{
    public InstrumentPicker()
    {
        InitializeComponent();
        _ready = true;
        ThumbRenderer.PendingChanged += n => Dispatcher.UIThread.Post(() =>
        {
            _thumbsLeft = n;
            UpdateBusy();
        });
    }

    public bool HasLoaded { get; set; }

    string? _scanText; int _thumbsLeft;
    public void SetBusy(string? text) { _scanText = text; UpdateBusy(); }

    void UpdateBusy()
    {
        var text = _scanText ?? (_thumbsLeft > 0 ? $"Rendering thumbnails… {_thumbsLeft} left" : null);
        Find<Border>("BusyRow").IsVisible = text != null;
        Find<TextBlock>("BusyText").Text = text ?? "";
    }

    /// <summary>The generic "locations" entries for an item.</summary>
    public List<object> CommonMenuItems(CatalogItem item, Action<string> status)
    {
        var path = item.LocalPath;
        var where = path != null ? ShortPath.Shorten(path) : "Not installed yet (no folder)";

        var whereItem = new MenuItem { Header = new TextBlock
        {
            MaxWidth = 520, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = new SolidColorBrush(Color.Parse("#A0A0A0")), Text = where,
        }};
        ToolTip.SetTip(whereItem, path != null ? where : "Not installed yet");

        var copy = new MenuItem { Header = "Copy folder location", IsEnabled = path != null };
        async void CopyPath(object? s, RoutedEventArgs e)
        {
            if (path == null) return;
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null) await clipboard.SetTextAsync(path);
            status($"Copied: {path}");
        }
        whereItem.Click += CopyPath;
        copy.Click += CopyPath;

        var show = new MenuItem { Header = "Show in Explorer", IsEnabled = path != null };
        show.Click += (_, _) => { if (path != null) status(ShowInExplorer(path) ? $"Opened: {path}" : $"Could not open: {path}"); };

        var hidden = LibraryHide.IsHidden(item);
        var hide = new MenuItem { Header = hidden ? "Show in the list again" : "Hide from the list" };
        hide.Click += (_, _) =>
        {
            if (hidden) LibraryHide.Show(item);
            else LibraryHide.Hide(item);
            status(hidden ? $"{item.Name} is in the list again. The file was not deleted."
                          : $"{item.Name} is hidden from the list. The file was not deleted.");
        };

        // The list leaves hidden items out; this brings them back so you can undo a hide.
        var showHidden = new MenuItem
        {
            Header = LibraryHide.ShowHidden ? "Stop showing hidden instruments" : "Show hidden instruments",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = LibraryHide.ShowHidden,
        };
        showHidden.Click += (_, _) =>
        {
            LibraryHide.ShowHidden = !LibraryHide.ShowHidden;
            LibraryHide.RaiseChanged();
            status(LibraryHide.ShowHidden ? "Hidden instruments are listed again."
                                          : "Hidden instruments are out of the list.");
        };

        return new List<object> { whereItem, new Separator(), copy, show, hide, showHidden };
    }

    public static bool ShowInExplorer(string path)
    {
        try
        {
            var psi = new ProcessStartInfo { UseShellExecute = false };
            if (OperatingSystem.IsWindows())
            {
                psi.FileName = "explorer.exe";
                psi.Arguments = File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\"";
            }
            else
            {
                psi.FileName = OperatingSystem.IsMacOS() ? "open" : "xdg-open";
                psi.ArgumentList.Add(File.Exists(path) ? Path.GetDirectoryName(path)! : path);
            }
            Process.Start(psi);
            return true;
        }
        catch { return false; }
    }

    void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>The instrument list.</summary>
    public ListBox List => _list ??= this.FindControl<ListBox>("LibraryList")!;
    ListBox? _list;

    public event EventHandler? FilterChanged;
    public Func<CatalogItem, ContextMenu?>? ItemMenu { get; set; }

    /// <summary>The "+ New instrument" button at the top.</summary>
    public bool ShowNewButton { get => Find<Button>("NewButton").IsVisible; set => Find<Button>("NewButton").IsVisible = value; }
    public event EventHandler? NewRequested;
    void OnNewClick(object? s, RoutedEventArgs e) => NewRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>The store-only filters: price and kind.</summary>
    public bool ShowStoreFilters
    {
        get => Find<ComboBox>("PriceFilter").IsVisible;
        set { Find<ComboBox>("PriceFilter").IsVisible = value; Find<ComboBox>("KindFilter").IsVisible = value; }
    }

    T Find<T>(string name) where T : Control => this.FindControl<T>(name)!;

    public void ApplyTo(CatalogFilter filter)
    {
        filter.NameFragment = Find<TextBox>("NameFilter").Text ?? "";
        filter.Author = Find<AutoCompleteBox>("AuthorFilter").Text ?? "";
        filter.Band = (PriceBand)Math.Max(0, Find<ComboBox>("PriceFilter").SelectedIndex);
        filter.Kind = Find<ComboBox>("KindFilter").SelectedIndex switch
        {
            1 => CatalogKind.Instrument,
            2 => CatalogKind.Panel,
            _ => null,
        };
        filter.Source = Find<ComboBox>("TypeFilter").SelectedIndex switch
        {
            1 => CatalogSource.Sealed,
            2 => CatalogSource.Packed,
            3 => CatalogSource.Folder,
            _ => null,
        };
        filter.ShowSuperseded = Find<CheckBox>("SupersededFilter").IsChecked == true;
    }

    /// <summary>How a superseded item's "newer version" menu entry opens the new version. Supplied by
    /// the window; when unset, the entry just selects the newer version if it is in the list.</summary>
    public Action<CatalogItem>? OpenItem { get; set; }

    /// <summary>The right-click entries for a superseded instrument: the notice and, when the newer
    /// version is known, a way to open it. Empty for every other item.</summary>
    public List<object> SupersededMenuItems(CatalogItem item)
    {
        if (!item.IsSuperseded) return new List<object>();

        var headerText = new TextBlock
        {
            MaxWidth = 520,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Text = item.SupersededTip ?? "Superseded",
        };

        // A disabled item whose Header is the notice itself, so it reads as a banner.
        var notice = new MenuItem { Header = headerText, IsEnabled = false };

        var items = new List<object> { new Separator(), notice };
        var target = item.SupersededTarget;
        if (target != null)
        {
            var open = new MenuItem { Header = $"Open newer version" };
            ToolTip.SetTip(open, $"{target.Name} ({target.Uuid})");
            open.Click += (_, _) => OpenNewer(target);
            items.Add(open);
        }
        return items;
    }

    void OpenNewer(CatalogItem target)
    {
        if (OpenItem != null) { OpenItem(target); return; }

        // Fallback: select the newer version if it is in this list.
        if (List.ItemsSource is System.Collections.IEnumerable src && src.Cast<object>().Contains(target))
        {
            List.SelectedItem = target;
            List.ScrollIntoView(target);
        }
    }

    IReadOnlyList<string> _authors = Array.Empty<string>();

    public void SetAuthors(IEnumerable<CatalogItem> libraryItems)
    {
        var names = CatalogQuery.Authors(libraryItems);
        if (names.SequenceEqual(_authors)) return;
        _authors = names;
        Find<AutoCompleteBox>("AuthorFilter").ItemsSource = names;
    }

    /// <summary>The dropdown lists every author in the library (the list itself only narrows while you type).</summary>
    void OnAuthorDrop(object? sender, RoutedEventArgs e)
    {
        var box = Find<AutoCompleteBox>("AuthorFilter");
        var menu = new ContextMenu();
        var all = new MenuItem { Header = "All authors" };
        all.Click += (_, _) => box.Text = "";
        menu.Items.Add(all);
        if (_authors.Count > 0) menu.Items.Add(new Separator());
        foreach (var name in _authors)
        {
            var item = new MenuItem { Header = name };
            var n = name; // capture the loop variable
            item.Click += (_, _) => box.Text = n;
            menu.Items.Add(item);
        }
        menu.Open((Control)sender!);
    }

    void OnFilterChanged(object? sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Only free text is debounced: combos update instantly, and without this gate
        // the picker fires a filter pass for every single keystroke.
        if (sender is TextBox or AutoCompleteBox)
        {
            if (_typing is null)
            {
                _typing = new DispatcherTimer { Interval = TypingDebounce };
                _typing.Tick += (_, _) =>
                {
                    _typing.Stop();
                    FilterChanged?.Invoke(this, EventArgs.Empty);
                };
            }
            _typing.Stop();
            _typing.Interval = TypingDebounce;
            _typing.Start();
        }
        else
        {
            _typing?.Stop();
            FilterChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public static TimeSpan TypingDebounce { get; set; } = TimeSpan.FromMilliseconds(250);
    bool _ready; DispatcherTimer? _typing;

    /// <summary>The typed-filter pass is still waiting out its TypingDebounce hold-off.</summary>
    public bool FilterPending => _typing?.IsEnabled ?? false;

    /// <summary>Cancels the pending typed-filter pass and runs it now, so whatever the user
    /// does next (opening an item, clicking Open) sees the list as filtered right now rather
    /// than a filter call that lands a moment later.</summary>
    public void FlushFilter()
    {
        if (!FilterPending) return;
        _typing!.Stop();
        FilterChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>One menu for the instrument under the cursor, whichever list it is in.</summary>
    void OnItemContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not Control c || c.DataContext is not CatalogItem item || ItemMenu is null) return;
        var menu = ItemMenu(item);
        if (menu is not null)
        {
            foreach (var extra in SupersededMenuItems(item)) menu.Items.Add(extra);
            menu.DataContext = item;
            c.ContextMenu = menu;
            menu.Open(c);
            e.Handled = true;
        }
    }

}
