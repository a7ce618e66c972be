/*
 * Builds and shows a modal shortcut-reference dialog for one tab, filling a two-column grid from
 * the key/action pairs that ShortcutList.For returns. The window sizes its height to the rows, and
 * the Close button ends the dialog.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using InstrumentStudio.Core.App;

namespace InstrumentStudio.Desktop.Views;

/// <summary>The keyboard-shortcut reference panel, built in code. Content comes straight
/// from <see cref="ShortcutList"/>.</summary>
public static class KeyboardShortcutsWindow
{
    /// <summary>Opens the instrument-tab shortcuts as a modal window parented to
    /// <paramref name="owner"/>.</summary>
    public static Task Show(Window owner) => Show(owner, "Instrument");

    /// <summary>Opens the shortcuts relevant to <paramref name="tab"/> only.</summary>
    public static Task Show(Window owner, string tab)
    {
        var rows = ShortcutList.For(tab);
        // Keys get a fixed 140-pixel column and actions take the rest: 460 width minus 32 of
        // margin leaves 428, so actions get 288 pixels to wrap within. An empty list yields no
        // rows, only the Close button.
        var text = new Grid { ColumnDefinitions = new ColumnDefinitions("140,*") };
        for (var i = 0; i < rows.Count; i++)
        {
            // Each pair gets its own Auto row so a wrapped action grows its row; row i must match
            // the SetRow index below.
            text.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var keys = new SelectableTextBlock
            {
                Text = rows[i].Item1,
                FontFamily = new FontFamily("Consolas,Menlo,monospace"),
                Foreground = new SolidColorBrush(Color.Parse("#E0C27A")),
                Margin = new Thickness(0, 4),
            };
            var action = new SelectableTextBlock
            {
                Text = rows[i].Item2,
                Margin = new Thickness(0, 4),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            };
            Grid.SetRow(keys, i);
            Grid.SetRow(action, i);
            // Keys stay in the default column 0.
            Grid.SetColumn(action, 1);
            text.Children.Add(keys);
            text.Children.Add(action);
        }

        var box = new Window
        {
            Title = $"Keyboard shortcuts: {tab}",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#1B1E24")),
        };
        // Being both default and cancel, the button responds to Enter and Escape as well as
        // clicks.
        var closeButton = new Button
        {
            Content = "Close",
            IsDefault = true,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        closeButton.Click += (_, _) => box.Close();
        box.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children = { text, closeButton },
        };
        // The returned task completes when the dialog closes.
        return box.ShowDialog(owner);
    }
}
