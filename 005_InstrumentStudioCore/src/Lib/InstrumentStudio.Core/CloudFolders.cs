namespace InstrumentStudio.Core;

/// <summary>
/// True when a path lives in a synced cloud-drive folder. VELTEVIK treats these as hostile to in-place
/// build/ship output. They stay fine as import sources.
/// </summary>
public static class CloudFolders
{
    /// <summary>
    /// Checks each path segment against known synced provider folder names, either exact names
    /// or provider-prefixed ones.
    /// </summary>
    public static bool IsCloudPath(string path, bool caseSensitive = false)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var segments = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var raw in segments)
        {
            var seg = raw.Trim();
            if (seg.StartsWith("OneDrive", comparison))
                return true;
            if (seg.Equals("Dropbox", comparison) || seg.StartsWith("Dropbox (", comparison))
                return true;
            if (seg.Equals("Google Drive", comparison) || seg.StartsWith("Google Drive (", comparison)
                || seg.Equals("GoogleDrive", comparison))
                return true;
            if (seg.Equals("Mobile Documents", comparison) || seg.Equals("CloudStorage", comparison))
                return true;
            if (seg.Equals("iCloud Drive", comparison) || seg.Equals("iCloudDrive", comparison)
                || seg.Equals("com~apple~CloudDocs", comparison))
                return true;
        }
        return false;
    }
}
