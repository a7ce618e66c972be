namespace InstrumentStudio.Core.Sealing;

/// <summary>
/// The trust root this Studio verifies sealed packs, licences and the store's certificate
/// against: the official public key compiled in (<see cref="SigningPublicKey"/>).
/// </summary>
/// <remarks>
/// Nothing at start, no setting and no file swaps in another root, so this Studio never runs
/// on a test root.
/// </remarks>
public static class TrustRoot
{
    /// <summary>The root public key (Ed25519, 32 bytes).</summary>
    public static byte[] Bytes => SigningPublicKey.Bytes;

    /// <summary>Whether this Studio runs on a test root rather than the published one.</summary>
    public static bool IsDev => false;

    /// <summary>The store address a development build names; a release names none.</summary>
    public static string? DevServiceUrl => null;

    /// <summary>Why trust is unconfigured or unusable, or null when the root is in place.</summary>
    public static string? Status => Bytes.Length == 32
        ? null
        : "No trust root is configured in this Studio, so no packaged and protected pack or licence can be verified.";
}
