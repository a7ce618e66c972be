using System.Collections.Concurrent;

namespace InstrumentStudio.Core;

/// <summary>
/// Instrument folders that live only in memory: a sealed package's decrypted files are mounted
/// under a folder path that never exists on disk, and <see cref="InstrumentFs"/> reads them from
/// here. Unmounting lets the bytes go.
/// </summary>
public static class MemoryFolders
{
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, byte[]>> Mounts =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Mount <paramref name="files"/> (relative name → bytes) and return the folder they answer under.</summary>
    public static string Mount(IReadOnlyDictionary<string, byte[]> files, string source)
    {
        var root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "veltevik-memory",
            Path.GetFileNameWithoutExtension(source) + "-" + Guid.NewGuid().ToString("N")));
        var table = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, data) in files)
            table[Key(name)] = data;
        Mounts[root] = table;
        return root;
    }

    /// <summary>Whether <paramref name="path"/> is a mounted folder or lies inside one.</summary>
    public static bool IsMemory(string? path) => Find(path, out _, out _);

    /// <summary>Let a mount go; false when <paramref name="dir"/> was not one.</summary>
    public static bool Unmount(string dir)
    {
        if (string.IsNullOrEmpty(dir)) return false;
        try { return Mounts.TryRemove(Path.GetFullPath(dir), out _); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    /// <summary>The bytes of a mounted file, or null when the path is not a file in a mount.</summary>
    public static byte[]? Read(string path) =>
        Find(path, out var files, out var rel) && files.TryGetValue(rel, out var data) ? data : null;

    /// <summary>The relative names of a mount's files under <paramref name="dir"/>, as full paths.</summary>
    internal static IEnumerable<string>? Files(string dir, bool recursive)
    {
        if (!Find(dir, out var files, out var rel)) return null;
        string prefix = rel.Length == 0 ? "" : rel + "/";
        string root = Path.GetFullPath(dir);
        return files.Keys
            .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && (recursive || k.IndexOf('/', prefix.Length) < 0))
            .Select(k => Path.Combine(root, k[prefix.Length..].Replace('/', Path.DirectorySeparatorChar)))
            .ToList();
    }

    /// <summary>Whether <paramref name="dir"/> is a mount or a folder inside one that holds files.</summary>
    internal static bool IsFolder(string dir)
    {
        if (!Find(dir, out var files, out var rel)) return false;
        return rel.Length == 0 || files.Keys.Any(k => k.StartsWith(rel + "/", StringComparison.OrdinalIgnoreCase));
    }

    private static bool Find(string? path, out IReadOnlyDictionary<string, byte[]> files, out string rel)
    {
        files = null!;
        rel = "";
        if (string.IsNullOrEmpty(path) || Mounts.IsEmpty) return false;
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        foreach (var (root, table) in Mounts)
        {
            if (full.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                files = table;
                return true;
            }
            if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                files = table;
                rel = Key(full[(root.Length + 1)..]);
                return true;
            }
        }
        return false;
    }

    private static string Key(string name) => name.Replace('\\', '/').Trim('/');
}
