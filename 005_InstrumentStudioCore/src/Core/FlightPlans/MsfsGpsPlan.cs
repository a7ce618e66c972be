using System.Globalization;
using System.Text;

namespace InstrumentStudio.Core.FlightPlans;

/// <summary>
/// Sending a plan to MSFS 2020 with the legacy GPS bridge, and reading back whether it took.
/// The result is always the GPS <c>FLIGHT PLAN WP COUNT</c> compared with what was sent; the
/// calls and what the log line for each outcome says are kept here so the window and the
/// headless check report the same thing.
/// </summary>
public static class MsfsGpsPlan
{
    /// <summary>The most steps a GPS-plan session drives before it stops.</summary>
    public const int MaxSteps = 48;

    /// <summary>FlightPlanLoad is used only while no flight is running.</summary>
    public static bool UseFlightPlanLoad(bool simRunning) => !simRunning;

    /// <summary>The positioned fixes as lines of identifier, latitude, longitude and waypoint type,
    /// cut at the last fix that fits in 700 characters.</summary>
    public static string Encode(GarminFpl plan)
    {
        var text = new StringBuilder();
        foreach (var p in plan.Points)
        {
            if (!p.HasPosition)
            {
                continue;
            }

            var line = $"{Clean(p.Ident)},{p.Lat!.Value.ToString("0.######", CultureInfo.InvariantCulture)},"
                       + $"{p.Lon!.Value.ToString("0.######", CultureInfo.InvariantCulture)},{TypeNumber(p.Type)}\n";
            if (text.Length + line.Length > 700)
            {
                break;
            }

            text.Append(line);
        }

        return text.ToString();
    }

    /// <summary>SimConnect's waypoint type numbers: 0 none, 1 airport, 2 intersection, 3 VOR, 4 NDB, 5 user.</summary>
    public static int TypeNumber(string garminType)
        => PlnWriter.WaypointType(garminType) switch
        {
            "Airport" => 1,
            "Intersection" => 2,
            "VOR" => 3,
            "NDB" => 4,
            _ => 5
        };

    /// <summary>The identifier's upper-case letters and digits, at most eight; "WPT" when none are left.</summary>
    public static string Clean(string ident)
    {
        var sb = new StringBuilder();
        foreach (var c in ident.ToUpperInvariant())
        {
            if (char.IsAsciiLetterOrDigit(c))
            {
                sb.Append(c);
            }
        }

        var out_ = sb.ToString();
        return out_.Length == 0 ? "WPT" : out_.Length <= 8 ? out_ : out_[..8];
    }

    /// <summary>
    /// The GPS count must equal the number of fixes sent, and either the next or the previous
    /// fix the GPS reports must be one of them.
    /// </summary>
    public static bool Confirmed(IReadOnlyList<string> idents, int gpsCount, string next, string prev)
    {
        if (idents.Count == 0 || gpsCount != idents.Count)
        {
            return false;
        }

        return Hits(idents, next) || Hits(idents, prev);
    }

    public static string ConfirmText(IReadOnlyList<string> idents, int gpsCount, string next, string prev)
    {
        var want = string.Join(" ", idents);
        var count = gpsCount == int.MinValue ? "unknown" : gpsCount.ToString(CultureInfo.InvariantCulture);
        var shown = string.IsNullOrWhiteSpace(next) ? "-" : next.Trim();
        var before = string.IsNullOrWhiteSpace(prev) ? "-" : prev.Trim();
        if (Confirmed(idents, gpsCount, next, prev))
        {
            return $"GPS confirmed the plan: count {count}, next {shown}, prev {before} ({want}).";
        }

        return $"GPS has not confirmed the plan. Wanted {idents.Count} fixes ({want}); GPS count is {count}, next {shown}, prev {before}. "
               + "The stock G1000 and the MSFS 2024 avionics keep their own flight plan, so the FPL page can stay on the original route.";
    }

    /// <summary>The log line for FlightPlanLoad's result code.</summary>
    public static string BeforeFlight(int hr, string path)
    {
        if (hr != 0)
        {
            return $"FlightPlanLoad returned 0x{hr:X8} for {path}. MSFS did not take the plan.";
        }

        return $"FlightPlanLoad returned success for {path}. That only means the call was accepted. "
               + "At the MSFS 2020 World Map the sim returns success and does not change the arrival. "
               + "Checking whether the GPS flight plan changed.";
    }

    /// <summary>One log line after the GPS count has been read, so a plan that did not land is
    /// visible instead of being hidden behind FlightPlanLoad 's success code.</summary>
    public static string FlightPlanLoadChecked(string path, bool confirmed, int gpsCount, string next, string prev)
    {
        var count = gpsCount == int.MinValue ? "unknown" : gpsCount.ToString(CultureInfo.InvariantCulture);
        var shown = string.IsNullOrWhiteSpace(next) ? "-" : next.Trim();
        var before = string.IsNullOrWhiteSpace(prev) ? "-" : prev.Trim();
        if (confirmed)
        {
            return $"The GPS flight plan matches {path}: count {count}, next {shown}, prev {before}.";
        }

        return $"The GPS flight plan did not change after FlightPlanLoad ({path}; count {count}, next {shown}, prev {before}). "
               + "On the MSFS 2020 World Map this call does not set the arrival. Load the .pln with World Map > Load/Save > Load. "
               + "After the flight is running, send the plan again; Studio will not call FlightPlanLoad then.";
    }

    public static string InFlightIntro(string path)
        => $"In flight: FlightPlanLoad was not called ({path} is saved for the World Map). "
           + "Writing the fixes into the legacy GPS flight plan. "
           + "The stock G1000 NXi and the MSFS 2024 EFB do not take a plan from that GPS list,"
           + " and there is no SDK call that pushes a route into them.";

    private static bool Hits(IReadOnlyList<string> idents, string ident)
        => !string.IsNullOrWhiteSpace(ident)
           && idents.Any(i => i.Equals(ident.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Driving MSFS 2020 to a confirmation one step at a time. SimConnect replies arrive on its
/// thread, so the session is fed each reply and decides when the exchange is done.
/// </summary>
public sealed class MsfsGpsPlanSession
{
    public int Step { get; private set; }
    public string Last { get; private set; } = "";
    public bool Done { get; private set; }

    /// <summary>True once the sim answered and the command is not one this build recognises.</summary>
    public bool Unsupported { get; private set; }

    public void Note(bool answered, string result, double value)
    {
        Last = result ?? "";
        if (!answered || !Last.StartsWith("gps-plan", StringComparison.Ordinal))
        {
            Unsupported = true;
            Done = true;
            return;
        }

        Step++;
        if (value < 0 || Last.Contains("done", StringComparison.Ordinal) || Last.Contains("fail", StringComparison.Ordinal) || Step > MsfsGpsPlan.MaxSteps)
        {
            Done = true;
        }
    }
}
