using System.Globalization;
using System.Text.RegularExpressions;

namespace InstrumentStudio.Core;

/// <summary>An ordered routing of fixes, ready for the map: loaded from a
/// flight plan file (.fms or .pln).</summary>
public sealed class FlightPlan
{
	public string Name { get; set; } = "";
	public List<PlanFix> Fixes { get; } = new();

	public static FlightPlan Load(string path)
	{
		var text = File.ReadAllText(path);
		var plan = path.EndsWith(".pln", StringComparison.OrdinalIgnoreCase)
			? ParsePln(text) : ParseFms(text);
		plan.Name = Path.GetFileNameWithoutExtension(path);
		if (plan.Fixes.Count == 0)
			throw new InvalidDataException("No waypoints with coordinates in " + Path.GetFileName(path));
		return plan;
	}

	/// <summary>Centre + longitude span that frames the whole plan in a square viewport.</summary>
	public void Frame(out double centerLat, out double centerLon, out double spanLon)
	{
		double minLat = Fixes.Min(f => f.Lat), maxLat = Fixes.Max(f => f.Lat);
		double minLon = Fixes.Min(f => f.Lon), maxLon = Fixes.Max(f => f.Lon);
		centerLat = (minLat + maxLat) / 2;
		centerLon = (minLon + maxLon) / 2;
		// The larger of the two extents (at least 0.15 deg each), plus margin.
		double spanLat = Math.Max(0.15, maxLat - minLat), spanLon0 = Math.Max(0.15, maxLon - minLon);
		spanLon = Math.Max(spanLon0, spanLat) * 1.45;
	}

	// X-Plane .fms waypoint lines: type, ident, altitude, lat, lon. Lines
	// without at least six fields or valid coordinates are skipped.
	private static FlightPlan ParseFms(string text)
	{
		var plan = new FlightPlan();
		foreach (var raw in text.Split('\n'))
		{
			var line = raw.Trim();
			if (line.Length == 0 || line[0] == 'I') continue; // header + count lines
			var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length < 6) continue;
			if (!double.TryParse(parts[^2], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) ||
				!double.TryParse(parts[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
				continue;
			if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180) continue;
			double.TryParse(parts[^3], NumberStyles.Float, CultureInfo.InvariantCulture, out double alt);
			plan.Fixes.Add(new PlanFix(parts[1], lat, lon, alt));
		}
		return plan;
	}

	// .pln: WorldPosition "N43° 22' 9.4",W90° 31' 58.2",+16000.00" paired with
	// id="..." attributes. Plans carrying <Latitude>/<Longitude> floats are
	// handled as the fallback.
	private static FlightPlan ParsePln(string text)
	{
		var plan = new FlightPlan();
		var idPattern = new Regex("id=\"([^\"]+)\"");
		var wpPos = new Regex(@"<WorldPosition>([^<]+)</WorldPosition>", RegexOptions.IgnoreCase);
		var ids = idPattern.Matches(text);
		var positions = wpPos.Matches(text);
		for (int i = 0; i < positions.Count; i++)
		{
			if (TryWorldPosition(positions[i].Groups[1].Value, out double lat, out double lon, out double alt))
				plan.Fixes.Add(new PlanFix(i < ids.Count ? ids[i].Groups[1].Value : "WP" + (i + 1), lat, lon, alt));
		}
		if (plan.Fixes.Count > 0) return plan;

		var lats = Regex.Matches(text, @"<Latitude>(-?[\d.]+)</Latitude>", RegexOptions.IgnoreCase);
		var lons = Regex.Matches(text, @"<Longitude>(-?[\d.]+)</Longitude>", RegexOptions.IgnoreCase);
		int n = Math.Min(lats.Count, lons.Count);
		for (int i = 0; i < n; i++)
			plan.Fixes.Add(new PlanFix("WP" + (i + 1),
				double.Parse(lats[i].Groups[1].Value, CultureInfo.InvariantCulture),
				double.Parse(lons[i].Groups[1].Value, CultureInfo.InvariantCulture), 0));
		return plan;
	}

	public static bool TryWorldPosition(string raw, out double lat, out double lon, out double altFt)
	{
		lat = lon = altFt = 0;
		var m = Regex.Match(raw,
			@"([NS])\s*(\d+)[°º\s]+(\d+)['′\s]+([\d.]+)[""″]?\s*,\s*([EW])\s*(\d+)[°º\s]+(\d+)['′\s]+([\d.]+)",
			RegexOptions.IgnoreCase);
		if (!m.Success) return false;
		lat = Dms(m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, m.Groups[1].Value is "S" or "s");
		lon = Dms(m.Groups[6].Value, m.Groups[7].Value, m.Groups[8].Value, m.Groups[5].Value is "W" or "w");
		var alt = Regex.Match(raw, @"([+-]\d+(?:\.\d+)?)\s*$");
		if (alt.Success) double.TryParse(alt.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out altFt);
		return true;
	}

	private static double Dms(string deg, string min, string sec, bool neg)
	{
		double v = double.Parse(deg, CultureInfo.InvariantCulture)
			+ double.Parse(min, CultureInfo.InvariantCulture) / 60
			+ double.Parse(sec, CultureInfo.InvariantCulture) / 3600;
		return neg ? -v : v;
	}

	/// <summary>Initial great-circle bearing (true) from one point to another.</summary>
	public static double Bearing(double lat1, double lon1, double lat2, double lon2)
	{
		const double deg = Math.PI / 180;
		double y = Math.Sin((lon2 - lon1) * deg) * Math.Cos(lat2 * deg);
		double x = Math.Cos(lat1 * deg) * Math.Sin(lat2 * deg) - Math.Sin(lat1 * deg) * Math.Cos(lat2 * deg) * Math.Cos((lon2 - lon1) * deg);
		return (Math.Atan2(y, x) / deg + 360) % 360;
	}
}
