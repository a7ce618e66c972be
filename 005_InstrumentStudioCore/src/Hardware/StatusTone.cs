namespace InstrumentStudio.Core.Hardware;

/// The tone of a status line.
public enum StatusTone
{
    Neutral,
    Warning,
    Error,
}
