namespace InstrumentStudio.Core;

/// <summary>
/// The folders Studio keeps the user's own work in, under one root in Documents:
/// instruments, panels, packaged work and firmware backups each in their own folder there.
/// </summary>
public static class UserFolders
{
    public enum Platform
    {
        Windows,
        MacOS,
        Linux,
    }

    /// <summary>The platform this process runs on.</summary>
    public static Platform Current =>
        OperatingSystem.IsWindows() ? Platform.Windows
        : OperatingSystem.IsMacOS() ? Platform.MacOS : Platform.Linux;

    private const string RootName = "Simulation Instruments";

    /// <summary>The app's folder in the user's Documents.</summary>
    public static string DefaultRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), RootName);

    /// <summary>Where instruments go when the user has not chosen a folder.</summary>
    public static string DefaultInstrumentsFolder() => Path.Combine(DefaultRoot(), "Instruments");

    /// <summary>Where packaged and protected packs (.sisx) are written when nothing else is said.</summary>
    public static string DefaultPacksFolder() => Path.Combine(DefaultRoot(), "Packs");

    /// <summary>
    /// True when <paramref name="folder"/> is synced by a cloud service: its path names a
    /// cloud drive, or it sits in Documents or Desktop while the platform's sync of that
    /// folder is on (iCloud Desktop and Documents on macOS, OneDrive folder backup on
    /// Windows). Best-effort; <paramref name="dirExists"/> is the probe for the sync folders.
    /// </summary>
    public static bool IsCloudSynced(Platform os, string home, string folder, Func<string, bool>? dirExists = null)
    {
        if (CloudFolders.IsCloudPath(folder)) return true;
        dirExists ??= Directory.Exists;
        var known = KnownFolderOf(home, folder);
        if (known is null) return false;
        var synced = os switch
        {
            Platform.MacOS => Path.Combine(home, "Library", "Mobile Documents", "com~apple~CloudDocs", known),
            Platform.Windows => Path.Combine(home, "OneDrive", known),
            _ => null,
        };
        return synced != null && dirExists(synced);
    }

    // "Documents" or "Desktop" when the folder is that folder of home or inside it.
    private static string? KnownFolderOf(string home, string folder)
    {
        if (string.IsNullOrWhiteSpace(home) || string.IsNullOrWhiteSpace(folder)) return null;
        string full;
        try { full = Path.GetFullPath(folder).TrimEnd('\\', '/'); }
        catch { return null; }
        foreach (var name in new[] { "Documents", "Desktop" })
        {
            var root = Path.Combine(home, name);
            if (full.Equals(root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + '/', StringComparison.OrdinalIgnoreCase))
                return name;
        }
        return null;
    }
}
