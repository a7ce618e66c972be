using System;
using System.Collections.Generic;
using System.Linq;

namespace InstrumentStudio.Core;

/// <summary>One synthetic flight value plus the dataref targets it drives.</summary>
public sealed record MockValue(string Key, string Group, string Label, string Unit,
    double Min, double Max, double Default,
    (string Name, Func<double, double> Convert)[] Targets,
    bool Engine = false, double[]? CylinderOffsets = null)
{
    /// <summary>Nudge size scaled to the range.</summary>
    public double Step => (Max - Min) > 1000 ? 10 : ((Max - Min) > 100 ? 1 : 0.1);
}

/// <summary>
/// A coherent mock flight for the Mock bus: one slider per concept (Airspeed, Heading,
/// Manifold pressure, EGT…) instead of raw per-variable controls, fanned out to every
/// dataref/SimVar alias a plane reads the value under — X-Plane versions disagree on names.
/// </summary>
public sealed class MockFlight
{
    const double KtToMs = 0.514444;

    /// <summary>Emergency GPS fail's MSFS local variable.</summary>
    public const string GpsFailLVar = "L:VELTEVIK_GNS430_GPS_FAIL";
    /// <summary>Local time of day on the names planes read for it: X-Plane's dataref and, for
    /// MSFS, the standard "LOCAL TIME" simvar (local seconds since midnight).</summary>
    public const string LocalTimeDataref = "sim/time/local_time_sec";
    public const string LocalTimeSimVar = "LOCAL TIME";
    public const string GpsHasGlideslope = "sim/cockpit/radios/gps_has_glideslope";
    public const string GpsHasGlideslopeAlias = "sim/cockpit2/radios/indicators/gps_has_glideslope";

    double _lon;

    static double Id(double v) => v;
    /// <summary>°F → °C.</summary>
    static double FToC(double f) => (f - 32) * 5 / 9;

    /// <summary>
    /// Per-cylinder values on an average: `cylinders[i] = avg + offsets[i]`, always eight of them,
    /// with a zero offset past the end of the list.
    /// </summary>
    public static double[] Cylinders(double avg, double[] offsets)
        => Enumerable.Range(0, 8).Select(i => avg + (i < offsets.Length ? offsets[i] : 0)).ToArray();

    /// <summary>True → magnetic for the dataref targets that are magnetic.</summary>
    public static double TrueToMag(double trueDeg, double varEast)
        => ((trueDeg - varEast) % 360 + 360) % 360;

    public static readonly double[] CylOffsetsEgt = { -15, 8, 20, -6, 12, -19 };
    public static readonly double[] BusVoltOffsets = { 0, 0.5 };
    public static readonly double[] CylOffsetsCht = { 6, -12, 15, -4, -18, 10 };

    public static readonly IReadOnlyList<MockValue> All = new MockValue[]
    {
        new("ias", "Flight", "Airspeed", "kt", 0, 400, 110, new (string, Func<double, double>)[]
        {
            ("sim/flightmodel/position/indicated_airspeed", Id),
            ("sim/cockpit2/gauges/indicators/airspeed_kts_pilot", Id),
            ("sim/flightmodel/position/groundspeed", v => v * KtToMs),
            ("sim/flightmodel/position/true_airspeed", v => v * KtToMs),
        }),
        new("hdg", "Flight", "Heading", "°", 0, 359, 120, new (string, Func<double, double>)[]
        {
            ("sim/flightmodel/position/mag_psi", Id),
            ("sim/flightmodel/position/true_psi", Id),
            ("sim/flightmodel/position/magpsi", Id),
            ("sim/flightmodel/position/psi", Id),
            ("sim/cockpit2/gauges/indicators/heading_electric_deg_mag_pilot", Id),
            ("sim/cockpit2/gauges/indicators/compass_heading_deg_mag", Id),
        }),
        new("trk", "Flight", "Ground track", "°", 0, 359, 120, new (string, Func<double, double>)[]
        {
            ("sim/flightmodel/position/hpath", Id),
            ("sim/cockpit2/gauges/indicators/ground_track_mag_pilot", Id),
        }),
        new("dtk", "Flight", "Desired track", "°", 0, 359, 120, new (string, Func<double, double>)[]
        {
            ("sim/cockpit2/radios/indicators/hsi_xmtk_deg_mag_pilot", Id),
            ("sim/cockpit2/radios/actuators/gps_course_deg_mag_pilot", Id),
            ("sim/cockpit2/radios/indicators/gps_has_dme", _ => 1),
        }),
        new("magvar", "Flight", "Mag variation (E+)", "°", -30, 30, 0, new (string, Func<double, double>)[]
        {
            ("sim/flightmodel/position/magnetic_variation", Id),
            ("MAGVAR", Id),
        }),
        new("vs", "Flight", "Vertical speed", "fpm", -3000, 3000, 0, new (string, Func<double, double>)[]
        {
            ("sim/flightmodel/position/vh_ind_fpm", Id),
            ("sim/cockpit2/gauges/indicators/vvi_fpm_pilot", Id),
        }),
        new("pitch", "Attitude", "Pitch", "°", -30, 30, 0, new (string, Func<double, double>)[]
        {
            ("sim/flightmodel/position/theta", Id),
            ("sim/cockpit2/gauges/indicators/pitch_AHARS_deg_pilot", Id),
            ("sim/cockpit2/gauges/indicators/pitch_vacuum_deg_pilot", Id),
        }),
        new("bank", "Attitude", "Bank", "°", -60, 60, 0, new (string, Func<double, double>)[]
        {
            ("sim/flightmodel/position/phi", Id),
            ("sim/cockpit2/gauges/indicators/roll_AHARS_deg_pilot", Id),
            ("sim/cockpit2/gauges/indicators/roll_vacuum_deg_pilot", Id),
        }),
        new("rpm", "Engine", "Engine RPM", "rpm", 0, 3000, 2300, new (string, Func<double, double>)[]
        {
            ("sim/cockpit2/engine/indicators/engine_speed_rpm", Id),
            ("sim/cockpit2/engine/indicators/prop_speed_rpm", Id),
        }, Engine: true),
        new("map", "Engine", "Manifold pressure", "inHg", 10, 35, 23, new (string, Func<double, double>)[]
        {
            ("sim/cockpit2/engine/indicators/MPR_in_hg", Id),
        }, Engine: true),
        new("ff", "Engine", "Fuel flow", "gal/h", 0, 30, 9, new (string, Func<double, double>)[]
        {
            ("sim/cockpit2/engine/indicators/fuel_flow_kg_sec", v => v * 2.72 / 3600),
        }, Engine: true),
        new("egt", "Engine", "EGT avg", "°F", 800, 1700, 1350, new (string, Func<double, double>)[]
        {
            ("sim/cockpit2/engine/indicators/EGT_CYL_deg_C", FToC),
        }, Engine: true, CylinderOffsets: CylOffsetsEgt),
        new("cht", "Engine", "CHT avg", "°F", 150, 500, 340, new (string, Func<double, double>)[]
        {
            ("sim/cockpit2/engine/indicators/CHT_CYL_deg_C", FToC),
        }, Engine: true, CylinderOffsets: CylOffsetsCht),
        new("volts", "Engine", "Bus volts", "V", 20, 32, 28.4, new (string, Func<double, double>)[]
        {
            ("sim/cockpit2/electrical/bus_volts", Id),
        }, Engine: true, CylinderOffsets: BusVoltOffsets),
        new("oilt", "Engine", "Oil temperature", "°C", 0, 130, 85, new (string, Func<double, double>)[]
        {
            ("sim/cockpit2/engine/indicators/oil_temperature_deg_C", Id),
        }, Engine: true),
        new("oilp", "Engine", "Oil pressure", "psi", 0, 100, 60, new (string, Func<double, double>)[]
        {
            ("sim/cockpit2/engine/indicators/oil_pressure_psi", Id),
        }, Engine: true),
        new("oat", "Air", "Outside air temp", "°C", -40, 45, 15, new (string, Func<double, double>)[]
        {
            ("sim/cockpit2/temperature/outside_air_temp_degc", Id),
            ("sim/weather/temperature_ambient_c", Id),
        }),
        new("baro", "Air", "Altimeter setting", "inHg", 28.5, 31, 29.92, new (string, Func<double, double>)[]
        {
            ("sim/cockpit2/gauges/actuators/barometer_setting_in_hg_pilot", Id),
        }),
    };

    /// <summary>Targets that carry a magnetic heading or track.</summary>
    public static readonly IReadOnlySet<string> MagneticRefs = new HashSet<string>
    {
        "sim/flightmodel/position/mag_psi",
        "sim/flightmodel/position/magpsi",
        "sim/cockpit2/gauges/indicators/heading_electric_deg_mag_pilot",
        "sim/cockpit2/gauges/indicators/compass_heading_deg_mag",
        "sim/cockpit2/gauges/indicators/ground_track_mag_pilot",
        "sim/cockpit2/radios/indicators/hsi_xmtk_deg_mag_pilot",
        "sim/cockpit2/radios/actuators/gps_course_deg_mag_pilot",
    };

    readonly Dictionary<string, double> _values = All.ToDictionary(v => v.Key, v => v.Default);

    /// <summary>Whether UpdatePosition recomputes mag var from the magnetic model.</summary>
    public bool MagVarAuto { get; set; } = true;

    /// <summary>Emergency GPS fail, published on X-Plane's failure dataref and MSFS's local variable.</summary>
    public bool GpsFailed { get; set; }

    public bool Com2Transmit { get; set; }

    public bool Com1Receive { get; set; } = true;
    public bool Com1Transmit { get; set; } = true;
    public bool Com2Receive { get; set; } = true;

    /// <summary>World-clock instant to drive local time from — null is DateTime.UtcNow.</summary>
    public DateTime? Clock { get; set; }

    /// <summary>
    /// Whole-hour offset of the timezone `lonDeg` sits in — the real globe's 15°-per-hour belt,
    /// not the political one.
    /// </summary>
    public static int TimeZoneOffsetHours(double lonDeg)
        => (int)Math.Round(Math.Clamp(lonDeg, -180, 180) / 15);

    /// <summary>Local seconds since midnight at `utc`'s instant in the timezone `lonDeg` sits in.</summary>
    public static double LocalSeconds(double lonDeg, DateTime utc)
    {
        DateTime local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).AddHours(TimeZoneOffsetHours(lonDeg));
        return local.TimeOfDay.TotalSeconds;
    }

    /// <summary>Re-anchors the synthetic sky at lat/lon: longitude for the clock (always) and the
    /// magnetic model for mag var, but only while MagVarAuto. Returns whether mag var changed.
    /// utc pins the instant; null reads the clock.</summary>
    public bool UpdatePosition(double lat, double lon, DateTime? utc = null)
    {
        _lon = lon;
        if (!MagVarAuto) return false;
        double value = Math.Round(MagVar.Declination(lat, lon, utc), 1);
        if (_values["magvar"] == value) return false;
        _values["magvar"] = value;
        return true;
    }

    long _clockBucket = long.MinValue;

    /// <summary>
    /// Writes local time when the clock has moved on to a new second since the last write, or
    /// always when forced. Returns whether it wrote.
    /// </summary>
    public bool WriteLocalTime(Action<string, object> write, bool force = false)
    {
        DateTime utc = Clock ?? DateTime.UtcNow;
        long bucket = utc.Ticks / TimeSpan.TicksPerSecond;
        if (!force && bucket == _clockBucket) return false;
        _clockBucket = bucket;
        double seconds = LocalSeconds(_lon, utc);
        write(LocalTimeDataref, seconds);
        write(LocalTimeSimVar, seconds);
        return true;
    }

    public double this[string key] { get => _values[key]; set => _values[key] = value; }

    /// <summary>Every dataref a plane/gauge can read the current values from, on one sim instance.</summary>
    public void Publish(Action<string, object> write)
    {
        foreach (MockValue mv in All)
        {
            double value = _values[mv.Key];
            foreach ((string name, Func<double, double> convert) in mv.Targets)
            {
                double[] cyls = mv.CylinderOffsets;
                if (cyls is not null)
                {
                    write(name, Cylinders(value, cyls).Select(convert).ToArray());
                    continue;
                }
                double v = convert(value);
                if (MagneticRefs.Contains(name)) v = TrueToMag(v, _values["magvar"]);
                write(name, mv.Engine
                    ? Enumerable.Repeat(v, 8).ToArray()       // plane gauges read indices 0..n-1, not [0]
                    : v);
            }
        }

        write(MockFlight.GpsHasGlideslope, 0); write(MockFlight.GpsHasGlideslopeAlias, 0);
        int fail = GpsFailed ? 1 : 0;
        write("sim/operation/failures/rel_gps", GpsFailed ? 6 : 0);
        MsfsComAudio.PublishGpsFail((name, value) =>
        {
            write(name, value);
            Live.Sim.SetLocal(name, value);
        }, fail);
        PublishCom(write, 1, Com1Receive, Com1Transmit);
        PublishCom(write, 2, Com2Receive, Com2Transmit);
        WriteLocalTime(write, force: true);
    }

    /// <summary>Receive/transmit switches the comm radios read, on X-Plane's datarefs and through
    /// MsfsComAudio's shared publisher.</summary>
    static void PublishCom(Action<string, object> write, int n, bool receive, bool transmit)
    {
        int rx = receive ? 1 : 0, tx = transmit ? 1 : 0;
        write($"sim/atc/com{n}_rx", rx);
        write($"sim/atc/com{n}_tx", tx);
        MsfsComAudio.PublishCom((name, value) =>
        {
            write(name, value);
            Live.Sim.SetLocal(name, value);
        }, n, rx, tx);
    }
}
