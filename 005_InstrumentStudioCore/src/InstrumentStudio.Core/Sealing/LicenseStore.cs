using System.Collections.Concurrent;

namespace InstrumentStudio.Core.Sealing;

/// <summary>
/// The licenses folder. Send somebody a .veltevik file and one license file — not two folders, not a path
/// that has to be right. A .veltevik's license is found by looking for one whose recorded package is that
/// pack, wherever it is, so a stale copy beside the copy that works cannot break anything.
/// Cached by the folder's stamp, which moves when a license lands. The bet is that a .veltevik comes with a
/// purchase, and a purchase brings its license.
/// </summary>
public static class LicenseStore
{
    public static string DefaultFolder => SealedLicense.LicensesFolder;

    /// <summary>(path, packageId, kind, publisherId, issued) for every license in the folder. A publisher
    /// license is both kinds of Studio's trust: "publisher" opens what its key packaged, and
    /// "publisher-key" is the publisher's signing authority (publisher-key.sislic, in the folder
    /// Install puts every Publisher file in).</summary>
    sealed record Entry(string Path, string PackageId, string Kind, string PublisherId,
                        DateTimeOffset Issued);
    sealed record Index(DateTime Stamp, int Count, DateTime NewestFile, List<Entry> Entries);
    // The index of the folder, keyed by the LICENSE FOLDER — never a single global, so callers that
    // look at different folders each get their own.
    static readonly ConcurrentDictionary<string, Index> Cache = new(StringComparer.OrdinalIgnoreCase);

    static List<Entry> Scan(string folder)
    {
        if (!Directory.Exists(folder)) return [];
        var files = Directory.GetFiles(folder, "*.sislic");
        var stamp = Directory.GetLastWriteTimeUtc(folder);
        // The folder's stamp alone can miss a file added within the same tick, so a license somebody
        // had just installed would stay invisible. Count and the newest file's own stamp close that hole;
        // nothing here guesses at freshness.
        var newest = files.Length == 0 ? DateTime.MinValue : files.Max(File.GetLastWriteTimeUtc);
        if (Cache.TryGetValue(folder, out var idx) && idx.Stamp == stamp && idx.Count == files.Length
            && idx.NewestFile == newest)
            return idx.Entries;
        var entries = Read(files);
        Cache[folder] = new Index(stamp, files.Length, newest, entries);
        return entries;
    }

    static List<Entry> Read(IEnumerable<string> files)
    {
        var list = new List<Entry>();
        foreach (var f in files)
        {
            try
            {
                var lic = SealedLicense.Load(f);
                var r = lic.record;
                list.Add(new Entry(Path.GetFullPath(f), r.packageId, r.kind, r.publisherId, r.issuedUtc));
            }
            catch {} // one unreadable file must not lock the pack out, or list it
        }
        return list;
    }

    static bool Usable(string path, string machine, byte[] root)
    {
        try { var lic = SealedLicense.Load(path); return SealedLicense.HasSeat(lic, machine)
            && SealedLicense.Verify(lic, root); }
        catch { return false; }
    }

    /// <summary>
    /// The license for a .veltevik on this machine: from the store, or from beside the .veltevik on disk.
    /// MUST stay the SAME rule as <see cref="Remember"/> — 'the license for this pack' must never
    /// mean two things.
    /// </summary>
    public static string? Find(
        string sisxPath,
        SealedPackage pkg,
        string machine,
        byte[] root,
        string? storeFolder = null)
    {
        var store = Scan(storeFolder ?? DefaultFolder);
        // Then next to the .veltevik on disk, for somebody who still sends a folder — a file already in the
        // store is counted once.
        var dir = Path.GetDirectoryName(Path.GetFullPath(sisxPath))!;
        var beside = Directory.Exists(dir)
            ? Read(Directory.EnumerateFiles(dir, "*.sislic"))
            : [];
        var all = store.Concat(beside)
            .GroupBy(e => e.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        // Your pack license first, newest among those. Then a publisher license that packages THIS
        // pack.
        var own = all.Where(e => e.Kind == null && e.PackageId == pkg.Header.packageId);
        var hit = own.OrderByDescending(e => e.Issued).FirstOrDefault(e => Usable(e.Path, machine, root));
        if (hit != null) return hit.Path;
        if (pkg.Header.publisher == null && pkg.Header.publisherId == null) return null;
        var pub = all.Where(e => (e.Kind == "publisher" && pkg.Header.publisher != null)
            || (e.Kind == "publisher-key" && e.PublisherId == pkg.Header.publisherId));
        // The standing Publisher license first, wherever it is on disk. The store does not sort
        // itself, so the choice between the two kinds of publisher license is spelled out here.
        return pub.OrderBy(e => Path.GetFileName(e.Path).Equals(
                "publisher.sislic", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .FirstOrDefault(e => Usable(e.Path, machine, root))?.Path;
    }

    /// <summary>
    /// A working license copied beside a sealed file (or handed over as a folder) joins the store, so
    /// the next .veltevik and the next update don't need one HERE. Copied under the pack's own name; between
    /// two working copies of one pack the one issued more recently wins, so the order things are
    /// handed over in doesn't matter. Best effort: a folder that can't be written must not stop a pack.
    /// MUST stay the SAME rule as <see cref="Find"/> and
    /// <see cref="PackLicenseInstall.Install"/> — 'the license for this pack' must never mean two things.
    /// </summary>
    public static string? Remember(string licensePath, string machine, byte[] root,
                                   string? storeFolder = null)
    {
        try
        {
            var store = Path.GetFullPath(storeFolder ?? DefaultFolder);
            // Already in the store: nothing to copy, no point in the write.
            if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(licensePath)),
                    store.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                return null;
            var lic = SealedLicense.Load(licensePath);
            // Your pack license only. Publisher licenses are store files under their own names.
            if (lic.record.kind != null || string.IsNullOrWhiteSpace(lic.record.packageId)) return null;
            if (!SealedLicense.HasSeat(lic, machine) || !SealedLicense.Verify(lic, root)) return null;
            // packageId goes into a file name; license files only ever come out named exactly that, so
            // anything carrying a separator or upward reference is not one.
            if (lic.record.packageId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || lic.record.packageId.Contains("..")) return null;
            var dest = Path.Combine(store, lic.record.packageId + ".sislic");
            if (File.Exists(dest) && Usable(dest, machine, root)
                && SealedLicense.Load(dest).record.issuedUtc >= lic.record.issuedUtc)
                return null; // ours up to date: the write would say nothing
            Directory.CreateDirectory(store);
            var tmp = dest + ".tmp";
            File.Copy(licensePath, tmp, true);
            File.Move(tmp, dest, true);
            return dest;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                        InvalidDataException) { return null; }
    }

    /// <summary>Write an activated/added seat's license into the store, under the pack's own name.</summary>
    public static string SaveActivated(string body, SealedLicense.FileData lic, string machine,
                                       byte[] root, string? storeFolder = null)
    {
        var store = storeFolder ?? DefaultFolder;
        Directory.CreateDirectory(store);
        var path = Path.Combine(store, lic.record.packageId + ".sislic");
        // An automatic activation may race somebody pasting the notice they were sent. A usable copy
        // issued later than this one stays.
        if (File.Exists(path) && Usable(path, machine, root)
            && SealedLicense.Load(path).record.issuedUtc > lic.record.issuedUtc)
            return path;
        File.WriteAllText(path + ".tmp", body);
        File.Move(path + ".tmp", path, true);
        return path;
    }
}
