using System;
using System.Collections.Generic;

namespace InstrumentStudio.Core.Setup;

/// <summary>
///     The simulator-setup list for one instrument: every simulator and aircraft it covers,
///     and which properties and choices each aircraft needs.
/// </summary>
public sealed class SetupList
{
    public int Format { get; init; } = 1;

    /// <summary>Version of the aircraft list as a whole.</summary>
    public string ListVersion { get; init; } = "";

    /// <summary>Which instrument this list belongs to ("orbiter-mfd", "ench-pitot").</summary>
    public string Instrument { get; init; } = "";

    /// <summary>Screen title.</summary>
    public string Title { get; init; } = "";

    /// <summary>
    ///     Author help for properties whose check-off line is not obvious from the name alone,
    ///     shown once on the setup-list report rather than per aircraft.
    /// </summary>
    public IReadOnlyList<SetupPropertyHelp> PropertyHelp { get; init; } = Array.Empty<SetupPropertyHelp>();

    /// <summary>One simulator section per simulator the instrument has setup criteria for.</summary>
    public IReadOnlyList<SetupSimulator> Simulators { get; init; } = Array.Empty<SetupSimulator>();
}

/// <summary>
///     Author's plain-language face for one property — what it governs — shown once on the
///     setup-list report instead of under every entry that names it.
/// </summary>
public sealed class SetupPropertyHelp
{
    public string Name { get; init; } = "";

    public string About { get; init; } = "";

    /// <summary>
    ///     Where this property joins the <b>instrument's own read path</b>, in author/dev voice.
    ///     Empty reads as "not modeled".
    /// </summary>
    public string MapsTo { get; init; } = "";
}

public sealed class SetupSimulator
{
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    public IReadOnlyList<SetupAircraft> Aircraft { get; init; } = Array.Empty<SetupAircraft>();
}

public sealed class SetupAircraft
{
    /// <summary>
    ///     Whether the aircraft's criteria are verified; <c>null</c> when the list does not say.
    /// </summary>
    public bool? Verified { get; init; }

    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    /// <summary>
    ///     Aircraft designators an entry is also known by.
    /// </summary>
    public IReadOnlyList<string> Variants { get; init; } = Array.Empty<string>();

    /// <summary>
    ///     Who stands behind this aircraft's criteria — one of SetupSources.Tested or
    ///     SetupSources.Community.
    /// </summary>
    public string Source { get; init; } = SetupSources.Tested;

    /// <summary>
    ///     The origin's note, shown on the card and reports. The citation label is computed
    ///     (SetupSources.Label) and not recorded here.
    /// </summary>
    public string Note { get; init; } = "";

    /// <summary>
    ///     One author sentence, shown on the pre-match card. Plain text only.
    /// </summary>
    public string SummaryNote { get; init; } = "";

    public IReadOnlyList<SetupProperty> Properties { get; init; } = Array.Empty<SetupProperty>();

    /// <summary>
    ///     Named configurations the aircraft's properties expect. Optional.
    /// </summary>
    public IReadOnlyList<SetupChoice> Choices { get; init; } = Array.Empty<SetupChoice>();
}
