/*
 * Compares two JSON texts and names the property paths that differ, and lists the nearest
 * non-framework callers from the stack; together these explain why a panel document became dirty.
 * A second helper rereads a panel document from disk, resolves its packages against the file's
 * folder and keeps the running document's Display, falling back to the running document when
 * anything throws.
 */
using System.Diagnostics;
using System.Text.Json;
using InstrumentStudio.Core.Panel;

namespace SimulationPanel.Desktop.Views;

/// <summary>
/// Why the document turned dirty: which paths differ, and which code asked.
/// </summary>
internal static class PanelDirtyDiff
{
    public static string Describe(string before, string after)
    {
        try
        {
            // Blank input is parsed as an empty object, so a blank side reports every property of
            // the other side as added or removed.
            using var left = JsonDocument.Parse(string.IsNullOrWhiteSpace(before) ? "{}" : before);
            using var right = JsonDocument.Parse(string.IsNullOrWhiteSpace(after) ? "{}" : after);
            var bits = new List<string>();
            Walk(left.RootElement, right.RootElement, "", bits);
            // "text" means the parsed trees match, so the strings differed only in formatting or
            // property order.
            return bits.Count == 0 ? "text" : string.Join(", ", bits.Take(12));
        }
        catch
        {
            return "unparsed";
        }
    }

    public static string Caller()
    {
        // Skipping two frames drops Caller itself and the method that called it.
        var frames = new StackTrace(2, false).GetFrames() ?? Array.Empty<StackFrame>();
        var seen = new List<string>();
        foreach (var f in frames)
        {
            var method = f.GetMethod();
            var type = method?.DeclaringType;
            if (type == null) continue;
            var full = type.FullName ?? "";
            if (full.StartsWith("System.", StringComparison.Ordinal) ||
                full.StartsWith("Microsoft.", StringComparison.Ordinal) ||
                full.StartsWith("Avalonia.", StringComparison.Ordinal)) continue;
            seen.Add(type.Name + "." + method!.Name);
            if (seen.Count >= 8) break;
        }
        // Nearest caller comes first, joined with " < ", at most eight entries.
        return seen.Count == 0 ? "unknown" : string.Join(" < ", seen);
    }

    private static void Walk(JsonElement left, JsonElement right, string path, List<string> bits)
    {
        // Stops recursing at twelve entries, the same cap Describe applies.
        if (bits.Count >= 12) return;
        if (left.ValueKind != right.ValueKind)
        {
            bits.Add(path.Length == 0 ? "root" : path);
            return;
        }
        if (left.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in left.EnumerateObject())
            {
                names.Add(p.Name);
                var sub = path.Length == 0 ? p.Name : path + "." + p.Name;
                // A property missing on the right is prefixed "-", for example "-grid.size".
                if (!right.TryGetProperty(p.Name, out var other)) { bits.Add("-" + sub); continue; }
                Walk(p.Value, other, sub, bits);
            }
            foreach (var p in right.EnumerateObject())
                if (names.Add(p.Name)) bits.Add("+" + (path.Length == 0 ? p.Name : path + "." + p.Name));
            return;
        }
        if (left.ValueKind == JsonValueKind.Array)
        {
            // Arrays are compared whole by raw text, so any element change reports the array path.
            if (left.GetRawText() != right.GetRawText()) bits.Add(path.Length == 0 ? "array" : path);
            return;
        }
        if (left.GetRawText() != right.GetRawText()) bits.Add(path.Length == 0 ? "value" : path);
    }
}

/// <summary>
/// Reads a document from disk again; when that fails the running copy stands in.
/// </summary>
public static class PanelReload
{
    public static PanelDocument ReadAgain(string path, PanelDocument current)
    {
        if (string.IsNullOrEmpty(path)) return current;
        try
        {
            var doc = PanelDocumentIO.Load(path);
            PanelLauncher.ResolvePackages(doc, System.IO.Path.GetDirectoryName(path) ?? "");
            doc.Display = current.Display;
            return doc;
        }
        catch (Exception ex)
        {
            LaunchTimer.Log("reload: could not read " + path + ", using the running copy: " + ex.Message);
            return current;
        }
    }
}
