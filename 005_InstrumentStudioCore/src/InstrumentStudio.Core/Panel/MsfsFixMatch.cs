namespace InstrumentStudio.Core;

/// <summary>
/// Matches a position against the simulator plan's own points by proximity, so a served leg can take the name of the fix it
/// sits on. The tolerance is tight: published fixes lie almost exactly on the plan point, free GPS points lie far away, and a
/// wide radius would reattribute whole legs to unrelated fixes.
/// </summary>
public static class MsfsFixMatch
{
    public const double MaxNm = 0.1;

    public readonly record struct Place(string Ident, double Lat, double Lon);

    /// <summary>Closest over the plan's own fixes that carry a position.</summary>
    public static string? OnPlan(MsfsRoute.Plan plan, double lat, double lon, double maxNm = MaxNm)
        => Closest(plan.Fixes.Where(f => f.Lat != 0 || f.Lon != 0).Select(f => new Place(f.Ident, f.Lat, f.Lon)), lat, lon, maxNm);

    /// <summary>The name of the sim-plan point closest to (<paramref name="lat"/>,
    /// <paramref name="lon"/>), or null when nothing is within <paramref name="maxNm"/> -
    /// a true DCT leg (both ends free GPS points) must stay ungrafted.</summary>
    public static string? Closest(IEnumerable<Place> places, double lat, double lon,
        double maxNm = MaxNm)
    {
        string? best = null;
        double bestNm = maxNm;
        foreach (Place p in places)
        {
            if (string.IsNullOrWhiteSpace(p.Ident)) continue;
            double nm = Nm(lat, lon, p.Lat, p.Lon);
            if (nm > bestNm) continue;
            bestNm = nm;
            best = p.Ident.Trim();
        }
        return best;
    }

    /// <summary>Great-circle distance in nautical miles (haversine).</summary>
    public static double Nm(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = (lat2 - lat1) * Math.PI / 180.0, dLon = (lon2 - lon1) * Math.PI / 180.0;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * Math.PI / 180.0)
            * Math.Cos(lat2 * Math.PI / 180.0) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 6_880.13 * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
    }
}
