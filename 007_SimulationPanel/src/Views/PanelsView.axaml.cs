/*
 * Nested helpers of PanelsView that run the tablet pairing dialog, the viewer and saved-tablet row
 * clicks, a live text-scale editor, property editors, and the add-hardware flow. For pairing,
 * viewers from ViewerRoster and the finder are merged into one keyed set and matched against
 * existing row buttons and saved tablets. The stream-size radio choice is then re-evaluated. The
 * current pick is shared with the view through _chosenSight, _chosenRow and _chosenInk, which the
 * row handlers also write before calling back into RefreshSizeChoice. Closing the dialog without a
 * button setting applied restores the snap* document values. Text-scale changes apply immediately
 * and are reverted from the before map unless the editor is confirmed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Hardware;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Core.PanelStream;
using InstrumentStudio.Ui;
using SimulationPanel.Desktop.ViewModels;

namespace SimulationPanel.Desktop.Views;

public partial class PanelsView : UserControl
{
    private sealed partial class ic
    {
        /// <summary>
        /// Rebuilds the two stream-size options for the chosen viewer. The options are hidden when
        /// nothing is chosen.
        /// </summary>
        internal void RefreshSizeChoice()
        {
            ViewerSight sight = view._chosenSight;
            if (sight == null)
            {
                sizeFor = null;
                sizeChoice.IsVisible = false;
                return;
            }
            // Clamping keeps the labels computable when a viewer reports no usable size; a 0 x 0
            // sight is treated as 1 x 1.
            int width = Math.Max(1, sight.UsableWidth);
            int height = Math.Max(1, sight.UsableHeight);
            // sizeMode is re-derived only when the chosen tablet changes, so repeated refreshes
            // keep the mode already set for the same tablet. It comes from sizePicked by Id (null
            // Id looked up as ""), otherwise from TabletStreamSize.ForViewer.
            if (sizeFor == null || !SameTablet(sizeFor, sight))
            {
                sizeMode = sizePicked.TryGetValue(sight.Id ?? "", out string picked) ? picked : TabletStreamSize.ForViewer(view._vm.Document.Tablets, sight.Id);
            }
            sizeFor = sight;
            int decoderLong = sight.DecoderLong;
            int decoderShort = sight.DecoderShort;
            // A live sight without a decoder limit borrows the limits of the last saved tablet
            // with the same ViewerId, provided that tablet has a positive DecoderLong.
            if (decoderLong < 1)
            {
                List<TabletTarget> tablets = view._vm.Document.Tablets;
                TabletTarget saved = tablets?.LastOrDefault(t => t.ViewerId == sight.Id);
                if (saved != null && saved.DecoderLong > 0)
                {
                    decoderLong = saved.DecoderLong;
                    decoderShort = saved.DecoderShort;
                }
            }
            bool fpsDiffers = StreamFrame.MaxFpsDiffers(width, height, decoderLong, decoderShort);
            // When both choices would give the same frame rate, the max-fps option is disabled and
            // max-resolution is forced, whatever was remembered.
            if (!fpsDiffers)
            {
                sizeMode = "max-resolution";
            }
            // sizeSetting is true only around these programmatic label and IsChecked updates.
            sizeSetting = true;
            sizeResolution.Content = TabletStreamSize.ResolutionLabel(width, height);
            sizeFps.Content = TabletStreamSize.FpsLabel(width, height, decoderLong, decoderShort);
            sizeFps.IsEnabled = fpsDiffers;
            sizeResolution.IsChecked = sizeMode == "max-resolution";
            sizeFps.IsChecked = sizeMode == "max-fps";
            sizeSetting = false;
            // The size choice follows rows visibility, so it appears only on the first page.
            sizeChoice.IsVisible = rows.IsVisible;
        }

        /// <summary>
        /// Reconciles the dialog's row list with the viewers seen now and the saved tablets,
        /// reusing existing buttons where possible.
        /// </summary>
        internal void RefreshRows()
        {
            // Keys compare case-insensitively, and viewers without an Id are keyed by "ip:" plus
            // address. Finder entries are written second, so they replace roster entries with the
            // same key.
            Dictionary<string, ViewerSight> found = new Dictionary<string, ViewerSight>(StringComparer.OrdinalIgnoreCase);
            foreach (ViewerSight seen in ViewerRoster.Snapshot())
            {
                found[string.IsNullOrEmpty(seen.Id) ? ("ip:" + seen.Address) : seen.Id] = seen;
            }
            foreach (ViewerSight seen in view._finder?.Snapshot() ?? Array.Empty<ViewerSight>())
            {
                found[string.IsNullOrEmpty(seen.Id) ? ("ip:" + seen.Address) : seen.Id] = seen;
            }
            List<ViewerSight> sights = found.Values.ToList();
            List<ValueTuple<ViewerSight, Button>> kept = new List<ValueTuple<ViewerSight, Button>>();
            foreach (ViewerSight sight in sights)
            {
                // A matched row is removed from sightRows, so whatever is left there after this
                // loop is stale.
                int index = sightRows.FindIndex(r => SameTablet(r.Item1, sight));
                Button button;
                if (index >= 0)
                {
                    button = sightRows[index].Item2;
                    sightRows.RemoveAt(index);
                    button.Tag = sight;
                    string text = SightText(sight);
                    // Content is reassigned only when the text actually changed.
                    if (!object.Equals(button.Content, text))
                    {
                        button.Content = text;
                    }
                }
                else
                {
                    button = (Button)view.SightRow(sight, RefreshSizeChoice);
                }
                kept.Add(new ValueTuple<ViewerSight, Button>(sight, button));
                ViewerSight chosen = view._chosenSight;
                // The chosen sight is swapped for the fresh instance so later reads see current
                // sizes and limits.
                if (chosen != null && SameTablet(chosen, sight))
                {
                    view._chosenSight = sight;
                }
            }
            // A stale row clears the selection only if it is the highlighted row or matches the
            // chosen sight. Other stale rows are simply dropped.
            foreach (ValueTuple<ViewerSight, Button> stale in sightRows)
            {
                if (stale.Item2 != view._chosenRow)
                {
                    ViewerSight chosen = view._chosenSight;
                    if (chosen == null || !SameTablet(chosen, stale.Item1))
                    {
                        continue;
                    }
                }
                view._chosenSight = null;
                view._chosenRow = null;
                view._chosenInk = null;
            }
            sightRows.Clear();
            sightRows.AddRange(kept);
            if (view._tabletNext != null)
            {
                view._tabletNext.IsEnabled = view._chosenSight != null;
            }
            List<Control> shown = new List<Control>();
            if (sights.Count == 0)
            {
                // The empty-state text block is created once and reused on later refreshes.
                if (empty == null)
                {
                    empty = new TextBlock
                    {
                        Text = "No viewer yet. Open the Studio viewer and leave “Visible on this network” on, or type its address.",
                        TextWrapping = TextWrapping.Wrap
                    };
                }
                shown.Add(empty);
            }
            foreach (ValueTuple<ViewerSight, Button> row in kept)
            {
                shown.Add(row.Item2);
            }
            // Saved tablets get rows unless their ViewerId is currently live or already listed.
            // The Add only runs when the id is not live, so a second tablet with the same id is
            // skipped. Tablets with an empty ViewerId always get a row.
            HashSet<string> currentIds = new HashSet<string>(kept.Select(r => r.Item1.Id ?? ""), StringComparer.Ordinal);
            HashSet<string> savedIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (TabletTarget tablet in view._vm.Document.Tablets)
            {
                string viewerId = tablet.ViewerId ?? "";
                if (viewerId.Length > 0 && (currentIds.Contains(viewerId) || !savedIds.Add(viewerId)))
                {
                    continue;
                }
                string key = SavedKey(tablet);
                // Saved rows are cached per tablet and rebuilt only when SavedKey for that tablet
                // changes.
                if (!savedRows.TryGetValue(tablet, out var saved) || saved.Item1 != key)
                {
                    saved = new ValueTuple<string, Control>(key, view.SavedRow(tablet, RefreshSizeChoice));
                    savedRows[tablet] = saved;
                }
                shown.Add(saved.Item2);
            }
            SyncRows(rows.Children, shown);
            RefreshSizeChoice();
        }

        /// <summary>
        /// The AbovePanels hold stays in place until the modal dialog has closed.
        /// </summary>
        internal async Task ShowAsync()
        {
            using (AbovePanels.Hold())
            {
                await dialog.ShowDialog(AbovePanels.OwnerFor(view.HostWindow));
            }
        }

        /// <summary>
        /// A blank address broadcasts a query over the interfaces. Otherwise the trimmed address is
        /// queried on port 9741. The status text is set even when no finder exists.
        /// </summary>
        internal void OnFind(object sender, RoutedEventArgs e)
        {
            try
            {
                string address = (string.IsNullOrWhiteSpace(manual.Text) ? null : manual.Text.Trim());
                if (address == null)
                {
                    view._finder?.QueryInterfaces();
                }
                else
                {
                    view._finder?.Query(address, 9741);
                }
                status.Text = PairingCopy.Asked(address);
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        }

        /// <summary>
        /// Page 0 shows the picker (rows, manual address, find, next). Any other page shows back
        /// and apply for the connect step.
        /// </summary>
        internal void ShowPage()
        {
            bool firstPage = page == 0;
            rows.IsVisible = firstPage;
            manualRow.IsVisible = firstPage;
            find.IsVisible = firstPage;
            back.IsVisible = !firstPage;
            next.IsVisible = firstPage;
            apply.IsVisible = !firstPage;
            step.Text = (firstPage ? "Pick the device." : "Connect the device.");
            RefreshSizeChoice();
        }

        /// <summary>
        /// Commits the chosen viewer as a tablet target, makes it active, and sizes the display to
        /// it before closing the dialog.
        /// </summary>
        internal void OnUseDevice(object sender, RoutedEventArgs e)
        {
            ViewerSight chosen = view._chosenSight;
            if (chosen == null)
            {
                status.Text = "Choose a device.";
                return;
            }
            TabletTarget target = TabletLayout.FromSight(chosen);
            // This check passes no decoder limits, and when frame rate would not differ it stores
            // max-resolution. The chosen mode is also remembered by viewer Id.
            target.StreamSize = (StreamFrame.MaxFpsDiffers(target.Width, target.Height) ? sizeMode : "max-resolution");
            TabletStreamSizeMemory.Set(chosen.Id, target.StreamSize);
            // An existing tablet is replaced only when both it and the target have the same
            // non-empty ViewerId. A target with an empty ViewerId is therefore always appended.
            int index = view._vm.Document.Tablets.FindIndex(t => !string.IsNullOrEmpty(t.ViewerId) && t.ViewerId == target.ViewerId);
            if (index >= 0)
            {
                view._vm.Document.Tablets[index] = target;
            }
            else
            {
                view._vm.Document.Tablets.Add(target);
            }
            view._vm.Document.ActiveTabletId = target.Id;
            view._vm.Document.Display.Placement = "tablet";
            view._vm.Document.Display.Width = target.Width;
            view._vm.Document.Display.Height = target.Height;
            view.RebuildCanvas();
            // Setting applied before Close keeps OnClosing from rolling these document changes
            // back.
            applied = true;
            connectAfter = true;
            dialog.Close();
        }

        internal void RestoreSnapshot()
        {
            view._vm.Document.Tablets = snapTablets;
            view._vm.Document.ActiveTabletId = snapId;
            view._vm.Document.Display.Placement = snapPlacement;
            view._vm.Document.Display.Width = snapW;
            view._vm.Document.Display.Height = snapH;
        }

        internal void OnBack(object sender, RoutedEventArgs e)
        {
            page = 0;
            ShowPage();
        }

        internal void OnConnect(object sender, RoutedEventArgs e)
        {
            applied = true;
            connectAfter = true;
            dialog.Close();
        }

        /// <summary>
        /// Leaves connectAfter untouched and clears applied so the close handler restores the
        /// snapshot.
        /// </summary>
        internal void OnCancel(object sender, RoutedEventArgs e)
        {
            applied = false;
            dialog.Close();
        }

        /// <summary>
        /// Runs on every close path, including the window's own close button. Any close without
        /// applied undoes document edits made while the dialog was open.
        /// </summary>
        internal void OnClosing(object sender, WindowClosingEventArgs e)
        {
            if (!applied)
            {
                RestoreSnapshot();
            }
        }

        /// <summary>
        /// Errors from the periodic query are ignored so the row list still refreshes on every
        /// tick.
        /// </summary>
        internal void OnRefreshTick(object sender, EventArgs e)
        {
            try
            {
                view._finder?.QueryInterfaces();
            }
            catch
            {
            }
            RefreshRows();
        }
    }

    /// <summary>
    /// Click state for one viewer row. It captures the row button, its original sight and the
    /// callback that refreshes the size choice.
    /// </summary>
    private sealed class SightRowHandler
    {
        public PanelsView view;

        public Button row;

        public ViewerSight sight;

        public Action chosen;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            // Un-highlights the previous row and gives it back the foreground saved in _chosenInk.
            if (view._chosenRow != null)
            {
                view._chosenRow.Background = Brushes.Transparent;
                if (view._chosenInk != null)
                {
                    view._chosenRow.Foreground = view._chosenInk;
                }
            }
            // The new row's foreground is saved before it is overwritten, so a later click can
            // restore it.
            view._chosenInk = row.Foreground;
            // Tag is read first because RefreshRows writes the newest sight into it. The captured
            // sight is only a fallback.
            view._chosenSight = row.Tag as ViewerSight ?? sight;
            view._chosenRow = row;
            row.Background = new SolidColorBrush(Color.FromRgb(0, 120, 140), 1.0);
            row.Foreground = Brushes.White;
            if (view._tabletNext != null)
            {
                view._tabletNext.IsEnabled = true;
            }
            // Lets the dialog re-evaluate the stream-size options for the new pick.
            chosen();
        }
    }

    /// <summary>
    /// Handlers for a saved-tablet row. They choose the tablet as if it were a live viewer, or
    /// adopt its usable size as the design size.
    /// </summary>
    private sealed class SavedRowHandler
    {
        public TabletTarget target;

        public PanelsView view;

        public Action chosen;

        internal void OnChoose(object sender, RoutedEventArgs e)
        {
            // Rebuilds a sight from the saved target so the size choice and OnUseDevice can treat
            // it like a live viewer.
            ViewerSight viewerSight = new ViewerSight
            {
                Id = target.ViewerId,
                Name = target.Name,
                Address = target.Address,
                UsableWidth = target.Width,
                UsableHeight = target.Height,
                DecoderLong = target.DecoderLong,
                DecoderShort = target.DecoderShort
            };
            view._chosenSight = viewerSight;
            if (view._tabletNext != null)
            {
                view._tabletNext.IsEnabled = true;
            }
            chosen();
        }

        /// <summary>
        /// Adopts the tablet's usable size. The document display is resized only when this tablet
        /// is the active one. The status line notes that instruments keep their positions.
        /// </summary>
        internal void OnAdoptSize(object sender, RoutedEventArgs e)
        {
            TabletLayout.AdoptUsableSize(target);
            if (view._vm.Document.ActiveTabletId == target.Id)
            {
                view._vm.Document.Display.Width = target.Width;
                view._vm.Document.Display.Height = target.Height;
            }
            view.StatusText.Text = $"Design size is now {target.Width} x {target.Height}. Instruments were not moved.";
            view.FillDisplays();
            view.RebuildCanvas();
        }
    }

    /// <summary>
    /// Live text-scale editing for a set of instruments. before holds the original scales, and done
    /// marks a confirmed edit.
    /// </summary>
    private sealed class TextScaleEditor
    {
        public List<PanelInstrument> targets;

        public PanelsView view;

        public TextBlock label;

        public Slider slider;

        public bool done;

        public Dictionary<PanelInstrument, double?> before;

        public Window w;

        /// <summary>
        /// Every target gets the normalized scale and the running editor is told per instance. The
        /// label is built from the unnormalized value.
        /// </summary>
        internal void ApplyScale(double? v)
        {
            foreach (PanelInstrument target in targets)
            {
                target.TextScale = PanelTextScale.Normalize(v);
                view.EditorRun()?.SetTextScale(target.InstanceId, target.TextScale);
            }
            label.Text = PanelTextScale.Label(v);
            view.ShowDirtyState();
        }

        /// <summary>
        /// Only changes to the slider's Value property are applied.
        /// </summary>
        internal void OnSliderChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == RangeBase.ValueProperty)
            {
                ApplyScale(slider.Value);
            }
        }

        /// <summary>
        /// Without confirmation, each instrument's earlier scale is written back, both in the model
        /// and in the running editor. The dirty state is refreshed either way.
        /// </summary>
        internal void OnClosed(object sender, EventArgs e)
        {
            if (!done)
            {
                foreach (PanelInstrument key in before.Keys)
                {
                    key.TextScale = before[key];
                    view.EditorRun()?.SetTextScale(key.InstanceId, before[key]);
                }
            }
            view.ShowDirtyState();
        }

        /// <summary>
        /// Setting the slider fires OnSliderChanged, which applies scale 1.0 to every target.
        /// </summary>
        internal void ResetScale()
        {
            slider.Value = 1.0;
        }

        /// <summary>
        /// Closes without setting done, so OnClosed reverts the scales.
        /// </summary>
        internal void Cancel()
        {
            w.Close();
        }

        internal void Confirm()
        {
            done = true;
            w.Close();
        }
    }

    /// <summary>
    /// A preset button's value. Apply goes through the slider, so it takes the same path as
    /// dragging.
    /// </summary>
    private sealed class ScalePreset
    {
        public double p;

        public TextScaleEditor editor;

        internal void Apply()
        {
            editor.slider.Value = p;
        }
    }

    /// <summary>
    /// Predicate holder that matches catalog items by exact, case-sensitive Id.
    /// </summary>
    private sealed class CatalogMatch
    {
        public string id;

        internal bool HasId(CatalogItem i)
        {
            return i.Id == id;
        }
    }

    /// <summary>
    /// Predicates for finding an instrument by InstanceId or testing whether it is in the view's
    /// _selected set.
    /// </summary>
    private sealed class InstrumentMatch
    {
        public string id;

        public PanelsView view;

        internal bool HasId(PanelInstrument i)
        {
            return i.InstanceId == id;
        }

        internal bool IsSelected(PanelInstrument i)
        {
            return view._selected.Contains(i.InstanceId);
        }
    }

    private sealed class PropTarget
    {
        public string name;

        public PanelsView view;
    }

    /// <summary>
    /// Writes "true" or "false" when the box toggles. An indeterminate (null) state is written as
    /// "false".
    /// </summary>
    private sealed class PropCheck
    {
        public CheckBox box;

        public PropTarget prop;

        internal void OnCheckChanged(object sender, AvaloniaPropertyChangedEventArgs ev)
        {
            if (ev.Property == ToggleButton.IsCheckedProperty)
            {
                prop.view.WriteProp(prop.name, box.IsChecked.GetValueOrDefault() ? "true" : "false");
            }
        }
    }

    private sealed class PropChoice
    {
        public ComboBox combo;

        public PropTarget prop;

        /// <summary>
        /// Only string items are written. Any other selection, including none, is ignored.
        /// </summary>
        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (combo.SelectedItem is string text)
            {
                prop.view.WriteProp(prop.name, text);
            }
        }
    }

    private sealed class PropText
    {
        public TextBox box;

        public PropTarget prop;

        /// <summary>
        /// Text is written both when focus leaves and when Enter is pressed, so one edit can be
        /// written twice. A null Text is written as "".
        /// </summary>
        internal void OnLostFocus(object sender, RoutedEventArgs e)
        {
            prop.view.WriteProp(prop.name, box.Text ?? "");
        }

        internal void OnKeyDown(object sender, KeyEventArgs k)
        {
            if (k.Key == Key.Enter)
            {
                prop.view.WriteProp(prop.name, box.Text ?? "");
                // Marks Enter handled so it does not also reach other handlers.
                k.Handled = true;
            }
        }
    }

    /// <summary>
    /// State machine for the add-hardware flow. state is -1 while running, 0 while waiting on the
    /// modal dialog, and -2 once finished.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct AddHardwareMachine : IAsyncStateMachine
    {
        public int state;

        public AsyncTaskMethodBuilder builder;

        public PanelsView view;

        private AddDeviceWindow dialog;

        private TaskAwaiter awaiter;

        void IAsyncStateMachine.MoveNext()
        {
            int currentState = state;
            PanelsView owner = view;
            try
            {
                try
                {
                    TaskAwaiter pending;
                    // On first entry the dialog is created and shown modally. If it has not closed
                    // yet, the awaiter is stored and MoveNext returns, to be called again when the
                    // dialog task completes.
                    if (currentState != 0)
                    {
                        dialog = new AddDeviceWindow(PortBroker.HoldForFlash, null);
                        pending = dialog.ShowDialog(owner.HostWindow).GetAwaiter();
                        if (!pending.IsCompleted)
                        {
                            currentState = (state = 0);
                            awaiter = pending;
                            builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Resuming after the dialog closed: the stored awaiter is taken and
                        // cleared, and the state goes back to running.
                        pending = awaiter;
                        awaiter = default(TaskAwaiter);
                        currentState = (state = -1);
                    }
                    pending.GetResult();
                    AddedDevice result = dialog.Result;
                    // A null Result adds nothing. Otherwise the tray either adds the device or
                    // updates a matching entry, and the status line says which.
                    if (result != null)
                    {
                        bool updatedExisting = false;
                        PanelTray.AddDevice(owner._vm.Document, result, ref updatedExisting);
                        owner.StatusText.Text = (updatedExisting ? ("This " + result.Board + " is already in the Hardware list; updated the existing entry instead of adding another.") : ("Added " + result.DeviceName + " to the Hardware tray."));
                    }
                    dialog = null;
                }
                catch (Exception ex)
                {
                    owner.StatusText.Text = "Add hardware failed: " + ex.Message;
                }
                owner.RefreshHardwareTray();
            }
            catch (Exception exception)
            {
                state = -2;
                builder.SetException(exception);
                return;
            }
            state = -2;
            builder.SetResult();
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private partial struct jo : IAsyncStateMachine
    {
        public int bbi;

        /// <summary>
        /// The builder's type means this state machine completes with a string result.
        /// </summary>
        public AsyncTaskMethodBuilder<string> bbj;

        public string initial;

        public PanelsView bbk;

        public string title;

        private hu bbl;

        private TaskAwaiter bbm;
    }
}
