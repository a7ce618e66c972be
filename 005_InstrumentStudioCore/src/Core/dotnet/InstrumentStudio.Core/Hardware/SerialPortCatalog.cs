using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// Classifies and labels serial ports for pickers.
///
/// This is about *recognition* — what a port is. A raw <c>COM5</c> entry says
/// nothing about which one is a VELTEVIK unit, which one is a Bluetooth port, or which
/// one could be flashed.
///
/// Everything that decides what a port <em>is</em> lives here — quotes stripped,
/// which entries are worth suggesting, what gets probed. A view says what a
/// declared kind should look like, nothing more.
///
/// Identification only looks at the port's identity (the vendor id out of its
/// enumerated device id). It never talks on the port — sending the VELTEVIK serial
/// protocol at a foreign device leaves it confused.
/// </summary>
public static class SerialPortCatalog
{
    /// <summary>Separates a port from its identity in the picker. One place — everything else says nothing about typography.</summary>
    public const string Dash = " — ";

    // Vendor IDs we can name. A port with one of these is *probably* a USB-serial
    // bridge and therefore a plausible VELTEVIK unit or an ESP32 awaiting flash — never
    // *definitely*, since plenty of kit shares these chips.
    static readonly Dictionary<string, string> Chips = new(StringComparer.OrdinalIgnoreCase)
    {
        ["10C4"] = "CP210x",
        ["1A86"] = "CH340/CH9102",
        ["0403"] = "FTDI",
        ["303A"] = "Espressif USB",
    };

    /// <summary>Pull the vendor id (as 4 hex chars) out of an enumerated device id such as <c>USB\VID_10C4&amp;PID_EA60\…</c>.</summary>
    public static string? VendorId(string? deviceId)
    {
        if (string.IsNullOrEmpty(deviceId)) return null;
        var m = Regex.Match(deviceId, @"VID_([0-9A-Fa-f]{4})");
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
    }

    public static string? ChipFor(string? deviceId)
    {
        var vid = VendorId(deviceId);
        // FTDI ids are wider than 4 hex: FTDIBUS\VID_0403+PID_…; treat the prefix as FTDI too.
        if (deviceId?.StartsWith("FTDIBUS", StringComparison.OrdinalIgnoreCase) == true) return "FTDI";
        return vid != null && Chips.TryGetValue(vid, out var chip) ? chip : null;
    }

    public static bool IsBluetooth(string? deviceId, string? description) =>
        deviceId?.StartsWith("BTHENUM", StringComparison.OrdinalIgnoreCase) == true ||
        (description?.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>The OS description without the trailing <c>(COMn)</c> it repeats from the port name.</summary>
    public static string CleanDescription(string? description, string port)
    {
        var desc = (description ?? "").Trim();
        var suffix = "(" + port + ")";
        if (desc.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            desc = desc[..^suffix.Length].TrimEnd();
        return desc;
    }

    /// <summary>
    /// A port with its whole classification as one value, built from what the OS
    /// says about it and the name its controller answered with.
    /// </summary>
    public static SerialPortEntry Classify(string port, string? description, string? deviceId, string? controller)
    {
        var desc = CleanDescription(description, port);
        var chip = ChipFor(deviceId);
        var kind = !string.IsNullOrWhiteSpace(controller) ? SerialPortKind.VeltevikController
            : IsBluetooth(deviceId, desc) ? SerialPortKind.NotController
            : chip != null ? SerialPortKind.LikelyEsp32
            : deviceId?.StartsWith("USB", StringComparison.OrdinalIgnoreCase) == true ? SerialPortKind.OtherUsb
            : SerialPortKind.NotController;
        // The controller reports the device's own name; that names the device. A name
        // that is just the port, or any port name, says nothing, so it reads as ESP32.
        var label = string.IsNullOrWhiteSpace(controller) ? null : controller.Trim();
        if (label != null && (string.Equals(label, port, StringComparison.OrdinalIgnoreCase)
                || (label.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && label.Length <= 6 && label[3..].All(char.IsDigit))
                || label.StartsWith("/dev/")))
            label = "ESP32";
        return new SerialPortEntry(port, desc, chip, kind, label, false, null, null);
    }

    public static string LabelFor(SerialPortEntry e) => e.Kind switch
    {
        SerialPortKind.VeltevikController => $"{e.Port}{Dash}{e.Controller} (Studio controller)",
        SerialPortKind.LikelyEsp32 => $"{e.Port}{Dash}{(e.Description.Length > 0 ? e.Description : $"{e.Chip} USB serial")}",
        SerialPortKind.Esp32 => $"{e.Port}{Dash}{e.EspChip ?? "ESP32"}{(string.IsNullOrEmpty(e.Mac) ? "" : $" ({e.Mac.ToUpperInvariant()})")}",
        SerialPortKind.OtherUsb => $"{e.Port}{Dash}{(e.Description.Length > 0 ? e.Description : "USB serial device")}",
        SerialPortKind.NotEsp32 => $"{e.Port}{Dash}{(e.Description.Length > 0 ? e.Description : $"{e.Chip ?? "USB"} serial device")} (not an ESP32)",
        _ => $"{e.Port}{Dash}{(e.Description.Length > 0 ? e.Description : "Serial port")} (not a controller)",
    };

    static int PortNumber(string port)
    {
        var digits = Regex.Match(port, @"\d+$").Value;
        return int.TryParse(digits, out var n) ? n : int.MaxValue;
    }

    /// <summary>
    /// How a chip reports itself, for a label a listing is read by: <c>ESP32-D0WD-V3</c>
    /// is the stepping, not the kind — every plain ESP32 reports one, so it reads as
    /// plain "ESP32". Other families keep what they are called.
    /// </summary>
    public static string ShortChip(string? chip)
    {
        var m = Regex.Match(chip ?? "", @"ESP32(-[A-Z]\d+)?", RegexOptions.IgnoreCase);
        if (!m.Success) return "ESP32";
        var part = m.Value.ToUpperInvariant();
        return part.Length > 6 && part[6] == 'D' ? "ESP32" : part;
    }

    /// <summary>Ports that exist now and did not before — what a newly attached
    /// device added.</summary>
    public static IReadOnlyList<string> NewPorts(IEnumerable<string> before, IEnumerable<string> now)
    {
        var old = new HashSet<string>(before, StringComparer.OrdinalIgnoreCase);
        return now.Where(p => !old.Contains(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    static bool Suggestable(SerialPortEntry e) =>
        e.Kind is not (SerialPortKind.NotEsp32 or SerialPortKind.NotController);

    /// <summary>
    /// What a picker pre-selects, in decreasing order of certainty: the controller
    /// we know is there, then the hints (a port that just appeared, the one
    /// remembered for the controller, the last flashed, the last used), then
    /// anything that might be ours.
    /// </summary>
    public static string? Suggest(IReadOnlyList<SerialPortEntry> entries, PortHints? hints = null)
    {
        var fresh = entries.FirstOrDefault(e => e.Kind == SerialPortKind.VeltevikController);
        if (fresh != null) return fresh.Port;
        if (hints is not null)
        {
            if (SuggestedPort(hints.Fresh) is { } f) return f;
            if (SuggestedPort(hints.ForController) is { } s) return s;
            if (SuggestedPort(hints.LastFlashed) is { } l) return l;
            if (SuggestedPort(hints.LastVeltevik) is { } k) return k;
        }
        var guess = entries.FirstOrDefault(e => e.Kind == SerialPortKind.Esp32)?.Port
                 ?? entries.FirstOrDefault(e => e.Kind == SerialPortKind.LikelyEsp32)?.Port
                 ?? entries.FirstOrDefault(e => e.Kind == SerialPortKind.OtherUsb)?.Port;
        return guess; // nothing recognisable -> leave it to the operator

        string? SuggestedPort(string? port) =>
            port is null ? null
            : entries.FirstOrDefault(e => Suggestable(e) && e.Port.Equals(port, StringComparison.OrdinalIgnoreCase))?.Port;
    }

    /// <summary>What an operator *chose* wins its own picker while it is still listed —
    /// unless the suggestion is a controller we know is there and the pick is not.
    /// Without a pick the suggestion stands.</summary>
    public static string? Choose(IReadOnlyList<SerialPortEntry> entries, string? userPick)
    {
        var suggested = entries.FirstOrDefault(e => e.Suggested);
        var picked = userPick is null ? null
            : entries.FirstOrDefault(e => e.Port.Equals(userPick, StringComparison.OrdinalIgnoreCase));
        if (picked != null && (suggested is null || suggested.Kind != SerialPortKind.VeltevikController
                || picked.Kind == SerialPortKind.VeltevikController))
            return picked.Port;
        return Select(entries);
    }

    /// <summary>The suggested port, else the first listed one.</summary>
    public static string? Select(IReadOnlyList<SerialPortEntry> entries) =>
        entries.FirstOrDefault(e => e.Suggested)?.Port ?? entries.FirstOrDefault()?.Port;

    /// <summary>
    /// Everything a picker draws, in one place so the view decides nothing: each
    /// port carries its OS description and device id — the kind is classified —
    /// the controller its VELTEVIK answer named, and the ESP32 chip a probe found; the
    /// list is sorted by kind, then port number, and the suggestion follows.
    /// </summary>
    public static IReadOnlyList<SerialPortEntry> Build(
        IEnumerable<string> ports,
        IReadOnlyDictionary<string, (string? Description, string? DeviceId)> devices,
        IReadOnlyDictionary<string, string>? controllers = null,
        PortHints? hints = null,
        IReadOnlyDictionary<string, EspChipInfo?>? chips = null)
    {
        var sorted = ports.Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p =>
            {
                devices.TryGetValue(p, out var device);
                string? controller = null;
                controllers?.TryGetValue(p, out controller);
                var entry = Classify(p, device.Description, device.DeviceId, controller);
                if ((entry.Kind is SerialPortKind.LikelyEsp32 or SerialPortKind.OtherUsb)
                    && chips != null && chips.TryGetValue(p, out var info))
                    entry = info != null
                        ? entry with { Kind = SerialPortKind.Esp32, EspChip = ShortChip(info.Chip), Mac = info.Mac }
                        : entry with { Kind = SerialPortKind.NotEsp32 };
                return entry;
            })
            .OrderBy(e => e.Kind)
            .ThenBy(e => PortNumber(e.Port))
            .ThenBy(e => e.Port, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var pick = Suggest(sorted, hints);
        return sorted.Select(e => e.Port == pick ? e with { Suggested = true } : e).ToList();
    }

    /// <summary>A suggestion only means something on the box answering right
    /// now; against a stale list or another PC it is a port that may be gone.</summary>
    public static string? SuggestAmong(IReadOnlyList<SerialPortEntry> catalog, IEnumerable<string> listed)
    {
        var pick = catalog.FirstOrDefault(e => e.Suggested)?.Port;
        return pick is null || !listed.Any(p => p.Equals(pick, StringComparison.OrdinalIgnoreCase)) ? null : pick;
    }

    /// <summary>What a probe found on a port — its chip and MAC, or that it is not
    /// an ESP32; nothing when the port was not probed.</summary>
    public static string ChipNote(IReadOnlyDictionary<string, EspChipInfo?> chips, string port)
    {
        if (!chips.TryGetValue(port, out var info)) return "";
        return info != null
            ? Dash + ShortChip(info.Chip) + (string.IsNullOrEmpty(info.Mac) ? "" : $" ({info.Mac.ToUpperInvariant()})")
            : " (not an ESP32)";
    }

    /// <summary>Whether a port is worth opening to ask. ESP32 and USB kinds are the
    /// answer; a controller already known needs no asking, and Bluetooth kinds (and
    /// anything undisclosed) would waste the longest timeout on ports that never
    /// will — the operator probes those by hand.</summary>
    public static IReadOnlyList<string> ProbeCandidates(IReadOnlyList<SerialPortEntry> entries) =>
        entries.Where(e => e.Kind is SerialPortKind.Esp32
                                      or SerialPortKind.LikelyEsp32 or SerialPortKind.OtherUsb)
               .Select(e => e.Port)
               .ToList();

    public static string[] PortNames() => SerialPortList.Names();

    /// <summary>
    /// The ports the OS says are serial, each carrying what the OS says it is;
    /// nothing is opened.
    /// </summary>
    public static IReadOnlyList<SerialPortEntry> Scan(
        IReadOnlyDictionary<string, string>? controllers = null,
        PortHints? hints = null,
        IReadOnlyDictionary<string, EspChipInfo?>? chips = null) =>
        Build(PortNames(), ReadWindowsDevices(), controllers, hints, chips);

    /// <summary>
    /// Each COM port's description and enumerated device id, read from the Windows
    /// device registry. Empty elsewhere, and wherever the registry cannot be read.
    /// </summary>
    public static IReadOnlyDictionary<string, (string? Description, string? DeviceId)> ReadWindowsDevices()
    {
        var found = new Dictionary<string, (string? Description, string? DeviceId)>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows()) return found;
        try
        {
            using var enumKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
            if (enumKey == null) return found;
            foreach (var bus in new[] { "USB", "FTDIBUS", "BTHENUM", "ACPI", "PCI", "USBSER", "ROOT" })
            {
                using var busKey = enumKey.OpenSubKey(bus);
                if (busKey == null) continue;
                foreach (var device in busKey.GetSubKeyNames())
                {
                    using var deviceKey = busKey.OpenSubKey(device);
                    if (deviceKey == null) continue;
                    foreach (var instance in deviceKey.GetSubKeyNames())
                    {
                        try
                        {
                            using var instanceKey = deviceKey.OpenSubKey(instance);
                            using var parameters = instanceKey?.OpenSubKey("Device Parameters");
                            if (parameters?.GetValue("PortName") is not string portName
                                || !portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                                continue;
                            var name = instanceKey!.GetValue("FriendlyName") as string
                                       ?? instanceKey.GetValue("DeviceDesc") as string;
                            // Descriptions may come as "@driver.inf,%key%;Text" — keep the text.
                            if (name != null && name.Contains(';'))
                                name = name[(name.LastIndexOf(';') + 1)..];
                            var id = bus + "\\" + device + "\\" + instance;
                            if (!found.ContainsKey(portName)
                                || name?.Contains("(" + portName + ")", StringComparison.OrdinalIgnoreCase) == true)
                                found[portName] = (name, id);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
        catch
        {
        }
        return found;
    }
}
