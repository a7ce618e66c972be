using Avalonia.Interactivity;

namespace SimulationPanel.Desktop.Views;

public partial class PanelsView
{
    /// <summary>The tray's "Hardware…": the panel's hardware setup, as its own button opens it.</summary>
    public void OpenDevices() => OnDeviceConfig(this, new RoutedEventArgs());
}
