/*
 * Reads an embedded JSON resource once, on first use, into a private Doc and exposes its boards
 * and pins as a read-only catalogue. Board and pin lookups ignore case and treat a null argument
 * as an empty name. Describe and Fits both go through FindPin, so a change in matching reaches
 * tooltips and fit checks alike. UsableIds walks Boards directly to build the autocomplete names.
 */
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InstrumentStudio.Core.Hardware;

/// <summary>
/// The catalogue of what names an add-device dialog may offer: for each device
/// board, every pin, and what hardware each pin can carry.
/// </summary>
public static class HwIdCatalog
{
    /// <summary>
    /// Lazy's default mode runs the factory once even under concurrent first access, and it caches
    /// a thrown exception, so a missing resource makes every later access throw again.
    /// </summary>
    private static readonly Lazy<Doc> Data = new(() =>
    {
        using var s = Assembly.GetExecutingAssembly()
                              .GetManifestResourceStream("InstrumentStudio.Core.Hardware.hardware-ids.json")
                      ?? throw new InvalidOperationException("hardware-ids.json is not embedded");
        // A JSON literal null becomes an empty Doc rather than null, so the properties give empty
        // strings and an empty board list.
        return JsonSerializer.Deserialize<Doc>(s) ?? new Doc();
    });

    public static string Source => Data.Value.Source;
    public static string Version => Data.Value.Version;
    public static string Generated => Data.Value.Generated;
    public static IReadOnlyList<Board> Boards => Data.Value.Boards;

    /// <summary>
    /// The first match wins, so if two boards share a name, the earlier one in file order is
    /// returned.
    /// </summary>
    public static Board? FindBoard(string name) =>
        Boards.FirstOrDefault(b => b.Name.Equals(name ?? "", StringComparison.OrdinalIgnoreCase));

    public static Pin? FindPin(string board, string label)
    {
        var b = FindBoard(board);
        // An unknown board yields null without searching any pins.
        return b?.Pins.FirstOrDefault(p => p.Label.Equals(label ?? "", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A capability missing from this table is shown as its raw key. The table's lookups are
    /// case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, string> CapText = new()
    {
        ["input"] = "input", ["output"] = "output", ["button"] = "button", ["led"] = "LED",
        ["switch"] = "switch", ["dial"] = "dial", ["adc"] = "ADC input", ["dac"] = "DAC output",
        ["pwm"] = "PWM output", ["chr_display"] = "character display",
        ["button_array"] = "button array", ["stepper"] = "stepper motor",
    };

    /// <summary>A pin's capabilities, as a sentence for a tooltip, with its note.</summary>
    public static string? Describe(string board, string label)
    {
        var p = FindPin(board, label);
        if (p == null) return null;
        // For Caps ["led","pwm","x"] this gives "Can be: LED, PWM output, x". Empty Caps gives
        // just "Can be: ".
        var text = "Can be: " + string.Join(", ", p.Caps.Select(c => CapText.TryGetValue(c, out var t) ? t : c));
        return string.IsNullOrEmpty(p.Note) ? text : text + "\n" + p.Note;
    }

    public sealed class Pin
    {
        [JsonPropertyName("label")] public string Label { get; set; } = "";
        [JsonPropertyName("caps")] public List<string> Caps { get; set; } = new();
        [JsonPropertyName("note")] public string? Note { get; set; }
        [JsonPropertyName("gpio")] public string? Gpio { get; set; }
        [JsonPropertyName("dontUse")] public bool DontUse { get; set; }
    }

    public sealed class Board
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("prefix")] public string Prefix { get; set; } = "";
        [JsonPropertyName("description")] public string Description { get; set; } = "";
        [JsonPropertyName("hasChannel")] public bool HasChannel { get; set; }
        [JsonPropertyName("deprecated")] public bool Deprecated { get; set; }
        [JsonPropertyName("veltevikOnly")] public bool VeltevikOnly { get; set; }
        [JsonPropertyName("pins")] public List<Pin> Pins { get; set; } = new();
    }

    private sealed class Doc
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("generated")] public string Generated { get; set; } = "";
        [JsonPropertyName("source")] public string Source { get; set; } = "";
        [JsonPropertyName("channels")] public List<string> Channels { get; set; } = new();
        [JsonPropertyName("boards")] public List<Board> Boards { get; set; } = new();
    }

    /// <summary>The capability a new device needs, by the add-device dialogs' Kind.</summary>
    public static string? NeededCap(string kind) => kind switch
    {
        "hw_button_add" => "button", "hw_button_array_add" => "button_array", "hw_switch_add" => "switch",
        "hw_dial_add" => "dial", "hw_led_add" => "led", "hw_input_add" => "input",
        "hw_output_add" => "output", "hw_adc_input_add" => "adc", "hw_dac_output_add" => "dac",
        "hw_servo_add" or "hw_output_pwm_add" => "pwm", "hw_stepper_motor_add" => "stepper",
        "hw_chr_display_add" => "chr_display",
        _ => null,
    };

    /// <summary>Does a hardware name's pin carry the capability a device kind needs?</summary>
    public static bool Fits(string board, string label, string kind)
    {
        var cap = NeededCap(kind);
        // A kind that NeededCap does not know imposes no requirement.
        if (cap == null) return true;
        var pin = FindPin(board, label);
        // A name not in the catalogue also counts as fitting; only a known pin whose Caps lacks
        // the exact, case-sensitive string is rejected.
        return pin == null || pin.Caps.Contains(cap);
    }

    /// <summary>Every name Studio can give a device, with its board and pin: the source behind the autocomplete.</summary>
    public static IEnumerable<(Board board, Pin pin, string id)> UsableIds(string channel = "A")
    {
        // Flattens every board and pin pair in file order. The iterator is lazy, so nothing is
        // read until it is enumerated.
        foreach (var (b, p) in Boards.SelectMany(b => b.Pins.Select(p => (b, p))))
        {
            // DontUse pins are left out here but are still found by FindPin and Describe.
            if (p.DontUse) continue;
            // With Prefix "X", channel "A" and Label "P3", this gives "X_A_P3" when HasChannel is
            // set and "X_P3" otherwise.
            yield return (b, p, b.HasChannel ? $"{b.Prefix}_{channel}_{p.Label}" : b.Prefix + "_" + p.Label);
        }
    }
}
