using System.Text.Json;

namespace InstrumentStudio.Core;

/// <summary>
/// Remembers where each instrument window was moved to, per instrument. Studio and
/// Standalone Panel are separate processes, so the record is a file in the cache
/// both can reach, not process memory. Keyed by instrument identity (its UUID),
/// which is what tears an instrument out of Studio and into its own window.
/// </summary>
public static class WindowPositionStore
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(LocalCache.Root, "window-positions.json");

    /// <summary>The identity a window position is filed under: its UUID, or
    /// (where there is none) its path.</summary>
    public static string Key(string? uuid, string? path)
        => string.IsNullOrWhiteSpace(uuid)
            ? "path:" + (string.IsNullOrWhiteSpace(path) ? "" : Path.GetFullPath(path).ToLowerInvariant())
            : "uuid:" + uuid.Trim().ToLowerInvariant();

    public static Entry? Get(string key)
    {
        lock (Gate) return ReadAll().TryGetValue(key, out var e) ? e : null;
    }

    public static void Set(string key, Entry entry)
    {
        lock (Gate)
        {
            try
            {
                var all = ReadAll();
                all[key] = entry;
                Directory.CreateDirectory(LocalCache.Root);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Geometry that cannot be written costs only a wrong window position;
                // it must never be able to stop one opening.
            }
        }
    }

    private static Dictionary<string, Entry> ReadAll()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new();
    }

    /// <summary>An absolute screen position and the monitor it was on. The monitor's
    /// name is recorded for diagnostics; the position itself is absolute, so it stays
    /// valid wherever the window is reopened.</summary>
    public sealed record Entry(int X, int Y, string? Monitor);
}
