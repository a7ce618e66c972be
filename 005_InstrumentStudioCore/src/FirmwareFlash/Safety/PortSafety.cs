using System.IO.Ports;
using System.Text.RegularExpressions;

namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// Telling one controller's USB chip from another's, so flashing does not wipe an Arduino next to the ESP32.
/// </summary>
public static class PortSafety
{
    /// <summary>USB serial bridge chips, which sit in front of many kinds of board.</summary>
    static readonly string[] Bridges = { "CH340", "CH341", "CH9102", "WCH USB serial", "FTDI FT232R", "FTDI FT231X", "FTDI", "CP210x", "Silicon Labs" };

    /// <summary>Upper case USB vendor and product ID from a device id ("USB\VID_1A86&amp;PID_7523\..."); null when absent.</summary>
    public static (string Vid, string Pid)? ParseVidPid(string? deviceId)
    {
        if (string.IsNullOrEmpty(deviceId)) return null;
        var m = Regex.Match(deviceId, "VID_([0-9A-Fa-f]{4})[&+]PID_([0-9A-Fa-f]{4})");
        return m.Success ? (m.Groups[1].Value.ToUpperInvariant(), m.Groups[2].Value.ToUpperInvariant()) : null;
    }

    /// <summary>Chip name from a USB vendor/product ID, null when unknown.</summary>
    public static string? Chip(string? vid, string? pid)
    {
        if (vid is null) return null;
        vid = vid.ToUpperInvariant();
        pid = pid?.ToUpperInvariant();
        return vid switch
        {
            "1A86" => pid switch
            {
                "7523" => "CH340",
                "5523" => "CH341",
                "55D4" => "CH9102",
                _ => "WCH USB serial",
            },
            "0403" => pid switch
            {
                "6001" => "FTDI FT232R",
                "6015" => "FTDI FT231X",
                _ => "FTDI",
            },
            "10C4" => pid switch
            {
                "EA60" => "CP210x",
                _ => "Silicon Labs",
            },
            "2A03" or "2341" => "Arduino USB",
            "1B4F" => "SparkFun ATmega32U4",
            "2E8A" => "Raspberry Pi RP2",
            "303A" => "ESP32 native USB",
            _ => null,
        };
    }

    public static PortMatch Match(AddDeviceBoard board, SerialPortInfo port)
    {
        if (port.Bluetooth)
        {
            return PortMatch.Unlikely;
        }
        var chip = Chip(port.Vid, port.Pid);
        if (chip is null)
        {
            return PortMatch.Unlikely;
        }
        var bridge = Bridges.Contains(chip);

        switch (board.Flash)
        {
            case FlashMethod.Esptool:
                if (chip is "CP210x" or "Silicon Labs" or "CH340" or "CH9102" or "WCH USB serial" or "ESP32 native USB")
                {
                    return PortMatch.Likely;
                }
                return bridge ? PortMatch.Possible : PortMatch.Unlikely;
            case FlashMethod.Avr109:
                return chip == "Arduino USB" ? PortMatch.Likely : chip == "SparkFun ATmega32U4" ? PortMatch.Possible : PortMatch.Unlikely;
            case FlashMethod.Avrdude:
                if (chip is "ESP32 native USB" or "Raspberry Pi RP2" or "SparkFun ATmega32U4")
                {
                    return PortMatch.Unlikely;
                }
                var uno = board.Prefix is "ARDUINO_UNO" or "ARDUINO_MEGA2560";
                if (chip == "Arduino USB")
                {
                    return uno ? PortMatch.Likely : PortMatch.Possible;
                }
                if (chip is "CH340" or "CH341" or "FTDI FT232R" or "FTDI")
                {
                    return uno ? PortMatch.Possible : PortMatch.Likely;
                }
                return bridge ? PortMatch.Possible : PortMatch.Unlikely;
            default:
                return PortMatch.Unlikely;
        }
    }

    public static SerialPortInfo? PickDefault(AddDeviceBoard board, IReadOnlyList<SerialPortInfo> ports, string? keep = null)
    {
        if (keep != null)
        {
            foreach (var p in ports.Where(p => p.Port == keep))
            {
                return p;
            }
        }
        var likely = ports.Where(p => Match(board, p) == PortMatch.Likely).ToList();
        if (likely.Count > 0)
        {
            return likely[0];
        }
        var possible = ports.Where(p => Match(board, p) == PortMatch.Possible).ToList();
        return possible.Count == 1 ? possible[0] : null;
    }

    public static string Describe(SerialPortInfo p)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(p.Description))
        {
            parts.Add(p.Description);
        }
        if (p.Bluetooth)
        {
            parts.Add("Bluetooth");
        }
        var chip = Chip(p.Vid, p.Pid);
        if (chip != null)
        {
            parts.Add($"chip {chip} {p.Vid}:{p.Pid}");
        }
        else if (p.Vid != null)
        {
            parts.Add($"USB {p.Vid}:{p.Pid}");
        }
        return parts.Count > 0 ? $"{p.Port} ({string.Join(", ", parts)})" : p.Port;
    }

    public static string ListLabel(AddDeviceBoard board, SerialPortInfo p) =>
        Describe(p) + (Match(board, p) == PortMatch.Unlikely ? p.Bluetooth ? "  - Bluetooth, flashing needs USB" : "  - probably not this controller" : "");

    /// <summary>Tail for confirm messages and the failure detail: what the controller on this port is running.</summary>
    public static string ProbeText(string port, (string Prefix, string? Channel)? found, bool probed, string? detail = null) =>
        !probed
            ? ""
            : found is { } f
                ? "\n\nCurrently on this controller: Studio firmware, "
                    + (AddDeviceCatalog.All.FirstOrDefault(b => b.Prefix.Equals(f.Prefix, StringComparison.OrdinalIgnoreCase))?.Name ?? f.Prefix)
                    + (string.IsNullOrEmpty(f.Channel) ? "" : $", channel {f.Channel}")
                    + (string.IsNullOrEmpty(detail) ? "" : $" ({detail})") + "."
                : "\n\nCurrently on this controller: no Studio firmware found (it may be blank or running another program). The controller may contain other firmware that Studio can't detect.";

    /// <summary>The pre-flash confirm wording.</summary>
    public static string ConfirmText(AddDeviceBoard board, string targetDisplay, string? port, (string Prefix, string? Channel)? found, bool probed, string? detail = null) =>
        DeviceFlasher.FlashWarning(board, port ?? targetDisplay)
        + (port == null ? "" : "\n\nPort: " + targetDisplay + ProbeText(port, found, probed, detail));

    /// <summary>"firmware 1.2, REV 7 (both rings), STEPS 100" from the NICE probe's INFO lines; "" when the firmware said nothing.</summary>
    public static string NiceDetail(IEnumerable<string> lines)
    {
        string? fw = null, rev = null, steps = null;
        foreach (var line in lines)
        {
            var t = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (t.Length >= 4 && t[0].Equals("INFO", StringComparison.OrdinalIgnoreCase) && t[1].Equals("NICE", StringComparison.OrdinalIgnoreCase))
            {
                switch (t[2].ToUpperInvariant())
                {
                    case "FW":
                        fw = "firmware " + t[3];
                        break;
                    case "REV":
                        rev = t.Length >= 5 ? $"REV outer {t[3]} inner {t[4]}" : $"REV {t[3]} (both rings)";
                        break;
                    case "STEPS":
                        steps = "STEPS " + t[3];
                        break;
                }
            }
        }
        return string.Join(", ", new[] { fw ?? ((rev ?? steps) != null ? "older firmware" : null), rev, steps }.Where(x => x != null));
    }

    public static string BusyMessage(string port) =>
        port + " is in use by another program, such as an older Studio or Simulation Panel that is still running, Air Manager, or the Arduino IDE serial monitor. Close it and try again.";

    /// <summary>Whether the port can be opened right now. Retries briefly while the port is busy or
    /// re-enumerating, and never holds it open.</summary>
    public static async Task<bool> CanOpenAsync(string port, TimeSpan wait)
    {
        var end = DateTime.UtcNow + wait;
        while (true)
        {
            try
            {
                using var sp = new SerialPort(port, 115200);
                // No DTR or RTS on a quick probe, so the controller is not reset by it
                sp.DtrEnable = false;
                sp.RtsEnable = false;
                sp.Open();
                sp.Close();
                return true;
            }
            catch (FileNotFoundException)
            {
                // no such port at all, not worth retrying
                return false;
            }
            catch (Exception) when (DateTime.UtcNow < end)
            {
                await Task.Delay(250);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>A Studio controller found on a port: its device id and, from NICE, its extra INFO lines.</summary>
    public sealed record ProbeFound(
        (string Prefix, string Channel) Id,
        IReadOnlyList<string> Info)
    {
        /// <summary>Encoder inventory from the firmware's extra boot lines; "" for anything but NICE.</summary>
        public string Detail => Id.Prefix.Equals("NICE", StringComparison.OrdinalIgnoreCase) ? PortSafety.NiceDetail(Info) : "";
    }

    public static async Task<(string Prefix, string Channel)?> ProbeAsync(string port, bool esp32, TimeSpan timeout, CancellationToken cancel = default) =>
        (await ProbeDetailAsync(port, esp32, timeout, cancel))?.Id;

    public static async Task<ProbeFound?> ProbeDetailAsync(string port, bool esp32, TimeSpan timeout, CancellationToken cancel = default)
    {
        // A firmware that is awake answers quickly; a non-ESP32 board gets a second pass that pulses the
        // reset line, for one that did not answer the first time
        var first = TimeSpan.FromMilliseconds(Math.Min(1200, timeout.TotalMilliseconds));
        var found = await ProbeOnce(port, false, first, cancel);
        if (found != null)
        {
            return found;
        }
        return !esp32 && !cancel.IsCancellationRequested ? await ProbeOnce(port, true, timeout + TimeSpan.FromSeconds(1.5), cancel) : null;
    }

    static async Task<ProbeFound?> ProbeOnce(string port, bool reset, TimeSpan timeout, CancellationToken cancel)
    {
        try
        {
            using var sp = new SerialPort(port, 115200)
            {
                NewLine = "\n",
                ReadTimeout = 200,
                WriteTimeout = 500,
                // DTR stays low unless this pass is meant to reset the controller
                DtrEnable = reset,
                RtsEnable = false,
            };
            sp.Open();
            var end = DateTime.UtcNow + timeout;
            var nextWho = DateTime.UtcNow;
            var buf = "";
            (string Prefix, string Channel)? id = null;
            var info = new List<string>();
            var infoEnd = DateTime.MaxValue;
            while (DateTime.UtcNow < end && DateTime.UtcNow < infoEnd && !cancel.IsCancellationRequested)
            {
                // WHO every 0.5 s until the id appears
                if (id == null && DateTime.UtcNow >= nextWho)
                {
                    try { sp.Write("WHO\n"); } catch { }
                    nextWho = DateTime.UtcNow.AddMilliseconds(500);
                }
                try { buf += sp.ReadExisting(); } catch { }
                while (buf.IndexOf('\n') is var i && i >= 0)
                {
                    var line = buf[..i].Trim('\r', ' ');
                    buf = buf[(i + 1)..];
                    if (id == null)
                    {
                        var parsed = VeltevikProtocol.ParseId(line);
                        if (parsed is { } p)
                        {
                            id = p;
                            // NICE prints its encoder inventory in a few lines after the id; collect
                            // them briefly so the warning can tell a matching spare from a different one
                            if (!p.Prefix.Equals("NICE", StringComparison.OrdinalIgnoreCase))
                            {
                                return new ProbeFound(p, info);
                            }
                            infoEnd = DateTime.UtcNow.AddMilliseconds(400);
                        }
                    }
                    else if (line.StartsWith("INFO NICE ", StringComparison.OrdinalIgnoreCase))
                    {
                        info.Add(line);
                    }
                }
                await Task.Delay(50);
            }
            return id is { } found ? new ProbeFound(found, info) : null;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>Sees new serial ports arrive after a flash, for boards that drop into a bootloader port.</summary>
public sealed class PortWatcher
{
    readonly HashSet<string> _start;
    readonly HashSet<string> _gone = new(StringComparer.OrdinalIgnoreCase);

    public PortWatcher(IEnumerable<string> snapshot) => _start = new(snapshot, StringComparer.OrdinalIgnoreCase);

    /// <summary>A port not present at start, or one that went away and came back, else null.</summary>
    public string? Update(IEnumerable<string> current)
    {
        var now = new HashSet<string>(current, StringComparer.OrdinalIgnoreCase);
        foreach (var p in _start)
        {
            if (!now.Contains(p))
            {
                _gone.Add(p);
            }
        }
        return now.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).FirstOrDefault(p => !_start.Contains(p) || _gone.Contains(p));
    }
}
