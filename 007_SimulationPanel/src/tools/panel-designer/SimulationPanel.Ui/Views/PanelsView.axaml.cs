/*
 * Runs two click handlers of the panel designer view. OnPanelAuto gets a saved path, builds a
 * modal dialog in code for editing the panel's aircraft match rules and its auto-launch flag, then
 * writes the result to the panel file and to the startup settings' panel list, updates
 * start-with-Windows and the tray helper, and refreshes the list and description. Its local
 * functions Asg, ConnectedAircraft, Live and Btn share the row list, the aircraft watcher and the
 * result string through closures. A one-second timer re-polls the connected sims while the dialog
 * is open. OnCatalogCopy puts a catalog item's local path on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;

namespace SimulationPanel.Desktop.Views;

public partial class PanelsView : UserControl
{
    private async void OnPanelAuto(object? sender, RoutedEventArgs e)
    {
        // A null path means there is no file on disk to attach rules to, so nothing below runs.
        string? path = await EnsureSavedAsync();
        if (path == null)
        {
            return;
        }

        var startup = AutoLaunchSettings.Load();

        // A panel already marked: KEEP its match rules. MERGE the disk copy only when the
        // editor is empty - never overwrite rules typed on an unsaved change.
        bool already = startup.Panels.Contains(path,
            StringComparer.OrdinalIgnoreCase);
        if (already)
        {
            try
            {
                PanelDocument disk = PanelDocumentIO.Load(path);
                var cur = _vm.Document.Match;
                // The pattern is true for both a null and an empty rule list, so typed rules are
                // never replaced.
                if (cur is not { Count: > 0 })
                {
                    _vm.Document.Match = disk.Match;
                    _vm.Document.AutoLaunch = disk.AutoLaunch;
                }
            }
            catch
            {
                // keep the editor as-is on a bad file
            }
        }

        // This is the rule set the rows start from: the editor's own rules, or the disk copy
        // merged above.
        var m = _vm.Document.Match ?? [];
        string[] simNames = ["Any", "MSFS 2024", "MSFS 2020", "MSFS", "X-Plane"];

        // The watcher is disposed when this block ends, after the dialog has closed and the result
        // has been saved.
        using (AircraftWatcher watcher = new())
        {
            StackPanel rows = new() { Spacing = 6 };
            TextBlock empty = new()
            {
                Text = "No rules yet. Add the aircraft loaded now, or add a rule and type a match.",
                Opacity = 0.7,
                FontSize = EdgeSnapScreenPx,
                TextWrapping = TextWrapping.Wrap
            };
            // Holds every live row in display order; Save builds the rules only from this list,
            // not from the row controls.
            List<(ComboBox Sim, TextBox Aircraft, Control Row)> list = [];
            foreach (PanelMatch pm in m)
            {
                // The aircraft list is joined with ", ", which the save step splits back on commas
                // and semicolons.
                Asg(AircraftMatch.SimNameFromCode(pm.Sim), string.Join(", ", pm.Aircraft));
            }

            TextBlock current = new TextBlock { FontSize = EdgeSnapScreenPx, Opacity = 0.8, TextWrapping = TextWrapping.Wrap };
            Button addCurrent = new Button { Content = "Add current aircraft" };
            addCurrent.Click += (_, _) =>
            {
                List<(string SimTitle, string Title)> now = ConnectedAircraft();
                if (now.Count == 0)
                {
                    return;
                }
                // Skip what's already there.
                foreach ((string simTitle, string title) in now)
                {
                    // A loaded aircraft counts as present when a row has the same sim and its
                    // text, with any version tail trimmed, is within MatchThreshold of the
                    // reported title by AircraftQuery.Dist.
                    bool have = list.Any(it =>
                        AircraftMatch.SimNameFromCode(it.Sim.SelectedItem as string ?? "") == simTitle &&
                        AircraftQuery.Dist(
                            AircraftQuery.Split(AircraftQuery.TrimVersionTail(it.Aircraft.Text ?? "")),
                            AircraftQuery.Split(title)) <= AircraftQuery.MatchThreshold);
                    if (!have)
                    {
                        Asg(simTitle, title);
                    }
                }
            };

            Button addNew = new Button { Content = "Add rule" };
            // A new row starts as "Any" with empty text; if it is left empty it is dropped on
            // save.
            addNew.Click += (_, _) => Asg(simNames[0], "");

            DispatcherTimer ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            ticker.Tick += (_, _) => Live();
            // One call now so the button state and the "Loaded now" text are right before the
            // first tick.
            Live();
            ToolTip.SetShowOnDisabled(addCurrent, true);
            ToolTip.SetTip(addCurrent,
                "Adds a rule for the aircraft loaded in the connected sim (MSFS or X-Plane)");

            CheckBox auto = new()
            {
                Content = "Auto-launch this panel",
                IsChecked = _vm.Document.AutoLaunch ?? (m.Count == 0)
            };
            CheckBox startup2 = StartupCheckBox(startup, m.Count);

            // Only the Save button changes this; closing the window any other way leaves "cancel"
            // and nothing is written.
            string result = "cancel";
            Window dialog = new Window
            {
                Title = $"Auto-launch {_vm.Document.Name}",
                Width = 560,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
            buttons.Children.Add(Btn("Cancel", "cancel", false));
            buttons.Children.Add(Btn("Save", "ok", true));
            dialog.Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 10,
                Children =
                {
                    auto,
                    new TextBlock { Text = "Aircraft this panel is for (also used by Studio):", FontWeight = FontWeight.SemiBold },
                    new ScrollViewer { Content = rows, MaxHeight = 260 },
                    empty,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { addCurrent, addNew }
                    },
                    current,
                    new TextBlock
                    {
                        Text = "The panel closes again when the aircraft changes to one no rule matches.",
                        Opacity = 0.7,
                        FontSize = EdgeSnapScreenPx,
                        TextWrapping = TextWrapping.Wrap
                    },
                    startup2,
                    buttons
                }
            };
            ticker.Start();

            try
            {
                // The finally block stops the timer even if showing the dialog throws.
                await dialog.ShowDialog(HostWindow);
            }
            finally { ticker.Stop(); }

            if (result == "cancel")
            {
                return;
            }

            // rows with no aircraft text are dropped - forgotten; 0 rules clears the match
            bool auto2 = auto.IsChecked == true;
            // Each row's text is split on commas and semicolons, trimmed, with empty entries
            // removed. For example, "C172, *Baron*;" gives ["C172", "*Baron*"]. Rows left with no
            // entries are filtered out.
            var kept = list.Select(it => new PanelMatch
            {
                Sim = AircraftMatch.SimCodeFromName(it.Sim.SelectedItem as string),
                Aircraft = (it.Aircraft.Text ?? "").Split(
                    [',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries
                ).ToList()
            }).Where(pm => pm.Aircraft.Count > 0).ToList();
            // Zero rules are stored as null rather than as an empty list.
            _vm.Document.Match = kept.Count > 0 ? kept : null;
            _vm.Document.AutoLaunch = auto2;
            PanelDocumentIO.Save(path, _vm.Document);
            MarkSaved(); // just wrote the file - not "unsaved changes"
            // Every case-insensitive copy of the path is removed first, so the path is listed at
            // most once and is re-added only while rules remain, even when auto-launch is off.
            startup.Panels.RemoveAll(p =>
                string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            if (kept.Count > 0)
            {
                startup.Panels.Add(path);
            }

            startup.Save();
            // The panel file and settings are already saved at this point; a failure here only
            // replaces the status text.
            try
            {
                PanelLauncher.SetStartWithWindows(startup2.IsChecked == true);
                if (auto2 && kept.Count > 0)
                {
                    PanelLauncher.StartTrayIfNeeded();
                }

                // With auto-launch on and two rules, for example, this reads: "X" will open when
                // C172 (MSFS) or *Baron* (X-Plane) loads.
                StatusText.Text = kept.Count == 0
                    ? "Auto-launch removed for this panel."
                    : !auto2
                        ? $"Auto-launch is off for \"{_vm.Document.Name}\" ({kept.Count} rule(s) kept)."
                        : $"\"{_vm.Document.Name}\" will open when " +
                          string.Join(" or ", kept.Select(m2 =>
                              $"{string.Join(", ", m2.Aircraft)} ({AircraftMatch.SimNameFromCode(m2.Sim)})")) +
                          " loads. The helper is in the notification area.";
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
            }

            // The list is rebuilt only in panels mode.
            if (PanelsMode)
            {
                RefreshPanelList();
            }

            // the just-saved panel may be the one shown - keep the side in sync
            if (((PanelList.SelectedItem as ListBoxItem)?.Tag is PanelEntry cur
                 && PathCmp.SamePathOrFalse(cur.Path, path)))
            {
                ShowPanelDescription(cur);
            }

            // Runs only after everything else has been saved and shown.
            if (auto2 && kept.Count > 0)
            {
                await FirewallNoticeOnceAsync();
            }

            // One rule row: the sim, the aircraft globs, and a Remove button.
            void Asg(string sim, string aircraft)
            {
                // A sim name not in simNames falls back to "Any".
                ComboBox simBox = new() { ItemsSource = simNames, SelectedItem = simNames.Contains(sim) ? sim : "Any", Width = 120 };
                TextBox box = new() { Text = aircraft, Watermark = "C172, *Baron*, Asobo_C172SP* or * for any" };
                ToolTip.SetTip(box, "Each entry is matched against the ICAO code, the aircraft title, the .acf/.cfg path and its file or folder name. * stands for any characters, ? for one. Case does not matter. Separate several with commas.");
                Button remove = new() { Content = "Remove" };
                Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("Auto,6,*,6,Auto") };
                Grid.SetColumn(box, 2);
                Grid.SetColumn(remove, 4);
                grid.Children.Add(simBox);
                grid.Children.Add(box);
                grid.Children.Add(remove);
                // The remove handler captures this tuple. List.Remove compares its three control
                // references, so it removes exactly this row.
                var entry = (simBox, box, (Control)grid);
                remove.Click += (_, _) =>
                {
                    list.Remove(entry);
                    rows.Children.Remove(grid);
                    // Keeps the empty-state hint in step with the row count after every add and
                    // remove.
                    empty.IsVisible = list.Count == 0;
                };
                list.Add(entry);
                rows.Children.Add(grid);
                empty.IsVisible = list.Count == 0;
            }

            // The aircraft loaded now in each connected sim, as the sim's name and the text a rule matches.
            List<(string SimTitle, string Title)> ConnectedAircraft()
            {
                // MSFS reports only when it is opened, so that is added here on top of
                // whatever the watcher has recorded.
                var loaded = watcher.Loaded().ToList();
                // Adds the live MSFS connection only when the watcher has no MSFS entry, so the
                // same sim is not listed twice.
                if (!loaded.Any(n => n.Sim.StartsWith("MSFS", StringComparison.Ordinal))
                    && InstrumentStudio.Core.Live.Sim.IsOpen
                    && InstrumentStudio.Core.Live.Sim.AircraftPath.Length > 0)
                {
                    loaded.Add(new AutoLaunchSims.Loaded(
                        InstrumentStudio.Core.Live.Sim.SimProduct.Length > 0
                            ? InstrumentStudio.Core.Live.Sim.SimProduct : "MSFS",
                        "",
                        InstrumentStudio.Core.Live.Sim.AircraftPath));
                }
                // X-Plane is matched by its ICAO code, or by its name when the code is empty;
                // other sims go through MsfsMatchText.
                return loaded.Select(n => (n.Sim, n.Sim == "X-Plane"
                    ? (n.Icao.Length > 0 ? n.Icao : n.Name)
                    : AutoLaunchSims.MsfsMatchText(n.Name))).ToList();
            }

            // What is loaded now, shown under the rules.
            void Live()
            {
                var now = ConnectedAircraft();
                addCurrent.IsEnabled = now.Count > 0;
                // With nothing loaded, the text tells apart an open MSFS connection that has not
                // reported an aircraft from no connection at all.
                current.Text = now.Count == 0
                    ? (InstrumentStudio.Core.Live.Sim.IsOpen ? "MSFS connected; waiting for it to report the aircraft." : "No sim connected.")
                    : "Loaded now: " + string.Join("; ", now.Select(n => n.SimTitle + " " + n.Title));
            }

            // A dialog button: records its answer and closes the dialog.
            Button Btn(string text, string answer, bool isDefault)
            {
                // IsDefault lets Enter trigger Save, and IsCancel lets Escape trigger Cancel.
                Button button = new()
                {
                    Content = text,
                    IsDefault = isDefault,
                    IsCancel = !isDefault,
                    MinWidth = 90,
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center
                };
                button.Click += (_, _) =>
                {
                    // The answer is set before Close so the code after ShowDialog sees it.
                    result = answer;
                    dialog.Close();
                };
                return button;
            }
        }
    }

    private async void OnCatalogCopy(object? sender, RoutedEventArgs e)
    {
        // Returns unless the sender's data context is a CatalogItem with a non-null LocalPath.
        if ((sender as global::Avalonia.Controls.Control)?.DataContext is not CatalogItem { LocalPath: { } localPath })
        {
            return;
        }

        global::Avalonia.Input.Platform.IClipboard? clip = TopLevel.GetTopLevel(this)?.Clipboard;
        // The clipboard is reached through the control's top-level window, which can be absent.
        if (clip is not null)
        {
            await clip.SetTextAsync(localPath);
        }

        StatusText.Text = $"Copied: {localPath}";
    }
}
