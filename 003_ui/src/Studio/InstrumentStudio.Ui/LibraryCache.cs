using System.Text.Json;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Library;

namespace InstrumentStudio.Ui;

/// <summary>
/// The library list as the last scan left it, kept on disk so the next start shows it at once while
/// the folders are scanned again. Each item carries the write time of its package when it was read;
/// a package whose time is unchanged is not read again.
/// </summary>
public static class LibraryCache
{
    public sealed class Entry
    {
        public string Path { get; set; } = "";
        public long Ticks { get; set; }
        public CatalogItem Item { get; set; } = new();
    }

    public sealed class Data
    {
        public List<string> Folders { get; set; } = [];
        public List<Entry> Items { get; set; } = [];
    }

    static string FilePath => System.IO.Path.Combine(LocalCache.Root, "library-cache.json");

    static readonly StringComparer PathCompare = StringComparer.OrdinalIgnoreCase;

    /// <summary>The saved list; empty when there is none or it cannot be read.</summary>
    public static Data Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new Data();
            return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new Data();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Data();
        }
    }

    /// <summary>The saved items that lie in one of the folders and are still on disk.</summary>
    public static List<CatalogItem> ItemsUnder(Data cache, IReadOnlyList<string> folders)
    {
        var roots = folders.Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => System.IO.Path.GetFullPath(f).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar)
            .ToList();
        return cache.Items
            .Where(e => roots.Any(r => e.Path.StartsWith(r, StringComparison.OrdinalIgnoreCase)))
            .Where(e => File.Exists(e.Path) || Directory.Exists(e.Path))
            .Select(e => e.Item)
            .ToList();
    }

    /// <summary>Each saved package's path with the write time it had when it was read, and its item.</summary>
    public static Dictionary<string, (long Ticks, CatalogItem Item)> Known(Data cache)
    {
        var known = new Dictionary<string, (long Ticks, CatalogItem Item)>(PathCompare);
        foreach (var e in cache.Items)
            known[e.Path] = (e.Ticks, e.Item);
        return known;
    }

    /// <summary>Saves the scanned folders and what was found in them.</summary>
    public static void Save(IReadOnlyList<string> folders, List<CatalogItem> found)
    {
        var data = new Data
        {
            Folders = folders.ToList(),
            Items = found.Where(i => i.LocalPath != null)
                .Select(i => new Entry { Path = i.LocalPath!, Ticks = MtimeOf(i.LocalPath!), Item = i })
                .ToList(),
        };
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(data));
        File.Move(tmp, FilePath, true);
    }

    /// <summary>Whether a fresh scan differs from the list shown from the cache: other packages, or
    /// one that had to be read again.</summary>
    public static bool Changed(List<CatalogItem> cached, List<CatalogItem> fresh)
    {
        if (cached.Count != fresh.Count) return true;
        var shown = new HashSet<CatalogItem>(cached, ReferenceEqualityComparer.Instance);
        return fresh.Any(i => !shown.Contains(i));
    }

    /// <summary>The write time of a package file, or for a package folder the latest of the folder and
    /// the files directly in it. Zero when it cannot be read.</summary>
    public static long MtimeOf(string path)
    {
        try
        {
            if (File.Exists(path)) return File.GetLastWriteTimeUtc(path).Ticks;
            if (!Directory.Exists(path)) return 0;
            long latest = Directory.GetLastWriteTimeUtc(path).Ticks;
            foreach (var f in Directory.EnumerateFiles(path))
                latest = Math.Max(latest, File.GetLastWriteTimeUtc(f).Ticks);
            return latest;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
