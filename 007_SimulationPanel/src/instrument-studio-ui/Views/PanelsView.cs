using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using System.IO;
using System.Text.Json;
using SkiaSharp;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Aviation;
using static InstrumentStudio.Core.Aviation.DataWizard;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Ui;
using Avalonia.Interactivity;

namespace SimulationPanel.Desktop.Views
{
    public partial class PanelsView : UserControl
    {
        private void ShowError(string title, string text)
        {
            StatusText.Text = text.Replace("\n\n", " ");
            var ok = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            var dlg = new Window { Title = title, Width = 520, SizeToContent = SizeToContent.Height,
                CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel { Margin = new Thickness(16),
                    Children = { new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, ok } } };
            ok.Click += (_, _) => dlg.Close();
            if (HostWindow is { IsVisible: true }) dlg.ShowDialog(HostWindow); else dlg.Show();
        }

        // ---- Unsaved-changes tracking --------------------------------------

        /// Mark the current layout as the saved baseline.
        private void MarkSaved()
        {
            _savedJson = PanelDocumentIO.ToJson(_vm.Document);
            _dirtyNoted = false;
            ShowDirtyState();
        }

        /// Re-evaluates dirty state and refreshes the title affordance.
        /// Cheap enough to run after any UI event that might have changed
        /// the document (serialize + string compare).
        public void ShowDirtyState() => MarkDirty("check");

        /// The one place the title's dirty dot is decided — after every
        /// event that might have changed the document.
        private void MarkDirty(string reason)
        {
            var now = PanelDocumentIO.ToJson(_vm.Document);
            bool dirty = now != _savedJson;
            if (dirty && !_dirtyNoted)
            {
                _dirtyNoted = true;
                CaptureTrace.Note("dirty", reason + " " + PanelDirtyDiff.Describe(_savedJson, now) + " caller=" + PanelDirtyDiff.Caller());
            }
            else if (!dirty)
                _dirtyNoted = false;  // next edit starts a fresh saved state
            string title = PanelTitles.WithDirty(_baseTitle, dirty);
            if (title != HostTitle) HostTitle = title;
        }

        /// Called when a panel has been installed into this chrome: its
        /// as-loaded JSON becomes the dirty baseline (so opening and
        /// immediately closing doesn't prompt).
        private void AcceptOpenBaseline()
        {
            AcceptBaseline("open");
            // The viewport reports its real size a layout pass later (a
            // freshly opened panel falls back to design-canvas geometry
            // first), so a reported change is the normal case of that late
            // pass — not an edit. Settle it as the baseline.
            Dispatcher.UIThread.Post(() => AcceptBaseline("open-settled"), DispatcherPriority.Background);
        }

        /// The host's dirty test.
        public bool HasUnsavedChanges => IsDirty;

        /// The title the host window shows for this panel; a change is passed on to the host.
        public string HostTitle
        {
            get => _hostTitle ?? "Simulation Instruments Studio";
            set { _hostTitle = value; HostTitleChanged?.Invoke(value); }
        }
        public event Action<string>? HostTitleChanged;

        /// The panel as the data wizard names it.
        private string PanelTag() => "panel " + _vm.Document.Name;

        public string DirtyDetailForTests()
        {
            var now = PanelDocumentIO.ToJson(_vm.Document);
            return now == _savedJson ? "" : PanelDirtyDiff.Describe(_savedJson, now);
        }

        private bool IsDirty => _savedJson != null && PanelDocumentIO.ToJson(_vm.Document) != _savedJson;

        /// Asks what to do about unsaved changes before New/Open/Delete
        /// discards them. False means the user chose Cancel.
        private async Task<bool> ConfirmDiscardAsync()
        {
            WriteWindowPrefs();
            if (!IsDirty) return true;
            string result = "cancel";
            var dlg = new Window
            {
                Title = "Unsaved changes",
                Width = 380,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            foreach ((string label, string value) in new[] { ("Save", "save"), ("Don't save", "discard"), ("Cancel", "cancel") })
            {
                var b = new Button { Content = label };
                b.Click += (_, _) => { result = value; dlg.Close(); };
                buttons.Children.Add(b);
            }
            dlg.Content = new StackPanel
            {
                Margin = new Thickness(16),
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = $"Save changes to \"{_vm.Document.Name}\" first?", TextWrapping = TextWrapping.Wrap },
                    buttons,
                },
            };
            await dlg.ShowDialog(HostWindow);
            if (result == "cancel") return false;
            if (result == "save" && !await SaveAsync(forcePicker: false)) return false;   // save declined or dropped
            return true;
        }

        /// Put a document the user already approved onto this window;
        /// the document is in memory, so there is no file until save.
        public void ShowPrepared(PanelDocument doc, string? path, string? note)
        {
            ReplaceDocument(doc, path, PanelDocumentIO.ToJson(doc));
            if (!string.IsNullOrWhiteSpace(note)) StatusText.Text = note;
        }

        private async void OnNewPanel(object? sender, RoutedEventArgs e)
        {
            if (!await ConfirmDiscardAsync()) return;
            var doc = new PanelDocument { Name = "New panel", Author = "Simulation Instruments" };
            ReplaceDocument(doc, null, PanelDocumentIO.ToJson(doc));
            StatusText.Text = HostNewPanelNote?.Invoke()
                ?? "New panel. Running panels are not affected. Ctrl+Z brings back the previous design.";
        }

        private async void OnSave(object? sender, RoutedEventArgs e) => await SaveAsync(forcePicker: false);

        /// Host decides whether Save proceeds (Builder gating + login). Null means save freely.
        public Func<Task<bool>>? HostCanSave { get; set; }
        public Func<Task<bool>>? HostCanSaveCapture { get; set; }
        public Func<Task<bool>>? HostCanPlaceCapture { get; set; }
        /// The New panel status note; null keeps the default text.
        public Func<string>? HostNewPanelNote { get; set; }

        /// Public save entry (host command forwards here, so Ctrl+S and the menu button take the identical gated save path).
        public Task<bool> SaveNowAsync() => SaveAsync(forcePicker: false);

        private async Task<bool> SaveAsync(bool forcePicker)
        {
            WriteWindowPrefs();
            if (!await AllowSaveCapture(addingNew: false)) return false;
            if (HostCanSave is { } gate && !await gate())
            {
                StatusText.Text = "Not saved. Saving needs Builder ($4/month or $39/year). You can still arrange and launch this panel.";
                return false;
            }
            string? path = _panelPath;
            // Snapshot whether the document was a real file before the picker.
            bool wasSaved = _panelPath is not null && File.Exists(_panelPath);
            if (forcePicker || path == null)
            {
                path = await ChoosePanelPathAsync(forcePicker);
                if (path == null) return false;   // user cancelled: stay unsaved
            }
            if (forcePicker && wasSaved && !PathCmp.SamePathOrFalse(_panelPath, path))
                PanelDocumentIO.MarkAsCopy(_vm.Document);
            _vm.Document.Display.Fullscreen = !string.Equals(_vm.Document.Display.Placement, "custom", StringComparison.OrdinalIgnoreCase);
            PanelDocumentIO.Save(path, _vm.Document);
            _panelPath = path;
            SaveThumbnail(path, _vm.Document, fromCanvas: true);
            if (PanelPane.IsVisible) RefreshPanelList();
            MarkSaved();
            StatusText.Text = $"Saved {path}";
            return true;
        }

        /// Host opens an instrument in the Instrument tab. Null hides the menu item.
        public Action<string>? HostEditInstrument { get; set; }

        // ---- Tile actions (right-click) ----

        private ContextMenu TileMenu(string? clickedId = null)
        {
            MenuItem Item(string text, Action act)
            {
                var mi = new MenuItem { Header = text };
                mi.Click += (_, _) => act();
                return mi;
            }
            var size = new MenuItem { Header = "Size" };
            size.Items.Add(Item("100% (native size)", () => ScaleSelected(1.0)));
            size.Items.Add(Item("75%", () => ScaleSelected(0.75)));
            size.Items.Add(Item("50%", () => ScaleSelected(0.5)));
            size.Items.Add(Item("25%", () => ScaleSelected(0.25)));

            var menu = new ContextMenu();
            // Unowned instruments can be bought in place, before any
            // other command.
            var bareTile = SelectedInstruments().FirstOrDefault(i => string.IsNullOrWhiteSpace(i.PackagePath));
            if (bareTile != null)
            {
                menu.Items.Add(Item("Buy in store...", () => _ = OpenStoreAsync(bareTile)));
                menu.Items.Add(new Separator());
            }
            menu.Items.Add(size);
            menu.Items.Add(Item("Set position...", () => _ = SetPositionAsync()));
            menu.Items.Add(Item("Match size of nearest instrument", MatchNearest));
            menu.Items.Add(Item("Duplicate", DuplicateSelected));
            menu.Items.Add(Item("Bring to front", () => Restack(front: true)));
            menu.Items.Add(Item("Send to back", () => Restack(front: false)));
            var clicked = _vm.Document.Instruments.FirstOrDefault(i => i.InstanceId == clickedId)
                          ?? SelectedInstruments().FirstOrDefault();
            if (HostEditInstrument is { } edit)
            {
                var path = clicked?.PackagePath;
                var item = Item("Edit in Instrument tab", () => { if (!string.IsNullOrWhiteSpace(path)) edit(path); });
                item.IsEnabled = !string.IsNullOrWhiteSpace(path);
                ToolTip.SetTip(item, item.IsEnabled ? $"Opens {InstrumentName(clicked)} on the Instrument tab" : "Not in your library yet");
                menu.Items.Insert(0, new Separator());
                menu.Items.Insert(0, item);
            }
            AddPanelSetupMenu(clicked, menu);
            if (clicked is not null && !string.IsNullOrWhiteSpace(clicked.Uuid))
            {
                var setup = Item("Set up aviation data…", () => RunLayoutInstrumentDataWizard(clicked));
                ToolTip.SetTip(setup, "Step-by-step: buy aviation data, use your aviation data on this computer, then download. Opens on the next step to do.");
                menu.Items.Insert(0, setup);
            }
            if (clicked is not null)
                menu.Items.Add(Item("Text scale...", () => ShowTextScale(clicked)));
            if (clicked is not null)
                menu.Items.Add(RefreshRateMenu(clicked));
            if (clicked is not null)
                menu.Items.Add(Item("Reset...", () => _ = ResetAsync(clicked)));
            if (clicked is { PackagePath: string pathForRemove } && UnlockedOnThisComputer(pathForRemove))
            {
                var remove = NewRemoveItem(new CatalogItem { Name = InstrumentName(clicked), LocalPath = pathForRemove });
                remove.Click += RemoveLicensedAsync;
                menu.Items.Add(remove);
            }
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("Remove from panel", () => OnRemove(null, new RoutedEventArgs())));
            return menu;
        }


        /// Data wizard for a library instrument: the instrument does not
        /// have to be running.
        private async Task RunLibraryInstrumentDataWizard(CatalogItem item)
        {
            if (string.IsNullOrWhiteSpace(item.Uuid) ||
                TopLevel.GetTopLevel(this) is not Window host)
                return;
            var one = new[] { new Instrument(item.Uuid.Trim(),
                string.IsNullOrWhiteSpace(item.Name) ? item.Type : item.Name) };
            var bags = new ScopeBags
            {
                // the instrument being set up is its own launch target
                LaunchingPanel = one,
                HighlightedInstrument = one,
                // installed files are mine for the launch
                Scope0Available = true,
                // What this window can see: installed instruments, the
                // aviation library, and the panels present instruments
                // belong to (showed by a panel or picked on the layout).
                All = LibraryContext(),
                ShownInPanelsList = ShownPanelsInstruments(),
                HighlightedPanel = SelectedPanelInstruments(),
            };
            // An embedding host swaps in its in-place wizard.
            if (HostAviationDataWizard is { } embedded)
            {
                await embedded(bags, Scope.LaunchingPanel, item.Name);
                return;
            }

            var result = await DataWizardWindow.Show(
                host, bags, Scope.LaunchingPanel, item.Name);
            if (result != DataWizardWindow.Result.Download) return;
            var wanted = bags.Resolve(Scope.LaunchingPanel);
            var targets = DataWizard.DownloadTargets(wanted, null);

            // An embedding host handles the download in place instead of
            // a side window.
            if (HostDownloadData is { } hostDownload)
            {
                await hostDownload(targets);
                return;
            }
            StatusText.Text = "Download requested for " + string.Join(", ", targets);
        }

        /// Data wizard from the layout's right-click menu: the targets are what
        /// the panel's instruments show (most specific first), launching and
        /// highlighted toggles in the window.
        private async Task RunLayoutInstrumentDataWizard(PanelInstrument clicked)
        {
            var controlURIs = _vm.Document.Instruments
                .Select(i => i.Uuid?.Trim() ?? "")
                .Where(u => u.Length > 0)
                .ToArray();
            if (controlURIs.Length == 0) return;

            var list = _vm.Document.Instruments
                .Where(i => !string.IsNullOrWhiteSpace(i.Uuid))
                .Select(i => new Instrument(i.Uuid!.Trim(), InstrumentName(i))).ToList();
            var clickedInstrument = new Instrument(
                clicked.Uuid.Trim(), InstrumentName(clicked));
            var panelList = _vm.Document.Instruments
                .Select(i => new Instrument((i.Uuid ?? "").Trim(), InstrumentName(i)))
                .Where(i => i.Uuid.Length > 0).ToArray();
            var bags = new ScopeBags
            {
                LaunchingPanel = new[] { clickedInstrument },
                // what the panel's instruments show
                HighlightedInstrument = list,
                // This panel's own instruments are its launch; installed files are mine.
                Scope0Available = true,
                All = LibraryContext(),
                ShownInPanelsList = ShownPanelsInstruments(),
                HighlightedPanel = panelList,
            };
            // Installed instruments, the aviation library, the other panels
            // this one shows, and the instruments this one shows.
            if (HostAviationDataWizard is { } embedded)
            {
                await embedded(bags, Scope.HighlightedInstrument, PanelTag());
                return;
            }
            var result = await DataWizardWindow.Show(
                TopLevel.GetTopLevel(this) as Window, bags,
                Scope.HighlightedInstrument, PanelTag());
            if (result != DataWizardWindow.Result.Download) return;
            var wanted = bags.Resolve(Scope.HighlightedInstrument);
            var targets = DataWizard.DownloadTargets(wanted, null);

            if (HostDownloadData is { } hostDownload)
            {
                await hostDownload(targets);
                return;
            }
            StatusText.Text = "Download requested for " + string.Join(", ", targets);
        }

        private IEnumerable<PanelInstrument> SelectedInstruments() =>
            _vm.Document.Instruments.Where(i => _selected.Contains(i.InstanceId)).ToList();

        /// Width/height ratios follow the display aspect ratio so the screen content isn't cropped (16:9 stays 16:9, 4:3 stays 4:3).
        private void ScaleSelected(double factor)
        {
            foreach (var inst in SelectedInstruments())
            {
                const double Longer = 400;
                double nativeW, nativeH;
                if (inst.NativeWidth > 0 && inst.NativeHeight > 0)
                {
                    nativeW = inst.NativeWidth;
                    nativeH = inst.NativeHeight;
                }
                else
                {
                    // No recorded native size: fall back to the aspect derived from the current box.
                    double aspect = inst.Height > 0 ? inst.Width / inst.Height : 1.0;
                    nativeW = aspect >= 1.0 ? Longer : Longer * aspect;
                    nativeH = aspect >= 1.0 ? Longer / aspect : Longer;
                }
                inst.Width = Math.Max(40, Math.Round(nativeW * factor));
                inst.Height = Math.Max(40, Math.Round(nativeH * factor));
            }
            RebuildCanvas();
        }

        /// Set exact position and size of one or more selected instruments (pixels, from panel origin), with aspect lock.
        private async Task SetPositionAsync()
        {
            var targets = SelectedInstruments().ToList();
            if (targets.Count == 0) return;
            var result = await PositionDialog.Show(HostWindow, targets, targets.First());
            if (result == null) return;            // cancelled
            foreach (var inst in targets)
            {
                // A cleared position field / size leaves that instrument alone.
                if (result.X is double x) inst.X = x;
                if (result.Y is double y) inst.Y = y;
                if (result.W is double w) inst.Width = w;
                if (result.H is double h) inst.Height = h;
            }
            RebuildCanvas();
        }

        /// Resize selection to match nearest unselected tile, keeping aspect ratio.
        private void MatchNearest()
        {
            var others = _vm.Document.Instruments.Where(i => !_selected.Contains(i.InstanceId)).ToList();
            if (others.Count == 0) return;
            foreach (var sel in SelectedInstruments())
            {
                double sx = sel.X + sel.Width / 2, sy = sel.Y + sel.Height / 2;
                var nearest = others.OrderBy(o => Math.Pow(o.X + o.Width / 2 - sx, 2) + Math.Pow(o.Y + o.Height / 2 - sy, 2)).First();
                double aspect = AspectOf(sel);
                // Match the dimension the tiles share (height for side-by-side, width for stacked).
                if (Math.Abs(nearest.X + nearest.Width / 2 - sx) >= Math.Abs(nearest.Y + nearest.Height / 2 - sy))
                {
                    sel.Height = nearest.Height;
                    sel.Width = Math.Max(40, nearest.Height * aspect);
                }
                else
                {
                    sel.Width = nearest.Width;
                    sel.Height = Math.Max(40, nearest.Width / aspect);
                }
            }
            RebuildCanvas();
        }

        private void DuplicateSelected()
        {
            int z = _vm.Document.Instruments.Count == 0 ? 0 : _vm.Document.Instruments.Max(i => i.Z);
            var copies = new List<PanelInstrument>();
            foreach (var inst in SelectedInstruments())
            {
                copies.Add(new PanelInstrument
                {
                    // A new placement of the same library instrument.
                    Uuid = inst.Uuid,
                    PackagePath = inst.PackagePath,
                    StoreId = inst.StoreId,
                    X = inst.X + 24, Y = inst.Y + 24,
                    Width = inst.Width, Height = inst.Height,
                    Z = ++z,
                    NativeWidth = inst.NativeWidth, NativeHeight = inst.NativeHeight,
                    // Properties are copied, not shared.
                    Properties = new Dictionary<string, string>(inst.Properties),
                });
            }
            if (copies.Count == 0) return;
            _vm.Document.Instruments.AddRange(copies);
            _selected.Clear();
            foreach (var c in copies) _selected.Add(c.InstanceId);
            _vm.Selected = copies[^1];
            RebuildCanvas();
        }

        /// Shared implementation of front/back ordering — one stacking model for instruments and captures.
        private void Restack(bool front)
        {
            _vm.Document.Captures ??= new List<WindowCaptureLayer>();
            PanelStack.Restack(_vm.Document.Instruments, _vm.Document.Captures, _selected.ToList(), front);
            RebuildCanvas();
        }

        private void OnWindowKey(object? sender, KeyEventArgs e)
        {
            // Ctrl+N / O / S / Z / Y: panel documents. Typing in a field leaves Ctrl+Z to the field.
            if (!e.Handled && e.KeyModifiers.HasFlag(KeyModifiers.Control)
                && TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is not TextBox)
            {
                bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                if (e.Key == Key.N) { OnNewPanel(null, new RoutedEventArgs()); e.Handled = true; return; }
                if (e.Key == Key.O) { OnOpenPanel(null, new RoutedEventArgs()); e.Handled = true; return; }
                if (e.Key == Key.S) { if (shift) OnSavePanel(null, new RoutedEventArgs()); else OnSave(null, new RoutedEventArgs()); e.Handled = true; return; }
                if (e.Key == Key.Z && !shift) { OnUndo(null, new RoutedEventArgs()); e.Handled = true; return; }
                if (e.Key == Key.Y || (e.Key == Key.Z && shift)) { OnRedo(null, new RoutedEventArgs()); e.Handled = true; return; }
            }
            if (!e.Handled && e.Key == Key.F1) { OnHelp(null, new RoutedEventArgs()); e.Handled = true; return; }

            if (e.Handled || (e.Key != Key.Delete && e.Key != Key.Back))
                return;
            // Delete/Backspace while typing in a field must not remove the instrument.
            if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox)
                return;
            if (_selected.Count == 0)
                return;
            OnRemove(null, new RoutedEventArgs());
            e.Handled = true;
        }

        /// Re-seeds the slider baselines from the selection (panel rebuild, or edit mode turning on).
        private void ResetScaleSlider()
        {
            if (_scaleBusy || ScaleSlider == null)
                return;
            _scaleBase.Clear();
            foreach (var i in SelectedInstruments())
                _scaleBase[i.InstanceId] = (i.X, i.Y, i.Width, i.Height);
            _scaleLeft = _scaleBase.Count > 0 ? _scaleBase.Values.Min(v => v.L) : 0;
            _scaleTop = _scaleBase.Count > 0 ? _scaleBase.Values.Min(v => v.T) : 0;
            _scaleBusy = true;
            ScaleSlider.Value = 100;
            bool many = _scaleBase.Count > 1;
            ScaleSlider.IsEnabled = many;
            ScaleSlider.IsVisible = ScaleLabel.IsVisible = many;
            ScaleLabel.Text = $"Scale {_scaleBase.Count} instruments: 100%";
            _scaleBusy = false;
        }
    }
}
