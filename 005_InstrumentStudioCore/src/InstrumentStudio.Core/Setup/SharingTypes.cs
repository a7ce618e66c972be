/*
 * Plain data a setup flow hands to its view: a picker option record and a screen described by
 * kind, text, options, text box and navigation flags.
 */
namespace InstrumentStudio.Core.Setup;

public sealed record SetupPick(string Id, string Label, string? Detail);

public sealed class SetupScreen
{
    public SetupScreenKind Kind { get; init; }
    public string Heading { get; init; } = "";
    public string Body { get; init; } = "";
    public IReadOnlyList<SetupPick> Options { get; init; } = Array.Empty<SetupPick>();
    public string? SelectedId { get; init; }
    public bool ShowText { get; init; }
    public string Text { get; init; } = "";
    public string TextWatermark { get; init; } = "";
    public IReadOnlyList<string> Lines { get; init; } = Array.Empty<string>();
    public bool IsLast { get; init; }
    public bool CanBack { get; init; }
    /// <summary>
    /// Defaults to true, so a screen allows Next unless a flow turns it off.
    /// </summary>
    public bool CanNext { get; init; } = true;
}
