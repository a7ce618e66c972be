namespace InstrumentStudio.Core.Panel;

/// <summary>
/// The aircraft the simulators report as loaded, and how a panel's aircraft rules match it. A rule
/// names a sim by code ("xpl", "fs2024", "fs2020", "fs", or "*" for any) and aircraft patterns: each
/// pattern is matched against the ICAO code, the title, the model, the .acf/.cfg path and its file or
/// folder name. * stands for any characters, ? for one, and case does not matter. A rule with no
/// aircraft matches any aircraft on its sim.
/// </summary>
public static class AircraftMatch
{
    private static readonly object Gate = new();
    private static LoadedAircraft? _current;

    /// <summary>The aircraft reported last, or null before any.</summary>
    public static LoadedAircraft? Current
    {
        get { lock (Gate) return _current; }
    }

    /// <summary>Raised when a report brings an aircraft other than the current one. It may come from a background thread.</summary>
    public static event Action<LoadedAircraft>? Loaded;

    /// <summary>A simulator reports its loaded aircraft. It becomes <see cref="Current"/>; a change raises <see cref="Loaded"/>.</summary>
    public static void Report(LoadedAircraft aircraft)
    {
        lock (Gate)
        {
            if (aircraft == _current) return;
            _current = aircraft;
        }
        Loaded?.Invoke(aircraft);
    }

    /// <summary>The rule code for a sim's name: "X-Plane" is "xpl", "MSFS 2024" "fs2024", "MSFS 2020" "fs2020", another MSFS "fs", and "Any" or blank "*". A code passes through.</summary>
    public static string SimCodeFromName(string? name)
    {
        var n = (name ?? "").Trim().ToLowerInvariant();
        if (n.Length == 0 || n == "any" || n == "*") return "*";
        if (n is "xpl" or "fs" or "fs2020" or "fs2024") return n;
        if (n.Contains("x-plane") || n.Contains("xplane")) return "xpl";
        if (n.Contains("msfs") || n.Contains("flight simulator") || n.StartsWith("fs"))
            return n.Contains("2024") ? "fs2024" : n.Contains("2020") ? "fs2020" : "fs";
        return n;
    }

    /// <summary>The sim's name for a rule code: the reverse of <see cref="SimCodeFromName"/>; "*" or blank is "Any".</summary>
    public static string SimNameFromCode(string? code) => (code ?? "").Trim().ToLowerInvariant() switch
    {
        "" or "*" => "Any",
        "xpl" => "X-Plane",
        "fs2024" => "MSFS 2024",
        "fs2020" => "MSFS 2020",
        "fs" => "MSFS",
        _ => code!.Trim()
    };

    /// <summary>The globs of a legacy auto-launch rule: comma-separated, trimmed, blanks dropped.</summary>
    public static List<string> GlobsFromLegacy(string? rule) =>
        (rule ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>A legacy auto-launch rule against the loaded aircraft: any of its globs matches the ICAO code or the name. An empty rule matches nothing.</summary>
    public static bool LegacyRule(string? rule, string? icao, string? name) =>
        GlobsFromLegacy(rule).Any(g => Glob(g, icao ?? "") || Glob(g, name ?? ""));

    /// <summary>Whether <paramref name="text"/> as a whole fits <paramref name="pattern"/> (* any characters, ? one), ignoring case.</summary>
    public static bool Glob(string? pattern, string? text)
    {
        var p = (pattern ?? "").Trim();
        var t = (text ?? "").Trim();
        if (p.Length == 0 || t.Length == 0) return false;
        int pi = 0, ti = 0, star = -1, mark = 0;
        while (ti < t.Length)
        {
            if (pi < p.Length && (p[pi] == '?' || char.ToUpperInvariant(p[pi]) == char.ToUpperInvariant(t[ti])))
            {
                pi++; ti++;
            }
            else if (pi < p.Length && p[pi] == '*')
            {
                star = pi++; mark = ti;
            }
            else if (star >= 0)
            {
                pi = star + 1; ti = ++mark;
            }
            else return false;
        }
        while (pi < p.Length && p[pi] == '*') pi++;
        return pi == p.Length;
    }

    /// <summary>Whether one of the panel's rules matches the aircraft.</summary>
    public static bool PanelMatches(PanelDocument doc, LoadedAircraft aircraft) => Specificity(doc, aircraft) >= 0;

    /// <summary>
    /// How closely the panel's best matching rule names the aircraft, -1 when none matches: the letters a
    /// pattern spells out (wildcards not counted) twice over, plus one when the rule names the sim.
    /// </summary>
    public static int Specificity(PanelDocument doc, LoadedAircraft aircraft)
    {
        var best = -1;
        var sim = aircraft.SimCode;
        var texts = Texts(aircraft);
        foreach (var rule in doc.Match ?? [])
        {
            if (!SimHits(rule.Sim, sim)) continue;
            var simScore = SimCodeFromName(rule.Sim) == "*" ? 0 : 1;
            if (rule.Aircraft.Count == 0)
            {
                best = Math.Max(best, simScore);
                continue;
            }
            foreach (var pattern in rule.Aircraft)
            {
                if (!texts.Any(t => Glob(pattern, t))) continue;
                var literal = pattern.Trim().Count(c => c != '*' && c != '?');
                best = Math.Max(best, literal * 2 + simScore);
            }
        }
        return best;
    }

    /// <summary>A rule's sim against the loaded sim's code: "*" takes any, "fs" takes either MSFS edition and an edition takes "fs".</summary>
    private static bool SimHits(string? ruleSim, string sim)
    {
        var m = SimCodeFromName(ruleSim);
        if (m == "*" || m == sim) return true;
        return m == "fs" && sim.StartsWith("fs") || sim == "fs" && m.StartsWith("fs");
    }

    private static List<string> Texts(LoadedAircraft a)
    {
        var list = new List<string> { a.Icao, a.Title, a.Model, a.Path };
        var path = (a.Path ?? "").Replace('\\', '/').TrimEnd('/');
        if (path.Length > 0)
        {
            list.Add(System.IO.Path.GetFileName(path));
            list.Add(System.IO.Path.GetFileNameWithoutExtension(path));
            list.Add(System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path) ?? ""));
        }
        return list.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
    }
}
