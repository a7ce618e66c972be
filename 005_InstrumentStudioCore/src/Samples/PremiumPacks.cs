using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using InstrumentStudio.Core.Sealing;

namespace InstrumentStudio.Core.Samples;

/// <summary>
/// Identity and funding for premium instruments: sealed .sisx packages.
///
/// A file is premium when it reads as a sealed package. Funding goes to the publisher
/// named in the package's info (store_url), falling back to the catalogue page.
/// </summary>
public static class PremiumPacks
{
    public const string FolderName = "premium";

    /// <summary>Display name in place of the folder name, for instances that have one.</summary>
    public const string Label = "Premium instruments";

    /// <summary>True when the file reads as a sealed package. Never throws.</summary>
    public static bool IsPremium(string? path)
    {
        try { return !string.IsNullOrEmpty(path) && File.Exists(path) && SealedPackage.IsSealed(path); }
        catch { return false; }
    }

    /// <summary>
    /// The publisher's store link from the package's info.xml, HTTPS only. null when
    /// the package names none.
    /// </summary>
    public static string? PublisherStoreUrl(SealedPackage pkg)
    {
        if (!pkg.PlainFiles.TryGetValue("info.xml", out var bytes))
            return null;
        try { return PublisherStoreUrl(System.Text.Encoding.UTF8.GetString(bytes)); }
        catch { return null; }
    }

    public static string? PublisherStoreUrl(string infoXml)
    {
        try
        {
            var doc = XDocument.Parse(infoXml.TrimStart('\uFEFF'),
                LoadOptions.None);
            var node = doc.Descendants().FirstOrDefault(e =>
                (e.Name.LocalName == "store_url" || e.Name.LocalName == "storeUrl" ||
                    e.Name.LocalName == "store"));
            var raw = node?.Value.Trim();
            return Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
                ? uri.ToString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Where a premium pack is bought: its publisher's own store, the catalogue page
    /// when it announces none.
    /// </summary>
    public static string BuyUrl(string? publisherUrl, string? packId)
        => publisherUrl ?? StoreLinks.Pack(packId);

    /// <summary>The buy link for a package file, for a caller with no open package.</summary>
    public static string BuyUrl(string? path)
    {
        try
        {
            var pkg = SealedPackage.Read(path!);
            return BuyUrl(PublisherStoreUrl(pkg), pkg.Header.packageId);
        }
        catch { return StoreLinks.Pack(null); }
    }

    /// <summary>
    /// A shipped premium pack, for the install step: the folder under samples that
    /// holds .sisx files, when any are there to install, else null.
    /// </summary>
    public static string? Shipped(string? samplesRoot)
    {
        if (samplesRoot is null) return null;
        var dir = Path.Combine(samplesRoot, FolderName);
        return Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*.sisx").Any() ? dir : null;
    }

    public static long SizeBytes(string? dir)
        => dir is not null && Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                .Sum(f => new FileInfo(f).Length) : 0;

    public static string SizeText(long bytes) => bytes < 1048576
        ? $"{Math.Max(1L, (bytes + 1023) / 1024)} KB"
        : (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

    /// <summary>
    /// Copy the shipped packs the install folder does not have yet, matched by file
    /// name. Never overwrites an installed pack.
    /// </summary>
    public static int InstallMissing(string shippedDir, string installFolder)
    {
        var target = Path.Combine(installFolder, "Premium");
        var copied = 0;

        foreach (var src in Directory.EnumerateFiles(shippedDir, "*.sisx"))
        {
            var dest = Path.Combine(target, Path.GetFileName(src));
            if (File.Exists(dest)) continue;
            Directory.CreateDirectory(target);
            File.Copy(src, dest);
            copied++;
        }
        return copied;
    }
}
