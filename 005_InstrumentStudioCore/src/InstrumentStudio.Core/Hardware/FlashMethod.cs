namespace InstrumentStudio.Core.Hardware;

/// <summary>How firmware is written to a board.</summary>
public enum FlashMethod
{
    /// <summary>Not flashed by Studio.</summary>
    None,
    /// <summary>avrdude over the board's serial bootloader (Uno, Nano, MEGA).</summary>
    Avrdude,
    /// <summary>avrdude with the AVR109 bootloader a 1200-baud touch starts (Leonardo, Micro).</summary>
    Avr109,
    /// <summary>esptool (ESP32).</summary>
    Esptool,
    /// <summary>A UF2 file copied to the board's drive (Pico).</summary>
    Uf2,
}
