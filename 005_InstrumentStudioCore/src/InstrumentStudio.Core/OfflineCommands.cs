using System;

namespace InstrumentStudio.Core;

/// <summary>
/// The shell's own barometer commands, answered locally on X-Plane while the plugin is
/// disconnected or the setting is overridden.
/// </summary>
public static class OfflineCommands
{
    public const string Baro = "sim/cockpit2/gauges/actuators/barometer_setting_in_hg_pilot";
    const double Step = 0.01, Min = 28, Max = 31.5, Std = 29.92;

    /// <summary>True when the bus is local — the mock, the plugin link down, or the dataref overridden.</summary>
    public static bool Local(SimBus bus, string dataref)
        => bus is not XPlanePluginBus xp || !xp.IsOpen || bus.IsOverridden(dataref);

    /// <summary>Applies a barometer step or standard recall when the setting is local, clamped
    /// to 28–31.5 inHg and rounded to hundredths. Returns whether it applied.</summary>
    public static bool TryApply(SimBus bus, string name)
    {
        double? baro = name switch
        {
            "sim/instruments/barometer_up" => Current(bus) + Step,
            "sim/instruments/barometer_down" => Current(bus) - Step,
            "sim/instruments/barometer_2992" => Std,
            _ => null,
        };
        if (baro is not { } value || !Local(bus, Baro)) return false;
        value = Math.Round(Math.Clamp(value, Min, Max), 2);
        if (bus.IsOverridden(Baro)) bus.WriteOverride(Baro, value); else bus.Write(Baro, value);
        return true;
    }

    /// <summary>The current setting, or standard when the read lies outside 20–35 inHg.</summary>
    static double Current(SimBus bus)
    {
        double v = bus.Read(Baro);
        return v > 20 && v < 35 ? v : Std;
    }
}
