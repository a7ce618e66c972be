using System.Net.Http;

namespace InstrumentStudio.Core.Setup;

/// <summary>
/// Where a Setup list comes from.
///
/// <para>Locally the disk cache is tried first, then the starter lists shipped with the app.
/// The public list is fetched with a short timeout, and a list found there is written to the
/// disk cache, so a second visit costs no network.</para>
/// <para>If every source fails there is simply no list; a failure is never an error.</para>
/// </summary>
public static class SetupListSource
{
    public static string? CacheRootOverride { get; set; }

    public static string PublicUrl(string uuid) =>
        "https://store.cydemex.com/setup/" + Uri.EscapeDataString(uuid.Trim());
    public const string Gns430 = "76e7801a-5f2d-4a13-9e65-f552229b05ac";
    public const string Gns530 = "a6364d09-d055-479b-ba94-7998b70666e4";
    /// <summary>Where sharing submits a list for review.</summary>
    public static string SubmitUrl => "https://store.cydemex.com/setup/submit";
    /// <summary>First hit wins. A network miss never writes the cache.</summary>
    public static SetupList? Local(string uuid)
    {
        if (!SetupText.IsUuid(uuid)) return null;
        return ReadCache(uuid) ?? BundledList(uuid);
    }

    public static bool HasLocal(string uuid) => Local(uuid) is not null;

    /// <summary>Fetch the public list. Null on any failure - the offline phase is the normal
    /// case, not an error. A fetched list is cached for next time.</summary>
    public static async Task<SetupList?> TryFetchAsync(
        string uuid, HttpMessageHandler? handler = null,
        CancellationToken cancel = default)
    {
        if (!SetupText.IsUuid(uuid)) return null;
        try
        {
            using var http = handler is null
                ? new HttpClient { Timeout = TimeSpan.FromSeconds(4) }
                : new HttpClient(handler, disposeHandler: false)
                { Timeout = TimeSpan.FromSeconds(4) };
            using var resp = await http.GetAsync(PublicUrl(uuid), cancel)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            string json = await resp.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            if (!SetupText.TryParse(json, out var list, out _) || list is null) return null;
            // a list for a different instrument is not an answer.
            if (!list.Instrument.Equals(uuid.Trim(), StringComparison.OrdinalIgnoreCase))
                return null;
            WriteCache(list.Instrument, json);
            return list;
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or IOException
                or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    // ---------- local -----------------------------------------------------

    public static string CacheFile(string uuid)
    {
        string root = CacheRootOverride
            ?? Path.Combine(LocalCache.Root, "setup");
        return Path.Combine(root, uuid.Trim().ToLowerInvariant() + ".json");
    }

    private static SetupList? ReadCache(string uuid)
    {
        string f = CacheFile(uuid);
        if (!File.Exists(f)) return null;
        try
        {
            if (!SetupText.TryParse(File.ReadAllText(f), out var l, out _) || l is null)
                return null;
            return l.Instrument.Equals(uuid.Trim(), StringComparison.OrdinalIgnoreCase) ? l : null;
        }
        // an unreadable cache file is a miss, never a failure.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static void WriteCache(string uuid, string json)
    {
        try
        {
            string f = CacheFile(uuid);
            string? dir = Path.GetDirectoryName(f);
            if (dir is not null) Directory.CreateDirectory(dir);
            // write the full replacement beside it, then move it over.
            string tmp = f + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, f, overwrite: true);
        }
        // an unwritable directory must not break a fetch
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Starter Setups shipped with the app, keyed by instrument.</summary>
    private static readonly Dictionary<string, string> Bundled = LoadBundled();

    private static SetupList? BundledList(string uuid) =>
        Bundled.TryGetValue(uuid.Trim(), out string? j)
            && SetupText.TryParse(j, out var l, out _) ? l : null;

    private static Dictionary<string, string> LoadBundled()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var asm = typeof(SetupListSource).Assembly;
        foreach (string name in asm.GetManifestResourceNames())
        {
            if (name.IndexOf(".Setup.Starters.", StringComparison.Ordinal) < 0) continue;
            using var s = asm.GetManifestResourceStream(name);
            if (s is null) continue;
            using var reader = new StreamReader(s);
            string text = reader.ReadToEnd();
            if (SetupText.TryParse(text, out var l, out _) && l is not null)
                map[l.Instrument] = text;
        }
        return map;
    }

    // ---------- props -----------------------------------------------------

    /// <summary>Write Setup entries into the instrument's existing props, never by replacing
    /// them. No-op with nothing to write, so a list with no matching values leaves disk alone.</summary>
    public static void WriteProps(string packagePath, string instrumentId,
                                  IReadOnlyDictionary<string, string> values)
    {
        if (values.Count == 0 || string.IsNullOrWhiteSpace(packagePath)) return;
        bool legacy = File.Exists(packagePath) && !Directory.Exists(packagePath);
        string props = LocalCache.PropsFile(packagePath, packagePath, instrumentId, legacy);
        var existing = LocalCache.ReadProps(props);
        SetupText.ApplyTo(existing, values);
        LocalCache.WriteProps(props, existing);
    }

    public static Dictionary<string, string> ReadProps(string packagePath, string instrumentId)
    {
        if (string.IsNullOrWhiteSpace(packagePath))
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool legacy = File.Exists(packagePath) && !Directory.Exists(packagePath);
        return LocalCache.ReadProps(LocalCache.PropsFile(packagePath, packagePath,
                                                         instrumentId, legacy));
    }
}
