namespace InstrumentStudio.Core;

/// <summary>
/// Library folders are one setting, joined by |, because the setting store has no lists.
/// The old single-folder setting is still read as a fallback so existing installs keep seeing theirs.
/// </summary>
public static class LibraryRootList
{
    public static List<string> Parse(string? raw, string? oldSingle, string fallback)
    {
        var roots = (raw ?? (string.IsNullOrEmpty(oldSingle) ? fallback : oldSingle))
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return roots.Count == 0 ? new List<string> { fallback } : roots;
    }

    public static string Format(IEnumerable<string> roots) =>
        string.Join("|", roots.Select(r => r.Trim()).Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
}
