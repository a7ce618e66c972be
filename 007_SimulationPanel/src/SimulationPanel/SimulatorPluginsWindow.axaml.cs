using InstrumentStudio.Core;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using Call = InstrumentStudio.Core.PluginDialog.Sim;

namespace SimulationPanel.Desktop.Views;

/// <summary>
/// All simulator plugins in one place (X-Plane 11, X-Plane 12, MSFS 2020,
/// MSFS 2024).
///
/// The window asks questions; every answer comes from <see cref="PluginDialog"/>.
/// </summary>
public sealed partial class SimulatorPluginsWindow : Window
{
    static readonly SingleWindowGate Gate = new();

    static readonly SolidColorBrush Ink = new(Color.Parse("#D0D3D8"));
    static readonly SolidColorBrush Muted = new(Color.Parse("#8A8F99"));
    static readonly SolidColorBrush Note = new(Color.Parse("#B0B4BC"));
    static readonly SolidColorBrush Alert = new(Color.Parse("#E0B04F"));

    readonly Func<string?> _preferredRoot;          // X-Plane root the user already knows
    readonly Action? _openFolders;                  // hand off to the folders window
    readonly Action<string> _report;                // status line ("installed!")

    readonly RowUi[] _rows;

    string? _xp11, _xp12;
    string? _xpBundled;
    string? _msfsPackage;
    IReadOnlyList<MsfsCommunity.Install> _msfs = Array.Empty<MsfsCommunity.Install>();

    /// <summary>
    /// One simulator's row: status line, install button, and an expander with
    /// details and a secondary action.
    /// </summary>
    sealed class RowUi
    {
        public StackPanel Panel { get; }

        readonly TextBlock _status;
        readonly Button _primary;
        readonly Expander _details;
        readonly SelectableTextBlock _body;
        readonly Button _secondary;

        public RowUi(StackPanel panel, TextBlock status, Button primary,
                     Expander details, SelectableTextBlock body, Button secondary)
        {
            Panel = panel;
            _status = status;
            _primary = primary;
            _details = details;
            _body = body;
            _secondary = secondary;
        }

        /// <summary>Push a <see cref="PluginDialog.Row"/> onto the widgets.</summary>
        public void Apply(PluginDialog.Row row)
        {
            _status.Text = row.Status;
            _status.Foreground = row.Muted ? Muted : Ink;
            _primary.IsVisible = row.Primary != PluginDialog.PrimaryAction.None;
            _primary.Content = PluginDialog.PrimaryLabel(row.Primary);

            _details.IsVisible = row.Details != null;
            if (row.Details != null)
                _body.Text = row.Details;
            _secondary.IsVisible = row.Secondary != PluginDialog.SecondaryAction.None;
            _secondary.Content = PluginDialog.SecondaryLabel(row.Secondary);
            _secondary.Tag = row.Secondary;
        }
    }
}
