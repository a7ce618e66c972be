namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// The hardware boards database: each controller Studio flashes (<see cref="AddDeviceCatalog"/>,
/// less the NICE knob, whose pins are fixed) with the pins a component may be wired to. Labels are
/// as printed on the board; the serial pins a board talks to Studio on are left out.
/// </summary>
public static class HwBoards
{
    /// <summary>The channel letters a channel board may sit on.</summary>
    public static IReadOnlyList<string> Channels => AddDeviceCatalog.Channels;

    public static IReadOnlyList<HwBoardDef> All { get; } = AddDeviceCatalog.All
        .Where(b => !b.Nice)
        .Select(b => new HwBoardDef(b.Name, b.Prefix, b.HasChannel, PinsFor(b)))
        .ToList();

    /// <summary>The board with this name (or prefix), ignoring case; null when unknown.</summary>
    public static HwBoardDef? Find(string? name)
    {
        var n = (name ?? "").Trim();
        return All.FirstOrDefault(b => b.Name.Equals(n, StringComparison.OrdinalIgnoreCase))
            ?? All.FirstOrDefault(b => b.AmPrefix.Equals(n, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The pin of a board by its label, ignoring case; null when either is unknown.</summary>
    public static HwBoardPin? Pin(string? board, string? label) =>
        Find(board)?.Pins.FirstOrDefault(p => p.Label.Equals((label ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A direct pin id: <c>PREFIX_LABEL</c> for a board without channels (<c>ESP32_GPIO4</c>),
    /// <c>PREFIX_CHANNEL_LABEL</c> otherwise (<c>ARDUINO_MEGA2560_A_D22</c>). Null when the id names
    /// no board pin.
    /// </summary>
    public static HwPinRef? ParseId(string? id)
    {
        var s = (id ?? "").Trim();
        // Longest prefix first, so RPI_PICO_2 is not read as RPI_PICO with a channel "2".
        foreach (var b in All.OrderByDescending(b => b.AmPrefix.Length))
        {
            if (!s.StartsWith(b.AmPrefix + "_", StringComparison.OrdinalIgnoreCase)) continue;
            var rest = s[(b.AmPrefix.Length + 1)..];
            var channel = "";
            if (b.HasChannel)
            {
                var cut = rest.IndexOf('_');
                if (cut <= 0) continue;
                channel = rest[..cut].ToUpperInvariant();
                if (!Channels.Contains(channel)) continue;
                rest = rest[(cut + 1)..];
            }
            var pin = b.Pins.FirstOrDefault(p => p.Label.Equals(rest, StringComparison.OrdinalIgnoreCase));
            if (pin != null) return new HwPinRef(b, channel, pin);
        }
        return null;
    }

    private static IReadOnlyList<HwBoardPin> PinsFor(AddDeviceBoard b) => b.Mcu switch
    {
        // ESP32-WROOM: GPIO 1 and 3 are the USB serial link, 6-11 the flash; 34-39 are inputs only.
        "esp32" => new[] { 0, 2, 4, 5, 12, 13, 14, 15, 16, 17, 18, 19, 21, 22, 23, 25, 26, 27, 32, 33, 34, 35, 36, 39 }
            .Select(g => new HwBoardPin("GPIO" + g, g)).ToList(),
        // RP2040 / RP2350 on the Pico header: GP0-GP22 and GP26-GP28 (native USB).
        "rp2040" or "rp2350" => Enumerable.Range(0, 23).Concat(new[] { 26, 27, 28 })
            .Select(g => new HwBoardPin("GP" + g, g)).ToList(),
        // MEGA 2560: D0/D1 are the USB serial link; A0-A15 are 54-69.
        "atmega2560" => Arduino(2, 53, 54, 16),
        // 32U4 (native USB): D0-D13, A0-A5 are 18-23.
        "atmega32u4" => Arduino(0, 13, 18, 6),
        // Uno: A0-A5 are 14-19. Nano: A0-A7 are 14-21.
        _ => Arduino(2, 13, 14, b.Name.Contains("Nano", StringComparison.OrdinalIgnoreCase) ? 8 : 6),
    };

    private static IReadOnlyList<HwBoardPin> Arduino(int firstDigital, int lastDigital, int firstAnalog, int analogCount) =>
        Enumerable.Range(firstDigital, lastDigital - firstDigital + 1).Select(g => new HwBoardPin("D" + g, g))
            .Concat(Enumerable.Range(0, analogCount).Select(a => new HwBoardPin("A" + a, firstAnalog + a)))
            .ToList();
}
