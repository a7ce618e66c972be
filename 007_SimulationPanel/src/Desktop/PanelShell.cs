using Avalonia.Controls;
using SimulationPanel.Desktop.Views;

namespace SimulationPanel.Desktop;

/// <summary>
/// How the panel side reaches the Studio window without knowing it: the desktop sets both at
/// start-up (App), the tray and the pairing use them.
/// </summary>
public static class PanelShell
{
    /// <summary>Shows the Studio window on its Panels tab and returns it.</summary>
    public static Func<Window> OpenDesigner { get; set; } =
        () => throw new InvalidOperationException("The Studio window is not set up yet.");

    /// <summary>The Panels view inside a window opened by <see cref="OpenDesigner"/>, if it has one.</summary>
    public static Func<Window, PanelsView?> FindView { get; set; } = _ => null;
}
