using System.Globalization;

namespace InstrumentStudio.Core;

/// <summary>
/// Turns the gauge's flight-plan replies into a complete plan. It publishes the plan on the simulator bus under the same route
/// variables the X-Plane side uses (veltevik/route/* and rxp_route/*), so the panel reads both simulators the same way.
/// Nothing here talks to SimConnect or throws: it is the pure half of the MSFS flight-plan feed.
/// </summary>
public static class MsfsRoute
{
    /// <summary>Maximum plan size published on the bus.</summary>
    public const int Max = 100;

    /// <summary>Characters per fix ident in the published names array.</summary>
    public const int Name = 8;

    private static string _rawNext = "";

    /// <summary>True when the reply came from MSFS's own flight-plan reader ("src=fs9gps").</summary>
    public static bool FromAvionics(string? result) => Has(result, "src=fs9gps");

    /// <summary>True when the reply carries both "src=efb" and "efb=hit".</summary>
    public static bool EfbHit(string? result) => Has(result, "src=efb") && Has(result, "efb=hit");

    private static bool Has(string? result, string flag)
    {
        if (string.IsNullOrEmpty(result)) return false;
        foreach (string token in result.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (token.Equals(flag, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Reply header: "count dest source ...". False when malformed.</summary>
    public static bool TryParseHeader(string? result, out int count, out int dest, out int source)
    {
        count = dest = source = 0;
        string[] token = (result ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return token.Length >= 3 && int.TryParse(token[0], out count) && int.TryParse(token[1], out dest) && int.TryParse(token[2], out source);
    }

    /// <summary>One fix per line: "ident lat lon". Lines without a position are skipped.</summary>
    public static List<Fix> ParseFixes(string? text)
    {
        List<Fix> fixes = new();
        foreach (string line in (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] token = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (token.Length >= 3
                && double.TryParse(token[^2], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
                && double.TryParse(token[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
            {
                // The ident may itself contain spaces - rejoin the head exactly.
                string ident = string.Join(" ", token[..^2]);
                fixes.Add(new Fix { Ident = ident.Length == 0 ? "-" : ident, Lat = lat, Lon = lon });
            }
        }
        return fixes;
    }

    /// <summary>Writes the plan onto the bus as the route variables, under both bus names. An open X-Plane plugin bus is left
    /// alone: it publishes its own route.</summary>
    public static void Publish(SimBus bus, Plan plan)
    {
        if (bus is XPlanePluginBus plugin && plugin.IsOpen) return;
        int count = Math.Min(plan.Fixes.Count, Max);
        double[] lats = new double[Max], lons = new double[Max];
        int[] names = new int[Max * Name];
        for (int i = 0; i < count; i++)
        {
            lats[i] = plan.Fixes[i].Lat;
            lons[i] = plan.Fixes[i].Lon;
            string ident = plan.Fixes[i].Ident ?? "";
            for (int c = 0; c < Math.Min(ident.Length, Name); c++)
                names[i * Name + c] = ident[c] >= 128 ? '?' : ident[c];
        }
        int dest = count > 0 ? Math.Min(plan.Dest, count - 1) : -1;
        int source = count > 0 ? 1 : 0;
        foreach (string prefix in new[] { "veltevik/route", "rxp_route" })
        {
            bus.Inject(prefix + "/count", count);
            bus.Inject(prefix + "/dest", dest);
            bus.Inject(prefix + "/source", source);
            bus.Inject(prefix + "/lat", lats);
            bus.Inject(prefix + "/lon", lons);
            bus.Inject(prefix + "/names", names);
        }
        // While the simulator's own next waypoint is an ATC-assigned one, the panel shows the plan's fix instead.
        int active = plan.Active >= 0 && plan.Active < count ? plan.Active : dest;
        if (RawNextIsAtc && active >= 0 && active < count && !string.IsNullOrEmpty(plan.Fixes[active].Ident))
            bus.Inject("sim/cockpit2/radios/indicators/gps_nav_id", plan.Fixes[active].Ident);
    }

    /// <summary>The ident without a short alphabetic "XX:" prefix, trimmed.</summary>
    public static string BareIdent(string? ident)
    {
        string bare = (ident ?? "").Trim();
        int colon = bare.IndexOf(':');
        if (colon > 0 && colon <= 4 && bare[..colon].All(char.IsLetter))
            bare = bare[(colon + 1)..].Trim();
        return bare;
    }

    /// <summary>True for an ATC-assigned waypoint: "ATC" alone or followed by "V" and digits.</summary>
    public static bool IsAtcWaypoint(string? ident)
    {
        string bare = BareIdent(ident);
        if (!bare.StartsWith("ATC", StringComparison.OrdinalIgnoreCase)) return false;
        string tail = AfterAtc(bare);
        return tail.Length == 0 || (tail.Length > 1 && (tail[0] is 'V' or 'v') && tail[1..].All(char.IsDigit));
    }

    private static string AfterAtc(string bare)
    {
        string tail = bare.Trim();
        if (tail.Length < 3) return "";
        tail = tail[3..].TrimStart('.', ' ');
        int space = tail.IndexOf(' ');
        if (space >= 0) tail = tail[..space];
        return tail.Trim().TrimEnd('.');
    }

    /// <summary>The route ident behind a displayed waypoint name, or empty when it is an ATC waypoint or no route ident.</summary>
    public static string StripAtc(string? ident)
    {
        if (string.IsNullOrWhiteSpace(ident)) return "";
        string bare = BareIdent(ident);
        if (bare.StartsWith("ATC", StringComparison.OrdinalIgnoreCase))
        {
            string tail = AfterAtc(bare);
            if (tail.Length == 0 || (tail.Length > 1 && (tail[0] is 'V' or 'v') && tail[1..].All(char.IsDigit))) return "";
            bare = tail;
        }
        int space = bare.IndexOf(' ');
        if (space >= 0) bare = bare[..space];
        bare = bare.Trim().TrimEnd('.');
        if (bare.Length > Name) bare = bare[..Name];
        if (bare.Length == 0 || bare.Equals("ATC", StringComparison.OrdinalIgnoreCase)) return "";
        return MsfsPln.IsRouteIdent(bare) ? bare : "";
    }

    /// <summary>A new plan from <paramref name="basis"/> without ATC waypoints, with the live matched waypoint placed (inserted after
    /// the previous one when missing) and marked active.</summary>
    public static Plan ApplyLive(Plan basis, bool fromEfb, string? prevId, string? matched, double matchLat, double matchLon)
    {
        Plan plan = new() { Source = basis.Count <= 0 && string.IsNullOrEmpty(matched) ? 0 : 1 };
        foreach (Fix fix in basis.Fixes)
        {
            string ident = StripAtc(fix.Ident);
            if (ident.Length != 0) plan.Fixes.Add(new Fix { Ident = ident, Lat = fix.Lat, Lon = fix.Lon });
        }
        if (!string.IsNullOrWhiteSpace(matched))
        {
            string name = matched.Trim();
            int index = plan.Fixes.FindIndex(f => f.Ident.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                string prev = StripAtc(prevId);
                int after = plan.Fixes.FindIndex(f => f.Ident.Equals(prev, StringComparison.OrdinalIgnoreCase));
                index = after >= 0 ? after + 1 : plan.Fixes.Count;
                plan.Fixes.Insert(index, new Fix { Ident = name, Lat = matchLat, Lon = matchLon });
            }
            else if (matchLat != 0 || matchLon != 0)
            {
                plan.Fixes[index].Lat = matchLat;
                plan.Fixes[index].Lon = matchLon;
            }
            plan.Active = index;
        }
        plan.Count = plan.Fixes.Count;
        plan.Dest = fromEfb && plan.Count > 1 ? plan.Count - 1 : -1;
        return plan;
    }

    /// <summary>Index of the fix after <paramref name="prevId"/>, or -1 for an empty plan.</summary>
    public static int NextAfter(Plan plan, string? prevId)
    {
        if (plan.Count <= 0) return -1;
        string prev = StripAtc(prevId);
        if (prev.Length == 0) return plan.Count > 1 ? 1 : 0;
        int index = plan.Fixes.FindIndex(f => f.Ident.Equals(prev, StringComparison.OrdinalIgnoreCase));
        if (index >= 0 && index + 1 < plan.Fixes.Count) return index + 1;
        return plan.Count - 1;
    }

    public static void NoteRawNext(string? ident) => _rawNext = ident ?? "";

    public static bool RawNextIsAtc => IsAtcWaypoint(_rawNext);

    /// <summary>The waypoint name to show: the simulator's own one, or the feed's active fix when that is an ATC waypoint.</summary>
    public static string ShownWaypoint(string? raw)
    {
        NoteRawNext(raw);
        string ident = StripAtc(raw);
        return ident.Length > 0 ? ident : MsfsRouteFeed.ActiveIdent();
    }

    /// <summary>The plan index of the active fix: by ident (the simulator's waypoint index breaks ties), then by position within
    /// 0.02 degrees, then from the simulator's waypoint index; -1 when none applies.</summary>
    public static int ActiveFix(IReadOnlyList<string> idents, string? nextId, int gpsFlightPlanWpIndex, bool haveNextPosition = false,
        double nextLat = 0, double nextLon = 0, IReadOnlyList<double>? lats = null, IReadOnlyList<double>? lons = null)
    {
        int count = idents.Count;
        if (count == 0) return -1;
        bool atc = IsAtcWaypoint(nextId);
        string stripped = StripAtc(nextId);
        if (atc || stripped.Length == 0 && (nextId ?? "").TrimStart().StartsWith("ATC", StringComparison.OrdinalIgnoreCase))
            haveNextPosition = false;   // an ATC waypoint's position is not a plan fix
        string wanted = NormIdent(stripped);
        if (wanted.Length > 0)
        {
            List<int> hits = new();
            for (int i = 0; i < count; i++)
                if (string.Equals(NormIdent(idents[i]), wanted, StringComparison.OrdinalIgnoreCase)) hits.Add(i);
            if (hits.Count == 1) return hits[0];
            if (hits.Count > 1)
            {
                if (hits.Contains(gpsFlightPlanWpIndex)) return gpsFlightPlanWpIndex;
                if (gpsFlightPlanWpIndex > 0 && hits.Contains(gpsFlightPlanWpIndex - 1)) return gpsFlightPlanWpIndex - 1;
                return hits[0];
            }
        }
        if (haveNextPosition && (nextLat != 0 || nextLon != 0) && lats is not null && lons is not null)
        {
            int best = -1;
            double bestDelta = 0.02;
            for (int i = 0; i < count && i < lats.Count && i < lons.Count; i++)
            {
                if (lats[i] == 0 && lons[i] == 0) continue;
                double delta = Math.Max(Math.Abs(lats[i] - nextLat), Math.Abs(lons[i] - nextLon));
                if (delta <= 0.02 && (best < 0 || delta < bestDelta))
                {
                    best = i;
                    bestDelta = delta;
                }
            }
            if (best >= 0) return best;
        }
        if (gpsFlightPlanWpIndex <= 0) return -1;
        return Math.Min(gpsFlightPlanWpIndex - 1, count - 1);
    }

    private static string NormIdent(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        string ident = text.Trim();
        int space = ident.IndexOf(' ');
        if (space >= 0) ident = ident[..space];
        return ident.Length > Name ? ident[..Name] : ident;
    }

    public sealed class Fix
    {
        public double Lat;
        public double Lon;
        public string Ident = "";
    }

    /// <summary>Values of <see cref="Plan.Source"/> beyond 0 (none): a plan that has fixes is 1, whichever reader gave it.</summary>
    public static class PlanSource
    {
        public const int Efb = 1;
    }

    /// <summary>One assembled plan: the waypoints, dest (-1 when unknown) and the plan's source (0 none).</summary>
    public sealed class Plan
    {
        public List<Fix> Fixes { get; } = new();
        public int Count, Dest, Source;
        /// <summary>Index of the active fix in this plan, or -1 when unknown.</summary>
        public int Active = -1;
    }

    /// <summary>Collects the fix pages of one plan until the header's count is reached or no further page follows.</summary>
    public sealed class Assembler
    {
        private readonly List<Fix> _fixes = new();
        private int _count, _dest, _source;

        public void Reset()
        {
            _fixes.Clear();
            _count = _dest = _source = 0;
        }

        /// <summary>Consumes one page. False when the header is malformed; done becomes true with the plan once the plan is
        /// complete or <paramref name="next"/> is negative.</summary>
        public bool AddPage(string? text, string? result, double next, out bool done, out Plan? plan)
        {
            done = false; plan = null;
            if (!TryParseHeader(result, out int count, out int dest, out int source)) return false;
            _count = Math.Clamp(count, 0, Max);
            _dest = dest;
            _source = source;
            if (_fixes.Count < Max)
                foreach (Fix fix in ParseFixes(text))
                {
                    if (_fixes.Count >= Max || _fixes.Count >= _count) break;
                    _fixes.Add(fix);
                }
            if (next >= 0 && _fixes.Count < _count) return true;   // keep polling: more pages to come
            done = true;
            plan = Finish();
            return true;
        }

        private Plan Finish()
        {
            Plan plan = new() { Count = Math.Min(_count, _fixes.Count), Dest = _dest, Source = _source };
            plan.Fixes.AddRange(_fixes.Take(plan.Count));
            if (plan.Count == 0)
            {
                plan.Source = 0;
                plan.Dest = -1;
            }
            else if (plan.Dest < 0) plan.Dest = -1;
            else if (plan.Dest >= plan.Count) plan.Dest = plan.Count - 1;
            return plan;
        }
    }
}
