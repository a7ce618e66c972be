using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace InstrumentStudio.Core.FlightPlans;

/// <summary>
/// A Garmin flight plan (.fpl file) read for the Map: its route points and, where the file
/// holds them, their positions. Points are matched to the file's waypoint table by identifier
/// AND waypoint type, because an airport and a fix can share one (ITO, ITO2, TULIP01).
/// </summary>
public sealed class GarminFpl
{
    public string SourcePath { get; private set; } = "";
    public string RouteName { get; private set; } = "";

    /// <summary>Every route point, in flight order. Points that cannot be placed keep their identifier.</summary>
    public List<GarminPoint> Points { get; } = [];

    /// <summary>Anything in the file that could not be used exactly as written. For the log.</summary>
    public List<string> Warnings { get; } = [];

    /// <summary>The points in flight order with a position, which is what the Map draws.</summary>
    public IEnumerable<GarminPoint> Located => Points.Where(p => p.HasPosition);

    /// <summary>The route name from the file, or the file name when the file has none.</summary>
    public string Title
        => RouteName.Length > 0 ? RouteName : Path.GetFileNameWithoutExtension(SourcePath);

    public static GarminFpl Load(string path)
    {
        byte[] data;
        try
        {
            data = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException(Path.GetFileName(path) + " is not a readable Garmin flight-plan file: " + ex.Message, ex);
        }

        var plan = FromBytes(data);
        plan.SourcePath = Path.GetFullPath(path);
        return plan;
    }

    public static GarminFpl FromBytes(byte[] data) => Parse(ReadXml(data));

    /// <summary>
    /// Reads a .fpl 's XML after decoding its text as UTF-8 or UTF-16 (see <see cref="Decode"/>).
    /// Malformed XML is reported as an invalid flight-plan file.
    /// </summary>
    public static XDocument ReadXml(byte[] data)
    {
        try
        {
            return XDocument.Parse(Decode(data), LoadOptions.None);
        }
        catch (XmlException ex)
        {
            throw new InvalidDataException("not a Garmin .fpl file: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The file's text. A byte order mark decides it; without one an all-ASCII UTF-16 file still
    /// tells itself apart, because most of its characters are a byte and a zero.
    /// </summary>
    public static string Decode(ReadOnlySpan<byte> data)
    {
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            return Encoding.UTF8.GetString(data[3..]);
        }

        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
        {
            return Text(Encoding.Unicode, data[2..]);
        }

        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
        {
            return Text(Encoding.BigEndianUnicode, data[2..]);
        }

        if (Utf16WithoutBom(data) is { } encoding)
        {
            return Text(encoding, data);
        }

        return Encoding.UTF8.GetString(data);
    }

    private static string Text(Encoding encoding, ReadOnlySpan<byte> data)
    {
        if ((data.Length & 1) == 1)
        {
            data = data[..^1];
        }

        return encoding.GetString(data);
    }

    /// <summary>
    /// UTF-16 without a byte order mark, named by its own bytes: .fpl content is ASCII, so one
    /// byte of each pair is almost always a zero. The first 64 bytes are probed, and the file is
    /// refused when neither byte of the pair is zero in at least three pairs out of four.
    /// </summary>
    private static Encoding Utf16WithoutBom(ReadOnlySpan<byte> data)
    {
        var probe = Math.Min(data.Length, 64);
        if ((probe & 1) == 1)
        {
            probe--;
        }

        if (probe < 4)
        {
            return null;
        }

        var pairs = probe / 2;
        var leadingZero = 0;
        var trailingZero = 0;
        for (var i = 0; i < probe; i += 2)
        {
            var aZero = data[i] == 0;
            var bZero = data[i + 1] == 0;
            if (!aZero && bZero)
            {
                leadingZero++;
            }
            else if (aZero && !bZero)
            {
                trailingZero++;
            }
        }

        if (leadingZero * 4 >= pairs * 3 && leadingZero > trailingZero)
        {
            return Encoding.Unicode;
        }

        if (trailingZero * 4 >= pairs * 3 && trailingZero > leadingZero)
        {
            return Encoding.BigEndianUnicode;
        }

        return null;
    }

    public static GarminFpl Parse(XDocument doc)
    {
        var root = doc.Root;
        if (root is null || root.Name.LocalName != "flight-plan")
        {
            throw new InvalidDataException("The file is not a Garmin flight plan (no <flight-plan> element).");
        }

        var plan = new GarminFpl();
        var table = new Dictionary<string, GarminPoint>(StringComparer.OrdinalIgnoreCase);
        var byIdent = new Dictionary<string, List<GarminPoint>>(StringComparer.OrdinalIgnoreCase);

        foreach (var wr in Children(Child(root, "waypoint-table"), "waypoint"))
        {
            var ident = Text(wr, "identifier");
            if (ident.Length == 0)
            {
                continue;
            }

            var type = Text(wr, "type");
            var country = Text(wr, "country-code");
            double? lat = Number(Text(wr, "lat"));
            double? lon = Number(Text(wr, "lon"));
            if (lat.HasValue && Math.Abs((double)lat) > 90)
            {
                lat = null;
            }

            if (lon.HasValue && Math.Abs((double)lon) > 180)
            {
                lon = null;
            }

            var point = new GarminPoint(ident, type, country, lat, lon, Number(Text(wr, "elevation")), false);
            table[Key(ident, type, country)] = point;
            if (!byIdent.TryGetValue(ident, out var group))
            {
                byIdent[ident] = group = [];
            }

            group.Add(point);
        }

        var route = Child(root, "route");
        if (route is null)
        {
            throw new InvalidDataException("The flight plan has no <route>.");
        }

        plan.RouteName = Text(route, "route-name");
        foreach (var r in Children(route, "route-point"))
        {
            var ident = Text(r, "waypoint-identifier");
            if (ident.Length == 0)
            {
                continue;
            }

            var type = Text(r, "waypoint-type");
            var country = Text(r, "waypoint-country-code");
            if (table.TryGetValue(Key(ident, type, country), out var exact)
                || (byIdent.TryGetValue(ident, out var group) && (exact = Pick(group, type)) is not null))
            {
                plan.Points.Add(exact with { IsAirway = false });
                continue;
            }

            var airway = LooksLikeAirway(ident, type);
            plan.Points.Add(new GarminPoint(ident, type, country, null, null, null, airway));
            plan.Warnings.Add(airway
                ? $"Route point {ident} is an airway and its fixes are not in the file. "
                + "Kept the identifier; Studio does not download nav data."
                : $"Route point {ident} ({(type.Length > 0 ? type : "no type")}) is not in the file's waypoint table, "
                + "so it has no position. Kept the identifier.");
        }

        if (!plan.Points.Any(p => p.HasPosition))
        {
            throw new InvalidDataException("The flight plan has no route points with a position.");
        }

        return plan;
    }

    /// <summary>
    /// One map, one plan. Points without a position are left out of the Map's route because it
    /// draws lines between coordinates.
    /// </summary>
    public FlightPlan ToMapPlan()
    {
        var plan = new FlightPlan { Name = Title };
        foreach (var point in Located)
        {
            plan.Fixes.Add(new PlanFix(point.Ident, point.Lat!.Value, point.Lon!.Value, 0));
        }

        return plan;
    }

    private static GarminPoint Pick(List<GarminPoint> candidates, string type)
    {
        foreach (var candidate in candidates)
        {
            if (string.Equals(candidate.Type, type, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return candidates.Count == 1 ? candidates[0] : null;
    }

    private static bool LooksLikeAirway(string ident, string type)
        => type.Contains("AIRWAY", StringComparison.OrdinalIgnoreCase)
           || Regex.IsMatch(ident, @"^(V|J|T|Q|A|B|G|R|UA|UB|UG|UL|UM|UN|UR|UT|UZ|L|M|N|W|Y|Z)\d{1,4}[A-Z]?$",
                RegexOptions.IgnoreCase) && type.Length == 0;

    private static string Key(string ident, string type, string country)
        => ident.ToUpperInvariant() + "|" + type.ToUpperInvariant() + "|" + country.ToUpperInvariant();

    private static XElement Child(XElement parent, string name)
        => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    private static IEnumerable<XElement> Children(XElement parent, string name)
        => parent?.Elements().Where(e => e.Name.LocalName == name) ?? Enumerable.Empty<XElement>();

    private static string Text(XElement parent, string name) => Child(parent, name)?.Value.Trim() ?? "";

    private static double? Number(string text)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : null;
}

/// <summary>
/// One route point. <paramref name="IsAirway"/> marks a point the file names but does not
/// describe, so the report can say it was kept rather than dropped.
/// </summary>
public sealed record GarminPoint(
    string Ident,
    string Type,
    string CountryCode,
    double? Lat,
    double? Lon,
    double? Elevation,
    bool IsAirway)
{
    public bool HasPosition => Lat.HasValue && Lon.HasValue;
}
