/*
 * Converts a parsed Garmin .fpl into the text of an MSFS .pln. Write first walks the plan's
 * points. Points without a position are dropped with a warning, except airway entries, whose
 * upper-cased ident is carried onto the next positioned point as its airway. The first and last
 * kept points become departure and destination, and each kept point becomes an ATCWaypoint built
 * with WaypointType and WorldPosition. The document is serialized as indented UTF-8 and returned
 * as a string.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace InstrumentStudio.Core.FlightPlans;

/// <summary>Writes an MSFS AceXML .pln from the .fpl's own data: nothing is invented or fetched.</summary>
/// <remarks>
/// A "SimBase.Document" Type="AceXML" version="1,0" holding a "FlightPlan.FlightPlan" with title, type,
/// route type, cruise altitude, departure and destination, and one ATCWaypoint per route point with its
/// type, world position, optional airway and, for non-user points, its ICAO ident and region.
/// </remarks>
public static class PlnWriter
{
    // The .fpl carries no cruise altitude, so this is written instead.
    public const int CruiseFt = 5000;

    public static string Write(GarminFpl plan, List<string> warnings)
    {
        var route = new List<(GarminPoint P, string? Airway)>();
        // Airway name waiting for the next positioned point. Two airway entries in a row keep only
        // the second, and an airway with no positioned point after it is lost.
        string? pending = null;
        foreach (GarminPoint p in plan.Points)
        {
            if (!p.HasPosition)
            {
                if (p.IsAirway) pending = p.Ident.ToUpperInvariant();
                else warnings.Add($"MSFS: left {p.Ident} out of the .pln; the .fpl has no position for it.");
                continue;
            }
            route.Add((p, pending));
            pending = null;
        }
        // With no positioned points there is no departure or destination to write.
        if (route.Count == 0) throw new InvalidDataException("No route points with a position for the .pln.");

        GarminPoint first = route[0].P, last = route[^1].P;
        // A route with any airway leg is written as LowAlt, and one without as Direct.
        bool lowAlt = route.Any(r => r.Airway is not null);
        // This warning is added on every call that gets this far.
        warnings.Add($"MSFS: the .fpl has no cruise altitude, so the .pln says {CruiseFt} ft. Change it in the MSFS planner if needed.");

        var doc = new XElement("FlightPlan.FlightPlan",
            new XElement("Title", first.Ident + " to " + last.Ident),
            new XElement("FPType", "IFR"),
            new XElement("RouteType", lowAlt ? "LowAlt" : "Direct"),
            new XElement("CruisingAlt", CruiseFt.ToString(CultureInfo.InvariantCulture)),
            new XElement("DepartureID", first.Ident),
            new XElement("DepartureLLA", WorldPosition(first.Lat!.Value, first.Lon!.Value)),
            new XElement("DestinationID", last.Ident),
            new XElement("DestinationLLA", WorldPosition(last.Lat!.Value, last.Lon!.Value)),
            new XElement("Descr", first.Ident + ", " + last.Ident),
            new XElement("DepartureName", first.Ident),
            new XElement("DestinationName", last.Ident),
            new XElement("AppVersion",
                new XElement("AppVersionMajor", "11"), new XElement("AppVersionBuild", "282174")));

        foreach ((GarminPoint p, string? airway) in route)
        {
            var wp = new XElement("ATCWaypoint",
                new XAttribute("id", p.Ident),
                new XElement("ATCWaypointType", WaypointType(p.Type)),
                new XElement("WorldPosition", WorldPosition(p.Lat!.Value, p.Lon!.Value)));
            // The airway goes on the point that follows it in the .fpl, which is the point where
            // that leg ends.
            if (airway is not null) wp.Add(new XElement("ATCAirway", airway));
            string atcType = WaypointType(p.Type);
            // User points get no ICAO block.
            if (atcType != "User")
            {
                var icao = new XElement("ICAO");
                // Airports, and points with an empty country code, get no ICAORegion.
                if (p.CountryCode.Length > 0 && atcType != "Airport")
                    icao.Add(new XElement("ICAORegion", p.CountryCode.Trim().ToUpperInvariant()));
                icao.Add(new XElement("ICAOIdent", p.Ident));
                wp.Add(icao);
            }
            doc.Add(wp);
        }

        var file = new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement("SimBase.Document", new XAttribute("Type", "AceXML"), new XAttribute("version", "1,0"),
                new XElement("Descr", "AceXML Document"), doc));

        using var ms = new MemoryStream();
        // Without a byte order mark, the decoded string does not begin with a stray U+FEFF
        // character.
        var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
        using (XmlWriter w = XmlWriter.Create(ms, settings)) file.Save(w);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public static string WaypointType(string garminType)
    {
        // A null type becomes empty and falls through to "User". For example, " vor-dme " becomes
        // "VOR-DME" and maps to VOR.
        string t = (garminType ?? "").Trim().ToUpperInvariant();
        if (t is "AIRPORT" or "AIRFIELD" or "APT") return "Airport";
        if (t.StartsWith("VOR", StringComparison.Ordinal) || t is "DME" or "VORTAC") return "VOR";
        if (t.StartsWith("NDB", StringComparison.Ordinal)) return "NDB";
        if (t is "INT" or "INT-VRP" or "INTERSECTION" or "FIX" or "WAYPOINT") return "Intersection";
        return "User";
    }

    /// <summary>
    /// Altitude is always written as +000000.00.
    /// </summary>
    public static string WorldPosition(double lat, double lon) => Dms(lat, "N", "S") + "," + Dms(lon, "E", "W") + ",+000000.00";

    // Seconds rounded to 2 dp BEFORE the splits, so 59.995 cannot print as 60.00".
    private static string Dms(double value, string pos, string neg)
    {
        string hemi = value < 0 ? neg : pos;
        // The whole value is in rounded seconds, so degrees and minutes come from integer splits.
        // For example, -33.5 gives 120600.00 s, which splits into deg 33, min 30, sec 0.00, and
        // "S33° 30' 0.00\"".
        double a = Math.Round(Math.Abs(value) * 3600, 2);
        int deg = (int)(a / 3600);
        int min = (int)((a - deg * 3600) / 60);
        double sec = a - deg * 3600 - min * 60;
        return string.Create(CultureInfo.InvariantCulture, $"{hemi}{deg}° {min}' {sec:0.00}\"");
    }
}
