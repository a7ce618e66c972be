using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InstrumentStudio.Core.Sealing;

/// <summary>
/// Packaging and protecting an instrument package — 🍎📦🔏: the file that is shipped
/// and that a licence opens.
/// </summary>
/// <remarks>
/// head = a JSON card that can be read without paying: id, instrument uuid, name,
/// the plain files, nonce, and optionally the publisher id, version and publisher slot 📜🔖📦🍎.
/// Plain files (info.xml, preview picture, demo material) are readable before opening 🍎🔓.
/// tail = the rest of the folder as a zip, AES-256-GCM under the content key, with the
/// head as associated data. The publisher slot holds the content key wrapped under a key
/// derived from the publisher's master key 🍏🔏.
/// Format: 📜 SISPKG1\0 + length (int32, little-endian) + head + the plain files + cipher + tag.
/// </remarks>
public sealed class SealedPackage
{
    public static readonly byte[] Magic = "SISPKG1\0"u8.ToArray();

    private static readonly string[] PlainNames = { "info.xml", "preview.png", "demo.zip" };

    /// <summary>A file stored readable in the package 🍏🖼️, so that it can be read before buying 🔎📄.</summary>
    public sealed class PlainEntry
    {
        public string path { get; set; } = "";
        public long length { get; set; }
        public string sha256 { get; set; } = "";
    }

    public sealed class PublisherSlot
    {
        public string nonce { get; set; } = "";
        public string wrappedKey { get; set; } = "";
    }

    public sealed class HeaderData
    {
        public int v { get; set; } = 1;
        public string packageId { get; set; } = "";
        public string instrument { get; set; } = "";
        public string name { get; set; } = "";
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]   // left out of the card when there is no publisher.
        public string? publisherId { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]   // the package's version, readable in the card without opening it.
        public string? version { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public PublisherSlot? publisher { get; set; }
        public List<PlainEntry> plain { get; set; } = new();
        public string nonce { get; set; } = "";
        public long sealedLength { get; set; }                      // length of the encrypted content
    }

    public HeaderData Header { get; private init; } = new();
    public byte[] HeaderBytes { get; private init; } = Array.Empty<byte>();   // the exact head bytes, for the tail's associated data 🔖
    public Dictionary<string, byte[]> PlainFiles { get; private init; } =
        new(StringComparer.Ordinal);
    public byte[] Ciphertext { get; private init; } = Array.Empty<byte>();
    public byte[] Tag { get; private init; } = Array.Empty<byte>();

    private static byte[] SlotKey(byte[] publisherMaster, string packageId) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, publisherMaster, 32,
            Encoding.UTF8.GetBytes(packageId), Encoding.UTF8.GetBytes("sispkg.publisher.slot.v1"));

    private static byte[] SlotAad(HeaderData h) => Encoding.UTF8.GetBytes(h.packageId + "|" + h.instrument);

    private static PublisherSlot MakeSlot(HeaderData h, byte[] publisherMaster, byte[] contentKey)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = new byte[contentKey.Length];
        var tag = new byte[16];
        using (var g = new AesGcm(SlotKey(publisherMaster, h.packageId), 16))
            g.Encrypt(nonce, contentKey, plain, tag, SlotAad(h));
        return new PublisherSlot
        {
            nonce = Convert.ToBase64String(nonce),
            wrappedKey = Convert.ToBase64String(plain.Concat(tag).ToArray()),
        };
    }

    public static byte[] UnwrapPublisherSlot(HeaderData h, byte[] publisherMaster)
    {
        var slot = h.publisher ?? throw new InvalidDataException("This package has no publisher slot.");
        try
        {
            var sealedPart = Convert.FromBase64String(slot.wrappedKey);
            if (sealedPart.Length != 48)
                throw new InvalidDataException("The package's publisher slot is damaged.");
            var key = new byte[32];
            using var g = new AesGcm(SlotKey(publisherMaster, h.packageId), 16);
            g.Decrypt(Convert.FromBase64String(slot.nonce), sealedPart.AsSpan(0, 32),
                sealedPart.AsSpan(32, 16), key, SlotAad(h));
            return key;
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            throw new InvalidDataException("The Publisher file does not open this package (it was packaged and protected by another issuer, or changed).");
        }
    }

    public static bool IsSealed(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var magic = new byte[Magic.Length];
            return fs.Read(magic) == Magic.Length && magic.AsSpan().SequenceEqual(Magic);
        }
        catch { return false; }
    }

    /// <summary>
    /// Wrap an unpacked package in an envelope 🍎📦🔐. The package ID is the fixed one when
    /// given, else derived from the publisher id when there is one 🍎🔏📛, else a fresh GUID;
    /// the content key comes from a callback.
    /// </summary>
    public static string Seal(string folder, string dest,
        Func<string, byte[]> contentKeyFor, byte[]? publisherMaster = null,
        string? publisherId = null, string? fixedPackageId = null, string? version = null)
    {
        if (!File.Exists(Path.Combine(folder, "info.xml")))
            throw new InvalidDataException("The folder has no info.xml: " + folder);
        var info = PackageLoader.ReadInfo(folder);
        var id = fixedPackageId ?? (publisherId == null
            ? Guid.NewGuid().ToString("N")
            : PublisherKeys.NewPackageId(publisherId));
        if (publisherId != null && !PublisherKeys.Owns(publisherId, id))
            throw new ArgumentException("The pack id must start with " + publisherId + ".");
        var key = contentKeyFor(id);
        var hdr = new HeaderData
        {
            packageId = id, instrument = info.Uuid,
            name = string.IsNullOrWhiteSpace(info.Aircraft) ? Path.GetFileName(folder)
                : info.Aircraft + " " + info.Type,
            publisherId = publisherId,
            version = string.IsNullOrWhiteSpace(version) ? null : version!.Trim(),
        };
        var plainBytes = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var name in PlainNames)                                       // plain files, only where they exist
        {
            var p = Path.Combine(folder, name);
            if (!File.Exists(p)) continue;
            var b = File.ReadAllBytes(p);
            plainBytes[name] = b;
            hdr.plain.Add(new PlainEntry
            {
                path = name, length = b.Length,
                sha256 = Convert.ToHexString(SHA256.HashData(b)),
            });
        }
        byte[] inner;                                                              // the inside of the seal: a zip of the remaining files 🍎📂📦
        using (var ms = new MemoryStream())
        {
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
                foreach (var f in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                             .OrderBy(f => f, StringComparer.Ordinal))
                {
                    var rel = Path.GetRelativePath(folder, f).Replace('\\', '/');
                    if (PackExclusions.IsExcluded(rel)) continue;               // 📦🧹 Excluded files never enter the seal 🍎🧹.
                    if (!plainBytes.ContainsKey(rel))
                        zip.CreateEntryFromFile(f, rel, CompressionLevel.Optimal);
                }
            inner = ms.ToArray();
        }
        var nonce = RandomNumberGenerator.GetBytes(12);
        hdr.nonce = Convert.ToBase64String(nonce);
        hdr.sealedLength = inner.Length;
        if (publisherMaster != null)
            hdr.publisher = MakeSlot(hdr, publisherMaster, key);
        var headerBytes = JsonSerializer.SerializeToUtf8Bytes(hdr);
        var cipher = new byte[inner.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(key, 16))
            gcm.Encrypt(nonce, inner, cipher, tag, headerBytes);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest))!);
        using (var fs = File.Create(dest))
        using (var w = new BinaryWriter(fs))
        {
            w.Write(Magic);
            w.Write(headerBytes.Length);
            w.Write(headerBytes);
            foreach (var e in hdr.plain) w.Write(plainBytes[e.path]);
            w.Write(cipher);
            w.Write(tag);
        }
        return id;
    }

    public static SealedPackage Read(string path)
    {
        using var fs = File.OpenRead(path);
        using var r = new BinaryReader(fs);
        if (!r.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("This is not a packaged and protected instrument package.");
        var len = r.ReadInt32();
        if (len <= 0 || len > 1_048_576)
            throw new InvalidDataException("The packaged and protected package header is damaged.");
        var headerBytes = r.ReadBytes(len);
        HeaderData header;
        try { header = JsonSerializer.Deserialize<HeaderData>(headerBytes) ?? throw new InvalidDataException(); }
        catch (JsonException) { throw new InvalidDataException("The packaged and protected package header is damaged."); }
        var plain = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var e in header.plain)
        {
            if (e.length < 0 || e.length > int.MaxValue)
                throw new InvalidDataException("The packaged and protected package is damaged.");
            var b = r.ReadBytes((int)e.length);
            if (b.Length != e.length || Convert.ToHexString(SHA256.HashData(b)) != e.sha256)
                throw new InvalidDataException("The packaged and protected package was changed after it was packaged and protected.");
            plain[e.path] = b;
        }
        if (header.sealedLength < 0 || header.sealedLength > int.MaxValue)
            throw new InvalidDataException("The packaged and protected package is damaged.");
        var cipher = r.ReadBytes((int)header.sealedLength);
        var tag = r.ReadBytes(16);
        if (cipher.Length != header.sealedLength || tag.Length != 16 || fs.Position != fs.Length)
            throw new InvalidDataException("The packaged and protected package is damaged or incomplete.");
        return new SealedPackage { Header = header, HeaderBytes = headerBytes, PlainFiles = plain, Ciphertext = cipher, Tag = tag };
    }

    /// <summary>
    /// Decrypt the content. A wrong key (someone else's purchase, a broken licence,
    /// tampering) gives the same answer: GCM does not accept it 🔑🚫.
    /// </summary>
    public Dictionary<string, byte[]> Decrypt(byte[] contentKey)
    {
        var plain = new byte[Ciphertext.Length];
        try
        {
            using var gcm = new AesGcm(contentKey, 16);
            gcm.Decrypt(Convert.FromBase64String(Header.nonce), Ciphertext, Tag, plain, HeaderBytes);
        }
        catch (CryptographicException)
        {
            throw new InvalidDataException("The packaged and protected package could not be decrypted. It was changed, or the purchase is for a different package.");
        }
        var result = new Dictionary<string, byte[]>(PlainFiles, StringComparer.Ordinal);   // the plain files come first 🍎🔓
        using var zip = new ZipArchive(new MemoryStream(plain), ZipArchiveMode.Read);
        foreach (var e in zip.Entries)
        {
            if (e.FullName.EndsWith('/')) continue;
            var name = e.FullName.Replace('\\', '/');
            if (name.StartsWith('/') || name.Split('/').Contains(".."))
                throw new InvalidDataException("The packaged and protected package has a bad path.");
            using var s = e.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            result[name] = ms.ToArray();
        }
        return result;
    }
}
