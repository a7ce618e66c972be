namespace InstrumentStudio.Core;

/// <summary>Data parsed from a package's info.xml.</summary>
public sealed class InstrumentInfo
{
    public string Uuid { get; init; } = "";
    public string Aircraft { get; init; } = "";
    public string Type { get; init; } = "";
    public string Author { get; init; } = "";
    public string Description { get; init; } = "";
    public int Version { get; init; } = 1;
    public int PrefWidth { get; init; } = 400;
    public int PrefHeight { get; init; } = 400;
    public bool CompatibleXpl { get; init; } = true;
    public string RootPath { get; init; } = "";

    /// The package's help address, when it has one.
    public string? HelpUrl { get; init; }

    /// Profile that replaces this one, if any.
    public string SupersededBy { get; init; } = "";

    /// Retirement note shown by readers.
    public string SupersededNote { get; init; } = "";

    /// Aircraft UUID the data belongs to; may be empty.
    public string DataUuid { get; init; } = "";

    /// Where the data came from; retained per row so a mixed library stays readable.
    public string DataProduct { get; init; } = "";

    public bool? DataNav { get; init; }
    public bool? DataCycle { get; init; }
    public bool? DataMap { get; init; }
    public bool? DataObstacles { get; init; }
    public bool? DataTerrain { get; init; }

    /// Navigation flag, falling back to DataCycle when DataNav is not set.
    public bool? NavFlag => DataNav ?? DataCycle;

    /// True when the package declares any of its data needs itself.
    public bool HasDataDeclaration =>
        DataNav.HasValue || DataCycle.HasValue || DataMap.HasValue || DataObstacles.HasValue || DataTerrain.HasValue;
}
