namespace SimulationPanel.Desktop.Views;

/// <summary>The window title of a panel, with the dot that marks unsaved changes.</summary>
public static class PanelTitles
{
    public static string WithDirty(string? baseTitle, bool dirty)
    {
        var title = string.IsNullOrWhiteSpace(baseTitle) ? "Simulation Instruments Studio" : baseTitle;
        return dirty ? "• " + title : title;
    }
}
