/*
 * Parses JSON input messages from a remote viewer into immutable commands and writes them back as
 * JSON. TryParse reads the string field "t" and checks the fields for one of three kinds: pointer,
 * knob or release. It then builds a StreamCommand in which only that kind's fields are set, and
 * the others keep their defaults. Unscaled maps a pointer click from a shrunken view back to
 * full-panel pixels. ToJson emits the same field names that TryParse reads.
 */
using System.Globalization;
using System.Text.Json;

namespace InstrumentStudio.Core.PanelStream;

/// <summary>One input message from a remote viewer.</summary>
public sealed class StreamCommand
{
    public string Kind { get; init; } = "";
    public double X { get; init; }
    public double Y { get; init; }
    public bool Down { get; init; }
    public string Instance { get; init; } = "";
    public int Control { get; init; }
    public string Knob { get; init; } = "";
    public int Value { get; init; }

    /// <summary>A pointer scaled down to fit a smaller screen, in full-panel pixels.</summary>
    /// <remarks>
    ///   The click arrives in the picture the viewer sees, which may be smaller than the
    ///   panel, so it is scaled back. Knobs carry a control and need no change.
    /// </remarks>
    public StreamCommand Unscaled(double scale)
    {
        // Only a scale strictly between 0 and 1 changes anything. At 0.5, x=100 becomes 200. Any
        // other scale, or any kind other than pointer, returns this same instance, which also
        // keeps a zero scale away from the division.
        if (Kind != "pointer" || scale <= 0 || scale >= 1) return this;
        return new StreamCommand
        {
            Kind = Kind, X = X / scale, Y = Y / scale, Down = Down,
            Instance = Instance, Control = Control, Knob = Knob, Value = Value,
        };
    }

    /// <summary>
    /// On success, command is set and error is null. On failure, command is null and error holds a
    /// message. Bad JSON syntax is caught and reported through error, not thrown.
    /// </summary>
    public static bool TryParse(string json, out StreamCommand? command, out string? error)
    {
        command = null; error = null;
        JsonDocument document;
        try { document = JsonDocument.Parse(json); }
        catch (JsonException e) { error = "Input is not JSON: " + e.Message; return false; }
        // Disposing the document returns its pooled buffers on every return path, including the
        // early error returns.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { error = "Input must be a JSON object."; return false; }
            if (!root.TryGetProperty("t", out var tag) || tag.ValueKind != JsonValueKind.String)
            {
                error = "Input needs a string field t."; return false;
            }
            // The tag match is case sensitive, so "Pointer" reaches the default branch.
            switch (tag.GetString() ?? "")
            {
                case "pointer":
                    if (!Number(root, "x", out var x) || !Number(root, "y", out var y) || !Bool(root, "down", out var down))
                    { error = "A pointer needs numeric x, y and boolean down."; return false; }
                    // Coordinates that are not finite cannot be hit-tested, so refuse them.
                    if (!double.IsFinite(x) || !double.IsFinite(y))
                    { error = "Pointer coordinates must be finite."; return false; }
                    command = new StreamCommand { Kind = "pointer", X = x, Y = y, Down = down };
                    return true;
                case "knob":
                    // The instance string may be empty. Control and value must be JSON numbers
                    // that fit an Int32, so 1.5 or 3000000000 is rejected.
                    if (!(root.TryGetProperty("instance", out var instance) && instance.ValueKind == JsonValueKind.String)
                        || !Integer(root, "control", out var control)
                        || !(root.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String)
                        || !Integer(root, "value", out var value))
                    { error = "A knob needs instance, control, kind, and value."; return false; }
                    // The JSON "kind" field becomes the Knob property, while Kind stays "knob".
                    var action = kind.GetString() ?? "";
                    if (action is not ("turn" or "press" or "push"))
                    { error = "Knob kind must be turn, press, or push."; return false; }
                    command = new StreamCommand
                    {
                        Kind = "knob", Instance = instance.GetString() ?? "", Control = control, Knob = action, Value = value,
                    };
                    return true;
                case "release":
                    // A release needs no other fields, and any extra fields are ignored.
                    command = new StreamCommand { Kind = "release" };
                    return true;
                default:
                    error = "Unknown input t '" + tag.GetString() + "'.";
                    return false;
            }
        }
    }

    static bool Number(JsonElement o, string name, out double value)
    {
        value = 0;
        return o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out value);
    }

    static bool Integer(JsonElement o, string name, out int value)
    {
        value = 0;
        // TryGetInt32 fails for fractional or out-of-range numbers, which turns such input into a
        // parse error.
        return o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out value);
    }

    static bool Bool(JsonElement o, string name, out bool value)
    {
        value = false;
        // Only the JSON literals true and false count; strings such as "true" and the numbers 0
        // and 1 are rejected.
        if (!o.TryGetProperty(name, out var e)) return false;
        if (e.ValueKind == JsonValueKind.True) { value = true; return true; }
        if (e.ValueKind == JsonValueKind.False) return true;
        return false;
    }

    /// <summary>
    /// "R" with the invariant culture writes doubles that parse back to the same value, and
    /// JsonSerializer quotes and escapes the strings. A command that TryParse produced therefore
    /// parses back to equal fields. Any unknown kind is written as a release.
    /// </summary>
    public string ToJson()
    {
        return Kind switch
        {
            "pointer" => "{\"t\":\"pointer\",\"x\":" + X.ToString("R", CultureInfo.InvariantCulture)
                + ",\"y\":" + Y.ToString("R", CultureInfo.InvariantCulture) + ",\"down\":" + (Down ? "true" : "false") + "}",
            "knob" => "{\"t\":\"knob\",\"instance\":" + JsonSerializer.Serialize(Instance)
                + ",\"control\":" + Control.ToString(CultureInfo.InvariantCulture)
                + ",\"kind\":" + JsonSerializer.Serialize(Knob)
                + ",\"value\":" + Value.ToString(CultureInfo.InvariantCulture) + "}",
            _ => "{\"t\":\"release\"}",
        };
    }
}
