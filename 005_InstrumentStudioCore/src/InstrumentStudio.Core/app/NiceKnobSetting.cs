using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace InstrumentStudio.Core.App;

/// <summary>
/// Studio's "Nice edges" rendering preference, per instrument uuid, across launches.
///
/// Kept in its own small JSON file under LocalApplicationData. The default is ON, so only
/// the instruments switched off are stored.
/// </summary>
public static class NiceKnobSetting
{
    public static string? FilePath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CydeMex", "NiceKnob.json");

    private static readonly object Gate = new();

    private static Dictionary<string, bool> Read()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(FilePath));
                return d is null ? new(StringComparer.OrdinalIgnoreCase) : new(d, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch { /* a damaged file is just the default */ }
        return new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The saved choice, default ON. Only the saved value is read: an instance
    /// override is the caller's business (<see cref="Effective"/>).</summary>
    public static bool Get(string uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return true;
        lock (Gate)
            return !Read().TryGetValue(uuid, out var on) || on;
    }

    /// <summary>
    /// Writes the saved preference only; last one wins.
    /// </summary>
    public static void Set(string uuid, bool on)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return;
        lock (Gate)
        {
            var all = Read();
            if (on) all.Remove(uuid);  // ON is the default, so do not keep a row just for it
            else all[uuid] = false;

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// What one instance uses: its own override when it has one, and the saved choice otherwise.
    /// </summary>
    public static bool Effective(string uuid, bool? instanceOverride)
        => instanceOverride ?? Get(uuid);
}
