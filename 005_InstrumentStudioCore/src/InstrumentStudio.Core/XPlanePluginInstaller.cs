/*
 * Decides whether the plugin shipped with Studio should replace the one in a simulator folder, and
 * copies it in. BundledPath and InstalledPath locate the two files. Check compares them first by
 * SHA-256 hash, then by the version string ReadVersion scans out of each binary, and then by write
 * time, returning a Status whose State and Text a caller can show. Install first checks that no
 * X-Plane process is running, then stages the bundled file beside the destination and moves it
 * into place. It reports failures as a message string instead of throwing, and null means success.
 */
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace InstrumentStudio.Core;

// Compares the plugin that ships with Studio against the one installed in an
// X-Plane folder, and installs Studio's copy. A running X-Plane holds its plugin,
// so installing is refused while it runs and the user is asked to quit first.
public static class XPlanePluginInstaller
{
    /// <summary>
    /// The byte prefix searched for in a plugin binary; the version text follows it directly.
    /// </summary>
    const string Marker = "VELTEVIK-PLUGIN-VERSION=";

    public const string RunningMessage = "X-Plane is running. Quit X-Plane, then press Update.";

    /// <summary>
    /// Any system other than Windows or macOS gets the Linux file name.
    /// </summary>
    public static string PluginFile =>
        OperatingSystem.IsWindows() ? "win.xpl"
            : OperatingSystem.IsMacOS() ? "mac.xpl" : "lin.xpl";

    /// <summary>
    /// Check and Install both use this, so they agree on one destination under Resources/plugins.
    /// </summary>
    public static string InstalledPath(string xplaneRoot, string? file = null)
        => Path.Combine(xplaneRoot, "Resources", "plugins", "veltevik", "64", file ?? PluginFile);

    /// <summary>Where Studio ships the plugin: in an xplane-plugin folder next to its
    /// assembly or directly beside it, or, for an app built from source, in the
    /// Desktop project's obj folder for this build's version.</summary>
    public static string? BundledPath(string? baseDir = null, string? file = null)
    {
        file ??= PluginFile;
        baseDir ??= AppContext.BaseDirectory;
        // The shipped locations are tried first, the xplane-plugin subfolder before the bare file.
        foreach (var c in new[] { Path.Combine(baseDir, "xplane-plugin", file), Path.Combine(baseDir, file) })
        {
            if (File.Exists(c)) return c;
        }
        var d = baseDir;
        // Walks up at most eight directories, baseDir itself included, and stops early at the
        // filesystem root, where GetDirectoryName returns null.
        for (var i = 0; i < 8 && !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d), i++)
        {
            // BuildInfo.Version is the literal the csproj stamps at compile time, so it
            // indexes the obj folder of this very build.
            var v = Path.Combine(d, "InstrumentStudio.Desktop", "obj", "xplane-plugin", BuildInfo.Version, file);
            if (File.Exists(v)) return v;
        }
        return null;
    }

    public static string? ReadVersion(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            var marker = Encoding.ASCII.GetBytes(Marker);
            // Only the first occurrence of the marker is used.
            var at = bytes.AsSpan().IndexOf(marker);
            if (at < 0) return null;
            var start = at + marker.Length;
            var end = start;
            while (end < bytes.Length && end - start < 40 && bytes[end] is >= 33 and <= 126) end++;
            var s = Encoding.ASCII.GetString(bytes, start, end - start);
            // The raw string, suffix included, is returned only if ParseVersion accepts it; any
            // read error also gives null.
            return ParseVersion(s) is null ? null : s;
        }
        catch
        {
            return null;
        }
    }

    static Version? ParseVersion(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        // Everything from the first + or - is dropped, so "1.4.2-beta+7" compares as 1.4.2, equal
        // to the release itself.
        var dash = v.IndexOfAny(new[] { '+', '-' });
        if (dash >= 0) v = v[..dash];
        return Version.TryParse(v, out Version? value) ? value : null;
    }

    /// <summary>
    /// Null when either side lacks a parsable version, otherwise positive when a is newer; "1.10"
    /// against "1.9" is positive because parts compare numerically.
    /// </summary>
    public static int? CompareVersions(string? a, string? b)
    {
        var x = ParseVersion(a);
        var y = ParseVersion(b);
        return x is null || y is null ? null : x.CompareTo(y);
    }

    public static string Describe(string path)
    {
        try
        {
            var info = new FileInfo(path);
            var v = ReadVersion(path);
            // The write time is shown in local time, and the size is whole kilobytes rounded down.
            return (v == null ? "no version stamp, " : "version " + v + ", ")
                + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm") + ", " + (info.Length / 1024) + " KB";
        }
        catch { return "unreadable"; }
    }

    static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    public enum State
    {
        NoXPlane,    // the configured folder has no X-Plane in it
        NotInstalled,
        UpToDate,
        Different,   // different files, same version
        NoBundled,
        Newer,       // Studio's copy is newer than the installed plugin
        Older,       // Studio's copy is older than the installed plugin
    }

    public sealed record Status(State State, string? Installed, string? Bundled, string Text);

    public static Status Check(string? xplaneRoot, string? bundled)
    {
        // Order matters: a missing folder wins over everything, and a missing bundled file is
        // reported even when a plugin is installed; comparison only starts with both files
        // present.
        if (string.IsNullOrWhiteSpace(xplaneRoot) || !Directory.Exists(xplaneRoot))
        {
            return new Status(State.NoXPlane, null, bundled,
                "X-Plane folder not found. Set it in Settings > Folders.");
        }

        var installed = InstalledPath(xplaneRoot);
        var hasInstalled = File.Exists(installed);

        if (bundled is null || !File.Exists(bundled))
        {
            return new Status(State.NoBundled, hasInstalled ? installed : null, null,
                hasInstalled
                    ? "Installed: " + Describe(installed) +
                      ". This Studio build does not include the plugin, so it cannot be compared."
                    : "Not installed, and this Studio build does not include the plugin file.");
        }

        if (!hasInstalled)
        {
            return new Status(State.NotInstalled, null, bundled,
                "Not installed in " + xplaneRoot + ".");
        }

        bool same;
        // Identical bytes mean up to date whatever the stamps say; a hash failure counts as
        // different and falls through to the version comparison.
        try { same = Hash(installed) == Hash(bundled); }
        catch { same = false; }

        if (same)
        {
            return new Status(State.UpToDate, installed, bundled,
                "Installed and up to date (" + Describe(installed) + ").");
        }

        // The argument order makes a positive result mean Studio's copy is newer.
        var cmp = CompareVersions(ReadVersion(bundled), ReadVersion(installed));
        if (cmp is null)
        {
            // Without usable versions on both sides, the later write time wins; if even that
            // fails, the files count as equal, giving Different.
            try { cmp = File.GetLastWriteTimeUtc(bundled).CompareTo(File.GetLastWriteTimeUtc(installed)); }
            catch { cmp = 0; }
        }

        var detail = "Installed: " + Describe(installed) + ". Studio ships " + Describe(bundled) + ".";
        if (cmp > 0)
        {
            return new Status(State.Newer, installed, bundled,
                detail + " Update installs the newer one.");
        }
        if (cmp < 0)
        {
            return new Status(State.Older, installed, bundled,
                detail + " The installed plugin is newer than Studio's, so there is nothing to update.");
        }
        return new Status(State.Different, installed, bundled,
            detail + " Same version but different files; Replace installs Studio's copy.");
    }

    public static string? Install(string xplaneRoot, string? bundled,
        Func<string, bool>? xplaneRunning = null)
    {
        // A caller can inject the running check; the default looks for any process named X-Plane,
        // whichever folder it runs from.
        xplaneRunning ??= XPlaneRunning;
        if (xplaneRunning(xplaneRoot)) return RunningMessage;
        var destination = InstalledPath(xplaneRoot);
        // The staged copy sits beside the destination, so the final move stays within one
        // directory.
        var staged = destination + ".veltevik-new";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Copy then move: a plain File.Copy truncates in place, which an X-Plane that
            // started between the running check and here would turn into a half-written DLL.
            File.Copy(bundled!, staged, overwrite: true);
            File.Move(staged, destination, overwrite: true);
            return null;
        }
        catch (IOException)
        {
            // Any I/O failure is reported as the running message after the staged copy is removed.
            TryDelete(staged);
            return RunningMessage;
        }
        catch (UnauthorizedAccessException ex)
        {
            TryDelete(staged);
            // An access error on a file that cannot be opened exclusively is reported as running;
            // otherwise it is shown as a permission problem.
            return IsLocked(destination)
                ? RunningMessage
                : "No permission to write in the X-Plane folder (" + ex.Message + ").";
        }
    }

    static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    static bool IsLocked(string path)
    {
        if (!File.Exists(path)) return false;
        // Opening with FileShare.None fails while another handle is open, and any exception here
        // counts as locked.
        try { using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); return false; }
        catch { return true; }
    }

    public static bool XPlaneRunning(string xplaneRoot) => XPlaneRunning();

    public static bool IsUnder(string? processPath, string? xplaneRoot)
    {
        if (string.IsNullOrWhiteSpace(processPath) || string.IsNullOrWhiteSpace(xplaneRoot)) return false;
        // A trailing separator is forced so that a root of C:\X-Plane does not match C:\X-Plane
        // 12\...; the comparison ignores case on every system.
        var root = Path.GetFullPath(xplaneRoot).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return Path.GetFullPath(processPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsXPlaneProcessName(string? name)
        => !string.IsNullOrEmpty(name) && name.StartsWith("X-Plane", StringComparison.OrdinalIgnoreCase);

    public static bool XPlaneRunning()
    {
        try
        {
            // A process that exits or refuses access during the scan is skipped; if listing fails
            // altogether, the answer is false.
            return Process.GetProcesses().Any(p =>
            {
                try { return IsXPlaneProcessName(p.ProcessName); }
                catch { return false; }
            });
        }
        catch
        {
            return false;
        }
    }
}
