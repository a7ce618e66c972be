using System.Globalization;

namespace InstrumentStudio.Core
{
    /// <summary>
    /// MSFS flight plan (.PLN) file parser, and the arbiter that picks which route source
    /// (addon, EFB, avionics, loaded plan or the live GPS leg) feeds next-waypoint interpolation.
    /// A .PLN embeds the <c>WorldPosition</c> of every <c>ATCWaypoint</c>, so it yields idents AND coordinates.
    /// </summary>
    public static class MsfsPln
    {
        /// <summary>
        /// The plan files probed for the loaded route, newest-wins. Probed independently (no wildcard search).
        /// </summary>
        public static IReadOnlyList<string> CandidatePaths(string localAppData, string roamingAppData)
        {
            string Pln(string[] parts) => Path.Combine(parts);
            return
            [
                // Microsoft Store package.
                Pln([localAppData, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalState", "MISSIONS", "Custom", "CustomFlight", "CUSTOMFLIGHT.PLN"]),
                // Microsoft Store package of MSFS 2024.
                Pln([localAppData, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalState", "MISSIONS", "Custom", "CustomFlight", "CUSTOMFLIGHT.PLN"]),
                // Roaming root.
                Pln([roamingAppData, "Microsoft Flight Simulator", "MISSIONS", "Custom", "CustomFlight", "CUSTOMFLIGHT.PLN"]),
                // Roaming root of MSFS 2024.
                Pln([roamingAppData, "Microsoft Flight Simulator 2024", "MISSIONS", "Custom", "CustomFlight", "CUSTOMFLIGHT.PLN"]),
            ];
        }

        /// <summary>
        /// The most-recently-WRITTEN parseable plan among <see cref="CandidatePaths"/> — the loaded route.
        /// <para>Returns the chosen file's route and a short <paramref name="note"/> (file, fix count, age,
        /// stale marker and the first idents) for the debug surface; <c>pln=none</c> when no plan parses.</para>
        /// </summary>
        public static Found? Newest(string localAppData, string roamingAppData, DateTimeOffset now, out string note)
        {
            Found? best = null;
            foreach (string path in CandidatePaths(localAppData, roamingAppData))
            {
                if (!File.Exists(path)) continue;
                string xml;
                try
                {
                    xml = File.ReadAllText(path);
                }
                catch { continue; }
                if (!TryParse(xml, out MsfsRoute.Plan plan))
                    continue;
                var written = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
                TimeSpan age = now - written;
                if (age < TimeSpan.Zero)
                    age = TimeSpan.Zero;
                var candidate = new Found(plan, path, age, age <= Fresh, written);
                if (best == null || candidate.Age < best.Value.Age)
                    best = candidate;
            }
            if (best == null)
            {
                note = "pln=none";
                return null;
            }
            string head = string.Join(" ", best.Value.Plan.Fixes.Take(6).Select(f => f.Ident));
            note = $"pln={Path.GetFileName(best.Value.Path)} n={best.Value.Plan.Count} age={(int)best.Value.Age.TotalSeconds}s"
                   + (best.Value.FreshFile ? "" : " stale") + (head.Length > 0 ? " " + head : "");
            return best;
        }

        /// <summary>
        /// Parse MSFS .pln XML into a <see cref="MsfsRoute.Plan"/>. Prefers the <c>&lt;ATCWaypoint&gt;</c>
        /// blocks (each carries <c>&lt;ICAOIdent&gt;</c> or an <c>id</c> attribute, plus <c>&lt;WorldPosition&gt;</c>); falls back to
        /// <c>&lt;DepartureID&gt;/&lt;DepartureLLA&gt;</c> … <c>&lt;DestinationID&gt;/&lt;DestinationLLA&gt;</c> for
        /// the 2 endpoints so a plan with no waypoint blocks still resolves.
        /// Only <see cref="IsRouteIdent"/>-accepted idents become legs.
        /// </summary>
        public static bool TryParse(string xml, out MsfsRoute.Plan plan)
        {
            plan = new MsfsRoute.Plan();
            if (string.IsNullOrWhiteSpace(xml))
                return false;

            List<string> waypoints = Blocks(xml, "ATCWaypoint");
            if (waypoints.Count > 0)
            {
                foreach (string block in waypoints)
                {
                    string ident = Text(block, "ICAOIdent");
                    if (ident.Length == 0)
                        ident = Attr(block, "id");
                    if (!IsRouteIdent(ident))
                        continue;
                    TryLatLon(Text(block, "WorldPosition"), out double lat, out double lon);
                    Add(plan, ident, lat, lon);
                }
            }

            if (plan.Fixes.Count == 0)
            {
                string depId = Text(xml, "DepartureID");
                string destId = Text(xml, "DestinationID");
                TryLatLon(Text(xml, "DepartureLLA"), out double depLat, out double depLon);
                TryLatLon(Text(xml, "DestinationLLA"), out double destLat, out double destLon);
                if (depId.Length > 0) Add(plan, depId, depLat, depLon);
                if (destId.Length > 0) Add(plan, destId, destLat, destLon);
            }

            plan.Count = plan.Fixes.Count;
            plan.Source = plan.Count > 0 ? 1 : 0;
            plan.Dest = -1;                     // resolved at push time, when the next leg is known
            return plan.Count > 0;
        }

        /// <summary>
        /// An MSFS route ident: not blank, not an ATC waypoint token, at least one letter within its
        /// first eight characters, and not one of the plan's non-route tokens
        /// (<c>TIME</c>…, <c>CUSTD</c>). Comparisons are case-insensitive ordinal.
        /// </summary>
        public static bool IsRouteIdent(string ident)
        {
            if (string.IsNullOrWhiteSpace(ident))
                return false;
            if (MsfsRoute.IsAtcWaypoint(ident))
                return false;
            string t = ident.Trim();
            if (t.Length > 8)
                t = t[..8];
            if (!t.Any(char.IsLetter))
                return false;
            if (t.StartsWith("TIME", StringComparison.OrdinalIgnoreCase))
                return false;
            return !t.Equals("CUSTD", StringComparison.OrdinalIgnoreCase)
                   && !t.Equals("TIMEDSCNT", StringComparison.OrdinalIgnoreCase)
                   && !t.Equals("TIMEDCNT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// <c>true</c> when <paramref name="writtenUtc"/> (the plan file's last-write time) belongs to
        /// the current flight: at/after the instant the aircraft was opened, or at/after the current flight's
        /// epoch. <see cref="SessionTolerance"/> of slack tolerates write/observe latency and clocks that
        /// disagree by a few seconds.
        /// </summary>
        public static bool InSession(DateTimeOffset writtenUtc, DateTimeOffset openedUtc, DateTimeOffset flightEpochUtc)
        {
            if (writtenUtc <= DateTimeOffset.MinValue)
                return false;
            if (openedUtc > DateTimeOffset.MinValue && writtenUtc >= openedUtc - SessionTolerance)
                return true;
            return flightEpochUtc > DateTimeOffset.MinValue && writtenUtc >= flightEpochUtc - SessionTolerance;
        }

        /// <summary>
        /// Which route source feeds next-waypoint interpolation.
        /// Returns the chosen plan and a why tag (<c>avionics</c> / <c>efb</c> / <c>gps</c> / <c>addon</c> /
        /// <c>stale-ignored</c> / <c>pln-session</c> / <c>pln-match</c>). Every caller passes the parameters
        /// positionally, so they must not be reordered.
        /// </summary>
        public static (MsfsRoute.Plan Route, string Why) Choose(
            MsfsRoute.Plan addon,
            MsfsRoute.Plan pln,
            bool thisSession,
            string nextId,
            string prevId,
            bool haveNextPosition = false,
            double nextLat = 0,
            double nextLon = 0,
            bool havePrevPosition = false,
            double prevLat = 0,
            double prevLon = 0,
            bool efbHit = false,
            TimeSpan? efbUnchanged = null,
            bool avionics = false)
        {
            bool nextIsAtc = MsfsRoute.IsAtcWaypoint(nextId);
            nextId = MsfsRoute.StripAtc(nextId);
            prevId = MsfsRoute.StripAtc(prevId);
            MsfsRoute.Plan addonPlan = Strip(addon);
            MsfsRoute.Plan plnPlan = pln == null ? null : Strip(pln);

            // A confirmed avionics route wins outright.
            if (avionics && addonPlan.Count > 0)
                return (Aim(WithDest(addonPlan, nextId, haveNextPosition, nextLat, nextLon), prevId, nextId),
                        "avionics");

            MsfsRoute.Plan livePlan = LiveLeg(prevId, nextId, havePrevPosition, prevLat, prevLon, haveNextPosition, nextLat, nextLon);

            // A loaded plan longer than the addon route beats the EFB when the next fix came in as an ATC waypoint.
            bool injectedFurther = nextIsAtc && plnPlan != null && plnPlan.Count > addonPlan.Count;

            // The EFB route covers the active leg.
            if (efbHit && addonPlan.Count > 0 && ActiveLeg(addonPlan, prevId, nextId) && !injectedFurther)
                return (Aim(WithDest(addonPlan, nextId, haveNextPosition, nextLat, nextLon), prevId, nextId), "efb");

            // Neither the addon route nor the loaded plan covers the leg the sim names: fly the live leg.
            if (livePlan.Count > 0 && !ActiveLeg(addonPlan, prevId, nextId) &&
                (plnPlan == null || !ActiveLeg(plnPlan, prevId, nextId)))
                return (Aim(WithDest(livePlan, nextId, haveNextPosition, nextLat, nextLon), prevId, nextId), "gps");

            bool eFbRouteStale = efbUnchanged is { } eu && eu >= EfbQuiet;
            if (efbHit && addonPlan.Count > 0 && livePlan.Count == 0 && !eFbRouteStale && !injectedFurther)
                return (Aim(WithDest(addonPlan, nextId, haveNextPosition, nextLat, nextLon), prevId, nextId), "efb");

            // No loaded plan: the addon route is all there is.
            if (plnPlan == null || plnPlan.Count == 0)
                return (Aim(WithDest(addonPlan, nextId, haveNextPosition, nextLat, nextLon), prevId, nextId), "addon");

            // Coherence gate: a plan from outside this session is taken only when it shares an ident
            // or a fix position with the live leg.
            bool plnLegMatch = IsRouteIdent(nextId) && Contains(plnPlan, nextId)
                                || IsRouteIdent(prevId) && Contains(plnPlan, prevId);
            bool plnPerFix = haveNextPosition && Nearest(plnPlan, nextLat, nextLon, 0.02) >= 0
                              || havePrevPosition && Nearest(plnPlan, prevLat, prevLon, 0.02) >= 0;
            if (!thisSession && !plnLegMatch && !plnPerFix)
                return (Aim(WithDest(addonPlan, nextId, haveNextPosition, nextLat, nextLon), prevId, nextId), "stale-ignored");

            if (plnPlan.Count > addonPlan.Count || addonPlan.Count == 0 || !HasPosition(addonPlan))
                return (Aim(WithDest(plnPlan, nextId, haveNextPosition, nextLat, nextLon), prevId, nextId),
                        thisSession ? "pln-session" : "pln-match");
            return (Aim(WithDest(addonPlan, nextId, haveNextPosition, nextLat, nextLon), prevId, nextId), "addon");
        }

        /// <summary>
        /// Points <see cref="MsfsRoute.Plan.Active"/> at the next fix when the plan names it; when the
        /// next ident is not a route ident, at the fix after <paramref name="prevId"/>.
        /// </summary>
        private static MsfsRoute.Plan Aim(MsfsRoute.Plan plan, string prevId, string nextId)
        {
            if (IsRouteIdent(nextId))
            {
                int hit = IndexOf(plan, nextId);
                if (hit >= 0)
                    plan.Active = hit;
            }
            else if (plan.Count > 0)
                plan.Active = MsfsRoute.NextAfter(plan, prevId);
            return plan;
        }

        /// <summary>
        /// <c>true</c> when THIS leg is inside <paramref name="plan"/>: with both idents, the origin is in
        /// the plan and the destination follows it; with only one route ident, that ident is in the plan.
        /// </summary>
        public static bool ActiveLeg(MsfsRoute.Plan plan, string prevId, string nextId)
        {
            bool nextIdent = IsRouteIdent(nextId);
            bool prevIdent = IsRouteIdent(prevId);
            if (!nextIdent && !prevIdent)
                return false;
            int nextIndex = nextIdent ? IndexOf(plan, nextId) : -1;
            int prevIndex = prevIdent ? IndexOf(plan, prevId) : -1;
            if (nextIdent && prevIdent)
                return prevIndex >= 0 && nextIndex > prevIndex;
            return nextIdent ? nextIndex >= 0 : prevIndex >= 0;
        }

        /// <summary>
        /// The live GPS-derived leg plan: only idents the sim actually NAMED become legs, with
        /// coordinates where they are known.
        /// </summary>
        public static MsfsRoute.Plan LiveLeg(string prevId, string nextId,
                                              bool havePrevPosition, double prevLat, double prevLon,
                                              bool haveNextPosition, double nextLat, double nextLon)
        {
            var plan = new MsfsRoute.Plan { Source = 1 };
            if (IsRouteIdent(prevId))
                Add(plan, prevId, havePrevPosition ? prevLat : 0, havePrevPosition ? prevLon : 0);
            if (IsRouteIdent(nextId))
                Add(plan, nextId, haveNextPosition ? nextLat : 0, haveNextPosition ? nextLon : 0);
            plan.Count = plan.Fixes.Count;
            plan.Dest = plan.Count > 0 ? plan.Count - 1 : -1;
            return plan;
        }

        /// <summary>
        /// The debug note that actually describes the verdict: when the route choice ignored the
        /// loaded plan, <c>pln</c> reads <c>stale-ignored</c> in place of the file's name.
        /// </summary>
        public static string RouteNote(string fileNote, string why)
        {
            if (why != "stale-ignored" || string.IsNullOrEmpty(fileNote))
                return fileNote;
            int space = fileNote.IndexOf(' ');
            return space >= 0 ? "pln=stale-ignored" + fileNote[space..] : "pln=stale-ignored";
        }

        /// <summary>
        /// The value a consumer compares against: the bare why tag for a real route source, a coarse
        /// <c>"addon"</c> for the rest.
        /// </summary>
        public static string ChosenLabel(string why)
        {
            return why is "pln-session" or "pln-match" or "efb" or "gps" or "avionics" ? why : "addon";
        }

        private static bool HasPosition(MsfsRoute.Plan plan)
        {
            return plan.Fixes.Any(f => f.Lat != 0 || f.Lon != 0);
        }

        private static MsfsRoute.Plan Strip(MsfsRoute.Plan plan)
        {
            var cleaned = new MsfsRoute.Plan { Source = plan.Source };
            foreach (var fix in plan.Fixes)
                if (IsRouteIdent(fix.Ident))
                    cleaned.Fixes.Add(new MsfsRoute.Fix { Ident = fix.Ident.Trim(), Lat = fix.Lat, Lon = fix.Lon });
            cleaned.Count = cleaned.Fixes.Count;
            cleaned.Dest = -1;
            return cleaned;
        }

        private static MsfsRoute.Plan WithDest(MsfsRoute.Plan plan, string nextId, bool haveNext, double nextLat, double nextLon)
        {
            plan.Count = plan.Fixes.Count;
            plan.Source = plan.Count > 0 ? 1 : 0;
            plan.Dest = Destination(plan, nextId, haveNext, nextLat, nextLon);
            return plan;
        }

        /// <summary>
        /// The destination index for the next leg of <paramref name="plan"/>: the last fix, or -1 for an empty plan.
        /// </summary>
        public static int Destination(MsfsRoute.Plan plan, string nextId, bool haveNext, double nextLat, double nextLon)
        {
            if (plan.Count <= 0)
                return -1;
            return plan.Count - 1; // leg to end of the plan
        }

        /// <summary>
        /// Index of the closest plan fix within <paramref name="tolerance"/> degrees on both axes, or -1.
        /// Fixes without coordinates are skipped.
        /// </summary>
        public static int Nearest(MsfsRoute.Plan plan, double lat, double lon, double tolerance)
        {
            int best = -1;
            double bestError = tolerance;
            for (int i = 0; i < plan.Fixes.Count; i++)
            {
                if (plan.Fixes[i].Lat == 0 && plan.Fixes[i].Lon == 0)
                    continue;
                double error = Math.Max(Math.Abs(plan.Fixes[i].Lat - lat), Math.Abs(plan.Fixes[i].Lon - lon));
                if (error <= tolerance && (best < 0 || error < bestError))
                {
                    best = i;
                    bestError = error;
                }
            }
            return best;
        }

        /// <summary>
        /// Decimal degrees from the first two comma-separated fields of <paramref name="world"/>.
        /// An unparseable string returns false.
        /// </summary>
        public static bool TryLatLon(string world, out double lat, out double lon)
        {
            lat = lon = 0;
            if (string.IsNullOrWhiteSpace(world))
                return false;
            string[] parts = world.Split(',');
            if (parts.Length < 2)
                return false;
            if (!TryAxis(parts[0], out lat) || !TryAxis(parts[1], out lon))
                return false;
            return true;
        }

        /// <summary>
        /// Parse one degree field: up to three numbers read as degrees, minutes and seconds; the first
        /// hemisphere letter (N/S/E/W) in the string sets the sign.
        /// </summary>
        public static bool TryAxis(string text, out double degrees)
        {
            degrees = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            int sign = 1;
            foreach (char c in text)
            {
                if (c is 'S' or 'W' or 's' or 'w')
                {
                    sign = -1;
                    break;
                }
                if (c is 'E' or 'N' or 'e' or 'n')
                {
                    sign = 1;
                    break;
                }
            }
            var numbers = new List<double>();
            for (int i = 0; i < text.Length;)
            {
                if (char.IsDigit(text[i]) || (text[i] == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
                    int start = i;
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
                        i++;
                    if (double.TryParse(text[start..i], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                        numbers.Add(value);
                }
                else
                    i++;
            }
            if (numbers.Count == 0)
                return false;
            degrees = numbers[0];
            if (numbers.Count >= 2)
                degrees += numbers[1] / 60;
            if (numbers.Count >= 3)
                degrees += numbers[2] / 3600;
            degrees *= sign;
            return true;
        }

        private static int IndexOf(MsfsRoute.Plan plan, string ident)
        {
            if (string.IsNullOrWhiteSpace(ident))
                return -1;
            string name = ident.Trim();
            for (int i = 0; i < plan.Fixes.Count; i++)
                if (plan.Fixes[i].Ident.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        private static bool Contains(MsfsRoute.Plan plan, string ident) => IndexOf(plan, ident) >= 0;

        private static void Add(MsfsRoute.Plan plan, string ident, double lat, double lon)
        {
            ident = ident.Trim();
            if (!IsRouteIdent(ident) || plan.Fixes.Count >= 100)
                return;
            if (plan.Fixes.Count > 0 && plan.Fixes[^1].Ident.Equals(ident, StringComparison.OrdinalIgnoreCase))
                return;
            if (ident.Length > 8)
                ident = ident[..8];
            plan.Fixes.Add(new MsfsRoute.Fix { Ident = ident, Lat = lat, Lon = lon });
        }

        private static List<string> Blocks(string xml, string tag)
        {
            var blocks = new List<string>();
            string open = "<" + tag;
            string close = "</" + tag + ">";
            for (int pos = 0; pos < xml.Length;)
            {
                int start = xml.IndexOf(open, pos, StringComparison.OrdinalIgnoreCase);
                if (start < 0)
                    break;
                int end = xml.IndexOf(close, start, StringComparison.OrdinalIgnoreCase);
                if (end < 0)
                    break;
                end += close.Length;
                blocks.Add(xml[start..end]);
                pos = end;
            }
            return blocks;
        }

        private static string Text(string xml, string tag)
        {
            string open = "<" + tag + ">";
            int start = xml.IndexOf(open, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return "";
            start += open.Length;
            int end = xml.IndexOf("</", start, StringComparison.Ordinal);
            return end < 0 ? "" : xml[start..end].Trim();
        }

        private static string Attr(string xml, string name)
        {
            string key = name + "=\"";
            int start = xml.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return "";
            start += key.Length;
            int end = xml.IndexOf('"', start);
            return end < 0 ? "" : xml[start..end].Trim();
        }

        /// <summary>How recently a plan must be written to count as the current route.</summary>
        public static readonly TimeSpan Fresh = TimeSpan.FromHours(6);

        /// <summary>
        /// Write-time slack on the session test: a plan may be written a beat behind the aircraft open,
        /// and the clock is only as good as the OS stamp.
        /// </summary>
        public static readonly TimeSpan SessionTolerance = TimeSpan.FromSeconds(15);

        /// <summary>
        /// How long the EFB source may stay unchanged before its route no longer wins on its own
        /// when there is no live leg.
        /// </summary>
        public static readonly TimeSpan EfbQuiet = TimeSpan.FromMinutes(30);

        public readonly record struct Found(
            MsfsRoute.Plan Plan,
            string Path,
            TimeSpan Age,
            bool FreshFile,
            DateTimeOffset WrittenUtc);
    }
}
