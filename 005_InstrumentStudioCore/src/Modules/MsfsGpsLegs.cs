/*
 * Reads the GPS flight plan as a step-by-step state machine that hands the caller one gauge code
 * at a time and takes back each answer. The caller gets the first code from Start, evaluates it,
 * passes the result to Accept and repeats while Kind is Ask. The walk reads the waypoint count
 * (the fs9gps one, then the GPS variable when that gives zero) and the active waypoint and index.
 * It then sets each waypoint index in turn and reads its ident, latitude and longitude. It ends
 * with a Plan of the collected fixes, or Empty when none were usable.
 */
namespace InstrumentStudio.Core;

using System.Globalization;

// The legs of the flight plan currently in the GPS, read one waypoint index at a time.
public sealed class MsfsGpsLegs
{
    public const string CountCode = "(C:fs9gps:FlightPlanWaypointsNumber, Number)";
    public const string GpsCountCode = "(A:GPS FLIGHT PLAN WP COUNT, Number)";
    public const string ActiveCode = "(C:fs9gps:FlightPlanActiveWaypoint, Number)";
    public const string IndexCode = "(A:GPS FLIGHT PLAN WP INDEX, Number)";
    public const string IdentCode = "(C:fs9gps:FlightPlanWaypointIdent, String)";
    public const string LatCode = "(C:fs9gps:FlightPlanWaypointLatitude, Degrees)";
    public const string LonCode = "(C:fs9gps:FlightPlanWaypointLongitude, Degrees)";

    /// <summary>
    /// Shared by every step; one instance serves only one walk at a time, and Start resets it.
    /// </summary>
    Step _step;
    int _count;
    int _i;
    double _lat;

    public static string PrimeCode(int index)
        => index.ToString(CultureInfo.InvariantCulture) + " (>C:fs9gps:FlightPlanWaypointIndex, Number)";

    public enum Kind { Ask, Plan, Empty }

    public readonly struct Result
    {
        public Kind Kind { get; init; }

        // Ask: the code to evaluate next.
        public string? Code { get; init; }
        public bool Pause { get; init; }

        // Plan: the waypoints read.
        public MsfsRoute.Plan? Route { get; init; }
    }

    enum Step { Count, GpsCount, Active, GpsIndex, Prime, Ident, Lat, Lon }

    string _ident = "";

    public void Reset()
    {
        _step = Step.Count;
        _count = 0;
        _i = 0;
        _ident = "";
        _lat = 0;
        _fixes.Clear();
    }

    /// <summary>
    /// Clears all state, including previously collected fixes, before asking for the count.
    /// </summary>
    public Result Start()
    {
        Reset();
        return Ask(CountCode, pause: false);
    }

    public Result Accept(double number, string? text)
    {
        switch (_step)
        {
            case Step.Count:
                // The answer is rounded and clamped to 0..100; for example, 3.6 becomes 4
                // waypoints, while a negative or zero count tries the GPS variable instead.
                _count = Clamp((int)Math.Round(number));
                if (_count <= 0)
                {
                    _step = Step.GpsCount;
                    return Ask(GpsCountCode, pause: false);
                }
                _step = Step.Active;
                return Ask(ActiveCode, pause: false);

            case Step.GpsCount:
                _count = Clamp((int)Math.Round(number));
                if (_count <= 0) return DoneEmpty();
                _step = Step.Active;
                return Ask(ActiveCode, pause: false);

            // The answers to the active-waypoint and index steps are not stored; after them the
            // walk starts at waypoint 0.
            case Step.Active:
                _step = Step.GpsIndex;
                return Ask(IndexCode, pause: false);

            case Step.GpsIndex:
                _i = 0;
                return Prime();

            case Step.Prime:
                _step = Step.Ident;
                // Pause is set only for the ident read that follows an index write.
                return Ask(IdentCode, pause: true);

            case Step.Ident:
                _ident = LegIdent(text);
                if (_ident.Length == 0) return Advance();   // a leg with none has no place on the map
                _step = Step.Lat;
                return Ask(LatCode, pause: false);

            case Step.Lat:
                _lat = number;
                _step = Step.Lon;
                return Ask(LonCode, pause: false);

            case Step.Lon:
                Remember(_ident, _lat, number);
                return Advance();
        }

        return DoneEmpty();
    }

    /// <summary>
    /// Moves to the next index, and after the last one (for example, _i reaching 4 of 4) finishes
    /// with the plan.
    /// </summary>
    Result Advance()
    {
        _i++;
        return _i < _count ? Prime() : DonePlan();
    }

    Result Prime()
    {
        _step = Step.Prime;
        return Ask(PrimeCode(_i), pause: false);
    }

    /// <summary>
    /// For example, " VOR ABC " is trimmed to "VOR ABC" and cut to "ABC"; the result is kept only
    /// when MsfsPln.IsRouteIdent accepts it, otherwise it is empty.
    /// </summary>
    public static string LegIdent(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var ident = text.Trim();

        // The ident is the last word of the answer.
        var cut = ident.LastIndexOf(' ');
        if (cut >= 0 && cut < ident.Length - 1) ident = ident[(cut + 1)..].Trim();
        if (ident.Length > 8) ident = ident[..8];

        return MsfsPln.IsRouteIdent(ident) ? ident : "";
    }

    readonly List<MsfsRoute.Fix> _fixes = new();

    void Remember(string ident, double lat, double lon)
    {
        // At most 100 fixes are kept; later waypoints are dropped.
        if (_fixes.Count >= 100) return;

        // A repeated waypoint collapses into the previous one, keeping the latest position.
        if (_fixes.Count > 0 && _fixes[^1].Ident.Equals(ident, StringComparison.OrdinalIgnoreCase))
        {
            _fixes[^1].Lat = lat;
            _fixes[^1].Lon = lon;
            return;
        }

        _fixes.Add(new MsfsRoute.Fix { Ident = ident, Lat = lat, Lon = lon });
    }

    Result DonePlan()
    {
        if (_fixes.Count == 0) return DoneEmpty();

        // For three fixes this gives Count 3, Source 1 and Dest 2.
        var route = new MsfsRoute.Plan { Count = _fixes.Count, Source = 1, Dest = _fixes.Count - 1 };
        route.Fixes.AddRange(_fixes);
        return new Result { Kind = Kind.Plan, Route = route };
    }

    Result DoneEmpty() => new() { Kind = Kind.Empty };

    static Result Ask(string code, bool pause) => new() { Kind = Kind.Ask, Code = code, Pause = pause };

    /// <summary>
    /// Keeps a count within 0..100, so 250 becomes 100 and -1 becomes 0.
    /// </summary>
    static int Clamp(int n) => n < 0 ? 0 : n > 100 ? 100 : n;
}
