using Avalonia.Controls;
using Avalonia.Threading;

namespace SimulationPanel.Desktop;

/// <summary>
/// Keeps a switch from taking a click while the values bound to it are still arriving, so a click
/// in that moment cannot flip a setting the person has not seen yet.
/// </summary>
public static class Focus
{
    /// <summary>The control takes no clicks until the queued binding work has run.</summary>
    public static void HoldClicksUntilDataBindingsSettle(Control control)
    {
        control.IsHitTestVisible = false;
        Dispatcher.UIThread.Post(() => control.IsHitTestVisible = true, DispatcherPriority.Background);
    }

    /// <summary>Lifts a hold at once.</summary>
    public static void ReleaseClicks(Control control) => control.IsHitTestVisible = true;
}
