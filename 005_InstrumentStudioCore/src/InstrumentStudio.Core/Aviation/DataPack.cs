using System.Text.Json;
using InstrumentStudio.Core.Library;

namespace InstrumentStudio.Core.Aviation;

/// <summary>
/// Where an instrument keeps its aviation data, and what it declared for it when it
/// was packaged. The instrument's own toml says what it was built to use, so the
/// desktop needs no per-product list: one agreement travels with the zip and a
/// publisher who changes the folder updates it in the same commit.
///
/// Everything here is optional on purpose. A pack built before the declaration
/// existed still opens and still reads the store; it just keeps the station's old
/// default of what counts as usable.
/// </summary>
public static class DataPack
{
    /// <summary>The map beside the cycle database. Free, never part of the instrument.</summary>
    public const string MapPackName = "map.sisdata";

    /// <summary>Where the navigation data sits inside a pack, in either payload layout.</summary>
    public const string NavDataPath = "lib/navdata.json";

    /// <summary>
    /// Words for the surface every instrument and the station render.
    /// </summary>
    public const string FaaDisclaimer =
        "Simulation Instruments Studio downloads FAA data. Not for navigation. United States only.";

    /// <summary>One-line explanation shown next to the grouped data action on the map.</summary>
    public const string MapMissingText =
        "The moving map needs the map data (lakes, state lines, land and water). It is free and downloads once per computer. Select Get data to download it.";

    /// <summary>One-line explanation for the aviation database part of the grouped action.</summary>
    public const string CycleMissingText =
        "No aviation database is installed, so airports, navaids and procedures are empty. The database comes with a database subscription or a single-cycle purchase from the Simulation Instruments store. After purchase, select Get data to download it.";

    /// <summary>
    /// Record what an instrument says about its data, keyed by its uuid.
    /// Called once when a panel finds out (after reading its package), before anything
    /// asks. A null flag is "not declared" and means the station keeps its default.
    /// Quietly ignores an empty uuid so a caller with nothing to report stays one line.
    /// </summary>
    public static void Note(InstrumentInfo info)
        => Note(info.Uuid, info.NavFlag, info.DataMap, info.DataObstacles, info.DataTerrain,
            info.DataUuid, info.Type, info.DataProduct);

    /// <summary>
    /// The same record from its parts, so a caller that already resolved the package's
    /// identity can record it without building an InstrumentInfo first.
    /// </summary>
    public static void Note(string uuid, bool? nav, bool? map, bool? obstacles, bool? terrain, string dataUuid, string name, string? product = null)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return;
        string id = uuid.Trim();
        lock (NoteGate)
        {
            if (nav is null && map is null && obstacles is null && terrain is null)
            {
                NotedByUuid.Remove(id);
                return;
            }
            string pack = Superseded.Clean(dataUuid, id);
            NotedByUuid[id] = new Noted(new DataNeeds(nav == true, map == true, obstacles == true, terrain == true),
                pack.Length == 0 ? id : pack, (name ?? "").Trim(), DataProducts.Clean(product));
        }
    }

    /// <summary>
    /// Let go of what is noted for an instrument, so the station falls back to its own
    /// defaults again. Called when a panel closes: a notice must say why a panel cannot
    /// draw what it can draw, and keeping a closed panel's answer would outlive it.
    /// </summary>
    public static void Forget(string uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return;
        lock (NoteGate)
        {
            NotedByUuid.Remove(uuid.Trim());
        }
    }

    /// <summary>
    /// The instruments a panel is open for right now, as (uuid, title) pairs, so the
    /// station can say where the data is.
    /// </summary>
    public static IReadOnlyList<(string Uuid, string Name)> NotedInstruments()
    {
        lock (NoteGate)
        {
            return NotedByUuid.Select(kv => (kv.Key, kv.Value.Name)).ToList();
        }
    }

    /// <summary>
    /// What one open instrument declared about its data: the inline answer in its own
    /// info.toml, else what it declared when it launched. Null when it declared nothing
    /// AND the launcher has no known data for it, so its notice keeps the default.
    /// </summary>
    public static DataNeeds? Declared(string uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return null;
        string id = uuid.Trim();
        lock (NoteGate)
        {
            if (NotedByUuid.TryGetValue(id, out var noted)) return noted.Needs;
        }
        return Fallback(id);
    }

    /// <summary>
    /// What to read the data with for one instrument card, preferring an info.toml the
    /// caller has already read off disk (the installed copy, which is what the card's
    /// Data button acts on) over what was recorded when something launched.
    /// </summary>
    public static DataNeeds? Resolve(string uuid, InstrumentInfo? info)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return null;
        string id = uuid.Trim();
        if (info is not null && string.Equals(info.Uuid.Trim(), id, StringComparison.OrdinalIgnoreCase)
            && info.HasDataDeclaration)
            return new DataNeeds(info.NavFlag == true, info.DataMap == true, info.DataObstacles == true, info.DataTerrain == true);
        return Fallback(id);
    }

    /// <summary>
    /// Fallbacks for instruments whose serial data cannot be changed today, so the
    /// notice still names the right database and map until the data self-describes.
    /// Empty when nothing is known; the station falls back to its defaults there.
    /// </summary>
    private static DataNeeds? Fallback(string id)
        => DeclaredByInstrument.TryGetValue(id, out var d) ? d : null;

    /// <summary>
    /// The product a panel declared it was built for. Empty when unknown.
    /// </summary>
    public static string TaggedProduct(string uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return "";
        lock (NoteGate)
        {
            return NotedByUuid.TryGetValue(uuid.Trim(), out var noted) ? noted.Product : "";
        }
    }

    /// <summary>
    /// Which product a panel is built for, matched against the catalog. The declared
    /// product wins; otherwise the catalog is asked for the id.
    /// </summary>
    public static string ProductKind(string uuid)
    {
        string declared = TaggedProduct(uuid);
        if (declared.Length > 0) return declared;
        return DataProducts.For(uuid)?.Kind ?? "";
    }

    /// <summary>
    /// The package an instrument reads its data through, recorded when something
    /// launched it. The id itself when nothing is recorded.
    /// </summary>
    public static string PackUuid(string uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return "";
        string id = uuid.Trim();
        lock (NoteGate)
        {
            if (NotedByUuid.TryGetValue(id, out var noted)) return noted.PackUuid;
        }
        return id;
    }

    /// <summary>
    /// Which data package an id means: the recorded package when it differs from the
    /// id, else the product the id belongs to, else the id itself.
    /// </summary>
    public static string StoreId(string uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return "";
        string id = uuid.Trim();
        string pack = PackUuid(id);
        if (pack.Length > 0 && !string.Equals(pack, id, StringComparison.OrdinalIgnoreCase)) return pack;
        string kind = ProductKind(id);
        return kind.Length > 0 ? kind : id;
    }

    /// <summary>
    /// The folder an instrument reads its data from, resolved the way an instrument
    /// resolves it: axe_uuid = "data/&lt;root&gt;", on this station a folder under
    /// FaaCycleSettings.Root. Every consumer below keys on this, so the map, the
    /// boundaries and the cycle all come from the one folder together.
    /// </summary>
    public static string InstrumentFolder(string uuid, string? root = null)
    {
        string id = StoreId(uuid);
        if (id.Length == 0) id = (uuid ?? "").Trim();
        return Path.Combine(root ?? FaaCycleSettings.Root, "data", id);
    }

    /// <summary>
    /// Every data folder one instrument may read from. The store folder comes first;
    /// when the instrument reads through a package of its own, that is the only one.
    /// Otherwise the folders of its product's seal instrument and panels follow.
    /// </summary>
    /// <param name="dataRoot">The station root the data folders live under; FaaCycleSettings.Root when null.</param>
    public static IReadOnlyList<string> StoreFolders(string uuid, string? dataRoot = null)
    {
        var folders = new List<string>();
        if (string.IsNullOrWhiteSpace(uuid)) return folders;
        string root = dataRoot ?? FaaCycleSettings.Root;
        string id = uuid.Trim();
        Add(StoreId(id));
        string pack = PackUuid(id);
        if (pack.Length > 0 && !string.Equals(pack, id, StringComparison.OrdinalIgnoreCase))
            return folders;
        string productKind = ProductKind(id);
        DataProducts.Product? product = productKind.Length > 0 ? DataProducts.ByKind(productKind) : null;
        if (product is null) return folders;
        Add(product.SealInstrument);
        foreach (var panel in product.Panels) Add(panel);
        return folders;

        void Add(string? folderId)
        {
            if (string.IsNullOrWhiteSpace(folderId)) return;
            string path = Path.Combine(root, "data", folderId.Trim());
            if (folders.Exists(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase))) return;
            folders.Add(path);
        }
    }

    public static string MapPackPath(string uuid, string? root = null)
        => Path.Combine(InstrumentFolder(uuid, root), MapPackName);

    /// <summary>
    /// The free map for an instrument, or null: the first map pack found in its store
    /// folders that opens. Null as well when the map's seat has been freed and the map
    /// needs one.
    /// </summary>
    public static VeltevikDataPack? OpenMap(string uuid, string? root = null, byte[]? publicKey = null, string? machineId = null)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return null;
        try
        {
            if (ProductSeats.IsFreed(DataWizard.PackKind.Map, root)
                && DataWizard.NeedsSeat(DataWizard.PackKind.Map)) return null;
            foreach (var folder in StoreFolders(uuid, root))
            {
                string path = Path.Combine(folder, MapPackName);
                if (File.Exists(path))
                {
                    var pack = VeltevikDataPack.TryOpen(path, null, root, publicKey, machineId);
                    if (pack is not null) return pack;
                }
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Read an instrument's navigation database through the pack reader first.
    ///
    /// Order: the paid cycle pack, then the expanded folder outside a pack, then
    /// the free map, then what ships inside the instrument itself. The instrument
    /// fallback is what keeps an installed product useful before it has any pack at
    /// all: without it a fresh install reads as "no navigation data" for data that is
    /// sitting in its own folder.
    ///
    /// Where the bytes were found is returned so a caller can say which copy was read.
    /// </summary>
    public static (byte[]? Data, string? Source) ReadNavData(VeltevikDataPack? cyclePack, string? dataRoot, VeltevikDataPack? mapPack, string instrumentRoot, Func<string, bool>? exists = null, Func<string, byte[]>? read = null)
    {
        exists ??= File.Exists;
        read ??= File.ReadAllBytes;

        var direct = TryPack(cyclePack);
        if (direct is not null) return (direct, "cycle");

        if (dataRoot is not null)
        {
            var folder = TryFile(Path.Combine(dataRoot, "lib", "navdata.json"));
            if (folder is not null) return (folder, "cycle-folder");

            // A pack expanded outside the pack reader keeps its own layout, one level down.
            var payload = TryFile(Path.Combine(dataRoot, "payload", "lib", "navdata.json"));
            if (payload is not null) return (payload, "cycle-folder");
        }

        var map = TryPack(mapPack);
        if (map is not null) return (map, "map");

        if (!string.IsNullOrWhiteSpace(instrumentRoot))
        {
            var shipped = TryFile(Path.Combine(instrumentRoot, "lib", "navdata.json"));
            if (shipped is not null) return (shipped, "instrument");
        }

        return (null, null);

        static byte[]? TryPack(VeltevikDataPack? p)
        {
            if (p is null) return null;
            try
            {
                if (p.Contains(NavDataPath)) return p.Read(NavDataPath);
                if (p.Contains("payload/lib/navdata.json")) return p.Read("payload/lib/navdata.json");
            }
            catch { /* damaged member: try the next source rather than blank the page */ }
            return null;
        }

        byte[]? TryFile(string? path)
        {
            try { return path is not null && exists(path) ? read(path) : null; }
            catch { return null; }
        }
    }

    /// <summary>
    /// Whether this download is the store's, which carries its lock as well as its
    /// body. Anything written here by hand has no lock and means what it says,
    /// which is how a test, or a user pointing at their own cycle, still works.
    /// </summary>
    public static bool IsStoreCycle(string? dir)
    {
        try { return dir is not null && File.Exists(Path.Combine(dir, "entitlement.json")); }
        catch { return false; }
    }

    /// <summary>
    /// A data script by its plain name, as the instrument would find it: beside it
    /// under lib, which is what the data folder publishes, or under payload/lib
    /// when the data has been expanded outside the pack reader.
    /// </summary>
    public static string? Script(string dataRoot, string fileName)
    {
        if (string.IsNullOrWhiteSpace(dataRoot) || string.IsNullOrWhiteSpace(fileName)) return null;
        var direct = Path.Combine(dataRoot, "lib", fileName);
        if (File.Exists(direct)) return direct;
        var expanded = Path.Combine(dataRoot, "payload", "lib", fileName);
        return File.Exists(expanded) ? expanded : null;
    }

    /// <summary>
    /// The cycle an instrument ships with, as named by resources/navdata/current.json
    /// under its install. Null when there is none or the name is not a plain cycle name.
    /// </summary>
    public static string? BundledCycle(string? instrumentRoot)
    {
        if (string.IsNullOrWhiteSpace(instrumentRoot)) return null;
        try
        {
            string current = Path.Combine(instrumentRoot, "resources", "navdata", "current.json");
            if (!File.Exists(current)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(current));
            if (!doc.RootElement.TryGetProperty("cycle", out var cycleElement)) return null;
            string? cycle = cycleElement.GetString();
            if (cycle is null || cycle.Length < 4 || cycle.Length > 16) return null;
            foreach (char ch in cycle)
                if (!char.IsLetterOrDigit(ch) && ch != '-') return null;
            return cycle;
        }
        catch { return null; }
    }

    /// <summary>
    /// The stored cycle folder to read for an instrument. Null when nothing is stored,
    /// or when the cycle the instrument ships with is newer than the stored one, so
    /// the bundled copy is read instead.
    /// </summary>
    public static string? ChooseCycleDir(string uuid, string instrumentRoot, string? dataRoot = null)
    {
        string? stored = Find(uuid, dataRoot);
        if (stored is null) return null;

        string? bundled = BundledCycle(instrumentRoot);
        if (bundled is null) return stored;

        string? storedName = Path.GetFileName(stored.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.CompareOrdinal(storedName, bundled) < 0) return null;

        return stored;
    }

    /// <summary>
    /// What an instrument declared it needs and whether it is there: the newer of the
    /// stored and bundled cycle, whether the map opens, and the words that say so.
    /// Null when the instrument declared nothing.
    /// </summary>
    public static DataStatus? Status(string uuid, string? root = null, string? instrumentRoot = null)
    {
        var needs = Declared(uuid);
        if (needs is null) return null;
        string? stored = needs.Cycle ? Find(uuid, root) : null;
        string? storedName = stored is null ? null : Path.GetFileName(stored.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        string? bundled = needs.Cycle ? BundledCycle(instrumentRoot) : null;
        string? cycle = storedName is not null && (bundled is null || string.CompareOrdinal(storedName, bundled) >= 0)
            ? storedName
            : bundled ?? storedName;

        bool mapReady = false;
        if (needs.Map)
        {
            using var map = OpenMap(uuid, root);
            mapReady = map is not null;
        }

        var parts = new List<string>();
        if (needs.Cycle) parts.Add(cycle is null ? CycleMissingText : "Database cycle " + cycle + " is installed.");
        if (needs.Map) parts.Add(mapReady ? "The map data is installed." : MapMissingText);
        return new DataStatus(needs, cycle, cycle is not null, mapReady, string.Join(" ", parts));
    }

    public static string? Find(string uuid) => Find(uuid, null);

    /// <summary>
    /// The newest usable cycle folder across an instrument's store folders, or null.
    /// A current.json names a cycle and the folder beside it holds that cycle.
    /// One without the folder is not a cycle: the database is simply gone, and it
    /// is the same thing as never having had one.
    /// </summary>
    public static string? Find(string uuid, string? dataRoot)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return null;
        try
        {
            string? best = null;
            string? bestName = null;
            foreach (var folder in StoreFolders(uuid, dataRoot))
            {
                string? dir = FindIn(folder, dataRoot);
                if (dir is null) continue;
                string name = Path.GetFileName(dir);
                if (bestName is null || string.CompareOrdinal(name, bestName) > 0)
                {
                    bestName = name;
                    best = dir;
                }
            }
            return best;
        }
        catch { return null; }
    }

    /// <summary>
    /// The cycle folder one data folder's current.json names, when it exists. A store
    /// download carries a lock: a sealed one needs its package key on this station,
    /// any other must have been made for this machine.
    /// </summary>
    private static string? FindIn(string folder, string? dataRoot)
    {
        string current = Path.Combine(folder, "current.json");
        if (!File.Exists(current)) return null;
        using var doc = JsonDocument.Parse(File.ReadAllText(current));
        if (!doc.RootElement.TryGetProperty("cycle", out var cycleElement)) return null;
        string? cycle = cycleElement.GetString();
        if (cycle is null || cycle.Length < 4 || cycle.Length > 16) return null;
        foreach (char ch in cycle)
            if (!char.IsLetterOrDigit(ch) && ch != '-') return null;

        string dir = Path.Combine(folder, cycle);
        if (!Directory.Exists(dir)) return null;

        string lockPath = Path.Combine(dir, "entitlement.json");
        if (File.Exists(lockPath))
        {
            if (CycleFreed(dataRoot)) return null;
            using var entitlement = JsonDocument.Parse(File.ReadAllText(lockPath));
            var lockRoot = entitlement.RootElement;
            if (lockRoot.TryGetProperty("sealed", out var sealedElement) && sealedElement.ValueKind == JsonValueKind.True)
            {
                string? packageId = lockRoot.TryGetProperty("packageId", out var packageElement) ? packageElement.GetString() : null;
                return packageId is not null && DataCycleKeys.Has(packageId, dataRoot) ? dir : null;
            }
            string? machine = lockRoot.TryGetProperty("machine", out var machineElement) ? machineElement.GetString() : null;
            if (!string.Equals(machine, VeltevikDataFile.MachineHash(), StringComparison.OrdinalIgnoreCase)) return null;
        }
        return dir;
    }

    /// <summary>Whether the navigation database's seat has been freed on this station.</summary>
    public static bool CycleFreed(string? root = null)
        => ProductSeats.IsFreed(DataWizard.PackKind.NavData, root);

    /// <summary>Plain names of the data scripts.</summary>
    public static readonly HashSet<string> DataScripts = new(StringComparer.OrdinalIgnoreCase)
    {
        "navdata.lua", "airports.lua", "airspace.lua",
    };

    /// <summary>
    /// Paths the instrument zip must not carry, because they are free map data that is
    /// downloaded separately.
    /// </summary>
    public static readonly string[] ExcludedFromInstrumentPackage =
    {
        "lib/map_catalog.lua", "lib/map_catalog.json", "lib/map_sheet.json",
        "resources/map/base_conus.png", "resources/map/base_mn.png",
    };

    /// <summary>
    /// Map files an instrument needs that are NOT in its own pack but are free to
    /// download: the alternative to shipping that data inside the instrument.
    /// </summary>
    public static readonly (string Path, string Description)[] RequiredMap =
    {
        ("lib/map_catalog.lua", "lakes and state lines"),
        ("resources/map/base_conus.png", "land and water sheet"),
    };

    /// <summary>Instrument uuid → its free-map needs, for the notice.</summary>
    public static readonly Dictionary<string, (string Path, string Description)[]> RequiredMapByInstrument =
        new(StringComparer.OrdinalIgnoreCase)
    {
        ["fa42cea3-b9c1-41ee-8be7-69bc76a339e2"] = RequiredMap,
        ["d7dda7ff-ebb2-454e-84da-1568df731397"] = RequiredMap,
    };

    /// <summary>
    /// Fallbacks for instruments whose serial data cannot be changed today, so the notice
    /// still names the right database and map until the data self-describes.
    /// </summary>
    public static readonly Dictionary<string, DataNeeds> DeclaredByInstrument =
        new(StringComparer.OrdinalIgnoreCase)
    {
        ["fa42cea3-b9c1-41ee-8be7-69bc76a339e2"] = new(Cycle: true, Map: true),
        ["99465b16-3b3c-4a0e-9826-924494a418d9"] = new(Cycle: true, Map: false),
        ["171d800a-e811-40b9-ac8c-770bffefa7f2"] = new(Cycle: true, Map: false),
        ["d7dda7ff-ebb2-454e-84da-1568df731397"] = new(Cycle: true, Map: true),
        ["ef62aa25-8166-441e-ba81-82f72cdbfd30"] = new(Cycle: true, Map: false),
        ["76e7801a-5f2d-4a13-9e65-f552229b05ac"] = new(Cycle: true, Map: false),
    };

    /// <summary>
    /// What one instrument needs from the data folder.
    /// </summary>
    public sealed record DataNeeds(bool Cycle, bool Map, bool Obstacles = false, bool Terrain = false)
    {
        /// <summary>
        /// The navigation database is the cycle.
        /// </summary>
        public bool Nav => Cycle;
    }

    public sealed record DataStatus(DataNeeds Needs, string? Cycle, bool CycleReady, bool MapReady, string Text)
    {
        public bool Complete => (!Needs.Cycle || CycleReady) && (!Needs.Map || MapReady);
    }

    private static readonly object NoteGate = new();
    private static readonly Dictionary<string, Noted> NotedByUuid = new(StringComparer.OrdinalIgnoreCase);

    private sealed record Noted(DataNeeds Needs, string PackUuid, string Name, string Product);

    /// <summary>
    /// A notice naming the free map files an instrument needs that neither its data
    /// folder, its packs nor the free map hold. Null when nothing is missing or the
    /// instrument needs no map files.
    /// </summary>
    public static string? MissingMapNotice(string uuid, string dataRoot, bool openedFromPackage, string instrumentRoot, string? root = null)
    {
        if (uuid is null || !RequiredMapByInstrument.TryGetValue(uuid.Trim(), out var needs)) return null;

        // The free map counts as well as the packs beside the data folder.
        var packs = OpenNoticePacks(dataRoot);
        var map = OpenMap(uuid, root);
        if (map is not null) packs.Add(map);
        try
        {
            var missing = new List<string>();
            foreach (var need in needs)
            {
                var rel = need.Path.Replace('/', Path.DirectorySeparatorChar);
                bool onFolder = dataRoot is not null && File.Exists(Path.Combine(dataRoot, rel));
                bool onInstrument = InstrumentFs.Exists(Path.Combine(instrumentRoot, rel));
                bool inAPack = packs.Any(p => p.Contains(need.Path));
                // Files beside the instrument count only when it was opened loose,
                // not from its package.
                if (onFolder || inAPack || (!openedFromPackage && onInstrument)) continue;
                missing.Add(need.Description);
            }
            if (missing.Count == 0) return null;
            return "The moving map needs the " + string.Join(" and ", missing) +
                ". Those files are free map data, not part of the instrument package." +
                " Select Get data (Account menu or a running panel) to download them (once per computer).";
        }
        finally
        {
            foreach (var p in packs) p.Dispose();
        }
    }

    /// <summary>
    /// The packs a missing file can be satisfied from: the pack beside the data folder,
    /// named after it.
    /// </summary>
    private static List<VeltevikDataPack> OpenNoticePacks(string? dataRoot)
    {
        var list = new List<VeltevikDataPack>();
        if (string.IsNullOrEmpty(dataRoot)) return list;

        string trimmed = dataRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string folder = Path.GetFileName(trimmed);
        string? root = Path.GetDirectoryName(trimmed);
        if (string.IsNullOrEmpty(folder) || root is null) return list;

        foreach (var candidate in new[] { folder + ".sisdata" })
        {
            string path = Path.Combine(root, candidate);
            if (!File.Exists(path)) continue;
            var pack = VeltevikDataPack.TryOpen(path);
            if (pack is not null)
                list.Add(pack);
        }

        return list;
    }
}
