/*
 * Keeps a record of windowed usable sizes reported by viewers, stored as one indented JSON map in
 * the user's local application data folder or at FileOverride. A report is classed by comparing
 * its usable size, physical size and insets: it is full screen when they match with no insets, and
 * windowed when the usable area is strictly smaller but fits inside the physical screen. Settle
 * and Remember store only windowed reports, keyed by viewer id and physical size, and Find and
 * Last read them back. One lock guards both the in-memory cache and the file, and the cache is
 * tied to the path it was read from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// How the tray decides whether a viewer's reported size is its real
/// usable area or a transient app-window dimension during a fullscreen
/// transition.
///
/// VELTEVIK-VIEW/1 may report a provisional size once or twice on a fullscreen
/// viewer: for example, a 2000x2856 tablet can first report 1012x1044 and
/// then stabilize at 2000x2856. The tray must not latch the first value.
/// </summary>
public static class TabletUsableSize
{
    /// <summary>
    /// One stored row of the JSON map; Remember stamps SeenUtc when it writes the row, and Last
    /// uses it to pick the newest row for a viewer.
    /// </summary>
    public sealed class Seen
    {
        public string ViewerId { get; set; } = "";
        public string Name { get; set; } = "";
        public int UsableWidth { get; set; }
        public int UsableHeight { get; set; }
        public int PhysicalWidth { get; set; }
        public int PhysicalHeight { get; set; }
        public int InsetLeft { get; set; }
        public int InsetTop { get; set; }
        public int InsetRight { get; set; }
        public int InsetBottom { get; set; }
        public int Rotation { get; set; }
        public float Density { get; set; } = 1f;
        public DateTime SeenUtc { get; set; }
        public string Address { get; set; } = "";

        /// <summary>
        /// Copies the row back into a sight; SeenUtc is not carried over and the decoder fields are
        /// not set here.
        /// </summary>
        public ViewerSight ToSight() => new()
        {
            Id = ViewerId,
            Name = Name,
            UsableWidth = UsableWidth,
            UsableHeight = UsableHeight,
            PhysicalWidth = PhysicalWidth,
            PhysicalHeight = PhysicalHeight,
            Rotation = Rotation,
            Density = Density,
            InsetLeft = InsetLeft,
            InsetTop = InsetTop,
            InsetRight = InsetRight,
            InsetBottom = InsetBottom,
            Address = Address,
        };
    }

    /// <summary>
    /// Serializes the load, compare and save in Remember with the reads in Find and Last, and
    /// guards _cache and _cachePath.
    /// </summary>
    private static readonly object Gate = new();
    private static Dictionary<string, Seen>? _cache;
    /// <summary>
    /// Path the cache was filled from; Load treats the cache as stale once FilePath no longer
    /// equals it, for example after FileOverride changes.
    /// </summary>
    private static string? _cachePath;

    /// <summary>
    /// When non-null, this replaces the default location entirely.
    /// </summary>
    public static string? FileOverride { get; set; }

    public static string FilePath =>
        FileOverride ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SimulationInstruments", "tablet-usable-size.json");

    /// <summary>
    /// Full screen needs a known physical size, a usable area exactly equal to it and all four
    /// insets zero: usable 2000x2856 on physical 2000x2856 with insets 0,0,0,0 passes, and any
    /// nonzero inset fails.
    /// </summary>
    public static bool IsFullScreen(int usableW, int usableH, int physicalW, int physicalH,
        int l, int t, int r, int b) =>
        physicalW > 0
        && physicalH > 0
        && usableW == physicalW
        && usableH == physicalH
        && l == 0
        && t == 0
        && r == 0
        && b == 0;

    public static bool IsFullScreen(ViewerSight s) =>
        IsFullScreen(s.UsableWidth, s.UsableHeight,
            s.PhysicalWidth, s.PhysicalHeight,
            s.InsetLeft, s.InsetTop, s.InsetRight, s.InsetBottom);

    /// <summary>
    /// Both sizes must be positive, usable must fit inside physical, and at least one side must be
    /// strictly smaller. Traced: 1012x1044 on 2000x2856 is windowed; 2000x2856 on 2000x2856 is not,
    /// because both sides are equal; 2100x1000 on 2000x2856 is not, because it is too wide.
    /// </summary>
    public static bool IsWindowed(ViewerSight s) =>
        s.PhysicalWidth > 0
        && s.PhysicalHeight > 0
        && s.UsableWidth > 0
        && s.UsableHeight > 0
        && s.UsableWidth <= s.PhysicalWidth
        && s.UsableHeight <= s.PhysicalHeight
        && (s.UsableWidth < s.PhysicalWidth || s.UsableHeight < s.PhysicalHeight);

    /// <summary>
    /// Rows are per viewer and per physical size, as in "tab1|2000x2856"; the same viewer reporting
    /// physical 2856x2000 gets a separate row.
    /// </summary>
    private static string Key(string viewerId, int physicalW, int physicalH) =>
        viewerId + "|" + physicalW + "x" + physicalH;

    /// <summary>
    /// Only windowed reports are written through Remember; every path, including a full-screen
    /// report, any other report and a null or id-less sight, returns the argument unchanged.
    /// </summary>
    public static ViewerSight Settle(ViewerSight sight)
    {
        if (sight == null || string.IsNullOrWhiteSpace(sight.Id))
            return sight!;

        if (IsWindowed(sight))
        {
            Remember(sight);
            return sight;
        }

        if (IsFullScreen(sight))
            return sight;

        return sight;
    }

    public static bool SettleTarget(TabletTarget target)
    {
        if (target == null || string.IsNullOrWhiteSpace(target.ViewerId))
            return false;

        int physicalW = target.ReportedPhysicalWidth;
        int physicalH = target.ReportedPhysicalHeight;
        if (physicalW <= 0 || physicalH <= 0)
            return false;

        return false;
    }

    /// <summary>
    /// Remember a stable windowed size for the viewer and its physical screen.
    ///
    /// A newer report with a different usable size, insets, rotation, name or
    /// address replaces the stored row; an identical report leaves the file
    /// untouched.
    /// </summary>
    public static void Remember(ViewerSight sight)
    {
        // Applies the same filters as Settle, so a direct call never stores a full-screen, id-less
        // or malformed report.
        if (sight == null || string.IsNullOrWhiteSpace(sight.Id))
            return;
        if (!IsWindowed(sight))
            return;

        lock (Gate)
        {
            // Uses the cached map when it belongs to the current path; the file is not reread
            // here.
            var map = Load();
            var key = Key(sight.Id, sight.PhysicalWidth, sight.PhysicalHeight);
            // Density and SeenUtc are not compared, so a report that differs only in density
            // leaves the row and the file as they are. A null name or address compares as empty,
            // matching how it is stored.
            if (map.TryGetValue(key, out var previous)
                && previous.UsableWidth == sight.UsableWidth
                && previous.UsableHeight == sight.UsableHeight
                && previous.InsetLeft == sight.InsetLeft
                && previous.InsetTop == sight.InsetTop
                && previous.InsetRight == sight.InsetRight
                && previous.InsetBottom == sight.InsetBottom
                && previous.Rotation == sight.Rotation
                && previous.Name == (sight.Name ?? "")
                && previous.Address == (sight.Address ?? ""))
            {
                return;
            }

            // The whole row is replaced and SeenUtc is restamped.
            map[key] = new Seen
            {
                ViewerId = sight.Id,
                Name = sight.Name ?? "",
                Address = sight.Address ?? "",
                UsableWidth = sight.UsableWidth,
                UsableHeight = sight.UsableHeight,
                PhysicalWidth = sight.PhysicalWidth,
                PhysicalHeight = sight.PhysicalHeight,
                InsetLeft = sight.InsetLeft,
                InsetTop = sight.InsetTop,
                InsetRight = sight.InsetRight,
                InsetBottom = sight.InsetBottom,
                Rotation = sight.Rotation,
                Density = sight.Density,
                SeenUtc = DateTime.UtcNow,
            };
            Save(map);
        }
    }

    public static Seen? Find(string viewerId, int physicalW, int physicalH)
    {
        if (string.IsNullOrWhiteSpace(viewerId))
            return null;
        lock (Gate)
        {
            // Rereads the file on every lookup, so the result follows the file's current contents
            // rather than the cache.
            var map = Load(reload: true);
            return map.TryGetValue(Key(viewerId, physicalW, physicalH), out var seen)
                ? seen
                : null;
        }
    }

    public static Seen? Last(string viewerId)
    {
        if (string.IsNullOrWhiteSpace(viewerId))
            return null;
        lock (Gate)
        {
            // Scans the rows for this viewer across all physical sizes and returns the one with
            // the latest SeenUtc, or null when there are none.
            return Load(reload: true).Values
                .Where(s => s.ViewerId == viewerId)
                .OrderByDescending(s => s.SeenUtc)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Drops only the cache; the file stays, and the next Load reads it again.
    /// </summary>
    public static void Reset()
    {
        lock (Gate)
        {
            _cache = null;
            _cachePath = null;
        }
    }

    private static Dictionary<string, Seen> Load(bool reload = false)
    {
        var path = FilePath;
        if (!reload && _cache != null && _cachePath == path)
            return _cache;

        // Keys compare ordinally and case-sensitively, like the strings Key builds.
        var map = new Dictionary<string, Seen>(StringComparer.Ordinal);
        // A missing file, an unreadable file or invalid JSON leaves the map empty; that empty map
        // is still cached, and the next Save writes the file from it.
        try
        {
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, Seen>>(
                    File.ReadAllText(path));
                // Null rows in the JSON are dropped, so lookups never return a null value.
                if (loaded != null)
                    foreach (var (key, value) in loaded)
                        if (value != null) map[key] = value;
            }
        }
        catch
        {
        }
        _cache = map;
        _cachePath = path;
        return map;
    }

    /// <summary>
    /// The map is written as a whole, through a temp file and then a move,
    /// so a reader never finds it half-written.
    /// </summary>
    private static void Save(Dictionary<string, Seen> map)
    {
        // The cache is updated before writing, so readers that don't reload see the new map even
        // if the write fails.
        _cache = map;
        _cachePath = FilePath;
        try
        {
            // Creates the target folder if it is not there yet.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(map,
                new JsonSerializerOptions { WriteIndented = true }) + "\n");
            // Only IO and access errors are swallowed below; the in-memory map then stays ahead of
            // the file until a later Save succeeds.
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
