namespace InstrumentStudio.Core.App;

/// <summary>
/// Where My Instruments and New Instrument send a new instrument folder when the person has not
/// chosen otherwise.
///
/// Pure on purpose: saved folder first; else the first non-cloud configured root; else the
/// computed default. Never a cloud folder from the configured roots.
/// </summary>
public static class NewInstrumentFolder
{
    /// <summary>The app-level settings key the last Choose… (or New Instrument's browse) wrote.</summary>
    public const string Key = "newInstrumentFolder";

    /// <param name="saved">The remembered folder, or null/blank when there is none.</param>
    /// <param name="libraryRoots">Configured roots, in settings order (cloud folders included).</param>
    /// <param name="defaultRoot">The computed fallback.</param>
    public static string Resolve(string? saved, System.Collections.Generic.IReadOnlyList<string> libraryRoots, string defaultRoot)
    {
        if (!string.IsNullOrWhiteSpace(saved)) return saved!;
        return System.Linq.Enumerable.FirstOrDefault(libraryRoots,
            r => !string.IsNullOrWhiteSpace(r) && !IsCloudFolder(r))
            ?? defaultRoot;
    }

    /// <summary>True when <paramref name="path"/> is this user's OneDrive, iCloud or similar.</summary>
    public static bool IsCloudFolder(string path)
        => CloudFolders.IsCloudPath(path, false);

    /// <summary>The folder New Instrument and My Instruments create into, right now.</summary>
    public static string Current(System.Collections.Generic.IReadOnlyList<string> libraryRoots, string defaultRoot)
        => Resolve(VeltevikSettings.GetString(Key), libraryRoots, defaultRoot);
}
