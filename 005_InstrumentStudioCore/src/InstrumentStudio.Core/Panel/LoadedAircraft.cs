namespace InstrumentStudio.Core.Panel;

/// <summary>
/// The aircraft a simulator reports as loaded: which sim (its name, such as "X-Plane" or "MSFS 2024"), the title, the type code, the model and the file it came from. Any of them may be empty.
/// </summary>
public sealed record LoadedAircraft(string Sim, string Title, string Icao, string Model, string Path)
{
    /// <summary>The sim as the code panel match rules use ("xpl", "fs2024", …).</summary>
    public string SimCode => AircraftMatch.SimCodeFromName(Sim);
}
