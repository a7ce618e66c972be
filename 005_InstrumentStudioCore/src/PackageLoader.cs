using System.IO.Compression;
using System.Xml.Linq;

namespace InstrumentStudio.Core;

/// <summary>
/// Normalises any panel source - an open folder, a plain zip, a packed .sisx, or a
/// sealed .sisx - into one directory with info.xml + logic.lua at its root, extracting to
/// a local cache. Everything downstream (loader, runtime, FS) only ever sees a folder.
/// </summary>
public static class PackageLoader
{
    /// <summary>Turn a panel into a folder the runtime can open, unsealing if needed.
    ///
    /// A sealed package opens from memory, which is how a packaged panel's seal gets checked -
    /// bytes from memory, on the way in. Any other archive is extracted into a fresh cache
    /// folder.</summary>
    public static string Open(string source)
    {
        if (MemoryFolders.IsMemory(source))
        {
            return Path.GetFullPath(source);
        }

        if (Directory.Exists(source))
        {
            return Path.GetFullPath(source);
        }

        string ext = Path.GetExtension(source).ToLowerInvariant();
        if (ext == ".sisx" && File.Exists(source) && Sealing.SealedPackage.IsSealed(source))
        {
            return MemoryFolders.Mount(Sealing.SealedOpen.Decrypt(source), source);
        }

        if (ext == ".siff" || ext == ".zip" || ext == ".sisx")
        {
            string dest = FreshFolder(LocalCache.UnpackFolder(source));
            ZipFile.ExtractToDirectory(source, dest, true);
            string root = dest;
            if (!File.Exists(Path.Combine(dest, "info.xml")))
            {
                string[] sub = Directory.GetDirectories(dest);
                if (sub.Length == 1 && File.Exists(Path.Combine(sub[0], "info.xml")))
                {
                    root = sub[0];
                }
            }

            // A closed package needs its logic turned back into plaintext before anything runs it.
            // The unpack folder is a disposable cache, never the source, so writing plaintext
            // into it leaves the package on disk as it was.
            if (ClosedPacker.IsClosed(root))
            {
                ClosedPacker.Unpack(root);
            }

            return root;
        }

        throw new FileNotFoundException("Not an instrument package", source);
    }

    /// <summary>A folder with nothing stale in it. Used as a zip is about to extract into it;
    /// a cache "mostly works" here, which is how a resource gets built against last version's
    /// key and fails the next load.</summary>
    private static string FreshFolder(string dest)
    {
        try
        {
            if (Directory.Exists(dest))
            {
                Directory.Delete(dest, true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Still in use; extract beside it instead.
            dest += "-" + Guid.NewGuid().ToString("N")[..8];
        }

        Directory.CreateDirectory(dest);
        return dest;
    }

    /// <summary>Open a package and say what is open. A failure to open is reported with a
    /// description of why, instead of failing somewhere later.</summary>
    public static string OpenOrExplain(string source)
    {
        try
        {
            return Open(source);
        }
        catch (Exception ex)
        {
            throw new InvalidDataException(Sealing.OpenErrors.Describe(source, ex), ex);
        }
    }

    public static InstrumentInfo ReadInfo(string root)
    {
        string path = Path.Combine(root, "info.xml");
        XDocument doc;

        using (Stream stream = InstrumentFs.OpenRead(path))
        {
            doc = XDocument.Load(stream);
        }

        XElement r = doc.Root ?? throw new InvalidDataException("info.xml missing root");
        string Field(string name, string fallback = "") => Text(r, name) ?? fallback;

        int pw = Int(r, 400, "preferred_width", "preferredWidth", "pref_width", "prefWidth", "width");
        int ph = Int(r, 400, "preferred_height", "preferredHeight", "pref_height", "prefHeight", "height");

        // One setting, two answers: data_nav is read first, data_cycle when it is absent.
        bool? cycle = Bool(r, "data_nav", "dataNav") ?? Bool(r, "data_cycle", "dataCycle");

        InstrumentInfo info = new()
        {
            Uuid = Field("uuid"),
            Aircraft = Field("aircraft"),
            Type = Field("type", Field("name")),
            Author = Field("author"),
            Description = Field("description"),
            HelpUrl = Text(r, "helpUrl"),
            Version = int.TryParse(Field("version", "1"), out int v) ? v : 1,
            PrefWidth = pw,
            PrefHeight = ph,
            CompatibleXpl = !string.Equals(Field("compatibleXPL", Field("compatible_xplane", "true")), "false", StringComparison.OrdinalIgnoreCase),
            RootPath = root,
            SupersededBy = Library.Superseded.Clean(Field("superseded_by", Field("supersededBy")), Field("uuid")),
            SupersededNote = Field("superseded_note", Field("supersededNote")),
            DataNav = cycle,
            DataCycle = cycle,

            // What the panel says it needs.
            DataMap = Bool(r, "data_map", "dataMap"),
            DataObstacles = Bool(r, "data_obstacles", "dataObstacles"),
            DataTerrain = Bool(r, "data_terrain", "dataTerrain"),
            DataUuid = Library.Superseded.Clean(Field("data_uuid", Field("dataUuid")), Field("uuid")),

            DataProduct = Aviation.DataProducts.Clean(Field("data_product", Field("dataProduct"))),
        };

        // What the panel declares, noted against the data that runs beside it.
        Aviation.DataPack.Note(info);
        return info;
    }

    /// <summary>A declared need, or null when the header says nothing either way.</summary>
    private static bool? Bool(XElement root, params string[] names)
    {
        foreach (string n in names)
        {
            string? value = Text(root, n);
            if (value is null)
            {
                continue;
            }

            if (bool.TryParse(value, out bool flag))
            {
                return flag;
            }

            if (value == "1")
            {
                return true;
            }

            if (value == "0")
            {
                return false;
            }
        }

        return null;
    }

    private static int Int(XElement root, int fallback, params string[] names)
    {
        foreach (string n in names)
        {
            if (int.TryParse(Text(root, n), out int value) && value > 0)
            {
                return value;
            }
        }

        return fallback;
    }

    private static string? Text(XElement root, string name)
    {
        foreach (XElement e in root.DescendantsAndSelf())
        {
            if (e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(e.Value))
            {
                return e.Value.Trim();
            }
        }

        foreach (XAttribute a in root.DescendantsAndSelf().Attributes())
        {
            if (a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(a.Value))
            {
                return a.Value.Trim();
            }
        }

        return null;
    }
}
