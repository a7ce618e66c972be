/*
 * Derives 32-byte keys from an issuer secret with HKDF over SHA-256. One derivation gives a single
 * master key and the other gives a key for each publisher. Each uses its own salt and info
 * strings, which keeps the two derivations apart.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace InstrumentStudio.Core.Sealing;

public static class IssuerKeys
{
    public static byte[] PublisherMaster(byte[] issuerSecret)
    {
        Span<byte> master = stackalloc byte[32];
        HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            issuerSecret,
            master,
            Encoding.UTF8.GetBytes("CydeMex.publisher"),
            Encoding.UTF8.GetBytes("veltevik.publisher.master.v1"));
        return master.ToArray();
    }

    public static byte[] PublisherKey(byte[] issuerSecret, string publisherId)
    {
        Span<byte> key = stackalloc byte[32];
        // The publisher id passes through PublisherKeys.ValidateId before it is appended to the
        // info string.
        HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            issuerSecret,
            key,
            Encoding.UTF8.GetBytes("CydeMex.publisher.v2"),
            Encoding.UTF8.GetBytes("veltevik.publisher.key.v2|" + PublisherKeys.ValidateId(publisherId)));
        return key.ToArray();
    }
}
