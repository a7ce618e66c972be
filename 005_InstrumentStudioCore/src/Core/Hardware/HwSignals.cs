using System.Globalization;
using System.Text.RegularExpressions;

namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// The signals each <c>hw_*_add</c> kind needs a pin for, in the order the pins are passed on.
/// </summary>
public static class HwSignals
{
    /// <summary>Every <c>hw_*_add</c> function that declares a named component.</summary>
    public static IReadOnlySet<string> AddKinds { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "hw_button_add", "hw_button_array_add", "hw_switch_add", "hw_dial_add", "hw_led_add",
        "hw_input_add", "hw_output_add", "hw_adc_input_add", "hw_dac_output_add", "hw_output_pwm_add",
        "hw_servo_add", "hw_stepper_motor_add", "hw_chr_display_add", "hw_message_port_add",
    };

    /// <summary>
    /// The signals of a kind: a button array's rows then columns (from its two leading numbers), a
    /// switch's positions (from its leading number), a dial's two encoder pins, a stepper's or a
    /// character display's pins by its device type, none for a message port, else one pin.
    /// </summary>
    public static IReadOnlyList<string> For(string kind, IReadOnlyList<double> numbers, string? variant)
    {
        int N(int i) => numbers.Count > i ? Math.Max(1, (int)numbers[i]) : 1;
        string Num(int i) => i.ToString(CultureInfo.InvariantCulture);
        var v = (variant ?? "").Trim().Replace(' ', '_').ToUpperInvariant();
        return kind switch
        {
            "hw_button_array_add" =>
                Enumerable.Range(1, N(0)).Select(i => "Row " + Num(i))
                    .Concat(Enumerable.Range(1, N(1)).Select(i => "Column " + Num(i))).ToList(),
            "hw_switch_add" => N(0) > 1
                ? Enumerable.Range(1, N(0)).Select(i => "Position " + Num(i)).ToList()
                : new[] { "Pin" },
            "hw_dial_add" => new[] { "Pin A", "Pin B" },
            "hw_stepper_motor_add" => v is "" or "STEP_DIR"
                ? new[] { "Step", "Dir" }
                : new[] { "IN1", "IN2", "IN3", "IN4" },
            "hw_chr_display_add" => v == "TM1637"
                ? new[] { "CLK", "DIO" }
                : new[] { "DIN", "CLK", "CS" },
            "hw_message_port_add" => Array.Empty<string>(),
            _ => new[] { "Pin" },
        };
    }

    /// <summary>
    /// A first argument that is a pin rather than a name: a number, a board pin id
    /// (<c>ESP32_GPIO4</c>), or a pin as the firmware names it (<c>GPIO4</c>, <c>D5</c>, <c>A0</c>,
    /// <c>board/12</c>).
    /// </summary>
    public static bool LooksLikePin(string? name)
    {
        var s = (name ?? "").Trim();
        if (s.Length == 0) return false;
        if (HwBoards.ParseId(s) != null) return true;
        return PinPattern.IsMatch(s);
    }

    private static readonly Regex PinPattern = new(
        @"^(?:[^/\s]+/)*(?:GPIO_?|GP|IO|D|A)?\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
