using System.Text.Json;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;

namespace SimulationPanel.Desktop;

/// <summary>Sim titles used by the legacy auto-launch rules.</summary>
public static class AutoLaunchSims
{
    public const string Any = "Any";
    public const string Msfs2024 = "MSFS 2024";
    public const string Msfs2020 = "MSFS 2020";
    public const string XPlane = "X-Plane";
    public static readonly string[] All = [Any, Msfs2024, Msfs2020, XPlane];

    /// <summary>A rule's title matching one loaded sim.</summary>
    public static bool SimMatches(string ruleSim, string loadedSim)
    {
        if (string.IsNullOrWhiteSpace(ruleSim) || ruleSim == Any) return loadedSim.Length > 0;
        if (loadedSim == "MSFS")   // any MSFS edition matches either rule title
            return ruleSim is Msfs2024 or Msfs2020;
        return string.Equals(ruleSim, loadedSim, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The one decision the follow loop makes: enabled, sim, then the aircraft globs.</summary>
    public static bool RuleMatches(AutoLaunchRule rule, Loaded now) => rule.Enabled &&
        SimMatches(rule.Sim, now.Sim) && AircraftWatcher.Matches(rule.Aircraft, now.Icao, now.Name);

    /// <summary>MSFS aircraft names are paths into a package; glob against the package folder
    /// (names are user-renamable).</summary>
    public static string MsfsMatchText(string cfgPath)
    {
        var parent = Path.GetDirectoryName(cfgPath.Replace('/', '\\'));
        var package = string.IsNullOrEmpty(parent) ? "" : Path.GetFileName(parent);
        return package.Length > 0 ? package : Path.GetFileNameWithoutExtension(cfgPath);
    }

    /// <summary>The loaded sim and aircraft.</summary>
    public readonly record struct Loaded(string Sim, string Icao, string Name);
}

/// <summary>Per-user auto-launch settings; legacy rules migrate into panel files.</summary>
public sealed class AutoLaunchSettings
{
    /// <summary>True once the pre-PanelDocument rules were migrated into panel files; rules never
    /// arrive back in the settings store.</summary>
    public bool RulesMigrated { get; set; }

    public List<AutoLaunchRule> Rules { get; set; } = [];

    public List<string> Panels { get; set; } = [];

    public bool StartWithWindows { get; set; }
    public bool StartWithWindowsChosen { get; set; }

    public bool FirewallNoticeShown { get; set; }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SimulationPanel");

    // Test seam: production readers always use the real per-user file.
    public static string? FileOverride { get; set; }

    public static string FilePath => FileOverride ?? Path.Combine(Folder, "autolaunch.json");

    public static AutoLaunchSettings Load() => Load(FilePath);

    public static AutoLaunchSettings Load(string path)
    {
        AutoLaunchSettings settings;
        try
        {
            settings = File.Exists(path)
                ? JsonSerializer.Deserialize<AutoLaunchSettings>(File.ReadAllText(path), Json) ?? new()
                : new AutoLaunchSettings();
        }
        catch   // corrupt/unreadable: fall back to defaults, do not break the app
        {
            return new AutoLaunchSettings();
        }
        if (!settings.RulesMigrated && settings.Rules.Count > 0)
        {
            try { settings.MigrateRules(path); }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("auto-launch migration: " + ex.Message);
            }
        }
        return settings;
    }

    public void Save() => Save(FilePath);

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }

    public static string BackupPath(string path) => path + ".before-0.1.64.bak";

    /// <summary>One-time: copies autolaunch.json to the backup path first, then merges each
    /// rule's sim+aircraft into the panel's own match, enables AutoLaunch, removes it from
    /// settings, and sets RulesMigrated. Backup or any panel write failing stops the migration
    /// before anything is lost; a panel file the user deleted is skipped.</summary>
    public void MigrateRules(string path)
    {
        if (File.Exists(path) && !File.Exists(BackupPath(path)))
            File.Copy(path, BackupPath(path));
        foreach (var g in Rules.Where(r => r.Panel.Length > 0).GroupBy(r => Path.GetFullPath(r.Panel), StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(g.Key)) continue;   // panel file deleted: skip
            var document = PanelDocumentIO.Load(g.Key);
            document.Match ??= [];
            foreach (var rule in g)
            {
                var sim = AircraftMatch.SimCodeFromName(string.IsNullOrWhiteSpace(rule.Sim) ? AutoLaunchSims.XPlane : rule.Sim);
                var globs = AircraftMatch.GlobsFromLegacy(rule.Aircraft);
                if (globs.Count == 0) continue;   // empty rule was never a match
                var existing = document.Match.FirstOrDefault(m =>
                    string.Equals(m.Sim, sim, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                    document.Match.Add(new PanelMatch { Sim = sim, Aircraft = globs });
                else
                    foreach (var glob in globs)
                        if (!existing.Aircraft.Contains(glob, StringComparer.OrdinalIgnoreCase))
                            existing.Aircraft.Add(glob);
            }
            // Panel-saved default wins: enable only, never disable what the user set in the panel.
            document.AutoLaunch = g.Any(r => r.Enabled) ? true : document.AutoLaunch ?? false;
            PanelDocumentIO.Save(g.Key, document);
            if (!Panels.Contains(g.Key, StringComparer.OrdinalIgnoreCase))
                Panels.Add(g.Key);
        }
        Rules.Clear();
        RulesMigrated = true;
        Save(path);
    }

    public static LoadedAircraft ToAircraft(AutoLaunchSims.Loaded n) =>
        n.Sim == "X-Plane"
            ? new LoadedAircraft(n.Sim, n.Name, n.Icao, "", "")
            : new LoadedAircraft(n.Sim, AutoLaunchSims.MsfsMatchText(n.Name), n.Icao, "", n.Name);
}

/// <summary>Legacy auto-launch rule. Existing settings still migrate.</summary>
public sealed class AutoLaunchRule
{
    public string Panel { get; set; } = "";
    public string Aircraft { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Sim { get; set; } = AutoLaunchSims.XPlane;
}
