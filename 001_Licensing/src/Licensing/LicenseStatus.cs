/*
 * Immutable result that LicenseService.Current builds with an object initializer for each outcome.
 */
using System;

namespace InstrumentStudio.Licensing;

public sealed class LicenseStatus
{
    public bool IsValid { get; init; }
    public ProductEdition Edition { get; init; }
    /// <summary>
    /// Set only for the expired and fully valid outcomes.
    /// </summary>
    public DateTimeOffset? ExpiresUtc { get; init; }
    public bool AllowsDebug => true;
    public bool AllowsPackager => true;
    public bool AllowsRun => true;
    public string Message { get; init; } = "";
    public string Licensee { get; init; } = "";
}
