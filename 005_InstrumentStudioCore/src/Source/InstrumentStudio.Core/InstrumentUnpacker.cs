using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace InstrumentStudio.Core;

/// <summary>What Inspect found in a package and where it would go.</summary>
public sealed class UnpackPlan
{
    public string ZipPath { get; init; } = "";
    public string TargetRoot { get; init; } = "";
    public string FolderName { get; init; } = "";
    public string Uuid { get; init; } = "";
    public string Type { get; init; } = "";
    public bool FolderTaken { get; init; }
    public bool UuidTaken { get; init; }
    public string KeepBothFolderName { get; init; } = "";

    public bool Conflict => FolderTaken || UuidTaken;
}

/// <summary>
/// Unpack/install of a .zip or .siff package into the library. The zip member bytes are usable as-is.
/// .sisx is refused.
/// </summary>
public static class InstrumentUnpacker
{
    public const string TempPrefix = ".veltevik-unpack-";

    /// True for an existing .zip or .siff file that opens as a zip archive.
    public static bool CanUnpack(string path) =>
        !string.IsNullOrWhiteSpace(path) && File.Exists(path) &&
        (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
         path.EndsWith(".siff", StringComparison.OrdinalIgnoreCase)) && IsZip(path);

    private static bool IsZip(string path)
    {
        try { using var z = System.IO.Compression.ZipFile.OpenRead(path); return true; }
        catch { return false; }
    }

    public static UnpackPlan Inspect(string zipPath, string targetRoot, IEnumerable<string> libraryUuids)
    {
        if (zipPath.EndsWith(".sisx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Packaged and protected .sisx packages cannot be unpacked.");

        using var z = System.IO.Compression.ZipFile.OpenRead(zipPath);
        var (_, info) = FindInfo(z);
        var info_xml = LoadXml(info);
        string uuid = Field(info_xml, "uuid");
        string type = Field(info_xml, "type") is { Length: > 0 } t ? t : Field(info_xml, "name");

        string folder = CleanName(Path.GetFileNameWithoutExtension(zipPath));
        if (folder.Length == 0) folder = CleanName(type);
        if (folder.Length == 0) folder = "Instrument";

        bool uuidTaken = uuid.Length > 0 &&
            libraryUuids.Any(u => string.Equals(u?.Trim(), uuid, StringComparison.OrdinalIgnoreCase));

        return new UnpackPlan
        {
            ZipPath = zipPath,
            TargetRoot = targetRoot,
            FolderName = folder,
            Uuid = uuid,
            Type = type,
            FolderTaken = Exists(Path.Combine(targetRoot, folder)),
            UuidTaken = uuidTaken,
            KeepBothFolderName = NextFreeName(targetRoot, folder),
        };
    }

    /// Anything at this path at all, directory or single file. Directory.Exists alone would let a
    /// lone logic.lua sitting in the root be Move() onto and then overwritten.
    private static bool Exists(string p) => Directory.Exists(p) || File.Exists(p);

    /// Name (2), (3), ... for unpack-to-install on conflict. Always a free folder name.
    public static string NextFreeName(string root, string name)
    {
        for (int n = 2; ; n++)
        {
            string candidate = $"{name} ({n})";
            if (!Exists(Path.Combine(root, candidate))) return candidate;
        }
    }

    /// A folder-safe version of a name: invalid and control characters become _, case intact.
    public static string CleanName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var bad = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
        string s = new string(name.Select(c => bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim()
            .TrimEnd('.', ' ');
        return s is "." or ".." ? "" : s;
    }

    /// Copies the package out into plan.FolderName under the target. On a conflict it refuses
    /// unless keepBoth is set; then it installs under KeepBothFolderName and stamps a fresh uuid,
    /// leaving the rest of info.xml as it was. The new id is injected (default Guid.NewGuid).
    public static string Unpack(UnpackPlan plan, bool keepBoth, Func<string>? newUuid = null)
    {
        if (plan.Conflict && !keepBoth)
            throw new InvalidOperationException("An instrument with this folder name or uuid already exists. Choose Keep both or Cancel.");

        string name = plan.Conflict ? plan.KeepBothFolderName : plan.FolderName;
        string dest = Path.Combine(plan.TargetRoot, name);
        if (Exists(dest))
            throw new IOException(name + " already exists in " + plan.TargetRoot + ". Nothing was changed.");

        Directory.CreateDirectory(plan.TargetRoot);
        string temp = Path.Combine(plan.TargetRoot, TempPrefix + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            ExtractSafely(plan.ZipPath, temp);
            // The package root is where info.xml sits, whatever the zip nests above it.
            if (!File.Exists(Path.Combine(temp, "logic.lua"))) throw new InvalidDataException("The package has no logic.lua next to info.xml.");
            if (!File.Exists(Path.Combine(temp, "info.xml"))) throw new InvalidDataException("The package has no info.xml.");

            if (plan.Conflict)
                SetUuid(Path.Combine(temp, "info.xml"), (newUuid ?? (() => Guid.NewGuid().ToString())).Invoke());

            Directory.Move(temp, dest);
            return dest;
        }
        catch
        {
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
            throw;
        }
    }

    /// Extracts the package root into dest, refusing any entry that would land outside it (zip-slip).
    public static void ExtractSafely(string zipPath, string dest)
    {
        using var z = System.IO.Compression.ZipFile.OpenRead(zipPath);
        var (root, _) = FindInfo(z);
        string absDest = Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var entries = new List<(System.IO.Compression.ZipArchiveEntry Entry, string Target)>();
        foreach (var e in z.Entries)
        {
            string rel = e.FullName.Replace('\\', '/');
            if (!rel.StartsWith(root, StringComparison.Ordinal)) continue;
            rel = rel[root.Length..];
            if (rel.Length == 0) continue;
            if (rel.StartsWith('/') || rel.Contains(':') || rel.Split('/').Any(s => s == ".."))
                throw new InvalidDataException("Unsafe path in package: " + e.FullName);
            string target = Path.GetFullPath(Path.Combine(absDest, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!target.StartsWith(absDest, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Unsafe path in package: " + e.FullName);
            entries.Add((e, target));
        }
        Directory.CreateDirectory(absDest);   // an empty package still lands a real, empty folder
        foreach (var (e, target) in entries)
        {
            if (e.FullName.EndsWith('/') || e.FullName.EndsWith('\\'))
                Directory.CreateDirectory(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                e.ExtractToFile(target, false);
            }
        }
    }

    private static (string Root, System.IO.Compression.ZipArchiveEntry Info) FindInfo(System.IO.Compression.ZipArchive zip)
    {
        var info = zip.Entries.Where(e => e.Name.Equals("info.xml", StringComparison.OrdinalIgnoreCase))
                              .OrderBy(e => e.FullName.Count(c => c == '/' || c == '\\'))
                              .FirstOrDefault()
                   ?? throw new InvalidDataException("The package has no info.xml.");
        string f = info.FullName.Replace('\\', '/');
        string root = f[..^info.Name.Length];
        return (root, info);
    }

    private static XDocument LoadXml(System.IO.Compression.ZipArchiveEntry e)
    {
        using var s = e.Open();
        return XDocument.Load(s);
    }

    private static string Field(XDocument d, string name) =>
        d.Root?.Elements().FirstOrDefault(x => x.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?.Value.Trim() ?? "";

    /// Updates only the uuid, everything else stays untouched.
    public static void SetUuid(string infoXml, string uuid)
    {
        string text = File.ReadAllText(infoXml);
        var re = new Regex("(<uuid\\s*>)(.*?)(</uuid\\s*>)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (re.IsMatch(text))
        {
            text = re.Replace(text, m => m.Groups[1].Value + uuid + m.Groups[3].Value, 1);
        }
        else
        {
            // No uuid element at all: add one rather than refusing a legal package. Nothing else moves.
            var d = XDocument.Parse(text);
            d.Root!.AddFirst(new XElement("uuid", uuid));
            text = d.Declaration is null ? d.ToString() : d.Declaration + Environment.NewLine + d;
        }
        File.WriteAllText(infoXml, text);
    }
}
