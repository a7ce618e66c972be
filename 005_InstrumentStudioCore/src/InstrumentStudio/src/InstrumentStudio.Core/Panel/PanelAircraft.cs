using System.Linq;

namespace InstrumentStudio.Core.Panel;

/// <summary>
/// Panel aircraft pattern names, shared by Panel Library's aircraft tap-choices,
/// the panel-detail Used on lines, and the Start menu's active-panel aircraft
/// checklist so an aircraft can be removed from a rule without opening the
/// advanced JSON editor.
/// </summary>
public static class PanelAircraft
{
    public static bool IsMatchAnything(string pattern)
        => pattern.Trim().Trim('*', '?').Length == 0;

    /// <summary>Short display name for one aircraft pattern: a rule label wins, then the catalog, then a bare choice (but never raw wildcard text).</summary>
    public static string? NameFor(PanelMatch m, string pattern)
    {
        if (IsMatchAnything(pattern)) return null;
        if (!string.IsNullOrWhiteSpace(m.Label)) return m.Label.Trim();
        if (PanelCatalog.Friendly(pattern) is { Length: > 0 } friendly) return friendly;
        var bare = pattern.Trim().Trim('*', '?', ' ');
        return bare.Length == 0 || bare.IndexOfAny(['*', '?', '/', '\\']) >= 0 ? null : bare;
    }

    public static List<string> Names(IEnumerable<PanelMatch> match)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        foreach (var m in match ?? [])
            foreach (var pattern in m.Aircraft)
            {
                if (NameFor(m, pattern) is { } name && seen.Add(name))
                    names.Add(name);
            }
        return names;
    }

    /// <summary>Every distinct friendly aircraft name in the library (for tap choices on Panel Library).</summary>
    public static List<string> Choices(IEnumerable<PanelEntry> entries)
        => entries.SelectMany(e => Names(e.Match)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// True when the panel has an aircraft rule whose label, patterns or friendly
    /// names match the search text (patterns that match anything are skipped).
    /// </summary>
    public static bool Names(PanelMatch m, string text)
    {
        if ((m.Label ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)
            && m.Aircraft.Any(a => !IsMatchAnything(a)))
            return true;
        foreach (var pattern in m.Aircraft)
        {
            if (IsMatchAnything(pattern)) continue;
            if (pattern.Contains(text, StringComparison.OrdinalIgnoreCase))
                return true;
            if (AircraftMatch.Glob(pattern, text))
                return true;
            if (NameFor(m, pattern) is { } name && name.Contains(text, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>Removes one friendly aircraft across every rule in <paramref name="match"/>; drops a rule once it has no aircraft left.</summary>
    public static int Remove(List<PanelMatch> match, string name)
    {
        var removed = 0;
        foreach (var m in match.ToList())
        {
            var before = m.Aircraft.Count;
            m.Aircraft.RemoveAll(a => string.Equals(NameFor(m, a), name, StringComparison.OrdinalIgnoreCase));
            var dropped = before - m.Aircraft.Count;
            removed += dropped;
            if (dropped > 0 && m.Aircraft.Count == 0) match.Remove(m);
        }
        return removed;
    }

    /// <summary>Loads <paramref name="path"/>, removes the aircraft, and saves.</summary>
    public static int RemoveFromFile(string path, string name)
    {
        var doc = PanelDocumentIO.Load(path);
        doc.Match ??= [];
        var removed = Remove(doc.Match, name);
        if (removed > 0) PanelDocumentIO.Save(path, doc);
        return removed;
    }
}
