using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using InstrumentStudio.Core.Sealing;

namespace InstrumentStudio.Core.Aviation;

/// <summary>
/// Namespaced cycle key material (`data-keys/&lt;packageId&gt;.sislic`) for ANY sealed data file.
/// A <c>.sislic</c> is transferable and may live in a shared inbox, so the key check in
/// <see cref="Open"/> is the guard against a stray license from a DIFFERENT cycle — a key that
/// does not match this file is zeroed and refused. No network.
/// </summary>
public static class DataCycleKeys
{
    public static string Folder(string? root = null) => Path.Combine(root ?? FaaCycleSettings.Root, "data-keys");
    public static string PathFor(string packageId, string? root = null) => Path.Combine(Folder(root), packageId + ".sislic");

    /// <summary>The cycle key, or null when this file has no matching unlock license.</summary>
    public static byte[]? TryKey(SealedDataFile.Header h, string? root, string machine, byte[]? publicKey)
    {
        try
        {
            string p = PathFor(h.packageId, root);
            if (!File.Exists(p)) return null;
            return Open(SealedLicense.Load(p), h, machine ?? MachineId.Current(), publicKey ?? TrustRoot.Bytes);
        }
        catch { return null; }
    }

    public static bool Has(string packageId, string? root = null) => File.Exists(PathFor(packageId, root));

    /// <summary>
    /// Unwrap an already-loaded license for this data pack; a key that does not match the
    /// pack is zeroed and refused.
    /// </summary>
    public static byte[] Open(SealedLicense.FileData lic, SealedDataFile.Header h, string machine, byte[] publicKey)
    {
        byte[] k = SealedLicense.UnwrapFor(lic, h.packageId, h.instrument, machine, publicKey);
        if (!SealedDataFile.KeyMatches(h, k))
        {
            CryptographicOperations.ZeroMemory(k);
            throw new InvalidDataException("The unlock key does not match this data pack.");
        }
        return k;
    }

    /// <summary>Install a cycle key. Overwrites any previous key for the same package.</summary>
    public static void Save(SealedLicense.FileData lic, string packageId, string? root = null)
    {
        Directory.CreateDirectory(Folder(root));
        SealedLicense.Save(lic, PathFor(packageId, root));
    }
}

public sealed record DataUpdateResult(DataUpdateState State, string ActiveCycle, string LatestCycle,
                                      string Message, string? BuyUrl = null);

/// <summary>
/// Progress as the phase name plus a 0..1 fraction ONLY where one is genuinely known.
/// Every other phase carries Fraction == null and the UI must render it INDETERMINATE.
/// </summary>
public sealed record DataProgress(string Message, double? Fraction = null);
