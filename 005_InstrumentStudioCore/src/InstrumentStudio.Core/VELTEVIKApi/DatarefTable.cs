using System.Globalization;
using System.Text.Json;

namespace InstrumentStudio.Core.VELTEVIKApi;

/// <summary>
/// An instrument's dataref table: the bindings of its <c>datarefs.json</c>, with the user's saved
/// overrides laid over them, and the value conversions a binding can apply.
/// </summary>
public sealed class DatarefTable
{
    private const string FileName = "datarefs.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>The conversions a binding can name: (id, label). "script" leaves the value to the
    /// script; "none" delivers it raw.</summary>
    public static readonly (string, string)[] Conversions =
    {
        ("script", "Script converts"),
        ("none", "None (raw value)"),
        ("hz_mhz", "Hz → MHz"),
        ("hz_khz", "Hz → kHz"),
        ("rad_deg", "Radians → degrees"),
        ("deg_rad", "Degrees → radians"),
        ("m_ft", "Meters → feet"),
        ("ft_m", "Feet → meters"),
        ("mps_kt", "m/s → knots"),
        ("kt_mps", "Knots → m/s"),
        ("mps_fpm", "m/s → feet/min"),
        ("inhg_hpa", "inHg → hPa"),
        ("hpa_inhg", "hPa → inHg"),
        ("c_f", "°C → °F"),
        ("f_c", "°F → °C"),
        ("kg_lb", "kg → lb"),
        ("lb_kg", "lb → kg")
    };

    public List<DatarefBinding> Bindings { get; set; } = new();

    /// <summary>The table the instrument ships in its root; empty when it ships none.</summary>
    public static DatarefTable Load(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return new DatarefTable();
        var path = Path.Combine(root, FileName);
        if (!InstrumentFs.Exists(path)) return new DatarefTable();
        return Parse(InstrumentFs.ReadAllText(path));
    }

    /// <summary>The instrument's table with the saved overrides of <paramref name="sidecarPath"/> laid
    /// over it: an override replaces the row with the same script name, or is added.</summary>
    public static DatarefTable LoadMerged(string root, string? sidecarPath)
    {
        var table = Load(root);
        if (string.IsNullOrWhiteSpace(sidecarPath) || !File.Exists(sidecarPath)) return table;
        foreach (var o in Parse(File.ReadAllText(sidecarPath)).Bindings)
        {
            table.Bindings.RemoveAll(b => string.Equals(b.Match, o.Match, StringComparison.Ordinal));
            table.Bindings.Add(o);
        }
        return table;
    }

    /// <summary>Where the overrides of a loaded package sit: beside the package.</summary>
    public static string SidecarFor(string loadedPath) => Path.ChangeExtension(loadedPath, ".datarefs.json");

    /// <summary>True when the host delivers the script's <paramref name="name"/> itself.</summary>
    public bool HostOwnsScript(string name) =>
        !string.IsNullOrWhiteSpace(name)
        && Bindings.Any(b => b.HostOwns && string.Equals(b.Match, name, StringComparison.Ordinal));

    /// <summary>The read rows that map the script's <paramref name="name"/> to another dataref.</summary>
    public IEnumerable<DatarefBinding> RowsFor(string name) =>
        Bindings.Where(b => b.IsRead && !b.HostOwns && !string.IsNullOrWhiteSpace(b.Dataref)
                            && string.Equals(b.Match, name, StringComparison.Ordinal));

    /// <summary>A sim value as the row delivers it: its element picked, then converted, scaled and
    /// offset. Text, and values the row leaves alone, pass through.</summary>
    public static object? Apply(object? value, DatarefBinding row)
    {
        value = SimBindSpec.PickIndex(value, row.Index);
        bool convert = !string.IsNullOrWhiteSpace(row.Conversion)
                       && !string.Equals(row.Conversion, "none", StringComparison.OrdinalIgnoreCase)
                       && !string.Equals(row.Conversion, "script", StringComparison.OrdinalIgnoreCase);
        if (!convert && row.Scale == null && row.Offset == null) return value;
        if (value is null or string) return value;
        if (value is Array a)
        {
            var values = new double[a.Length];
            for (var i = 0; i < a.Length; i++)
                values[i] = Deliver(Convert.ToDouble(a.GetValue(i), CultureInfo.InvariantCulture), row, convert);
            return values;
        }
        if (value is IConvertible c) return Deliver(c.ToDouble(CultureInfo.InvariantCulture), row, convert);
        return value;
    }

    /// <summary>One number through a conversion of <see cref="Conversions"/>; an unknown id leaves it as is.</summary>
    public static double ConvertOne(double value, string conversion) => conversion.Trim().ToLowerInvariant() switch
    {
        "hz_mhz" => value / 1_000_000d,
        "hz_khz" => value / 1_000d,
        "rad_deg" => value * 180d / Math.PI,
        "deg_rad" => value * Math.PI / 180d,
        "m_ft" => value / 0.3048,
        "ft_m" => value * 0.3048,
        "mps_kt" => value * 3600d / 1852d,
        "kt_mps" => value * 1852d / 3600d,
        "mps_fpm" => value / 0.3048 * 60d,
        "inhg_hpa" => value * 33.8639,
        "hpa_inhg" => value / 33.8639,
        "c_f" => value * 9d / 5d + 32d,
        "f_c" => (value - 32d) * 5d / 9d,
        "kg_lb" => value / 0.45359237,
        "lb_kg" => value * 0.45359237,
        _ => value
    };

    private static double Deliver(double value, DatarefBinding row, bool convert)
    {
        if (convert) value = ConvertOne(value, row.Conversion);
        return value * (row.Scale ?? 1d) + (row.Offset ?? 0d);
    }

    private static DatarefTable Parse(string json) =>
        JsonSerializer.Deserialize<DatarefTable>(json, Json) ?? new DatarefTable();
}
