using System.Globalization;

namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>
/// A live sim value as the Live column shows it: the value the sim sent, and, when the row picks an
/// element or converts it, what the instrument receives. A dash while nothing has arrived.
/// </summary>
public static class LiveValueText
{
    public static string Format(object? raw, DatarefBinding row)
    {
        if (raw is null) return "—";
        var sent = Text(raw);
        var delivered = Text(DatarefTable.Apply(raw, row));
        return delivered == sent ? sent : sent + " → " + delivered;
    }

    static string Text(object? value) => value switch
    {
        null => "—",
        string s => s,
        Array a => "[" + string.Join(", ", a.Cast<object?>().Select(Text)) + "]",
        IFormattable f => f.ToString(value is double or float ? "0.####" : null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };
}
