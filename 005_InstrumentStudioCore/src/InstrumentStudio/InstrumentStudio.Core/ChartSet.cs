namespace InstrumentStudio.Core;

/// <summary>Which FAA charts the moving map tiles from. The map's chart menu lists them in this order.</summary>
public enum ChartSet
{
    /// <summary>VFR sectional charts.</summary>
    Sectional,
    /// <summary>IFR Enroute Low Altitude charts.</summary>
    IfrLow,
    /// <summary>IFR Enroute High Altitude charts.</summary>
    IfrHigh,
}
