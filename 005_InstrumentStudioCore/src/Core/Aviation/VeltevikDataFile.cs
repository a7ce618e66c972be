/*
 * Builds and installs machine-bound data packs. Write encrypts each file with AES-GCM under one
 * random content key, wraps that key with a key hashed from a fixed prefix plus a machine hash,
 * and lays out the container as an 8-byte magic, a 4-byte little-endian header length, the JSON
 * header, then each file's ciphertext followed by its 16-byte tag. TryReadHeader reverses the
 * framing and unwraps the key, so a false result covers both a bad layout and a failed unwrap.
 * Install uses it to check the pack and the machine, then copies the pack into the data tree.
 * Install and InstallSealed both finish through WriteCyclePointer, which writes the cycle's
 * entitlement.json and then the instrument's current.json.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InstrumentStudio.Core.Aviation;

/// <summary>Answers to one .sisdata file on this machine: the aircraft cycles installed
/// under data/&lt;instrument&gt;/&lt;cycle&gt;/ and the instrument's current.json pointer.</summary>
public static class VeltevikDataFile
{
    /// <summary>
    /// Eight ASCII bytes, matching the 8-byte read in TryReadHeader.
    /// </summary>
    private const string Magic = "SISDATA2";
    /// <summary>
    /// Write and TryReadHeader must both use this exact string, or existing packs fail to unwrap.
    /// </summary>
    private const string WrapPrefix = "CydeMex.sisdata.v1|";   // key = SHA256(prefix + machine)

    /// <summary>SHA-256 of the machine identity, first 16 hex chars:
    /// sha256(platform|name|username|ncpu)[:16].</summary>
    public static string MachineHash()
    {
        var raw = string.Join("|", System.Environment.OSVersion.Platform, System.Environment.MachineName, System.Environment.UserName, System.Environment.ProcessorCount);
        var bytes = Encoding.UTF8.GetBytes(raw);
        // Sixteen hex characters are the first 8 bytes of the digest, in uppercase, which is why
        // Install compares machine hashes ignoring case.
        return System.Convert.ToHexString(SHA256.HashData(bytes)).Substring(0, 16);
    }

    /// <summary>Pack a set of files into a .sisdata. Entries are (relative path, source file),
    /// forward-slash relative, enumeration order preserved (chart pages run in file order).
    /// progress(done, total, currentFile, bytesDone).</summary>
    public static void Write(string dest, string instrumentUuid, string cycle, string machineHash,
        IReadOnlyList<(string path, string source)> files, Action<int, int, string, long>? progress = null)
    {
        RejectId(instrumentUuid);
        RejectId(cycle);
        // Planning runs before any encryption so the header, which carries every file's offset,
        // can be written ahead of the payload.
        var planned = new List<(string path, string source, long len, byte[] nonce, long start)>();
        long running = 0;
        foreach (var (path, source) in files)
        {
            RejectRelative(path);
            var len = new FileInfo(source).Length;
            // The whole file is encrypted as one in-memory array, so its length must fit in an
            // int.
            if (len > int.MaxValue) throw new InvalidDataException("Not a data pack.");   // whole-file GCM; far past any real chart
            // Every file is encrypted with the same content key, so each file gets its own random
            // 12-byte nonce.
            var nonce = RandomNumberGenerator.GetBytes(12);
            // Offsets are relative to the payload start, not to the start of the container.
            planned.Add((path.Replace('\\', '/'), source, len, nonce, running));
            // Each record is the ciphertext plus a 16-byte tag, so files of 100 and 50 bytes get
            // offsets 0 and 116.
            running += len + 16;
        }
        // A fresh content key is made for each pack; only its wrapped form is stored in the
        // header.
        var contentKey = RandomNumberGenerator.GetBytes(32);
        var wrapKey = SHA256.HashData(Encoding.UTF8.GetBytes(WrapPrefix + machineHash));
        var wrapNonce = RandomNumberGenerator.GetBytes(12);
        var wrapped = new byte[32];
        var wrapTag = new byte[16];
        using (var wrap = new AesGcm(wrapKey, 16)!)
            wrap.Encrypt(wrapNonce, contentKey, wrapped, wrapTag);

        var header = new Header
        {
            v = 2, instrument = instrumentUuid, cycle = cycle, machine = machineHash,
            wrapNonce = System.Convert.ToBase64String(wrapNonce),
            wrapTag = System.Convert.ToBase64String(wrapTag),
            wrappedKey = System.Convert.ToBase64String(wrapped),
            files = planned.Select(f => new FileEntry { path = f.path, offset = f.start, length = f.len, nonce = System.Convert.ToBase64String(f.nonce) }).ToList(),
        };
        var json = JsonSerializer.SerializeToUtf8Bytes(header);

        using var fs = File.Create(dest);
        // leaveOpen keeps fs usable after the writer is disposed, and Flush puts the magic and
        // length on disk before the JSON is written straight to fs. BinaryWriter writes the int
        // little-endian, which TryReadHeader expects.
        using (var bw = new BinaryWriter(fs, Encoding.ASCII, true))
        {
            bw.Write(Encoding.ASCII.GetBytes(Magic));
            bw.Write(json.Length);
            bw.Flush();
        }
        fs.Write(json);

        int i = 0; long done = 0;
        foreach (var f in planned)
        {
            // Files are read in planned order, which must match the offsets already written to the
            // header.
            var plain = File.ReadAllBytes(f.source);
            var cipher = new byte[plain.Length];
            var tag = new byte[16];
            using (var aes = new AesGcm(contentKey, 16)!)
                aes.Encrypt(f.nonce, plain, cipher, tag);
            fs.Write(cipher);
            fs.Write(tag);
            // Progress counts plaintext bytes only; the tags are not included.
            done += f.len;
            i++;
            progress?.Invoke(i, planned.Count, f.path, done);
        }
    }

    /// <summary>Install a .sisdata under this machine's InstrumentStudio root and point
    /// current.json at it. Throws InvalidDataException on a foreign machine or bad container.</summary>
    public static void Install(string sisdataPath, string? expectedMachine = null)
    {
        // A false result covers a wrong magic, a bad length, bad JSON, a wrong version, or a
        // wrapped key that fails to authenticate.
        if (!TryReadHeader(sisdataPath, out var h, out _, out _))
            throw new InvalidDataException("Not a data pack.");
        // Instrument and cycle become directory names, so they are checked before any path is
        // built.
        RejectId(h.instrument);
        RejectId(h.cycle);
        // With no explicit machine, the pack must have been issued to the hash of the current
        // machine.
        var machine = expectedMachine ?? MachineHash();
        if (!string.Equals(h.machine, machine, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("This data pack was issued to another computer. Download it from the CydeMex store.");
        foreach (var f in h.files)
            RejectRelative(f.path);

        var root = FaaCycleSettings.Root;
        var instrumentDir = Path.Combine(root, "data", h.instrument);
        var cycleDir = Path.Combine(instrumentDir, h.cycle);
        Directory.CreateDirectory(cycleDir);
        var stored = Path.Combine(instrumentDir, h.cycle + ".sisdata");
        // The copy is skipped when the source already is the stored file, since copying a file
        // onto itself would fail.
        if (!string.Equals(Path.GetFullPath(sisdataPath), Path.GetFullPath(stored), StringComparison.Ordinal))
            File.Copy(sisdataPath, stored, true);

        // Passing null dates makes the window come entirely from the cycle id.
        WriteCyclePointer(instrumentDir, cycleDir, h.cycle, null, null, new Entitlement { machine = h.machine });
    }

    /// <summary>Install a verified signed .isdata and point current.json at it.</summary>
    public static void InstallSealed(string sealedPath, SealedDataFile.Header header, string? root = null,
        string? installInstrument = null, string? effective = null, string? expires = null)
    {
        // A non-blank override replaces the header's instrument, after trimming.
        var instrument = string.IsNullOrWhiteSpace(installInstrument) ? header.instrument : installInstrument.Trim();
        RejectId(instrument);
        RejectId(header.cycle);
        var instrumentDir = Path.Combine(root ?? FaaCycleSettings.Root, "data", instrument);
        var cycleDir = Path.Combine(instrumentDir, header.cycle);
        Directory.CreateDirectory(cycleDir);
        var stored = Path.Combine(instrumentDir, header.cycle + ".sisdata");
        if (!string.Equals(Path.GetFullPath(sealedPath), Path.GetFullPath(stored), StringComparison.OrdinalIgnoreCase))
            File.Copy(sealedPath, stored, true);
        var now = DataCycleDates.ReadCurrentFile(Path.Combine(instrumentDir, "current.json"));
        // Existing dates are reused only when current.json already points at this same cycle; a
        // different or missing cycle falls back to dates derived from the cycle id.
        var sameCycle = now is not null && string.Equals(now.Cycle, header.cycle, StringComparison.Ordinal);
        // An explicit date wins; otherwise keep the current pointer's dates for the same cycle.
        WriteCyclePointer(instrumentDir, cycleDir, header.cycle, effective ?? (sameCycle ? now!.Effective : null),
            expires ?? (sameCycle ? now!.Expires : null), new Entitlement { @sealed = true, packageId = header.packageId });
    }

    private static void WriteCyclePointer(string instrumentDir, string cycleDir, string cycle, string? effective, string? expires, Entitlement entitlement)
    {
        // No missing date can ever expire a cycle. The aircraft cycle is FAA identity;
        // its flyability window is derived or explicitly supplied by the producer.
        var window = DataCycleDates.FromCycleId(cycle);
        // Supplied dates win only when Clean keeps them; otherwise the window derived from the
        // cycle id fills the gap.
        var eff = DataCycleDates.Clean(effective) ?? window.Effective;
        var exp = DataCycleDates.Clean(expires) ?? window.Expires;
        entitlement.effective = eff;
        entitlement.expires = exp;
        // The entitlement is written before current.json, so the pointer switches to the new cycle
        // only after its entitlement file exists.
        File.WriteAllText(Path.Combine(cycleDir, "entitlement.json"), JsonSerializer.Serialize(entitlement));
        File.WriteAllText(Path.Combine(instrumentDir, "current.json"), JsonSerializer.Serialize(new Current { cycle = cycle, effective = eff, expires = exp }));
    }

    // ==== container I/O ==================================================================

    internal sealed class Header
    {
        /// <summary>
        /// Property names match the JSON keys exactly, because the serializer uses them unchanged.
        /// Only version 2 is accepted on read.
        /// </summary>
        public int v { get; set; }
        public string instrument { get; set; } = "";
        public string cycle { get; set; } = "";
        public string machine { get; set; } = "";
        public string wrapNonce { get; set; } = "";
        public string wrapTag { get; set; } = "";
        public string wrappedKey { get; set; } = "";
        public List<FileEntry> files { get; set; } = new();
    }
    internal sealed class FileEntry
    {
        public string path { get; set; } = "";
        /// <summary>
        /// Byte offset of the record from the payload start; the record length is length plus 16.
        /// </summary>
        public long offset { get; set; }
        public long length { get; set; }
        public string nonce { get; set; } = "";
    }

    private sealed class Entitlement
    {
        /// <summary>
        /// Omitted when false, so packs installed by Install carry no sealed key.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool @sealed { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? packageId { get; set; }
        /// <summary>
        /// Always written; it stays empty for sealed installs, which set only the package id.
        /// </summary>
        public string machine { get; set; } = "";
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? effective { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? expires { get; set; }
    }
    private sealed class Current
    {
        public string cycle { get; set; } = "";
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? effective { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? expires { get; set; }
    }

    /// <summary>Reads magic + header and unwraps the content key. Payload start = 12 + len.</summary>
    internal static bool TryReadHeader(string path, out Header header, out int payloadStart, out byte[] contentKey)
    {
        // The out values are reset first, so every false return leaves them empty.
        header = new Header();
        payloadStart = 0;
        contentKey = Array.Empty<byte>();
        try
        {
            using var fs = File.OpenRead(path);
            var magic = new byte[8];
            if (fs.Read(magic) != 8 || Encoding.ASCII.GetString(magic) != Magic) return false;
            var lenBuf = new byte[4];
            if (fs.Read(lenBuf) != 4) return false;
            var len = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
            // A length outside 2 bytes to 64 MiB is rejected before any buffer is allocated.
            if (len < 2 || len > 64 * 1024 * 1024) return false;
            var json = new byte[len];
            // A short read rejects the file instead of parsing a truncated header.
            if (fs.Read(json) != len) return false;
            var h = JsonSerializer.Deserialize<Header>(json);
            if (h is null || h.v != 2) return false;
            // Unwrap the content key with the header's machine (GCM verifies the binding);
            // throws -> tampered, caught below -> false.
            var wrapKey = SHA256.HashData(Encoding.UTF8.GetBytes(WrapPrefix + h.machine));
            var key = new byte[32];
            using var aes = new AesGcm(wrapKey, 16)!;
            // Decrypt throws on a bad tag, malformed base64, or a wrong nonce size; the catch
            // below turns each of these into false.
            aes.Decrypt(System.Convert.FromBase64String(h.wrapNonce), System.Convert.FromBase64String(h.wrappedKey),
                System.Convert.FromBase64String(h.wrapTag), key);
            header = h;
            // The payload starts after 8 magic bytes and 4 length bytes; with a 300-byte header it
            // starts at 312.
            payloadStart = 12 + len;
            contentKey = key;
            return true;
        }
        catch { return false; }
    }

    // ==== helpers =========================================================================

    private static void RejectId(string id)
    {
        // Rejects ".." anywhere in the id, so even "a..b" fails, along with any slash or
        // backslash.
        if (string.IsNullOrWhiteSpace(id) || id.Contains('/') || id.Contains('\\') || id.Contains(".."))
            throw new InvalidDataException("Bad path in data pack.");
    }

    private static void RejectRelative(string relative)
    {
        // Unlike RejectId, ".." is rejected only as a whole segment, so "a..b/c" passes while
        // "a/../c" and rooted paths fail.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Replace('\\', '/').Split('/').Any(part => part == ".."))
            throw new InvalidDataException("Bad path in data pack.");
    }
}
