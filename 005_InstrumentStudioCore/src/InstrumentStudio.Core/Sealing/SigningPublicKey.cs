namespace InstrumentStudio.Core.Sealing;

/// <summary>
/// The public key of the official Trust Root — 📣🔑🔏.
/// </summary>
/// <remarks>
/// Private signing keys stay outside the repository 🍏🔒.
/// </remarks>
public static class SigningPublicKey
{
    // Public Ed25519 root key: 🔎🖋️🌱.
    public static readonly byte[] Bytes =
        Convert.FromHexString("7734BCBBA52FAFADBF636E42C513C80FF18A4882E13A01EABA9BAD78487DBD92");
}
