using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using InstrumentStudio.Core.Panel;

namespace SimulationPanel.Desktop.Views;

/// <summary>
/// Exact position and size for the selected instruments, in panel pixels from the panel's origin.
/// A field left empty leaves that value alone; with the aspect lock on, a changed width or height
/// carries the other along in the first instrument's proportions.
/// </summary>
public static class PositionDialog
{
    public sealed record Result(double? X, double? Y, double? W, double? H);

    /// <summary>Null when cancelled.</summary>
    public static async Task<Result?> Show(Window? owner, IReadOnlyList<PanelInstrument> targets, PanelInstrument first)
    {
        Result? result = null;
        var many = targets.Count > 1;
        var x = Field(first.X);
        var y = Field(first.Y);
        var w = Field(first.Width);
        var h = Field(first.Height);
        var aspect = first.Height > 0 ? first.Width / first.Height : 1d;
        var lockAspect = new CheckBox { Content = "Keep aspect ratio", IsChecked = true };
        var syncing = false;
        w.TextChanged += (_, _) => Follow(w, h, v => v / aspect);
        h.TextChanged += (_, _) => Follow(h, w, v => v * aspect);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
        };
        Row(0, "X", x);
        Row(1, "Y", y);
        Row(2, "Width", w);
        Row(3, "Height", h);

        var dlg = new Window
        {
            Title = many ? $"Position and size of {targets.Count} instruments" : "Position and size",
            Width = 320,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };
        ok.Click += (_, _) =>
        {
            result = new Result(Read(x), Read(y), Read(w), Read(h));
            dlg.Close();
        };
        cancel.Click += (_, _) => dlg.Close();
        dlg.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Pixels from the panel's top-left corner. Leave a field empty to keep it as it is." , TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                grid,
                lockAspect,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { ok, cancel },
                },
            },
        };
        if (owner is null)
        {
            var closed = new TaskCompletionSource();
            dlg.Closed += (_, _) => closed.TrySetResult();
            dlg.Show();
            await closed.Task;
        }
        else
        {
            await dlg.ShowDialog(owner);
        }
        return result;

        void Row(int row, string label, TextBox box)
        {
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 8, 3) };
            box.Margin = new Thickness(0, 3);
            Grid.SetRow(text, row);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            grid.Children.Add(text);
            grid.Children.Add(box);
        }

        void Follow(TextBox changed, TextBox other, Func<double, double> toOther)
        {
            if (syncing || lockAspect.IsChecked != true || Read(changed) is not double v) return;
            syncing = true;
            other.Text = Math.Round(toOther(v)).ToString(CultureInfo.InvariantCulture);
            syncing = false;
        }
    }

    private static TextBox Field(double value)
        => new() { Text = Math.Round(value).ToString(CultureInfo.InvariantCulture) };

    private static double? Read(TextBox box)
        => double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}
