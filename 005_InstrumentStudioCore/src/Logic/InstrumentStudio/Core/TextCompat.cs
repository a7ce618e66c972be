using SkiaSharp;

namespace InstrumentStudio.Core;

/// <summary>
/// How an instrument's font sizes become drawn text sizes: the global text-size factor
/// (settings.json textSizeFactor) times the size the instrument asks for, read according to
/// the text-size mode.
/// </summary>
public static class TextCompat
{
    /// <summary>How a requested font size is read.</summary>
    public enum SizeMode
    {
        /// <summary>The size is the em size, as the font draws it.</summary>
        Em,
        /// <summary>The size is matched on the capital height, so faces with small or large
        /// capitals read alike at the same size.</summary>
        CapHeight,
    }

    /// <summary>The global text-size factor; 1 is the size the instrument was designed with.</summary>
    public static float TextSizeFactor { get; set; } = 1f;

    public static SizeMode Mode { get; set; } = SizeMode.Em;

    /// <summary>Whether a factor read from settings is usable: a finite number from 0.5 to 2.</summary>
    public static bool IsValid(double factor) =>
        !double.IsNaN(factor) && !double.IsInfinity(factor) &&
        factor >= Panel.PanelTextScale.Min && factor <= Panel.PanelTextScale.Max;

    /// <summary>A mode by name ("em", "capHeight"), case-insensitively; null when blank or unknown.</summary>
    public static SizeMode? ParseMode(string? text) =>
        !string.IsNullOrWhiteSpace(text) && Enum.TryParse(text.Trim().Replace("-", "").Replace("_", ""), true, out SizeMode mode)
        && Enum.IsDefined(mode) ? mode : null;

    /// <summary>The text size to draw <paramref name="fontSize"/> with in <paramref name="typeface"/>.</summary>
    public static float Scale(float fontSize, SKTypeface? typeface)
    {
        float size = fontSize * TextSizeFactor;
        if (Mode != SizeMode.CapHeight || typeface == null) return size;
        using var font = new SKFont(typeface, 100f);
        float cap = font.Metrics.CapHeight;
        return cap > 0 ? size * (ReferenceCapHeight * 100f / cap) : size;
    }

    /// <summary>Capital height per em of the common sans faces instruments are designed with.</summary>
    private const float ReferenceCapHeight = 0.7f;
}
