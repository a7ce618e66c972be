namespace InstrumentStudio.Core.Setup;

/// <summary>
///     Who stands behind a setup-criteria folder — the one citation that names an
///     aircraft's source (<see cref="SetupAircraft.Source"/>).
/// </summary>
public static class SetupSources
{
    public const string Tested = "tested";
    public const string Community = "community";
    public const string TestedLabel = "Tested by CydeMex";
    public const string CommunityLabel = "Community setup";

    public const string NotFlightTested = "not yet flight-tested";

    /// <summary>
    ///     True for the two known origins.
    /// </summary>
    public static bool IsKnown(string source)
    {
        return source == Tested || source == Community;
    }

    /// <summary>
    ///     True when the name on a guide is CydeMex' own. Catalog input,
    ///     so it ignores case rather than comparing one spelling.
    /// </summary>
    public static bool MadeByCydeMex(string author)
    {
        if (string.IsNullOrWhiteSpace(author))
        {
            return false;
        }

        string name = author.Trim();

        return name.Equals("CydeMex", System.StringComparison.OrdinalIgnoreCase)
            || name.Equals("CydeMex Studio", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    ///     The citation label for <paramref name="source"/>: what cards and reports print.
    ///     Only the community source gets the community label; any other value gets the tested label.
    /// </summary>
    public static string Label(string source)
    {
        return source == Community ? CommunityLabel : TestedLabel;
    }
}
