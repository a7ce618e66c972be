using System.Text;

namespace InstrumentStudio.Core.FlightPlans;

/// <summary>Copying a plan to sims that can load one.</summary>
/// <remarks>
/// Each destination reports whether it could be written. A sim that is not installed has no folder to detect,
/// and that is reported as not installed rather than as an error.
/// </remarks>
public static class PlanExport
{
    /// <summary>Settings key for the chosen GNS Trainer Data FPL folder.</summary>
    public const string GnsFolderKey = "gnsFplFolder";

    public const string XPlaneRootKey = "xplaneRoot";
    public const string MsfsFolderKey = "msfsPlanFolder";
    public const string WatchFolderKey = "foreflightWatchFolder";

    public const string Rxp430 = "RXP 430";
    public const string XPlane = "X-Plane";
    public const string Msfs = "MSFS";

    public const string RxpLoadHint =
        "The 430 does not load the plan by itself: on the 430, press FPL, open the import page, and load the plan.";
    public const string MsfsPanelHint = "This does not push the plan into the panel; MSFS 2024 still needs Send to Avionics.";

    /// <summary>Folders the RXP 430 might run on this machine, most likely first.</summary>
    public static IReadOnlyList<string> GnsCandidates()
    {
        // On Windows RXP keeps its data under Common AppData. Elsewhere it runs under Wine or in a CrossOver
        // bottle, so its data lives inside that prefix's drive_c.
        string Tail(string driveC) => Path.Combine(driveC, "ProgramData", "Garmin", "GNS Trainer Data", "GNS", "FPL");

        var candidates = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Garmin", "GNS Trainer Data", "GNS", "FPL"));
            return candidates;
        }

        string home = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        candidates.Add(Tail(Path.Combine(home, ".wine", "drive_c")));

        string bottles = Path.Combine(home, "Library", "Application Support", "CrossOver", "Bottles");
        try
        {
            if (Directory.Exists(bottles))
                foreach (string bottle in Directory.GetDirectories(bottles))
                    candidates.Add(Tail(Path.Combine(bottle, "drive_c")));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        return candidates;
    }

    /// <summary>True when the path is somewhere a sync client owns.</summary>
    public static bool IsCloudPath(string path) => CloudFolders.IsCloudPath(path, false);

    /// <summary>
    /// Every X-Plane root this machine knows about, most likely first.
    /// </summary>
    /// <remarks>
    /// X-Plane lists its installs in x-plane_install_12.txt and x-plane_install_11.txt in the user's preferences
    /// folder. Roots in a cloud folder or without an Output folder are skipped.
    /// </remarks>
    public static IReadOnlyList<string> DetectXPlaneRoots()
    {
        var found = new List<string>();
        string home = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        foreach (string folder in OperatingSystem.IsWindows()
                     ? new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }
                     : OperatingSystem.IsMacOS()
                         ? new[] { Path.Combine(home, "Library", "Preferences") }
                         : new[] { Path.Combine(home, ".x-plane") })
        {
            foreach (string name in new[] { "x-plane_install_12.txt", "x-plane_install_11.txt" })
            {
                try
                {
                    string file = Path.Combine(folder, name);
                    if (!File.Exists(file)) continue;
                    foreach (string raw in File.ReadAllLines(file))
                    {
                        string root = raw.Trim().TrimEnd('\\', '/');
                        if (root.Length == 0 || IsCloudPath(root)) continue;
                        if (!Directory.Exists(Path.Combine(root, "Output"))) continue;
                        if (!found.Contains(root, StringComparer.OrdinalIgnoreCase)) found.Add(root);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        return RankXPlaneRoots(found);
    }

    /// <summary>
    /// Orders X-Plane roots: those with the veltevik plugin installed first, then the most recently written Log.txt,
    /// then the order given.
    /// </summary>
    public static IReadOnlyList<string> RankXPlaneRoots(IEnumerable<string> roots) =>
        roots.Select((r, i) => (r, i))
             .OrderByDescending(x => HasVeltevikPlugin(x.r))
             .ThenByDescending(x => LogLastWriteTime(x.r))
             .ThenBy(x => x.i)
             .Select(x => x.r)
             .ToList();

    internal static DateTime LogLastWriteTime(string root)
    {
        try
        {
            string log = Path.Combine(root, "Log.txt");
            return File.Exists(log) ? File.GetLastWriteTimeUtc(log) : DateTime.MinValue;
        }
        catch { return DateTime.MinValue; }
    }

    internal static bool HasVeltevikPlugin(string root)
    {
        try { return Directory.Exists(Path.Combine(root, "Resources", "plugins", "veltevik", "64")); }
        catch { return false; }
    }

    /// <summary>
    /// The first GNS candidate that exists outside a cloud folder, otherwise the first whose parent exists.
    /// </summary>
    public static string? DefaultGnsFolder()
    {
        string? folder = GnsCandidates().FirstOrDefault(c => Directory.Exists(c) && !IsCloudPath(c));
        folder ??= GnsCandidates().FirstOrDefault(c =>
        {
            string? parent = Path.GetDirectoryName(c);
            return parent is not null && Directory.Exists(parent) && !IsCloudPath(c);
        });
        return folder;
    }

    /// <summary>The first MSFS candidate that exists outside a cloud folder.</summary>
    public static string? DefaultMsfsFolder() =>
        MsfsCandidates().FirstOrDefault(c => Directory.Exists(c) && !IsCloudPath(c));

    /// <summary>
    /// The GNS export folder: the saved one when set, otherwise the first candidate that exists, then the first
    /// whose parent exists, and on Windows the default candidate even when it is missing.
    /// </summary>
    /// <remarks>
    /// <c>Chosen</c> is true only for the saved folder; a shown-but-unsaved location is a candidate.
    /// </remarks>
    public static (string Path, bool Exists, bool Chosen) ResolveGnsFolder()
    {
        string? saved = VeltevikSettings.GetString(GnsFolderKey);
        if (saved is not null)
            return (saved, Directory.Exists(saved), true);

        IReadOnlyList<string> candidates = GnsCandidates();
        foreach (string c in candidates) if (Directory.Exists(c)) return (c, true, false);
        foreach (string c in candidates) if (Directory.Exists(Path.GetDirectoryName(c))) return (c, false, false);

        return (OperatingSystem.IsWindows() ? candidates[0] : null!, false, false);
    }

    /// <summary>Copies a .fpn to the folder RXP reads, so it appears on its FPL page.</summary>
    public static DestinationStatus CopyToGns(GarminFpl plan)
    {
        try
        {
            var (root, exists, chosen) = ResolveGnsFolder();
            if (root is null)
                return new DestinationStatus(Rxp430, DestinationState.NotInstalled,
                    $"RXP 430: not installed. No GNS Trainer Data/GNS/FPL folder on this computer (checked: {string.Join("; ", GnsCandidates())}). Use Set GNS FPL folder… to choose the folder.", null);

            if (!exists)
            {
                if (!chosen && Directory.Exists(Path.GetDirectoryName(root)))
                    Directory.CreateDirectory(root); // the GNS folder is RXP's, but a missing FPL folder under it is not
                else
                    return new DestinationStatus(Rxp430, DestinationState.NotInstalled,
                        $"RXP 430: not installed. Studio will use {root}, but it does not exist. Use Set GNS FPL folder… to choose another.", root);
            }

            string destination = Path.Combine(root, Path.GetFileName(plan.SourcePath));
            if (!string.Equals(Path.GetFullPath(destination), plan.SourcePath, StringComparison.OrdinalIgnoreCase))
                File.Copy(plan.SourcePath, destination, true);
            return new DestinationStatus(Rxp430, DestinationState.Written, $"RXP 430: copied to {destination}. {RxpLoadHint}", destination);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new DestinationStatus(Rxp430, DestinationState.Failed, $"RXP 430: could not copy the plan: {ex.Message}", null);
        }
    }

    /// <summary>Writes an X-Plane .fms into the X-Plane folder's Output/FMS plans.</summary>
    public static DestinationStatus WriteFms(GarminFpl plan, string? xplaneRoot, List<string> warnings)
    {
        if (string.IsNullOrWhiteSpace(xplaneRoot))
            return new DestinationStatus(XPlane, DestinationState.NotInstalled,
                "X-Plane: not installed. No X-Plane folder is set. Use Set X-Plane folder…, start Studio with --xplane-root, or start X-Plane with the Studio plugin.", null);

        if (!Directory.Exists(Path.Combine(xplaneRoot, "Output")))
            return new DestinationStatus(XPlane, DestinationState.NotInstalled,
                $"X-Plane: not installed. {xplaneRoot} has no Output folder, so it is not an X-Plane folder.", null);

        try
        {
            string fmsDir = Path.Combine(xplaneRoot, "Output", "FMS plans");
            Directory.CreateDirectory(fmsDir);
            string out1 = Path.Combine(fmsDir, SafeName(plan) + ".fms");
            File.WriteAllText(out1, FmsWriter.Write(plan, warnings), new UTF8Encoding(false));
            return new DestinationStatus(XPlane, DestinationState.Written,
                $"X-Plane: wrote {out1}.", out1);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return new DestinationStatus(XPlane, DestinationState.Failed, $"X-Plane: could not write the .fms: {ex.Message}", null);
        }
    }

    /// <summary>Folders MSFS may read plans from, MSFS 2024 first; empty off Windows.</summary>
    public static IReadOnlyList<string> MsfsCandidates()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<string>();

        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return new[]
        {
            Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalState"),         // 2024
            Path.Combine(roaming, "Microsoft Flight Simulator 2024"),
            Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalState"),   // 2020 Store
            Path.Combine(roaming, "Microsoft Flight Simulator"),
        };
    }

    /// <summary>
    /// The candidate to write a .pln to, given which panel is in use.
    /// </summary>
    /// <remarks>
    /// A product naming 2024 picks the first MSFS 2024 folder, one naming 2020 the first folder that is not
    /// MSFS 2024's; with no product named, the first folder is kept.
    /// </remarks>
    public static string? PickFolder(string? product, IEnumerable<string?> existing)
    {
        var paths = existing.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        bool want2024 = product?.Contains("2024", StringComparison.OrdinalIgnoreCase) == true;
        bool want2020 = !want2024 && product?.Contains("2020", StringComparison.OrdinalIgnoreCase) == true;

        if (want2024) return paths.FirstOrDefault(Is2024Folder);
        if (want2020) return paths.FirstOrDefault(p => !Is2024Folder(p));
        return paths.FirstOrDefault();
    }

    // Limitless is MSFS 2024's package name, so a path naming either it or 2024 is a 2024 profile.
    public static bool Is2024Folder(string? path) =>
        path!.Contains("Limitless", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("2024", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The MSFS plan folder, resolved with the connected panel's product when given one.
    /// </summary>
    /// <remarks>
    /// Anything with no product named, or where neither candidate matches, behaves as it always has: the
    /// saved folder, then the first candidate that exists.
    /// </remarks>
    public static string? ResolveMsfsFolder(string? product = null)
    {
        string? saved = VeltevikSettings.GetString(MsfsFolderKey);

        if (!string.IsNullOrWhiteSpace(product))
        {
            string? picked = PickFolder(product, MsfsCandidates().Where(Directory.Exists));
            if (picked is not null) return picked;
        }
        if (saved is not null && Directory.Exists(saved)) return saved;
        return MsfsCandidates().FirstOrDefault(Directory.Exists);
    }

    /// <summary>Writes an MSFS .pln where the panel can Send to Avionics it.</summary>
    public static DestinationStatus WritePln(GarminFpl plan, List<string> warnings, string? product = null)
    {
        string? dir = ResolveMsfsFolder(product);
        if (dir is null)
        {
            string? saved = VeltevikSettings.GetString(MsfsFolderKey);
            return new DestinationStatus(Msfs, DestinationState.NotInstalled,
                saved is not null
                    ? $"MSFS: not installed. The MSFS flight-plan folder {saved} does not exist. Use Set MSFS plan folder… to choose another."
                    : "MSFS: not installed. No MSFS flight-plan folder on this computer. Use Set MSFS plan folder… if MSFS keeps plans somewhere else.", null);
        }
        try
        {
            string path = Path.Combine(dir, SafeName(plan) + ".pln");
            File.WriteAllText(path, PlnWriter.Write(plan, warnings), new UTF8Encoding(false));
            string label = string.IsNullOrWhiteSpace(product) ? Msfs : product;
            return new DestinationStatus(Msfs, DestinationState.Written, $"{label}: wrote {path}.", path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return new DestinationStatus(Msfs, DestinationState.Failed, $"MSFS: could not write the .pln: {ex.Message}", null);
        }
    }

    /// <summary>A filename MSFS and X-Plane both accept, derived from the plan file's own name.</summary>
    public static string SafeName(GarminFpl plan)
    {
        string raw = Path.GetFileNameWithoutExtension(plan.SourcePath);
        var sb = new StringBuilder();
        foreach (char c in raw)
            sb.Append(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        string collapsed = sb.ToString().Trim('_');
        return collapsed.Length == 0 ? "ForeFlight" : collapsed;
    }
}
