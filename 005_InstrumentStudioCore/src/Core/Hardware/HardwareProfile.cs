using System.Text.Json;

namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// A saved controller: its name, the port it was last on, its board type and its pin table, which
/// goes to the firmware as config lines (<see cref="CfgLines"/>).
/// </summary>
public sealed class HardwareProfile
{
    /// <summary>Where controller profiles, added devices and assignments are kept, beside the
    /// settings.</summary>
    public static string Folder => Path.Combine(VeltevikSettings.Directory, "Hardware");

    private const string Extension = ".controller.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public string Device { get; set; } = "";
    public string? Port { get; set; }
    public string Board { get; set; } = "ESP32";
    public List<PinRow> Pins { get; set; } = new();

    /// <summary>The pin table as the firmware's config lines; rows it cannot take are left out.</summary>
    public List<string> CfgLines() =>
        Pins.Select(p => p.CfgLine()).Where(l => l != null).Select(l => l!).ToList();

    /// <summary>Writes the profile under its device name; returns the path written.</summary>
    public string Save()
    {
        Directory.CreateDirectory(Folder);
        string safe = new(Device.Trim().Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        string file = Path.Combine(Folder, (safe.Length == 0 ? "controller" : safe) + Extension);
        File.WriteAllText(file, JsonSerializer.Serialize(this, Json), new System.Text.UTF8Encoding(false));
        return file;
    }

    /// <summary>Every saved profile, by device name; unreadable files are skipped.</summary>
    public static List<HardwareProfile> LoadAll()
    {
        var list = new List<HardwareProfile>();
        if (!Directory.Exists(Folder)) return list;
        foreach (var file in Directory.GetFiles(Folder, "*" + Extension))
        {
            try
            {
                var p = JsonSerializer.Deserialize<HardwareProfile>(File.ReadAllText(file), Json);
                if (p != null && p.Device.Length > 0) { p.Pins ??= new(); list.Add(p); }
            }
            catch { }
        }
        return list.OrderBy(p => p.Device, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Pin rows from config lines as a board reports them ("BTN 4", "DIAL 5 6", optionally after
    /// the row's name). Lines that are no BTN, SW or DIAL row are skipped.
    /// </summary>
    public static List<PinRow> FromCfg(IEnumerable<string> lines)
    {
        var rows = new List<PinRow>();
        foreach (var line in lines ?? Array.Empty<string>())
        {
            var t = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (t.Length > 0 && t[0].Equals("CFG", StringComparison.OrdinalIgnoreCase)) t = t[1..];
            int k = Array.FindIndex(t, s => s.ToUpperInvariant() is "BTN" or "SW" or "DIAL");
            if (k < 0) continue;
            var pins = t[(k + 1)..].TakeWhile(s => s.All(char.IsDigit)).ToArray();
            if (pins.Length == 0) continue;
            var kind = t[k].ToUpperInvariant();
            var name = k > 0 ? string.Join(" ", t[..k]) : kind + " " + string.Join(" ", pins);
            rows.Add(new PinRow { Name = name, Kind = kind, Pins = string.Join(" ", pins) });
        }
        return rows;
    }
}
