namespace InstrumentStudio.Desktop;

/// <summary>
/// Launch facts taken from the command line.
/// </summary>
public static class LaunchOptions
{
    /// <summary>Keep the combined shell on screen after an instrument stops.</summary>
    public static bool DebugHold { get; set; }

    /// <summary>Instrument to open on this run (a path), from `--instrument` or `--datarefs`.</summary>
    public static string? Instrument { get; set; }

    /// <summary>Open the Instrument view straight to the DataRefs inspector.</summary>
    public static bool OpenDatarefs { get; set; }

    /// <summary>Hand a stop to the running Studio.</summary>
    public static bool Stop { get; set; }

    /// <summary>X-Plane root folder, from `--xplane-root`.</summary>
    public static string? XPlaneRoot { get; set; }
}
