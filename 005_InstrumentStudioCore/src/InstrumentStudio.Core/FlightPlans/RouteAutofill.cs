using System.Globalization;
using System.Text.RegularExpressions;

namespace InstrumentStudio.Core.FlightPlans;

/// <summary>One navigation aid resolved from X-Plane's own data.</summary>
public readonly record struct NavPoint(string Ident, string Kind, double Lat, double Lon);

/// <summary>
/// Offline identifier -> position table built once from X-Plane's own data files.
/// Sources, preferring the files a simmer customised (Custom Data overrides the
/// default data) but falling back to the stock files so empty targets still resolve.
/// All parsing is culture-independent: the data uses '.' decimals.
/// </summary>
public sealed class NavIndex
{
    private readonly Dictionary<string, List<NavPoint>> _byIdent =
        new(StringComparer.OrdinalIgnoreCase);

    public int Airports { get; private set; }
    public int Navaids { get; private set; }
    public int Fixes { get; private set; }
    public string Source { get; private set; } = "";
    public bool IsEmpty => _byIdent.Count == 0;

    public void Add(NavPoint p)
    {
        if (!_byIdent.TryGetValue(p.Ident, out var list))
            _byIdent[p.Ident] = list = new List<NavPoint>();
        // De-duplicate by kind+position (custom data duplicates stock entries).
        foreach (var e in list)
            if (e.Kind == p.Kind && Math.Abs(e.Lat - p.Lat) < 0.0001 && Math.Abs(e.Lon - p.Lon) < 0.0001)
                return;
        list.Add(p);
        if (p.Kind == "Airport") Airports++;
        else if (p.Kind == "Fix") Fixes++;
        else Navaids++;
    }

    public IReadOnlyList<NavPoint> Find(string ident)
        => _byIdent.TryGetValue(ident, out var l) ? (IReadOnlyList<NavPoint>)l : Array.Empty<NavPoint>();

    static string Pick(string root, string name)
    {
        foreach (var p in new[] { Path.Combine(root, "Custom Data", name), Path.Combine(root, "Resources", "default data", name) })
            if (File.Exists(p)) return p;
        return null;
    }

    /// <summary>Loads whatever standard files exist under an X-Plane root; a missing
    /// file just contributes nothing.</summary>
    public static NavIndex FromXPlane(string root)
    {
        var idx = new NavIndex();
        var meta = Pick(root, "earth_aptmeta.dat");
        var nav = Pick(root, "earth_nav.dat");
        var fix = Pick(root, "earth_fix.dat");
        if (meta != null) foreach (var l in File.ReadLines(meta)) idx.AddAptMetaLine(l);
        if (nav != null) foreach (var l in File.ReadLines(nav)) idx.AddNavLine(l);
        if (fix != null) foreach (var l in File.ReadLines(fix)) idx.AddFixLine(l);
        idx.Source = root;
        return idx;
    }

    static readonly char[] Ws = { ' ', '\t' };

    static bool D(string s, out double v) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    // <id> <field> <lat> <lon> ...
    public void AddAptMetaLine(string line)
    {
        var f = line.Split(Ws, StringSplitOptions.RemoveEmptyEntries);
        if (f.Length >= 4 && f[0].Length <= 7
            && D(f[2], out var la) && D(f[3], out var lo) && Math.Abs(la) <= 90 && Math.Abs(lo) <= 180)
            Add(new NavPoint(f[0].ToUpperInvariant(), "Airport", la, lo));
    }

    // Waypoint rows: 2 NDB / 3 VOR / 13 DME; other row types are skipped.
    public void AddNavLine(string line)
    {
        var f = line.Split(Ws, StringSplitOptions.RemoveEmptyEntries);
        if (f.Length < 8 || !int.TryParse(f[0], out var type)
            || !D(f[1], out var la) || !D(f[2], out var lo)) return;
        var kind = type switch { 2 => "NDB", 3 => "VOR", 13 => "DME", _ => null };
        if (kind != null) Add(new NavPoint(f[7].ToUpperInvariant(), kind, la, lo));
    }

    // fix.dat: <lat> <lon> <name> <region>
    public void AddFixLine(string line)
    {
        var f = line.Split(Ws, StringSplitOptions.RemoveEmptyEntries);
        if (f.Length >= 3 && D(f[0], out var la) && D(f[1], out var lo)
            && Math.Abs(la) <= 90 && Math.Abs(lo) <= 180
            && !f[2].Equals("99", StringComparison.Ordinal))
            Add(new NavPoint(f[2].ToUpperInvariant(), "Fix", la, lo));
    }
}

public sealed class RouteResult
{
    public FlightPlan Plan { get; init; }                 // null when something is missing
    public List<string> Unknown { get; } = new();         // tokens that resolved to nothing
    public List<string> Airways { get; } = new();         // ATS airway designators in the text
    public string Message { get; init; } = "";
    public bool Ok => Plan != null;
}

/// <summary>
/// Turns pasted route text into a FlightPlan using X-Plane's own navaid and fix
/// data - no network. Each route token is looked up by identifier or read as a
/// lat/lon point. Airways (J60, UM736...) are reported, never guessed: silently
/// substituting points along an airway would fly a made-up track.
/// </summary>
public static class RouteText
{
    static readonly System.Text.RegularExpressions.Regex Airway =
        new(@"^[A-Z]{1,2}\d{1,4}[A-Z]?$", System.Text.RegularExpressions.RegexOptions.Compiled);
    // lat/lon written directly, so any point - even an unnamed one - can be routed to.
    static readonly System.Text.RegularExpressions.Regex Decimal =
        new(@"^(-?\d{1,2}(?:\.\d+)?)[/,](-?\d{1,3}(?:\.\d+)?)$", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly System.Text.RegularExpressions.Regex Icao =
        new(@"^(\d{2})(\d{2})?(\d{2})?([NS])/?(\d{3})(\d{2})?(\d{2})?([EW])$", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly System.Text.RegularExpressions.Regex Hemi =
        new(@"^([NS])(\d{1,2}(?:\.\d+)?)/?([EW])(\d{1,3}(?:\.\d+)?)$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Route tokens with DCT and DIRECT removed.</summary>
    public static string[] Tokens(string text)
        => (text ?? "").ToUpperInvariant()
           .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
           .Where(t => t != "DCT" && t != "DIRECT").ToArray();

    public static bool TryLatLon(string token, out double lat, out double lon)
    {
        lat = lon = 0;
        var t = token.ToUpperInvariant();
        System.Text.RegularExpressions.Match m;
        if ((m = Decimal.Match(t)).Success)
        {
            lat = P(m.Groups[1].Value); lon = P(m.Groups[2].Value);
        }
        else if ((m = Hemi.Match(t)).Success)
        {
            lat = P(m.Groups[2].Value) * (m.Groups[1].Value == "S" ? -1 : 1);
            lon = P(m.Groups[4].Value) * (m.Groups[3].Value == "W" ? -1 : 1);
        }
        else if ((m = Icao.Match(t)).Success)
        {
            lat = (P(m.Groups[1].Value) + P0(m.Groups[2].Value) / 60 + P0(m.Groups[3].Value) / 3600)
                  * (m.Groups[4].Value == "S" ? -1 : 1);
            lon = (P(m.Groups[5].Value) + P0(m.Groups[6].Value) / 60 + P0(m.Groups[7].Value) / 3600)
                  * (m.Groups[8].Value == "W" ? -1 : 1);
        }
        else return false;
        return Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180;
    }

    static double P(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    static double P0(string s) => s.Length == 0 ? 0 : P(s);

    public static double DistanceNm(double lat1, double lon1, double lat2, double lon2)
    {
        double r(double d) => d * Math.PI / 180;
        var a = Math.Pow(Math.Sin(r(lat2 - lat1) / 2), 2)
              + Math.Cos(r(lat1)) * Math.Cos(r(lat2)) * Math.Pow(Math.Sin(r(lon2 - lon1) / 2), 2);
        return 6880.13 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    public static RouteResult Resolve(string text, NavIndex index)
    {
        var toks = Tokens(text);
        if (toks.Length == 0) return new RouteResult { Message = "Type a route, for example: KSEA SEA OLM KPDX" };

        var rp = new List<NavPoint>[toks.Length];
        var res = new RouteResult();
        for (int i = 0; i < toks.Length; i++)
        {
            if (TryLatLon(toks[i], out var la, out var lo)) { rp[i] = new List<NavPoint> { new(toks[i], "LatLon", la, lo) }; continue; }
            var hits = index.Find(toks[i]).ToList();
            if (hits.Count == 0) (Airway.IsMatch(toks[i]) ? res.Airways : res.Unknown).Add(toks[i]);
            rp[i] = hits;
        }
        if (res.Unknown.Count > 0 || res.Airways.Count > 0)
        {
            var parts = new List<string>();
            if (res.Unknown.Count > 0)
                parts.Add("Not found: " + string.Join(", ", res.Unknown.Distinct()) + ".");
            if (res.Airways.Count > 0)
                parts.Add("Airways are not expanded: " + string.Join(", ", res.Airways.Distinct())
                          + "; type the fixes along the airway instead.");
            if (index.IsEmpty)
                parts.Add("No navigation data loaded: set the X-Plane folder (Advanced tab). Lat/lon points such as 47.45/-122.31 work without it.");
            var none = new RouteResult { Message = string.Join(" ", parts) };
            none.Unknown.AddRange(res.Unknown); none.Airways.AddRange(res.Airways);
            return none;
        }

        var plan = new FlightPlan { Name = "Route " + toks[0] + (toks.Length > 1 ? " - " + toks[^1] : "") };
        NavPoint? prev = null;
        for (int i = 0; i < toks.Length; i++)
        {
            var cand = rp[i];
            NavPoint pick;
            if (cand.Count == 1) pick = cand[0];
            else
            {
                // Same ident exists as a navaid and a fix: prefer the one near the
                // neighbouring unambiguous fixes along the route.
                NavPoint? anchor = prev ?? rp.Skip(i + 1).FirstOrDefault(x => x.Count == 1)?[0];
                pick = anchor is NavPoint a
                    ? cand.OrderBy(p => DistanceNm(a.Lat, a.Lon, p.Lat, p.Lon)).First()
                    : cand.Where(p => p.Kind == "Airport").Select(p => (NavPoint?)p).FirstOrDefault() ?? cand[0];
            }
            plan.Fixes.Add(new PlanFix(toks[i], pick.Lat, pick.Lon, 0));
            prev = pick;
        }
        return new RouteResult { Plan = plan, Message = $"Route loaded: {plan.Fixes.Count} points." };
    }

    // One parse per X-Plane folder, reused while the folder stays the same.
    static NavIndex _cached;
    static string _cachedRoot;
    static readonly object Gate = new();

    public static NavIndex IndexFor(string xplaneRoot)
    {
        lock (Gate)
        {
            var root = xplaneRoot ?? "";
            if (_cached != null && string.Equals(_cachedRoot, root, StringComparison.OrdinalIgnoreCase))
                return _cached;
            _cached = root.Length > 0 && Directory.Exists(root) ? NavIndex.FromXPlane(root) : new NavIndex();
            _cachedRoot = root;
            return _cached;
        }
    }
}
