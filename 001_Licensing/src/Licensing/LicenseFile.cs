/*
 * Holds the JSON receipt shape: a record plus its Signature, which LicenseService reads to decide
 * the edition.
 */
using System;

namespace InstrumentStudio.Licensing;

public enum ProductEdition
{
    FreeApp,
    StoreAccount
}

public sealed class LicenseFile
{
    public LicenseRecord Record { get; set; } = new();
    public string Signature { get; set; } = "";
}

public sealed class LicenseRecord
{
    public string LicenseId { get; set; } = "";
    public string Licensee { get; set; } = "";
    public DateTimeOffset IssuedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ExpiresUtc { get; set; }
    /// <summary>
    /// Left blank, the record is not bound to any machine.
    /// </summary>
    public string MachineHash { get; set; } = "";
    public ProductEdition Edition { get; set; } = ProductEdition.FreeApp;
    public int Seats { get; set; } = 1;
}
