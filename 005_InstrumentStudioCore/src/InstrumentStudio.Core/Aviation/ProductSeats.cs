using System.Security.Cryptography;
using System.Text.Json;

namespace InstrumentStudio.Core.Aviation;

/// <summary>The products this install holds a seat for, kept as a local
/// file, together with a record of the products the parent has given up
/// (freed), so the studio can say why a product was removed.</summary>
public static class ProductSeats
{
    public static string PathFor(string? root = null)
        => Path.Combine(root ?? FaaCycleSettings.Root, "parent-seat-products.json");

    /// <summary>The local record of freed seats.</summary>
    public static string FreedPathFor(string? root = null)
        => Path.Combine(root ?? FaaCycleSettings.Root, "parent-seat-freed.json");

    /// <summary>Every seat product named in the file, or an empty set when the
    /// file is missing, empty or unreadable.</summary>
    public static IReadOnlyCollection<DataWizard.PackKind> Load(string? root = null)
        => Read(PathFor(root));

    private static HashSet<DataWizard.PackKind> Read(string path)
    {
        try
        {
            var strings = JsonSerializer.Deserialize<string[]>(File.ReadAllText(path))
                          ?? Array.Empty<string>();
            var kinds = new HashSet<DataWizard.PackKind>();
            // A name that no longer matches a product is dropped rather than
            // failing the whole file.
            foreach (var s in strings)
                if (Enum.TryParse<DataWizard.PackKind>(s, ignoreCase: true, out var k)
                    && DataWizard.NeedsSeat(k))
                    kinds.Add(k);
            return kinds;
        }
        catch { return new(); }
    }

    private static void Write(string path, IEnumerable<DataWizard.PackKind> kinds)
    {
        var names = kinds.Where(DataWizard.NeedsSeat)
            .Distinct().Select(k => k.ToString()).OrderBy(s => s).ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(names, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Raised after every change to the seat files. Version counts
    /// the changes, so a subscriber can tell whether one landed between its
    /// own reads.</summary>
    private static int _version;
    public static int Version => _version;
    public static event Action? Changed;

    // Cached freed record, valid only for the version and root it was read at.
    private static (int version, string root, HashSet<DataWizard.PackKind> freed)? _freedCache;

    private static void Bump()
    {
        Interlocked.Increment(ref _version);
        _freedCache = null;
        try { Changed?.Invoke(); } catch { }
    }

    public static void Save(IEnumerable<DataWizard.PackKind> kinds, string? root = null)
    {
        var fresh = kinds.Where(DataWizard.NeedsSeat).ToHashSet();
        Write(PathFor(root), fresh);
        // A product restored to the seat rule is no longer "freed".
        var freed = Read(FreedPathFor(root));
        if (freed.RemoveWhere(fresh.Contains) > 0) SaveFreed(freed, root);
        Bump();
    }

    private static void SaveFreed(HashSet<DataWizard.PackKind> freed, string? root)
    {
        if (freed.Count == 0)
        {
            try { File.Delete(FreedPathFor(root)); } catch { }
            return;
        }
        Write(FreedPathFor(root), freed);
    }

    private static void MarkFreed(IEnumerable<DataWizard.PackKind> kinds, string? root)
    {
        var freed = Read(FreedPathFor(root));
        foreach (var k in kinds.Where(DataWizard.NeedsSeat)) freed.Add(k);
        SaveFreed(freed, root);
    }

    /// <summary>Removes the products from the seat file and records them as
    /// freed.</summary>
    public static void Remove(IEnumerable<DataWizard.PackKind> kinds, string? root = null)
    {
        var drop = kinds.Where(DataWizard.NeedsSeat).ToHashSet();
        if (drop.Count == 0) return;
        MarkFreed(drop, root);
        var rest = Load(root).Where(k => !drop.Contains(k)).ToList();
        if (rest.Count == 0)
        {
            try { File.Delete(PathFor(root)); } catch { }
        }
        else Write(PathFor(root), rest);
        Bump();
    }

    /// <summary>Removes the whole seat file, recording every product it named
    /// (or every product, when it named none) as freed.</summary>
    public static void Clear(string? root = null)
    {
        var current = Load(root);
        MarkFreed(current.Count > 0 ? current : Enum.GetValues<DataWizard.PackKind>(), root);
        try { File.Delete(PathFor(root)); } catch { }
        Bump();
    }

    public static bool Contains(DataWizard.PackKind k, string? root = null)
        => Load(root).Contains(k);

    /// <summary>Whether the parent has deliberately given this product
    /// away.</summary>
    public static bool IsFreed(DataWizard.PackKind k, string? root = null)
    {
        var rootKey = root ?? FaaCycleSettings.Root;
        var cache = _freedCache;
        if (cache is not { } c || c.version != _version || c.root != rootKey)
        {
            c = (_version, rootKey, Read(FreedPathFor(rootKey)));
            _freedCache = c;
        }
        return c.freed.Contains(k);
    }
}
