/*
 * Handles the designer's file, shortcut, library, license and panel-list commands for one part of
 * the PanelsView class. Host menu names go through HostCommand into the same handlers the toolbar
 * uses. Shortcut creation first saves the document through EnsureSavedAsync and afterwards may
 * show a one-time firewall notice. LoadAllLibraries rescans the sample and library folders, and it
 * runs again after drag-and-drop installs and after the folder dialog confirms. Removing an
 * aircraft from a saved panel rewrites that file, copies the change into the open document when it
 * is the same file, then refreshes the list and its chips. Static hooks let tests replace the
 * confirm dialog and the panel search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.Sealing;
using InstrumentStudio.Ui;

namespace SimulationPanel.Desktop.Views
{
    public partial class PanelsView
    {
        /// <summary>Run a file command by its name, as the host's menu sends it.</summary>
        public void HostCommand(string name)
        {
            // One args object is built per call and handed to whichever handler runs, with this
            // view as the sender.
            var args = new RoutedEventArgs();
            // A name that matches no case does nothing; names are compared exactly, so "Save"
            // would not match "save".
            switch (name)
            {
                case "new": OnNewPanel(this, args); break;
                case "open": OnOpenPanel(this, args); break;
                case "save": OnSave(this, args); break;
                case "saveas": OnSavePanel(this, args); break;
                case "undo": OnUndo(this, args); break;
                case "redo": OnRedo(this, args); break;
                case "delete": OnRemove(this, args); break;
                case "desktopshortcut": OnDesktopShortcut(this, args); break;
                case "startshortcut": OnStartMenuShortcut(this, args); break;
                case "help": OnHelp(this, args); break;
            }
        }

        // ---------- toolbar commands ----------
        private async Task<string?> EnsureSavedAsync()
        {
            // Full screen follows the placement: a "custom" placement is saved as windowed.
            _vm.Document.Display.Fullscreen = !string.Equals(_vm.Document.Display.Placement, "custom", StringComparison.OrdinalIgnoreCase);

            // A known path whose file still exists is overwritten in place. If the file was
            // deleted, the code falls through and a new path is chosen.
            if (_panelPath != null && File.Exists(_panelPath))
            {
                PanelDocumentIO.Save(_panelPath, _vm.Document);
                return _panelPath;
            }
            // If this yields null, nothing is written and null tells the caller to stop.
            var chosen = await ChoosePanelPathAsync(ask: false);
            if (chosen == null) return null;
            PanelDocumentIO.Save(chosen, _vm.Document);
            // The chosen path is kept so that later saves and shortcuts go to the same file.
            _panelPath = chosen;
            return chosen;
        }

        /// <summary>
        /// Both handlers only pick the target folder and the wording; MakeShortcutAsync catches its
        /// own errors, so nothing escapes these async void handlers.
        /// </summary>
        private async void OnDesktopShortcut(object? sender, RoutedEventArgs e) => await MakeShortcutAsync(PanelLauncher.DesktopFolder, "desktop");
        private async void OnStartMenuShortcut(object? sender, RoutedEventArgs e) => await MakeShortcutAsync(PanelLauncher.StartMenuFolder, "Start menu");

        /// <summary>
        /// The where argument is used only in the status message.
        /// </summary>
        private async Task MakeShortcutAsync(string folder, string where)
        {
            try
            {
                // A shortcut must point at a file on disk, so the document is saved first; a
                // cancelled save ends quietly with no shortcut.
                var saved = await EnsureSavedAsync();
                if (saved == null) return;
                // The shortcut's arguments are "--run " followed by the saved path after
                // PanelLauncher.Quote, and its name is the document's name.
                PanelLauncher.CreateShortcut(folder, _vm.Document.Name, "--run " + PanelLauncher.Quote(saved));
                StatusText.Text = $"Added \"{_vm.Document.Name}\" to the {where}. It opens the panel without the designer.";
                // The notice comes only after a shortcut was made. An exception at any step shows
                // its message on the status line.
                await FirewallNoticeOnceAsync();
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        }

        /// <summary>The "Start auto-launch with Windows" switch. panelRules feeds the state it starts in.</summary>
        public static CheckBox StartupCheckBox(AutoLaunchSettings settings, int panelRules)
        {
            // The starting tick comes from PanelLauncher.StartupCheckDefault, which gets both the
            // settings and panelRules.
            var box = new CheckBox
            {
                Content = StartupCheckText,
                IsChecked = PanelLauncher.StartupCheckDefault(settings, panelRules),
            };
            ToolTip.SetTip(box, "Same switch as Settings > Start auto-launch with Windows. The helper opens your auto-launch panels when a matching airplane loads in MSFS or X-Plane.");
            // Each attach to the visual tree holds clicks through the Focus helper, and each
            // detach releases them, so holds and releases stay paired.
            box.AttachedToVisualTree += (_, _) => global::SimulationPanel.Desktop.Focus.HoldClicksUntilDataBindingsSettle(box);
            box.DetachedFromVisualTree += (_, _) => global::SimulationPanel.Desktop.Focus.ReleaseClicks(box);
            return box;
        }

        /// <summary>The first time on this computer: explain what Windows Firewall may ask about X-Plane.</summary>
        private async Task FirewallNoticeOnceAsync()
        {
            // The flag is saved before the dialog is shown, so the notice is not shown again even
            // if the dialog is closed some other way or the app exits.
            var settings = AutoLaunchSettings.Load();
            if (settings.FirewallNoticeShown) return;
            settings.FirewallNoticeShown = true;
            settings.Save();

            var dialog = new Window
            {
                Title = "About Windows Firewall",
                Width = 500,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            var ok = new Button { Content = "Got it", MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, HorizontalContentAlignment = HorizontalAlignment.Center };
            ok.Classes.Add("accent");
            // IsDefault lets Enter press Got it.
            ok.IsDefault = true;
            ok.Click += (_, _) => dialog.Close();
            dialog.Content = new StackPanel
            {
                Margin = new Thickness(22),
                Spacing = EdgeSnapScreenPx,
                Children =
                {
                    new TextBlock { Text = "If Windows Firewall asks about X-Plane or Simulation Instruments Studio", FontSize = Snap, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Simulation Instruments Studio talks to X-Plane through the Studio plugin on port 4730. When X-Plane runs on this computer that connection stays inside it and never reaches your network or the internet, so Windows usually doesn't ask at all. Using X-Plane on another computer: see Simulator computer in the File menu." },
                    new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "If a firewall window does appear, choose \"Private networks\" and click Allow. You don't need to allow Public networks. Clicking Cancel can stop instruments from receiving data from X-Plane." },
                    ok,
                },
            };
            // The dialog is modal over the host window, and the method finishes when it closes.
            await dialog.ShowDialog(HostWindow!);
        }
        // ---------- library ----------
        // The repo samples load first, then the library folders.
        private async void LoadAllLibraries()
        {
            // The folder list is reloaded from storage on every call, so changes made in the
            // folders window are picked up.
            _libFolders = LibraryFolders.Load();
            var folders = new List<string>();
            // Folder order is the samples folder, when it is set and exists, then each library
            // folder in its saved order.
            if (_repoSamples != null && Directory.Exists(_repoSamples)) folders.Add(_repoSamples);
            folders.AddRange(_libFolders.Folders);
            // Each call bumps _libScan and keeps its own number. The last lambda turns false once
            // a newer call has started, and it is handed to LibraryLoader.Run as that check.
            var scan = ++_libScan;
            await LibraryLoader.Run(
                Picker,
                folders,
                found =>
                {
                    // The found items replace the whole list, not just add to it.
                    _vm.Library.Items.Clear();
                    foreach (var it in found) _vm.Library.Items.Add(it);
                    // Preview paths are set through Dispatcher.UIThread.Post, so the item change
                    // runs on the UI thread.
                    ThumbRenderer.Attach(_vm.Library.Items, (item, png) => Dispatcher.UIThread.Post(() => item.PreviewPath = png));
                    // A failed store catalog merge is ignored, so the found items still show.
                    if (_storeCatalog != null) { try { _vm.Library.MergeStoreCatalog(_storeCatalog); } catch { } }
                    _vm.ApplyFilter();
                    RefreshLibrary();
                    // Make saved panel slots match this library so no slot shows "missing" when its instrument is here.
                    PanelSlotMatcher.Relink(_vm.Document, _vm.Library.Items);
                    // The canvas is rebuilt after the relink so its slots reflect the matched
                    // items.
                    RebuildCanvas();
                },
                () => scan == _libScan);
        }

        /// <summary>Install instruments by drag and drop onto the Instruments list.</summary>
        private void SetupLibraryFileDrop()
        {
            // Drops are accepted only on the Instruments list, and only through the two handlers
            // below.
            DragDrop.SetAllowDrop(LibraryList, true);
            LibraryList.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            {
                // A drag that carries no files leaves the drag effects untouched.
                if (!e.Data.Contains(DataFormats.Files)) return;
                // Copy is offered if at least one dropped file passes DroppedPackages; otherwise
                // the drop is refused.
                e.DragEffects = DroppedPackages(e).Any() ? DragDropEffects.Copy : DragDropEffects.None;
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
            LibraryList.AddHandler(DragDrop.DropEvent, async (_, e) =>
            {
                var files = DroppedPackages(e).ToList();
                if (files.Count == 0) return;
                // With no active install folder, the user picks one. It is added to the folders if
                // not already listed (ignoring case), becomes the install folder, and a failed
                // save of that choice is ignored.
                var folder = _libFolders.ActiveInstallFolder;
                if (folder == null)
                {
                    var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                    {
                        Title = "Choose a folder to install instruments into",
                        AllowMultiple = false,
                    });
                    var chosen = picked.FirstOrDefault()?.TryGetLocalPath();
                    if (chosen == null) { StatusText.Text = "Install cancelled: no install folder chosen."; return; }
                    folder = chosen;
                    if (!_libFolders.Folders.Contains(folder, StringComparer.OrdinalIgnoreCase)) _libFolders.Folders.Add(folder);
                    _libFolders.InstallFolder = folder;
                    try { _libFolders.Save(); } catch { }
                }
                // Each package installs on its own, and a failure does not stop the rest. For
                // example, with three dropped and one failing, the status reads "Installed 2 of 3
                // package(s) into …" plus ". Not installed: name: message".
                int installed = 0;
                var failed = new List<string>();
                foreach (var pkg in files)
                {
                    try { LibraryFolders.Install(pkg, folder); installed++; }
                    catch (Exception ex) { failed.Add(Path.GetFileName(pkg) + ": " + ex.Message); }
                }
                // The rescan makes newly installed instruments appear in the list.
                LoadAllLibraries();
                RefreshLibrary();
                StatusText.Text = $"Installed {installed} of {files.Count} package(s) into {folder}"
                    + (failed.Count == 0 ? "" : ". Not installed: " + string.Join("; ", failed));
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        }

        /// <summary>
        /// Yields only local paths to existing files that LibraryFolders.IsPackage accepts; a null
        /// file list yields nothing. Drag-over and drop both use it, so the same files decide both.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> DroppedPackages(DragEventArgs e)
        {
            var items = e.Data.GetFiles();
            if (items == null) yield break;
            foreach (var item in items)
            {
                var path = item.TryGetLocalPath();
                if (path != null && File.Exists(path) && LibraryFolders.IsPackage(path)) yield return path;
            }
        }
        private async void OnLibraryFolders(object? sender, RoutedEventArgs e)
        {
            // With no host window this throws. If the dialog returns false, the library is left as
            // it was.
            if (!await LibraryFoldersWindow.Show(HostWindow ?? throw new InvalidOperationException("No window"), showInstall: true)) return;
            LoadAllLibraries();
            RefreshLibrary();
        }

        // ---------- license ----------
        private static string CheckState => LicenseCheck.StatePath(SealedLicense.DataRoot);

        private void StartLicenseChecks()
        {
            // The folder list is copied before the background task starts, using the loaded
            // folders if present or loading them if not.
            var extra = (_libFolders ?? LibraryFolders.Load()).Folders.ToList();
            // The check runs on a thread-pool task that nobody awaits, so the UI is not held up.
            _ = Task.Run(async () =>
            {
                var report = await LicenseCheck.RunAsync(SealedLicense.LicensesFolder, CheckState, MachineId.Current(), LicenseRemoval.BaseUrl(), extra);
                // Only packages whose answer is Revoked are collected, by package id.
                var gone = report.Where(p => p.result == LicenseCheck.Answer.Revoked).Select(p => p.packageId).ToList();
                if (gone.Count > 0)
                {
                    // SealedAccess.Forget runs on the background task. The status text and list
                    // refresh are sent to the UI thread through InvokeAsync.
                    SealedAccess.Forget();
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        StatusText.Text = "Removed because the purchase was refunded: " + string.Join(", ", gone);
                        RefreshPanelList();
                    });
                }
            });
        }

        /// <summary>For tests: when set, the Remove aircraft dialog is not shown; the function gets the panel
        /// name and the aircraft name, and its answer is used as the button you pressed.</summary>
        public static Func<string, string, bool>? RemoveAircraftConfirmOverride { get; set; }

        /// <summary>The airplane names the filter offers, taken from the saved panels.</summary>
        public IReadOnlyList<string> PanelAircraftChoices { get; private set; } = Array.Empty<string>();

        // ---------- which airplanes a panel opens for: the filter box, its list button, and right-click Remove ----------

        /// <summary>Fill the right-click Remove aircraft menu each time it opens.</summary>
        private void SetupPanelAircraft()
        {
            // The Remove aircraft menu is rebuilt on each opening, so it always reflects the row
            // highlighted at that moment.
            PanelListMenu.Opening += (_, _) => FillRemoveAircraftMenu();
            // Typed, picked from its list or from the ▾ menu: the panel list follows the filter box.
            PanelAircraftFilter.PropertyChanged += (_, e) => { if (e.Property == AutoCompleteBox.TextProperty) OnPanelFilter(null, new RoutedEventArgs()); };
        }

        /// <summary>Build the names the filter and its list show: every airplane named by a panel.</summary>
        private void FillPanelAircraftChoices()
        {
            // The choices are rebuilt from _panelEntries and also become the filter box's
            // suggestions.
            PanelAircraftChoices = PanelAircraft.Choices(_panelEntries);
            PanelAircraftFilter.ItemsSource = PanelAircraftChoices;
        }

        private void OnPanelAircraftDrop(object? sender, RoutedEventArgs e)
        {
            // A new menu is built on each click, so it reflects the current choices.
            var menu = new ContextMenu();
            var all = new MenuItem { Header = "All aircraft" };
            // Clearing the text goes through the text-property handler, which reruns the panel
            // filter and shows all panels.
            all.Click += (_, _) => PanelAircraftFilter.Text = "";
            menu.Items.Add(all);

            // With choices, a separator follows "All aircraft"; with none, a disabled line
            // explains that no panel has an aircraft.
            if (PanelAircraftChoices.Count > 0) menu.Items.Add(new Separator());
            else                                menu.Items.Add(new MenuItem { Header = "No panel is assigned to an aircraft yet", IsEnabled = false });

            foreach (var name in PanelAircraftChoices)
            {
                var item = new MenuItem { Header = name };
                var chosen = name;
                item.Click += (_, _) => PickPanelAircraft(chosen);
                menu.Items.Add(item);
            }
            // The menu opens anchored to the ▾ button.
            menu.Open(PanelAircraftDrop);
        }

        /// <summary>Put a name into the filter box.</summary>
        public void PickPanelAircraft(string name) => PanelAircraftFilter.Text = name;

        /// <summary>The panel highlighted in the list, or null if none is highlighted.</summary>
        private PanelEntry? SelectedPanelEntry =>
            (PanelList.SelectedItem as ListBoxItem)?.Tag as PanelEntry;

        /// <summary>Put the panel's aircraft names as chips under the panel list, each with a remove button.</summary>
        private void ShowAircraftChips(PanelEntry? e)
        {
            // The chips are cleared first. With no entry or no names, the chip row is hidden and
            // left empty.
            PanelAircraftChips.Children.Clear();
            var names = e == null ? new List<string>() : PanelAircraft.Names(e.Match);
            PanelAircraftChips.IsVisible = names.Count > 0;
            if (names.Count == 0) return;

            PanelAircraftChips.Children.Add(new TextBlock
            {
                Text = "Aircraft:",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.Parse("#8A8F99")),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 2),
            });
            // Each chip holds one name and a × button that removes that name from the same entry.
            foreach (var one in names)
            {
                var name = one;
                var remove = new Button
                {
                    Content = "×",
                    Padding = new Thickness(4, 0),
                    MinHeight = 0,
                    FontSize = 11,
                    Margin = new Thickness(3, 0, 0, 0),
                    Background = Brushes.Transparent,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                ToolTip.SetTip(remove, "Remove " + name + " from this panel");
                // Names exist only for a non-null entry, so the entry passed here is always set.
                remove.Click += async (_, _) => await RemovePanelAircraftAsync(e, name);

                var chip = new Border
                {
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(8, 1, 2, 1),
                    Margin = new Thickness(0, 0, 4, 2),
                    Background = new SolidColorBrush(Color.Parse("#2A2E36")),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new TextBlock { Text = name, FontSize = 11, VerticalAlignment = VerticalAlignment.Center },
                            remove,
                        },
                    },
                    Tag = name,
                };
                PanelAircraftChips.Children.Add(chip);
            }
        }

        /// <summary>Fill Remove aircraft with the highlighted panel's names. The menu is only built when it opens.</summary>
        private void FillRemoveAircraftMenu()
        {
            // Items are cleared and refilled from the highlighted entry. The submenu is disabled
            // when nothing is highlighted or the panel names no aircraft.
            var menu = PanelListRemoveAircraftItem;
            menu.Items.Clear();
            var e = SelectedPanelEntry;
            var names = e == null ? new List<string>() : PanelAircraft.Names(e.Match);
            menu.IsEnabled = names.Count > 0;
            foreach (var one in names)
            {
                var name = one;
                var item = new MenuItem { Header = name + "..." };
                // Each item removes its own name from the entry that was highlighted when the menu
                // opened.
                item.Click += async (_, _) => await RemovePanelAircraftAsync(e, name);
                menu.Items.Add(item);
            }
        }

        /// <summary>
        /// Take one name off one saved panel, asking first. Reports the result on the status line.
        /// </summary>
        public async Task<bool> RemovePanelAircraftAsync(PanelEntry entry, string name)
        {
            // A refusal returns false before the file is touched.
            if (!await ConfirmRemoveAircraftAsync(entry.Name, name)) return false;

            int removed;
            // RemoveFromFile returns how many names were removed. Any error is shown in a dialog,
            // and the method returns false.
            try { removed = PanelAircraft.RemoveFromFile(entry.Path, name); }
            catch (Exception ex) { ShowError("Could not change the panel", ex.Message); return false; }

            // Match what the open designer believes, so a save does not put it back.
            if (_panelPath != null && PathCmp.SamePathOrFalse(_panelPath, entry.Path))
            {
                // A document with no match data is left unchanged.
                var match = _vm.Document.Match;
                if (match != null) PanelAircraft.Remove(match, name);
            }

            // For example, removing "A" from "P" reads "Removed A from P." when found, otherwise
            // "A was not on P.".
            StatusText.Text = removed > 0 ? $"Removed {name} from {entry.Name}." : name + " was not on " + entry.Name + ".";
            // The list is rebuilt, so the same panel is found again by an exact Path comparison
            // and highlighted.
            RefreshPanelList();
            // If the items source is not a sequence of ListBoxItem, the reselect is skipped.
            var items = ((ItemsControl)PanelList).ItemsSource as IEnumerable<ListBoxItem>;
            if (items != null)
            {
                var item = System.Linq.Enumerable.FirstOrDefault(items,
                    i => ((PanelEntry)i.Tag!).Path == entry.Path);
                if (item != null) PanelList.SelectedItem = item;
            }

            var selected = SelectedPanelEntry;             // RefreshPanelList may have highlighted any row
            // With a highlighted row, its description is shown; otherwise the chip row is cleared
            // and hidden.
            if (selected != null) ShowPanelDescription(selected);
            else ShowAircraftChips(null);
            // True only when the file actually held the name.
            return removed > 0;
        }

        /// <summary>Ask before removing an aircraft from a panel. With no owner window the answer is yes;
        /// the test hook answers in place of the dialog.</summary>
        private async Task<bool> ConfirmRemoveAircraftAsync(string panel, string aircraft)
        {
            // The test hook is checked before any window lookup, so tests never open a dialog.
            if (RemoveAircraftConfirmOverride != null) return RemoveAircraftConfirmOverride(panel, aircraft);

            var owner = TopLevel.GetTopLevel(this) as Window;
            // Without an owner window, the answer is yes and no dialog is shown.
            if (owner == null) return true;

            // The answer stays false unless Remove is clicked, so closing the window counts as
            // Cancel.
            var ok = false;
            var dialog = new Window
            {
                Title = "Remove aircraft",
                Width = 420,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };

            // Each button records its answer and then closes the dialog; the answer is read after
            // ShowDialog returns.
            Button Btn(string text, bool answer)
            {
                var button = new Button { Content = text };
                button.Click += (_, _) => { ok = answer; dialog.Close(); };
                return button;
            }

            var body = new StackPanel
            {
                Margin = new Thickness(Snap),
                Spacing = EdgeSnapScreenPx,
                Children =
                {
                    new TextBlock
                    {
                        // The text names both the aircraft and the panel and states what removing
                        // it changes.
                        TextWrapping = TextWrapping.Wrap,
                        Text = $"Remove {aircraft} from \"{panel}\"?\n\nThe panel will no longer be listed for {aircraft} or open automatically when it loads. You can add it again with Auto-launch...",
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { Btn("Remove", true), Btn("Cancel", false) },
                    },
                },
            };
            dialog.Content = body;
            // The method waits here until the dialog is closed.
            await dialog.ShowDialog(owner);
            return ok;
        }

        /// <summary>For tests: the folders searched for panels.</summary>
        public static Func<IReadOnlyList<string>>? FindPanelsRootsOverride { get; set; }

        /// <summary>For tests: the choice made among the panels found.</summary>
        public static Func<IReadOnlyList<FoundPanel>, (IReadOnlyList<FoundPanel> chosen, bool ask)?>? FindPanelsChoiceOverride { get; set; }

        /// <summary>True while the Panels selector is checked.</summary>
        public bool PanelsMode => LibModePanels.IsChecked == true;


        private void SetupPanelList()
        {
            // The aircraft filter and menu handlers and the panel drag setup are attached before
            // the saved mode is restored.
            SetupPanelAircraft();
            SetupPanelDrag();
            var saved = VeltevikSettings.GetString(LibraryModeKey);
            // Only "panels" or "captures" are restored; any other stored value, including none,
            // gives "instruments". Restoring passes remember: false, while a click in
            // OnLibraryMode passes true.
            SetLibraryMode(saved == "panels" || saved == "captures" ? saved : "instruments", remember: false);
        }

        private void OnLibraryMode(object? sender, RoutedEventArgs e)
        {
            // The sender is compared with the two selector controls; any other sender means
            // instruments.
            SetLibraryMode(sender == LibModePanels ? "panels" : sender == LibModeCaptures ? "captures" : "instruments", remember: true);
        }

        /// <summary>Switch between the instruments and the panel files.</summary>
        public void SetLibraryMode(bool panels, bool remember) => SetLibraryMode(panels ? "panels" : "instruments", remember);
    }
}
