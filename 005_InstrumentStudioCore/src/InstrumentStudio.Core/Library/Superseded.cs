namespace InstrumentStudio.Core.Library;

using System.Text.RegularExpressions;
using Panel;

/// <summary>
/// A pointer between old and new instrument UUIDs under "Upgrading instruments" in the wiki.
/// Tolerant readers matter more than strict ones: pointers arrive by hand, mistyped, and sometimes for plain
/// words like "reserved"; the reader guards live here once.
/// Pure policy with no UI.
/// </summary>
public static class Superseded
{
    static readonly Regex UuidRx = new(
        "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$",
        RegexOptions.CultureInvariant);

    /// <summary> True only for a well-formed UUID. </summary>
    public static bool IsUuid(string? s) => s is not null && UuidRx.IsMatch(s.Trim());

    /// <summary>
    /// The pointer's target, normalized to lower case, or empty when the field is not a UUID or pointed at
    /// the manifest's own id: a self pointer would discard the device from every list.
    /// </summary>
    public static string Clean(string? value, string? ownUuid)
    {
        var v = (value ?? "").Trim();
        if (!IsUuid(v)) return "";
        v = v.ToLowerInvariant();
        return string.Equals(v, (ownUuid ?? "").Trim(), StringComparison.OrdinalIgnoreCase) ? "" : v;
    }

    /// <summary>
    /// Shown where the device would have been, so nobody wonders whether their tree is broken.  A named match
    /// goes first: people pattern match on the names in their own library, and a bare UUID is the fallback.
    /// </summary>
    public static string Tip(string target, CatalogItem? found, string note)
    {
        string head = found is not null ? $"Replaced by {found.Name} ({target})" : $"Replaced by {target} (not in your library)";
        return string.IsNullOrWhiteSpace(note) ? head : head + "\n" + note.Trim();
    }

    /// <summary>
    /// Marks every item that points at a replacement, with the replacement found by uuid and a tip.
    /// Accepts a duplicate uuid: a compare copy or a retired device can carry the same id as another one;
    /// an item without a local path gives way to the next one with that id.
    /// </summary>
    public static void Annotate(IReadOnlyCollection<CatalogItem> all)
    {
        var byId = new Dictionary<string, CatalogItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in all) if (!string.IsNullOrEmpty(c.Uuid)) { if (!byId.TryGetValue(c.Uuid, out var ex) || ex.LocalPath is null) byId[c.Uuid] = c; }
        foreach (var c in all)
        {
            if (string.IsNullOrEmpty(c.SupersededBy)) { c.SetSuperseded(null, null); continue; }
            byId.TryGetValue(c.SupersededBy, out var found);
            c.SetSuperseded(found, Tip(c.SupersededBy, found, c.SupersededNote));
        }
    }
}
