namespace InstrumentStudio.Core;

/// <summary>
/// Finds the Community folders of the Microsoft Flight Simulator installs on this computer and
/// where the Studio add-on sits in them. MSFS 2020 loads add-ons from Community; MSFS 2024 from
/// Community2024, and also from a Community folder beside it.
/// </summary>
public static class MsfsCommunity
{
    private const string PackageName = "cydemex-veltevik-msfs";

    public enum Edition
    {
        Msfs2020,
        Msfs2024,
    }

    /// <summary>Where the add-on sits for one install.</summary>
    public enum Place
    {
        /// <summary>In neither folder.</summary>
        NotInstalled,
        /// <summary>In the edition's own Community folder only.</summary>
        Installed,
        /// <summary>Only in the other edition's folder.</summary>
        WrongFolder,
        /// <summary>In both folders.</summary>
        Both,
    }

    /// <summary>One install: the Community folder this edition should hold the add-on in, the
    /// other edition's folder beside it, and where the add-on is.</summary>
    public sealed record Install(Edition Edition, string CorrectFolder, string OtherFolder, Place Place)
    {
        /// <summary>"MSFS 2024: add-on installed in D:\MSFS\Community2024."</summary>
        public string SummaryLine()
        {
            var name = Edition == Edition.Msfs2024 ? "MSFS 2024" : "MSFS 2020";
            return Place switch
            {
                Place.Installed => $"{name}: add-on installed in {CorrectFolder}.",
                Place.WrongFolder => $"{name}: add-on is in {OtherFolder}, the wrong folder. It belongs in {CorrectFolder}.",
                Place.Both => $"{name}: add-on is in both {CorrectFolder} and {OtherFolder}. Keep only the one in {CorrectFolder}.",
                _ => $"{name}: add-on not installed in {CorrectFolder}.",
            };
        }
    }

    private static readonly object Gate = new();
    private static IReadOnlyList<Install>? _found;

    /// <summary>The installs on this computer. Read once and kept until <see cref="Invalidate"/>.</summary>
    public static IReadOnlyList<Install> Discover()
    {
        lock (Gate)
        {
            return _found ??= Scan();
        }
    }

    /// <summary>Forget what <see cref="Discover"/> found, so the next call looks again.</summary>
    public static void Invalidate()
    {
        lock (Gate)
        {
            _found = null;
        }
    }

    private static IReadOnlyList<Install> Scan()
    {
        var list = new List<Install>();
        if (!OperatingSystem.IsWindows()) return list;
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var configs = new (Edition Edition, string Path)[]
        {
            // Microsoft Store and Steam installs of each edition.
            (Edition.Msfs2020, Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt")),
            (Edition.Msfs2020, Path.Combine(roaming, "Microsoft Flight Simulator", "UserCfg.opt")),
            (Edition.Msfs2024, Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt")),
            (Edition.Msfs2024, Path.Combine(roaming, "Microsoft Flight Simulator 2024", "UserCfg.opt")),
        };
        foreach (var (edition, config) in configs)
        {
            var packages = PackagesFolder(config);
            if (packages is null) continue;
            var install = Describe(edition, packages);
            if (list.Any(i => SamePath(i.CorrectFolder, install.CorrectFolder))) continue;
            list.Add(install);
        }
        return list;
    }

    /// <summary>The InstalledPackagesPath line of a UserCfg.opt, when the file names one that exists.</summary>
    private static string? PackagesFolder(string config)
    {
        try
        {
            if (!File.Exists(config)) return null;
            foreach (var raw in File.ReadLines(config))
            {
                var line = raw.Trim();
                if (!line.StartsWith("InstalledPackagesPath", StringComparison.OrdinalIgnoreCase)) continue;
                var path = line["InstalledPackagesPath".Length..].Trim().Trim('"').Trim();
                return path.Length > 0 && Directory.Exists(path) ? path : null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return null;
    }

    private static Install Describe(Edition edition, string packages)
    {
        var community = Path.Combine(packages, "Community");
        var community2024 = Path.Combine(packages, "Community2024");
        var (correct, other) = edition == Edition.Msfs2024 ? (community2024, community) : (community, community2024);
        var inCorrect = Directory.Exists(Path.Combine(correct, PackageName));
        var inOther = Directory.Exists(Path.Combine(other, PackageName));
        var place = inCorrect && inOther ? Place.Both
            : inCorrect ? Place.Installed
            : inOther ? Place.WrongFolder
            : Place.NotInstalled;
        return new Install(edition, correct, other, place);
    }

    /// <summary>The edition a simulator product names ("MSFS 2024", a process name such as
    /// FlightSimulator2024, or its full path), or null when it does not say.</summary>
    public static Edition? EditionOf(string? simProduct)
    {
        if (string.IsNullOrWhiteSpace(simProduct)) return null;
        if (simProduct.Contains("2024", StringComparison.OrdinalIgnoreCase)
            || simProduct.Contains("Limitless", StringComparison.OrdinalIgnoreCase))
            return Edition.Msfs2024;
        if (simProduct.Contains("2020", StringComparison.OrdinalIgnoreCase))
            return Edition.Msfs2020;
        var name = Path.GetFileNameWithoutExtension(simProduct.Trim().Replace('\\', '/').TrimEnd('/'));
        return string.Equals(name, "FlightSimulator", StringComparison.OrdinalIgnoreCase) ? Edition.Msfs2020 : null;
    }

    /// <summary>The installs a product is about: those of its edition, or all of them when it names none.</summary>
    public static IReadOnlyList<Install> Targets(IReadOnlyList<Install> found, string? simProduct)
        => EditionOf(simProduct) is { } edition
            ? found.Where(i => i.Edition == edition).ToList()
            : found.ToList();

    /// <summary>What was found, in one sentence per install.</summary>
    public static string Summary(IReadOnlyList<Install> found)
        => found.Count == 0
            ? "No Microsoft Flight Simulator install was found on this computer (no UserCfg.opt names an existing packages folder)."
            : string.Join(" ", found.Select(i => i.SummaryLine()));

    /// <summary>The connection panel's note about the add-on for the connected product.</summary>
    public static SimStatus.Notice NoticeFor(IReadOnlyList<Install> installs, string? simProduct)
    {
        var targets = Targets(installs, simProduct);
        if (targets.Count == 0) return SimStatus.Notice.CommunityNotFound;
        if (targets.Any(i => i.Place == Place.Both)) return SimStatus.Notice.AddonBoth;
        if (targets.Any(i => i.Place == Place.WrongFolder)) return SimStatus.Notice.AddonWrongFolder;
        if (targets.Any(i => i.Place == Place.NotInstalled)) return SimStatus.Notice.AddonNotInstalled;
        return SimStatus.Notice.None;
    }

    private static bool SamePath(string a, string b)
    {
        try
        {
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
