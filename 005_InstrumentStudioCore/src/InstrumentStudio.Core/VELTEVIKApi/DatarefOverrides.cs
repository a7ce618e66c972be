using System.Text.Json;

namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>
/// The user's saved dataref changes for one instrument. They are kept per user under the cache root,
/// keyed by the instrument's uuid; an instrument without a uuid keeps them in the sidecar beside its
/// package (<see cref="DatarefTable.SidecarFor"/>), which is also read when the per-user file is missing.
/// </summary>
public static class DatarefOverrides
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>The per-user overrides file of the instrument <paramref name="uuid"/>; null without a uuid.</summary>
    public static string? FileFor(string? uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return null;
        var safe = string.Concat(uuid.Trim().Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_'));
        return Path.Combine(LocalCache.Root, "datarefs", safe + ".datarefs.json");
    }

    /// <summary>The overrides file to read: the per-user one when it exists, else the package's sidecar when it exists, else null.</summary>
    public static string? ReadPathFor(string? uuid, string? loadedPath)
    {
        if (FileFor(uuid) is { } file && File.Exists(file)) return file;
        if (!string.IsNullOrWhiteSpace(loadedPath) && DatarefTable.SidecarFor(loadedPath) is { } sidecar && File.Exists(sidecar))
            return sidecar;
        return null;
    }

    /// <summary>Whether the instrument has saved overrides.</summary>
    public static bool Has(string? uuid, string? loadedPath) => ReadPathFor(uuid, loadedPath) != null;

    /// <summary>The instrument's table in <paramref name="root"/> with its saved overrides laid over it.</summary>
    public static DatarefTable LoadMerged(string root, string? uuid, string? loadedPath) =>
        DatarefTable.LoadMerged(root, ReadPathFor(uuid, loadedPath));

    /// <summary>Writes <paramref name="table"/> as the instrument's overrides: the per-user file, or the sidecar without a uuid.</summary>
    public static void Save(DatarefTable table, string? uuid, string? loadedPath)
    {
        var path = FileFor(uuid)
                   ?? (string.IsNullOrWhiteSpace(loadedPath)
                       ? throw new InvalidOperationException("The instrument has neither a uuid nor a file to save beside.")
                       : DatarefTable.SidecarFor(loadedPath));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(table, Json));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Back to the stock settings: removes the per-user file and the sidecar.</summary>
    public static void Restore(string? uuid, string? loadedPath)
    {
        if (FileFor(uuid) is { } file && File.Exists(file)) File.Delete(file);
        if (!string.IsNullOrWhiteSpace(loadedPath) && DatarefTable.SidecarFor(loadedPath) is { } sidecar && File.Exists(sidecar))
            File.Delete(sidecar);
    }
}
