/*
 * Code-behind for the panel list view. It builds a help panel, hidden at first, with one pair of
 * tips for each of the two simulators and a note about keyboards. It also handles the list's
 * pointer input. A left press records where the pointer went down and which panel entry was
 * pressed, and a later move past a small distance starts a copy drag carrying that entry's path. A
 * right press selects the row under the pointer, and the context menu opens only when the selected
 * row holds a panel entry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using InstrumentStudio.Core.Panel;
using System;
using System.ComponentModel;
using SimulationPanel.Desktop;

namespace SimulationPanel.Desktop.Views;

public partial class PanelsView : UserControl
{
    /// <summary>
    /// Callers must set IsVisible themselves. Each simulator adds a bold name line and then a
    /// wrapped tip line, Msfs first, followed by the keyboard note.
    /// </summary>
    internal static StackPanel BuildCapturePopoutHelp()
    {
        StackPanel help = new()
        {
            Name = "CapturePopoutHelpBody",
            IsVisible = false,
            Spacing = 4,
        };

        void AddTip(PopoutSim sim)
        {
            help.Children.Add(new TextBlock
            {
                Text = PopoutTips.Name(sim),
                Foreground = Brushes.White,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            });
            help.Children.Add(new TextBlock
            {
                Text = PopoutTips.Tip(sim),
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        AddTip(PopoutSim.Msfs);
        AddTip(PopoutSim.XPlane);

        help.Children.Add(new TextBlock
        {
            Name = "CapturePopoutKeyboard",
            Text = "Pop-out keystrokes need a real keyboard. A remote-desktop app on a phone may not send Right Alt.",
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Opacity = 0.75,
            Margin = new Thickness(0, 2, 0, 0),
        });
        return help;
    }

    private void Back_Click(object? sender, EventArgs e) => Closed?.Invoke(this, EventArgs.Empty);

    private void ClearPanelFilterBtn_Click(object? sender, RoutedEventArgs e)
        => PanelAircraftFilter.Text = "";

    private void PanelList_PreviewMouseLeftButtonDown(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(PanelList).Properties.IsLeftButtonPressed) return;
        _panelPress = e.GetPosition(PanelList);
        // When the press is not inside a row carrying a PanelEntry tag, the currently selected
        // row's entry is used instead.
        _panelDrag = e.Source is Control element
            ? element.FindAncestorOfType<ListBoxItem>()?.Tag as PanelEntry
            : null;
        if (_panelDrag is null && PanelList.SelectedItem is ListBoxItem selected)
            _panelDrag = selected.Tag as PanelEntry;
    }

    private async void PanelList_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_panelPress is not { } press || _panelDrag is null) return;
        if (!e.GetCurrentPoint(PanelList).Properties.IsLeftButtonPressed)
        {
            // The button was released before the threshold was reached, so the pending press is
            // dropped and later moves cannot start a drag.
            _panelPress = null;
            return;
        }
        var pos = e.GetPosition(PanelList);
        // This threshold sums the horizontal and vertical distances. A move of 5 across and 2 down
        // totals 7, so no drag starts; 5 across and 3 down totals 8, so the drag starts.
        if (Math.Abs(pos.X - press.X) + Math.Abs(pos.Y - press.Y) < 8) return;

        string path = _panelDrag.Path;
        // The pending state is cleared before awaiting, so moves that arrive during the drag
        // cannot start a second one.
        _panelPress = null;
        _panelDrag = null;
        DataObject data = new();
        data.Set(PanelDragFormat, path);
        await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy);
    }

    private void PanelList_PreviewMouseRightButtonDown(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(PanelList).Properties.IsRightButtonPressed) return;
        // Selecting the row under the pointer first makes the context menu act on the row that was
        // clicked.
        SelectRowAt(e.Source as Visual);
    }

    private async void PanelList_PanelDataWizard_Click(object? sender, RoutedEventArgs e)
        => await RunPanelListDataWizard();

    private void PanelListContext_Auto(object? sender, CancelEventArgs e)
    {
        // This cancels the opening of the context menu.
        if (PanelList.SelectedItem is not ListBoxItem { Tag: PanelEntry }) e.Cancel = true;
    }

    private void SetStatus(string text) => StatusText.Text = text;
}
