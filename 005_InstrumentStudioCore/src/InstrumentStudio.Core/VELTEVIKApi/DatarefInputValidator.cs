using System.Globalization;

namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>
/// Checks what an author types into a dataref row: a value to send, a count and an element.
/// Each check returns the problem in words, or null when the text is fine.
/// </summary>
public static class DatarefInputValidator
{
    /// <summary>A value of the given type (FLOAT, DOUBLE, INT or STRING); numbers use a dot for decimals.</summary>
    public static string? ValidateValue(string type, string? text)
    {
        var t = (text ?? "").Trim();
        var kind = (type ?? "").Trim().ToUpperInvariant();
        if (kind.StartsWith("STRING", StringComparison.Ordinal)) return null;
        if (t.Length == 0) return "Type a number.";
        if (kind.StartsWith("INT", StringComparison.Ordinal))
            return int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                ? null : "Type a whole number, e.g. 1 or -3.";
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)
            ? null : "Type a number, with a dot for decimals, e.g. 1.5.";
    }

    /// <summary>How many values the dataref holds: a whole number, 1 or more.</summary>
    public static string? ValidateCount(string? text)
    {
        var t = (text ?? "").Trim();
        return int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n >= 1
            ? null : "Count must be a whole number, 1 or more.";
    }

    /// <summary>Which element: 0 for the whole value, 1 to count for one element of an array.</summary>
    public static string? ValidateElement(string? text, int? count)
    {
        var t = (text ?? "").Trim();
        if (!int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            return "Element must be a whole number, 0 or more.";
        if (count is { } c && n > c)
            return $"Element {n} is past the end: the dataref holds {c} value{(c == 1 ? "" : "s")}.";
        return null;
    }
}
