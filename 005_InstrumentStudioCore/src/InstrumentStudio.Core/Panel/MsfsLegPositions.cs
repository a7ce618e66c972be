namespace InstrumentStudio.Core;

/// <summary>
/// Fills route legs that MSFS reports without a position. Every position an ident resolves to is remembered by name in the
/// process; legs that came back at zero are filled from that memory and then from the caller's own lookup.
/// </summary>
public static class MsfsLegPositions
{
    private static readonly Dictionary<string, (double Lat, double Lon)> Facility = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Learns a position from any valid, non-zero answer this process already resolved.</summary>
    public static void Remember(string? ident, double lat, double lon)
    {
        if (string.IsNullOrWhiteSpace(ident) || lat is < -90 or > 90 || lon is < -180 or > 180 || lat == 0 && lon == 0) return;
        lock (Facility) Facility[ident.Trim()] = (lat, lon);
    }

    public static bool TryFacility(string? ident, out double lat, out double lon)
    {
        lat = lon = 0;
        if (string.IsNullOrWhiteSpace(ident)) return false;
        lock (Facility)
        {
            if (!Facility.TryGetValue(ident.Trim(), out (double Lat, double Lon) hit)) return false;
            lat = hit.Lat; lon = hit.Lon;
            return true;
        }
    }

    /// <summary>Fills every route leg that came back at zero from the ident memory, then from <paramref name="lookup"/>
    /// (a facility position by exact ident).</summary>
    public static void Fill(MsfsRoute.Plan plan, Func<string, (double Lat, double Lon)?> lookup)
    {
        foreach (MsfsRoute.Fix fix in plan.Fixes)
        {
            if (fix.Lat != 0 || fix.Lon != 0 || string.IsNullOrWhiteSpace(fix.Ident)) continue;
            if (TryFacility(fix.Ident, out double lat, out double lon)) { fix.Lat = lat; fix.Lon = lon; continue; }
            (double Lat, double Lon)? hit = lookup(fix.Ident);
            if (hit is { } v && (v.Lat != 0 || v.Lon != 0)) { fix.Lat = v.Lat; fix.Lon = v.Lon; }
        }
    }
}
