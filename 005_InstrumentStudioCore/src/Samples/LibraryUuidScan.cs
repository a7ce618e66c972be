/*
 * Walks each existing folder and collects (uuid, directory) pairs for instrument entries. A
 * directory containing info.xml counts as an entry: its uuid tag is read through Tag, and the walk
 * does not go below it. One case-insensitive set of visited paths is shared across all folders, so
 * overlapping folders report each entry once.
 */
using System.IO;
using static InstrumentStudio.Core.Samples.SampleInstaller;

namespace InstrumentStudio.Core.Samples;

public static class LibraryUuidScan
{
    /// <summary>
    /// Every instrument entry anywhere under the given folders, with its uuid.
    /// </summary>
    public static System.Collections.Generic.List<(string Uuid, string Dir)> Scan(System.Collections.Generic.IEnumerable<string> folders)
    {
        var list = new System.Collections.Generic.List<(string Uuid, string Dir)>();
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            // Blank or missing folders are skipped without error.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) continue;
            Walk(Path.GetFullPath(folder), 0, list, seen);
        }
        return list;
    }

    static void Walk(string dir, int depth, System.Collections.Generic.List<(string, string)> list,
        System.Collections.Generic.HashSet<string> seen)
    {
        // Depth 0 is the given folder, so entries are found up to five levels below it.
        if (depth > 5 || !seen.Add(dir)) return;
        var info = Path.Combine(dir, "info.xml");
        if (File.Exists(info))
        {
            try
            {
                var uuid = Tag(File.ReadAllText(info), "uuid");
                // An empty uuid is skipped, and read errors are swallowed.
                if (uuid.Length > 0) list.Add((uuid, dir));
            }
            catch { }
            return;
        }
        try
        {
            // Directories whose names start with a dot are skipped. An enumeration failure
            // abandons only this branch.
            foreach (var child in Directory.EnumerateDirectories(dir))
                if (!Path.GetFileName(child).StartsWith('.'))
                    Walk(child, depth + 1, list, seen);
        }
        catch { }
    }
}
