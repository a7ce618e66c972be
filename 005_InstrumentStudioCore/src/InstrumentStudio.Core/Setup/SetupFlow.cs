namespace InstrumentStudio.Core.Setup;

/// <summary>
/// A setup walk as one dialog shows it: the screen to draw, and the answers the person
/// gives to it. The dialog rebuilds the screen each time <see cref="Changed"/> fires.
/// </summary>
public interface ISetupFlow
{
    event Action? Changed;

    /// <summary>The question being asked now.</summary>
    SetupScreen Screen { get; }

    /// <summary>What, if anything, the caller should do with this session.</summary>
    SetupOutcome Outcome { get; }

    /// <summary>Moves on when the screen is answered; otherwise false and why.</summary>
    bool TryNext(out string? problem);

    void Back();

    void Cancel();

    /// <summary>Chooses one of the screen's options by its id.</summary>
    void Select(string id);

    /// <summary>The text typed on a screen that asks for text.</summary>
    void SetText(string text);
}

/// <summary>How a setup session ended, or that it has not yet.</summary>
public enum SetupOutcome
{
    /// <summary>Still going.</summary>
    Unanswered,

    /// <summary>Walked to the end: the values, and what to send, are ready.</summary>
    Finished,

    /// <summary>Walked to the end choosing to set the values by hand; nothing applies.</summary>
    Declined,

    /// <summary>Left before the end; nothing applies.</summary>
    Cancelled,
}

/// <summary>What a setup screen shows besides its heading and body.</summary>
public enum SetupScreenKind
{
    /// <summary>Nothing to choose: a notice or an explanation.</summary>
    Empty,

    /// <summary>One of a list of options.</summary>
    Pick,

    /// <summary>A line of text to type.</summary>
    Text,

    /// <summary>The review before finishing.</summary>
    Summary,
}
