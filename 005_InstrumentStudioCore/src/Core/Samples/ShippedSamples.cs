namespace InstrumentStudio.Core.Samples;

/// <summary>
/// Where the sample payload ships, and what to say about it when it is not there.
/// </summary>
public static class ShippedSamples
{
    /// <summary>
    /// The payload location every macOS installer uses, whatever the home
    /// folder is called at the time.
    /// </summary>
    public const string MacPkgRoot = "/Library/Application Support/Simulation Instruments/Samples";

    /// <summary>
    /// The Ubuntu archive package.
    /// </summary>
    public const string DebPackage = "simulation-instruments-studio";

    /// <summary>
    /// The explicit Ubuntu sample update.
    /// </summary>
    public const string DebSamplesPackage = "simulation-instruments-studio-samples";

    /// <summary>
    /// The explicit Ubuntu premium update.
    /// </summary>
    public const string DebPremiumPackage = "simulation-instruments-studio-premium";

    /// <summary>
    /// The folders to look in, best first. The first with content wins.
    ///
    /// Every platform looks in the Samples folder beside the app first.
    ///
    /// macOS: then the bundle's own Resources folder, then the fixed pkg
    /// location, which is what an installed app finds.
    ///
    /// Linux: then the fixed folder under /opt.
    /// </summary>
    public static IReadOnlyList<string> Candidates(
        UserFolders.Platform os, string baseDir)
    {
        var bundle = baseDir.TrimEnd('/', '\\');
        var list = new List<string> { Path.Combine(bundle, "Samples") };
        if (os == UserFolders.Platform.MacOS)
        {
            // Contents/MacOS -> Contents/Resources/Samples
            if (Path.GetFileName(bundle) == "MacOS")
                list.Add(Path.Combine(Path.GetDirectoryName(bundle)!,
                                      "Resources", "Samples"));
            list.Add(MacPkgRoot);
        }
        else if (os == UserFolders.Platform.Linux)
        {
            list.Add("/opt/simulation-instruments-studio/Samples");
        }
        return list;
    }

    /// <summary>
    /// True when something to install is actually there. A folder that exists
    /// but holds neither instruments nor premium packs is not counted, or a
    /// later candidate — which may have the payload — would never be looked at.
    /// </summary>
    public static bool HasContent(string root,
        Func<string, bool>? dirExists = null)
    {
        dirExists ??= Directory.Exists;
        return dirExists(Path.Combine(root, "instruments"))
            || PremiumPacks.Shipped(root) != null;
    }

    /// <summary>
    /// The first root that has content, or null. Checks the injected probe
    /// rather than the disk, so the whole thing is testable without any.
    /// </summary>
    public static string? Find(UserFolders.Platform os, string baseDir,
        Func<string, bool>? hasContent = null)
    {
        hasContent ??= p => HasContent(p);
        foreach (var c in Candidates(os, baseDir))
        {
            try { if (hasContent(c)) return c; }
            catch { }
        }
        return null;
    }

    public static string? Find() =>
        Find(UserFolders.Current, AppContext.BaseDirectory);

    /// <summary>
    /// True when the process is running out of an AppImage rather than an
    /// installed package, as the APPIMAGE environment variable says.
    ///
    /// On Linux that decides what a skipped sample offer points at: the
    /// package command cannot fix an AppImage.
    /// </summary>
    public static bool IsAppImage(Func<string, string?>? env = null)
    {
        env ??= System.Environment.GetEnvironmentVariable;
        return !string.IsNullOrEmpty(env("APPIMAGE"));
    }

    /// <summary>
    /// What to say when the samples were skipped at install, and how to put
    /// them on. Worded per platform per install route: a user must be able
    /// to act on it without reading an issue.
    /// </summary>
    public static string SkippedHint(UserFolders.Platform os,
        bool appImage = false) =>
        os switch
        {
            UserFolders.Platform.Windows =>
                "Skipped in setup? Run the Studio installer again and tick the component.",
            UserFolders.Platform.MacOS =>
                "Skipped in setup? Open the Studio installer (.pkg) again, click Customize and tick Sample instruments or Premium instruments.",
            _ => appImage
                ? "This download includes every set; untick a box to leave it out."
                : "Skipped in setup? Install them with: sudo apt install " + DebSamplesPackage + " " + DebPremiumPackage,
        };
}
