using Avalonia.Controls;

namespace SimulationPanel.Desktop.Views;

/// <summary>The hardware tray shown beside the panel editor.</summary>
public sealed class HardwareTrayView : UserControl
{
}
