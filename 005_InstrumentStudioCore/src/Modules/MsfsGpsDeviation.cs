/*
 * Turns X-Plane GPS needle datarefs into values for gauges hosted in a flight-simulator session. A
 * dataref is mapped by TryQuery to a slot and needle, and Arm registers a gauge for it. The first
 * Arm starts simulator watches, whose callbacks fill shared state under one lock and call Publish.
 * Publish builds a Sample per slot from the cached L-vars, the veltevik/gns430 shared values and
 * the stock needles. Value then picks the first available source for each needle, and a gauge is
 * notified only when its value changes.
 */
namespace InstrumentStudio.Core;

using System.Globalization;
using InstrumentStudio.Core.VELTEVIKApi;

// An X-Plane GPS instrument's lateral, vertical and TO/FROM needles, answered from the watched
// GNS430 L-vars, the shared veltevik/gns430 values and the stock GPS needles, in that order.
public static class MsfsGpsDeviation
{
    /// <summary>
    /// Set by the first Arm and never cleared, so Start runs only once per process even if every
    /// gauge is later released.
    /// </summary>
    static bool _watching;
    static bool _cdiSeen;
    static bool _gsiSeen;
    static bool _glideSeen;
    static bool _glide;
    /// <summary>
    /// Last stock needle readings; each paired Seen flag stays false until the first callback, so a
    /// real zero can be told apart from no reading.
    /// </summary>
    static double _cdi;
    static double _gsi;

    /// <summary>
    /// Keys compare case-insensitively; the stock and cockpit2 names for the same needle map to the
    /// same query.
    /// </summary>
    static readonly Dictionary<string, Query> ByDataref = Build();
    static readonly object Gate = new();
    /// <summary>
    /// Local and Seen are written together in the L-var callback and read only through Take, always
    /// under Gate.
    /// </summary>
    static readonly Dictionary<string, double> Local = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> Seen = new(StringComparer.OrdinalIgnoreCase);
    static readonly List<Sub> Subs = new();

    static Dictionary<string, Query> Build()
    {
        var d = new Dictionary<string, Query>(StringComparer.OrdinalIgnoreCase)
        {
            ["sim/cockpit/radios/gps_hdef_dot"]          = new(1, Needle.Lateral, false),
            ["sim/cockpit/radios/gps_vdef_dot"]          = new(1, Needle.Vertical, false),
            ["sim/cockpit/radios/gps2_hdef_dot"]         = new(2, Needle.Lateral, false),
            ["sim/cockpit/radios/gps2_vdef_dot"]         = new(2, Needle.Vertical, false),
            ["sim/cockpit2/radios/indicators/gps_hdef_dots_pilot"]  = new(1, Needle.Lateral, false),
            ["sim/cockpit2/radios/indicators/gps_vdef_dots_pilot"]  = new(1, Needle.Vertical, false),
            ["sim/cockpit2/radios/indicators/gps2_hdef_dots_pilot"] = new(2, Needle.Lateral, false),
            ["sim/cockpit2/radios/indicators/gps2_vdef_dots_pilot"] = new(2, Needle.Vertical, false),
        };

        // Slots 1 and 2 each get five RXP names, and these are the only queries with Rxp set,
        // which lets them skip the navigator-mode check.
        for (int n = 1; n <= 2; n++)
        {
            var s = n.ToString();
            d[$"RXP/radios/indicators/hsi_hdef_dots_{s}"]     = new(n, Needle.Lateral, true);
            d[$"RXP/radios/indicators/hsi_vdef_dots_{s}"]     = new(n, Needle.Vertical, true);
            d[$"RXP/radios/indicators/hsi_flag_from_to_{s}"]  = new(n, Needle.FromTo, true);
            d[$"RXP/radios/indicators/hsi_display_horizontal_{s}"] = new(n, Needle.ShowLateral, true);
            d[$"RXP/radios/indicators/hsi_display_vertical_{s}"]   = new(n, Needle.ShowVertical, true);
        }

        return d;
    }

    /// <summary>
    /// A null dataref is looked up as an empty string, which matches no key and returns false.
    /// </summary>
    public static bool TryQuery(string dataref, out Query query)
        => ByDataref.TryGetValue(dataref ?? "", out query);

    // ann_gps, where the unit publishes it, decides whether the navigator is in GPS mode;
    // without it only slot 1 falls back to the CDI source L-var.
    public static bool NavigatorActive(int slot, bool srcGps, bool srcSeen, bool annGps, bool annSeen)
        => annSeen ? annGps : slot == 1 && srcSeen && srcGps;

    /// <summary>
    /// Adds the shared values for the query's slot to the sample and leaves each field untouched
    /// when its value is absent or not numeric; ann_gps is treated as on when nonzero.
    /// </summary>
    public static Sample WithShared(Query query, Sample bus)
    {
        var slot = query.Slot;

        if (TryNumber($"veltevik/gns430/{slot}/status/ann_gps", out var ag))
        {
            bus.AnnSeen = true;
            bus.AnnGps = ag != 0;
        }

        if (TryNumber($"veltevik/gns430/{slot}/aviation/vdef_dots", out var v))
        {
            bus.HaveSiVertical = true;
            bus.SiVertical = v;
        }

        if (TryNumber($"veltevik/gns430/{slot}/aviation/gp_valid", out var gp))
        {
            bus.SiGpSeen = true;
            bus.SiGp = gp != 0;
        }

        return bus;
    }

    /// <summary>
    /// Works out navigator mode once and then dispatches on the needle; FromTo passes the L-var
    /// through or gives 0 when it was never seen.
    /// </summary>
    public static double Value(Query query, Sample sample)
    {
        var navigator = NavigatorActive(query.Slot, sample.SrcGps, sample.SrcSeen, sample.AnnGps, sample.AnnSeen);
        return query.Needle switch
        {
            Needle.Lateral      => Lateral(query, sample, navigator),
            Needle.Vertical     => Vertical(query, sample, navigator),
            Needle.FromTo       => sample.HaveFromTo ? sample.FromTo : 0.0,
            Needle.ShowLateral  => Show(sample.HaveLFlag, sample.LFlag, sample.HaveCdi),
            Needle.ShowVertical => Show(sample.HaveVFlag, sample.VFlag, sample.GlideSeen && sample.Glide),
            _                   => 0.0
        };
    }

    public static double Dots(Query query, Sample sample)
        => Value(query, sample);

    /// <summary>
    /// Tries the slot's own L-var, then the unsuffixed slot-1 L-var, and both only for RXP queries
    /// or an active navigator; otherwise it falls back to the stock CDI needle times a fixed
    /// factor, or 0 before any reading.
    /// </summary>
    static double Lateral(Query query, Sample sample, bool active)
    {
        if (sample.HaveUnitLateral && (query.Rxp || active))
            return sample.UnitLateral;

        if (query.Slot == 1 && sample.HaveSharedLateral && (query.Rxp || active))
            return sample.SharedLateral;

        return sample.HaveCdi ? sample.Cdi * 0.01968503937007874 : 0.0;
    }

    /// <summary>
    /// Same order as Lateral, with the shared vdef_dots value placed between the unit and
    /// unsuffixed L-vars; the stock GSI is used only once the glidepath flag has been seen and is
    /// true, and otherwise the result is 0.
    /// </summary>
    static double Vertical(Query query, Sample sample, bool active)
    {
        if (sample.HaveUnitVertical && (query.Rxp || active))
            return sample.UnitVertical;

        if (sample.HaveSiVertical && (query.Rxp || active))
            return sample.SiVertical;

        if (query.Slot == 1 && sample.HaveSharedVertical && (query.Rxp || active))
            return sample.SharedVertical;

        return sample.GlideSeen && sample.Glide && sample.HaveGsi
            ? sample.Gsi * 0.01968503937007874
            : 0.0;
    }

    /// <summary>
    /// A present flag L-var shows the needle (1) only when it is 0; without it the stock condition
    /// decides, for example a CDI reading for the lateral needle.
    /// </summary>
    static double Show(bool haveFlag, double flagInView, bool stockShown)
        => haveFlag ? flagInView == 0 ? 1 : 0 : stockShown ? 1 : 0;

    // One gauge steered by this instrument; the first one starts the watches.
    public static void Arm(MsfsXPlaneMap.ReadMap map, Query query, string xplaneType,
        LuaInstrumentHost host, Action<object?> deliver)
    {
        // The subscription is added before Publish runs, so the new gauge receives its first value
        // at once.
        var sub = new Sub(map, query, xplaneType, host, deliver);

        bool first;
        lock (Gate)
        {
            Subs.Add(sub);
            first = !_watching;
            _watching = true;
        }

        // Start runs outside the lock; the first flag was read under Gate, so only one caller
        // starts the watches.
        if (first) Start();

        Publish();
    }

    /// <summary>
    /// Every subscription of that host is removed; a null host does nothing, and the watches stay
    /// active.
    /// </summary>
    public static void Release(LuaInstrumentHost? host)
    {
        if (host == null) return;

        lock (Gate)
            Subs.RemoveAll(s => ReferenceEquals(s.Host, host));
    }

    static void Start()
    {
        // Each L-var callback stores the value and marks the name seen, then publishes after
        // leaving the lock.
        void L(string name) => Live.Sim.WatchLocal(name, n =>
        {
            lock (Gate)
            {
                Local[name] = n;
                Seen.Add(name);
            }

            Publish();
        });

        void Num(string name, Action<double> set) => Live.Sim.Watch(name, "Number", v =>
        {
            // Values that are not IConvertible, and all strings, are dropped without publishing.
            if (v is not IConvertible c || v is string) return;

            lock (Gate)
                set(Convert.ToDouble(c, CultureInfo.InvariantCulture));

            Publish();
        });

        L("L:GNS430_CDI_HDEF");
        L("L:GNS430_CDI_VDEF");
        L("L:GNS430_CDI_TOFROM");
        L("L:GNS430_CDI_LFLAG");
        L("L:GNS430_CDI_VFLAG");
        L("L:GNS430_CDI_SRC_GPS");
        L("L:GNS430_GP_VALID");

        for (int n = 1; n <= 2; n++)
        {
            L($"L:GNS430_CDI_HDEF_{n}");
            L($"L:GNS430_CDI_VDEF_{n}");
            L($"L:GNS430_CDI_TOFROM_{n}");
            L($"L:GNS430_CDI_LFLAG_{n}");
            L($"L:GNS430_CDI_VFLAG_{n}");
            L($"L:GNS430_GP_VALID_{n}");
        }

        Num("GPS CDI NEEDLE", n => { _cdi = n; _cdiSeen = true; });
        Num("GPS GSI NEEDLE", n => { _gsi = n; _gsiSeen = true; });
        // The glidepath flag may arrive as a bool or as a number, where any nonzero number counts
        // as true; anything else is ignored.
        Live.Sim.Watch("GPS HAS GLIDEPATH", "Bool", v =>
        {
            bool glide;
            if (v is bool b)
                glide = b;
            else if (v is IConvertible c && v is not string)
                glide = Convert.ToDouble(c, CultureInfo.InvariantCulture) != 0;
            else
                return;

            lock (Gate)
            {
                _glide = glide;
                _glideSeen = true;
            }

            Publish();
        });
    }

    // Each changed value is delivered once to every subscribed gauge, outside the lock.
    static void Publish()
    {
        // Deliveries are gathered under the lock and run after it is released, so a gauge callback
        // never runs while Gate is held.
        var ready = new List<Action>();

        lock (Gate)
        {
            foreach (var s in Subs)
            {
                var value = Value(s.Query, Build(s.Query.Slot));
                // A gauge always gets its first value; after that, an unchanged double is skipped,
                // so repeated callbacks with the same reading send nothing.
                if (s.Sent && value == s.Last) continue;

                s.Sent = true;
                s.Last = value;

                var boxed = MsfsXPlaneMap.ToXPlane(s.Map, value, s.Type);
                var deliver = s.Deliver;
                ready.Add(() => deliver(boxed));
            }
        }

        foreach (var act in ready) act();
    }

    /// <summary>
    /// Must be called under Gate, because it reads the watched fields and the L-var cache; Publish
    /// is the only caller.
    /// </summary>
    static Sample Build(int slot)
    {
        var sample = new Sample
        {
            HaveCdi = _cdiSeen,
            Cdi = _cdi,
            HaveGsi = _gsiSeen,
            Gsi = _gsi,
            Glide = _glide,
            GlideSeen = _glideSeen
        };

        // The CDI source L-var has no slot suffix, so every slot reads the same one.
        if (Take("L:GNS430_CDI_SRC_GPS", out var src))
        {
            sample.SrcSeen = true;
            sample.SrcGps = src != 0;
        }

        sample.HaveUnitLateral = Take($"L:GNS430_CDI_HDEF_{slot}", out sample.UnitLateral);
        sample.HaveUnitVertical = Take($"L:GNS430_CDI_VDEF_{slot}", out sample.UnitVertical);
        sample.HaveFromTo = Take($"L:GNS430_CDI_TOFROM_{slot}", out sample.FromTo);
        sample.HaveLFlag = Take($"L:GNS430_CDI_LFLAG_{slot}", out sample.LFlag);
        sample.HaveVFlag = Take($"L:GNS430_CDI_VFLAG_{slot}", out sample.VFlag);

        if (Take($"L:GNS430_GP_VALID_{slot}", out var up))
        {
            sample.UnitGpSeen = true;
            sample.UnitGp = up != 0;
        }

        // Only slot 1 reads the unsuffixed L-vars, and for FromTo, the flags and GP validity they
        // are used only when the slot-1 suffixed value is missing.
        if (slot == 1)
        {
            sample.HaveSharedLateral = Take("L:GNS430_CDI_HDEF", out sample.SharedLateral);
            sample.HaveSharedVertical = Take("L:GNS430_CDI_VDEF", out sample.SharedVertical);

            if (!sample.HaveFromTo)
                sample.HaveFromTo = Take("L:GNS430_CDI_TOFROM", out sample.FromTo);

            if (!sample.HaveLFlag)
                sample.HaveLFlag = Take("L:GNS430_CDI_LFLAG", out sample.LFlag);

            if (!sample.HaveVFlag)
                sample.HaveVFlag = Take("L:GNS430_CDI_VFLAG", out sample.VFlag);

            if (!sample.UnitGpSeen && Take("L:GNS430_GP_VALID", out var gp))
            {
                sample.SharedGpSeen = true;
                sample.SharedGp = gp != 0;
            }
        }

        // Only the slot in this query reaches WithShared, which adds the shared values.
        return WithShared(new Query(slot, Needle.Lateral, false), sample);
    }

    /// <summary>
    /// A name counts only once a watch callback has stored it, so unwatched or not-yet-reported
    /// L-vars read as absent.
    /// </summary>
    static bool Take(string name, out double value)
    {
        value = 0;
        return Seen.Contains(name) && Local.TryGetValue(name, out value);
    }

    /// <summary>
    /// Shared values that are null, strings or non-convertible objects read as absent; a bool maps
    /// to 1 or 0.
    /// </summary>
    static bool TryNumber(string name, out double value)
    {
        value = 0;

        if (!VELTEVIKRuntime.TryShared(name, out var v) || v == null)
            return false;

        switch (v)
        {
            case bool b:
                value = b ? 1 : 0;
                return true;
            case string:
                return false;
            case IConvertible c:
                value = Convert.ToDouble(c, CultureInfo.InvariantCulture);
                return true;
            default:
                return false;
        }
    }

    public enum Needle { Lateral, Vertical, FromTo, ShowLateral, ShowVertical }
    public readonly record struct Query(int Slot, Needle Needle, bool Rxp);

    /// <summary>
    /// Each Have or Seen flag records whether its paired value was actually read, and the selection
    /// methods check the flag before using the value.
    /// </summary>
    public sealed class Sample
    {
        public bool SrcGps, SrcSeen, AnnGps, AnnSeen;

        public bool HaveUnitLateral, HaveSharedLateral, HaveUnitVertical, HaveSharedVertical, HaveSiVertical;
        public double UnitLateral, SharedLateral, UnitVertical, SharedVertical, SiVertical;
        public bool UnitGp, UnitGpSeen, SharedGp, SharedGpSeen, SiGp, SiGpSeen;

        public bool HaveFromTo, HaveLFlag, HaveVFlag;
        public double FromTo, LFlag, VFlag;

        public bool HaveCdi, HaveGsi, Glide, GlideSeen;
        public double Cdi, Gsi;
    }

    sealed class Sub
    {
        public readonly MsfsXPlaneMap.ReadMap Map;
        public readonly Query Query;
        public readonly string Type;
        public readonly LuaInstrumentHost Host;
        public readonly Action<object?> Deliver;
        /// <summary>
        /// Sent and Last are read and written only under Gate inside Publish.
        /// </summary>
        public bool Sent;
        public double Last;

        public Sub(MsfsXPlaneMap.ReadMap map, Query query, string type, LuaInstrumentHost host,
            Action<object?> deliver)
        {
            Map = map;
            Query = query;
            Type = type;
            Host = host;
            Deliver = deliver;
        }
    }
}
