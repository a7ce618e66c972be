using System.Globalization;
using System.Text;

namespace InstrumentStudio.Core.FlightPlans;

/// <summary>Writes an X-Plane v3.0 .fms flight plan.</summary>
/// <remarks>
/// <para>"I / 1100 Version / CYCLE / ADEP or DEP / ADES or DES / NUMENR" then "type name airway 0.000000 lat
/// lon" per row, with row types 1 airport, 2 NDB, 3 VOR, 11 fix, 28 user.</para>
/// <para>CYCLE is AIRAC, four digits: two-digit year then the two-digit cycle number.</para>
/// </remarks>
public static class FmsWriter
{
    /// <summary>AIRAC cycle for a date: year%100 then the 28-day period number within that year.</summary>
    /// <remarks>
    /// Anchored on 2020-01-02, which began AIRAC cycle 2001. Period numbers restart with the year.
    /// </remarks>
    public static string Airac(DateTime date)
    {
        DateTime anchor = new(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc);
        int periods = (int)Math.Floor((date.Date - anchor).TotalDays / 28.0);
        DateTime cycleStart = anchor.AddDays(28.0 * periods);
        int period = 1;
        for (DateTime d = cycleStart.AddDays(-28); d.Year == cycleStart.Year; d = d.AddDays(-28))
            period++;
        return string.Create(CultureInfo.InvariantCulture, $"{cycleStart.Year % 100:00}{period:00}");
    }

    /// <remarks><paramref name="today"/> defaults to the current UTC time.</remarks>
    public static string Write(GarminFpl plan, List<string> warnings, DateTime? today = null)
    {
        var rows = new List<(int Type, string Name, string Airway, double Lat, double Lon)>();
        string? pendingAirway = null;
        foreach (GarminPoint p in plan.Points)
        {
            if (!p.HasPosition)
            {
                if (p.IsAirway) pendingAirway = p.Ident.ToUpperInvariant();
                else warnings.Add($"X-Plane: left {p.Ident} out of the .fms; the .fpl has no position for it.");
                continue;
            }
            rows.Add((TypeCode(p.Type), Clean(p.Ident), pendingAirway ?? "DRCT", p.Lat!.Value, p.Lon!.Value));
            pendingAirway = null;
        }
        if (pendingAirway is not null)
            warnings.Add($"X-Plane: airway {pendingAirway} is the last route point and has no end fix; it was left out of the .fms.");
        if (rows.Count == 0) throw new InvalidDataException("No route points with a position for the .fms.");

        (int first, string fn, _, double flat, double flon) = rows[0];
        (int last, string ln, _, double llat, double llon) = rows[^1];
        bool firstAirport = first == 1, lastAirport = last == 1;

        // The first row is marked as the departure and the last as the destination.
        rows[0] = (first, fn, firstAirport ? "ADEP" : "DEP", flat, flon);
        if (rows.Count > 1) rows[^1] = (last, ln, lastAirport ? "ADES" : "DES", llat, llon);

        var sb = new StringBuilder();
        sb.Append("I\n1100 Version\n");
        sb.Append("CYCLE ").Append(Airac(today ?? DateTime.UtcNow)).Append('\n');
        sb.Append(firstAirport ? "ADEP " : "DEP ").Append(rows[0].Name).Append('\n');
        sb.Append(lastAirport ? "ADES " : "DES ").Append(rows[^1].Name).Append('\n');
        sb.Append("NUMENR ").Append(rows.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach ((int type, string name, string airway, double lat, double lon) in rows)
            sb.Append(string.Create(CultureInfo.InvariantCulture, $"{type} {name} {airway} 0.000000 {lat:0.000000} {lon:0.000000}")).Append('\n');
        return sb.ToString();
    }

    private static int TypeCode(string garminType) => garminType.ToUpperInvariant() switch
    {
        "AIRPORT" => 1,
        "NDB" => 2,
        "VOR" => 3,
        "INT" or "INT-VRP" => 11,
        _ => 28,
    };

    // X-Plane splits each row on whitespace, so a space inside a fix name would break the row.
    private static string Clean(string ident)
    {
        string curly = new(ident.Where(c => !char.IsWhiteSpace(c)).ToArray());
        return curly.Length == 0 ? "WPT" : curly.ToUpperInvariant();
    }
}
