using System.Collections.Generic;
using Avalonia.Controls;
using InstrumentStudio.Core.Panel;

namespace SimulationPanel.Desktop.Views;

/// <summary>
/// Puts the design canvas's tiles in the one stack order <see cref="PanelStack"/> works out:
/// the first piece is drawn at the back, the last at the front.
/// </summary>
public static class StackCanvas
{
    public static void Apply(Canvas canvas, IReadOnlyList<StackPiece> order, IReadOnlyDictionary<string, Control> controls)
    {
        for (var i = 0; i < order.Count; i++)
        {
            if (controls.TryGetValue(order[i].Id, out var control) && canvas.Children.Contains(control))
                control.ZIndex = i;
        }
    }
}
