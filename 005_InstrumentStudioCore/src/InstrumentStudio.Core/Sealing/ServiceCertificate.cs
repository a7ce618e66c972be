using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace InstrumentStudio.Core.Sealing;

/// <summary>
/// A service certificate 🍎⛓️: the root signs the service's signing and encryption
/// public keys for a scope and a span of dates, so the root key itself need not be
/// held by the service.
/// </summary>
public static class ServiceCertificate
{
    public const string PackScope = "pack";

    public sealed class Record
    {
        public int v { get; set; } = 1;
        public string certId { get; set; } = "";
        public string scope { get; set; } = PackScope;
        // hex, like the package's other key material 🍎🌱.
        public string servicePublicKey { get; set; } = "";    // Ed25519, the service signing
        public string encryptionPublicKey { get; set; } = ""; // X25519
        public DateTimeOffset notBefore { get; set; }
        public DateTimeOffset notAfter { get; set; }
    }

    public sealed class FileData
    {
        public Record record { get; set; } = new();
        public string signature { get; set; } = "";
    }

    /// <summary>Issue a certificate — root side 🍎🔏.</summary>
    public static FileData Issue(byte[] rootSigningPrivateKey, byte[] servicePublicKey,
        byte[] encryptionPublicKey, DateTimeOffset notBefore, DateTimeOffset notAfter,
        string scope = PackScope)
    {
        if (servicePublicKey.Length != 32 || encryptionPublicKey.Length != 32)
            throw new ArgumentException("Keys are 32 bytes.");
        if (notAfter <= notBefore)
            throw new ArgumentException("notAfter must be after notBefore.");
        var record = new Record
        {
            certId = Guid.NewGuid().ToString("N"), scope = scope,
            servicePublicKey = Convert.ToHexString(servicePublicKey),
            encryptionPublicKey = Convert.ToHexString(encryptionPublicKey),
            notBefore = notBefore, notAfter = notAfter,
        };
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(rootSigningPrivateKey, 0));
        var msg = JsonSerializer.SerializeToUtf8Bytes(record);
        signer.BlockUpdate(msg, 0, msg.Length);
        return new FileData { record = record, signature = Convert.ToBase64String(signer.GenerateSignature()) };
    }

    /// <summary>Is the certificate the root's, of the scope and within its dates at the given time 🍎🔏📅✅?</summary>
    public static bool Verify(FileData cert, byte[] rootPublicKey, string scope, DateTimeOffset at)
    {
        try
        {
            if (cert.record.scope != scope) return false;
            if (at < cert.record.notBefore || at > cert.record.notAfter) return false;
            var v = new Ed25519Signer();
            v.Init(false, new Ed25519PublicKeyParameters(rootPublicKey, 0));
            var msg = JsonSerializer.SerializeToUtf8Bytes(cert.record);
            v.BlockUpdate(msg, 0, msg.Length);
            return v.VerifySignature(Convert.FromBase64String(cert.signature));
        }
        catch { return false; }
    }

    public static FileData Load(string path) =>
        JsonSerializer.Deserialize<FileData>(File.ReadAllBytes(path)) ?? throw new InvalidDataException(path);

    public static void Save(FileData c, string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(c, new JsonSerializerOptions { WriteIndented = true }));
}
