using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace InstrumentStudio.Core;

/// <summary>Turns an instrument-behaviour <c>style</c> string into drawing attributes.
/// <see cref="Default"/> mirrors the Lua runtime's DEFAULT_STYLE.</summary>
public readonly record struct FxStyle(
    string Fill,
    int FontSize,
    string Align,
    string VAlign,
    string Family,
    bool Bold,
    float LetterSpacing,
    float Opacity = 1f,
    bool Visible = true,
    string Background = "")
{
    public static readonly FxStyle Default = new("#ffffff", 14, "left", "top", "", false, 0f);

    /// <summary>Scale factor applied to labels that resolve to the bundled DSEG7 Classic
    /// stand-in (<see cref="IsDigital7"/>). Digital-7 is a thinner design than DSEG7 at the
    /// same point size, so display text declaring <c>-fx-font-family: 'Digital-7'</c> gets a
    /// touch larger.</summary>
    public const float Dseg7SizeScale = 1.12f;

    /// <summary>Letter-spacing as a fraction of the font size for labels whose requested
    /// family is Digital-7.</summary>
    public const float Dseg7SpacingEm = 0.22f;

    public const string Digital7Substituted = "Digital-7 was substituted with DSEG7 Classic. Digital-7 is free for personal use only and is not included. If you want Digital-7 for personal use, download it from http://www.styleseven.com and place digital-7-mono.ttf in the instrument resources folder.";

    private static readonly Regex RgbRegex = new(
        @"rgba?\(([^)]+)\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Parsed <see cref="Color"/> cache, keyed on the fill string. Its size is
    /// bounded in <see cref="Color"/>.</summary>
    private static readonly ConcurrentDictionary<string, SKColor> ColorCache =
        new ConcurrentDictionary<string, SKColor>(StringComparer.Ordinal);

    /// <summary>Apply a (possibly empty) style string over <see cref="Default"/>.</summary>
    public static FxStyle Parse(string style) => Merge(Default, style);

    public static FxStyle Merge(FxStyle current, string style)
    {
        string fill = current.Fill, align = current.Align, vAlign = current.VAlign, family = current.Family;
        int size = current.FontSize;
        bool bold = current.Bold;
        float spacing = current.LetterSpacing;
        float opacity = current.Opacity;
        bool visible = current.Visible;
        string background = current.Background;
        if (string.IsNullOrWhiteSpace(style))
        {
            return current;
        }

        foreach (string decl in style.Split(';'))
        {
            string[] parts = decl.Split(':', 2);
            if (parts.Length != 2)
            {
                continue;
            }

            string key = parts[0].Trim().ToLowerInvariant();
            string val = parts[1].Trim().Trim('"', '\'');
            switch (key)
            {
                case "-fx-fill" or "-fx-font-color" or "color" or "fill":
                    fill = val;
                    break;
                case "-fx-font-size" or "size" or "font-size":
                    size = ParseSize(val, size);
                    break;
                case "-fx-text-alignment" or "halign" or "text-align":
                    align = val.ToLowerInvariant();
                    break;
                case "valign" or "-fx-text-valignment" or "v-align":
                    vAlign = val.ToLowerInvariant();
                    break;
                case "-fx-font-family" or "font" or "font-family":
                    family = val;
                    break;
                case "-fx-font-weight" or "weight":
                    bold = val.Contains("bold", StringComparison.OrdinalIgnoreCase);
                    break;
                case "-fx-letter-spacing" or "letter-spacing":
                    spacing = float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : spacing;
                    break;
                case "opacity" or "-fx-opacity":
                    // CSS-style 0..1, clamped.
                    opacity = float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var o)
                        ? Math.Clamp(o, 0f, 1f) : opacity;
                    break;
                case "visible" or "-fx-visible":
                    // Anything but "false" keeps the node visible.
                    visible = !val.Equals("false", StringComparison.OrdinalIgnoreCase);
                    break;
                case "background_color" or "background-color" or "-fx-background-color":
                    background = val;
                    break;
            }
        }

        return new FxStyle(fill, size, align, vAlign, family, bold, spacing, opacity, visible, background);
    }

    /// <summary>Pick a font: the instrument pack (resources/Fonts) first, then Studio's bundled
    /// faces. Null when the family is unknown — the caller skips the label rather than
    /// substituting something that changes the layout.</summary>
    public static SKTypeface? Typeface(string family, bool bold)
    {
        if (string.IsNullOrWhiteSpace(family)) return BundledFonts.Dseg7Classic;
        // A Digital-7 request resolves under its own filename in the instrument pack and
        // otherwise falls back to the bundled DSEG7 Classic face.
        if (IsDigital7(family))
            return InstrumentFonts.TryGet(Digital7FileName(family), out var d7) && d7 != null
                ? d7
                : BundledFonts.Dseg7Classic;
        foreach (string key in FontKeys(family))
        {
            if (InstrumentFonts.TryGet(key, out SKTypeface? pooled) && pooled != null)
            {
                return pooled;
            }
        }

        foreach (string key in FontKeys(family))
        {
            if (BundledFonts.TryGet(key, bold, out SKTypeface? bundled) && bundled != null)
            {
                return bundled;
            }
        }

        return null;
    }

    /// <summary>True when the declared family is Digital-7 — the instrument pack's request
    /// for a seven-segment display face. Matched case-insensitively on the name and on common
    /// spellings/filenames (<c>digital-7</c>, <c>Digital-7 Mono</c>, <c>digital-7-mono.ttf</c>).
    /// Independent of which face actually loads.</summary>
    public static bool IsDigital7(string? family)
    {
        return !string.IsNullOrWhiteSpace(family)
               && (family.Contains("digital-7", StringComparison.OrdinalIgnoreCase)
                   || family.Contains("digital7", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The base filename a Digital-7 family string resolves to in the instrument's
    /// own font pool (<see cref="InstrumentFonts"/>). Strips quotes and directories, and
    /// attaches <c>.ttf</c> unless the name already ends in <c>.ttf</c> or <c>.otf</c> — so
    /// <c>'Digital-7'</c>, <c>"fonts/digital-7.ttf"</c>, and a bare <c>digital-7</c> all land
    /// on the same key.</summary>
    private static string Digital7FileName(string family)
    {
        var leaf = Path.GetFileName(family.Trim().Trim('"', '\'').Replace('\\', '/'));
        return leaf.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) ||
               leaf.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)
            ? leaf
            : leaf + ".ttf";
    }

    /// <summary>
    /// True when the requested family resolves to the bundled DSEG7 Classic display stand-in:
    /// a blank family, or a Digital-7 request that the instrument's own font pool cannot
    /// satisfy.
    /// </summary>
    public static bool UsesDseg7StandIn(string? family)
    {
        return string.IsNullOrWhiteSpace(family) || IsDigital7Substituted(family);
    }

    public static bool IsDigital7Substituted(string? family)
    {
        return IsDigital7(family) &&
               (!InstrumentFonts.TryGet(Digital7FileName(family!), out var pooled) || pooled == null);
    }

    public static string FontNotFound(string family)
    {
        return $"Font '{family}' was not found in resources or in Studio's bundled fonts.";
    }

    private static int ParseSize(string val, int fallback)
    {
        // "24", "24.5", "1.585em", "36px" -> the leading number.
        var number = new string(val.TakeWhile(c => char.IsDigit(c) || c == '.' || c == ',').ToArray())
            .Replace(',', '.');
        return float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var size) && size > 0
            ? (int)Math.Round(size)
            : fallback;
    }

    private static IEnumerable<string> FontKeys(string family)
    {
        if (string.IsNullOrWhiteSpace(family))
        {
            yield break;
        }

        string trimmed = family.Trim().Trim('"', '\'');
        yield return trimmed;
        string file = Path.GetFileName(trimmed.Replace('\\', '/'));
        yield return file;
        yield return Path.GetFileNameWithoutExtension(file);
    }

    /// <summary>Parse the common forms used by SVG / CSS: #rgba, #rrggbbaa, rgb(...), names, and what SKColor.Parse accepts.</summary>
    public static SKColor Color(string? fill)
    {
        if (fill is null)
        {
            return SKColors.White;
        }

        if (ColorCache.TryGetValue(fill, out SKColor cached))
        {
            return cached;
        }

        SKColor parsed = ParseColor(fill);
        // Bound the cache so dynamic fills don't grow it unbounded. Once full, unique
        // colours fall back to per-call parse.
        if (ColorCache.Count < 4096)
        {
            ColorCache[fill] = parsed;
        }

        return parsed;
    }

    private static SKColor ParseColor(string fill)
    {
        // Per-nibble shorthand: each #RGBA nibble expands by 17 (0xF→255).
        static byte N(char nib) => (byte)(Convert.ToByte(nib.ToString(), 16) * 17);

        if (string.IsNullOrWhiteSpace(fill))
        {
            return SKColors.White;
        }

        string text = fill.Trim();
        if (Named(text) is SKColor named)
        {
            return named;
        }

        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            text = "#" + text[2..];
        }

        // #rrggbbaa: sliced manually, alpha last.
        if (text.StartsWith('#') && text.Length == 9 && IsHex(text.AsSpan(1)))
        {
            byte r = Convert.ToByte(text.Substring(1, 2), 16);
            byte g = Convert.ToByte(text.Substring(3, 2), 16);
            byte bl = Convert.ToByte(text.Substring(5, 2), 16);
            byte a = Convert.ToByte(text.Substring(7, 2), 16);
            return new SKColor(r, g, bl, a);
        }

        if (text.StartsWith('#') && text.Length == 5 && IsHex(text.AsSpan(1)))
        {
            return new SKColor(N(text[1]), N(text[2]), N(text[3]), N(text[4]));
        }

        Match rgb = RgbRegex.Match(text);
        if (rgb.Success)
        {
            string[] p = rgb.Groups[1].Value.Split(',');
            byte a = p.Length > 3 && float.TryParse(p[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float av)
                ? (byte)(av <= 1f ? av * 255f : av)
                : (byte)255;
            return new SKColor(F(0), F(1), F(2), a);

            byte F(int i, byte d = 0) => i < p.Length && byte.TryParse(p[i].Trim(), out byte b) ? b : d;
        }

        try
        {
            return SKColor.Parse(text.StartsWith('#') ? text : text);
        }
        catch
        {
            try
            {
                return SKColor.Parse("#" + text);
            }
            catch
            {
                return SKColors.White;
            }
        }
    }

    private static SKColor? Named(string text)
    {
        return text.ToLowerInvariant() switch
        {
            "orange" => new SKColor(255, 165, 0),
            "darkorange" => new SKColor(255, 140, 0),
            "orangered" => new SKColor(255, 69, 0),
            "gold" => new SKColor(255, 215, 0),
            "yellow" => new SKColor(255, 255, 0),
            "cyan" or "aqua" => new SKColor(0, 255, 255),
            "magenta" or "fuchsia" => new SKColor(255, 0, 255),
            "red" => new SKColor(255, 0, 0),
            "lime" => new SKColor(0, 255, 0),
            "green" => new SKColor(0, 128, 0),
            "blue" => new SKColor(0, 0, 255),
            "white" => SKColors.White,
            "black" => SKColors.Black,
            "gray" or "grey" => new SKColor(128, 128, 128),
            "lightgray" or "lightgrey" => new SKColor(211, 211, 211),
            "darkgray" or "darkgrey" => new SKColor(169, 169, 169),
            "transparent" => SKColors.Transparent,
            _ => CssNamed(text)
        };
    }

    private static SKColor? CssNamed(string text)
    {
        if (!Regex.IsMatch(text, "^[A-Za-z]+$"))
        {
            return null;
        }

        var color = System.Drawing.Color.FromName(text);
        return color.IsKnownColor && !color.IsSystemColor
            ? new SKColor(color.R, color.G, color.B, color.A)
            : null;
    }

    private static bool IsHex(ReadOnlySpan<char> text)
    {
        foreach (char c in text)
        {
            if (!Uri.IsHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }
}
