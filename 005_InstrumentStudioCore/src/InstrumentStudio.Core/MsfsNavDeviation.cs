namespace InstrumentStudio.Core;

using System.Globalization;

/// <summary>
/// Serves X-Plane NAV deviation datarefs to scripted instruments from MSFS channels:
/// the panel's NAV CDI, NAV GSI, NAV TOFROM and NAV HAS GLIDE SLOPE outputs, and, for
/// radio 1 while GPS DRIVES NAV1 is set, the GNS 430's own CDI outputs
/// (GNS430_CDI_HDEF_n, GNS430_CDI_VDEF_n, GNS430_CDI_TOFROM_n, GNS430_CDI_VFLAG_n).
/// Each value is delivered only when it changes.
/// </summary>
public static class MsfsNavDeviation
{
    // Scale from the panel's NAV CDI and NAV GSI units to dots.
    public const double CdiDots = 0.015748031496062992;
    public const double GsiDots = 0.01680672268907563;

    /// <summary>A deviation-bearing datum the panel computes rather than reads.</summary>
    public enum Field
    {
        Lateral,
        Vertical,
        FromTo,
        GsFlag
    }

    /// <summary>A mapped dataref: radio 1 or 2 and the datum it carries.</summary>
    public readonly record struct Query(int Radio, Field Field);

    /// <summary>
    /// The inputs for one radio: whether the GPS drives NAV1, the GNS 430's own
    /// outputs, the panel's CDI, GSI and TO/FROM, and whether the radio has a
    /// glideslope, each with whether it has been received.
    /// </summary>
    public sealed class Sample
    {
        public bool GpsDrives;
        public bool HaveGnsLateral, HaveGnsVertical, HaveGnsFromTo, HaveGnsVFlag;
        public double GnsLateral, GnsVertical, GnsFromTo, GnsVFlag;
        public bool HaveCdi, HaveGsi, HaveFromTo, HaveGlide;
        public double Cdi, Gsi, FromTo;
        public bool HasGlide;
    }

    private static readonly Dictionary<string, Query> ByDataref = Build();

    private static Dictionary<string, Query> Build()
    {
        var map = new Dictionary<string, Query>(StringComparer.OrdinalIgnoreCase);

        void Add(int radio, string cockpit2, string cockpit, Field field)
        {
            map[cockpit2] = new Query(radio, field);
            map[cockpit] = new Query(radio, field);
        }

        Add(1, "sim/cockpit2/radios/indicators/nav1_hdef_dots_pilot",
               "sim/cockpit/radios/nav1_hdef_dot", Field.Lateral);
        Add(1, "sim/cockpit2/radios/indicators/nav1_vdef_dots_pilot",
               "sim/cockpit/radios/nav1_vdef_dot", Field.Vertical);
        Add(1, "sim/cockpit2/radios/indicators/nav1_flag_from_to_pilot",
               "sim/cockpit/radios/nav1_fromto", Field.FromTo);
        Add(2, "sim/cockpit2/radios/indicators/nav2_hdef_dots_pilot",
               "sim/cockpit/radios/nav2_hdef_dot", Field.Lateral);
        Add(2, "sim/cockpit2/radios/indicators/nav2_vdef_dots_pilot",
               "sim/cockpit/radios/nav2_vdef_dot", Field.Vertical);
        Add(2, "sim/cockpit2/radios/indicators/nav2_flag_from_to_pilot",
               "sim/cockpit/radios/nav2_fromto", Field.FromTo);

        map["sim/cockpit2/radios/indicators/nav1_flag_glideslope"] =
            new Query(1, Field.GsFlag);
        map["sim/cockpit2/radios/indicators/nav2_flag_glideslope"] =
            new Query(2, Field.GsFlag);
        return map;
    }

    public static bool TryQuery(string dataref, out Query query)
        => ByDataref.TryGetValue(dataref ?? "", out query);

    /// <summary>
    /// The value of a mapped dataref: the GNS 430's own output for radio 1 while the
    /// GPS drives NAV1 and that output has been received, otherwise the panel's
    /// output in dots, otherwise zero. The glideslope flag is up when there is no
    /// glideslope.
    /// </summary>
    public static double Value(Query query, Sample sample)
    {
        bool gps = query.Radio == 1 && sample.GpsDrives;
        return query.Field switch
        {
            Field.Lateral => gps && sample.HaveGnsLateral ? sample.GnsLateral
                : sample.HaveCdi ? sample.Cdi * CdiDots : 0d,
            Field.Vertical => gps && sample.HaveGnsVertical ? sample.GnsVertical
                : sample.HaveGsi ? sample.Gsi * GsiDots : 0d,
            Field.FromTo => gps && sample.HaveGnsFromTo ? sample.GnsFromTo
                : sample.HaveFromTo ? sample.FromTo : 0d,
            Field.GsFlag => (gps && sample.HaveGnsVFlag
                ? sample.GnsVFlag != 0
                : !sample.HaveGlide || !sample.HasGlide) ? 1d : 0d,
            _ => 0d
        };
    }

    /// <summary>
    /// Subscribe a scripted instrument to a mapped dataref. The simulator channels are
    /// watched from the first subscription on, and the current value is delivered at once.
    /// </summary>
    public static void Arm(MsfsXPlaneMap.ReadMap map, Query query, string xplaneType,
        LuaInstrumentHost? host, Action<object?> deliver)
    {
        var subscription = new Sub(map, query, xplaneType, host, deliver);
        bool first;
        lock (Gate)
        {
            Subs.Add(subscription);
            first = !SimWatching;
            SimWatching = true;
        }
        if (first) StartSimChannels();
        Publish();
    }

    public static void Release(LuaInstrumentHost? host)
    {
        if (host is null) return;
        lock (Gate) Subs.RemoveAll(s => ReferenceEquals(s.Host, host));
    }

    private static readonly object Gate = new();
    private static readonly List<Sub> Subs = new();
    private static bool SimWatching;
    private static bool Drives;
    private static bool DrivesSeen;
    private static bool HdefNumbered, VdefNumbered;
    // Per receiver (1-based index): the panel's CDI, GSI, and TO/FROM channels, and the
    // GNS 430's own CDI deflection, to/from, and vertical flag.
    private static readonly double[] Cdi = new double[3], Gsi = new double[3];
    private static readonly double[] FromTo = new double[3];
    private static readonly bool[] CdiSeen = new bool[3], GsiSeen = new bool[3], FromToSeen = new bool[3];
    private static readonly bool[] GlideSeen = new bool[3], Glide = new bool[3];
    private static readonly double[] Hdef = new double[3], Vdef = new double[3], Tofrom = new double[3], Vflag = new double[3];
    private static readonly bool[] HdefSeen = new bool[3], VdefSeen = new bool[3], TofromSeen = new bool[3], VflagSeen = new bool[3];

    private sealed class Sub(MsfsXPlaneMap.ReadMap map, Query query, string type,
        LuaInstrumentHost? host, Action<object?> deliver)
    {
        public readonly MsfsXPlaneMap.ReadMap Map = map;
        public readonly Query Query = query;
        public readonly string Type = type;
        public readonly LuaInstrumentHost? Host = host;
        public readonly Action<object?> Deliver = deliver;
        public bool Sent;
        public double Last;
    }

    /// <summary>
    /// Recompute every subscription's value and deliver it, in the dataref's own
    /// units, when it was never sent or has changed. Callbacks run outside the lock.
    /// </summary>
    private static void Publish()
    {
        var delivered = new List<Action>();
        lock (Gate)
        {
            foreach (var subscription in Subs)
            {
                double value = Value(subscription.Query, Take(subscription.Query.Radio));
                if (subscription.Sent && value == subscription.Last) continue;
                subscription.Sent = true;
                subscription.Last = value;
                var boxed = MsfsXPlaneMap.ToXPlane(subscription.Map, value, subscription.Type);
                var deliver = subscription.Deliver;
                delivered.Add(() => deliver(boxed));
            }
        }
        foreach (var callback in delivered) callback();
    }

    private static Sample Take(int radio) => new()
    {
        GpsDrives = DrivesSeen && Drives,
        HaveGnsLateral = HdefSeen[radio],
        GnsLateral = Hdef[radio],
        HaveGnsVertical = VdefSeen[radio],
        GnsVertical = Vdef[radio],
        HaveGnsFromTo = TofromSeen[radio],
        GnsFromTo = Tofrom[radio],
        HaveGnsVFlag = VflagSeen[radio],
        GnsVFlag = Vflag[radio],
        HaveCdi = CdiSeen[radio],
        Cdi = Cdi[radio],
        HaveGsi = GsiSeen[radio],
        Gsi = Gsi[radio],
        HaveFromTo = FromToSeen[radio],
        FromTo = FromTo[radio],
        HaveGlide = GlideSeen[radio],
        HasGlide = Glide[radio],
    };

    /// <summary>
    /// Watch GPS DRIVES NAV1, each radio's panel outputs and glideslope availability,
    /// and the GNS 430's own CDI local variables; every change republishes.
    /// </summary>
    private static void StartSimChannels()
    {
        Live.Sim.Watch("GPS DRIVES NAV1", "Bool", value =>
        {
            bool drives;
            if (value is bool b) drives = b;
            else if (value is IConvertible c && value is not string)
                drives = System.Convert.ToDouble(c, CultureInfo.InvariantCulture) != 0;
            else return;
            lock (Gate)
            {
                Drives = drives;
                DrivesSeen = true;
            }
            Publish();
        });
        for (int radio = 1; radio <= 2; radio++)
        {
            int n = radio;
            DoubleChannel("NAV CDI:" + n, x => { Cdi[n] = x; CdiSeen[n] = true; });
            DoubleChannel("NAV GSI:" + n, x => { Gsi[n] = x; GsiSeen[n] = true; });
            DoubleChannel("NAV TOFROM:" + n, x => { FromTo[n] = x; FromToSeen[n] = true; });
            Channel("NAV HAS GLIDE SLOPE:" + n, b => { Glide[n] = b; GlideSeen[n] = true; });
            // The GNS 430's own CDI outputs: deflection, to/from, and the vertical flag.
            LocalChannel("L:GNS430_CDI_HDEF_" + n, x => { Hdef[n] = x; HdefSeen[n] = true; if (n == 1) HdefNumbered = true; });
            LocalChannel("L:GNS430_CDI_VDEF_" + n, x => { Vdef[n] = x; VdefSeen[n] = true; if (n == 1) VdefNumbered = true; });
            LocalChannel("L:GNS430_CDI_TOFROM_" + n, x => { Tofrom[n] = x; TofromSeen[n] = true; });
            LocalChannel("L:GNS430_CDI_VFLAG_" + n, x => { Vflag[n] = x; VflagSeen[n] = true; });
        }
        // Unnumbered deflection outputs fill in for radio 1 until the numbered ones arrive.
        Live.Sim.WatchLocal("L:GNS430_CDI_HDEF", x =>
        {
            lock (Gate)
            {
                if (!HdefNumbered) { Hdef[1] = x; HdefSeen[1] = true; }
            }
            Publish();
        });
        Live.Sim.WatchLocal("L:GNS430_CDI_VDEF", x =>
        {
            lock (Gate)
            {
                if (!VdefNumbered) { Vdef[1] = x; VdefSeen[1] = true; }
            }
            Publish();
        });
    }

    private static void Channel(string name, Action<bool> set)
    {
        Live.Sim.Watch(name, "Bool", value =>
        {
            bool b;
            if (value is bool bv) b = bv;
            else if (value is IConvertible c && value is not string)
                b = System.Convert.ToDouble(c, CultureInfo.InvariantCulture) != 0;
            else return;
            lock (Gate) set(b);
            Publish();
        });
    }

    private static void DoubleChannel(string name, Action<double> set)
    {
        Live.Sim.Watch(name, "Number", value =>
        {
            if (value is not IConvertible c || value is string) return;
            lock (Gate) set(System.Convert.ToDouble(c, CultureInfo.InvariantCulture));
            Publish();
        });
    }

    private static void LocalChannel(string name, Action<double> set)
    {
        Live.Sim.WatchLocal(name, value =>
        {
            lock (Gate) set(value);
            Publish();
        });
    }
}
