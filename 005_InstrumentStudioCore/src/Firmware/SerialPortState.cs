namespace InstrumentStudio.Core.Hardware;

/// <summary>One row of the port box.</summary>
public sealed record SerialPortEntry(string Port, string Description, string Chip, SerialPortKind Kind, string Controller, bool Suggested = false, string? EspChip = null, string? Mac = null)
{
    /// <summary>Display text for the port box.</summary>
    public string Label => SerialPortCatalog.LabelFor(this);
}
