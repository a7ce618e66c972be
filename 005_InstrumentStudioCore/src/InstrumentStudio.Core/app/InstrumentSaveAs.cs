using System;
using System.IO;
using System.Text.RegularExpressions;

namespace InstrumentStudio.Core.App;

/// <summary>
/// "Save As" for My Instruments: copy the loaded instrument into a new folder that Studio
/// treats as a new, distinct instrument. The original is never touched.
///
/// What makes Studio treat the copy as new nobody must hand-edit: the copy gets its OWN
/// `&lt;uuid&gt;` in its info.xml. Everything else comes along as a file, so sound, custom
/// knobs and every other asset keep working in the new folder unchanged.
/// </summary>
public static class InstrumentSaveAs
{
    /// <summary>Said when the loaded instrument cannot be copied (a .sisx package).</summary>
    public const string SealedReason = "Packaged and protected instruments can't be copied. Open the source folder to use Save As.";

    /// <summary>
    /// Save As needs an instrument folder. A .sisx package cannot be copied, so the menu says
    /// so instead of failing at the first read.
    /// </summary>
    public static bool CanSaveAs(string? loadedPath)
        => !string.IsNullOrWhiteSpace(loadedPath) && !IsSealedPath(loadedPath!);

    /// <summary>True for a packaged instrument, which never becomes a folder Studio owns.</summary>
    public static bool IsSealedPath(string path)
        => Path.GetExtension(path).Equals(".sisx", StringComparison.OrdinalIgnoreCase);

    public static string NewUuid() => Guid.NewGuid().ToString("D").ToLowerInvariant();

    /// <summary>
    /// The new instrument's info.xml, with <paramref name="uuid"/> in the `&lt;uuid&gt;` metadata
    /// element. An existing element is replaced; otherwise it is added just inside the end of
    /// the document root.
    /// </summary>
    public static string SetUuid(string xml, string uuid)
    {
        var uuidTag = new Regex(@"<uuid>\s*[^<]*\s*</uuid>", RegexOptions.IgnoreCase);
        if (uuidTag.IsMatch(xml)) return uuidTag.Replace(xml, "<uuid>" + uuid + "</uuid>", 1);

        var close = xml.LastIndexOf("</", StringComparison.Ordinal);
        if (close < 0) throw new InvalidDataException("info.xml has no root element.");
        return xml.Insert(close, "<uuid>" + uuid + "</uuid> ");
    }

    /// <summary>
    /// Entries Studio never copies: the .git folder, pending persistence files and the
    /// stored property values.
    /// </summary>
    public static bool Skip(string name)
        => name.Equals(".git", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith(".veltevik-persist", StringComparison.OrdinalIgnoreCase)
        || name.Equals(".veltevik-props.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Copies <paramref name="sourceFolder"/> into <paramref name="parentFolder"/>\&lt;uuid&gt;
    /// with a new &lt;uuid&gt; written into its info.xml, and returns the new folder. The source
    /// is only read. May throw on a bad source or destination; a failed copy removes what it made.
    /// </summary>
    public static string Copy(string sourceFolder, string parentFolder, string? uuid = null)
    {
        uuid ??= NewUuid();
        if (!Guid.TryParse(uuid, out _)) throw new ArgumentException("Not a UUID: " + uuid);
        uuid = uuid.ToLowerInvariant();

        var source = Path.GetFullPath(sourceFolder).TrimEnd('\\', '/');
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException("Instrument folder not found: " + source);
        if (!File.Exists(Path.Combine(source, "info.xml"))) throw new InvalidOperationException("The instrument folder has no info.xml.");

        var destination = Path.Combine(Path.GetFullPath(parentFolder), uuid);
        if (Directory.Exists(destination) || File.Exists(destination)) throw new IOException("That folder already exists: " + destination);
        if ((destination.TrimEnd('\\', '/') + Path.DirectorySeparatorChar).StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose a folder outside the instrument folder.");

        Directory.CreateDirectory(parentFolder);
        try
        {
            CopyDir(source, destination);
            var info = Path.Combine(destination, "info.xml");
            File.WriteAllText(info, SetUuid(File.ReadAllText(info), uuid));
        }
        catch
        {
            try { if (Directory.Exists(destination)) Directory.Delete(destination, true); } catch { }
            throw;
        }

        return destination;
    }

    static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from))
        {
            var name = Path.GetFileName(file);
            if (!Skip(name)) File.Copy(file, Path.Combine(to, name));
        }
        foreach (var dir in Directory.EnumerateDirectories(from))
        {
            var name = Path.GetFileName(dir);
            if (!Skip(name)) CopyDir(dir, Path.Combine(to, name));
        }
    }
}
