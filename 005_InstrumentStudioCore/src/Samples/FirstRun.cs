/*
 * Decides whether the first-run screen appears and records what the user picked on it. ShouldShow
 * shows the screen when the environment variable forces it, or when neither the shared library
 * file nor the first-run record exists. Complete runs in a fixed order: it creates the chosen
 * folder, merges it into the shared library data and saves that, then writes the record file. Load
 * reads the record back; the sample and premium flags fall back to true when it is missing or
 * unreadable.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace InstrumentStudio.Core.Samples;

/// <summary>
/// On first launch, choose an Instruments folder and optionally install the samples
/// and premium instruments shipped with the app.
/// </summary>
public static class FirstRun
{
    public const string ForceVariable = "VELTEVIK_FIRST_RUN";

    public static string? RecordPathOverride { get; set; }

    /// <summary>
    /// Read on every access, so setting RecordPathOverride redirects Load, ShouldShow and Complete
    /// straight away.
    /// </summary>
    public static string RecordPath =>
        RecordPathOverride ?? Path.Combine(SampleInstaller.LocalRoot(), "first-run.json");

    /// <summary>VELTEVIK_FIRST_RUN=1 forces the screen even when a folder is already set, for previewing it.</summary>
    public static bool Forced(System.Func<string, string?>? env = null)
    {
        var get = env ?? System.Environment.GetEnvironmentVariable;
        var value = get(ForceVariable);
        // Only these four exact spellings count, so "yes" or " 1" do not force the screen.
        return value == "1" || value == "true" || value == "TRUE" || value == "True";
    }

    /// <summary>
    /// Either file on its own is enough to suppress the screen.
    /// </summary>
    public static bool ShouldShow(System.Func<string, string?>? env = null)
        => Forced(env) || (!File.Exists(Library.SharedLibrary.SharedPath) && !File.Exists(RecordPath));

    public static FirstRunRecord? Load()
    {
        try
        {
            return File.Exists(RecordPath)
                ? JsonSerializer.Deserialize<FirstRunRecord>(File.ReadAllText(RecordPath), SampleManifest.Json)
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// With no usable record this returns true, so samples install by default.
    /// </summary>
    public static bool SamplesEnabled() => Load()?.InstallSamples ?? true;

    public static bool PremiumEnabled() => Load()?.InstallPremium ?? true;

    /// <summary>
    /// Warn if the folder sits under a cloud-synced location. Detection is best-effort.
    /// </summary>
    public static string? CloudWarning(string folder)
    {
        var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        var full = Path.GetFullPath(folder);
        // The match is a case-insensitive prefix test against home\Documents and home\Desktop.
        // Outside those folders, the existence check handed to IsCloudSynced always answers false.
        var inDocs = new[] { "Documents", "Desktop" }.Any(d =>
            full.StartsWith(Path.Combine(home, d), System.StringComparison.OrdinalIgnoreCase));
        if (!UserFolders.IsCloudSynced(UserFolders.Current, home, folder,
                p => inDocs && Directory.Exists(p)))
            return null;
        return "This folder is synced by a cloud service (OneDrive, iCloud, Dropbox or Google Drive). "
             + "Syncing can lock or duplicate instrument files while they are open. "
             + "A local folder is recommended.";
    }

    public static void Complete(string folder, bool installSamples, bool installPremium = true)
    {
        // Whitespace is trimmed before the path is resolved, and a relative path resolves against
        // the current directory.
        var path = Path.GetFullPath(folder.Trim());
        Directory.CreateDirectory(path);

        // The choice lands in the shared library record, alongside its folder list.
        var data = File.Exists(Library.SharedLibrary.SharedPath)
            ? Library.SharedLibrary.Load()
            : new Library.SharedLibrary.Data();
        data.Folders = Library.SharedLibrary.Merge(new[] { path }, data.Folders);
        data.InstallFolder = path;
        // A failed save throws before the record is written, so no record is left for this
        // attempt.
        if (!Library.SharedLibrary.Save(data))
            throw new IOException($"Could not write {Library.SharedLibrary.SharedPath}");

        // The record's directory may not exist yet, and WriteAllText needs it.
        Directory.CreateDirectory(Path.GetDirectoryName(RecordPath)!);
        File.WriteAllText(RecordPath, JsonSerializer.Serialize(new FirstRunRecord
        {
            CompletedUtc = System.DateTime.UtcNow,
            InstrumentsFolder = path,
            InstallSamples = installSamples,
            InstallPremium = installPremium,
        }, SampleManifest.Json));
    }
}
