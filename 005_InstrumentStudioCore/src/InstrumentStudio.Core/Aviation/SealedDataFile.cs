/*
 * Builds and reads sealed data pack files. Write encrypts each source file with AES-GCM under one
 * random 32-byte key and streams the ciphertexts and tags into a ".part" file while hashing them.
 * It then appends the JSON header, its 64-byte Ed25519 signature, a 4-byte little-endian header
 * length and the magic, and only then moves the file into place. ReadVerified walks that layout
 * from the end, checks the signature before parsing the header, checks the header against the
 * file's size, and can rehash the payload. KeyMatches tests a candidate key against the header's
 * key check without reading any payload.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace InstrumentStudio.Core.Aviation;

/// <summary>
/// A packaged and protected data pack: the magic, each file encrypted with
/// AES-GCM under one pack key, a JSON header signed with the publisher's
/// Ed25519 key, the header length and the magic again. The header carries a
/// SHA-256 of the encrypted payload and a proof of which key the pack needs,
/// never the key itself.
/// </summary>
public static class SealedDataFile
{
    public const string Magic = "SISDATA3";

    const string SignPrefix = "CydeMex.sisdata.v3|"; // the signed bytes are this + JSON

    /// <summary>The one place the pack id is built from instrument and
    /// cycle.</summary>
    public static string PackageId(string instrument, string cycle) => $"sisdata.{instrument}.{cycle}";

    // Bound to the package id, so a key check for one pack does not match another.
    const string KeyCheckLabel = "CydeMex.sisdata.v3.keycheck";

    /// <summary>A proof over the key bound to this pack: the file names which
    /// key it needs, never its value.</summary>
    public static string KeyCheck(byte[] key, string packageId) =>
        Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(KeyCheckLabel + "|" + packageId)));

    /// <summary>The fast-fail key proof, read without touching a payload byte.
    /// Constant-time comparison so the proof cannot be turned into a guessing
    /// oracle by timing.</summary>
    public static bool KeyMatches(Header h, byte[] key) =>
        key.Length == 32
        && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(KeyCheck(key, h.packageId)),
            Encoding.ASCII.GetBytes(h.keyCheck));

    /// <summary>
    /// Looks only at the first eight bytes, so a file that cannot be opened, or is shorter than the
    /// magic, gives false instead of throwing.
    /// </summary>
    public static bool IsSealed(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            var head = new byte[8];
            return f.Read(head) == 8 && Encoding.ASCII.GetString(head) == Magic;
        }
        catch { return false; }
    }

    /// <summary>Writes a packaged and protected data pack and returns the key it was sealed with.
    /// signingPrivateKey is the publisher's Ed25519 key over the header.</summary>
    public static byte[] Write(string dest, string instrument, string cycle, string? effective,
                               IReadOnlyList<(string rel, string sourcePath)> files,
                               byte[] signingPrivateKey,
                               Action<int, int, string, long>? progress = null,
                               byte[]? keyForTests = null)
    {
        // The ids go into the package id and the associated data, so an empty id, a space, a slash
        // or ".." throws before anything is written.
        Reject(instrument); Reject(cycle);
        if (signingPrivateKey.Length != 32)
            throw new ArgumentException("The publisher signing key must be 32 bytes.");
        // Each pack gets a fresh key unless a test key is passed. It is returned to the caller
        // because the file holds only the key check.
        var key = keyForTests ?? RandomNumberGenerator.GetBytes(32);
        var id = PackageId(instrument, cycle);
        var h = new Header
        {
            instrument = instrument, cycle = cycle, effective = effective,
            packageId = id, keyCheck = KeyCheck(key, id),
            createdUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)
        };
        // The destination is replaced only once a complete pack exists. An exception part-way
        // leaves the ".part" file and the old destination untouched.
        var partial = dest + ".part";
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (var sink = File.Create(partial))
        {
            sink.Write(Encoding.ASCII.GetBytes(Magic));
            // Offsets count from the end of the leading magic. Each file takes its clear length
            // plus a 16-byte tag, so files of 100 and 50 bytes get offsets 0 and 116, and
            // payloadLength 182.
            long offset = 0;
            long total = 0;
            int done = 0;
            using var aes = new AesGcm(key, 16);
            foreach (var (rel, source) in files)
            {
                string relative = rel.Replace('\\', '/');
                RejectRelative(relative);
                var clear = File.ReadAllBytes(source);
                // All files share one key, so each gets its own random 12-byte nonce, stored in
                // base64 in its entry.
                var nonce = RandomNumberGenerator.GetBytes(12);
                var cipher = new byte[clear.Length];
                var tag = new byte[16];
                // The associated data ties each ciphertext to its pack id and path, so bytes moved
                // to another entry or pack fail authentication.
                aes.Encrypt(nonce, clear, cipher, tag, Aad(id, relative));
                sink.Write(cipher); sink.Write(tag);
                // The hash covers exactly the payload bytes between the magic and the header, in
                // the order written, which is what ReadVerified rehashes.
                sha.AppendData(cipher); sha.AppendData(tag);
                h.files.Add(new FileEntry { path = relative, offset = offset,
                                            length = clear.Length,
                                            nonce = Convert.ToBase64String(nonce) });
                offset += clear.Length + 16;
                total += clear.Length;
                progress?.Invoke(++done, files.Count, relative, total);
            }
            h.payloadLength = offset;
            h.payloadSha256 = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
            var header = JsonSerializer.SerializeToUtf8Bytes(h);
            // The publisher's signature over the sign prefix and the header JSON.
            var signature = Sign(signingPrivateKey, header);
            sink.Write(header); sink.Write(signature);
            // The length field counts only the header JSON. The signature is always 64 bytes, so
            // the reader can find both from the end.
            var len = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(len, header.Length);
            sink.Write(len);
            sink.Write(Encoding.ASCII.GetBytes(Magic));
        }
        File.Move(partial, dest, overwrite: true);
        return key;
    }

    /// <summary>
    /// Both the pack id and the path are joined with "|" into the associated data for each file.
    /// </summary>
    internal static byte[] Aad(string packageId, string path) =>
        Encoding.UTF8.GetBytes(packageId + "|" + path);

    // --- publisher signature (Ed25519) --------------------------------------

    static byte[] Sign(byte[] priv, byte[] header)
    {
        var s = new Ed25519Signer();
        s.Init(true, new Ed25519PrivateKeyParameters(priv, 0));
        // The prefix is signed together with the header, so a signature made over the same header
        // bytes without that prefix does not verify.
        var msg = Encoding.UTF8.GetBytes(SignPrefix).Concat(header).ToArray();
        s.BlockUpdate(msg, 0, msg.Length);
        return s.GenerateSignature();
    }

    static bool VerifySig(byte[] pub, byte[] header, byte[] sig)
    {
        // A malformed key or signature returns false instead of throwing, so the caller reports a
        // single signature error.
        try
        {
            var v = new Ed25519Signer();
            v.Init(false, new Ed25519PublicKeyParameters(pub, 0));
            var msg = Encoding.UTF8.GetBytes(SignPrefix).Concat(header).ToArray();
            v.BlockUpdate(msg, 0, msg.Length);
            return v.VerifySignature(sig);
        }
        catch { return false; }
    }

    // --- consuming side ------------------------------------------------------

    /// <summary>Checks the framing, the publisher signature and the header;
    /// with checkPayload also the payload checksum.</summary>
    public static Header ReadVerified(string path, byte[] publisherPublicKey, bool checkPayload)
    {
        using var f = File.OpenRead(path);
        // This is the smallest possible pack: 8 magic, a 2-byte header, a 64-byte signature, a
        // 4-byte length and 8 magic, 86 bytes in all.
        if (f.Length < 8 + 2 + 64 + 4 + 8)
            throw new InvalidDataException("Not a packaged and protected data pack.");
        var head = new byte[8];
        f.ReadExactly(head);
        if (Encoding.ASCII.GetString(head) != Magic)
            throw new InvalidDataException("Not a packaged and protected data pack.");
        // The trailer is the last 12 bytes: the header length followed by the closing magic.
        f.Position = f.Length - 12;
        var tail = new byte[12];
        f.ReadExactly(tail);
        if (Encoding.ASCII.GetString(tail, 4, 8) != Magic)
            throw new InvalidDataException("The data pack is incomplete or damaged.");
        var headerLen = BinaryPrimitives.ReadInt32LittleEndian(tail);
        // The header must fit between the magics. For a 1000-byte file with headerLen 300, the
        // header starts at 1000 - 12 - 64 - 300 = 624.
        if (headerLen < 2 || headerLen > 64 * 1024 * 1024 || headerLen + 64 + 12 + 8 > f.Length)
            throw new InvalidDataException("The data pack is damaged.");
        var headerStart = f.Length - 12 - 64 - headerLen;
        f.Position = headerStart;
        var json = new byte[headerLen];
        f.ReadExactly(json);
        var sig = new byte[64];
        f.ReadExactly(sig);
        // The signature is checked before parsing, so unsigned bytes never reach the JSON
        // deserializer.
        if (!VerifySig(publisherPublicKey, json, sig))
            throw new InvalidDataException("The data pack signature is not valid. It was changed or not published by CydeMex.");
        Header h;
        try
        {
            h = JsonSerializer.Deserialize<Header>(json)
                ?? throw new InvalidDataException("The data pack is damaged.");
        }
        catch (JsonException)
        {
            throw new InvalidDataException("The data pack is damaged.");
        }
        // The payload must fill exactly the bytes from offset 8 up to the header, and the package
        // id must equal the one rebuilt from instrument and cycle.
        if (h.v != 3 || h.packageId != PackageId(h.instrument, h.cycle)
            || 8L + h.payloadLength != headerStart)
            throw new InvalidDataException("The data pack is damaged.");
        // Ids and paths come from the file, so they are checked again on reading even though they
        // were checked when writing.
        Reject(h.instrument); Reject(h.cycle);
        foreach (var e in h.files)
        {
            RejectRelative(e.path);
            // Each entry plus its 16-byte tag must lie inside the payload.
            if (e.offset < 0 || e.length < 0 || e.offset + e.length + 16 > h.payloadLength)
                throw new InvalidDataException("The data pack is damaged.");
        }
        // Rehashing reads the whole payload in 1 MiB chunks, so it only runs when checkPayload is
        // set.
        if (checkPayload)
        {
            f.Position = 8;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buf = new byte[1 << 20];
            long left = h.payloadLength;
            while (left > 0)
            {
                int n = f.Read(buf, 0, (int)Math.Min(buf.Length, left));
                // A read that ends before payloadLength bytes have been hashed means the file is
                // truncated.
                if (n <= 0) throw new InvalidDataException("The data pack is incomplete.");
                sha.AppendData(buf, 0, n);
                left -= n;
            }
            if (Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant() != h.payloadSha256)
                throw new InvalidDataException("The data pack contents were changed or damaged. Download it again.");
        }
        return h;
    }

    static void Reject(string id)
    {
        // Only ASCII letters, digits, '-', '.' and '_' are allowed, and ".." is refused anywhere
        // in the id.
        if (string.IsNullOrWhiteSpace(id) || !id.All(c => char.IsAsciiLetterOrDigit(c)
            || c is '-' or '.' or '_') || id.Contains(".."))
            throw new InvalidDataException("Bad id in data pack.");
    }

    static void RejectRelative(string rel)
    {
        // Rooted paths and any ".." segment are refused. Write turns backslashes into '/' before
        // calling this.
        if (string.IsNullOrWhiteSpace(rel) || Path.IsPathRooted(rel)
            || rel.Split('/').Any(p => p == ".."))
            throw new InvalidDataException("Bad path in data pack.");
    }

    /// <summary>
    /// The lowercase property names are the JSON keys as written. A new Header has v = 3, and
    /// ReadVerified accepts no other version.
    /// </summary>
    public sealed class Header
    {
        public int v { get; set; } = 3;
        public string instrument { get; set; } = "";
        public string cycle { get; set; } = "";
        public string? effective { get; set; }
        public string packageId { get; set; } = "";
        public string keyCheck { get; set; } = "";
        public string payloadSha256 { get; set; } = "";
        public long payloadLength { get; set; }
        public string createdUtc { get; set; } = "";
        public List<FileEntry> files { get; set; } = new();
    }

    /// <summary>
    /// offset is relative to the payload start. length is the clear length, which equals the
    /// ciphertext length, and the 16-byte tag follows it.
    /// </summary>
    public sealed class FileEntry
    {
        public string path { get; set; } = "";
        public long offset { get; set; }
        public long length { get; set; }
        public string nonce { get; set; } = "";
    }
}
