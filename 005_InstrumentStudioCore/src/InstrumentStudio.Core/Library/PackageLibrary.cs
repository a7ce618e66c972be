/*
 * Makes sure a package file ends up under one of the watched library roots. If some root already
 * contains the file, Place returns its path and nothing is created or copied. Otherwise it creates
 * the install folder and appends it to the caller's roots list when no root covers it. It then
 * copies the file there unless an identical same-named copy already exists. Path comparisons use
 * full paths, ignore case and ignore trailing separators.
 */
namespace InstrumentStudio.Core.Library;

using System.Security.Cryptography;

/// <summary>
/// Putting a .sinst or .zip somewhere the studio does not watch is fine: the file is still copied, under a new
/// name if need be, into a folder that the app watches and registers. A copy already inside the watched set is
/// left untouched; it is never moved.
/// </summary>
public static class PackageLibrary
{
    /// <summary>
    /// AddedRoot is true only when Place appended installFolder to the roots list, which the caller
    /// mutated in place and may need to persist.
    /// </summary>
    public readonly record struct Placement(string Path, bool AddedRoot);

    public static Placement Place(string packagePath, List<string> roots, string installFolder)
    {
        string path = Path.GetFullPath(packagePath);
        if (roots.Any(r => IsInside(path, r))) return new Placement(path, false);

        string folder = Path.GetFullPath(installFolder);
        Directory.CreateDirectory(folder);
        bool added = false;
        // A folder equal to a root or nested inside one already counts as watched, so no duplicate
        // root is added.
        if (!roots.Any(r => IsInside(folder, r) || Same(folder, r)))
        {
            roots.Add(folder);
            added = true;
        }
        // GetDirectoryName returns null for a root path; the "" that replaces it makes Same return
        // false, so the copy path is taken.
        if (Same(Path.GetDirectoryName(path) ?? "", folder)) return new Placement(path, added);

        string name = Path.GetFileName(path);
        string destinationPath = Path.Combine(folder, name);
        // An existing same-named file with equal length and SHA-256 is reused, so placing the same
        // package twice does not produce a "(2)" copy.
        if (File.Exists(destinationPath) && SameBytes(destinationPath, path)) return new Placement(destinationPath, added);
        return new Placement(CopyUnique(path, folder), added);
    }

    static bool SameBytes(string first, string second)
    {
        // Sizes are compared first, so differently sized files are rejected without hashing.
        if (new FileInfo(first).Length != new FileInfo(second).Length) return false;
        using var firstStream = File.OpenRead(first);
        using var secondStream = File.OpenRead(second);
        return SHA256.HashData(firstStream).AsSpan().SequenceEqual(SHA256.HashData(secondStream));
    }

    static string CopyUnique(string source, string folder)
    {
        string stem = Path.GetFileNameWithoutExtension(source), extension = Path.GetExtension(source);
        string destination = Path.Combine(folder, stem + extension);
        // Numbering starts at 2: if "kit.sinst" is taken the copy becomes "kit (2).sinst", then
        // "kit (3).sinst". A directory with that name also counts as taken.
        for (int k = 2; File.Exists(destination) || Directory.Exists(destination); k++)
            destination = Path.Combine(folder, $"{stem} ({k}){extension}");
        File.Copy(source, destination);
        return destination;
    }

    /// <summary>
    /// Any exception from GetFullPath, such as for an empty string, makes the paths count as
    /// different.
    /// </summary>
    static bool Same(string a, string b)
    {
        try
        { return string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                               Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    public static bool IsInside(string path, string folder)
    {
        try
        {
            string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string file = Path.GetFullPath(path);
            // Appending the separator stops "C:\Lib2\a.sinst" from counting as inside "C:\Lib",
            // while the folder itself still counts as inside.
            return Same(file, full) || file.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        { return false; }
    }
}
