using SkiaSharp;

namespace InstrumentStudio.Core;

/// <summary>
/// DEV MAP — a stand-in position source while no sim is running. It flies
/// a simple aircraft (along a loaded flight plan or wherever it is placed),
/// publishes the position, altitude, route and leg values a sim would, and
/// draws a map of the route and aircraft.
/// </summary>
public sealed class DevMap
{
	// Size of the fixed-order route block: waypoint slots and characters per name.
	public const int RouteMax = 100;
	public const int RouteName = 8;

	public double Lat { get; private set; } = 44.8819;
	public double Lon { get; private set; } = -93.2218;
	public double Heading { get; private set; } = 120;

	/// <summary>Map viewport.</summary>
	public double CenterLat { get; private set; } = 43.4;
	public double CenterLon { get; private set; } = -90.5;
	public double SpanLon { get; private set; } = 12;

	public MapTiles Tiles { get; } = new();

	/// <summary>Direction of travel (deg true). Drag sets Heading but flies
	/// Track, so you can teach a crab/wind/drift case.</summary>
	public double Track { get; private set; } = 120;

	/// <summary>Move the map viewport's centre.</summary>
	public void CenterOn(double lat, double lon)
	{
		CenterLat = lat;
		CenterLon = lon;
	}

	public void SetHeading(double deg) => Heading = ((deg % 360) + 360) % 360;

	public void SetTrack(double deg) => Track = ((deg % 360) + 360) % 360;

	/// <summary>Fly straight along Track at a constant groundspeed. No
	/// preset destination, no arrival behavior: the aircraft goes where it
	/// is steered. A lost frame just makes one longer step, which is still
	/// a straight line.</summary>
	public void Advance(double seconds, double speedKt, double trackDeg)
	{
		if (seconds <= 0 || seconds > 5 || speedKt <= 0) return;
		double nm = speedKt * (seconds / 3600.0);
		double th = ((trackDeg % 360) + 360) % 360 * Math.PI / 180;
		Lat = Math.Clamp(Lat + nm / 60 * Math.Cos(th), -85, 85);
		double c = Math.Cos(Lat * Math.PI / 180);
		Lon += nm / 60 * Math.Sin(th) / Math.Max(0.2, Math.Abs(c));
		if (Lon < -180) Lon += 360;
		else if (Lon > 180) Lon -= 360;
	}

	public string Summary
	{
		get
		{
			if (Plan == null) return "Dev map · no sim · no flight plan";
			return $"Dev map · no sim · {Plan.Name} · {Lat:0.000} {Lon:0.000}";
		}
	}

	/// <summary>FMS flight plan drawn over the basemap.</summary>
	public FlightPlan? Plan { get; private set; }

	/// <summary>0-based index of the active leg: the plan waypoint Track
	/// steers toward. Routes keep DEPARTURE first, so the first load starts
	/// at WP1 on that leg.</summary>
	public int DestIndex { get; private set; }

	/// <summary>Load a flight plan: frame it in the viewport, fly the first leg.</summary>
	public void Load(FlightPlan plan)
	{
		Plan = plan;
		DestIndex = plan.Fixes.Count > 1 ? 1 : 0;
		plan.Frame(out double cla, out double clo, out double sp);
		CenterLat = cla; CenterLon = clo; SpanLon = sp;
		var f = plan.Fixes[0];
		Place(f.Lat, f.Lon, f.AltFt > 0 ? f.AltFt : (double?)null);
	}

	/// <summary>Finest zoom allowed. Where a Sectional chart covers the
	/// viewport the floor is set by the chart scale; elsewhere the
	/// discovery-map floor applies.</summary>
	public double MinSpanLon(int width = 800)
	{
		if (!Tiles.UseSectional || Sectionals.ChartFor(CenterLat, CenterLon) == null)
			return 0.02;
		return (width / 1048576.0) * 360.0;
	}

	public void ZoomBy(double factor) => SpanLon = Math.Clamp(
		SpanLon * factor, MinSpanLon(), 160);

	/// <summary>Zoom about a normalized draw point so the geography under the
	/// cursor stays put — the point you're aiming at is the point you zoom on.</summary>
	public void ZoomAt(double factor, double nx, double ny, double aspect)
	{
		// Anchor in the same Mercator space the renderer projects with — else
		// the geography under the cursor drifts as you zoom on latitude != 0.
		double gx = CenterLon + (nx - 0.5) * SpanLon;
		double gy = MercY(CenterLat) + (ny - 0.5) * SpanLon / 360 / Math.Max(0.2, aspect);
		ZoomBy(factor);
		CenterLon = gx - (nx - 0.5) * SpanLon;
		CenterLat = InvMercY(gy - (ny - 0.5) * SpanLon / 360 / Math.Max(0.2, aspect));
	}

	/// <summary>Drag the map: dn* are normalized viewport deltas (cursor motion).</summary>
	public void Pan(double dnx, double dny, double aspect)
	{
		CenterLon -= dnx * SpanLon;
		if (CenterLon < -180) CenterLon += 360;
		else if (CenterLon > 180) CenterLon -= 360;
		double v = MercY(CenterLat) - dny * SpanLon / 360 / Math.Max(0.2, aspect);
		CenterLat = InvMercY(Math.Clamp(v, 0, 1));
	}

	public void PlaceNormalized(double nx, double ny, double aspect)
	{
		double lon = CenterLon + (nx - 0.5) * SpanLon;
		double spanY = (SpanLon / 360) / Math.Max(0.2, aspect);
		double y = MercY(CenterLat) + (ny - 0.5) * spanY;
		Place(InvMercY(y), lon, null);
	}

	public void Place(double lat, double lon, double? altFt)
	{
		Lat = Math.Clamp(lat, -85, 85);
		Lon = Math.Clamp(lon, -180, 180);
		// Teleporting near a leg hands off to it: Track/Heading aim at whatever
		// is ahead, and Advance flies that.
		var plan = Plan;
		if (plan != null && plan.Fixes.Count > 1)
		{
			var near = plan.Fixes
				.Select(f => (f, d: Dist2(Lat, Lon, f.Lat, f.Lon)))
				.OrderBy(t => t.d).First();
			// Find the far end of the nearest leg — never the same waypoint the
			// aircraft is sitting on.
			int near0 = plan.Fixes.FindIndex(f => f.Ident == near.f.Ident && f.Lat == near.f.Lat);
			int dest = near0 >= 0 && near0 < plan.Fixes.Count - 1 ? near0 + 1
				: Math.Max(near0, 0);
			DestIndex = dest;
			var next = plan.Fixes[dest];
			if (Math.Abs(next.Lat - Lat) > 1e-6 || Math.Abs(next.Lon - Lon) > 1e-6)
				Track = Heading = FlightPlan.Bearing(Lat, Lon, next.Lat, next.Lon);
		}
		_pendingAlt = altFt;
	}

	double? _pendingAlt;

	/// <summary>Write the fixed-order route block the plugin consumes, under
	/// both the veltevik/route and the rxp_route names.</summary>
	public void PublishRoute(Action<string, object> write)
	{
		var fixes = Plan?.Fixes ?? new List<PlanFix>();
		int count = Math.Min(fixes.Count, RouteMax);
		var lat = new double[RouteMax];
		var lon = new double[RouteMax];
		var names = new int[RouteMax * RouteName];
		for (int i = 0; i < count; i++)
		{
			lat[i] = fixes[i].Lat;
			lon[i] = fixes[i].Lon;
			string id = fixes[i].Ident ?? "";
			for (int k = 0; k < Math.Min(id.Length, RouteName); k++)
				names[i * RouteName + k] = id[k] < 128 ? id[k] : '?';
		}
		foreach (string ns in new[] { "veltevik/route", "rxp_route" })
		{
			write(ns + "/count", count);
			write(ns + "/dest", count > 0 ? Math.Min(DestIndex, count - 1) : 0);
			// 1 while a plan is loaded, 0 otherwise.
			write(ns + "/source", count > 0 ? 1 : 0);
			write(ns + "/lat", lat);
			write(ns + "/lon", lon);
			write(ns + "/names", names);
		}
	}

	public void Publish(SimBus bus, double altitudeFt, double speedKt = 110)
		=> Publish(bus.Write, altitudeFt, speedKt);

	public void Publish(Action<string, object> write, double altitudeFt, double speedKt = 110)
	{
		double alt = _pendingAlt ?? altitudeFt;
		_pendingAlt = null;
		write("sim/flightmodel/position/latitude", Lat);
		write("sim/flightmodel/position/longitude", Lon);
		write("sim/flightmodel/position/true_psi", Heading);
		write("sim/flightmodel/position/mag_psi", Heading);
		write("sim/flightmodel/position/elevation", alt * 0.3048);
		write("sim/cockpit2/gauges/indicators/altitude_ft_pilot", alt);
		write("PRESSURE ALTITUDE", alt);
		write("INDICATED ALTITUDE", alt);
		write("sim/flightmodel2/position/pressure_altitude", alt * 0.3048);
		PublishRoute(write);
		PublishLeg(write, speedKt);
	}

	/// <summary>Publish position-local FMS facts: distance/time/bearing to the ACTIVE
	/// leg's end fix, its ident, and the destination ident.</summary>
	public void PublishLeg(Action<string, object> write, double speedKt)
	{
		if (Plan == null || Plan.Fixes.Count == 0) return;
		int di = Math.Clamp(DestIndex, 0, Plan.Fixes.Count - 1);
		var w = Plan.Fixes[di];

		double nm = HaversineNm(Lat, Lon, w.Lat, w.Lon);
		double brg = FlightPlan.Bearing(Lat, Lon, w.Lat, w.Lon);
		double min = speedKt > 1 ? nm / speedKt * 60 : 0;

		string ident = w.Ident ?? "";
		var route = Plan.Fixes[Plan.Fixes.Count - 1];
		string dst = route.Ident ?? "";
		write("sim/cockpit2/radios/indicators/gps_dme_distance_nm", nm);
		write("sim/cockpit2/radios/indicators/gps_dme_time_min", min);
		write("sim/cockpit2/radios/indicators/gps_bearing_deg_mag", brg);
		write("sim/cockpit2/radios/indicators/gps_nav_id", ident);
		write("GPS WP NEXT ID", ident);
		write("GPS WP DISTANCE", nm);
		write("GPS WP BEARING", brg);
		write("GPS ETE", min);
		write("GPS WP DEST ID", dst);
	}

	/// <summary>Great-circle distance in NM (mean Earth radius ~3440.065 nm).</summary>
	public static double HaversineNm(double lat1, double lon1, double lat2, double lon2)
	{
		const double R = 3440.065;
		const double deg = Math.PI / 180.0;
		double dLat = (lat2 - lat1) * deg;
		double dLon = (lon2 - lon1) * deg;
		double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
			+ Math.Cos(lat1 * deg) * Math.Cos(lat2 * deg)
			* Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
		return R * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
	}

	public SKBitmap Render(int width, int height)
	{
		var bmp = new SKBitmap(width, height, false);
		using var c = new SKCanvas(bmp);
		c.Clear(new SKColor(0x0E, 0x14, 0x1B));
		// Legacy parameter — the viewport is always north-up now.
		double north = 0;
		DrawBasemap(c, width, height);

		if (Plan is { Fixes.Count: > 0 } plan)
		{
			using (var line = new SKPaint { Color = RouteColor, StrokeWidth = 2f, IsAntialias = true, Style = SKPaintStyle.Stroke })
			using (var path = new SKPath())
			{
				var first = plan.Fixes[0];
				path.MoveTo(X(first.Lon, width), Y(first.Lat, height, north));
				for (int i = 1; i < plan.Fixes.Count; i++)
					path.LineTo(X(plan.Fixes[i].Lon, width), Y(plan.Fixes[i].Lat, height, north));
				c.DrawPath(path, line);
			}

			using var fix = new SKPaint { Color = new SKColor(0xE8, 0xE8, 0xE8), IsAntialias = true };
			using var label = new SKPaint { Color = new SKColor(0xB0, 0xB4, 0xBC), TextSize = 12, IsAntialias = true };
			foreach (var f in plan.Fixes)
			{
				float sx = X(f.Lon, width), sy = Y(f.Lat, height, north);
				c.DrawCircle(sx, sy, 4f, fix);
				c.DrawText(f.Ident, sx + 6, sy - 6, label);
			}
		}

		DrawAircraft(c, X(Lon, width), Y(Lat, height, north), Heading);

		using var creditBg = new SKPaint { Color = new SKColor(255, 255, 255, 190) };
		using var creditText = new SKPaint { Color = new SKColor(0x28, 0x28, 0x28), TextSize = 10, IsAntialias = true };
		string credit = Tiles.SectionalShown
			? Sectionals.Attribution + " · © OpenStreetMap contributors"
			: "© OpenStreetMap contributors";
		float cw = creditText.MeasureText(credit);
		c.DrawRect(width - cw - 8, height - 14, cw + 8, 14, creditBg);
		c.DrawText(credit, width - cw - 4, height - 3, creditText);
		return bmp;
	}

	// The aircraft is drawn on the basemap as a plan-view glyph at its position,
	// rotated to its heading.
	private static void DrawAircraft(SKCanvas canvas, float x, float y, double headingDeg)
	{
		canvas.Save();
		canvas.Translate(x, y);
		canvas.RotateDegrees((float)headingDeg);
		using var fill = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Fill };
		using var path = new SKPath();
		// A small plan-view glyph pointing to the north-up screen: nose, delta
		// wings, sweep tail. Centred on the position so the dot is the fix and
		// the nose traces heading.
		path.MoveTo(0, -14);
		path.LineTo(8, 10);
		path.LineTo(0, 5);
		path.LineTo(-8, 10);
		path.Close();
		canvas.DrawPath(path, fill);
		canvas.Restore();
	}

	private float X(double lon, int width) { _w = width; return (float)((lon - (CenterLon - SpanLon / 2)) / SpanLon * width); }
	private float Y(double lat, int height, double north)
	{
		double spanY = _w / (SpanLon / 360);
		return (float)(height / 2.0 + (MercY(lat) - MercY(CenterLat)) * spanY);
	}
	// Web Mercator, normalised 0..1 (equal on the square renderer; exact on screen).
	public static double MercY(double lat)
	{
		double r = Math.Clamp(lat, -85.05, 85.05) * Math.PI / 180;
		return (1 - Math.Log(Math.Tan(r) + 1 / Math.Cos(r)) / Math.PI) / 2;
	}
	public static double InvMercY(double y) => Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y))) * 180 / Math.PI;
	private int _w = 800, _h = 420;

	private void DrawBasemap(SKCanvas canvas, int width, int height)
	{
		_w = width; _h = height;
		// World pixel size at zoom z: 256 * 2^z pixels for 360 deg longitude.
		double worldPx = width / (SpanLon / 360.0);
		int z = Math.Clamp((int)Math.Round(Math.Log2(worldPx / 256.0)), 0, 18);
		double tilePx = worldPx / (1 << z);
		// Centre of viewport in world pixels.
		double cx = (CenterLon + 180.0) / 360.0 * worldPx;
		double cy = MercY(CenterLat) * worldPx;
		double x0 = cx - width / 2.0, y0 = cy - height / 2.0;
		int minTx = (int)Math.Floor(x0 / tilePx), minTy = (int)Math.Floor(y0 / tilePx);
		int maxTx = (int)Math.Floor((x0 + width) / tilePx), maxTy = (int)Math.Floor((y0 + height) / tilePx);
		using var seam  = new SKPaint { Color = new SKColor(0x28, 0x34, 0x40), StrokeWidth = 1f, IsAntialias = true, Style = SKPaintStyle.Stroke };
		using var dim   = new SKPaint { Color = new SKColor(0, 0, 0, 0x46) };
		if ((maxTx - minTx + 1) * (maxTy - minTy + 1) > 120) { return; } // guard runaway at deep zoom
		using var sample = new SKPaint { FilterQuality = SKFilterQuality.Medium };

		// Sectional tiles are only asked for up to zoom 12.
		int baseZ = Math.Min(z, 12);
		Tiles.BeginFrame();
		bool charted = false;
		for (int ty = minTy; ty <= maxTy; ty++)
		for (int tx = minTx; tx <= maxTx; tx++)
		{
			var dst = SKRect.Create((float)(tx * tilePx - x0), (float)(ty * tilePx - y0),
				(float)tilePx + 0.5f, (float)tilePx + 0.5f);
			var sectional = baseZ == z
				? Tiles.GetSectional(z, tx, ty) : null;
			// An opaque chart tile covers the basemap entirely.
			bool opaque = sectional != null && SectionalOpaque(sectional);
			if (sectional != null && opaque)
			{
				canvas.DrawBitmap(sectional, dst, sample);
				charted = true;
				continue;
			}
			// Otherwise the basemap goes underneath and a transparent chart tile
			// is drawn over it.
			{
				var t = Tiles.Get(z, tx, ty);
				if (t != null) canvas.DrawBitmap(t, dst, sample);
				else canvas.DrawRect(dst, seam); // tile not yet fetched
			}
			if (sectional != null)
			{
				canvas.DrawBitmap(sectional, dst, sample);
				charted = true;
			}
		}
		Tiles.EndFrame();
		// No dim while charted.
		if (!charted) canvas.DrawRect(0, 0, width, height, dim);
	}

	// A chart tile counts as opaque when all four corner pixels are.
	private static bool SectionalOpaque(SKBitmap b)
	{
		int lastX = b.Width - 1, lastY = b.Height - 1;
		foreach (var (x, y) in new[] { (0, 0), (lastX, 0), (0, lastY), (lastX, lastY) })
			if (b.GetPixel(x, y).Alpha != 255) return false;
		return true;
	}

	private static double Dist2(double lat1, double lon1, double lat2, double lon2)
	{
		double dLat = lat1 - lat2, dLon = lon1 - lon2;
		return dLat * dLat + dLon * dLon;
	}

	private static double NiceStep(double raw)
	{
		double mag = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(raw, 0.0001))));
		double n = raw / mag;
		return (n < 2 ? 1 : n < 5 ? 2 : 5) * mag;
	}

	// The route line, in magenta.
	public static readonly SKColor RouteColor = new(0xFF, 0x00, 0xFF);
}
