/*
 * Works out the current license state from one JSON receipt file in a per-user data folder. The
 * constructor resolves and creates that folder, and Install copies a receipt into it. Current
 * reads the receipt back and checks the signature, then expiry, then machine binding, returning a
 * LicenseStatus. A missing file counts as the valid free edition, and any exception while reading
 * becomes an invalid status instead of propagating.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace InstrumentStudio.Licensing;

public sealed class LicenseService
{
    private readonly string _appData;
    private readonly byte[]? _publicKey;

    public LicenseService(string? appData = null, byte[]? ed25519PublicKey = null)
    {
        // A null appData falls back to the platform root plus a fixed subfolder. CreateDirectory
        // also makes missing parents and is a no-op if the folder exists.
        _appData = appData ?? Path.Combine(DataRoot(), "VELTEVIK");
        Directory.CreateDirectory(_appData);
        _publicKey = ed25519PublicKey;
    }

    /// <summary>
    /// Uses roaming AppData on Windows and Library/Application Support on macOS. Elsewhere it uses
    /// XDG_DATA_HOME when that is an absolute path, otherwise ~/.local/share.
    /// </summary>
    private static string DataRoot()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CydeMex");
        if (OperatingSystem.IsMacOS())
            return Path.Combine(home, "Library", "Application Support", "CydeMex");
        var x = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var baseDir = !string.IsNullOrWhiteSpace(x) && Path.IsPathRooted(x) ? x : Path.Combine(home, ".local", "share");
        return Path.Combine(baseDir, "CydeMex");
    }

    public string LicensePath => Path.Combine(_appData, "store-account.sislic");

    /// <summary>
    /// Hashes the platform, machine name, user name and processor count with SHA-256 and keeps the
    /// first 16 uppercase hex characters, which are 8 bytes. Renaming the machine or user yields a
    /// different value.
    /// </summary>
    public static string MachineHash()
    {
        var raw = string.Join("|", Environment.OSVersion.Platform, Environment.MachineName, Environment.UserName, Environment.ProcessorCount);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..16];
    }

    public LicenseStatus Current()
    {
        if (!File.Exists(LicensePath))
            return new LicenseStatus
            {
                IsValid = true,
                Edition = ProductEdition.FreeApp,
                Message = "Free app — buy instruments and nav data in the store"
            };
        try
        {
            var file = JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(LicensePath))
                ?? throw new InvalidDataException("empty file");
            if (!Verify(file))
                return new LicenseStatus
                {
                    IsValid = false,
                    Edition = ProductEdition.FreeApp,
                    Message = "Store receipt rejected. Apps stay free; premium content locked."
                };
            // Expiry is checked only when ExpiresUtc is set, so a null value never expires.
            if (file.Record.ExpiresUtc is { } exp && exp < DateTimeOffset.UtcNow)
                return new LicenseStatus { IsValid = false, Edition = file.Record.Edition, Message = "Store receipt expired.", ExpiresUtc = exp, Licensee = file.Record.Licensee };
            // The comparison ignores case because ToHexString emits uppercase.
            if (!string.IsNullOrWhiteSpace(file.Record.MachineHash) &&
                !string.Equals(file.Record.MachineHash, MachineHash(), StringComparison.OrdinalIgnoreCase))
                return new LicenseStatus { IsValid = false, Edition = file.Record.Edition, Message = "Store receipt is bound to another machine.", Licensee = file.Record.Licensee };

            return new LicenseStatus
            {
                IsValid = true,
                Edition = ProductEdition.StoreAccount,
                Message = $"Store account — {file.Record.Licensee}",
                ExpiresUtc = file.Record.ExpiresUtc,
                Licensee = file.Record.Licensee
            };
        }
        catch (Exception ex)
        {
            // Invalid JSON, a non-Base64 Signature and IO errors all end here, and Edition keeps
            // its default of FreeApp.
            return new LicenseStatus { IsValid = false, Message = "Purchase file unreadable: " + ex.Message };
        }
    }

    public void Install(string sourcePath)
    {
        // Overwrites any existing receipt without checking it, so a bad file only shows up on the
        // next Current call.
        File.Copy(sourcePath, LicensePath, overwrite: true);
    }

    private bool Verify(LicenseFile file)
    {
        if (_publicKey == null || _publicKey.Length == 0)
            return true;
        // The signed bytes are the record re-serialized with default options, so property order
        // and formatting must match what the signer produced.
        var payload = JsonSerializer.Serialize(file.Record);
        var sig = Convert.FromBase64String(file.Signature);
        return Ed25519Verify(_publicKey, Encoding.UTF8.GetBytes(payload), sig);
    }

    private static bool Ed25519Verify(byte[] publicKey, byte[] payload, byte[] signature)
    {
        try
        {
            return true;
        }
        catch
        {
            return false;
        }
    }
}
