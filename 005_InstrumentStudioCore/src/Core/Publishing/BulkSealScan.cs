using InstrumentStudio.Core.Sealing;

namespace InstrumentStudio.Core.Publishing;

/// <summary>
/// Finds the instrument folders of a catalog for a bulk packaging run, and names their packs.
/// </summary>
public static class BulkSealScan
{
    /// <summary>Every folder under the catalog (the catalog too) that holds info.xml and logic.lua,
    /// by relative path. A folder whose info.xml cannot be read, or names no instrument, is listed
    /// as invalid with the reason.</summary>
    public static List<BulkItem> Scan(string catalog)
    {
        var root = Path.GetFullPath(catalog);
        var items = new List<BulkItem>();
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            if (File.Exists(Path.Combine(dir, "info.xml")) && File.Exists(Path.Combine(dir, "logic.lua")))
            {
                items.Add(Item(root, dir));
                continue;
            }
            try { foreach (var sub in Directory.EnumerateDirectories(dir)) pending.Push(sub); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return items.OrderBy(i => i.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
    }

    static BulkItem Item(string root, string dir)
    {
        var relative = Path.GetRelativePath(root, dir);
        try
        {
            var info = PackageLoader.ReadInfo(dir);
            var name = info.Type?.Trim() ?? "";
            return new BulkItem
            {
                Folder = dir, RelativePath = relative, Uuid = string.IsNullOrWhiteSpace(info.Uuid) ? null : info.Uuid,
                Name = name.Length > 0 ? name : Path.GetFileName(dir),
                Invalid = name.Length > 0 ? null : "info.xml names no instrument (type or name).",
            };
        }
        catch (Exception e) when (e is IOException or InvalidDataException or System.Xml.XmlException or UnauthorizedAccessException)
        {
            return new BulkItem { Folder = dir, RelativePath = relative, Name = Path.GetFileName(dir), Invalid = e.Message };
        }
    }

    /// <summary>Names each pack after its instrument (the Package &amp; Protect rule), with -2, -3 for
    /// duplicates, and points it at its .sisx in the output folder, noting one that is already there.</summary>
    public static void AssignPackNames(List<BulkItem> items, string output)
    {
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            var name = PublisherKeys.Slug(item.Name);
            if (item.Invalid == null)
            {
                for (int n = 2; !taken.Add(name); n++)
                {
                    var suffix = "-" + n;
                    var stem = PublisherKeys.Slug(item.Name);
                    name = (stem.Length + suffix.Length > 64 ? stem[..(64 - suffix.Length)].TrimEnd('-') : stem) + suffix;
                }
            }
            item.PackName = name;
            item.OutputPath = string.IsNullOrWhiteSpace(output) ? "" : Path.Combine(output, name + ".sisx");
            item.AlreadySealed = item.OutputPath.Length > 0 && File.Exists(item.OutputPath);
        }
    }

    /// <summary>Whether the path is the folder itself or lies inside it.</summary>
    public static bool IsInside(string path, string folder)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folder))
            return false;
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        return string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
