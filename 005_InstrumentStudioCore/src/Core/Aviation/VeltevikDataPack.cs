using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace InstrumentStudio.Core.Aviation;

/// <summary>Random-access opener for one .sisdata. Holds its own file handle and the content
/// key; everything read back is authenticated by GCM before it reaches a caller.</summary>
public sealed class VeltevikDataPack : IDisposable
{
    private readonly FileStream _stream;
    private readonly byte[] _key;
    private readonly long _payloadStart;
    private readonly Dictionary<string, VeltevikDataFile.FileEntry> _files;
    private readonly string? _packageId;   // sealed: package id + item path as AAD on every item

    private readonly object _gate = new();
    private readonly Dictionary<string, byte[]> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<string> _recent = new();                 // FIFO cap on cached images

    private VeltevikDataPack(FileStream stream, byte[] key, long payloadStart,
        Dictionary<string, VeltevikDataFile.FileEntry> files, string? packageId = null)
    {
        _packageId = packageId; _stream = stream; _key = key; _payloadStart = payloadStart; _files = files;
    }

    /// <summary>Open a .sisdata against this machine. Returns null when the file is missing
    /// or malformed, when the header can't be unwrapped (tampered), or when
    /// the machine hash doesn't match this computer.</summary>
    public static VeltevikDataPack? TryOpen(string path, string? expectedMachine = null)
        => TryOpen(path, expectedMachine, null, null, null);

    /// <summary>Open either format. Signed .isdata containers are opened with the publisher
    /// public key (the trust root by default) and this computer's machine identity.</summary>
    public static VeltevikDataPack? TryOpen(string path, string? expectedMachine, string? keysRoot, byte[]? publicKey,
        string? machineId = null)
    {
        if (SealedDataFile.IsSealed(path))
        {
            try
            {
                var trust = publicKey ?? Sealing.TrustRoot.Bytes;
                var preview = SealedDataFile.ReadVerified(path, trust, false);
                var key = DataCycleKeys.TryKey(preview, keysRoot, machineId, trust);
                return key is null ? null : TryOpenSealed(path, key, trust);
            }
            catch { return null; }
        }
        FileStream? fs = null;
        try
        {
            if (!VeltevikDataFile.TryReadHeader(path, out var header, out var start, out var key))
                return null;
            var machine = expectedMachine ?? VeltevikDataFile.MachineHash();
            if (!string.Equals(header.machine, machine, StringComparison.OrdinalIgnoreCase))
                return null;

            var files = new Dictionary<string, VeltevikDataFile.FileEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in header.files)
            {
                var p = Norm(entry.path);
                if (p.Length == 0 || p.Split('/').Any(part => part == "..")) return null;
                files[p] = entry;
            }
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return new VeltevikDataPack(fs, key, start, files);
        }
        catch
        {
            fs?.Dispose();
            return null;
        }
    }

    /// <summary>Opens a signed container only after the producer signature was verified
    /// and the given key matches it.</summary>
    public static VeltevikDataPack? TryOpenSealed(string path, byte[] key, byte[] publisherPublicKey)
    {
        FileStream? fs = null;
        try
        {
            var header = SealedDataFile.ReadVerified(path, publisherPublicKey, false);
            if (!SealedDataFile.KeyMatches(header, key)) return null;
            var files = new Dictionary<string, VeltevikDataFile.FileEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in header.files)
                files[Norm(entry.path)] = new VeltevikDataFile.FileEntry { path = entry.path, offset = entry.offset, length = entry.length, nonce = entry.nonce };
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return new VeltevikDataPack(fs, key, 8, files, header.packageId) { Sealed = header };
        }
        catch { fs?.Dispose(); return null; }
    }

    public bool Contains(string relativePath)
    {
        lock (_gate) return _files.ContainsKey(Norm(relativePath));
    }

    /// <summary>Decrypted bytes for one item. Chart page images are served from a small
    /// in-memory cache; other items are read and not kept.</summary>
    public byte[] Read(string relativePath)
    {
        var path = Norm(relativePath);
        lock (_gate)
        {
            if (_cache.TryGetValue(path, out var cached)) return cached;
            if (!_files.TryGetValue(path, out var fe)) throw new FileNotFoundException(relativePath);
            // GCM needs the whole item in memory; refuse lengths that won't fit in one array.
            if (fe.length is < 0 or > int.MaxValue) throw new InvalidDataException("Not a data pack.");
            var cipher = new byte[fe.length];
            var tag = new byte[16];
            _stream.Position = _payloadStart + fe.offset;
            if (_stream.Read(cipher) != cipher.Length || _stream.Read(tag) != tag.Length)
                throw new InvalidDataException("Not a data pack.");

            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(_key, 16)!;
            if (_packageId is null) aes.Decrypt(System.Convert.FromBase64String(fe.nonce), cipher, tag, plain!);
            else aes.Decrypt(System.Convert.FromBase64String(fe.nonce), cipher, tag, plain!, SealedDataFile.Aad(_packageId, Norm(fe.path)));
            if (Cacheable(path))
            {
                _cache[path] = plain;
                _recent.Enqueue(path);
                while (_recent.Count > 8) _cache.Remove(_recent.Dequeue());
            }
            return plain;
        }
    }

    public void Dispose() => _stream.Dispose();

    private static bool Cacheable(string path)
        => path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);

    private static string Norm(string relative) => relative.Replace('\\', '/').TrimStart('/');

    public SealedDataFile.Header? Sealed { get; private init; }
}
