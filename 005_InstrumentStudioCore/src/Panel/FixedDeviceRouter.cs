namespace InstrumentStudio.Core.Panel;

/// <summary>One resolved hardware action. <see cref="Control"/> is the 0-based control index. It is -1
/// only with an <see cref="Hw"/> hardware input, which is resolved to the real control index later.</summary>
public sealed record FixedAction(string Instance, int Control, string Kind, int Value, string? Hw = null);

/// <summary>
/// Routes a fixed device's input lines straight to its target control. A device only reacts to events
/// from its own controller.
/// <code>
///   BTN id value / SW id value   : button, switch or encoder push
///   ENC id delta                 : encoder turn
///   BA matrixId row col down     : matrix key contact
/// </code>
/// </summary>
public sealed class FixedDeviceRouter
{
    /// <summary>
    /// Learns a device's input ids from its first reports. An encoder learns A, then B, then its push; a
    /// button or switch learns one press.
    /// </summary>
    public sealed class Learner
    {
        public int? A { get; private set; }
        public int? B { get; private set; }
        public int? Push { get; private set; }
        public bool Done => A is not null && (!_encoder || B is not null);

        // Encoder: turn (A and B) or push. Button/switch: one press.
        public bool Feed(string line)
        {
            var s = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (s.Length < 3 || (!s[0].Equals("BTN", StringComparison.OrdinalIgnoreCase) &&
                !s[0].Equals("SW", StringComparison.OrdinalIgnoreCase)) ||
                !int.TryParse(s[1], out var idx)) return false;
            var down = s[2] == "1";
            if (!_encoder) { if (A is null && down) { A = idx; return true; } return false; }
            if (A is null) { A = idx; return true; }
            if (B is null && idx != A) { B = idx; return true; }
            if (Push is null && down && idx != A && idx != B) { Push = idx; return true; }
            return false;
        }

        public Learner(bool encoder) => _encoder = encoder;
        readonly bool _encoder;
    }

    List<PanelDevice> _devices = new();

    /// <summary>Sets the devices this router dispatches to.</summary>
    public void Configure(IEnumerable<PanelDevice> devices) => _devices = devices.ToList();

    /// <summary>The device's setup lines. A matrix gets one <c>BA id ADD</c> line. An encoder gets
    /// ENC <i>pinA pinB</i> and then IN <i>pinPush</i>. Any other device gets IN <i>pinA</i>.</summary>
    public static IEnumerable<string> SetupLines(PanelDevice d)
    {
        if (IsMatrix(d))
        {
            if (d.RowPins.Count > 0 && d.ColPins.Count > 0)
                yield return $"BA {d.MatrixId} ADD {d.RowPins.Count} {d.ColPins.Count} " +
                    $"{string.Join(" ", d.RowPins)} {string.Join(" ", d.ColPins)}";
            yield break;
        }

        if (string.Equals(d.Type, "encoder", StringComparison.OrdinalIgnoreCase))
        {
            if (d.PinA is int a && d.PinB is int b) yield return $"ENC {a} {b}";
            if (d.PinPush is int p) yield return $"IN {p}";
            yield break;
        }

        if (d.PinA is int pa) yield return $"IN {pa}";
    }

    /// <summary>Turns one input line into the devices' resolved actions. The list is empty when no device
    /// matches. <c>board</c> is the controller the line arrived on.</summary>
    public List<FixedAction> Input(string board, string line)
    {
        var actions = new List<FixedAction>();
        var s = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (s.Length < 3 || !int.TryParse(s[1], out var id) ||
            !double.TryParse(s[2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var val)) return actions;
        var type = s[0].ToUpperInvariant();
        if (type == "SW") type = "BTN"; // a switch reports like a button
        if (type == "BA")
        {
            // a matrix contact: matrix id, row, column, down flag
            if (s.Length < 5 || !int.TryParse(s[2], out var v1) || !int.TryParse(s[3], out var v2)) return actions;
            var dn = s[4] == "1";
            foreach (var d in _devices)
            {
                if (!IsMatrix(d) || d.MatrixId != id ||
                    !string.Equals(d.BoardName, board, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var key in d.Keys)
                {
                    if (key.Row == v1 && key.Col == v2 && key.TargetInstance is not null && key.TargetControl >= 0)
                        actions.Add(new FixedAction(key.TargetInstance, key.TargetControl, "press", dn ? 1 : 0));
                }
            }
            return actions;
        }
        foreach (var d in _devices)
        {
            if (IsMatrix(d)) continue;
            // a hardware input resolves its own target instead of the device's one control
            var hw = string.IsNullOrWhiteSpace(d.TargetHw) ? null : d.TargetHw;
            if (d.TargetInstance is not { } inst) continue;
            if (d.TargetControl < 0 && hw is null) continue;
            if (!string.Equals(d.BoardName, board, StringComparison.OrdinalIgnoreCase)) continue;
            var kind = (d.Type ?? "button").ToLowerInvariant();
            var ctl = hw is null ? d.TargetControl : -1; // an hw input resolves its target later
            if (type == "ENC" && kind == "encoder" && d.PinA == id && val != 0)
                actions.Add(new FixedAction(inst, ctl, "turn", val < 0 ? -1 : 1, hw));
            else if (type == "BTN" && kind == "encoder" && d.PinPush == id && hw is null)
                actions.Add(new FixedAction(inst, ctl, "push", val > 0.5 ? 1 : 0));
            else if (type == "BTN" && (kind == "button" || kind == "switch") && d.PinA == id)
                actions.Add(new FixedAction(inst, ctl, "press", val > 0.5 ? 1 : 0, hw));
        }
        return actions;
    }

    /// <summary>Does a hardware input kind <paramref name="hwKind"/> (hw_dial_add / hw_button_add /
    /// hw_switch_add) fit this device type? A button or switch device matches a button or switch input;
    /// an encoder matches a dial.</summary>
    public static bool HwFits(string deviceType, string hwKind) => (deviceType ?? "button").ToLowerInvariant() switch
    {
        "encoder" => hwKind == "hw_dial_add",
        "button" or "switch" => hwKind is "hw_button_add" or "hw_switch_add",
        _ => false,
    };

    /// <summary>The hardware input's stored name as shown in its row.</summary>
    public static string HwLabel(string name) => $"Hardware input \"{name}\"";

    /// <summary>Is this device a key matrix (type "matrix", any case)?</summary>
    public static bool IsMatrix(PanelDevice d) =>
        string.Equals(d.Type, "matrix", StringComparison.OrdinalIgnoreCase);

    /// <summary>A matrix id of its own: the lowest free one from 200 upward, among the other matrices
    /// on the same controller.</summary>
    public static int FreeMatrixId(IEnumerable<PanelDevice> all, PanelDevice d)
    {
        var used = new HashSet<int>(all.Where(o => !ReferenceEquals(o, d) && IsMatrix(o) &&
            string.Equals(o.BoardName, d.BoardName, StringComparison.OrdinalIgnoreCase)).Select(o => o.MatrixId));
        var id = 200;
        while (used.Contains(id)) id++;
        return id;
    }

    /// <summary>The row and column of a DOWN contact on the given matrix, or null for any other line.</summary>
    public static System.Nullable<(int Row, int Col)> LearnKey(int matrixId, string line)
    {
        var s = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (s.Length < 5 || !s[0].Equals("BA", StringComparison.OrdinalIgnoreCase) ||
            s[1] != matrixId.ToString() || s[4] != "1" ||
            !int.TryParse(s[2], out var row) || !int.TryParse(s[3], out var col)) return null;
        return (row, col);
    }

    /// <summary>The key's label as shown in its grid row: "Row 1, Column 2, [control]".</summary>
    public static string KeyTitle(MatrixKey k) => $"Row {k.Row + 1}, Column {k.Col + 1}, " +
        (string.IsNullOrWhiteSpace(k.TargetLabel) ? "no control" : k.TargetLabel);

    /// <summary>The GPIO number behind a controller's pin label, from the hardware boards database;
    /// null when unknown.</summary>
    public static int? Gpio(string boardName, string label) =>
        InstrumentStudio.Core.Hardware.HwBoards.Pin(boardName, label)?.Gpio;

    /// <summary>A controller pin's label from the hardware boards database, else its GPIO number.</summary>
    public static string Label(string boardName, int gpio) =>
        InstrumentStudio.Core.Hardware.HwBoards.Find(boardName)?.Pins.FirstOrDefault(p => p.Gpio == gpio)?.Label
        ?? gpio.ToString();

    /// <summary>One-line summary for mapping rows: "ESP32-S3: encoder GP5(A)/… → Vol".</summary>
    public static string Title(PanelDevice d)
    {
        var parts = new List<string>();
        var head = string.IsNullOrWhiteSpace(d.BoardType) ? "No controller" : d.BoardType + (string.IsNullOrWhiteSpace(d.Channel) ? "" : " " + d.Channel);
        parts.Add(head);
        var bits = new List<string>();
        if (IsMatrix(d))
        {
            parts.Add($"{d.RowPins.Count} x {d.ColPins.Count} matrix");
            parts.Add(d.Keys.Count == 1 ? "1 key" : $"{d.Keys.Count} keys");
            var mtxBody = string.Join(", ", parts);
            return string.IsNullOrWhiteSpace(d.Label) ? mtxBody : $"{d.Label} ({mtxBody})";
        }
        if (d.PinA is int a) bits.Add(Label(d.BoardType ?? "", a));
        if (d.PinB is int b) bits.Add(Label(d.BoardType ?? "", b));
        if (d.PinPush is int p) bits.Add("push " + Label(d.BoardType ?? "", p));
        if (bits.Count > 0) parts.Add(string.Join("/", bits));
        parts.Add(string.IsNullOrWhiteSpace(d.TargetLabel) ? "no control" : d.TargetLabel);
        var body = string.Join(", ", parts);
        return string.IsNullOrWhiteSpace(d.Label) ? body : $"{d.Label} ({body})";
    }
}
