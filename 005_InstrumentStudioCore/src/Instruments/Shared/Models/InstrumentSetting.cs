namespace InstrumentStudio.Core.Setup;

/// <summary>
///     A named control value one instrument offers a simulator: just a name and a one-line note.
/// </summary>
public sealed record InstrumentSetting(string Name, string Description);
