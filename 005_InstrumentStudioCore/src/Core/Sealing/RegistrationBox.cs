using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace InstrumentStudio.Core.Sealing;

/// <summary>
/// One package key sealed to the registration service's X25519 key
/// (X25519 + HKDF-SHA256 + AES-256-GCM, 0.97.0).
/// </summary>
/// <remarks>
/// A publisher registering a package sends its content key once. This
/// sealed upload keeps the key opaque to anything that never holds the
/// service decryption key.
///
/// A throwaway keypair is generated per seal; its public half rides in the
/// box so the service never needs the publisher's identity to open it.
///
/// The HKDF context ties the KEK to the package id, so a box copied from one
/// registration to another fails to open rather than silently registering
/// the wrong content key.
/// </remarks>
public static class RegistrationBox
{
    /// <summary>base64 fields, the registration service's wire form.</summary>
    public sealed class Box
    {
        /// <summary>the throwaway public key, 32 raw bytes</summary>
        public string epk { get; set; } = "";
        /// <summary>AES-GCM nonce, 12 random bytes</summary>
        public string nonce { get; set; } = "";
        /// <summary>ciphertext || 16-byte GCM tag</summary>
        public string ct { get; set; } = "";
    }

    public static (byte[] priv, byte[] pub) NewKeyPair()
    {
        var gen = new X25519KeyPairGenerator();
        gen.Init(new X25519KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var priv = ((X25519PrivateKeyParameters)pair.Private).GetEncoded();
        var pub = ((X25519PublicKeyParameters)pair.Public).GetEncoded();
        return (priv, pub);
    }

    // Both sides recompute this: epk first, then the service's public key.
    private static byte[] Kek(byte[] shared, byte[] epk, byte[] spk, string packageId) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256,
            shared,
            32,
            epk.Concat(spk).ToArray(),
            Encoding.UTF8.GetBytes("veltevik.licsvc.register.v1|" + packageId));

    private static byte[] Agree(byte[] priv, byte[] pub)
    {
        var agreement = new X25519Agreement();
        agreement.Init(new X25519PrivateKeyParameters(priv, 0));
        var secret = new byte[32];
        agreement.CalculateAgreement(new X25519PublicKeyParameters(pub, 0), secret, 0);
        return secret;
    }

    public static Box Seal(byte[] serviceEncryptionPublicKey, string packageId, byte[] contentKey)
    {
        var (priv, pub) = NewKeyPair();
        var kek = Kek(Agree(priv, serviceEncryptionPublicKey), pub, serviceEncryptionPublicKey, packageId);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ct = new byte[contentKey.Length];
        var tag = new byte[16];
        using (var g = new AesGcm(kek, 16))
            g.Encrypt(nonce, contentKey, ct, tag, Encoding.UTF8.GetBytes(packageId));
        return new Box
        {
            epk = Convert.ToBase64String(pub),
            nonce = Convert.ToBase64String(nonce),
            ct = Convert.ToBase64String(ct.Concat(tag).ToArray())
        };
    }

    /// <summary>Service side; <c>CryptographicException</c> means an unsealed box.</summary>
    public static byte[] Open(byte[] serviceEncryptionPrivateKey, string packageId, Box box)
    {
        var spk = new X25519PrivateKeyParameters(serviceEncryptionPrivateKey, 0).GeneratePublicKey().GetEncoded();
        var epk = Convert.FromBase64String(box.epk);
        var ctTag = Convert.FromBase64String(box.ct);
        if (epk.Length != 32 || ctTag.Length != 48)
            throw new InvalidDataException("The registration box is damaged.");
        var kek = Kek(Agree(serviceEncryptionPrivateKey, epk), epk, spk, packageId);
        var pt = new byte[32];
        using var g = new AesGcm(kek, 16);
        g.Decrypt(Convert.FromBase64String(box.nonce), ctTag.AsSpan(0, 32), ctTag.AsSpan(32, 16), pt, Encoding.UTF8.GetBytes(packageId));
        return pt;
    }
}
