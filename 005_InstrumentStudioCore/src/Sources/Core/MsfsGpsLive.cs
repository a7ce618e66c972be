using System;
using System.Linq;

namespace InstrumentStudio.Core
{
    /// <summary>The GPS's flight plan bridged onto the route model.
    ///
    /// Which plan the route panel shows is decided by two facts:
    ///
    /// <list type="bullet">
    ///   <item>when the GPS is flying toward a fix the EFB plan does not hold,
    ///   the GPS wins; otherwise the EFB plan is shown with its live leg
    ///   marked;</item>
    ///   <item>"(ATC)" is not a fix, so when the upcoming waypoint is an ATC
    ///   recommendation and no approach is loaded, the EFB's is the truthful
    ///   plan.</item>
    /// </list>
    ///
    /// Pure and free of P/Invoke, so the selection is testable without a
    /// simulator.</summary>
    public static class MsfsGpsLive
    {
        public readonly record struct Snapshot(int GpsCount, int GpsIndex, bool FlightPlanActive,
            string NextId, string PrevId, bool PrevValid, string ApproachAirport, bool ApproachActive);

        /// <summary>The chosen plan and where it came from.</summary>
        /// <param name="Plan">The plan to show.</param>
        /// <param name="Source">gps, efb, or empty.</param>
        public readonly record struct Choice(MsfsRoute.Plan Plan, string Source);

        /// <summary>Which plan the route panel shows, and its active leg.</summary>
        public static Choice Prefer(MsfsRoute.Plan efb, Snapshot gps)
        {
            string planned = MsfsRoute.StripAtc(gps.NextId);
            string origin = gps.PrevValid ? MsfsRoute.StripAtc(gps.PrevId) : "";
            string approach = MsfsRoute.StripAtc(gps.ApproachAirport);
            string live = planned.Length > 0 ? planned
                        : approach.Length > 0 && (gps.ApproachActive || gps.FlightPlanActive) ? approach
                        : "";

            MsfsRoute.Plan efb2 = efb != null && efb.Count > 0 ? efb : null;

            // "(ATC)" is not a real waypoint to follow, so while there is none
            // and no approach is loaded, the EFB plan is the truthful one.
            if (MsfsRoute.IsAtcWaypoint(gps.NextId) && approach.Length == 0 && efb2 != null)
            {
                efb2.Dest = efb2.Count - 1;
                efb2.Active = MsfsRoute.NextAfter(efb2, origin);
                return new Choice(efb2, "efb");
            }

            if (Differs(efb2, live))
                return new Choice(Build(origin, live, gps.GpsIndex), "gps");

            if (efb2 != null)
            {
                // Same plan - keep the EFB's fixes and mark which leg is live.
                if (live.Length > 0)
                {
                    int i = efb2.Fixes.FindIndex(f =>
                        f.Ident.Equals(live, StringComparison.OrdinalIgnoreCase));
                    if (i >= 0)
                        efb2.Dest = i;
                }
                return new Choice(efb2, "efb");
            }
            if (live.Length > 0 || gps.FlightPlanActive || gps.GpsCount > 0)
                return new Choice(Build(origin, live, gps.GpsIndex), "gps");
            return new Choice(new MsfsRoute.Plan { Dest = -1 }, "empty");
        }

        static bool Differs(MsfsRoute.Plan efb, string live)
        {
            if (live.Length == 0)
                return false; // nothing flown yet - show whatever is planned
            return efb == null || !Contains(efb, live);
        }

        static bool Contains(MsfsRoute.Plan plan, string ident)
        {
            return plan.Fixes.Any(f => f.Ident.Equals(ident, StringComparison.OrdinalIgnoreCase));
        }

        static MsfsRoute.Plan Build(string prev, string live, int gpsIndex)
        {
            var plan = new MsfsRoute.Plan();
            void Add(string ident)
            {
                if (ident.Length == 0 || plan.Fixes.Count >= 100)
                    return;
                if (plan.Fixes.Count > 0 && plan.Fixes[^1].Ident.Equals(ident, StringComparison.OrdinalIgnoreCase))
                    return;
                plan.Fixes.Add(new MsfsRoute.Fix { Ident = ident });
            }
            Add(prev);
            Add(live);
            plan.Count = plan.Fixes.Count;
            plan.Source = plan.Count > 0 ? 1 : 0;
            if (plan.Count == 0)
                plan.Dest = -1;
            else if (live.Length > 0)
                plan.Dest = plan.Fixes.FindIndex(f => f.Ident.Equals(live, StringComparison.OrdinalIgnoreCase));
            else if (gpsIndex > 0)
                plan.Dest = Math.Min(gpsIndex - 1, plan.Count - 1);
            else
                plan.Dest = plan.Count - 1;
            return plan;
        }
    }
}
