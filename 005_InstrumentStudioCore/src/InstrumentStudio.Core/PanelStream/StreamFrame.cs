namespace InstrumentStudio.Core.PanelStream;

/// <summary>The single place that turns a source resolution into the frame we actually encode and send.</summary>
/// <remarks>The tablet decoder surface has to be 16-aligned, so a source whose sides are not multiples of 16 is
/// padded up. A source larger than the hardware decoder is scaled down until it fits.</remarks>
public static class StreamFrame
{
    public const int Macroblock = 16;

    /// <summary>Long side of the largest decode surface a tablet is promised when it reports none.</summary>
    public const int DecoderLong = 1920;

    /// <summary>Short side of the largest decode surface a tablet is promised when it reports none.</summary>
    public const int DecoderShort = 1088;

    public static int Align(int pixels)
    {
        if (pixels < Macroblock) return Macroblock;
        int remainder = pixels % Macroblock;
        return remainder == 0 ? pixels : pixels + Macroblock - remainder;
    }

    /// <summary>The whole source, aligned up to macroblocks and not scaled.</summary>
    public static StreamFrame.Fit Of(int width, int height) => new(Align(width), Align(height), width, height);
    public static StreamFrame.Fit Of(int width, int height, string mode) => Of(width, height, mode, 0, 0);

    public static StreamFrame.Fit Of(int width, int height, string mode, int decoderLong, int decoderShort)
    {
        StreamFrame.Fit aligned = Of(width, height);
        int longSide = decoderLong > 0 ? decoderLong : DecoderLong;
        int shortSide = decoderShort > 0 ? decoderShort : DecoderShort;
        if (Fits(aligned.Width, aligned.Height, longSide, shortSide))
            return aligned;

        double scale = Math.Min((double)longSide / Math.Max(width, height),
                                (double)shortSide / Math.Min(width, height));
        int scaledWidth = Math.Max(2, (int)Math.Floor(width * scale) & ~1);
        int scaledHeight = Math.Max(2, (int)Math.Floor(height * scale) & ~1);
        int alignedWidth = Align(scaledWidth);
        int alignedHeight = Align(scaledHeight);
        if (!Fits(alignedWidth, alignedHeight, longSide, shortSide))
        {
            alignedWidth = Math.Max(Macroblock, AlignDown(scaledWidth));
            alignedHeight = Math.Max(Macroblock, AlignDown(scaledHeight));
        }

        double actualScale = alignedWidth == Align(scaledWidth) && alignedHeight == Align(scaledHeight)
            ? scale
            : Math.Min(alignedWidth / (double)Math.Max(1, width), alignedHeight / (double)Math.Max(1, height));
        return new StreamFrame.Fit(alignedWidth, alignedHeight, width, height, actualScale >= 1 ? 1 : actualScale);
    }

    public static bool FitsDecoder(int width, int height) => Fits(width, height, DecoderLong, DecoderShort);
    public static bool Fits(int width, int height, int longSide, int shortSide)
        => Math.Max(width, height) <= longSide && Math.Min(width, height) <= shortSide;

    /// <summary>Whether the maximum frame rate mode would scale this source.</summary>
    public static bool MaxFpsDiffers(int width, int height)
        => Of(width, height, TabletStreamSize.MaxFps).Scaled;

    public static bool MaxFpsDiffers(int width, int height, int decoderLong, int decoderShort)
        => Of(width, height, TabletStreamSize.MaxFps, decoderLong, decoderShort).Scaled;

    public readonly record struct Fit(int Width, int Height, int SourceWidth, int SourceHeight, double Scale = 1)
    {
        /// <summary>The rectangle we encode into an H.264 surface. 16-aligned, integer, decoder-safe.</summary>
        public int Width { get; init; } = Width;
        public int Height { get; init; } = Height;

        /// <summary>The source rectangle the frame was made from.</summary>
        public int SourceWidth { get; init; } = SourceWidth;
        public int SourceHeight { get; init; } = SourceHeight;

        /// <summary>The factor the source was scaled by. 1 is nothing was scaled; below 1 the source was shrunk
        /// to fit the decoder, and <see cref="Scaled"/> says so.</summary>
        public double Scale { get; init; } = Scale;

        public bool Scaled => Scale < 1;
    }

    /// <summary>Round a size DOWN to a macroblock, never below one macroblock.</summary>
    public static int AlignDown(int pixels)
    {
        if (pixels < Macroblock) return Macroblock;
        return pixels - pixels % Macroblock;
    }
}
