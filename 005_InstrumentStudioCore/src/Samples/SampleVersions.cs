using System.Collections.Generic;

namespace InstrumentStudio.Core.Samples;

/// <summary>
/// Version comparison, separate from hash comparison. Equal version with a different file is still a change; version orders only.
/// </summary>
public enum SampleVersionOrder { ShippedNewer, InstalledNewer, Same, Unknown }

public static class SampleVersions
{
    /// <summary>Numeric compare when both sides are plain integers; anything else is Unknown, never Same.</summary>
    public static SampleVersionOrder Order(string? installed, string? shipped)
    {
        if (!int.TryParse(installed?.Trim(), out var a) || !int.TryParse(shipped?.Trim(), out var b))
            return SampleVersionOrder.Unknown;
        if (a > b) return SampleVersionOrder.InstalledNewer;
        if (b > a) return SampleVersionOrder.ShippedNewer;
        return SampleVersionOrder.Same;
    }

    /// <summary>Reason text for a changed sample, prefixed when the installed copy was edited.</summary>
    public static string ConflictReason(SampleVersionOrder order, bool edited, string? installed, string? shipped)
    {
        var prefix = edited ? "The installed copy was edited since it was installed. " : "";
        return order switch
        {
            SampleVersionOrder.ShippedNewer =>
                prefix + $"A newer sample ships with this build (installed version {installed}, shipped version {shipped}). The installed copy stays unless Replace is chosen.",
            SampleVersionOrder.Same =>
                prefix + $"The files differ, and both copies are version {shipped}. A different file is not a newer version. The installed copy stays unless Replace is chosen.",
            _ =>
                prefix + "The files differ, and the version numbers could not be compared. This is not treated as an update. The installed copy stays unless Replace is chosen.",
        };
    }
}

/// <summary>Detail for a changed row.</summary>
public sealed class SampleChange
{
    public SampleItem Item { get; init; } = new();
    public string InstalledPath { get; init; } = "";      // instrument directory or panel file
    public string InstalledVersion { get; init; } = "";
    public bool Edited { get; init; }
    public bool CanReplace { get; init; } = true;
    /// <summary>Where Keep both puts the shipped copy.</summary>
    public string KeepBothName { get; init; } = "";
    public string Reason { get; init; } = "";
    /// <summary>True when no install record exists for the sample.</summary>
    public bool Unrecorded { get; init; }
}

public sealed class SamplePlan
{
    public List<SampleItem> Missing { get; } = new();
    public List<SampleItem> Unchanged { get; } = new();
    public List<SampleChange> Changed { get; } = new();
}
