namespace InstrumentStudio.Core.FlightPlans;

/// <summary>What became of a saved plan at one destination.</summary>
public enum DestinationState
{
    /// <summary>The plan file was written there.</summary>
    Written,
    /// <summary>The destination is not on this computer.</summary>
    NotInstalled,
    /// <summary>The destination is there but the file could not be written.</summary>
    Failed,
}
