using Avalonia.Controls;
using InstrumentStudio.Core.Hardware;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>Last committed value per user property, shared by the Enter and Tab write paths.</summary>
    private sealed class PropFieldState
    {
        public PropFieldState(
            string committed)
        {
            Committed = committed;
        }

        public string Committed
        {
            get; set;
        }
    }

    private sealed record HwEntry(
        string Text,
        HardwareProfile Profile)
    {
        public override string ToString()
        {
            return Text;
        }
    }
}
