/*
 * Turns an instrument folder into a closed .sisx archive and turns an extracted archive back into
 * a playable folder. Pack copies the allowed files into a temporary directory, zips them, encrypts
 * that zip into payload.bin, and zips payload.bin with a JSON manifest, info.xml, an optional
 * preview.png and a notice into the output file. Unpack works on a folder where that archive is
 * already extracted: it decrypts payload.bin and extracts the inner zip over the same folder.
 * Encrypt and Decrypt share the fixed key and the blob layout of magic, version byte, nonce, tag
 * and ciphertext.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace InstrumentStudio.Core;

/// <summary>
/// Packs a playable instrument folder into a .sisx with logic.lua AES-256-GCM
/// encrypted. Key is the test constant here (not store-grade); the pipeline is real.
/// </summary>
public static class ClosedPacker
{
    public const string Magic = "SISX";
    const int NonceSize = 12;
    const int TagSize = 16;
    // Test key, fixed constant.
    static readonly byte[] TestKey = SHA256.HashData(Encoding.UTF8.GetBytes("VELTEVIK-TEST-CLOSED-2026"));

    public static string Pack(string instrumentFolder, string outPath = null)
    {
        instrumentFolder = Path.GetFullPath(instrumentFolder);
        var infoPath = Path.Combine(instrumentFolder, "info.xml");
        var logicPath = Path.Combine(instrumentFolder, "logic.lua");
        if (!File.Exists(infoPath) || !File.Exists(logicPath))
            throw new FileNotFoundException("Instrument folder needs info.xml and logic.lua", instrumentFolder);

        // Trimming the trailing separator keeps GetFileName from returning an empty string, e.g.
        // "C:\inst\Piano\" gives "Piano".
        var name = Path.GetFileName(instrumentFolder.TrimEnd(Path.DirectorySeparatorChar));
        // By default the archive lands beside the folder, e.g. "C:\inst\Piano.sisx".
        outPath ??= Path.Combine(Path.GetDirectoryName(instrumentFolder.TrimEnd(Path.DirectorySeparatorChar))!, name + ".sisx");

        // The GUID keeps concurrent packs from sharing a temporary workspace.
        var work = Path.Combine(Path.GetTempPath(), "veltevik-pack-" + Guid.NewGuid().ToString("N"));
        var payloadSrc = Path.Combine(work, "payload-src");
        Directory.CreateDirectory(payloadSrc);
        try
        {
            CopyPayload(instrumentFolder, payloadSrc);

            // Build the inner playable payload (logic + info + resources + lib) as a zip.
            var innerZip = Path.Combine(work, "payload.zip");
            // The inner zip holds only what CopyPayload kept, so excluded files never reach
            // payload.bin.
            ZipFile.CreateFromDirectory(payloadSrc, innerZip);
            var innerBytes = File.ReadAllBytes(innerZip);

            var encrypted = Encrypt(innerBytes);

            // Build the outer .sisx zip: manifest + info.xml visible, payload.bin encrypted.
            var info = PackageLoader.ReadInfo(instrumentFolder);
            var manifest = JsonSerializer.Serialize(new
            {
                closed = true,
                cipher = "AES-256-GCM",
                keyWrap = "test",
                uuid = info.Uuid,
                type = info.Type,
                version = info.Version,
                packedUtc = DateTimeOffset.UtcNow,
            });
            // The outer staging folder sits beside payload-src, so the inner sources are not part
            // of the .sisx.
            var outer = Path.Combine(work, "zip");
            Directory.CreateDirectory(outer);
            File.WriteAllText(Path.Combine(outer, "manifest.json"), manifest);
            File.Copy(infoPath, Path.Combine(outer, "info.xml"));
            var preview = Path.Combine(instrumentFolder, "preview.png");
            if (File.Exists(preview))
                File.Copy(preview, Path.Combine(outer, "preview.png"));
            File.WriteAllBytes(Path.Combine(outer, "payload.bin"), encrypted);
            File.WriteAllText(Path.Combine(outer, "CLOSED.txt"),
                "Closed package. logic.lua is encrypted in payload.bin.\nTest key only. Not a store unwrap.\n");

            // ZipFile.CreateFromDirectory throws if the destination exists, so an earlier archive
            // is replaced.
            if (File.Exists(outPath)) File.Delete(outPath);
            ZipFile.CreateFromDirectory(outer, outPath);
            return outPath;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the returned path or the
            // original exception.
            try { Directory.Delete(work, true); } catch { }
        }
    }

    /// <summary>
    /// True only for a folder that has not yet been unpacked, because Unpack leaves logic.lua
    /// beside payload.bin.
    /// </summary>
    public static bool IsClosed(string unpackedRoot)
    {
        return File.Exists(Path.Combine(unpackedRoot, "payload.bin")) &&
               !File.Exists(Path.Combine(unpackedRoot, "logic.lua"));
    }

    /// <summary>Decrypt payload.bin in a closed package folder and materialize logic.lua.</summary>
    public static void Unpack(string unpackedRoot)
    {
        var payloadPath = Path.Combine(unpackedRoot, "payload.bin");
        if (!File.Exists(payloadPath))
            throw new InvalidDataException("Closed package has no payload.bin");
        var blob = File.ReadAllBytes(payloadPath);
        var plain = Decrypt(blob);
        // The decrypted zip is written as a file only so ZipFile can extract it; it is deleted
        // right after.
        var innerZip = Path.Combine(unpackedRoot, ".payload.zip");
        File.WriteAllBytes(innerZip, plain);
        // Extraction overwrites files of the same name already in the folder, such as the visible
        // info.xml.
        ZipFile.ExtractToDirectory(innerZip, unpackedRoot, overwriteFiles: true);
        File.Delete(innerZip);
        if (!File.Exists(Path.Combine(unpackedRoot, "logic.lua")))
            throw new InvalidDataException("Decrypted payload has no logic.lua");
    }

    static void CopyPayload(string src, string dest)
    {
        foreach (var entry in Directory.GetFileSystemEntries(src))
        {
            var name = Path.GetFileName(entry);
            // Hidden entries and the preview are left out; the preview goes into the outer archive
            // instead.
            if (name.StartsWith('.') || name.Equals("preview.png", StringComparison.OrdinalIgnoreCase))
                continue;
            var destPath = Path.Combine(dest, name);
            // Top-level directories are copied whole; top-level files are kept only if they are
            // Lua, info.xml or a resource type.
            if (Directory.Exists(entry))
                CopyTree(entry, destPath, name);
            else if (name.EndsWith(".lua", StringComparison.OrdinalIgnoreCase)
                     || name.Equals("info.xml", StringComparison.OrdinalIgnoreCase)
                     || IsResource(name))
                File.Copy(entry, destPath);
        }
        // The loop above may already have copied these trees; File.Copy with overwrite lets this
        // second pass succeed.
        if (Directory.Exists(Path.Combine(src, "resources")))
            CopyTree(Path.Combine(src, "resources"), Path.Combine(dest, "resources"), "resources");
        if (Directory.Exists(Path.Combine(src, "lib")))
            CopyTree(Path.Combine(src, "lib"), Path.Combine(dest, "lib"), "lib");
    }

    static bool IsResource(string name)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".wav" or ".ttf" or ".otf";
    }

    static void CopyTree(string src, string dest, string rel)
    {
        // rel is a forward-slash path from the instrument root, e.g. "lib/util/x.lua", and an
        // excluded directory skips its whole subtree.
        if (PackExclusions.IsExcluded(rel))
            return;
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.GetFiles(src))
        {
            var fileRel = $"{rel}/{Path.GetFileName(file)}";
            if (PackExclusions.IsExcluded(fileRel))
                continue;
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: true);
        }
        foreach (var dir in Directory.GetDirectories(src))
            CopyTree(dir, Path.Combine(dest, Path.GetFileName(dir)), $"{rel}/{Path.GetFileName(dir)}");
    }

    static byte[] Encrypt(byte[] plain)
    {
        // A fresh random nonce per call keeps each nonce used only once with the fixed key, which
        // GCM requires.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using var gcm = new AesGcm(TestKey, TagSize);
        gcm.Encrypt(nonce, plain, cipher, tag);
        // Layout is 4 magic bytes, 1 version byte, 12-byte nonce, 16-byte tag, then ciphertext the
        // same length as the input; a 1000-byte zip gives a 1033-byte blob.
        var blob = new byte[4 + 1 + NonceSize + TagSize + cipher.Length];
        Encoding.ASCII.GetBytes(Magic).CopyTo(blob, 0);
        blob[4] = 1; // version
        nonce.CopyTo(blob, 5);
        tag.CopyTo(blob, 5 + NonceSize);
        cipher.CopyTo(blob, 5 + NonceSize + TagSize);
        return blob;
    }

    static byte[] Decrypt(byte[] blob)
    {
        // 33 bytes is the smallest valid blob, which decrypts to an empty array.
        if (blob.Length < 4 + 1 + NonceSize + TagSize || Encoding.ASCII.GetString(blob, 0, 4) != Magic)
            throw new InvalidDataException("payload.bin is not a VELTEVIK closed payload");
        var nonce = blob.AsSpan(5, NonceSize);
        var tag = blob.AsSpan(5 + NonceSize, TagSize);
        var cipher = blob.AsSpan(5 + NonceSize + TagSize);
        var plain = new byte[cipher.Length];
        using var gcm = new AesGcm(TestKey, TagSize);
        // A wrong key or altered bytes make the tag check fail and throw a CryptographicException.
        gcm.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }
}
