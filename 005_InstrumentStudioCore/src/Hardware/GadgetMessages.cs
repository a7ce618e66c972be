/*
 * Holds the fixed wording for firmware and flashing tooltips, built from shared lines so each tool
 * is explained the same way everywhere. For assembles a glossary from whatever tool names appear
 * in a message, and FlashCheckbox picks the tool line from a board's flash method. Both put the
 * firmware explanation first and separate entries with a blank line.
 */
using System;

namespace InstrumentStudio.Core.Hardware;

/// Wording behind tooltips: the literals live in one table.
public static class FirmwareTips
{
    public const string Firmware =
        "Firmware: the small program that runs on the controller itself. " +
        "Studio firmware reports switches and knobs to Studio and drives LEDs " +
        "and dials on the pins the instruments use. Changing pins never needs " +
        "a reflash.";
    public const string Avrdude =
        "avrdude: a free, open-source tool that writes firmware onto Arduino " +
        "boards (Uno, Nano, Mega, Leonardo, Micro). The Arduino IDE uses it too.";
    public const string ArduinoCli = "arduino-cli: the Arduino command-line tool Studio uses to build firmware.";
    public const string Esptool = "esptool: a free tool that writes firmware onto ESP32 boards.";
    public const string Uf2 = "UF2: Pico boards are flashed by copying a .uf2 file onto the RPI-RP2 drive.";

    /// <summary>
    /// Built only from constants, so it can stay const; the firmware line comes first, then every
    /// tool line in fixed order.
    /// </summary>
    public const string CheckTools =
        "Checks that the free tools Studio uses to build and write firmware are installed.\n" +
        "\n" + Firmware + "\n" +
        "\n" + Avrdude + "\n" +
        "\n" + ArduinoCli + "\n" +
        "\n" + Esptool + "\n" +
        "\n" + Uf2;

    public static readonly string Esp32Bluetooth =
        "ESP32 over Bluetooth LE: no pairing in system settings. " +
        "Bluetooth... on the Hardware tab lists the controllers it can see; pick one and it " +
        "reconnects on its own. USB wins when both are connected. " +
        "Flashing stays on USB.\n\n" +
        "Tips: plug a USB Bluetooth adapter into a USB 3 port, not a front-panel port, an older " +
        "USB 2 port or a hub. Don't pair the controller in Windows settings; Studio connects " +
        "without pairing.";

    /// The lines a message's subject explains, in the order a reader meets them.
    /// Matches on words, so new messages inherit the glossary instead of bypassing it.
    public static string For(string text)
    {
        // Seeding with the firmware line means the result is never empty, even when nothing
        // matches.
        var parts = new System.Collections.Generic.List<string> { Firmware };
        // A null message is treated as empty and yields only the firmware line.
        var t = text ?? "";
        if (t.Contains("avrdude", StringComparison.OrdinalIgnoreCase)) parts.Add(Avrdude);
        if (t.Contains("arduino-cli", StringComparison.OrdinalIgnoreCase)) parts.Add(ArduinoCli);
        if (t.Contains("esptool", StringComparison.OrdinalIgnoreCase)) parts.Add(Esptool);
        // Each check is independent, so a message naming several tools gets each line once, in
        // this order. For example, "esptool exited 2" gives the firmware line, a blank line, then
        // the esptool line.
        if (t.Contains("uf2", StringComparison.OrdinalIgnoreCase) ||
            t.Contains("RPI-RP2", StringComparison.OrdinalIgnoreCase)) parts.Add(Uf2);
        return string.Join("\n\n", parts);
    }

    /// The checkbox's own prose per method: an ESP32 is not written by avrdude.
    public static string FlashCheckbox(AddDeviceBoard b)
    {
        // Avr109 shares the avrdude line, None adds no tool line, and every other method,
        // including ones added later, gets the UF2 line.
        var tool = b.Flash switch
        {
            FlashMethod.Avrdude or FlashMethod.Avr109 => "\n\n" + Avrdude,
            FlashMethod.Esptool => "\n\n" + Esptool,
            FlashMethod.None => "",
            _ => "\n\n" + Uf2,
        };
        return "Writes Studio firmware to the controller. Everything on it is replaced.\n\n" + Firmware + tool;
    }
}
