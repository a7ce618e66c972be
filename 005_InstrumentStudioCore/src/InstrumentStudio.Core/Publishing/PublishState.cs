namespace InstrumentStudio.Core.Publishing;

/// <summary>
/// What the publishing process knows so far, shared by every host of the
/// <see cref="PublishWizard"/>: the publisher, the instrument, the pack and where
/// sealing, registering and selling have got to.
/// </summary>
public sealed class PublishState
{
    // The publisher license and who it says the publisher is.
    public string LicensePath { get; set; } = "";
    public PublisherIdentity? Publisher { get; set; }
    public string? PublisherError { get; set; }
    public bool LicenseNotAFile { get; set; }

    /// <summary>The registration credential; <see cref="TokenFromLicense"/> when it came
    /// out of the license rather than being typed.</summary>
    public string ApiToken { get; set; } = "";
    public bool TokenFromLicense { get; set; }

    // The instrument.
    public string? InstrumentFolder { get; set; }
    public InstrumentInfo? Info { get; set; }
    public string? PreviewPath { get; set; }

    /// <summary>The instrument's name: the type its info.xml gives.</summary>
    public string InstrumentName => Info?.Type?.Trim() ?? "";

    // The pack: PUBLISHER.NAME, a version, and whether it updates a previous one.
    public bool IsUpdate { get; set; }
    public string PreviousSisx { get; set; } = "";
    public string PackName { get; set; } = "";
    public string Version { get; set; } = "1.0";

    /// <summary>The pack id the seal step writes: the publisher's id, a dot, the pack name.</summary>
    public string? PackageId => Publisher == null ? null : Publisher.PublisherId + "." + PackName;

    // Sealing.
    public string OutputPath { get; set; } = "";
    public bool IncludeFullInstrumentAsDemo { get; set; }
    public string? SealedPath { get; set; }
    public string? SealedPackageId { get; set; }

    // Registering and selling.
    public string ServiceUrl { get; set; } = SealAndPublish.DefaultServiceUrl;
    public bool Registered { get; set; }
    public string ProductId { get; set; } = "";
    public bool SaleConnected { get; set; }

    /// <summary>The step the process was left at for later ("register" or "sale"), or null.</summary>
    public string? PendingStage { get; set; }

    // The buyer test.
    public string BuyerKey { get; set; } = "";
    public string? BuyerTestResult { get; set; }
}
