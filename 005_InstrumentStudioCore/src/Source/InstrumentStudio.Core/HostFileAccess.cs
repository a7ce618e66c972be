namespace InstrumentStudio.Core;
//
// Allow-listed, *read-only* file access for the script runtime. The allow-list is the set of
// X-Plane installation roots the host has registered; everything else stays closed.
//
public sealed class HostFileAccess
{
    public List<string> AllowedRoots { get; } = new();

    public void AddXPlaneRoot(string path)
    {
        if (System.IO.Directory.Exists(path))
            AllowedRoots.Add(System.IO.Path.GetFullPath(path));
    }

    /// Finds DataRefs.txt inside any registered root.
    public string? FindDataRefsTxt()
    {
        foreach (string root in AllowedRoots)
        {
            string candidate = System.IO.Path.Combine(root, "Resources", "plugins", "DataRefs.txt");
            if (System.IO.File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// Finds Commands.txt inside any registered root (same convention as DataRefs.txt).
    public string? FindCommandsTxt()
    {
        foreach (string root in AllowedRoots)
        {
            string candidate = System.IO.Path.Combine(root, "Resources", "plugins", "Commands.txt");
            if (System.IO.File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Returns a file's lines, but only when its full path sits under a registered root.
    /// Throws otherwise — there is deliberately no way to read outside the allow-list.
    /// </summary>
    public IEnumerable<string> ReadAllowed(string fullPath)
    {
        string full = System.IO.Path.GetFullPath(fullPath);
        char sep = System.IO.Path.DirectorySeparatorChar;
        if (!AllowedRoots.Any(r => full.StartsWith(r.TrimEnd(sep) + sep, StringComparison.OrdinalIgnoreCase)))
            throw new UnauthorizedAccessException(full);
        return System.IO.File.ReadLines(full);
    }
}
