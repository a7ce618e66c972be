/*
 * Lets the user edit the shared list of library folders and search the drives for instrument
 * folders and packages to add to it. Every edit to the list goes through Commit, which restores
 * the default folder if the list would be empty, saves the shared data, sets the flag that Show
 * returns and rebuilds the list box. The search runs InstrumentFinder off the UI thread with its
 * cancellation source held in _scan, so only the newest search may update the window.
 * LibraryLoader feeds a picker: it shows a cached item list where one exists, rescans the folders
 * in the background, saves the new cache and applies the fresh list only when needed.
 */
namespace InstrumentStudio.Ui;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;

/// Manages the library folders: every folder you add is scanned together (subfolders included).
/// New instruments land in the first folder. The list is shared with Instrument Studio.
/// Can also search the system for packages and instrument folders.
public sealed class LibraryFoldersWindow : Window
{
    /// <summary>
    /// Loaded once in the constructor; _roots is its Folders list, so edits to _roots change this
    /// data directly and reach disk when Commit saves it.
    /// </summary>
    private readonly SharedLibrary.Data _data;
    private readonly bool _showInstall;
    private readonly ListBox _list;
    private readonly StackPanel _results;
    private readonly TextBlock _progress;
    private readonly Button _search;
    private readonly Button _cancel;
    private readonly Button _addSelected;
    /// <summary>
    /// Pairs each result checkbox with its group so "Add selected folders" can read the ticks;
    /// cleared when each search starts.
    /// </summary>
    private readonly List<(CheckBox Box, FoundGroup Group)> _found = new();
    /// <summary>
    /// Source of the running search, or null when none runs; compared by reference after the await
    /// to tell whether a finished search is still the newest.
    /// </summary>
    private CancellationTokenSource? _scan;
    /// <summary>
    /// Set by every Commit, even one that leaves the list as it was, such as a reset when only the
    /// default is listed.
    /// </summary>
    private bool _changed;
    private List<string> _roots => _data.Folders;
    private static string DefaultRoot => UserFolders.DefaultRoot();
    /// True when something was added or removed; the caller reloads the picker.
    public static async Task<bool> Show(Window owner, bool showInstall = false)
    {
        var w = new LibraryFoldersWindow(showInstall);
        await w.ShowDialog(owner);
        return w._changed;
    }
    private LibraryFoldersWindow(bool showInstall)
    {
        _data = SharedLibrary.Load();
        _list = new ListBox { Height = 150 };
        _results = new StackPanel { Spacing = 2 };
        _progress = new TextBlock { FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#8A8F99")),
            TextTrimming = TextTrimming.CharacterEllipsis };
        _search = new Button { Content = "Search my system for instrument folders" };
        _cancel = new Button { Content = "Cancel search", IsVisible = false };
        _addSelected = new Button { Content = "Add selected folders", IsVisible = false };
        _showInstall = showInstall;
        Title = "Library folders";
        Width = 720; Height = 640; MinWidth = 560; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#1B1E24"));

        var add = new Button { Content = "Add folder…" };
        add.Click += async (_, _) =>
        {
            // The picker allows one folder, so only the first result matters; a cancelled dialog
            // gives null, and a folder with no local path also ends at the length check.
            var pick = (await StorageProvider.OpenFolderPickerAsync(new() { Title = "Add a library folder", AllowMultiple = false })).FirstOrDefault();
            var p = pick?.TryGetLocalPath();
            if (p is { Length: > 0 }) AddRoot(p);
        };
        var remove = new Button { Content = "Remove" };
        remove.Click += (_, _) =>
        {
            var p = SelectedPath();
            if (p == null) return;
            // Case-insensitive, so entries differing only in case all go; if the last entry is
            // removed, Commit puts the default back.
            _roots.RemoveAll(r => r.Equals(p, StringComparison.OrdinalIgnoreCase));
            Commit();
        };
        var reset = new Button { Content = "Reset to default" };
        ToolTip.SetTip(reset, $"Only {DefaultRoot}");
        reset.Click += (_, _) => { _roots.Clear(); _roots.Add(DefaultRoot); Commit(); };
        var install = new Button { Content = "Set as install folder", IsVisible = showInstall };
        install.Click += (_, _) =>
        {
            var p = SelectedPath();
            if (p == null) return;
            _data.InstallFolder = p;
            Commit();
        };

        _search.Click += (_, _) => StartSearch();
        _cancel.Click += (_, _) => _scan?.Cancel();
        _addSelected.Click += (_, _) =>
        {
            // Only a definite tick counts, not null; each ticked group calls AddRoot, so the data
            // is saved once per added folder.
            foreach (var (box, group) in _found)
                if (box.IsChecked == true) AddRoot(group.Folder);
        };

        var close = new Button { Content = "Close", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => { _scan?.Cancel(); Close(); };
        // Also cancels when the window is closed another way than the Close button, so a
        // background search does not keep running.
        Closing += (_, _) => _scan?.Cancel();

        var top = new StackPanel { Spacing = 8 };
        top.Children.Add(Group("LIBRARY FOLDERS"));
        top.Children.Add(Hint("The instrument picker shows instruments from all of these folders (subfolders included). "
            + $"New instruments go in the first one. Default: {DefaultRoot}\nThis list is shared by Instrument Studio and Simulation Panel."));
        top.Children.Add(_list);
        top.Children.Add(new WrapPanel { Children = { Spaced(add), Spaced(remove), Spaced(install), Spaced(reset) } });

        top.Children.Add(Group("FIND INSTRUMENTS ON THIS PC"));
        top.Children.Add(Hint("Looks through your fixed drives for instrument folders "
            + "(info.xml + logic.lua) and .sisx / .siff packages. It only reads; nothing is moved or changed. "
            + "Windows and Program Files, the recycle bin, node_modules and .git are skipped. OneDrive is searched too."));
        top.Children.Add(new WrapPanel { Children = { Spaced(_search), Spaced(_cancel), Spaced(_addSelected) } });
        top.Children.Add(_progress);

        var panel = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(close, Dock.Bottom);
        panel.Children.Add(top);
        panel.Children.Add(close);
        panel.Children.Add(new ScrollViewer { Content = _results, Margin = new Thickness(0, 6, 0, 8) });
        Content = panel;
        // Shows the loaded list before any edit.
        Fill();
    }
    private static Control Spaced(Control c) { c.Margin = new Thickness(0, 0, 8, 0); return c; }
    private static TextBlock Group(string t) => new() { Text = t, FontSize = 11,
        Foreground = new SolidColorBrush(Color.Parse("#6E7380")), Margin = new Thickness(0, 6, 0, 0) };
    private static TextBlock Hint(string t) => new()
    {
        Text = t, FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#8A8F99")),
        TextWrapping = TextWrapping.Wrap,
    };
    private void AddRoot(string path)
    {
        // Duplicate check ignores case; Commit still runs when nothing was added.
        if (!_roots.Contains(path, StringComparer.OrdinalIgnoreCase)) _roots.Add(path);
        Commit();
    }
    private void Commit()
    {
        // Keeps the list from ever being saved empty.
        if (_roots.Count == 0) _roots.Add(DefaultRoot);
        SharedLibrary.Save(_data);
        _changed = true;
        Fill();
    }
    /// <summary>
    /// Display strings keep the order of _roots, which SelectedPath relies on to map the selected
    /// row back to a path.
    /// </summary>
    private void Fill() => _list.ItemsSource = _roots
        .Select(f => _showInstall && string.Equals(f, _data.InstallFolder, StringComparison.OrdinalIgnoreCase) ? f + "   (install folder)" : f)
        .ToList();
    /// <summary>
    /// Null when nothing is selected (index -1) or the index is past the end of _roots.
    /// </summary>
    private string? SelectedPath() => _list.SelectedIndex is >= 0 and var i && i < _roots.Count ? _roots[i] : null;
    /// <summary>
    /// Requires a separator after the root, so with root C:\Lib the folder C:\Lib\A counts but
    /// C:\Lib2 does not.
    /// </summary>
    private static bool IsUnder(string folder, string root) =>
        folder.Equals(root, StringComparison.OrdinalIgnoreCase)
        || folder.StartsWith(root + '\\', StringComparison.OrdinalIgnoreCase)
        || folder.StartsWith(root + '/', StringComparison.OrdinalIgnoreCase);
    private async void StartSearch()
    {
        // Cancels any earlier search before this one replaces it in _scan.
        _scan?.Cancel();
        // The local copy lets the check after the await compare against the source this run
        // created.
        var cts = _scan = new CancellationTokenSource();
        _search.IsEnabled = false;
        _cancel.IsVisible = true;
        _addSelected.IsVisible = false;
        _results.Children.Clear();
        _found.Clear();
        _progress.Text = "Searching your system…";
        // Created on the UI thread, so reports from the background search are raised back on it
        // and can set the text.
        var progress = new Progress<string>(p => _progress.Text = "Searching your system: " + p);
        IReadOnlyList<FoundGroup> found;
        try
        {
            // A cancel before or during the search surfaces as OperationCanceledException and
            // leaves an empty result.
            found = await Task.Run(() => InstrumentFinder.Search(InstrumentFinder.DefaultRoots(), progress, cts.Token),
                cts.Token);
        }
        catch (OperationCanceledException) { found = Array.Empty<FoundGroup>(); }
        // Leaves the buttons and results to the newer search, which has already reset them.
        if (cts != _scan) return;          // a newer search took over
        _scan = null;
        _search.IsEnabled = true;
        _cancel.IsVisible = false;
        // A cancelled search shows no results and keeps "Add selected folders" hidden.
        if (cts.IsCancellationRequested) { _progress.Text = "Search cancelled."; return; }

        // Trailing separators are trimmed first, so a root saved as D:\Lib\ still covers D:\Lib\X.
        var fresh = found
            .Where(g => !_roots.Any(r => IsUnder(g.Folder, r.TrimEnd('\\', '/'))))
            .ToList();
        // Counts cover every group found, including those already in the library.
        _progress.Text = found.Count == 0
            ? "No instrument folders or packages found."
            : $"Found {found.Sum(g => g.Total)} instruments in {found.Count} folders; {fresh.Count} folders are not in your library yet.";
        foreach (var g in found)
        {
            // fresh holds the same group objects taken from found, so a group missing from it is
            // already covered by a root.
            bool inLibrary = !fresh.Contains(g);
            var parts = new List<string>();
            // One folder gives "1 folder", three give "3 folders"; a zero count adds no part.
            if (g.Instruments > 0) parts.Add(g.Instruments + " folder" + (g.Instruments == 1 ? "" : "s"));
            if (g.Packages > 0) parts.Add(g.Packages + " package" + (g.Packages == 1 ? "" : "s"));
            var label = g.Folder + "   — " + string.Join(", ", parts)
                + (g.InCloud ? "   [OneDrive / cloud]" : "")
                + (g.InArchive && !inLibrary ? "   [archive, not ticked]" : "")
                + (inLibrary ? "   (already in library)" : "");
            // Archive groups start unticked but stay enabled; groups already in the library are
            // unticked and disabled.
            var box = new CheckBox
            {
                Content = label,
                IsChecked = !inLibrary && !g.InArchive,
                IsEnabled = !inLibrary,
            };
            if (g.InArchive && !inLibrary) ToolTip.SetTip(box,
                "Inside an Archive folder, so it is not ticked. Tick it to add it anyway.");
            // Set after the archive tip, so a cloud group inside an archive shows only this tip.
            if (g.InCloud) ToolTip.SetTip(box, "This folder syncs with a cloud service (OneDrive). Fine to browse; files may download on first open.");
            _found.Add((box, g));
            _results.Children.Add(box);
        }
        // Shown only when at least one group is not in the library yet.
        _addSelected.IsVisible = fresh.Count > 0;
    }
}

/// Loads the library folders off the UI thread. A cached list is shown first where there is one,
/// then the folders are rescanned, the cache is saved and the list is refreshed.
public static class LibraryLoader
{
    /// <summary>
    /// Checks isCurrent after each await, so a load that has been superseded stops touching the
    /// picker; applyList receives each item list to show.
    /// </summary>
    public static async Task Run(InstrumentPicker picker, IReadOnlyList<string> folders,
        Action<List<CatalogItem>> applyList, Func<bool> isCurrent)
    {
        bool updating = picker.HasLoaded;   // already on screen: keep it visible while we re-check
        string banner = updating ? "Updating library contents…" : "Loading your library folders…";
        picker.SetBusy(banner);
        // Read by the posted progress updates, which can still run after the scan has finished.
        bool done = false;   // a progress post that arrives after the scan leaves the line cleared
        try
        {
            LibraryCache.Data cache = await Task.Run(LibraryCache.Load);
            if (!isCurrent()) return;

            List<CatalogItem> cached = await Task.Run(() =>
            {
                // Picks the cached items under the given folders and marks them as the fresh list
                // will be, so both lists look alike on screen.
                var all = LibraryCache.ItemsUnder(cache, folders);
                MarkCustomDatarefs(all);
                NoteData(all);
                MarkStore(all);
                return all;
            });
            if (!isCurrent()) return;
            bool shownCache = cached.Count > 0;
            // On a first load the cached list is shown at once; when updating, the list already on
            // screen stays until the fresh one decides.
            if (shownCache && !updating) applyList(cached);

            if (!updating) picker.SetBusy(shownCache ? "Refreshing library…" : banner);
            long lastShown = 0;
            var known = LibraryCache.Known(cache);
            // When the cached list was just shown, progress counts are not posted at all.
            bool quiet = shownCache && !updating;
            List<CatalogItem> fresh = await Task.Run(() =>
            {
                var found = new List<CatalogItem>();
                try
                {
                    // Only folders that exist are scanned; the known entries from the cache are
                    // passed to the scan.
                    LibraryFolders.Scan(folders.Where(Directory.Exists), found, n =>
                    {
                        if (quiet) return;   // quiet refresh: keep the spinner calm while the list is on screen
                        long now = Environment.TickCount64;
                        // At most one post per 120 ms: calls at 0, 50 and 130 ms post at 0 and 130
                        // only.
                        if (now - lastShown < 120) return;
                        lastShown = now;
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            if (isCurrent() && !done) picker.SetBusy($"{banner} {n} found");
                        });
                    }, known);
                }
                catch { }
                // A failed cache save is ignored and the fresh list is still used.
                try { LibraryCache.Save(folders, found); } catch { }
                MarkCustomDatarefs(found);
                MarkStore(found);
                return found;
            });
            if (!isCurrent()) return;
            // The fresh list is applied when updating, when no cache was shown, or when Changed
            // reports a difference from the cached list.
            if (updating || !shownCache || LibraryCache.Changed(cached, fresh))
                applyList(fresh);                       // first load may render in two steps; a re-check only when something new turned up
        }
        finally
        {
            // Set before the busy line is cleared, so a late progress post cannot bring the banner
            // back.
            done = true;
            // Marking the picker loaded makes the next run count as an update.
            if (isCurrent()) { picker.SetBusy(null); picker.HasLoaded = true; }
        }
    }

    /// Registers each item's data details with the data pack registry.
    public static void NoteData(IEnumerable<CatalogItem> items)
    {
        // The nav value falls back to the cycle value, and a blank Type falls back to the item's
        // Name.
        foreach (CatalogItem it in items)
            InstrumentStudio.Core.Aviation.DataPack.Note(it.Uuid, it.DataNav ?? it.DataCycle, it.DataMap, it.DataObstacles, it.DataTerrain,
                it.DataUuid, string.IsNullOrWhiteSpace(it.Type) ? it.Name : it.Type, it.DataProduct);
    }

    /// Applies the store product details to each item.
    private static void MarkStore(IEnumerable<CatalogItem> items)
    {
        // A failure on one item is ignored so the rest are still processed.
        foreach (var it in items) { try { StoreProducts.Apply(it); } catch { } }
    }

    /// Flags each item that has overridden datarefs, so the
    /// picker can mark the ones whose behaviour was changed.
    public static void MarkCustomDatarefs(IEnumerable<CatalogItem> items)
    {
        foreach (CatalogItem it in items)
        {
            // If the check fails, the item's flag keeps its earlier value.
            try { it.HasCustomDatarefs = InstrumentStudio.Core.VELTEVIKApi.DatarefOverrides.Has(it.Uuid, it.LocalPath); } catch { }
        }
    }
}
