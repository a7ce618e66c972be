/*
 * Handles three interactions of the panels view: asking for a panel name in a modal dialog,
 * searching the computer for panel files outside the panels folder and bringing in the chosen
 * ones, and starting a press on a window-capture tile on the design canvas. The name prompt and
 * the found-panel choice each check an override delegate first and use it in place of a dialog
 * when set. The search runs off the UI thread with the find button disabled until it ends, and
 * reports through the status text before refreshing the panel list. The tile press sets the
 * selection and press fields and captures the pointer to the canvas.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Threading;
using InstrumentStudio.Core.App;
using App = InstrumentStudio.Core.App;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Ui;
using SimulationPanel.Desktop.ViewModels;

namespace SimulationPanel.Desktop.Views
{
    public partial class PanelsView : UserControl
    {
        private async Task<string?> AskForPanelNameAsync(string? initial, string title)
        {
            var custom = NamePromptOverride;
            if (custom is not null) return custom(initial);
            // With no host window no dialog can be shown, so the initial name is returned as is
            // unless it is blank; for example "  " gives null.
            if (HostWindow is null) return string.IsNullOrWhiteSpace(initial) ? null : initial;

            // Stays null unless Save is clicked with non-blank text, so Cancel or closing the
            // window returns null.
            string? result = null;
            var box = new TextBox { Text = initial, Watermark = "Panel name" };
            var dlg = new Window
            {
                Title = title,
                Width = 420,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            var save = new Button { Content = "Save", IsDefault = true, MinWidth = 90,
                HorizontalContentAlignment = HorizontalAlignment.Center };
            var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90,
                HorizontalContentAlignment = HorizontalAlignment.Center };
            // Save with blank text does nothing and leaves the dialog open.
            save.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(box.Text)) { result = box.Text; dlg.Close(); } };
            cancel.Click += (_, _) => dlg.Close();
            dlg.Content = new StackPanel
            {
                Margin = new Thickness(Snap),
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = $"Panels are saved in {App.PanelsFolder.Current()} (Settings > Folders).",
                        TextWrapping = TextWrapping.Wrap },
                    box,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                                     HorizontalAlignment = HorizontalAlignment.Right, Children = { save, cancel } },
                },
            };
            dlg.Opened += (_, _) => box.Focus();
            // ShowDialog completes only after the window closes, so result is read after any click
            // handler has run.
            await dlg.ShowDialog(HostWindow);
            return result;
        }

        // Looks for panel files outside the panels folder and brings in the ones
        // the user picks. Returns how many were brought in.
        private async Task<int> FindPanelsAsync()
        {
            var folder = App.PanelsFolder.Current();
            var roots = FindPanelsRootsOverride?.Invoke() ?? InstrumentFinder.DefaultRoots();
            FindPanelsButton.IsEnabled = false;
            StatusText.Text = "Searching this computer for panels...";

            List<FoundPanel> found;
            try
            {
                // Search runs on the thread pool to keep the UI responsive; any exception ends the
                // search with a status message and a count of 0.
                found = await Task.Run(() => PanelFinder.Search(roots, folder));
            }
            catch (Exception ex)
            {
                StatusText.Text = "Panel search stopped: " + ex.Message;
                return 0;
            }
            finally
            {
                // The button is re-enabled whether the search succeeded or threw.
                FindPanelsButton.IsEnabled = true;
            }

            if (found.Count == 0)
            {
                StatusText.Text = "No panel files found outside " + folder + ".";
                return 0;
            }

            var choose = FindPanelsChoiceOverride;
            var choice = choose is not null
                ? choose(found)
                : await AskFoundPanelsAsync(found, folder);
            // A null choice and an empty pick list both count as nothing added.
            if (choice is null || choice.Value.Item1.Count == 0)
            {
                StatusText.Text = $"Found {found.Count} panel file(s); none added.";
                return 0;
            }

            var (picked, move) = choice.Value;
            var added = 0;
            var failed = new List<string>();
            // Each file is brought in separately, so one failure records its name and message and
            // the loop goes on, which can leave a partial import.
            foreach (var panel in picked)
            {
                try
                {
                    PanelFinder.Import(panel.Path, folder, move);
                    added++;
                }
                catch (Exception ex)
                {
                    failed.Add(Path.GetFileName(panel.Path) + ": " + ex.Message);
                }
            }

            // For example move false and added 1 gives "Added 1 panel to" the folder; any failures
            // are appended after it.
            StatusText.Text = $"{(move ? "Moved" : "Added")} {added} panel{(added == 1 ? "" : "s")} to {folder}."
                + (failed.Count > 0 ? " Could not bring in " + string.Join("; ", failed) : "");
            RefreshPanelList();
            return added;
        }

        private async Task OnCaptureTilePressedAsync(PointerPressedEventArgs e, InstrumentStudio.Core.Panel.WindowCaptureLayer layer)
        {
            e.Handled = true;
            // Parked or locked layers ignore the press, though it is still marked handled.
            if (layer.Parked || layer.Locked) return;
            var start = e.GetPosition(DesignCanvas);
            var onHandle = false;
            if (_captureTiles.TryGetValue(layer.Id, out var hot))
            {
                var hp = e.GetPosition(hot);
                // The handle test uses the press position relative to the tile, not the canvas.
                onHandle = InstrumentStudio.Core.Panel.PlacementGesture.OnHandle(hp.X, hp.Y, hot.Width, hot.Height);
            }
            _selected.Clear();
            _selected.Add(layer.Id);
            _vm.Selected = null;
            var right = e.GetCurrentPoint(DesignCanvas).Properties.IsRightButtonPressed;
            RebuildCanvas();
            if (right)
            {
                // The tile is looked up again after RebuildCanvas; if none exists for the id the
                // menu anchors to the canvas.
                CaptureMenu(layer).Open(_captureTiles.TryGetValue(layer.Id, out var rt)
                    ? (Control)rt : DesignCanvas);
                e.Handled = true;
                return;
            }
            // When placement is refused the press stops before any drag state is set.
            if (!await AllowPlaceCapture()) { e.Handled = true; return; }
            _press = start; _drag = null;
            // Resizing starts only if the press began on the handle and exactly one item is
            // selected.
            _sizing = onHandle && _selected.Count == 1;
            RememberOrigins();
            // Capturing the pointer keeps later pointer events on the canvas even when the pointer
            // leaves the tile.
            e.Pointer.Capture(DesignCanvas);
            e.Handled = true;
        }
    }
}
