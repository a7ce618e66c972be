namespace InstrumentStudio.Core.App;

/// <summary>
/// The Studio tier on this computer, lowest first, so a tier compares with the one a
/// feature needs.
/// </summary>
public enum StudioTier
{
    /// <summary>Free for sim pilots: create, edit, run and launch, but not save.</summary>
    Basic,

    /// <summary>Saves instruments and panels.</summary>
    Builder,

    /// <summary>Builder, plus packaging and protecting instruments to sell them.</summary>
    Publisher,
}
