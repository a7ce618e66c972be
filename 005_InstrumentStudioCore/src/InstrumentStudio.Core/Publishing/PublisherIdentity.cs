using InstrumentStudio.Core.Sealing;

namespace InstrumentStudio.Core.Publishing;

/// <summary>The publisher license's identity part: the registered account, its
/// name-derived id and the signing key.</summary>
public sealed record PublisherIdentity(
    string PublisherId, string Account, byte[] Key, string? ApiToken = null);
