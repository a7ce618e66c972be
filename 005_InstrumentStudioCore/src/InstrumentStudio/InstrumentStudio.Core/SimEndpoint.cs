namespace InstrumentStudio.Core;

/// <summary>One simulator that can be reached, as an instrument picker lists it.</summary>
public sealed class SimEndpoint
{
    public string Id { get; set; } = "";

    /// <summary>What the sim calls itself, so the picker can name it. May be
    /// empty.</summary>
    public string DisplayName { get; set; } = "";

    public string Host { get; set; } = SimulatorHost.Effective;

    public int Port { get; set; } = 49000;
    public SimProtocol Protocol { get; set; }

    public string? AircraftHint { get; set; }

    public DateTimeOffset LastSeenUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>A picker row: the name the sim gave itself when it has one, then the
    /// address.</summary>
    public string Label => string.IsNullOrWhiteSpace(DisplayName)
        ? $"{Host}:{Port}"
        : $"{DisplayName}  ({Host}:{Port})";
}
