using System.Globalization;

namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// One row of a controller's pin table: a named input as BTN, SW or DIAL, with its GPIO
/// numbers separated by spaces.
/// </summary>
public sealed class PinRow
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Pins { get; set; } = "";

    /// <summary>The row as the firmware's config line ("BTN 4", "DIAL 5 6"), or null when the
    /// kind is unknown, the pin count does not fit it, or a pin is not a GPIO the firmware takes
    /// (ESP32 GPIO 0-48).</summary>
    public string? CfgLine()
    {
        string kind = (Kind ?? "").Trim().ToUpperInvariant();
        var pins = (Pins ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool countFits = kind switch
        {
            "BTN" or "SW" => pins.Length == 1,
            "DIAL" => pins.Length is 2 or 3,
            _ => false,
        };
        if (!countFits) return null;
        foreach (var p in pins)
            if (!int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out int gpio) || gpio > 48)
                return null;
        return kind + " " + string.Join(" ", pins);
    }
}
