using System.Text.Json;

namespace InstrumentStudio.Core.Hardware;

/// <summary>Per machine prefs for the flash dialogs, so the same controller is not hunted for every time.</summary>
public sealed class PortMemory
{
    /// <summary>Port it was last flashed at, successfully or not.</summary>
    public string? LastFlashed { get; set; }

    /// <summary>Port last seen carrying Studio firmware, a strong guess at the same controller.</summary>
    public string? LastVeltevik { get; set; }

    /// <summary>Port per controller name.</summary>
    public Dictionary<string, string> ByController { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CydeMex", "port-memory.json");

    static readonly object Gate = new();

    /// <summary>A missing or unreadable file gives an empty memory.</summary>
    public static PortMemory Load(string? path = null)
    {
        path ??= DefaultPath;
        lock (Gate)
        {
            try
            {
                if (File.Exists(path))
                {
                    var m = JsonSerializer.Deserialize<PortMemory>(File.ReadAllText(path));
                    if (m != null)
                    {
                        m.ByController = new Dictionary<string, string>(m.ByController ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
                        return m;
                    }
                }
            }
            catch
            {
            }
            return new PortMemory();
        }
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
            }
        }
    }

    // A bare chip name says nothing about which controller it is
    static bool Named(string name) => !string.IsNullOrWhiteSpace(name) && name != "ESP32";

    /// <summary>Record each Studio serial port seen and the controller it carries. True when something changed.</summary>
    public bool SawControllers(IReadOnlyDictionary<string, string> ports)
    {
        var changed = false;
        foreach (var (port, controller) in ports)
        {
            if (!port.Equals(LastVeltevik, StringComparison.OrdinalIgnoreCase))
            {
                LastVeltevik = port;
                changed = true;
            }
            if (Named(controller) && (!ByController.TryGetValue(controller, out var old) || !old.Equals(port, StringComparison.OrdinalIgnoreCase)))
            {
                ByController[controller] = port;
                changed = true;
            }
        }
        return changed;
    }

    public void Flashed(string port, string controller)
    {
        LastFlashed = port;
        if (Named(controller))
        {
            ByController[controller] = port;
        }
    }

    public PortHints Hints(string controller, string? profilePort = null) =>
        new(Named(controller) && ByController.TryGetValue(controller, out var p) ? p : profilePort, LastFlashed, LastVeltevik);
}
