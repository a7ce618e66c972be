namespace InstrumentStudio.Core.Hardware;

/// <summary>What an ESP32 control port reports about the chip behind it.</summary>
/// <param name="Chip">Chip family, such as ESP32-S2</param>
/// <param name="Mac">Chip MAC address</param>
/// <param name="FlashSize">Flash size in bytes, as the chip declares it</param>
public sealed record EspChipInfo(string? Chip, string? Mac, long FlashSize);
