using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InstrumentStudio.Core.Library;

namespace InstrumentStudio.Core.App;

/// <summary>
/// What the My Instruments page shows about an instrument: the small facts Studio reads
/// about one. Pure on purpose, so they are asserted without booting a window.
/// </summary>
public static class InstrumentDetails
{
    public static bool SamePath(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                                 Path.GetFullPath(b).TrimEnd('\\', '/'),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }


    /// <summary>
    /// Whether a panel's details belong to the instrument that is loaded, as opposed to one
    /// the arrow keys are only pointing at. Properties show only once an instrument is loaded,
    /// and only for that instrument (or when nothing is highlighted).
    /// </summary>
    public static bool ShowProperties(string? loadedPath, string? highlightedPath) =>
        !string.IsNullOrWhiteSpace(loadedPath)
        && (string.IsNullOrWhiteSpace(highlightedPath) || SamePath(loadedPath, highlightedPath));

    /// <summary>
    /// The row whose details the page shows: the highlighted one, or, when nothing is
    /// highlighted, the row of the loaded instrument.
    /// </summary>
    public static CatalogItem? DetailsFor(CatalogItem? highlighted, IEnumerable<CatalogItem> items, string? loadedPath)
    {
        if (highlighted is null && !string.IsNullOrWhiteSpace(loadedPath))
            return items.FirstOrDefault(i => SamePath(i.LocalPath, loadedPath));
        return highlighted;
    }

    /// <summary>
    /// "Modified 3 Jul 2026, 14:05", in the clock the person reads, or null when the instrument
    /// cannot be found and the line should not be there at all.
    ///
    /// The newest file wins, because that is what changes when an instrument is rebuilt.
    /// </summary>
    public static string? ModifiedText(string? path)
    {
        var when = Modified(path);
        return when is { } t ? "Modified " + t.ToLocalTime().ToString("d MMM yyyy, HH:mm", System.Globalization.CultureInfo.CurrentCulture) : null;
    }

    /// <summary>
    /// The newest last-write time across an instrument's files, or null when there is nothing
    /// there to read one from.
    /// </summary>
    public static DateTime? Modified(string? path)
    {
        // A file timestamp is the filesystem's word for it, and a wrong clock or a ZIP from
        // decades ago would otherwise put a nonsense year on someone's instrument.
        static bool Ok(DateTime t) => t.Year > 1980 && t < DateTime.UtcNow.AddDays(1);

        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            if (File.Exists(path))
                return Ok(File.GetLastWriteTimeUtc(path)) ? File.GetLastWriteTimeUtc(path) : null;
            if (!Directory.Exists(path)) return null;

            DateTime? newest = null;
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(path));
            while (pending.Count > 0)
            {
                var folder = pending.Pop();
                foreach (var sub in folder.EnumerateDirectories())
                    if (!sub.Name.StartsWith('.') && (sub.Attributes & FileAttributes.Hidden) == 0)
                        pending.Push(sub);
                foreach (var file in folder.EnumerateFiles())
                {
                    if (file.Name.StartsWith('.') || (file.Attributes & FileAttributes.Hidden) != 0) continue;
                    var t = file.LastWriteTimeUtc;
                    if (Ok(t) && (newest is null || t > newest)) newest = t;
                }
            }
            return newest;
        }
        catch { return null; }
    }

    /// <summary>
    /// Type, author, aircraft and price, then the modified line. Nothing blank is invented
    /// when a field is missing.
    /// </summary>
    public static string Meta(CatalogItem i)
    {
        var head = string.Join("  ·  ", new[]
        {
            i.Type,
            string.IsNullOrWhiteSpace(i.Author) ? "" : "by " + i.Author,
            i.Aircraft,
            i.ShortPrice,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

        var modified = ModifiedText(i.LocalPath);
        return modified is null ? head
            : (head.Length == 0 ? modified : head + "\n" + modified);
    }

    /// <summary>What the description box says, or the plainer truth when there isn't one.</summary>
    public static string DescriptionText(CatalogItem i) =>
        string.IsNullOrWhiteSpace(i.Description) ? "No description in info.xml." : i.Description.Trim();

    /// <summary>
    /// One status line for the page: whether the instrument shown is the loaded one.
    /// </summary>
    public static string Hint(CatalogItem i, string? loadedPath) =>
        SamePath(i.LocalPath, loadedPath) ? "Loaded. Its properties are below."
        : "Double-click or press Enter to open it. Its properties show once it is loaded.";

    /// <summary>
    /// Whether closing must unload the instrument: only when there is one and it was loaded
    /// that way.
    /// </summary>
    public static bool UnloadOnVsCodeClose(bool hasInstrument, bool loadedByVsCode) =>
        hasInstrument && loadedByVsCode;
}
