using SkiaSharp;

namespace InstrumentStudio.Core;

/// <summary>
/// Fonts Studio ships with itself, copied to the output's Fonts folder. Instrument skins
/// reference families (Roboto, Arimo, Inconsolata…) that are not installed on a headless
/// Linux server and not guaranteed on Windows — Studio uses what it ships.
/// </summary>
public static class BundledFonts
{
    private static string Dir => Path.Combine(AppContext.BaseDirectory, "Fonts");

    private static readonly Dictionary<string, Lazy<SKTypeface?>> Style = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One interface's worth of fonts: a skin's declared family name -> {regular, bold} file pair.
    /// </summary>
    private static readonly (string Family, string Regular, string Bold)[] StyleFonts =
    [
        ("roboto",       "roboto_regular.ttf",       "roboto_bold.ttf"),
        ("arimo",        "arimo_regular.ttf",        "arimo_bold.ttf"),
        ("inconsolata",  "inconsolata_regular.ttf",  "inconsolata_bold.ttf"),
    ];

    static BundledFonts()
    {
        foreach ((string family, string regular, string bold) in StyleFonts)
        {
            foreach (string file in new[] { regular, bold })
            {
                Style[file] = new Lazy<SKTypeface?>(() => Load(file));
            }
        }
    }

    private static SKTypeface? Load(string file)
    {
        string path = Path.Combine(Dir, file);
        return File.Exists(path) ? SKTypeface.FromFile(path) : null;
    }

    /// <summary>
    /// A skin's (large) text must look like the device's lettering rather than any monospace
    /// system font, so Studio packs the DSEG7 Classic display face.
    /// </summary>
    private static readonly Lazy<SKTypeface?> Dseg7 = new(() => Load("DSEG7Classic-Regular.ttf"));

    public static bool TryGet(string name, bool bold, out SKTypeface? face)
    {
        face = null;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        foreach ((string family, string regular, string boldf) in StyleFonts)
        {
            if (name.Equals(family, StringComparison.OrdinalIgnoreCase))
            {
                face = Style[bold ? boldf : regular].Value ?? Style[regular].Value;
                return face != null;
            }
        }

        string file = name.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) ? name : name + ".ttf";
        if (Style.TryGetValue(file, out Lazy<SKTypeface?>? known))
        {
            face = known.Value;
        }

        return face != null;
    }

    /// <summary>DSEG7 Classic, or null if the font file is missing from the output.</summary>
    public static SKTypeface? Dseg7Classic => Dseg7.Value;
}
