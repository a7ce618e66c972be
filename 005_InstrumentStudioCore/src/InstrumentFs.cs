using System.IO.Enumeration;

namespace InstrumentStudio.Core;

/// <summary>
/// File access for instruments: a path inside a memory mount (<see cref="MemoryFolders"/>) is
/// read from memory, any other path from disk. Everything that reads an instrument's own files
/// goes through here so a sealed package never has to touch the disk.
/// </summary>
public static class InstrumentFs
{
    public static bool Exists(string path) =>
        MemoryFolders.IsMemory(path) ? MemoryFolders.Read(path) != null : File.Exists(path);

    public static bool DirectoryExists(string path) =>
        MemoryFolders.IsMemory(path) ? MemoryFolders.IsFolder(path) : Directory.Exists(path);

    public static byte[] ReadAllBytes(string path) =>
        MemoryFolders.IsMemory(path) ? Memory(path) : File.ReadAllBytes(path);

    public static string ReadAllText(string path)
    {
        if (!MemoryFolders.IsMemory(path)) return File.ReadAllText(path);
        using var reader = new StreamReader(new MemoryStream(Memory(path), writable: false), detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    public static Stream OpenRead(string path) =>
        MemoryFolders.IsMemory(path) ? new MemoryStream(Memory(path), writable: false) : File.OpenRead(path);

    public static long Length(string path) =>
        MemoryFolders.IsMemory(path) ? Memory(path).LongLength : new FileInfo(path).Length;

    /// <summary>The files under <paramref name="dir"/> whose names match <paramref name="pattern"/> ("*.lua").</summary>
    public static string[] GetFiles(string dir, string pattern, bool recursive)
    {
        var files = MemoryFolders.Files(dir, recursive);
        if (files == null)
            return Directory.GetFiles(dir, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        return files.Where(f => FileSystemName.MatchesSimpleExpression(pattern, Path.GetFileName(f))).ToArray();
    }

    private static byte[] Memory(string path) =>
        MemoryFolders.Read(path) ?? throw new FileNotFoundException("Not in the instrument package", path);
}
