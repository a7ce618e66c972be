namespace InstrumentStudio.Core.Hardware;

/// <summary>What a serial port was recognised as, from most to least certain.</summary>
public enum SerialPortKind
{
    /// <summary>A Studio controller answered on it.</summary>
    VeltevikController,
    /// <summary>Probed and found to be an ESP32.</summary>
    Esp32,
    /// <summary>A USB-serial bridge chip an ESP32 is often behind.</summary>
    LikelyEsp32,
    /// <summary>Some other USB serial device.</summary>
    OtherUsb,
    /// <summary>Probed and found not to be an ESP32.</summary>
    NotEsp32,
    /// <summary>A Bluetooth or built-in port.</summary>
    NotController,
}
