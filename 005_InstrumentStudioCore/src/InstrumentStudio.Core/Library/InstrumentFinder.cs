namespace InstrumentStudio.Core.Library;

/// <summary>
/// One folder found by InstrumentFinder: the instrument folders and packages directly in it.
/// </summary>
public sealed record FoundGroup(string Folder, int Instruments, int Packages, bool InCloud, bool InArchive)
{
    public int Total => Instruments + Packages;
}

/// <summary>
/// Searches this computer for folders that hold instruments (a folder with an info.xml)
/// or instrument packages (.siff, .sisx), so they can be added as library folders.
/// </summary>
public static class InstrumentFinder
{
    private static readonly string[] PackageExtensions = { ".siff", ".sisx" };

    /// <summary>Where a search of this computer starts: the home folder and the other fixed drives.</summary>
    public static IReadOnlyList<string> DefaultRoots()
    {
        var roots = new List<string>();
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(home) && Directory.Exists(home)) roots.Add(home);
        if (OperatingSystem.IsWindows())
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType == DriveType.Fixed && drive.IsReady
                        && !roots.Any(r => PackageLibrary.IsInside(r, drive.RootDirectory.FullName)))
                        roots.Add(drive.RootDirectory.FullName);
                }
                catch (IOException) { }
            }
        }
        return roots;
    }

    /// <summary>A folder holding an instrument itself.</summary>
    public static bool IsInstrumentFolder(string dir) => File.Exists(Path.Combine(dir, "info.xml"));

    /// <summary>A path under a folder named Archive.</summary>
    public static bool IsArchivePath(string path)
        => path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Any(s => s.Equals("Archive", StringComparison.OrdinalIgnoreCase)
                      || s.Equals("Archives", StringComparison.OrdinalIgnoreCase));

    /// <summary>Folders a search never descends into: hidden and system folders, and tool caches.</summary>
    public static bool ShouldSkip(string dir)
    {
        var name = Path.GetFileName(dir.TrimEnd('\\', '/'));
        if (name.Length == 0) return false;
        if (name.StartsWith('.') || name.StartsWith('$')) return true;
        if (name.Equals("node_modules", StringComparison.OrdinalIgnoreCase)
            || name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)) return true;
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return !string.IsNullOrEmpty(windows) && string.Equals(Path.GetFullPath(dir).TrimEnd('\\', '/'),
            windows.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Every folder under the roots that holds instruments or packages, by folder.</summary>
    public static IReadOnlyList<FoundGroup> Search(IEnumerable<string> roots,
        IProgress<string>? progress = null, CancellationToken cancel = default)
    {
        var counts = new Dictionary<string, (int Instruments, int Packages)>(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<string>();
        foreach (var root in roots)
            if (Directory.Exists(root)) stack.Push(Path.GetFullPath(root));
        const int progressEvery = 50;
        var visited = 0;
        while (stack.Count > 0)
        {
            cancel.ThrowIfCancellationRequested();
            var dir = stack.Pop();
            if (!seen.Add(dir)) continue;   // roots can overlap
            if (++visited % progressEvery == 0) progress?.Report(dir);
            if (IsInstrumentFolder(dir))
            {
                // An instrument's own folder is not searched; its parent is the library folder.
                var parent = Path.GetDirectoryName(dir);
                if (parent != null)
                {
                    counts.TryGetValue(parent, out var c);
                    counts[parent] = (c.Instruments + 1, c.Packages);
                }
                continue;
            }
            try
            {
                var packages = Directory.EnumerateFiles(dir)
                    .Count(f => PackageExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase));
                if (packages > 0)
                {
                    counts.TryGetValue(dir, out var c);
                    counts[dir] = (c.Instruments, c.Packages + packages);
                }
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    try
                    {
                        if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    }
                    catch { continue; }
                    if (ShouldSkip(sub)) continue;
                    stack.Push(sub);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                // Inaccessible directories just drop out of this search.
            }
        }
        return counts
            .Select(kv => new FoundGroup(kv.Key, kv.Value.Instruments, kv.Value.Packages,
                CloudFolders.IsCloudPath(kv.Key), IsArchivePath(kv.Key)))
            .OrderBy(g => g.InArchive)
            .ThenBy(g => g.Folder, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
