using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace InstrumentStudio.Core.Samples;

public enum SampleKind { Instrument, Panel }

/// <summary>One sample in the shipped manifest. Key is the stable identity: a name may collide across kinds.</summary>
public sealed class SampleItem
{
    public SampleKind Kind { get; set; }
    public string Key => (Kind == SampleKind.Panel ? "panel:" : "instrument:") + Name.ToLowerInvariant();
    public string Name { get; set; } = "";     // directory name for instruments, file name for panels
    public string Uuid { get; set; } = "";
    public string Version { get; set; } = "";
    public string Hash { get; set; } = "";     // folder hash for instruments, file hash for panels
}

/// <summary>
/// What the app shipped with: read from the bundled manifest, or built from the samples
/// directory when no manifest is there.
/// </summary>
public sealed class SampleManifest
{
    public const string FileName = "samples-manifest.json";

    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// Scan a samples directory. Instruments are directories holding info.xml; panels are *.sispanel.
    /// Ordinal sort: cultural order differs by machine and the manifest is compared byte for byte.
    /// </summary>
    public static SampleManifest Build(string samplesRoot)
    {
        var manifest = new SampleManifest();

        var instrumentsDir = Path.Combine(samplesRoot, "instruments");
        if (Directory.Exists(instrumentsDir))
        {
            foreach (var dir in Directory.GetDirectories(instrumentsDir).OrderBy(x => x, StringComparer.Ordinal))
            {
                var info = Path.Combine(dir, "info.xml");
                if (!File.Exists(info)) continue;
                var xml = File.ReadAllText(info);
                manifest.Items.Add(new SampleItem
                {
                    Kind = SampleKind.Instrument,
                    Name = Path.GetFileName(dir),
                    Uuid = SampleInstaller.Tag(xml, "uuid"),
                    Version = SampleInstaller.Tag(xml, "version"),
                    Hash = SampleHash.Folder(dir),
                });
            }
        }

        var panelsDir = Path.Combine(samplesRoot, "panels");
        if (Directory.Exists(panelsDir))
        {
            foreach (var file in Directory.GetFiles(panelsDir, "*.sispanel").OrderBy(x => x, StringComparer.Ordinal))
            {
                var root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file));
                manifest.Items.Add(new SampleItem
                {
                    Kind = SampleKind.Panel,
                    Name = Path.GetFileName(file),
                    Uuid = root?["uuid"]?.ToString() ?? "",
                    Version = root?["version"]?.ToString() ?? "",
                    Hash = SampleHash.File(file),
                });
            }
        }

        return manifest;
    }

    public static SampleManifest? Load(string samplesRoot)
    {
        var path = Path.Combine(samplesRoot, FileName);
        if (!File.Exists(path))
            return Directory.Exists(samplesRoot) ? Build(samplesRoot) : null;
        return JsonSerializer.Deserialize<SampleManifest>(File.ReadAllText(path), Json);
    }

    public int Format { get; set; } = 1;
    public List<SampleItem> Items { get; set; } = new();
}

/// <summary>SHA-256 over relative POSIX paths and file contents, so a copy on one OS matches the source on any other.</summary>
public static class SampleHash
{
    public static string Folder(string dir)
    {
        var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => (Rel: f[root.Length..].Replace('\\', '/'), Full: f))
            .ToArray();
        Array.Sort(files, (a, b) => string.CompareOrdinal(a.Rel, b.Rel));
        return Combine(files.Select(f => (f.Rel, f.Full)));
    }

    public static string File(string path)
        => Combine(new[] { (System.IO.Path.GetFileName(path), path) });

    static string Combine(IEnumerable<(string Rel, string Full)> files)
    {
        var sb = new StringBuilder();
        foreach (var (rel, full) in files)
        {
            sb.Append(rel).Append('\n');
            sb.Append(Convert.ToHexString(SHA256.HashData(System.IO.File.ReadAllBytes(full))).ToLowerInvariant()).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }
}

/// <summary>
/// The written record of what was installed: each file and its reference hash, across runs.
/// </summary>
public sealed class SampleRecord
{
    public static string DefaultPath() => Path.Combine(SampleInstaller.LocalRoot(), "samples-installed.json");

    public List<InstalledSample> Items { get; set; } = new();

    public static SampleRecord Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new SampleRecord();
            return JsonSerializer.Deserialize<SampleRecord>(File.ReadAllText(path), SampleManifest.Json) ?? new SampleRecord();
        }
        catch { return new SampleRecord(); }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, SampleManifest.Json));
        File.Move(tmp, path, overwrite: true);
    }

    public InstalledSample? Find(string key)
        => Items.FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase));

    public void Put(InstalledSample s)
    {
        Items.RemoveAll(i => string.Equals(i.Key, s.Key, StringComparison.OrdinalIgnoreCase));
        Items.Add(s);
    }
}

public sealed class InstalledSample
{
    public string Key { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string Path { get; set; } = "";
    public string Version { get; set; } = "";
    public string ShippedHash { get; set; } = "";
    public string InstalledHash { get; set; } = "";
    public string? DeclinedHash { get; set; }
    public DateTime InstalledUtc { get; set; }
}
