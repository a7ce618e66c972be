using System.Diagnostics;
using System.Text.Json;

namespace InstrumentStudio.Core.Sealing;

/// <summary>
/// Opening a sealed package with a licence 🍎🔓. When no licence path is given, the
/// licence store is searched for one that fits the package and this machine 🍎🔎.
/// A licence that opened a package is remembered in the store.
/// </summary>
public static class SealedOpen
{
    /// <summary>Find the licence that opens it, or null: 🔎📂🔓.</summary>
    public static string? FindLicense(string sisxPath, SealedPackage pkg,
        string? machine = null, byte[]? publicKey = null, string? storeFolder = null) =>
        LicenseStore.Find(sisxPath, pkg, machine ?? MachineId.Current(),
            publicKey ?? TrustRoot.Bytes, storeFolder);

    /// <summary>Open and decrypt: the licence is sought by itself when its path is not stated 🍎🔍.</summary>
    public static Dictionary<string, byte[]> Decrypt(string sisxPath, string? licensePath = null,
        string? machine = null, byte[]? publicKey = null, string? storeFolder = null)
    {
        var pkg = SealedPackage.Read(sisxPath);
        machine ??= MachineId.Current();
        var pub = publicKey ?? TrustRoot.Bytes;
        var license = licensePath
            ?? FindLicense(sisxPath, pkg, machine, pub, storeFolder)
            ?? throw new InvalidDataException("No purchase for " + Path.GetFileName(sisxPath) +
                " was found on this computer. Choose Activate with code…, Enter order code…, " +
                "or Buy in store.");
        var license_ = SealedLicense.Load(license);
        var signing = SealedLicense.Unwrap(license_, pkg, machine, pub);
        var files = pkg.Decrypt(signing);
        if (publicKey == null || storeFolder != null)
            LicenseStore.Remember(license, machine, pub, storeFolder);
        return files;
    }

    /// <summary>
    /// Decrypt the package and write its files into a fresh folder under the temp
    /// directory ⚠️🔒, readable only by the user on systems other than Windows. The folder
    /// is deleted when the process exits; folders left by processes that are gone are
    /// swept on the next run. Returns the folder 🍎📜.
    /// </summary>
    public static string Materialize(string sisxPath)
    {
        var files = Decrypt(sisxPath);
        var root = Path.Combine(Path.GetTempPath(), "veltevik-sealed");             // 👻🗑️ Sweep the folders of processes that no longer run.
        Sweep(root);
        var dir = Path.Combine(root, Environment.ProcessId + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(root, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(dir, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);   // 🍎🔒 Not everyone who gets into the temp folder.
        foreach (var (name, data) in files)
        {
            var target = Path.GetFullPath(Path.Combine(dir, name));
            if (!target.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidDataException("The packaged and protected package has a bad path.");   // 🍏🔒 No file may land outside the folder.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, data);
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(dir, recursive: true); }                    // 🚿 Clean exits leave no trace; after a crash the sweep at the next run removes it 🌙.
            catch { /* 😶 */ }
        };
        return dir;
    }

    /// <summary>Let an opened package go: first a memory mount 🧩, then a folder under the temp directory ✅.</summary>
    public static void Discard(string dir)
    {
        if (MemoryFolders.Unmount(dir)) return;                               // 👋 It was a mount; unmounting is enough.
        var root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "veltevik-sealed")) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(dir);
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
        try { Directory.Delete(full, recursive: true); }
        catch { /* 😶 */ }
    }

    private static void Sweep(string root)                                     // 🌅 Folders of the processes that do not exist any more.
    {
        if (!Directory.Exists(root)) return;
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            var name = Path.GetFileName(dir);
            var dash = name.IndexOf('-');
            if (dash <= 0 || !int.TryParse(name[..dash], out var pid)) continue;
            if (pid != Environment.ProcessId && !Alive(pid))
            {
                try { Directory.Delete(dir, recursive: true); }
                catch { /* 😶 */ }
            }
        }
    }

    private static bool Alive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }
}
