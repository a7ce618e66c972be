namespace InstrumentStudio.Core.Panel;

/// <summary>How a window-picture layer stands against the windows open now.</summary>
public enum WindowBindKind
{
    /// <summary>No window matches; the layer waits.</summary>
    Missing,
    /// <summary>One window matches and may be captured.</summary>
    Unique,
    /// <summary>Several windows match equally; the user chooses.</summary>
    Ambiguous,
    /// <summary>The matching window is minimized.</summary>
    Minimized
}
