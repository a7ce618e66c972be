/*
 * Installs the FAA procedure file for X-Plane and builds a navigation database, keeping its state
 * in a JSON settings file under local application data. UpdateAsync scrapes the FAA CIFP page for
 * the newest cycle and returns early if that cycle is already recorded and nav.sqlite exists,
 * unless forced. Otherwise it downloads and extracts the CIFP zip, copies FAACIFP18 into the
 * Custom Data folder by mode, then looks for a NASR zip to build the nav data and airspaces. Every
 * error path, including thrown exceptions, goes through Fail, which records the message and saves
 * the settings.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace InstrumentStudio.Core.Aviation;

/// <summary>
/// Both user choices and the outcome of the last run, persisted as a whole by Save and reread by
/// Load.
/// </summary>
public sealed class FaaCycleSettings
{
    public bool Enabled { get; set; } = true;
    public string Mode { get; set; } = "overlay";     // overlay | replace
    public string CustomDataPath { get; set; } = "";
    public string LastCycle { get; set; } = "";
    public string Effective { get; set; } = "";
    public string Ending { get; set; } = "";
    public string LastError { get; set; } = "";
    public string LastRunUtc { get; set; } = "";
    public int Airports { get; set; }
    public int Navaids { get; set; }
    public int Fixes { get; set; }
    public int Airspaces { get; set; }

    /// <summary>
    /// Every file the service writes, apart from those in the Custom Data folder, lives under this
    /// one root; Work holds downloads and extractions.
    /// </summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SimulationInstruments");
    public static string SettingsFile => Path.Combine(Root, "faa-cycle.json");
    public static string NavDb => Path.Combine(Root, "nav.sqlite");
    public static string NavJson => Path.Combine(Root, "nav.json");
    public static string Work => Path.Combine(Root, "faa-work");

    public static FaaCycleSettings Load()
    {
        // A missing file, unreadable file, bad JSON or a null result all fall back to default
        // settings instead of throwing.
        try { return File.Exists(SettingsFile) ? JsonSerializer.Deserialize<FaaCycleSettings>(File.ReadAllText(SettingsFile)) ?? new() : new(); }
        catch { return new(); }
    }

    public void Save()
    {
        // Creating the root first lets the first save work before any other file exists.
        Directory.CreateDirectory(Root);
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

public sealed class FaaCycleResult
{
    public bool Ok { get; init; }
    /// <summary>
    /// True only when the run was skipped because the cycle was already installed.
    /// </summary>
    public bool Unchanged { get; init; }
    public string Message { get; init; } = "";
    public FaaCycleSettings Settings { get; init; } = new();
}

public sealed class NavBuild
{
    public int Airports { get; init; }
    public int Navaids { get; init; }
    public int Fixes { get; init; }
}

public sealed class FaaCycleService
{
    /// <summary>
    /// One shared client for every request; the long timeout leaves room for large zip downloads.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(8) };
    private sealed record CifpIndex(string Cycle, string Url, string Effective, string Ending);

    public async Task<FaaCycleResult> UpdateAsync(FaaCycleSettings settings, bool force, CancellationToken cancel = default)
    {
        // Cleared up front, so a successful run leaves no stale error behind.
        settings.LastError = "";
        try
        {
            if (string.IsNullOrWhiteSpace(settings.CustomDataPath))
                return Fail(settings, "Set the X-Plane Custom Data folder first.");
            Directory.CreateDirectory(settings.CustomDataPath);
            Directory.CreateDirectory(FaaCycleSettings.Work);

            CifpIndex? cifp = await FindCifpAsync(cancel).ConfigureAwait(false);
            if (cifp is null) return Fail(settings, "Could not find the current FAA CIFP download.");

            // Both conditions must hold: if nav.sqlite is absent, for example because no NASR data
            // was ever built, the full install runs again even for the same cycle.
            if (!force && string.Equals(settings.LastCycle, cifp.Cycle, StringComparison.Ordinal) && File.Exists(FaaCycleSettings.NavDb))
            {
                settings.LastRunUtc = DateTimeOffset.UtcNow.ToString("o");
                settings.Save();
                return new() { Ok = true, Unchanged = true, Message = $"US cycle {cifp.Cycle} is already installed ({settings.Effective}).", Settings = settings };
            }

            string cifpZip = Path.Combine(FaaCycleSettings.Work, "CIFP_" + cifp.Cycle + ".zip");
            await DownloadAsync(cifp.Url, cifpZip, cancel).ConfigureAwait(false);
            string cifpExtract = Path.Combine(FaaCycleSettings.Work, "cifp");
            // Extract wipes the folder first, so files from an earlier cycle cannot be picked up
            // below.
            Extract(cifpZip, cifpExtract);
            // Takes the first file named exactly FAACIFP18 at any depth, since the zip's folder
            // layout is not fixed.
            string? faaFile = Directory.EnumerateFiles(cifpExtract, "FAACIFP18", SearchOption.AllDirectories).FirstOrDefault();
            if (faaFile is null) return Fail(settings, "CIFP zip did not contain FAACIFP18.");
            WriteXPlane(settings, faaFile);

            // Kept when no NASR link turns up, so the install still counts as a success with
            // procedures only.
            string nasrNote = "NASR not found; procedures only.";
            string? nasrUrl = await FindNasrAsync(cifp.Effective, cancel).ConfigureAwait(false);
            if (nasrUrl is not null)
            {
                string nasrZip = Path.Combine(FaaCycleSettings.Work, "nasr.zip");
                await DownloadAsync(nasrUrl, nasrZip, cancel).ConfigureAwait(false);
                string nasrExtract = Path.Combine(FaaCycleSettings.Work, "nasr");
                Extract(nasrZip, nasrExtract);
                NavBuild nav = NavDatabaseWriter.Build(nasrExtract, FaaCycleSettings.NavDb, FaaCycleSettings.NavJson);
                settings.Airports = nav.Airports;
                settings.Navaids = nav.Navaids;
                settings.Fixes = nav.Fixes;
                settings.Airspaces = OpenAirWriter.Write(nasrExtract, Path.Combine(settings.CustomDataPath, "airspaces"));
                nasrNote = $"{nav.Airports} airports, {nav.Navaids} navaids, {nav.Fixes} fixes, {settings.Airspaces} airspaces.";
            }

            // The cycle fields change only after every step has worked; if anything throws first,
            // the old LastCycle stays and the next run tries again.
            settings.LastCycle = cifp.Cycle;
            settings.Effective = cifp.Effective;
            settings.Ending = cifp.Ending;
            settings.LastRunUtc = DateTimeOffset.UtcNow.ToString("o");
            settings.Save();
            string mode = settings.Mode == "replace" ? "US-only replace (earth_424.dat)" : "overlay (FAACIFP18)";
            return new() { Ok = true, Message = $"Installed FAA cycle {cifp.Cycle} ({cifp.Effective} to {cifp.Ending}), {mode}. {nasrNote}", Settings = settings };
        }
        catch (Exception ex) { return Fail(settings, ex.Message); }
    }

    private static FaaCycleResult Fail(FaaCycleSettings settings, string message)
    {
        settings.LastError = message;
        settings.LastRunUtc = DateTimeOffset.UtcNow.ToString("o");
        // Fail is also reached from the catch block, so a failing save is swallowed to keep the
        // original message.
        try { settings.Save(); } catch { }
        return new() { Ok = false, Message = message, Settings = settings };
    }

    /// <summary>
    /// Exactly one of the two files is left in place: any Mode other than "replace" (in any letter
    /// case) means overlay, and the file for the other mode is deleted.
    /// </summary>
    private static void WriteXPlane(FaaCycleSettings settings, string faaFile)
    {
        if (string.Equals(settings.Mode, "replace", StringComparison.OrdinalIgnoreCase))
        {
            string target = Path.Combine(settings.CustomDataPath, "earth_424.dat");
            File.Copy(faaFile, target, true);
            string overlay = Path.Combine(settings.CustomDataPath, "FAACIFP18");
            if (File.Exists(overlay)) File.Delete(overlay);
        }
        else
        {
            File.Copy(faaFile, Path.Combine(settings.CustomDataPath, "FAACIFP18"), true);
            string replace = Path.Combine(settings.CustomDataPath, "earth_424.dat");
            if (File.Exists(replace)) File.Delete(replace);
        }
    }

    private static async Task<CifpIndex?> FindCifpAsync(CancellationToken cancel)
    {
        string html = await Http.GetStringAsync("https://www.faa.gov/air_traffic/flight_info/aeronav/digital_products/cifp/download/", cancel).ConfigureAwait(false);
        // The last CIFP_nnnnnn.zip name on the page is taken as the current cycle.
        MatchCollection matches = Regex.Matches(html, @"CIFP_(\d{6})\.zip", RegexOptions.IgnoreCase);
        if (matches.Count == 0) return null;
        string cycle = matches[^1].Groups[1].Value;
        string url = "https://aeronav.faa.gov/Upload_313-d/cifp/CIFP_" + cycle + ".zip";
        Match? direct = Regex.Match(html, @"https?://[^""']+CIFP_" + cycle + @"\.zip", RegexOptions.IgnoreCase);
        // An absolute link found on the page takes precedence over the built fallback URL.
        if (direct.Success) url = direct.Value;
        MatchCollection dates = Regex.Matches(html, @"(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)\s+\d{1,2},\s+\d{4}");
        // With two or more date strings, the last two become effective and ending; with one, it is
        // the effective date and ending is empty; with none, the cycle number stands in as the
        // effective text.
        return new CifpIndex(cycle, url, dates.Count > 1 ? dates[^2].Value : dates.Count > 0 ? dates[0].Value : cycle, dates.Count > 1 ? dates[^1].Value : "");
    }

    private static async Task<string?> FindNasrAsync(string effective, CancellationToken cancel)
    {
        var candidates = new List<string>();
        // Guessed URLs come first only when the effective text parses as a date, which fails when
        // it fell back to the cycle number.
        if (DateTime.TryParse(effective, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
        {
            string iso = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            candidates.Add($"https://nfdc.faa.gov/webContent/28DaySub/28DaySubscription_Effective_{iso}.zip");
            candidates.Add($"https://nfdc.faa.gov/webContent/28DaySub/extra/{iso}_CSV.zip");
        }
        try
        {
            string html = await Http.GetStringAsync("https://www.faa.gov/air_traffic/flight_info/aeronav/aero_data/NASR_Subscription/", cancel).ConfigureAwait(false);
            foreach (Match m in Regex.Matches(html, @"https?://[^""']+\.zip", RegexOptions.IgnoreCase)) candidates.Add(m.Value);
        }
        catch { }
        foreach (string url in candidates.Distinct())
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Head, url);
                using var resp = await Http.SendAsync(req, cancel).ConfigureAwait(false);
                // A HEAD request probes each distinct candidate in order, and the first success
                // wins.
                if (resp.IsSuccessStatusCode) return url;
            }
            catch { }
        }
        // If no probe succeeds, the first candidate is still returned, so a failed download ends
        // in UpdateAsync's catch; null only when there were no candidates.
        return candidates.FirstOrDefault();
    }

    private static async Task DownloadAsync(string url, string dest, CancellationToken cancel)
    {
        await using Stream input = await Http.GetStreamAsync(url, cancel).ConfigureAwait(false);
        // File.Create truncates an existing file, so a rerun replaces an older download of the
        // same name.
        await using Stream output = File.Create(dest);
        await input.CopyToAsync(output, cancel).ConfigureAwait(false);
    }

    private static void Extract(string zip, string dest)
    {
        // ZipFile.ExtractToDirectory throws on files that already exist, so the folder is deleted
        // and recreated first.
        if (Directory.Exists(dest)) Directory.Delete(dest, true);
        Directory.CreateDirectory(dest);
        ZipFile.ExtractToDirectory(zip, dest);
    }
}
