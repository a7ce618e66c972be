using System.Text.Json;
using InstrumentStudio.Core.Sealing;

namespace InstrumentStudio.Core.Publishing;

/// <summary>
/// Publishing left for later: packs that are sealed but not yet registered with the store,
/// or not yet connected to their sale, because the store could not be reached or the
/// publisher chose to finish later. Kept in one file, so a later session offers to finish them.
/// </summary>
public sealed class PendingPublish
{
    /// <summary>One pack left for later: the publisher license it was sealed with, where the
    /// sealed pack is, its id, the step to resume at ("register" or "sale") and when.</summary>
    public sealed record Entry(string LicensePath, string SealedPath, string PackageId,
        string Stage, string? ProductId, DateTimeOffset SavedUtc);

    /// <summary>This user's list.</summary>
    public static PendingPublish Default { get; } =
        new(Path.Combine(SealedLicense.DataRoot, "pending-publish.json"));

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _file;

    public PendingPublish(string file)
    {
        _file = file;
    }

    /// <summary>What is still waiting, oldest first.</summary>
    public IReadOnlyList<Entry> Open() => Load().OrderBy(e => e.SavedUtc).ToList();

    /// <summary>Adds a pack, in place of an earlier entry for the same pack id.</summary>
    public void Add(Entry entry)
    {
        var all = Load();
        all.RemoveAll(e => e.PackageId == entry.PackageId);
        all.Add(entry);
        Save(all);
    }

    public void Remove(string packageId)
    {
        var all = Load();
        if (all.RemoveAll(e => e.PackageId == packageId) > 0)
            Save(all);
    }

    /// <summary>Points the entry at the sealed pack's new place. False when the file is not
    /// that pack, or nothing is waiting for it.</summary>
    public bool Relocate(string packageId, string sealedPath)
    {
        string? found;
        try { found = SealedPackage.IsSealed(sealedPath) ? SealedPackage.Read(sealedPath).Header.packageId : null; }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { found = null; }
        if (found != packageId) return false;
        var all = Load();
        var i = all.FindIndex(e => e.PackageId == packageId);
        if (i < 0) return false;
        all[i] = all[i] with { SealedPath = sealedPath };
        Save(all);
        return true;
    }

    private List<Entry> Load()
    {
        try
        {
            return File.Exists(_file)
                ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_file), Json) ?? new()
                : new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    private void Save(List<Entry> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
        File.WriteAllText(_file, JsonSerializer.Serialize(all, Json));
    }
}
