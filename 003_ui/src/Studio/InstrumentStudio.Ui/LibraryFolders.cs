using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Aviation;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;

namespace InstrumentStudio.Ui;

public sealed class LibraryFolders
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public List<string> Folders { get; set; } = new();

    /// <summary>The one folder Install copies to. Null until one is chosen.</summary>
    public string? InstallFolder { get; set; }

    /// <summary>The install folder, but only while it is still one of the library folders.</summary>
    public string? ActiveInstallFolder =>
        InstallFolder != null && Folders.Contains(InstallFolder, StringComparer.OrdinalIgnoreCase)
            ? InstallFolder
            : null;

    public static string SettingsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SimulationPanel");

    public static string FilePath => Path.Combine(SettingsFolder, "library.json");

    public static string DefaultFolder => UserFolders.DefaultInstrumentsFolder();

    /// <summary>The shared library's folders; when it names none, the default folder
    /// (created if possible) serves as both library folder and install folder.</summary>
    public static LibraryFolders Load()
    {
        var shared = SharedLibrary.Load();
        if (shared.Folders.Count > 0)
            return new LibraryFolders { Folders = shared.Folders, InstallFolder = shared.InstallFolder };
        var fresh = new LibraryFolders();
        try { Directory.CreateDirectory(DefaultFolder); } catch { }
        fresh.Folders.Add(DefaultFolder);
        fresh.InstallFolder = DefaultFolder;
        return fresh;
    }

    public void Save()
    {
        var data = new SharedLibrary.Data { Folders = Folders.ToList(), InstallFolder = InstallFolder };
        if (!SharedLibrary.Save(data))
            throw new IOException("Could not write " + SharedLibrary.SharedPath);
    }

    /// <summary>Auto-detection runs on every open, so a tree of ten thousand files must cost no more
    /// than its new ones. The last pass's files - keyed by path with their timestamp - are reused
    /// until a file actually changes; only new or edited ones are read.</summary>
    public static int Scan(IEnumerable<string> folders, List<CatalogItem> into,
        Action<int>? progress, Dictionary<string, (long Ticks, CatalogItem Item)> known)
    {
        _known = known;
        try { return Scan(folders, into, progress); }
        finally { _known = null; }
    }

    [ThreadStatic] private static Dictionary<string, (long Ticks, CatalogItem Item)>? _known;

    /// <summary>The last pass's features, when their file is untouched since.</summary>
    private static CatalogItem? Reuse(string path)
    {
        if (_known == null || !_known.TryGetValue(path, out var hit)) return null;
        // Zero is the unreadable sentinel; zero forever.
        if (hit.Ticks == 0 || hit.Ticks != LibraryCache.MtimeOf(path)) return null;
        return hit.Item;
    }

    [ThreadStatic] private static Action<int>? _progress;

    private static readonly string[] PackageExts = { ".zip", ".siff", ".sisx" };

    /// <summary>Progress is counted across ALL the scanned roots: each added item reports
    /// the running count of the catalogue being filled.</summary>
    public static int Scan(IEnumerable<string> folders, List<CatalogItem> into, Action<int>? progress)
    {
        _progress = progress;
        try { return Scan(folders, into); }
        finally { _progress = null; }
    }

    /// <summary>True when the file's extension marks a package file.</summary>
    public static bool IsPackage(string path) =>
        PackageExts.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>How deep below a library root the walk looks for packages; deeper
    /// folders are left out.</summary>
    public const int MaxDepth = 5;

    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    { "node_modules", "$RECYCLE.BIN", "System Volume Information", "Windows",
      "Program Files", "Program Files (x86)", "bin", "obj", "__pycache__" };

    public static int Scan(IEnumerable<string> folders, List<CatalogItem> into)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in into)
        {
            if (item.LocalPath != null) seen.Add(item.LocalPath);
            if (!string.IsNullOrEmpty(item.Uuid)) ids.Add(item.Uuid);
        }
        int before = into.Count;

        foreach (var raw in folders.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string full;
            try { full = Path.GetFullPath(raw); } catch { continue; }
            if (!Directory.Exists(full)) continue;
            Walk(full, 0, into, seen, ids);
        }
        return into.Count - before;
    }

    /// <summary>One directory, one enumeration: info.xml makes it a package and ends the
    /// walk (packages don't nest); otherwise its files are probed once for package suffixes
    /// and its subfolders are walked in turn.</summary>
    private static void Walk(string dir, int depth, List<CatalogItem> into, HashSet<string> paths, HashSet<string> ids)
    {
        // A tree past the limit is not looked into at all.
        if (depth > MaxDepth) return;
        if (File.Exists(Path.Combine(dir, "info.xml")))
        {
            // The last pass's features are reused while the folder is unchanged; only new or
            // edited folders are read. TryFolder skips a corrupt one.
            Add(Reuse(dir) ?? TryFolder(dir), into, paths, ids);
            return;
        }
        try
        {
            // Package FILES carry their metadata inside the container, so each one answers
            // for itself, through the same reuse cache.
            foreach (var file in Directory.EnumerateFiles(dir))
                if (IsPackage(file))
                    Add(Reuse(Path.GetFullPath(file)) ?? TryPackage(file), into, paths, ids);
            foreach (var sub in Directory.EnumerateDirectories(dir))
            {
                var name = Path.GetFileName(sub);
                if (name.StartsWith('.') || SkipDirs.Contains(name)) continue;
                Walk(sub, depth + 1, into, paths, ids);
            }
        }
        catch { /* unreadable branch: skip */ }
    }

    private static void Add(CatalogItem? item, List<CatalogItem> into, HashSet<string> paths, HashSet<string> ids)
    {
        if (item?.LocalPath == null) return;
        if (!paths.Add(item.LocalPath)) return;
        if (!string.IsNullOrEmpty(item.Uuid)) ids.Add(item.Uuid!);
        // The pack's data coverage is noted before anything reads the record.
        DataPack.Note(item.Uuid, item.DataNav ?? item.DataCycle, item.DataMap,
            item.DataObstacles, item.DataTerrain, item.DataUuid,
            string.IsNullOrWhiteSpace(item.Type) ? item.Name : item.Type, item.DataProduct);
        InstrumentStudio.Core.StoreProducts.Apply(item);
        into.Add(item);
        try { _progress?.Invoke(into.Count); } catch { }
    }

    /// <summary>A folder package whose info.xml can't be read is skipped rather than
    /// aborting the whole scan.</summary>
    private static CatalogItem? TryFolder(string dir)
    {
        try { return FromInfo(PackageLoader.ReadInfo(dir), dir, dir); }
        catch { return null; }   // corrupt/partial folder package — skip this one, keep scanning
    }

    /// <summary>Deterministic temp directory for a package file's extracted features,
    /// keyed by path - so a file walked again reuses the same extraction.</summary>
    private static string CacheDir(string full)
        => Path.Combine(Path.GetTempPath(), "SimulationPanel", "libinfo",
            Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
                System.Text.Encoding.UTF8.GetBytes(full.ToLowerInvariant()))));

    /// <summary>Extract a package's plain catalog features - metadata and preview -
    /// to a per-file temp directory keyed by path, reused while the file is unchanged.
    /// Returns the extracted directory holding info.xml and, when present, the preview;
    /// null when nothing could be read.</summary>
    public static string? ExtractPlain(string file)
    {
        string? full, dir, stamp;
        // Two scans reaching one package at once would clear each other's extraction.
        lock (ExtractLock)
        try
        {
            var pkgInfo = new FileInfo(file);
            full = Path.GetFullPath(file);
            dir = CacheDir(full);
            // Keyed to (mtime, size), so an unchanged file is not extracted again.
            stamp = Path.Combine(dir, ".stamp");
            var want = $"{pkgInfo.LastWriteTimeUtc.Ticks}:{pkgInfo.Length}";
            if (File.Exists(stamp) && File.ReadAllText(stamp) == want) return dir;
            // An extraction without the stamp may be a killed run's half.
            // Restart it rather than trust whatever is there.
            if (Directory.Exists(dir))
                foreach (var leftover in new[] { "info.xml", "preview.png" })
                    if (File.Exists(Path.Combine(dir, leftover))) File.Delete(Path.Combine(dir, leftover));
            Directory.CreateDirectory(dir);
            if (InstrumentStudio.Core.Sealing.SealedPackage.IsSealed(file))
            {
                var opened = InstrumentStudio.Core.Sealing.SealedPackage.Read(file);
                foreach (var (name, data) in opened.PlainFiles)
                {
                    if (name is "info.xml" or "preview.png")
                        File.WriteAllBytes(Path.Combine(dir, name), data);
                }
            }
            else
            {
                using var z = System.IO.Compression.ZipFile.OpenRead(file);
                foreach (var want2 in new[] { "info.xml", "preview.png" })
                {
                    var e = z.Entries
                        .Where(x => x.Name.Equals(want2, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => x.FullName.Count(c => c == '/'))
                        .FirstOrDefault();
                    if (e == null) continue;
                    e.ExtractToFile(Path.Combine(dir, want2), overwrite: true);
                }
            }
            File.WriteAllText(stamp, want);
            return dir;
        }
        catch { return null; }
    }

    private static readonly object ExtractLock = new();

    public static string? PackagePreview(string file)
    {
        if (!File.Exists(file) || !IsPackage(file)) return null;
        var extracted = ExtractPlain(file);
        var path = extracted == null ? null : Path.Combine(extracted, "preview.png");
        return path != null && File.Exists(path) ? path : null;
    }

    private static CatalogItem? TryPackage(string file)
    {
        try
        {
            var full = Path.GetFullPath(file);
            var dir = ExtractPlain(full);
            if (dir == null) return null;
            var preview = Path.Combine(dir, "preview.png");

            if (File.Exists(Path.Combine(dir, "info.xml")))
            {
                var meta = FromInfo(PackageLoader.ReadInfo(dir), full, null);
                if (File.Exists(preview)) meta.PreviewPath = preview;
                meta.Premium = InstrumentStudio.Core.Sealing.SealedPackage.IsSealed(full);
                return meta;
            }
            // Without info.xml only a sealed package is kept, named after its file.
            if (!InstrumentStudio.Core.Sealing.SealedPackage.IsSealed(full)) return null;
            var pkgName = Path.GetFileNameWithoutExtension(full);
            return new CatalogItem
            {
                Id = "file:" + full, Kind = CatalogKind.Panel, Name = pkgName, Type = pkgName,
                LocalPath = full,
                PreviewPath = File.Exists(preview) ? preview : null,
                PrefWidth = 400, PrefHeight = 400, Premium = true,
            };
        }
        catch { return null; }
    }

    private static CatalogItem FromInfo(InstrumentStudio.Core.InstrumentInfo meta, string localPath, string? dir) => new()
    {
        // A package with a uuid answers to it; otherwise to its path.
        Id = string.IsNullOrEmpty(meta.Uuid) ? "file:" + localPath : meta.Uuid,
        Kind = CatalogKind.Panel,
        // The TYPE is the instrument's name - what the pane should say, too. Falling back to
        // the folder name only keeps old packages with no <type> element rendering at all.
        Name = string.IsNullOrWhiteSpace(meta.Type) ? Path.GetFileNameWithoutExtension(localPath) : meta.Type,
        Type = meta.Type,
        Author = meta.Author,
        // Which aircraft the pack is written for.
        Aircraft = meta.Aircraft,
        Description = meta.Description, Premium = false, LocalPath = localPath,
        // A folder's preview.png, else its resources/background.png.
        PreviewPath = dir == null ? null
            : File.Exists(Path.Combine(dir, "preview.png")) ? Path.Combine(dir, "preview.png")
            : Path.Combine(dir, "resources", "background.png"),
        PrefWidth = meta.PrefWidth,
        PrefHeight = meta.PrefHeight,
        Uuid = meta.Uuid,
        SupersededBy = meta.SupersededBy,
        SupersededNote = meta.SupersededNote,
        DataNav = meta.NavFlag, DataCycle = meta.NavFlag, DataMap = meta.DataMap, DataObstacles = meta.DataObstacles, DataTerrain = meta.DataTerrain, DataUuid = meta.DataUuid, DataProduct = meta.DataProduct,
    };

    /// <summary>Copy a file package into the chosen folder and return the new path.</summary>
    public static string Install(string source, string folder)
    {
        Directory.CreateDirectory(folder);
        var name = Path.GetFileNameWithoutExtension(source);
        var ext = Path.GetExtension(source);
        var dest = Path.Combine(folder, name + ext);
        var n = 2;
        while (File.Exists(dest) || Directory.Exists(dest))
        {
            dest = Path.Combine(folder, $"{name} ({n}){ext}");  // don't clobber an existing install
            n++;
        }
        File.Copy(source, dest, overwrite: false);
        return dest;
    }
}
