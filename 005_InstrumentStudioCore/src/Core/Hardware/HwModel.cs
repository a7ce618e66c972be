using System.Text.Json;

namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// Wiring assignments: which physical pin on which board carries each of a
/// component's signals, persisted per instrument.
/// </summary>

/// <summary>
/// One component's wiring: a board, an optional channel (I²C number / SPI
/// chip-select pin) and a pin for each of the kind's signals.
/// </summary>
public sealed class HwAssignment
{
    public string Name { get; set; } = "";       // hw_*_add name (may contain spaces)
    public string Kind { get; set; } = "";       // hw_*_add function

    /// <summary>The local board this component is wired to (see <see cref="HwBoardDef.Name"/>).</summary>
    public string Board { get; set; } = "";

    /// <summary>
    /// Which device channel the component sits on: "A"/"B" for an MCP4822
    /// (chainable), or the 1-based I²C bus number for every other board. The
    /// device prefix ("SPI", "I2C", …) comes from the board definition.
    /// </summary>
    public string Channel { get; set; } = "A";

    /// <summary>Signal name → pin name on <see cref="Board"/> ("" = unassigned).</summary>
    public Dictionary<string, string> Pins { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class HwAssignmentSet
{
    /// <summary>Folder of instrument-side assignment files – data, not source, kept next
    /// to the unit's preferences. Settable so tests can sandbox home-based paths.</summary>
    public static string Folder { get; set; } =
        Path.Combine(HardwareProfile.Folder, "Assignments");

    /// <summary>File name for an instrument UUID – Windows-safe, so a unit can be shared.</summary>
    public static string FileFor(string uuid)
    {
        string safe = new(((uuid ?? "")).Select(c =>
            char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());
        return Path.Combine(Folder, (safe.Length == 0 ? "unknown" : safe) + ".json");
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public string Uuid { get; set; } = "";
    public string Instrument { get; set; } = "";
    public List<HwAssignment> Assignments { get; set; } = new();

    /// <summary>
    /// Device assigned to each added board channel: key <c>"&lt;board&gt;|&lt;channel&gt;"</c> (see
    /// <see cref="ChannelKey"/>) → the simulated device, e.g. <c>I2C|2 → I2C/1</c>. A pin
    /// resolves to <c>&lt;device&gt; / &lt;gpio&gt;</c>. Absent keys fall back to
    /// <see cref="AddedDevices.DeviceFor"/> at read time.
    /// </summary>
    public Dictionary<string, string> Devices { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Persist to the user data folder; returns the path written.</summary>
    public string Save()
    {
        string file = FileFor(Uuid);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(this, Json), new System.Text.UTF8Encoding(false));
        return file;
    }

    /// <summary>Load saved assignments for a unit, or an empty set if none/unreadable.</summary>
    public static HwAssignmentSet Load(string uuid)
    {
        try
        {
            string file = FileFor(uuid);
            if (File.Exists(file))
            {
                var set = JsonSerializer.Deserialize<HwAssignmentSet>(File.ReadAllText(file), Json);
                if (set != null)
                {
                    set.Uuid = uuid;
                    set.Devices = new(set.Devices ?? new(), StringComparer.OrdinalIgnoreCase);
                    foreach (var a in set.Assignments)
                        a.Pins = new(a.Pins ?? new(), StringComparer.OrdinalIgnoreCase);
                    return set;
                }
            }
        }
        catch { /* unreadable file: fall back to an empty set */ }
        return new HwAssignmentSet { Uuid = uuid };
    }

    public HwAssignment? Find(string name) =>
        Assignments.FirstOrDefault(a => a.Name == name);

    /// <summary>The assignment row for this component, creating one if the set had none yet.</summary>
    public HwAssignment For(HwDeclaration d)
    {
        var a = Find(d.Name);
        if (a == null)
        {
            a = new HwAssignment { Name = d.Name, Kind = d.Kind };
            Assignments.Add(a);
        }
        a.Kind = d.Kind;
        return a;
    }

    /// <summary>
    /// Key for an added board channel: boards can be attached in quantity, each with
    /// its own set of channels, and all of them share one assignment file.
    /// </summary>
    public static string ChannelKey(string board, string channel) => board + "|" + channel;

    /// <summary>Device name for an added board's channel: the user's <see cref="Devices"/> choice,
    /// defaulting to <see cref="AddedDevices.DeviceFor"/>.</summary>
    public string DeviceFor(HwAssignment a) =>
        Devices.TryGetValue(ChannelKey(a.Board, a.Channel), out var d) && !string.IsNullOrWhiteSpace(d)
            ? d.Trim()
            : AddedDevices.DeviceFor(a.Board, a.Channel);

    /// <summary>
    /// The pin reference for one of this assignment's signals: device/GPIO when the
    /// channel has a device (e.g. "SPI/2/10"), else the bare GPIO; "" when unassigned
    /// or not a pin of the board.
    /// </summary>
    public string PinFor(HwAssignment a, string signal)
    {
        if (!a.Pins.TryGetValue(signal, out var pin) || HwBoards.Pin(a.Board, pin) is not { } p)
            return "";
        string gpio = p.Gpio.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string? dev = DeviceFor(a);
        return dev == null ? gpio : dev + "/" + gpio;
    }

    /// <summary>
    /// The device/GPIO reference for a manually assigned pin id: the user's device for that
    /// board channel, else the added device's default, else the bare GPIO. Ids that don't
    /// parse as a board pin go through <see cref="HardwareBus.NormalizePin"/>.
    /// </summary>
    public string? ResolveId(string id)
    {
        var r = HwBoards.ParseId(id);
        if (r == null) return HardwareBus.NormalizePin(id);
        string gpio = r.Pin.Gpio.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (Devices.TryGetValue(ChannelKey(r.Board.Name, r.Channel), out var d) && !string.IsNullOrWhiteSpace(d))
            return d.Trim() + "/" + gpio;
        string? dev = r.Channel.Length > 0 ? AddedDevices.DeviceFor(r.Board.Name, r.Channel) : null;  // fixed ports: bare number
        return dev == null ? gpio : dev + "/" + gpio;
    }

    /// <summary>
    /// Resolve for the simulator's device abstraction: signal → "&lt;device&gt;/&lt;gpio&gt;"
    /// (e.g. <c>"SPI/2/10"</c>), one entry per signal as in <see cref="PinFor"/>.
    /// Null when the component has no assignment or its board is unknown.
    /// </summary>
    public List<string>? Resolve(string name, IReadOnlyList<string> signals)
    {
        var a = Find(name);
        if (a == null || HwBoards.Find(a.Board) == null) return null;
        return signals.Select(s => PinFor(a, s)).ToList();
    }

    /// <summary>
    /// Pins assigned to more than one signal of this instrument.
    /// </summary>
    public List<string> Conflicts()
    {
        // Pins are keyed by device (or board channel) and GPIO, so two channels wired
        // to one device collide on the same pins.
        var seen = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in Assignments)
        {
            if (HwBoards.Find(a.Board) == null) continue;
            foreach (var (signal, pin) in a.Pins)
            {
                if (HwBoards.Pin(a.Board, pin) is not { } p) continue;
                string key = (DeviceFor(a) ?? ChannelKey(a.Board, a.Channel)) + "#" + p.Gpio;
                if (!seen.TryGetValue(key, out var list)) seen[key] = list = new List<string>();
                list.Add(a.Name + " / " + signal);
            }
        }
        return seen.Where(kv => kv.Value.Count > 1)
            .Select(kv =>
            {
                var a = Assignments.First(o => kv.Value[0].StartsWith(o.Name + " / ", StringComparison.Ordinal));
                string pin = a.Pins[kv.Value[0][(a.Name.Length + 3)..]];
                return $"{a.Board} channel {a.Channel}, pin {pin}: {string.Join(", ", kv.Value)}";
            })
            .ToList();
    }

    /// <summary>True when the pin assigned to this signal is also assigned to another component's signal.</summary>
    public bool InConflict(HwAssignment a, string signal)
    {
        if (!a.Pins.TryGetValue(signal, out var pin) || HwBoards.Pin(a.Board, pin) is not { } p) return false;
        string me = DeviceFor(a) ?? ChannelKey(a.Board, a.Channel);
        return Assignments.Any(o => HwBoards.Find(o.Board) != null &&
            (DeviceFor(o) ?? ChannelKey(o.Board, o.Channel)).Equals(me, StringComparison.OrdinalIgnoreCase) &&
            o.Pins.Any(p2 => (o != a || !p2.Key.Equals(signal, StringComparison.OrdinalIgnoreCase)) &&
                                HwBoards.Pin(o.Board, p2.Value)?.Gpio == p.Gpio));
    }

    /// <summary>
    /// Pin-table rows for the firmware on one device: each button/input as BTN, each switch
    /// signal as SW, each dial's Pin A + Pin B as DIAL. Assignments on other devices (or,
    /// without a device, on another board type) and signals without a pin are skipped.
    /// </summary>
    public List<PinRow> FirmwareRows(string device, string boardType = "ESP32")
    {
        var rows = new List<PinRow>();
        foreach (var a in Assignments)
        {
            string G(string s) =>
                a.Pins.TryGetValue(s, out var pin) && HwBoards.Pin(a.Board, pin) is { } p
                    ? p.Gpio.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            string? d = DeviceFor(a);
            if (d != null ? !d.Equals(device, StringComparison.OrdinalIgnoreCase)
                          : !a.Board.Equals(boardType, StringComparison.OrdinalIgnoreCase)) continue;
            var sigs = a.Pins.Keys.ToList();
            switch (a.Kind)
            {
                case "hw_button_add":
                case "hw_input_add":
                    {
                        string pin = G("Pin");
                        if (pin.Length == 0) break;
                        rows.Add(new PinRow { Name = a.Name, Kind = "BTN", Pins = pin});
                        break;
                    }
                case "hw_switch_add":
                    foreach (string s in sigs.OrderBy(s => s, StringComparer.Ordinal))
                    {
                        string pin = G(s);
                        if (pin.Length == 0) continue;
                        rows.Add(new PinRow
                        {
                            Name = a.Name + (sigs.Count > 1 ? " " + s : ""),
                            Kind = "SW", Pins = pin});
                    }
                    break;
                case "hw_dial_add":
                    {
                        string pa = G("Pin A");
                        if (pa.Length == 0) break;
                        string pb = G("Pin B");
                        if (pb.Length == 0) break;
                        rows.Add(new PinRow { Name = a.Name, Kind = "DIAL", Pins = pa + " " + pb });
                        break;
                    }
            }
        }
        return rows;
    }
}

/// <summary>
/// HW declarations added at runtime, per instrument UUID. Kept in memory only, like
/// <see cref="AddedDevices"/> – gone on restart, like the simulated components.
/// </summary>
public static class HwRuntimeDeclarations
{
    private static readonly Dictionary<string, List<HwDeclaration>> ByUuid =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Raised with the instrument UUID whenever its declarations change.</summary>
    public static event Action<string>? Changed;

    /// <summary>Add or refresh one component's declaration on this instrument.</summary>
    public static void Add(string uuid, HwDeclaration d)
    {
        lock (ByUuid)
        {
            if (!ByUuid.TryGetValue(uuid, out var list)) ByUuid[uuid] = list = new();
            int i = list.FindIndex(x => x.Name == d.Name);
            if (i >= 0)
            {
                if (list[i].Signals.SequenceEqual(d.Signals) && list[i].Kind == d.Kind) return;
                list[i] = d;
            }
            else list.Add(d);
        }
        Changed?.Invoke(uuid);
    }

    /// <summary>All declarations currently added on this instrument.</summary>
    public static List<HwDeclaration> For(string uuid)
    {
        lock (ByUuid)
            return ByUuid.TryGetValue(uuid, out var v)
                ? new List<HwDeclaration>(v) : new List<HwDeclaration>();
    }

    /// <summary>Scanned declarations with this instrument's runtime declarations merged in:
    /// a same-named entry is replaced in place, new ones are appended.</summary>
    public static List<HwDeclaration> Merge(IEnumerable<HwDeclaration> scanned, string uuid)
    {
        var list = scanned.ToList();
        foreach (var d in For(uuid))
        {
            int i = list.FindIndex(x => x.Name == d.Name);
            if (i >= 0) list[i] = d;
            else list.Add(d);
        }
        return list;
    }
}
