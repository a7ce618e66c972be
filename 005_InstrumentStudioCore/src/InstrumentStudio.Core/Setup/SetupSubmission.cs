using System;
using System.Collections.Generic;

namespace InstrumentStudio.Core.Setup;

/// <summary>One value the operator offered.</summary>
public sealed record SetupPair(string Name, string Value);

/// <summary>What the operator agreed to send about a setup: which instrument,
/// simulator and aircraft the settings are for and what they are.</summary>
public sealed class SetupSubmission
{
    public string Instrument { get; init; } = "";
    public string InstrumentName { get; init; } = "";
    public string Simulator { get; init; } = "";
    public string Aircraft { get; init; } = "";
    public IReadOnlyList<SetupPair> Properties { get; init; } = Array.Empty<SetupPair>();

    /// <summary>The operator's own report that they made this aircraft.</summary>
    public bool MadeThisAircraft { get; init; }
    public string? DeveloperName { get; init; }

    /// <summary>The operator's own email address, where they gave a valid one.</summary>
    public string? ContactEmail { get; init; }
}
