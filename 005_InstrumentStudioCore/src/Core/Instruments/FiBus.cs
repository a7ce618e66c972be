using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;

namespace InstrumentStudio.Core;

/// <summary>
/// The gantry's serial protocol: each property write goes out as one ASCII frame
/// <c>&gt;AACCVVVVKK\r</c> (address, command, scaled value, XOR checksum). The port is named by
/// VELTEVIK_FI_PORT; without it the bus stays silent.
///
/// <para>Set only, by design: the link never parses gantry traffic; the idle pump only drains
/// it.</para></summary>
public sealed class FiBus
{
    private readonly Dictionary<int, int> _address = new();
    private readonly Dictionary<string, byte> _commands = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["POS_1"] = 1, ["NEEDLE_POS_1"] = 1, ["POS_2"] = 2, ["NEEDLE_POS_2"] = 2,
        ["LIGHTS"] = 3, ["DISPLAY_LIGHTS"] = 4,
    };
    private bool _tried;

    private SerialPort? _port;

    public void Add(int id, int address, string type) => _address[id] = address;

    public void Set(int address, string property, object? value)
    {
        if (!Ensure()) return;
        byte command = _commands.TryGetValue(property, out byte c) ? c : (byte)1;
        int scaled = value switch
        {
            bool b => b ? 1 : 0,
            System.IConvertible v => (int)System.Math.Clamp(
                System.Convert.ToDouble(v, CultureInfo.InvariantCulture) * 1000, 0, 65535),
            _ => 0,
        };
        string body = $"{address:X2}{command:X2}{scaled:X4}";
        int checksum = 0;   // XOR of the body's characters
        foreach (char ch in body) checksum ^= ch;
        try { _port!.Write($">{body}{checksum & 0xFF:X2}\r"); }
        catch { _port?.Close(); }
    }

    /// <summary>The idle pump: called from the app's event loop, it drains whatever the board has
    /// sent back, so the read buffer does not grow unbounded.</summary>
    public void Pump()
    {
        if (_port?.IsOpen != true) return;
        try { if (_port.BytesToRead > 0) _port.ReadExisting(); }
        catch { _port.Close(); }
    }

    private bool Ensure()
    {
        if (_port?.IsOpen == true) return true;
        if (_tried) return false;
        _tried = true;
        var name = System.Environment.GetEnvironmentVariable("VELTEVIK_FI_PORT");
        if (string.IsNullOrWhiteSpace(name)) return false;
        try
        {
            int baud = int.TryParse(System.Environment.GetEnvironmentVariable("VELTEVIK_FI_BAUD"), out int b) ? b : 115200;
            _port = new SerialPort(name, baud) { NewLine = "\r" };
            _port.Open();
            return true;
        }
        catch { _port = null; return false; }
    }
}
