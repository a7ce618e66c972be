using System.Collections.Concurrent;
using SkiaSharp;

namespace InstrumentStudio.Core;

/// <summary>
/// Fonts that travel with an instrument pack rather than with Studio - real instruments can
/// carry their own faces in <c>resources/Fonts</c>, and a skin's SVG text nodes declare them
/// with <c>-fx-font-family</c> (<c>'Digital-7'</c> on device screens).
///
/// When the pack ships a real Digital-7, <see cref="FxStyle.Typeface"/> uses it instead of the
/// bundled DSEG7 Classic display stand-in.
/// </summary>
public static class InstrumentFonts
{
    private static readonly ConcurrentDictionary<string, SKTypeface> Faces =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Register every .ttf / .otf font under <paramref name="root"/> (if it exists).
    /// Faces are keyed by family name and by file name, both case-insensitively.</summary>
    public static void LoadFrom(string root)
    {
        if (!InstrumentFs.DirectoryExists(root))
        {
            return;
        }

        foreach (string file in InstrumentFs.GetFiles(root, "*.*", recursive: true))
        {
            if (!file.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) &&
                !file.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            SKTypeface? face;
            byte[]? fileBytes = MemoryFolders.Read(file);
            face = fileBytes != null
                ? SKTypeface.FromData(SKData.CreateCopy(fileBytes))
                : SKTypeface.FromFile(file);
            if (face == null)
            {
                continue;
            }

            Faces[face.FamilyName] = face;
            Faces[Path.GetFileName(file)] = face;
            Faces[Path.GetFileNameWithoutExtension(file)] = face;
        }
    }

    public static bool TryGet(string family, out SKTypeface? face) => Faces.TryGetValue(family, out face);
}
