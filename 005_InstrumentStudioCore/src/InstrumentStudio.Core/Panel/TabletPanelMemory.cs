using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace InstrumentStudio.Core.Panel;

/// <summary>The saved panel each tablet was last sent, so the device can connect from the tray later.</summary>
public static class TabletPanelMemory
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SimulationInstruments", "tablet-panels.json");

    /// <summary>The panel file remembered for this viewer, while it still exists.</summary>
    public static string? Find(string? viewerId)
    {
        if (string.IsNullOrEmpty(viewerId)) return null;
        lock (Gate)
            return Load().TryGetValue(viewerId, out var path) && File.Exists(path) ? path : null;
    }

    /// <summary>Remembers the saved panel sent to this viewer; an unsaved panel is not remembered.</summary>
    public static void Remember(string? viewerId, string? panelPath)
    {
        if (string.IsNullOrEmpty(viewerId) || string.IsNullOrEmpty(panelPath)) return;
        lock (Gate)
        {
            var map = Load();
            map[viewerId] = Path.GetFullPath(panelPath);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(map));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static Dictionary<string, string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
