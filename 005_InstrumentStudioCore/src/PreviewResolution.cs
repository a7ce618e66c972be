namespace InstrumentStudio.Core;

/// <summary>
/// How much raster a panel preview gets: the rendered size scaled by the panel screen's scaling,
/// clamped to a sane range.
/// </summary>
public static class PreviewResolution
{
    /// <summary>The long side a panel thumbnail is normalised to, so every thumbnail gets the same
    /// pixel budget. A wide panel gets a wide thumbnail (only its longer side is normalised).</summary>
    public const int ThumbMaxSide = 1024;

    /// <summary>The largest display scaling honoured. A scale above 3 is not an OS scale, it is a
    /// bad reading.</summary>
    public const double MaxScaling = 3.0;

    /// <summary>The cache key suffix for the thumb: bumping it abandons older cached
    /// renders in place rather than serving their blurry image.</summary>
    public static string CacheSuffix => "-" + ThumbMaxSide;

    /// <summary>Pixels at which to draw, for a span wanted at <paramref name="displayed"/> points
    /// on a screen of scaling <paramref name="scaling"/>. The scaling is clamped between 1 and
    /// <see cref="MaxScaling"/>; the result is rounded up and never below 1.</summary>
    public static int PhysicalPixels(double displayed, double scaling)
    {
        return Math.Max(1, (int)Math.Ceiling(displayed * Math.Clamp(scaling, 1.0, MaxScaling)));
    }
}
