namespace InstrumentStudio.Core.Publishing;

/// <summary>
/// One instrument folder in a bulk packaging run.
/// </summary>
public sealed class BulkItem
{
    public string? Uuid { get; init; }

    /// <summary>Why the folder cannot be packaged, or null.</summary>
    public string? Invalid { get; init; }

    public bool AlreadySealed { get; set; }
    public BulkStatus Status { get; set; }
    public string? PackageId { get; set; }
    public string Folder { get; init; } = "";
    public string RelativePath { get; init; } = "";
    public string Name { get; init; } = "";
    public string PackName { get; set; } = "";
    public bool Selected { get; set; } = true;
    public string OutputPath { get; set; } = "";
    public string Reason { get; set; } = "";
}
