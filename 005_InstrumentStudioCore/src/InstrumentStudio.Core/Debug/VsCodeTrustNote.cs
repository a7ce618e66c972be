namespace InstrumentStudio.Core.Debug;

/// <summary>
/// The texts of the note shown before VS Code asks about workspace trust, and
/// the setting that hides it ("1" hides, anything else shows).
/// </summary>
public static class VsCodeTrustNote
{
    public const string UniversalSentence =
        "Workspace trust is a VS Code feature, not an Instrument Studio one: VS Code asks it "
        + "for every folder it opens, and \"No\" keeps a folder in restricted mode.";

    public const string HideSentence =
        "You can hide this note before Load in VS Code. It stays in the Help menu.";

    public const string HideCheckLabel = "Don't show this note before Load in VS Code";

    public static bool IsHidden(string? setting) => setting == "1";
}
