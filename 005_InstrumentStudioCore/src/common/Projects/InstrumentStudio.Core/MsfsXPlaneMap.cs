/*
 * Converts values between X-Plane datarefs or commands and the MSFS simulation variables or events
 * that stand in for them. A caller passes a dataref, its requested X-Plane type, the MSFS number
 * and whether the X-Plane link is open (XPlaneOwns gives that flag) to TryTranslate. TryTranslate
 * looks the row up in a case-insensitive dictionary, and ToXPlane applies the row's linear scale
 * and offset. The result comes back as an int, a double, or one value repeated across an array;
 * ToMsfs undoes the same linear step for writes. The row tables and their dictionaries are built
 * once, during static initialization, in declaration order, and are only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InstrumentStudio.Core;

/// <summary>
/// The MSFS SimVars and events that carry each X-Plane dataref and X-Plane command.
/// </summary>
public static class MsfsXPlaneMap
{
    /// <summary>
    /// True when the X-Plane plugin bus is open and serving the real drefs,
    /// so the MSFS translations must stay out of its way. Any other bus
    /// says false and takes the translations.
    /// </summary>
    public static bool XPlaneOwns(SimBus bus) => bus is XPlanePluginBus x && x.IsOpen;

    /// <summary>
    /// Gate and translate in one step for a subscribed dataref. Returns false
    /// when X-Plane owns the link or there is no mapping, in which case the
    /// caller keeps the value it already has.
    /// </summary>
    public static bool TryTranslate(string dataref, string xplaneType, double msfs, bool xplaneOpen, out object? value)
    {
        // The out value must be assigned on every path, so it starts as null and stays null
        // whenever the method returns false.
        value = null;
        // The open-link check comes first, so no lookup happens while X-Plane serves the dataref
        // itself. A null or unknown dataref fails in TryRead, which turns null into an empty
        // string that has no entry.
        if (xplaneOpen || !TryRead(dataref, out var map)) return false;
        // The row found just above supplies the scale, offset and repeat flag. The requested
        // X-Plane type decides between an int, a double and an array.
        value = ToXPlane(map, msfs, xplaneType);
        // True means the value holds a converted result, even if that result is zero or an array
        // of zeros.
        return true;
    }

    /// <summary>MSFS value to an X-Plane one: scale, offset, and an INT request where the link asks for ints.</summary>
    public static object ToXPlane(ReadMap map, double msfs, string? xplaneType)
    {
        // This is a linear map, X-Plane equals MSFS times Scale plus Offset. For pitch, Scale -1
        // turns an MSFS reading of 1.8 into -1.8. For elevation, Scale FeetToMeters turns 1000
        // feet into 304.8 meters.
        var v = msfs * map.Scale + map.Offset;
        // A null type becomes empty, and the text is trimmed and upper-cased. " int ", "Int" and
        // "INT" therefore compare the same, and an empty type ends up on the double path.
        var ty = (xplaneType ?? "").Trim().ToUpperInvariant();
        // The element count is read from the type text by MsfsTranslate.ArrayCount. Here it only
        // decides whether an array is built, and nothing in this method stops the count from being
        // zero or one.
        int size = MsfsTranslate.ArrayCount(ty);
        // The full type text is kept in ty for the count, while baseTy loses any bracket suffix
        // for the int test.
        var baseTy = ty;
        // IndexOf returns -1 when there is no bracket, and then the type is used as is.
        int lb = baseTy.IndexOf('[');
        // The text before the first '[' is kept, so "INT[8]" becomes "INT" and "FLOAT[4]" becomes
        // "FLOAT".
        if (lb >= 0) baseTy = baseTy[..lb];
        // Only INT and INTEGER count as integer types. Any other base name, including an empty
        // one, produces a double.
        bool isInt = baseTy is "INT" or "INTEGER";
        // Both conditions must hold. A repeating row asked for as a scalar returns one value, and
        // an array request on a row without RepeatArray also returns a single scalar. Only the
        // RPM, manifold pressure, cylinder head and exhaust gas rows set the flag.
        if (map.RepeatArray && size > 1)
        {
            // Every element receives the same rounded number, such as one engine's RPM copied onto
            // each index. Math.Round with no mode rounds halves to even, so 2.5 gives 2 and 3.5
            // gives 4. The unlabelled block after this one is the double-array case.
            if (isInt) { var a = new int[size]; Array.Fill(a, (int)Math.Round(v)); return a; }
            { var a = new double[size]; Array.Fill(a, v); return a; }
        }
        // For a scalar, an INT request rounds the double, so a Bool SimVar of 1.0 goes out as the
        // int 1. Every other request gets the scaled double unchanged.
        return isInt ? (int)Math.Round(v) : v;
    }

    /// <summary>X-Plane value is MSFS value times scale plus offset, so invert it going the other way.</summary>
    public static double ToMsfs(ReadMap map, double xplane) => map.Scale == 0 ? xplane : (xplane - map.Offset) / map.Scale;

    /// <summary>One X-Plane dataref read, with the MSFS value code that carries it.</summary>
    public readonly record struct ReadMap(
        string Dataref,
        string SimVar,
        string Unit,
        double Scale,
        double Offset,
        int Index,
        bool NeedsAddon,
        bool Writable,
        string Sims,
        string Note,
        string? WriteEvent = null,
        string Confidence = "ok",
        bool RepeatArray = false);

    /// <summary>One X-Plane command, with the MSFS event that carries it.</summary>
    public readonly record struct CommandMap(
        string Command,
        string Event,
        bool NeedsAddon,
        string Kind,
        string Sims,
        string Note);

    /// <summary>
    /// Every row made through R and every command made through C gets this text in its Sims field.
    /// No row in these tables names only one simulator.
    /// </summary>
    public const string BothSims = "2020 and 2024";

    /// <summary>
    /// These properties return the backing arrays typed as read-only lists. Enumeration follows the
    /// declaration order of the tables below, not dictionary order.
    /// </summary>
    public static IReadOnlyList<ReadMap> Reads => ReadList;
    /// <summary>
    /// Only the two barometer commands are listed, so this has two entries.
    /// </summary>
    public static IReadOnlyList<CommandMap> Commands => CommandList;

    /// <summary>True when the dataref has an MSFS carrier.</summary>
    public static bool TryRead(string dataref, out ReadMap map) => ByDataref.TryGetValue(dataref ?? "", out map);

    /// <summary>
    /// The lookup is case-insensitive, through the dictionary's comparer. A null or unknown command
    /// returns false with map left at its default, where every string field is null.
    /// </summary>
    public static bool TryCommand(string command, out CommandMap map) => ByCommand.TryGetValue(command ?? "", out map);

    /// <summary>
    /// This is the radians-to-degrees factor, 180 over pi, and it gives SlipBallDegPerBetaRad its
    /// size.
    /// </summary>
    public const double RadToDeg = 57.29577951308232;

    /// <summary>
    /// Turn rate in radians per second to turn-coordinator roll: 3 deg/s becomes 25 degrees.
    /// </summary>
    public const double TurnCoordinatorRollPerRad = 477.46482927568604;
    /// <summary>
    /// This converts radians to degrees and flips the sign in one factor. A beta of 0.01 radians
    /// becomes about -0.573 degrees of slip, which matches X-Plane's opposite ball convention.
    /// </summary>
    public const double SlipBallDegPerBetaRad = -RadToDeg;

    /// <summary>127 counts are full scale, 2.5 dots.</summary>
    public const double CdiDotsPerCount = 2.5 / 127f;

    /// <summary>
    /// Because the scale multiplies the MSFS value, feet go in and meters come out. 1000 feet
    /// becomes 304.8 meters.
    /// </summary>
    public const double FeetToMeters = 0.3048;
    /// <summary>
    /// 1852 meters per nautical mile divided by 3600 seconds gives about 0.5144. 100 knots becomes
    /// about 51.44 meters per second.
    /// </summary>
    public const double KnotsToMetersPerSecond = 1852.0 / 3600.0;

    /// <summary>X-Plane fuel flow is kilograms per second, MSFS is gallons per hour. Avgas is the default for a piston.</summary>
    public const double AvgasKgPerGallon = 2.72;

    /// <summary>
    /// One gallon per hour of avgas weighs 2.72 kilograms per 3600 seconds, about 0.000756
    /// kilograms per second. So 10 gallons per hour becomes about 0.00756 kilograms per second.
    /// </summary>
    public const double GphToKgPerSec = AvgasKgPerGallon / 3600.0;

    /// <summary>
    /// This shorthand builds a ReadMap from positional arguments and always inserts BothSims as
    /// Sims. The trailing defaults leave WriteEvent null, Confidence "ok" and RepeatArray false
    /// unless a row overrides them.
    /// </summary>
    static ReadMap R(string dataref, string simVar, string unit, double scale, double offset, int index, bool addon, bool writable, string note, string? writeEvent = null, string confidence = "ok", bool repeat = false)
        => new(dataref, simVar, unit, scale, offset, index, addon, writable, BothSims, note, writeEvent, confidence, repeat);

    /// <summary>
    /// The command shorthand works the same way: the event text, addon flag and kind pass through
    /// as given, and Sims is fixed to BothSims.
    /// </summary>
    static CommandMap C(string command, string ev, bool addon, string kind, string note)
        => new(command, ev, addon, kind, BothSims, note);

    /// <summary>
    /// Each Dataref must be unique regardless of case, because ByDataref is built from this array
    /// with ToDictionary, and a duplicate key would throw during static initialization. Several
    /// rows may share one SimVar, such as NAV OBS:1 or GPS HAS GLIDEPATH, because the key is the
    /// dataref. Many rows whose notes describe dot scaling carry Scale 1 and Offset 0 here, so
    /// ToXPlane passes those values through unchanged.
    /// </summary>
    static readonly ReadMap[] ReadList =
    {
        R("sim/cockpit2/gauges/indicators/airspeed_kts_pilot", "AIRSPEED INDICATED", "Knots", 1, 0, 0, false, false, "Indicated airspeed, knots. Same A: variable on MSFS 2020 and 2024."),
        R("sim/cockpit2/gauges/indicators/altitude_ft_pilot", "INDICATED ALTITUDE", "Feet", 1, 0, 0, false, false, "Indicated altitude, feet."),
        R("sim/cockpit2/gauges/actuators/barometer_setting_in_hg_pilot", "KOHLSMAN SETTING HG:1", "inHg", 1, 0, 1, false, true,
            "Kollsman setting, inches of mercury, index 1. The knob uses KOHLSMAN_INC and KOHLSMAN_DEC.", null, "ok"),
        R("sim/cockpit2/temperature/outside_air_temp_degc", "AMBIENT TEMPERATURE", "Celsius", 1, 0, 0, false, false, "Outside air temperature, degrees Celsius."),
        R("sim/cockpit2/gauges/indicators/vvi_fpm_pilot", "VERTICAL SPEED", "feet per minute", 1, 0, 0, false, false, "Vertical speed, feet per minute."),
        R("sim/cockpit2/gauges/indicators/pitch_AHARS_deg_pilot", "PLANE PITCH DEGREES", "Degrees", -1, 0, 0, false, false,
            "Pitch, degrees. X-Plane is positive nose up. MSFS PLANE PITCH DEGREES is positive nose down: a live MSFS 2024 flight showed about 1.8 degrees nose down here while the G1000 showed nose up. The SDK lists the stored unit as radians and does not state the sign. Scale is -1."),
        R("sim/cockpit2/gauges/indicators/roll_AHARS_deg_pilot", "PLANE BANK DEGREES", "Degrees", -1, 0, 0, false, false,
            "Bank, degrees. X-Plane is positive right wing down. A live MSFS 2024 left bank showed as a right bank with scale +1, so PLANE BANK DEGREES is positive left wing down. The SDK lists the stored unit as radians and does not state the sign. Scale is -1."),
        R("sim/cockpit2/gauges/indicators/heading_electric_deg_mag_pilot", "HEADING INDICATOR", "Degrees", 1, 0, 0, false, false, "Directional gyro / HSI card, magnetic degrees."),
        R("sim/cockpit2/radios/actuators/hsi_obs_deg_mag_pilot", "NAV OBS:1", "Degrees", 1, 0, 1, false, true,
            "Course pointer. NAV1 OBS. A GPS-only HSI source is not this variable."),
        R("sim/cockpit2/autopilot/heading_dial_deg_mag_pilot", "AUTOPILOT HEADING LOCK DIR", "Degrees", 1, 0, 0, false, true, "Heading bug, degrees."),
        // CDI deflection: minus 127 to 127 counts, the instrument wants dots.
        R("sim/cockpit2/radios/indicators/hsi_hdef_dots_pilot", "HSI CDI NEEDLE", "Number", CdiDotsPerCount, 0, 0, false, false, "Lateral deviation. The sim reports -127 to 127; the instrument expects dots, full scale 2.5.", null, "verify"),
        R("sim/cockpit2/radios/indicators/hsi_vdef_dots_pilot", "HSI GSI NEEDLE", "Number", CdiDotsPerCount, 0, 0, false, false, "Glideslope, same -127 to 127 scale. Confirm the needle direction in the sim; flip the sign here if it is reversed.", null, "verify"),
        // 0 off, 1 TO, 2 FROM, the same numbers both sides.
        R("sim/cockpit2/radios/indicators/hsi_flag_from_to_pilot", "HSI TF FLAGS", "Enum", 1, 0, 0, false, false, "0 off, 1 TO, 2 FROM. Same numbers on X-Plane and MSFS."),
        R("sim/cockpit2/radios/indicators/hsi_display_horizontal_pilot", "NAV HAS NAV:1", "Bool", 1, 0, 1, false, false,
            "NAV flag. Follows NAV1. An HSI selected to GPS will not match until that source has its own A: variable."),
        R("sim/cockpit2/radios/indicators/hsi_display_vertical_pilot", "NAV HAS GLIDE SLOPE:1", "Bool", 1, 0, 1, false, false, "Glideslope flag for NAV1."),
        R("sim/cockpit/radios/gps_has_glideslope", "GPS HAS GLIDEPATH", "Bool", 1, 0, 0, false, false,
            "Published DataRefs.txt name. 1 when GPS 1 has an SBAS or GBAS glide path (Laminar, Changes to Radio Navigation). MSFS GPS HAS GLIDEPATH is that flag. sim/cockpit2/radios/indicators/gps_has_glideslope is not in DataRefs.txt."),
        R("sim/cockpit2/radios/indicators/gps_has_glideslope", "GPS HAS GLIDEPATH", "Bool", 1, 0, 0, false, false,
            "Not listed in X-Plane DataRefs.txt. Same MSFS flag as sim/cockpit/radios/gps_has_glideslope, so an instrument that asks for this cockpit2 name still gets GPS HAS GLIDEPATH."),
        // Integer bools.
        R("sim/cockpit2/switches/avionics_power_on", "AVIONICS MASTER SWITCH", "Bool", 1, 0, 0, false, false,
            "Avionics master. Delivered as 1 or 0. Some glass cockpits ignore this switch and use their own L: variable."),
        R("sim/cockpit2/gauges/indicators/turn_rate_roll_deg_pilot", "TURN INDICATOR RATE", "radians per second", TurnCoordinatorRollPerRad, 0, 0, false, false,
            "Indicated turn-coordinator roll. 3 deg/s becomes 25 degrees, which is what the sample expects from X-Plane."),
        R("sim/cockpit2/gauges/indicators/slip_deg", "INCIDENCE BETA", "Radians", SlipBallDegPerBetaRad, 0, 0, false, false,
            "Sideslip, radians to degrees, sign flipped. Positive INCIDENCE BETA is nose left of the flight path (ball to the right). X-Plane slip_deg is positive with the ball to the left. Not flight-checked in MSFS 2020 or 2024.", null, "verify"),
        R("sim/flightmodel/position/elevation", "PLANE ALTITUDE", "Feet", FeetToMeters, 0, 0, false, false,
            "X-Plane is meters MSL. PLANE ALTITUDE is feet (MSFS 2024 simulation variables). Scale is feet to meters."),
        R("sim/flightmodel/position/y_agl", "PLANE ALT ABOVE GROUND", "Feet", FeetToMeters, 0, 0, false, false,
            "X-Plane is meters AGL. PLANE ALT ABOVE GROUND is feet."),
        R("sim/flightmodel/position/psi", "PLANE HEADING DEGREES TRUE", "Degrees", 1, 0, 0, false, false, "True heading, degrees. Not the magnetic heading."),
        R("sim/flightmodel/position/hpath", "GPS GROUND TRUE TRACK", "Degrees", 1, 0, 0, false, false, "True ground track, degrees."),
        R("sim/flightmodel/position/latitude", "PLANE LATITUDE", "Degrees", 1, 0, 0, false, false,
            "Requested in Degrees. SimConnect converts if the sim stores radians (MSFS 2024 unit list: degree latitude)."),
        R("sim/flightmodel/position/longitude", "PLANE LONGITUDE", "Degrees", 1, 0, 0, false, false, "Requested in Degrees, same conversion as latitude."),
        R("sim/flightmodel/position/groundspeed", "GROUND VELOCITY", "knots", KnotsToMetersPerSecond, 0, 0, false, false,
            "X-Plane is meters per second. Requested in knots, then multiplied by 1852/3600. The older SDK lists the native unit as meters per second; confirm the number against GPS ground speed.", null, "verify"),
        R("sim/flightmodel/failures/onground_any", "SIM ON GROUND", "Bool", 1, 0, 0, false, false,
            "1 when any gear is on the ground. Delivered as an int for an INT subscription."),
        R("sim/time/zulu_time_sec", "ZULU TIME", "Seconds", 1, 0, 0, false, false,
            "Seconds since midnight Zulu. RPN calls this E:ZULU TIME; SimConnect uses the name ZULU TIME. A:ZULU TIME is the same variable."),
        R("sim/time/local_time_sec", "LOCAL TIME", "Seconds", 1, 0, 0, false, false,
            "Seconds since midnight local. RPN name E:LOCAL TIME; SimConnect name LOCAL TIME."),
        R("sim/flightmodel/position/magnetic_variation", "MAGVAR", "Degrees", 1, 0, 0, false, false,
            "Magnetic variation at the aircraft, degrees, east positive. X-Plane magnetic_variation and MSFS MAGVAR (magdec) use the same sign."),
        R("sim/cockpit2/engine/indicators/fuel_flow_kg_sec", "ENG FUEL FLOW GPH:1", "gallons per hour", GphToKgPerSec, 0, 1, false, false,
            "Engine 1. kg/s = gallons per hour * 2.72 / 3600 (avgas). Jet-A is about 3.03 kg per gallon, so a jet flow will read low. Per-engine index is :n.", null, "verify"),
        R("sim/cockpit2/engine/indicators/oil_pressure_psi", "GENERAL ENG OIL PRESSURE:1", "psi", 1, 0, 1, false, false,
            "Engine 1 oil pressure, psi. Per-engine index is :n."),
        R("sim/cockpit2/engine/indicators/oil_temperature_deg_C", "GENERAL ENG OIL TEMPERATURE:1", "Celsius", 1, 0, 1, false, false,
            "Engine 1 oil temperature, degrees C. GENERAL ENG OIL TEMPERATURE:n is requested in Celsius, not Fahrenheit or Rankine. Per-engine index is :n."),
        R("sim/cockpit2/engine/indicators/engine_speed_rpm", "GENERAL ENG RPM:1", "Rpm", 1, 0, 1, false, false,
            "Engine 1 RPM. GENERAL ENG RPM:n is revolutions per minute. That one value is copied onto every index.", null, "ok", true),
        R("sim/cockpit2/engine/indicators/MPR_in_hg", "RECIP ENG MANIFOLD PRESSURE:1", "inHg", 1, 0, 1, false, false,
            "Engine 1 manifold pressure, inches of mercury. RECIP ENG MANIFOLD PRESSURE:n. That one value is copied onto every index.", null, "ok", true),
        R("sim/cockpit2/engine/indicators/CHT_CYL_deg_C", "RECIP ENG CYLINDER HEAD TEMPERATURE:1", "Celsius", 1, 0, 1, false, false,
            "Cylinder head temperature, degrees C. MSFS has one value per engine (RECIP ENG CYLINDER HEAD TEMPERATURE:n), requested in Celsius. That engine value is copied onto every cylinder index.", null, "verify", true),
        R("sim/cockpit2/engine/indicators/EGT_CYL_deg_C", "GENERAL ENG EXHAUST GAS TEMPERATURE:1", "Celsius", 1, 0, 1, false, false,
            "Exhaust gas temperature, degrees C, one engine value repeated on every cylinder. GENERAL ENG EXHAUST GAS TEMPERATURE:n is requested in Celsius. The sim stores Rankine; SimConnect converts. RECIP ENG EXHAUST GAS TEMPERATURE is not a SimVar in MSFS 2024.", null, "verify", true),
        R("sim/flightmodel/weight/m_fuel_total", "FUEL TOTAL QUANTITY WEIGHT", "kilograms", 1, 0, 0, false, false,
            "X-Plane is kilograms. Requested in kilograms so SimConnect converts from pounds. FUEL TOTAL QUANTITY is gallons and would need a density guess."),
        R("sim/cockpit2/radios/actuators/nav1_obs_deg_mag_pilot", "NAV OBS:1", "Degrees", 1, 0, 1, false, true,
            "NAV1 OBS, degrees. Same SimVar as the HSI course pointer."),
        R("sim/cockpit2/radios/indicators/gps_bearing_deg_mag", "GPS WP BEARING", "Degrees", 1, 0, 0, false, false,
            "Bearing to the next GPS waypoint, degrees magnetic."),
        R("sim/cockpit2/radios/indicators/gps_nav_id", "GPS WP NEXT ID", "string", 1, 0, 0, false, false,
            "Ident of the next GPS waypoint, a SimConnect string. Confirm the instrument reads the X-Plane value as text rather than a byte array.", null, "verify"),
        R("sim/cockpit/radios/gps_hdef_dot", "GNS430 CDI or GPS CDI NEEDLE", "Number", 1, 0, 0, false, false,
            "Sandel GPS1 lateral dots. While unit 1 is the navigator, L:GNS430_CDI_HDEF_1 (+ right), else the unsuffixed L:GNS430_CDI_HDEF. Otherwise GPS CDI NEEDLE, -127 to 127, scaled to 2.5 dots."),
        R("sim/cockpit/radios/gps_vdef_dot", "GNS430 VDEF or GPS GSI NEEDLE", "Number", 1, 0, 0, false, false,
            "Sandel GPS1 vertical dots (+ fly up). While unit 1 is the navigator, L:GNS430_CDI_VDEF_1 as soon as that L:var is seen, else veltevik/gns430/1/aviation/vdef_dots, else unsuffixed L:GNS430_CDI_VDEF. Until then, GPS GSI NEEDLE scaled like the CDI, and 0 when GPS HAS GLIDEPATH is 0. The vertical flag is a separate read. GPS VERTICAL ERROR is a distance, not this needle."),
        R("sim/cockpit/radios/gps2_hdef_dot", "GNS430 CDI or GPS CDI NEEDLE", "Number", 1, 0, 0, false, false,
            "Sandel GPS2 lateral dots. While veltevik/gns430/2/status/ann_gps is 1, L:GNS430_CDI_HDEF_2. Otherwise GPS CDI NEEDLE scaled to dots."),
        R("sim/cockpit/radios/gps2_vdef_dot", "GNS430 VDEF or GPS GSI NEEDLE", "Number", 1, 0, 0, false, false,
            "Sandel GPS2 vertical dots. While unit 2 is the navigator, L:GNS430_CDI_VDEF_2 as soon as it is seen. Until then, GPS GSI NEEDLE, and 0 when GPS HAS GLIDEPATH is 0."),
        R("sim/cockpit2/radios/indicators/gps_hdef_dots_pilot", "GNS430 CDI or GPS CDI NEEDLE", "Number", 1, 0, 0, false, false,
            "MD200 GPS1 lateral dots. Same rule as sim/cockpit/radios/gps_hdef_dot."),
        R("sim/cockpit2/radios/indicators/gps2_hdef_dots_pilot", "GNS430 CDI or GPS CDI NEEDLE", "Number", 1, 0, 0, false, false,
            "MD200 GPS2 lateral dots. Same rule as sim/cockpit/radios/gps2_hdef_dot."),
        R("sim/cockpit2/radios/indicators/gps_vdef_dots_pilot", "GNS430 VDEF or GPS GSI NEEDLE", "Number", 1, 0, 0, false, false,
            "GPS1 vertical dots, the cockpit2 name beside gps_hdef_dots_pilot. L:GNS430_CDI_VDEF_1 once that L:var is seen. Until then, GPS GSI NEEDLE scaled to dots, and 0 when GPS HAS GLIDEPATH is 0."),
        R("sim/cockpit2/radios/indicators/gps2_vdef_dots_pilot", "GNS430 VDEF or GPS GSI NEEDLE", "Number", 1, 0, 0, false, false,
            "GPS2 vertical dots. L:GNS430_CDI_VDEF_2 once seen. Until then, GPS GSI NEEDLE, blanked when GPS HAS GLIDEPATH is 0."),
        R("RXP/radios/indicators/hsi_hdef_dots_1", "GNS430 HDEF 1", "Number", 1, 0, 0, false, false,
            "Sandel and MD200 RealityXP unit 1 lateral dots (+ right). MSFS stand-in is L:GNS430_CDI_HDEF_1, then unsuffixed L:GNS430_CDI_HDEF. Until either is published, GPS CDI NEEDLE scaled to 2.5 dots. The per-unit L:vars are not in the GNS430 repo yet."),
        R("RXP/radios/indicators/hsi_vdef_dots_1", "GNS430 VDEF 1", "Number", 1, 0, 0, false, false,
            "RealityXP unit 1 vertical dots (+ fly up). L:GNS430_CDI_VDEF_1 as soon as that L:var is seen, else the unsuffixed L:GNS430_CDI_VDEF. Until then, GPS GSI NEEDLE, blanked when GPS HAS GLIDEPATH is 0. hsi_display_vertical_1 is the flag."),
        R("RXP/radios/indicators/hsi_flag_from_to_1", "GNS430 TOFROM 1", "Number", 1, 0, 0, false, false,
            "RealityXP unit 1 to/from. 0 off, 1 TO, 2 FROM, from L:GNS430_CDI_TOFROM_1. No stock GPS to/from SimVar, so this stays 0 until the GNS publishes it."),
        R("RXP/radios/indicators/hsi_display_horizontal_1", "GNS430 LFLAG 1", "Number", 1, 0, 0, false, false,
            "RealityXP unit 1 lateral needle shown. 1 when L:GNS430_CDI_LFLAG_1 is 0 (GNS 1 means the flag is in view). Until that L:var is published, 1 when GPS CDI NEEDLE is being read."),
        R("RXP/radios/indicators/hsi_display_vertical_1", "GNS430 VFLAG 1", "Number", 1, 0, 0, false, false,
            "RealityXP unit 1 vertical needle shown. 1 when L:GNS430_CDI_VFLAG_1 is 0. Until that L:var is published, this follows GPS HAS GLIDEPATH."),
        R("RXP/radios/indicators/hsi_hdef_dots_2", "GNS430 HDEF 2", "Number", 1, 0, 0, false, false,
            "RealityXP unit 2 lateral dots. L:GNS430_CDI_HDEF_2. The unsuffixed L:var is unit 1. Until unit 2 publishes, GPS CDI NEEDLE scaled to dots."),
        R("RXP/radios/indicators/hsi_vdef_dots_2", "GNS430 VDEF 2", "Number", 1, 0, 0, false, false,
            "RealityXP unit 2 vertical dots. L:GNS430_CDI_VDEF_2 as soon as it is seen. Until then, GPS GSI NEEDLE, blanked when GPS HAS GLIDEPATH is 0. hsi_display_vertical_2 is the flag."),
        R("RXP/radios/indicators/hsi_flag_from_to_2", "GNS430 TOFROM 2", "Number", 1, 0, 0, false, false,
            "RealityXP unit 2 to/from from L:GNS430_CDI_TOFROM_2. Stays 0 until that L:var is published."),
        R("RXP/radios/indicators/hsi_display_horizontal_2", "GNS430 LFLAG 2", "Number", 1, 0, 0, false, false,
            "RealityXP unit 2 lateral needle shown. 1 when L:GNS430_CDI_LFLAG_2 is 0. Until then, 1 when GPS CDI NEEDLE is being read."),
        R("RXP/radios/indicators/hsi_display_vertical_2", "GNS430 VFLAG 2", "Number", 1, 0, 0, false, false,
            "RealityXP unit 2 vertical needle shown. 1 when L:GNS430_CDI_VFLAG_2 is 0. Until then, GPS HAS GLIDEPATH."),
        R("sim/cockpit2/radios/indicators/nav1_hdef_dots_pilot", "NAV CDI:1 or GNS430 HDEF 1", "Number", 1, 0, 0, false, false,
            "MD200 NAV1 lateral dots. NAV CDI:1 times 2/127. When GPS DRIVES NAV1 is on, L:GNS430_CDI_HDEF_1."),
        R("sim/cockpit/radios/nav1_hdef_dot", "NAV CDI:1 or GNS430 HDEF 1", "Number", 1, 0, 0, false, false,
            "Sandel NAV1 lateral dots. Same sources as nav1_hdef_dots_pilot."),
        R("sim/cockpit2/radios/indicators/nav1_vdef_dots_pilot", "NAV GSI:1 or GNS430 VDEF 1", "Number", 1, 0, 0, false, false,
            "MD200 NAV1 vertical dots. NAV GSI:1 times 2/119. When GPS DRIVES NAV1 is on, L:GNS430_CDI_VDEF_1."),
        R("sim/cockpit/radios/nav1_vdef_dot", "NAV GSI:1 or GNS430 VDEF 1", "Number", 1, 0, 0, false, false,
            "Sandel NAV1 vertical dots. Same sources as nav1_vdef_dots_pilot."),
        R("sim/cockpit2/radios/indicators/nav1_flag_from_to_pilot", "NAV TOFROM:1 or GNS430 TOFROM 1", "Number", 1, 0, 0, false, false,
            "MD200 NAV1 to/from. 0 off, 1 TO, 2 FROM, from NAV TOFROM:1. When GPS DRIVES NAV1 is on, L:GNS430_CDI_TOFROM_1."),
        R("sim/cockpit/radios/nav1_fromto", "NAV TOFROM:1 or GNS430 TOFROM 1", "Number", 1, 0, 0, false, false,
            "Sandel NAV1 to/from. Same sources as nav1_flag_from_to_pilot."),
        R("sim/cockpit2/radios/indicators/nav1_flag_glideslope", "NAV HAS GLIDE SLOPE:1 or GNS430 VFLAG 1", "Number", 1, 0, 0, false, false,
            "MD200 NAV1 glideslope flag. 1 shows the flag, so this is 0 while NAV HAS GLIDE SLOPE:1 is on. When GPS DRIVES NAV1 is on, L:GNS430_CDI_VFLAG_1 (1 means the flag is in view)."),
        R("sim/cockpit2/radios/indicators/nav2_hdef_dots_pilot", "NAV CDI:2", "Number", 1, 0, 0, false, false, "MD200 NAV2 lateral dots. NAV CDI:2 times 2/127."),
        R("sim/cockpit/radios/nav2_hdef_dot", "NAV CDI:2", "Number", 1, 0, 0, false, false, "Sandel NAV2 lateral dots. NAV CDI:2 times 2/127."),
        R("sim/cockpit2/radios/indicators/nav2_vdef_dots_pilot", "NAV GSI:2", "Number", 1, 0, 0, false, false, "MD200 NAV2 vertical dots. NAV GSI:2 times 2/119."),
        R("sim/cockpit/radios/nav2_vdef_dot", "NAV GSI:2", "Number", 1, 0, 0, false, false, "Sandel NAV2 vertical dots. NAV GSI:2 times 2/119."),
        R("sim/cockpit2/radios/indicators/nav2_flag_from_to_pilot", "NAV TOFROM:2", "Number", 1, 0, 0, false, false, "MD200 NAV2 to/from from NAV TOFROM:2."),
        R("sim/cockpit/radios/nav2_fromto", "NAV TOFROM:2", "Number", 1, 0, 0, false, false, "Sandel NAV2 to/from from NAV TOFROM:2."),
        R("sim/cockpit2/radios/indicators/nav2_flag_glideslope", "NAV HAS GLIDE SLOPE:2", "Number", 1, 0, 0, false, false, "MD200 NAV2 glideslope flag. 1 shows the flag, so this is 0 while NAV HAS GLIDE SLOPE:2 is on."),
        R("sim/cockpit2/radios/actuators/com1_frequency_hz_833", "COM ACTIVE FREQUENCY:1", "Hz", 1, 0, 1, false, true,
            "Hz on both sides (118500000 = 118.500). Writes use COM_RADIO_SET_HZ. Confirm that event takes Hz and not BCD.", "COM_RADIO_SET_HZ", "verify"),
        R("sim/cockpit2/radios/actuators/com2_frequency_hz_833", "COM ACTIVE FREQUENCY:2", "Hz", 1, 0, 2, false, true,
            "Same as COM1, index 2, event COM2_RADIO_SET_HZ.", "COM2_RADIO_SET_HZ", "verify"),
    };

    /// <summary>
    /// Command names must also be unique regardless of case for ByCommand to build. Both entries
    /// carry the kind "K", and the event text is stored as given.
    /// </summary>
    static readonly CommandMap[] CommandList =
    {
        // MSFS's step may not be exactly 0.01 inHg, so the Kollsman window is the check.
        C("sim/instruments/barometer_up", "KOHLSMAN_INC", false, "K", "One detent up. The sim's step may not be exactly 0.01 inHg; confirm on the Kollsman window."),
        C("sim/instruments/barometer_down", "KOHLSMAN_DEC", false, "K", "One detent down."),
    };

    /// <summary>
    /// Static field initializers run in textual order, so ReadList is already filled when this
    /// dictionary is built. If it were moved above ReadList, ToDictionary would receive null and
    /// the type would fail to initialize. The ordinal ignore-case comparer lets a dataref match in
    /// any letter case.
    /// </summary>
    static readonly Dictionary<string, ReadMap> ByDataref =
        ReadList.ToDictionary(r => r.Dataref, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The same ordering rule holds here: CommandList must be declared above this field. A
    /// duplicate command name, in any case, would make ToDictionary throw when the class first
    /// loads.
    /// </summary>
    static readonly Dictionary<string, CommandMap> ByCommand =
        CommandList.ToDictionary(c => c.Command, StringComparer.OrdinalIgnoreCase);
}
