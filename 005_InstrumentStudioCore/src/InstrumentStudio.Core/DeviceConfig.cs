/*
 * Holds a device profile with its name, simulator binding and panel path, and round-trips it
 * through a JSON file: Load reads it in and Save writes it out indented.
 */
using System.Text.Json;

namespace InstrumentStudio.Core;

/// <summary>
/// On-disk profile for a simulated device, serialized with System.Text.Json.
/// </summary>
public sealed class DeviceConfig
{
    public string DeviceName { get; set; } = "";
    public SimBinding Binding { get; set; } = new();
    public string PanelPath { get; set; }

    /// <summary>
    /// Throws InvalidDataException naming the path when the file's JSON is the literal null.
    /// </summary>
    public static DeviceConfig Load(string path) =>
        JsonSerializer.Deserialize<DeviceConfig>(File.ReadAllText(path))
        ?? throw new InvalidDataException(path);

    /// <summary>
    /// Replaces any existing file at path.
    /// </summary>
    public void Save(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
