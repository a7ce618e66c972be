using Avalonia.Controls;
using InstrumentStudio.Core;

namespace SimulationPanel.Desktop.Views;

/// <summary>
/// Brings a second "single instance" window in front of whatever opened it.
/// </summary>
/// <remarks>
/// Whether to restore and activate is decided by
/// <see cref="SingleWindowGate.ForExisting"/>. Activation briefly toggles
/// Topmost so the window is raised above the others.
/// </remarks>
internal static class WindowBringToFront
{
    public static void Apply(Window window)
    {
        var attention = SingleWindowGate.ForExisting(window.WindowState == WindowState.Minimized);

        if (attention.Restore)
            window.WindowState = WindowState.Normal;
        if (!attention.Activate)
            return;

        window.Topmost = true;
        window.Activate();
        window.Topmost = false;
    }
}
