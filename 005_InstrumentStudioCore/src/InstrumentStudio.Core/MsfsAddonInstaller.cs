using System.Diagnostics;

namespace InstrumentStudio.Core;

/// <summary>
/// Installs the bundled MSFS add-on package into the Community folder.
/// </summary>
public static class MsfsAddonInstaller
{
    private const string PackageName = "cydemex-veltevik-msfs";
    private const string StalePackageName = "veltevik-msfs";

    /// <summary>The package shipped inside this Studio build, or null when it is absent.</summary>
    public static string? BundledPackage(string? baseDir = null)
    {
        baseDir ??= AppContext.BaseDirectory;
        // App bundle: Contents/MacOS/msfs-addon/cydemex-veltevik-msfs
        var bundled = Path.Combine(baseDir, "msfs-addon", "cydemex-veltevik-msfs");
        if (File.Exists(Path.Combine(bundled, "manifest.json"))) return bundled;
        // Running from a checkout: walk up to the repository and use the source tree.
        var dir = baseDir;
        for (var i = 0; i < 8 && !string.IsNullOrEmpty(dir); i++, dir = Path.GetDirectoryName(dir))
        {
            var source = Path.Combine(dir, "plugin", "veltevik-msfs", "package");
            if (File.Exists(Path.Combine(source, "manifest.json"))) return source;
        }
        return null;
    }

    /// <summary>True if the package directory holds a loadable add-on.</summary>
    public static bool IsComplete(string? packageDir)
        => packageDir is not null
           && File.Exists(Path.Combine(packageDir, "manifest.json"))
           && File.Exists(Path.Combine(packageDir, "layout.json"))
           && File.Exists(Path.Combine(packageDir, "modules", "veltevik-msfs.wasm"));

    /// <summary>True while Microsoft Flight Simulator holds its Community folder.</summary>
    public static bool SimulatorRunning()
    {
        try
        {
            return Process.GetProcesses().Any(p =>
            {
                try
                {
                    var name = p.ProcessName;
                    return name.Equals("FlightSimulator", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("FlightSimulator2024", StringComparison.OrdinalIgnoreCase);
                }
                catch { return false; }
            });
        }
        catch { return false; }
    }

    /// <summary>Installs the bundled add-on into the Community folders that discovery
    /// finds for <paramref name="simProduct"/> (a process name or full path).</summary>
    public static Result InstallDetected(string? simProduct, bool simulatorRunning)
        => Install(MsfsCommunity.Discover(), simProduct, simulatorRunning, BundledPackage());

    /// <summary>Core install logic, decoupled from process and file-system probing.</summary>
    public static Result Install(IReadOnlyList<MsfsCommunity.Install> found,
        string? simProduct, bool simulatorRunning, string? bundledPackage)
    {
        Result Done(bool ok, string text)
        {
            Panel.LaunchTimer.Log("MSFS add-on install: " + text.Replace("\n", " "));
            MsfsCommunity.Invalidate();
            return new Result(ok, text);
        }
        if (simulatorRunning)
            return Done(false,
                "Microsoft Flight Simulator is running. Quit it, then install the add-on, and start the sim again. "
                + "Safe Mode turns Community add-ons off.");
        if (!IsComplete(bundledPackage))
            return Done(false,
                $"This Studio build does not include the MSFS add-on ({PackageName}, with modules\\veltevik-msfs.wasm). "
                + "It cannot be copied into the Community folder.");
        var targets = MsfsCommunity.Targets(found, simProduct);
        if (targets.Count == 0)
        {
            var edition = MsfsCommunity.EditionOf(simProduct) is { } e
                ? (e == MsfsCommunity.Edition.Msfs2024 ? "MSFS 2024" : "MSFS 2020")
                : "MSFS";
            return Done(false,
                $"No Community folder was found for {edition}. {MsfsCommunity.Summary(found)}");
        }
        var log = new List<string>();
        var allOk = true;
        foreach (var install in targets)
        {
            var folderName = Path.GetFileName(install.CorrectFolder);
            if (folderName != "Community" && folderName != "Community2024")
            {
                allOk = false;
                log.Add("Refused to write outside Community or Community2024 (" + install.CorrectFolder + ").");
                continue;
            }
            try
            {
                // Only the add-on's name is ours to remove, and only when the whole folder is
                // ours as well: a Community folder is shared with other add-ons, and deleting
                // another add-on's folder because of a typo in its name is the kind of mistake
                // that is invisible until the user notices their other instruments stopped
                // working.
                RemoveStale(install);
                var destination = Path.Combine(install.CorrectFolder, PackageName);
                if (Directory.Exists(destination)) Directory.Delete(destination, true);
                CopyTree(bundledPackage!, destination);
                // Adapt the copied package to the edition of this Community folder.
                var applied = MsfsPackageLayout.UseEdition(destination, install.Edition);
                log.Add($"Installed the add-on in {destination} ({applied}).");
            }
            catch (Exception ex)
            {
                allOk = false;
                log.Add($"Could not install into {install.CorrectFolder}: {ex.Message}");
            }
        }
        log.Add("Start Microsoft Flight Simulator again so the add-on loads.");
        return Done(allOk, string.Join("\n", log));
    }

    /// <summary>Removes copies installed by an older Studio build (or a typo) that
    /// MSFS would otherwise also scan: our own add-on folder under the wrong edition
    /// folder, and the misspelled <c>veltevik-msfs</c> folder under either.</summary>
    private static void RemoveStale(MsfsCommunity.Install target)
    {
        TryDeleteAddon(Path.Combine(target.CorrectFolder, StalePackageName));
        TryDeleteAddon(Path.Combine(target.OtherFolder, PackageName));
        TryDeleteAddon(Path.Combine(target.OtherFolder, StalePackageName));
    }

    /// <summary>Deletes a folder only when it is unmistakably a CydeMex
    /// add-on inside a Community folder.</summary>
    public static bool TryDeleteAddon(string path)
    {
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar));
        var owned = name == PackageName || name == StalePackageName;
        if (!owned) return false;
        var parent = Path.GetFileName(Path.GetDirectoryName(path) ?? "");
        if (parent != "Community" && parent != "Community2024") return false;
        if (!Directory.Exists(path)) return false;
        Directory.Delete(path, true);
        return true;
    }

    private static void CopyTree(string source, string dest)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(dest, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    public sealed record Result(bool Ok, string Text);
}
