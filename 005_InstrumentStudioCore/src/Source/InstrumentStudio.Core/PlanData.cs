namespace InstrumentStudio.Core;

/// <summary>One fix in a flight plan.</summary>
public readonly record struct PlanFix(string Ident, double Lat, double Lon, double AltFt);
