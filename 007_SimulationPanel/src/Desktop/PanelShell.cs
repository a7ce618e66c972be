using Avalonia.Controls;
using SimulationPanel.Desktop.Views;

namespace SimulationPanel.Desktop;

/// <summary>
/// The Studio window as the panel side sees it. The desktop host owns which window that is and
/// sets both hooks at start-up.
/// </summary>
public static class PanelShell
{
    /// <summary>Shows the Studio window on its Panels tab, opening one when none is open, and
    /// returns it.</summary>
    public static Func<Window> OpenDesigner { get; set; } =
        () => throw new InvalidOperationException("No Studio window is set up in this process.");

    /// <summary>The panel editor inside a window <see cref="OpenDesigner"/> returned, or null.</summary>
    public static Func<Window, PanelsView?> FindView { get; set; } = _ => null;
}
