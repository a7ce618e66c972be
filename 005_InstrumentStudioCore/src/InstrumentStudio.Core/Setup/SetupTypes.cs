namespace InstrumentStudio.Core.Setup;

/// <summary>One editable value in the selection's Properties: its Name, the Value a flight
/// controller takes and a Note about it. Verified is null when the property was not checked.</summary>
public sealed class SetupProperty
{
    public string Name { get; init; } = "";
    public string Value { get; init; } = "";               // exactly as the FC takes it
    public string Note { get; init; } = "";
    /// <summary>Plain-language summary of the property; the technical detail is kept in
    /// <see cref="Note"/>.</summary>
    public string SummaryNote { get; init; } = "";
    public bool? Verified { get; init; }
}

/// <summary>An open choice between options, each with its own properties.</summary>
public sealed class SetupChoice
{
    public string Id { get; init; } = "";
    public string Prompt { get; init; } = "";
    public IReadOnlyList<SetupOption> Options { get; init; } = [];
}

public sealed class SetupOption
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public IReadOnlyList<SetupProperty> Properties { get; init; } = [];
}

/// <summary>One Help page: its name, a one-line description and the function it maps to
/// (null when it maps to none).</summary>
public sealed record HelpPage(string Name, string About, string? MapsTo);

/// <summary>An unpublished edit to a setup-page selection's property: its Value, Note and
/// Summary Note, and whether it is ready and flight tested.</summary>
public sealed record SetupChange(string Name, string Value, bool Ready, bool FlightTested, string Note, string SummaryNote);
