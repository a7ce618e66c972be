using System.IO;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// One panel file, read for the library list. Path and header only - the
/// instruments themselves stay on disk. The thumbnail is the sibling PNG,
/// read by the caller.
/// </summary>
public sealed record PanelEntry(
    string Path,
    string Name,
    string Uuid,
    string? CopiedFrom,
    string Author,
    string Description,
    IReadOnlyList<PanelMatch> Match,
    int Instruments,
    DateTime Modified)
{
    /// <summary>The sibling image, whether it exists or not.</summary>
    public string ThumbnailPath => PanelCatalog.ThumbnailFor(Path);
    public bool HasThumbnail => File.Exists(ThumbnailPath);

    /// <summary>Friendly aircraft for the detail line; a rule without aircraft shows as "any aircraft".</summary>
    public IReadOnlyList<string> UsedOn => PanelCatalog.UsedOn(Match);

    /// <summary>
    /// The panel's saved Start menu Auto-launch checkbox state. Null when none was saved.
    /// </summary>
    public bool? AutoLaunch { get; init; }
}

/// <summary>
/// Scans a panel folder and turns each file into a library entry. Unreadable
/// files are skipped rather than shown as broken rows - a half-written or
/// foreign file must not take the whole library down with it.
/// </summary>
public static class PanelCatalog
{
    /// <summary>The thumbnail that sits beside a panel file.</summary>
    public static string ThumbnailFor(string panelPath) =>
        Path.ChangeExtension(panelPath, ".thumb.png");

    public static List<PanelEntry> List(string folder)
    {
        var entries = new List<PanelEntry>();
        if (!Directory.Exists(folder)) return entries;
        foreach (var path in Directory.EnumerateFiles(folder, "*.sispanel"))
            if (Read(path) is { } entry) entries.Add(entry);
        return entries.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static PanelEntry? Read(string path)
    {
        try
        {
            var doc = PanelDocumentIO.Load(path);
            var name = string.IsNullOrWhiteSpace(doc.Name) ? System.IO.Path.GetFileNameWithoutExtension(path) : doc.Name;
            return new PanelEntry(path, name, doc.Uuid, doc.CopiedFrom, doc.Author ?? "", doc.Description ?? "",
                doc.Match ?? [], doc.Instruments.Count, File.GetLastWriteTime(path)) { AutoLaunch = doc.AutoLaunch };
        }
        catch { return null; }
    }

    /// <summary>
    /// The sim menu's choices: "Any", then the name of each sim the library's
    /// rules name, in menu order.
    /// </summary>
    public static List<string> SimChoices(IEnumerable<PanelEntry> entries)
    {
        var codes = entries.SelectMany(e => e.Match)
            .Select(m => (m.Sim ?? "*").ToLowerInvariant())
            .Where(s => s != "*")
            .ToHashSet();
        string[] menuOrder = ["xpl", "fs2024", "fs2020", "fs"];
        return ["Any", .. menuOrder.Where(codes.Contains).Select(AircraftMatch.SimNameFromCode)];
    }

    /// <summary>
    /// Works the panel library window's text box, sim menu, and aircraft combo:
    /// the text matches name or description, the sim keeps panels with a rule for
    /// it, and the aircraft must be named by one of those rules. Text is trimmed
    /// and letter case is ignored; an empty field does not filter.
    /// </summary>
    public static List<PanelEntry> Filter(IEnumerable<PanelEntry> entries, string search, string? sim, string aircraft)
    {
        var code = AircraftMatch.SimCodeFromName(string.IsNullOrWhiteSpace(sim) ? "Any" : sim!);
        search = search?.Trim();
        aircraft = aircraft?.Trim();
        return entries.Where(e =>
        {
            if (!string.IsNullOrEmpty(search)
                && !e.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                && !e.Description.Contains(search, StringComparison.OrdinalIgnoreCase))
                return false;
            var rules = e.Match.Where(m => code == "*" || SimHits(m.Sim, code)).ToList();
            if (code != "*" && rules.Count == 0) return false;
            // Choices are friendly names or raw tails - match either.
            if (!string.IsNullOrEmpty(aircraft) && !rules.Any(m => PanelAircraft.Names(m, aircraft)))
                return false;
            return true;
        }).ToList();
    }

    /// <summary>Matches Engine: fs matches fs20xx; xpl matches xplane rules.</summary>
    private static bool SimHits(string? matchSim, string code)
    {
        var m = (matchSim ?? "*").ToLowerInvariant();
        if (m == "*" || m == code) return true;
        return m == "fs" && code.StartsWith("fs") || code == "fs" && m.StartsWith("fs");
    }

    /// <summary>
    /// Compact-view label: the panel name is the headline, followed by the other
    /// details on their own lines - the description, the first Used on line, and,
    /// when an aircraft rule exists, the auto-start status. The saved checkbox
    /// state wins; with none saved, whether the panel is watched decides.
    /// </summary>
    public static string CompactDescription(string name, string description, IReadOnlyList<string> usedOn,
        bool? autoLaunch = null, IReadOnlyList<PanelMatch>? match = null, bool watched = false)
    {
        var lines = new List<string> { name };
        if (!string.IsNullOrWhiteSpace(description)) lines.Add(description.Trim());
        if (usedOn.Count > 0) lines.Add("Used on: " + usedOn[0].Trim() + (usedOn.Count > 1 ? $" (+{usedOn.Count - 1} more)" : ""));
        if (match?.Count(m => m.Aircraft.Count > 0) > 0)
            lines.Add(autoLaunch == false ? "Auto-start off" : watched ? "Auto-starts" : "Auto-starts (not saved in Auto-launch yet)");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Read-only auto-launch rows for the library details pane - only "Auto-launch: on. ..." (with each
    /// used-on line), "Auto-launch: off ..." (rules kept), or "Auto-launch: not set up". No checkbox - the
    /// Start menu owns that.
    /// </summary>
    public static List<string> AutoLaunchLines(bool? autoLaunch, IReadOnlyList<PanelMatch> match,
        bool watched, bool startWithWindows)
    {
        var rules = match?.Count(m => m.Aircraft.Count > 0) ?? 0;
        var lines = new List<string>();
        if (rules == 0)
        {
            lines.Add("Auto-launch: not set up");
            return lines;
        }
        if (autoLaunch == false)
        {
            lines.Add($"Auto-launch: off ({rules} rule{(rules == 1 ? "" : "s")} kept)");
            return lines;
        }
        lines.Add("Auto-launch: on. Starts automatically when a matching aircraft loads:");
        foreach (var use in UsedOn(match!)) lines.Add("  " + use);
        lines.Add("  Closes again when the aircraft changes to one no rule matches.");
        if (!watched) lines.Add("  Not in the auto-launch list yet: open Auto-launch... and Save.");
        lines.Add("  Helper starts with Windows: " + (startWithWindows ? "yes" : "no"));
        return lines;
    }

    /// <summary>"Where it runs" lines for a panel's aircraft rules (detail pane and the compact description).</summary>
    public static List<string> UsedOn(IEnumerable<PanelMatch> match)
    {
        var used = new List<string>();
        foreach (var m in match ?? [])
        {
            var simName = AircraftMatch.SimNameFromCode(m.Sim);
            simName = simName == "Any" ? "Any sim" : simName;
            if (m.Aircraft.Count == 0)
            {
                used.Add($"{simName} · any aircraft" + (string.IsNullOrWhiteSpace(m.Label) ? "" : $" ({m.Label.Trim()})"));
                continue;
            }
            foreach (var pattern in m.Aircraft)
            {
                var friendly = string.IsNullOrWhiteSpace(m.Label) ? Friendly(pattern) : m.Label.Trim();
                used.Add($"{simName} · {pattern}" + (friendly is { Length: > 0 } && !string.Equals(friendly, pattern, StringComparison.OrdinalIgnoreCase) ? $" ({friendly})" : ""));
            }
        }
        return used;
    }

    /// <summary>
    /// The model an aircraft pattern names, readable: "Aircraft/TBrM TBM 930/SimObjects/Airplanes/TBrM_TBM_930/aircraft.cfg"
    /// is "TBrM_TBM_930". Null for anything with no directory (a bare "*.acf", say) - the detail pane then shows
    /// the pattern itself.
    /// </summary>
    public static string? Friendly(string pattern)
    {
        if (pattern.IndexOfAny(['/', '\\']) < 0) return null;
        var parts = pattern.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim('*', '?', ' ')).Where(p => p.Length > 0).ToList();
        for (var i = parts.Count - 1; i >= 0; i--)
        {
            var part = parts[i];
            if (Path.GetExtension(part).ToLowerInvariant() is ".acf" or ".cfg")
            {
                var named = Path.GetFileNameWithoutExtension(part);
                if (named.Length > 0 && named != "aircraft") return named;
                continue;
            }
            if (part.Equals("Aircraft", StringComparison.OrdinalIgnoreCase)
                || part.Equals("SimObjects", StringComparison.OrdinalIgnoreCase)
                || part.Equals("Airplanes", StringComparison.OrdinalIgnoreCase)
                || part.StartsWith('.')) continue;
            return part;
        }
        return null;
    }
}
