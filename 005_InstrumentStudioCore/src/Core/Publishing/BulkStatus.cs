namespace InstrumentStudio.Core.Publishing;

/// <summary>
/// Where one folder of a bulk packaging run stands.
/// </summary>
public enum BulkStatus
{
    Pending,
    Sealed,
    Registered,
    Skipped,
    Failed,
}
