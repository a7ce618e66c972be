using Avalonia.Controls;
using SimulationPanel.Desktop.Views;

namespace SimulationPanel.Desktop;

/// <summary>
/// How the panel side reaches "the Studio window" without knowing which window that is: the desktop
/// program sets both at start-up.
/// </summary>
public static class PanelShell
{
    /// <summary>Opens (or brings back) the Studio window on its panels tab and returns it.</summary>
    public static Func<Window> OpenDesigner { get; set; } =
        () => throw new InvalidOperationException("No Studio window is set up.");

    /// <summary>The panels view inside a Studio window, or null when the window has none.</summary>
    public static Func<Window, PanelsView?> FindView { get; set; } = _ => null;
}
