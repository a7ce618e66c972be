/*
 * Keeps the library folder list and the install folder in one shared JSON file. Load reads that
 * file. If the file is missing, unreadable or lists no folders, Load merges Studio's settings with
 * the Panel's library file. It writes that merged result only when no shared file exists yet. Load
 * and Save share one lock. Writes go to a temporary file that is then moved over the shared file.
 * Folders are deduplicated by Key, which ignores case, slash direction and a trailing separator.
 */
namespace InstrumentStudio.Core.Library;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The library folder locations, in one file both the Panel and Instrument Studio read and
/// write: the binary comes and goes, the list stays.
/// </summary>
public static class SharedLibrary
{
    static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary> Tests point this at a scratch file; production never sets it. </summary>
    public static string? SharedPathOverride { get; set; }
    public static string? StudioSettingsOverride { get; set; }
    public static string? PanelLibraryOverride { get; set; }

    /// <summary>
    /// Each path property returns its override when one is set, else a file under the user's
    /// ApplicationData folder.
    /// </summary>
    public static string SharedPath => SharedPathOverride ?? Path.Combine(AppData, "SimulationInstruments", "library-folders.json");

    /// <summary> Studio's own settings file; read once, for migration. </summary>
    public static string StudioSettingsPath => StudioSettingsOverride ?? Path.Combine(AppData, "SimulationInstruments", "settings.json");

    public static string PanelLibraryPath => PanelLibraryOverride ?? Path.Combine(AppData, "SimulationPanel", "library.json");

    public static string Key(string path)
    {
        string normalized = path.Trim().Replace('/', '\\');
        // The length check keeps a drive root such as "C:\" whole; "C:/Games/" becomes
        // "C:\Games\", then "c:\games".
        if (normalized.Length > 3) normalized = normalized.TrimEnd('\\');
        return normalized.ToLowerInvariant();
    }

    /// <summary>
    /// The first spelling wins: Merge(["C:\Lib"], ["c:/lib/"]) returns ["C:\Lib"]. Null sequences
    /// act as empty, blank entries are dropped, and kept entries lose surrounding spaces and any
    /// trailing slash but keep their case.
    /// </summary>
    public static List<string> Merge(IEnumerable<string> first, IEnumerable<string> second)
    {
        var seen = new HashSet<string>();
        var output = new List<string>();
        foreach (string it in (first ?? Array.Empty<string>()).Concat(second ?? Array.Empty<string>()))
        {
            if (string.IsNullOrWhiteSpace(it)) continue;
            string normalized = it.Trim();
            if (normalized.Length > 3) normalized = normalized.TrimEnd('\\', '/');
            if (seen.Add(Key(normalized))) output.Add(normalized);
        }
        return output;
    }

    /// <summary>
    /// camelCase maps the properties to "folders" and "installFolder" in the JSON; reading and
    /// writing both use these options.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// The lock only orders Load and Save within this process.
    /// </summary>
    static readonly object Gate = new();

    public sealed class Data
    {
        public List<string> Folders { get; set; } = new();
        /// <summary> Studio's drop target for installed downloads. </summary>
        public string? InstallFolder { get; set; }
    }

    public static Data Load()
    {
        lock (Gate)
        {
            var fromFile = TryRead(SharedPath);
            // A file whose folder list is empty is treated like a missing one and falls through to
            // migration.
            if (fromFile?.Folders is { Count: > 0 }) return fromFile;

            var migrated = Migrate();
            // The migrated list is written only when no shared file exists, so an existing but
            // empty or unreadable file is left in place.
            if (migrated.Folders.Count > 0 && !File.Exists(SharedPath)) TryWrite(migrated);
            return migrated;
        }
    }

    public static Data Migrate()
    {
        var studio = ReadStudioRoots();
        var panel = TryReadPanel();
        var result = new Data { Folders = Merge(studio, panel?.Folders), InstallFolder = panel?.InstallFolder };
        // The install folder survives only if its Key matches one of the merged folders; otherwise
        // it is cleared.
        if (result.InstallFolder is string installFolder && !result.Folders.Any(f => Key(f) == Key(installFolder))) result.InstallFolder = null;
        return result;
    }

    public static bool Save(Data data)
    {
        // Merge with null normalizes and deduplicates a copy of the folder list, leaving the
        // caller's Data unchanged.
        lock (Gate) return TryWrite(new Data { Folders = Merge(data.Folders, null), InstallFolder = data.InstallFolder });
    }

    static bool TryWrite(Data d)
    {
        // Any failure, whether creating the folder, writing or moving, returns false instead of
        // throwing.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SharedPath)!);
            // The JSON is fully written to the .tmp file before the move replaces SharedPath, so a
            // failed write leaves SharedPath as it was.
            string temporaryPath = SharedPath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(d, Json));
            File.Move(temporaryPath, SharedPath, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    static Data? TryRead(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), Json);
            if (d is null) return null;
            // Folders are normalized on read, so duplicate entries in the file collapse.
            d.Folders = Merge(d.Folders, null);
            return d;
        }
        catch { return null; }
    }

    static Data? TryReadPanel() => TryRead(PanelLibraryPath);

    static List<string> ReadStudioRoots()
    {
        try
        {
            if (!File.Exists(StudioSettingsPath)) return new();
            if (JsonNode.Parse(File.ReadAllText(StudioSettingsPath)) is not JsonObject o) return new();
            // The plural key is preferred and the singular one is a fallback. A non-string value
            // throws and is caught, giving an empty list.
            string? multi = o["studioLibraryRoots"]?.GetValue<string?>() ?? o["studioLibraryRoot"]?.GetValue<string?>();
            if (string.IsNullOrWhiteSpace(multi)) return new();
            // "C:\A | D:\B||" yields ["C:\A", "D:\B"]; a value without '|' gives a one-item list.
            return multi.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
        catch { return new(); }
    }
}
