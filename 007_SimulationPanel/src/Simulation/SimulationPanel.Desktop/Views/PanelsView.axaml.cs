/*
 * Nested helpers behind the capture wizard and the aircraft list in PanelsView. ff.Next moves the
 * wizard through three steps: it checks the layer name, then starts capturing the chosen window,
 * then applies the crop and saves the layer. WindowPicker lists the capturable windows and stores
 * the clicked one in apx._wizardSight, which Next reads. TipWatcher rebuilds the tip plan on a
 * worker thread and paints it on the UI thread. CropPreview polls the layer's capture slot for
 * frames, shows them for the whole, title and band modes, and writes the dragged band into the
 * wizard's band array for Next. fs keeps rows of sim and aircraft patterns and can add rows for
 * whatever sims are loaded now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using InstrumentStudio.Core.Panel;
using SkiaSharp;

namespace SimulationPanel.Desktop.Views;

public partial class PanelsView : UserControl
{
    private sealed partial class ff
    {
        /// <summary>
        /// Each call handles one step and returns, so the user presses Next once per step; the
        /// async finish step can await the save dialog before closing.
        /// </summary>
        internal async void Next()
        {
            if (step == 0)
            {
                // A blank name keeps the wizard on step 0 with no message.
                if (string.IsNullOrWhiteSpace(layer.Name)) return;
                step = 1;
                aqi();
                return;
            }
            if (step == 1)
            {
                // This is only set by clicking a window button in WindowPicker.Refresh.
                if (apx._wizardSight == null)
                {
                    apx.StatusText.Text = "Choose a window, then Next.";
                    return;
                }
                // Pick the window by its handle, so the tool does not substitute a similarly
                // titled window somewhere else.
                var all = PopoutCaptureHub.Backend?.List() ?? [];
                // If the fresh list no longer holds that handle, the sight picked earlier is used
                // as it stands.
                var chosen = all.FirstOrDefault(w => w.Handle == apx._wizardSight.Handle) ?? apx._wizardSight;
                CaptureSource.Remember(layer, chosen, all);
                // Kept for the title crop, which must skip this inset both in the live preview and
                // when the crop is applied.
                topInset = apx._wizardSight.TopInset;
                var slot = PopoutCaptureHub.Slot(layer.Id);
                // The wizard hold is taken before the start attempt and given back at once if the
                // start fails, so a failed start leaves no wizard hold on the slot.
                PopoutCaptureHub.Acquire("wizard", layer.Id);
                var backendOk = false;
                string error = null;
                if (PopoutCaptureHub.Backend == null) CaptureTrace.Mark(slot, "start-failed", "This computer can't capture windows.");
                else if (!PopoutCaptureHub.Backend.TryStart(layer, apx._wizardSight, slot, out error)) CaptureTrace.Mark(slot, "start-failed", error ?? "The window did not start.");
                else backendOk = true;
                if (!backendOk) PopoutCaptureHub.Release("wizard", layer.Id);
                // The crop step still opens after a failed start; this time is the start of the
                // wait that CaptureWait reports.
                cropShown = DateTime.UtcNow;

                step = 2;
                aqi();
                return;
            }
            // Band order is left, top, right, bottom, so a band with no width or height ends this
            // press silently.
            if (mode == "band" && (band[2] <= band[0] || band[3] <= band[1])) return;
            // frameW and frameH are written by CropPreview.OnPoll, so until a frame has arrived
            // this may give a size under one and the wizard waits.
            var size = CapturePixels.FromFrame(apx._wizardSight?.Width ?? 0, apx._wizardSight?.Height ?? 0, frameW, frameH);
            if (size.Item1 < 1 || size.Item2 < 1)
            {
                // Surface why it is still waiting.
                var (started, state, frames, _, _, lastError, silent) = PopoutCaptureHub.Slot(layer.Id).Read();
                showCropStatus?.Invoke(CaptureWait.Held(started, lastError, state, frames, silent, apx._wizardSight?.Title, DateTime.UtcNow - cropShown));
                return;
            }
            // The title offset is measured against the real frame height, which can differ from
            // the window height reported by the sight.
            var offset = CaptureCrop.TitleInFrame(topInset, apx._wizardSight?.Height ?? 0, size.Item2);
            CaptureCrop.Apply(layer, mode, size.Item1, size.Item2, offset, band[0], band[1], band[2], band[3]);
            // Uses the crop edges that Apply has just written to the layer, so Apply must run
            // first.
            var placed = CaptureCrop.PlacedSize(size.Item1, size.Item2, layer.CropLeft, layer.CropTop, layer.CropRight, layer.CropBottom);
            layer.Width = placed.Item1;
            layer.Height = placed.Item2;
            layer.Parked = true; // it is parked while the wizard is open
            // Awaits the save dialog; the layer stays parked while it is open.
            var keep = await apx.AllowSaveCapture(true);
            var document = apx._vm.Document;
            if (document.Captures == null) document.Captures = new List<WindowCaptureLayer>();
            // When nothing is kept, the wizard hold, the dialog and _wizardSight are all left as
            // they are.
            if (!CaptureActions.KeepNamed(apx._vm.Document.Captures, layer, keep)) return;
            // The editor hold is acquired only when Add reports the layer id as new, so one layer
            // gets only one editor hold.
            if (apx._captureHolds.Add(layer.Id)) PopoutCaptureHub.Acquire("editor", layer.Id);
            // Release the wizard's hold now instead of leaving it until the dialog closes.
            PopoutCaptureHub.Release("wizard", layer.Id);
            // Set before the dialog closes, together with clearing the chosen window.
            kept = true;
            apx._wizardSight = null;
            dialog.Close();
            // Reopen the Captures tab over the editor.
            apx.SetLibraryMode("captures", true);
            apx.RefreshCaptureList();
        }
    }

    /// <summary>
    /// Keeps the controls of the window-choosing step and paints the tip card above the list.
    /// </summary>
    private sealed class WindowPicker
    {
        public Avalonia.Controls.TextBlock chosen;
        public Avalonia.Controls.StackPanel help;
        public Avalonia.Controls.StackPanel tipHost;
        public PopoutTipPlan painted;
        public Avalonia.Controls.StackPanel list;
        public bool captureOn;
        public ff wizard;

        internal void SetChosen(string text)
        {
            chosen.Text = text;
            // Empty text hides the label.
            chosen.IsVisible = text.Length > 0;
        }

        internal void ToggleHelp(object sender, RoutedEventArgs e)
        {
            help.IsVisible = !help.IsVisible;
            // Help and tips take turns: showing one hides the other.
            tipHost.IsVisible = !help.IsVisible;
            wizard.aqe();
        }

        internal void Paint(PopoutTipPlan plan)
        {
            // A plan that matches the painted one is skipped, so repeated watcher ticks with no
            // change rebuild nothing.
            if (painted != null && painted.Matches(plan)) return;
            painted = plan;
            tipHost.Children.Clear();
            var rows = new StackPanel { Spacing = plan.Prominent ? 6 : 3 };
            foreach (var sim in plan.Shown)
            {
                rows.Children.Add(new TextBlock
                {
                    Text = PopoutTips.Line(sim),
                    Foreground = Brushes.White,
                    FontSize = plan.Prominent ? 12 : 11,
                    Opacity = plan.Prominent ? 0.95 : 0.72,
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            // Plain tips go in as bare rows; prominent tips are wrapped in a dark rounded card.
            if (!plan.Prominent) { tipHost.Children.Add(rows); return; }
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x24, 0x2a, 0x34)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 6),
                Child = rows,
            };
            tipHost.Children.Add(card);
        }

        internal void Refresh()
        {
            list.Children.Clear();
            var windows = wizard.apx.CaptureWindows();
            // The same plan the live watch paints, so opening the panel fills the card at once
            // instead of waiting for the next change.
            if (captureOn) Paint(PopoutTips.Choose(windows, wizard.apx.CaptureProcesses()));
            if (windows.Count == 0)
            {
                list.Children.Add(new Avalonia.Controls.TextBlock
                {
                    Text = "No titled windows yet. Pop the instrument out, then come back.",
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            foreach (var sight in windows)
            {
                // A per-iteration copy, so each button's handler holds its own window.
                var held = sight;
                // Titles are compared ignoring case; two windows both titled PFD, at 800 by 600
                // and 400 by 300, get the labels "PFD  800 x 600" and "PFD  400 x 300".
                var duplicated = windows.Count(w => string.Equals(w.Title, sight.Title, StringComparison.OrdinalIgnoreCase));
                var label = duplicated > 1 ? $"{sight.Title}  {sight.Width} x {sight.Height}" : sight.Title;
                var b = new Avalonia.Controls.Button { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left };
                // Stores the pick for step 1 of Next and echoes its title.
                b.Click += (_, _) => { wizard.apx._wizardSight = held; SetChosen(held.Title); };
                list.Children.Add(b);
            }
        }

        internal void Browse(object sender, RoutedEventArgs e)
        {
            wizard.aqb(chosen);
        }
    }

    /// <summary>
    /// Reads the window and process lists in the background on each timer tick.
    /// </summary>
    private sealed class TipWatcher
    {
        public int generation;
        public WindowPicker picker;

        internal void OnTick(object sender, EventArgs e)
        {
            // Listing windows runs off the UI thread, so the ticks do not block the dialog.
            Task.Run(Read);
        }

        internal void Read()
        {
            IReadOnlyList<WindowSight> windows;
            IReadOnlyList<string> names;
            // A failed read drops this tick silently; the next tick tries again.
            try { windows = picker.wizard.apx.CaptureWindows(); names = picker.wizard.apx.CaptureProcesses(); }
            catch { return; }
            var plan = PopoutTips.Choose(windows, names);
            // Paint touches controls, so the plan goes back to the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                // Only the watch that is still current may paint.
                if (generation != picker.wizard.tipWatch) return;
                picker.Paint(plan);
            });
        }
    }

    /// <summary>
    /// Keeps the crop step's controls and the last captured frame, and turns mouse drags into a
    /// source-pixel band.
    /// </summary>
    private sealed class CropPreview
    {
        public Avalonia.Controls.TextBlock waiting;
        public Avalonia.Controls.TextBlock cropNote;
        public Avalonia.Controls.Canvas surface;
        public SKBitmap frame;
        public Avalonia.Controls.Image live;
        public Avalonia.Controls.Shapes.Rectangle box;
        public int srcW;
        public int srcH;
        public Avalonia.Controls.RadioButton rubber;
        public Avalonia.Controls.Image kept;
        public Avalonia.Controls.TextBlock keptNote;
        // The frame already on screen, so an unchanged frame is not cut again.
        public long shownFrames;
        public Avalonia.Controls.Image image;
        public BandRect lastDrag;
        public DispatcherTimer poll;
        public Point? start;
        public Avalonia.Controls.RadioButton whole;
        public Avalonia.Controls.RadioButton title;
        public ff wizard;

        internal void ShowStatus(string text)
        {
            waiting.Text = text;
            cropNote.Text = text;
            waiting.IsVisible = text.Length > 0;
            // The second note shows only while the band surface is hidden, that is, outside band
            // mode.
            cropNote.IsVisible = !surface.IsVisible && text.Length > 0;
        }

        internal void ShowLive()
        {
            // In band mode the live image is hidden and the band picture is shown instead.
            if (frame == null || wizard.mode == "band") return;
            // Recropped from the window every frame rather than kept, so moving the window
            // while the wizard is open moves the picture too.
            if (wizard.mode == "title")
            {
                var offset = CaptureCrop.TitleInFrame(wizard.topInset, wizard.apx._wizardSight?.Height ?? 0, frame.Height);
                // Only the top edge is cut: left, right and bottom margins are zero.
                var keep = WindowCaptureCrop.Rect(frame.Width, frame.Height, 0, offset, 0, 0);
                // If the cut would be empty, the whole frame is shown instead.
                if (keep.IsEmpty) { live.Source = ToAvalonia(frame); return; }
                // At least one pixel each way, so SKBitmap never gets a zero size.
                using var cut = new SKBitmap(Math.Max(1, keep.Width), Math.Max(1, keep.Height), false);
                using var canvas = new SKCanvas(cut);
                canvas.DrawBitmap(frame, keep, new SKRect(0, 0, cut.Width, cut.Height));
                live.Source = ToAvalonia(cut);
                return;
            }
            live.Source = ToAvalonia(frame);
        }

        internal void PlaceBox(BandRect r)
        {
            box.IsVisible = r.Visible;
            Canvas.SetLeft(box, r.X);
            Canvas.SetTop(box, r.Y);
            // A negative drag size is shown as zero.
            box.Width = Math.Max(0, r.Width);
            box.Height = Math.Max(0, r.Height);
        }

        internal void ApplyDrag(BandRect drag)
        {
            // Fitted the way Stretch="Uniform" fits the picture in the canvas, so the rectangle
            // and the image are cut the same way.
            var fitted = RubberBand.Fitted(360, 200, srcW, srcH);
            // The box on screen is clamped to the fitted picture, but the source band is computed
            // from the raw drag.
            var band = RubberBand.ClampTo(drag, fitted);
            PlaceBox(band);
            if (!band.Visible) return;
            var (x, y, right, bottom) = RubberBand.Source(drag, fitted, srcW, srcH);
            // A source rectangle with no area leaves the wizard's band and mode as they were.
            if (right <= x || bottom <= y) return;
            wizard.band[0] = x; wizard.band[1] = y; wizard.band[2] = right; wizard.band[3] = bottom;
            wizard.mode = "band";
            rubber.IsChecked = true;
            // Without a frame the band is still stored, but no cut picture is made.
            if (frame == null) return;
            using var cut = RubberBand.Copy(frame, x, y, right, bottom);
            kept.Source = ToAvalonia(cut);
            kept.IsVisible = true;
            keptNote.IsVisible = true;
            wizard.aqh();
        }

        internal void OnPoll(object sender, EventArgs e)
        {
            var hub = PopoutCaptureHub.Slot(wizard.layer.Id);
            var (started, state, frames, _, _, lastError, silent) = hub.Read();
            // Nothing new since the last one: keep the current cut instead of cutting again.
            if (frame != null && frames == shownFrames) return;
            var fresh = hub.CopyPreview();
            if (fresh == null)
            {
                // Once a frame is shown, a missing preview keeps that frame rather than replacing
                // it with a waiting message.
                if (frame != null) return;
                ShowStatus(CaptureWait.Text(started, lastError, state, frames, silent, wizard.apx._wizardSight?.Title, DateTime.UtcNow - wizard.cropShown));
                return;
            }
            // The preview owns its frame: the old one is disposed when replaced, and the last one
            // in OnClosed.
            frame?.Dispose();
            frame = fresh;
            shownFrames = frames;
            // These sizes feed the size check in Next, so finishing is possible only after a frame
            // arrives here.
            wizard.frameW = frame.Width;
            wizard.frameH = frame.Height;
            srcW = wizard.frameW;
            srcH = wizard.frameH;
            image.Source = ToAvalonia(frame);
            ShowLive();
            ShowStatus("");
            // The band holds its place while the picture changes underneath it.
            if (lastDrag.Visible) ApplyDrag(lastDrag);
        }

        internal void OnClosed(object sender, EventArgs e)
        {
            // Stopped before disposing, so no later tick uses the disposed frame.
            poll.Stop();
            frame?.Dispose();
        }

        internal void OnPressed(object sender, PointerPressedEventArgs e)
        {
            start = e.GetPosition(surface);
            lastDrag = RubberBand.Drag(start.Value.X, start.Value.Y, start.Value.X, start.Value.Y);
            ApplyDrag(lastDrag);
            // Capturing the pointer keeps moves and the release reaching the canvas when the mouse
            // leaves it.
            e.Pointer.Capture(surface);
        }

        internal void OnMoved(object sender, PointerEventArgs e)
        {
            // Moves count only after a press on the surface and while the left button is held.
            if (!start.HasValue || !e.GetCurrentPoint(surface).Properties.IsLeftButtonPressed) return;
            var p = e.GetPosition(surface);
            lastDrag = RubberBand.Drag(start.Value.X, start.Value.Y, p.X, p.Y);
            ApplyDrag(lastDrag);
        }

        internal void OnReleased(object sender, PointerReleasedEventArgs e)
        {
            if (!start.HasValue) return;
            var p = e.GetPosition(surface);
            lastDrag = RubberBand.Drag(start.Value.X, start.Value.Y, p.X, p.Y);
            ApplyDrag(lastDrag);
        }

        internal void ModeChanged()
        {
            surface.IsVisible = wizard.mode == "band";
            live.IsVisible = wizard.mode != "band";
            // A kept band picture belongs to the band, so it hides with it.
            if (wizard.mode != "band")
            {
                kept.IsVisible = false;
                keptNote.IsVisible = false;
            }
            // With no frame yet, the status comes from wizard.aqg; once a frame exists it is
            // cleared.
            ShowStatus(frame == null ? wizard.aqg() : "");
            ShowLive();
            wizard.aqh();
        }

        internal void OnWhole(object sender, RoutedEventArgs e)
        {
            // Each radio handler acts only when its own button is checked, so the event from the
            // button being unchecked changes nothing.
            if (whole.IsChecked == true) { wizard.mode = "whole"; ModeChanged(); }
        }

        internal void OnTitle(object sender, RoutedEventArgs e)
        {
            if (title.IsChecked == true) { wizard.mode = "title"; ModeChanged(); }
        }

        internal void OnRubber(object sender, RoutedEventArgs e)
        {
            if (rubber.IsChecked == true) { wizard.mode = "band"; ModeChanged(); }
        }
    }

    private sealed partial class fs
    {
        public Avalonia.Controls.TextBlock empty;
        /// <summary>
        /// Each tuple is a row's sim box, its pattern box and its grid, kept in the same order as
        /// the children of rows.
        /// </summary>
        public List<(Avalonia.Controls.ComboBox sim, Avalonia.Controls.TextBox name, Avalonia.Controls.Control row)> list;
        public string[] simNames;
        public Avalonia.Controls.StackPanel rows;
        public AircraftWatcher watcher;
        public Avalonia.Controls.TextBlock current;
        public Avalonia.Controls.Button addCurrent;
        public string result;
        public Avalonia.Controls.Window dialog;
        public string path;

        internal void UpdateEmpty()
        {
            empty.IsVisible = list.Count == 0;
        }

        internal void Add(string sim, string aircraft)
        {
            var row = new ft { asp = this };
            // A sim name not in simNames falls back to "Any".
            var simBox = new Avalonia.Controls.ComboBox { ItemsSource = simNames, SelectedItem = simNames.Contains(sim) ? sim : "Any", Width = 120 };
            var box = new Avalonia.Controls.TextBox { Text = aircraft, Watermark = "C172, *Baron*, Asobo_C172SP* or * for any" };
            ToolTip.SetTip(box, "Each entry is matched against the ICAO code, the aircraft title, the .acf/.cfg path and its file or folder name. * stands for any characters, ? for one. Case does not matter. Separate several with commas.");
            var remove = new Avalonia.Controls.Button { Content = "Remove" };
            row.grid = new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,6,*,6,Auto") };
            Avalonia.Controls.Grid.SetColumn(box, 2);
            Avalonia.Controls.Grid.SetColumn(remove, 4);
            row.grid.Children.Add(simBox);
            row.grid.Children.Add(box);
            row.grid.Children.Add(remove);
            // The same tuple is stored on the row and in list, so Remove can find its entry.
            row.entry = (simBox, box, row.grid);
            remove.Click += row.asq;
            list.Add(row.entry);
            rows.Children.Add(row.grid);
            UpdateEmpty();
        }

        internal List<AutoLaunchSims.Loaded> CurrentlyLoaded()
        {
            // MSFS reports only when it is opened, so that is added here on top of
            // whatever the watcher has recorded.
            var loaded = watcher.Loaded().ToList();
            // The MSFS entry is added only when no loaded entry's sim starts with MSFS, the sim is
            // open and it has reported a non-empty aircraft path; an empty product name falls back
            // to "MSFS".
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
            return loaded;
        }

        internal void RefreshCurrent()
        {
            var loaded = CurrentlyLoaded();
            // X-Plane shows its ICAO code and name trimmed, so an empty code with the name Cessna
            // gives "X-Plane Cessna"; other sims show the MsfsMatchText of the name.
            current.Text = loaded.Count == 0
                ? (InstrumentStudio.Core.Live.Sim.IsOpen ? "MSFS connected; waiting for it to report the aircraft." : "No sim connected.")
                : "Loaded now: " + string.Join("; ", loaded.Select(n =>
                    n.Sim + " " + (n.Sim == "X-Plane" ? (n.Icao + " " + n.Name).Trim() : AutoLaunchSims.MsfsMatchText(n.Name))));
        }

        internal void AddLoaded(object sender, RoutedEventArgs e)
        {
            var loaded = CurrentlyLoaded();
            // With nothing loaded, only the status text is refreshed.
            if (loaded.Count == 0) { RefreshCurrent(); return; }
            // One row for every sim that is loaded now and not already listed.
            foreach (var n in loaded)
            {
                var sim = n.Sim;
                // For X-Plane the ICAO code is used when it has one, otherwise the name.
                var match = n.Sim == "X-Plane" ? (n.Icao.Length > 0 ? n.Icao : n.Name) : AutoLaunchSims.MsfsMatchText(n.Name);
                // A row is a duplicate when its trimmed text matches ignoring case and its sim
                // matches exactly; rows added earlier in this loop count too, so two loaded
                // entries that give the same sim and text add one row.
                if (list.Any(x => (x.name.Text ?? "").Trim().Equals(match, StringComparison.OrdinalIgnoreCase) && Equals(x.sim.SelectedItem, sim))) continue;
                Add(sim, match);
            }
        }
    }
}
