/*
 * Holds a fixed table of supported boards and looks boards up in it. Each row carries its display
 * text, firmware prefix, flashing method, FQBN, MCU, board code and serial speeds. Lookup by name
 * matches display names, and lookup by prefix matches firmware prefixes; both ignore case. The
 * NICE row shares board code 6 and its FQBN with the Arduino Nano row, so prefix lookup skips it.
 * Channels supplies the 26 single-letter channel names.
 */
namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// The boards the instrument table knows, and which flashing method each of them uses.
/// The codes are the firmware's own board list (Board.h): the instrument reports one, and Studio checks the two agree before an upgrade.
/// </summary>
public sealed record AddDeviceBoard(
    string Name, string Subtitle, string Icon, string Prefix, FlashMethod Flash,
    string Fqbn, string Mcu, int BoardCode, int Baud = 115200, int OldBaud = 0,
    bool HasChannel = true, bool Nice = false)
{
    /// <summary>
    /// Every flashing method except UF2 talks to the board over a serial port; UF2 rows (both
    /// Picos) report false.
    /// </summary>
    public bool UsesComPort => Flash != FlashMethod.Uf2;

    /// <summary>
    /// OldBaud defaults to 0, so only rows that set it report true: here, the NICE and Nano rows at
    /// 57600.
    /// </summary>
    public bool HasOldBootloader => OldBaud > 0;

    /// <summary>The NICE knob is an Arduino Nano underneath, and is listed as one.</summary>
    public string CatalogName => Nice ? "Arduino Nano" : Name;
}

/// <summary>
/// Lookups take the first matching row in list order, so row order decides the result when two rows
/// match.
/// </summary>
public static class AddDeviceCatalog
{
    /// <summary>
    /// A null name becomes "", which matches no row, so null and empty names both return null;
    /// "esp32" finds the "ESP32" row.
    /// </summary>
    public static AddDeviceBoard? Find(string? name)
        => All.FirstOrDefault(b => b.Name.Equals(name ?? "", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The NICE row is filtered out, so ByPrefix("NICE") returns null. "ARDUINO_NANO" resolves to
    /// the plain Nano row even though NICE shares its board code.
    /// </summary>
    public static AddDeviceBoard? ByPrefix(string? prefix)
        => All.FirstOrDefault(b => !b.Nice && b.Prefix.Equals(prefix ?? "", StringComparison.OrdinalIgnoreCase));

    /// <summary>Studio's product names.</summary>
    public static IReadOnlyList<AddDeviceBoard> All { get; } =
        new List<AddDeviceBoard>
        {
            new("NICE knob",
                "Navigable Instrument Concentric Encoders: dual encoder with push switch",
                "nice", "NICE", FlashMethod.Avrdude, "arduino:avr:nano:cpu=atmega328",
                "atmega328p", BoardCode: 6, OldBaud: 57600, HasChannel: false, Nice: true),
            new("ESP32",
                "Adds an ESP32 controller, USB, Bluetooth LE or Wi-Fi",
                "esp32", "ESP32", FlashMethod.Esptool, "esp32:esp32:esp32",
                "esp32", BoardCode: 9, Baud: 460800, HasChannel: false),
            new("Raspberry Pi Pico",
                "RP2040, flashed by copying a UF2 file",
                "pico", "RPI_PICO", FlashMethod.Uf2, "rp2040:rp2040:rpipico",
                "rp2040", BoardCode: 1),
            new("Raspberry Pi Pico 2",
                "RP2350, flashed by copying a UF2 file",
                "pico", "RPI_PICO_2", FlashMethod.Uf2, "rp2040:rp2040:rpipico2",
                "rp2350", BoardCode: 2),
            new("Arduino MEGA 2560",
                "ATmega2560, 54 digital and 16 analog pins",
                "mega", "ARDUINO_MEGA2560", FlashMethod.Avrdude, "arduino:avr:mega:cpu=atmega2560",
                "atmega2560", BoardCode: 3),
            new("Arduino MEGA 2560 Pro Mini",
                "Compact ATmega2560 (CH340 USB)",
                "mega", "ARDUINO_MEGA2560_PRO_MINI", FlashMethod.Avrdude, "arduino:avr:mega:cpu=atmega2560",
                "atmega2560", BoardCode: 4),
            new("Arduino Uno",
                "ATmega328P, 14 digital and 6 analog pins",
                "uno", "ARDUINO_UNO", FlashMethod.Avrdude, "arduino:avr:uno",
                "atmega328p", BoardCode: 5),
            new("Arduino Nano",
                "ATmega328P, 14 digital and 8 analog pins",
                "nano", "ARDUINO_NANO", FlashMethod.Avrdude, "arduino:avr:nano:cpu=atmega328",
                "atmega328p", BoardCode: 6, OldBaud: 57600),
            new("Arduino Leonardo",
                "ATmega32U4, native USB",
                "leonardo", "ARDUINO_LEONARDO", FlashMethod.Avr109, "arduino:avr:leonardo",
                "atmega32u4", BoardCode: 7, Baud: 57600),
            new("Arduino Micro",
                "ATmega32U4, native USB",
                "micro", "ARDUINO_MICRO", FlashMethod.Avr109, "arduino:avr:micro",
                "atmega32u4", BoardCode: 8, Baud: 57600),
        };

    /// <summary>The channel letters A to Z.</summary>
    public static IReadOnlyList<string> Channels { get; } = Enumerable.Range('A', 26).Select(c => ((char)c).ToString()).ToList();
}
