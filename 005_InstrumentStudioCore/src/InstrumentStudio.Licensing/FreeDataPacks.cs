namespace InstrumentStudio.Core.Aviation;

/// <summary>
/// The data packs that are available without a purchase.
/// </summary>
public static class FreeDataPacks
{
    public static readonly IReadOnlySet<string> Cycles = new HashSet<string>(
        ["map"],
        StringComparer.OrdinalIgnoreCase);

    public static bool IsFree(string? cycle) =>
        cycle is not null && Cycles.Contains(cycle);
}
