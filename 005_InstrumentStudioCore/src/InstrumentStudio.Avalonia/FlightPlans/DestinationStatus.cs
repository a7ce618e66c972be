namespace InstrumentStudio.Core.FlightPlans;

/// <summary>Where a saved plan stands against a destination.</summary>
public sealed record DestinationStatus(string Destination, DestinationState State, string Text, string? Path = null);
