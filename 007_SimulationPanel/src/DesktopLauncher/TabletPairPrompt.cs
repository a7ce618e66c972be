namespace SimulationPanel.Desktop;

/// <summary>What the pairing window shows: the tablet, the code it must enter, and where.</summary>
public sealed class TabletPairPrompt
{
    public string? ViewerId { get; init; }
    public string TabletName { get; init; } = "Tablet";
    public string Code { get; init; } = "";
    public string Computer { get; init; } = "";
    public string Network { get; init; } = "";
    /// <summary>Show that this tier does not remember the device, so the code is asked every time.</summary>
    public bool BasicNote { get; init; }
}
