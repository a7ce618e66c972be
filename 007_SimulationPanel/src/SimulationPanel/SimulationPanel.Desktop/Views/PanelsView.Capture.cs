using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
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
using InstrumentStudio.Ui;
using SkiaSharp;

namespace SimulationPanel.Desktop.Views;

/// <summary>
/// The screen-capture wizard: name the capture, pick the window, choose how much of it to keep.
/// Written from the decompiled records (PanelsView.3.axaml.cs and Simulation/.../PanelsView.axaml.cs,
/// where the wizard is "ff", the picker "fi", the tip watch "fl" and the crop step "fo").
/// </summary>
public partial class PanelsView
{
    private void OnAddCapture(object? sender, RoutedEventArgs e) => OpenCaptureWizard();

    /// <summary>Opens the wizard over the Panels window on its first step.</summary>
    private void OpenCaptureWizard()
    {
        var host = HostWindow;
        if (host == null) return;
        _wizardSight = null;
        var wizard = new CaptureWizard
        {
            owner = this,
            layer = new WindowCaptureLayer(),
            mode = CaptureCrop.Whole,
            band = new int[4],
            pickCancel = new CancellationTokenSource(),
            body = new StackPanel { Spacing = 6 },
            back = new Button { Content = "Back" },
            next = new Button { Content = "Next", IsDefault = true },
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        wizard.back.Click += wizard.OnBack;
        wizard.next.Click += (_, _) => wizard.Next();
        cancel.Click += wizard.OnCancel;
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 6,
            Margin = new Thickness(0, 10, 0, 0),
            Children = { wizard.back, wizard.next, cancel },
        };
        DockPanel.SetDock(buttons, Dock.Bottom);
        wizard.dialog = new Window
        {
            Title = "Screen capture",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.FromRgb(0x1c, 0x20, 0x28)),
            Content = new DockPanel { Margin = new Thickness(12), Children = { buttons, wizard.body } },
        };
        wizard.dialog.Closed += wizard.OnDialogClosed;
        wizard.ShowStep();
        wizard.dialog.ShowDialog(host);
    }

    /// <summary>The titled windows the capture backend sees, in screen order.</summary>
    private IReadOnlyList<WindowSight> CaptureWindows()
        => CaptureSource.Order((PopoutCaptureHub.Backend?.List() ?? []).Where(w => !string.IsNullOrWhiteSpace(w.Title)));

    /// <summary>The names of the running processes, so the pop-out tips can tell which sim is running.</summary>
    private IReadOnlyList<string> CaptureProcesses()
    {
        var names = new List<string>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try { names.Add(process.ProcessName); } catch { /* gone meanwhile */ }
            }
        }
        return names;
    }

    /// <summary>Waits for a click on a window's title bar and makes that window the wizard's choice.</summary>
    private async void PickSource(Window dialog, TextBlock chosen, CancellationTokenSource cancel)
    {
        IDisposable? hidden = null;
        try
        {
            hidden = PopoutCaptureHub.ConcealForPick?.Invoke();
            var sight = await PopoutCaptureHub.Backend!.PickOnScreenAsync(cancel.Token);
            if (sight == null || cancel.IsCancellationRequested) return;
            _wizardSight = sight;
            chosen.Text = sight.Title ?? "";
            chosen.IsVisible = chosen.Text.Length > 0;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { PopoutCaptureHub.NotePickerFailure(ex); }
        finally
        {
            hidden?.Dispose();
            if (dialog.IsVisible) dialog.Activate();
        }
    }

    /// <summary>How to pop a cockpit screen out, shown under the window step's "?".</summary>
    internal static StackPanel BuildCapturePopoutHelp()
    {
        StackPanel help = new() { Name = "CapturePopoutHelpBody", IsVisible = false, Spacing = 4 };

        void AddTip(PopoutSim sim)
        {
            help.Children.Add(new TextBlock { Text = PopoutTips.Name(sim), Foreground = Brushes.White, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            help.Children.Add(new TextBlock { Text = PopoutTips.Tip(sim), Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
        }

        AddTip(PopoutSim.Msfs);
        AddTip(PopoutSim.XPlane);
        help.Children.Add(new TextBlock
        {
            Name = "CapturePopoutKeyboard",
            Text = PopoutTips.KeyboardNote,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Opacity = 0.75,
            Margin = new Thickness(0, 2, 0, 0),
        });
        return help;
    }

    private sealed class CaptureWizard
    {
        public int tipWatch;
        public DispatcherTimer? tipTimer;
        public CancellationTokenSource pickCancel = null!;
        public DispatcherTimer? cropPoll;
        public bool kept;
        public WindowCaptureLayer layer = null!;
        public PanelsView owner = null!;
        public Window dialog = null!;
        public StackPanel body = null!;
        public Button back = null!;
        public string mode = CaptureCrop.Whole;
        public int frameW;
        public int frameH;
        public DateTime cropShown;
        public Action<string>? showCropStatus;
        public Button next = null!;
        public int step;
        public int[] band = new int[4];
        public int topInset;

        internal void ResetTips()
        {
            tipWatch++;
            tipTimer?.Stop();
            tipTimer = null;
        }

        internal void OnDialogClosed(object? sender, EventArgs e)
        {
            ResetTips();
            pickCancel.Cancel();
            cropPoll?.Stop();
            if (!kept) PopoutCaptureHub.Remove(layer.Id);
        }

        internal void PickWindow(TextBlock chosen)
        {
            pickCancel.Cancel();
            pickCancel.Dispose();
            pickCancel = new CancellationTokenSource();
            if (PopoutCaptureHub.Supported)
            {
                owner.PickSource(dialog, chosen, pickCancel);
                return;
            }
            chosen.Text = "This computer can't capture windows.";
            chosen.IsVisible = true;
        }

        internal void ShowNameStep()
        {
            ResetTips();
            body.Children.Clear();
            back.IsVisible = false;
            body.Children.Add(new TextBlock { Text = "Name this capture.", Foreground = Brushes.White });
            var box = new TextBox { Text = layer.Name, Watermark = "RXP_1" };
            box.TextChanged += (_, _) => layer.Name = box.Text ?? "";
            body.Children.Add(box);
        }

        internal void ShowWindowStep()
        {
            var pick = new WindowPicker { wizard = this };
            ResetTips();
            body.Children.Clear();
            back.IsVisible = true;
            pick.captureOn = PopoutCaptureHub.Supported;
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Children.Add(new TextBlock
            {
                Name = "CapturePickPrompt",
                Text = "Click the window's title bar.",
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var helpButton = new Button
            {
                Name = "CapturePopoutHelp",
                Content = "?",
                Padding = new Thickness(8, 2),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                IsVisible = pick.captureOn,
            };
            ToolTip.SetTip(helpButton, PopoutTips.HelpTip);
            Grid.SetColumn(helpButton, 1);
            grid.Children.Add(helpButton);
            body.Children.Add(grid);
            pick.chosen = new TextBlock
            {
                Text = owner._wizardSight?.Title ?? "",
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                IsVisible = !string.IsNullOrEmpty(owner._wizardSight?.Title),
            };
            pick.tipHost = new StackPanel { Name = "CapturePopoutTip", IsVisible = pick.captureOn };
            pick.help = BuildCapturePopoutHelp();
            helpButton.Click += pick.ToggleHelp;
            pick.list = new StackPanel { Spacing = 4 };
            var list = new ScrollViewer { Content = pick.list, MaxHeight = 220 };
            var click = new Button { Content = "Click a window's title bar", HorizontalAlignment = HorizontalAlignment.Left };
            click.Click += pick.Browse;
            if (pick.captureOn)
            {
                pick.Paint(PopoutTips.Choose(owner.CaptureWindows(), owner.CaptureProcesses()));
                var tips = new TipWatcher { picker = pick, generation = tipWatch };
                tipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                tipTimer.Tick += tips.OnTick;
                tipTimer.Start();
            }
            body.Children.Add(pick.tipHost);
            body.Children.Add(pick.help);
            body.Children.Add(pick.chosen);
            body.Children.Add(click);
            body.Children.Add(list);
            pick.Refresh();
            FitDialog();
        }

        internal void FitDialog()
        {
            if (dialog.IsVisible) Responsive.Fit(dialog);
        }

        internal void ShowCropStep()
        {
            var crop = new CropPreview { wizard = this };
            ResetTips();
            body.Children.Clear();
            back.IsVisible = true;
            body.Children.Add(new TextBlock { Text = "How much of the window?", Foreground = Brushes.White });
            crop.whole = new RadioButton { Content = "Whole window", GroupName = "crop", IsChecked = mode == CaptureCrop.Whole, Foreground = Brushes.White };
            crop.title = new RadioButton { Content = "Whole window, without the title bar", GroupName = "crop", IsChecked = mode == CaptureCrop.TitleBar, Foreground = Brushes.White };
            crop.rubber = new RadioButton { Content = "Draw a box", GroupName = "crop", IsChecked = mode == CaptureCrop.Band, Foreground = Brushes.White };
            crop.srcW = frameW > 0 ? frameW : Math.Max(1, owner._wizardSight?.Width ?? 1);
            crop.srcH = frameH > 0 ? frameH : Math.Max(1, owner._wizardSight?.Height ?? 1);
            crop.surface = new Canvas { Width = 360, Height = 200, Background = Brushes.Black, IsVisible = mode == CaptureCrop.Band };
            crop.image = new Image { Width = 360, Height = 200, Stretch = Stretch.Uniform };
            crop.live = new Image { MaxHeight = 220, Stretch = Stretch.Uniform, IsVisible = mode != CaptureCrop.Band };
            crop.waiting = new TextBlock { Text = CropWaitText(), Foreground = Brushes.White, Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap };
            crop.cropNote = new TextBlock { Text = CropWaitText(), Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, IsVisible = mode != CaptureCrop.Band };
            showCropStatus = crop.ShowStatus;
            crop.shownFrames = -1;
            crop.box = new Rectangle
            {
                Stroke = Brushes.Gold,
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(48, 255, 214, 0)),
                IsHitTestVisible = false,
                IsVisible = false,
            };
            crop.surface.Children.Add(crop.image);
            crop.surface.Children.Add(crop.box);
            crop.surface.Children.Add(crop.waiting);
            crop.kept = new Image { MaxHeight = 120, Stretch = Stretch.Uniform, IsVisible = false };
            crop.keptNote = new TextBlock { Text = "This part will be kept.", Foreground = Brushes.White, IsVisible = false };
            cropPoll?.Stop();
            crop.poll = cropPoll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            crop.poll.Tick += crop.OnPoll;
            crop.poll.Start();
            dialog.Closed += crop.OnClosed;
            crop.surface.PointerPressed += crop.OnPressed;
            crop.surface.PointerMoved += crop.OnMoved;
            crop.surface.PointerReleased += crop.OnReleased;
            crop.whole.IsCheckedChanged += crop.OnWhole;
            crop.title.IsCheckedChanged += crop.OnTitle;
            crop.rubber.IsCheckedChanged += crop.OnRubber;
            body.Children.Add(crop.whole);
            body.Children.Add(crop.title);
            body.Children.Add(crop.rubber);
            body.Children.Add(crop.cropNote);
            body.Children.Add(crop.live);
            body.Children.Add(crop.surface);
            UpdateNext();
            body.Children.Add(crop.keptNote);
            body.Children.Add(crop.kept);
        }

        internal string CropWaitText()
            => CaptureWait.Text("empty", "idle", "", 0, 0, owner._wizardSight?.Title, DateTime.UtcNow - cropShown);

        internal void UpdateNext()
        {
            next.IsEnabled = step != 2 || CaptureCrop.NextEnabled(mode, band[0], band[1], band[2], band[3]);
        }

        internal void ShowStep()
        {
            next.IsEnabled = true;
            if (step == 0) ShowNameStep();
            else if (step == 1) ShowWindowStep();
            else ShowCropStep();
        }

        internal void OnBack(object? sender, RoutedEventArgs e)
        {
            if (step <= 0) return;
            step--;
            ShowStep();
        }

        internal void OnCancel(object? sender, RoutedEventArgs e)
        {
            pickCancel.Cancel();
            dialog.Close();
        }

        internal async void Next()
        {
            if (step == 0)
            {
                if (string.IsNullOrWhiteSpace(layer.Name)) return;
                step = 1;
                ShowStep();
                return;
            }
            if (step == 1)
            {
                var sight = owner._wizardSight;
                if (sight == null)
                {
                    owner.StatusText.Text = "Choose a window, then Next.";
                    return;
                }
                // Pick the window by its handle, so a similarly titled window elsewhere is not taken instead.
                var all = PopoutCaptureHub.Backend?.List() ?? [];
                var chosen = all.FirstOrDefault(w => w.Handle == sight.Handle) ?? sight;
                CaptureSource.Remember(layer, chosen, all);
                topInset = sight.TopInset;
                var slot = PopoutCaptureHub.Slot(layer.Id);
                PopoutCaptureHub.Acquire("wizard", layer.Id);
                var backendOk = false;
                if (PopoutCaptureHub.Backend == null) CaptureTrace.Mark(slot, "start-failed", "This computer can't capture windows.");
                else if (!PopoutCaptureHub.Backend.TryStart(layer, sight, slot, out var error)) CaptureTrace.Mark(slot, "start-failed", error ?? "The window did not start.");
                else backendOk = true;
                if (!backendOk) PopoutCaptureHub.Release("wizard", layer.Id);
                cropShown = DateTime.UtcNow;
                step = 2;
                ShowStep();
                return;
            }
            if (mode == CaptureCrop.Band && (band[2] <= band[0] || band[3] <= band[1])) return;
            var size = CapturePixels.FromFrame(owner._wizardSight?.Width ?? 0, owner._wizardSight?.Height ?? 0, frameW, frameH);
            if (size.width < 1 || size.height < 1)
            {
                // Say why it is still waiting.
                var (status, detail, frames, _, _, stage, arrived) = PopoutCaptureHub.Slot(layer.Id).Read();
                showCropStatus?.Invoke(CaptureWait.Held(status, stage, detail, frames, arrived, owner._wizardSight?.Title, DateTime.UtcNow - cropShown));
                return;
            }
            var offset = CaptureCrop.TitleInFrame(topInset, owner._wizardSight?.Height ?? 0, size.height);
            CaptureCrop.Apply(layer, mode, size.width, size.height, offset, band[0], band[1], band[2], band[3]);
            var placed = CaptureCrop.PlacedSize(size.width, size.height, layer.CropLeft, layer.CropTop, layer.CropRight, layer.CropBottom);
            layer.Width = placed.width;
            layer.Height = placed.height;
            layer.Parked = true; // kept in the list, not yet on the panel
            var keep = await owner.AllowSaveCapture(true);
            var document = owner._vm.Document;
            document.Captures ??= new List<WindowCaptureLayer>();
            if (!CaptureActions.KeepNamed(document.Captures, layer, keep)) return;
            if (owner._captureHolds.Add(layer.Id)) PopoutCaptureHub.Acquire("editor", layer.Id);
            // The wizard's own hold goes now rather than when the dialog closes.
            PopoutCaptureHub.Release("wizard", layer.Id);
            kept = true;
            owner._wizardSight = null;
            dialog.Close();
            owner.SetLibraryMode("captures", true);
            owner.RefreshCaptureList();
        }
    }

    private sealed class WindowPicker
    {
        public TextBlock chosen = null!;
        public StackPanel help = null!;
        public StackPanel tipHost = null!;
        public PopoutTipPlan? painted;
        public StackPanel list = null!;
        public bool captureOn;
        public CaptureWizard wizard = null!;

        internal void SetChosen(string text)
        {
            chosen.Text = text;
            chosen.IsVisible = text.Length > 0;
        }

        internal void ToggleHelp(object? sender, RoutedEventArgs e)
        {
            help.IsVisible = !help.IsVisible;
            tipHost.IsVisible = !help.IsVisible;
            wizard.FitDialog();
        }

        internal void Paint(PopoutTipPlan plan)
        {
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
            if (!plan.Prominent) { tipHost.Children.Add(rows); return; }
            tipHost.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x24, 0x2a, 0x34)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 6),
                Child = rows,
            });
        }

        internal void Refresh()
        {
            list.Children.Clear();
            var windows = wizard.owner.CaptureWindows();
            if (captureOn) Paint(PopoutTips.Choose(windows, wizard.owner.CaptureProcesses()));
            if (windows.Count == 0)
            {
                list.Children.Add(new TextBlock
                {
                    Text = "No titled windows yet. Pop the instrument out, then come back.",
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            foreach (var sight in windows)
            {
                var held = sight;
                var duplicated = windows.Count(w => string.Equals(w.Title, sight.Title, StringComparison.OrdinalIgnoreCase));
                var label = duplicated > 1 ? $"{sight.Title}  {sight.Width} x {sight.Height}" : sight.Title;
                var b = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
                b.Click += (_, _) => { wizard.owner._wizardSight = held; SetChosen(held.Title ?? ""); };
                list.Children.Add(b);
            }
        }

        internal void Browse(object? sender, RoutedEventArgs e) => wizard.PickWindow(chosen);
    }

    private sealed class TipWatcher
    {
        public int generation;
        public WindowPicker picker = null!;

        internal void OnTick(object? sender, EventArgs e) => Task.Run(Read);

        internal void Read()
        {
            IReadOnlyList<WindowSight> windows;
            IReadOnlyList<string> names;
            try { windows = picker.wizard.owner.CaptureWindows(); names = picker.wizard.owner.CaptureProcesses(); }
            catch { return; }
            var plan = PopoutTips.Choose(windows, names);
            Dispatcher.UIThread.Post(() =>
            {
                // Only the watch that is still current may paint.
                if (generation != picker.wizard.tipWatch) return;
                picker.Paint(plan);
            });
        }
    }

    private sealed class CropPreview
    {
        public TextBlock waiting = null!;
        public TextBlock cropNote = null!;
        public Canvas surface = null!;
        public SKBitmap? frame;
        public Image live = null!;
        public Rectangle box = null!;
        public int srcW;
        public int srcH;
        public RadioButton rubber = null!;
        public Image kept = null!;
        public TextBlock keptNote = null!;
        // The frame already on screen, so an unchanged frame is not cut again.
        public long shownFrames;
        public Image image = null!;
        public BandRect lastDrag;
        public DispatcherTimer poll = null!;
        public Point? start;
        public RadioButton whole = null!;
        public RadioButton title = null!;
        public CaptureWizard wizard = null!;

        internal void ShowStatus(string text)
        {
            waiting.Text = text;
            cropNote.Text = text;
            waiting.IsVisible = text.Length > 0;
            cropNote.IsVisible = !surface.IsVisible && text.Length > 0;
        }

        internal void ShowLive()
        {
            if (frame == null || wizard.mode == CaptureCrop.Band) return;
            // Cut from the window every frame, so moving the window while the wizard is open moves the picture too.
            if (wizard.mode == CaptureCrop.TitleBar)
            {
                var offset = CaptureCrop.TitleInFrame(wizard.topInset, wizard.owner._wizardSight?.Height ?? 0, frame.Height);
                var keep = WindowCaptureCrop.Rect(frame.Width, frame.Height, 0, offset, 0, 0);
                if (keep.IsEmpty) { live.Source = ToAvalonia(frame); return; }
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
            box.Width = Math.Max(0, r.Width);
            box.Height = Math.Max(0, r.Height);
        }

        internal void ApplyDrag(BandRect drag)
        {
            // Fitted the way Stretch="Uniform" fits the picture in the canvas, so box and picture are cut alike.
            var fitted = RubberBand.Fitted(360, 200, srcW, srcH);
            var clamped = RubberBand.ClampTo(drag, fitted);
            PlaceBox(clamped);
            if (!clamped.Visible) return;
            var (x, y, right, bottom) = RubberBand.Source(drag, fitted, srcW, srcH);
            if (right <= x || bottom <= y) return;
            wizard.band[0] = x; wizard.band[1] = y; wizard.band[2] = right; wizard.band[3] = bottom;
            wizard.mode = CaptureCrop.Band;
            rubber.IsChecked = true;
            if (frame == null) return;
            using var cut = RubberBand.Copy(frame, x, y, right, bottom);
            kept.Source = ToAvalonia(cut);
            kept.IsVisible = true;
            keptNote.IsVisible = true;
            wizard.UpdateNext();
        }

        internal void OnPoll(object? sender, EventArgs e)
        {
            var hub = PopoutCaptureHub.Slot(wizard.layer.Id);
            var (status, detail, frames, _, _, stage, arrived) = hub.Read();
            // Nothing new since the last one: keep the current cut.
            if (frame != null && frames == shownFrames) return;
            var fresh = hub.CopyPreview();
            if (fresh == null)
            {
                if (frame != null) return;
                ShowStatus(CaptureWait.Text(status, stage, detail, frames, arrived, wizard.owner._wizardSight?.Title, DateTime.UtcNow - wizard.cropShown));
                return;
            }
            frame?.Dispose();
            frame = fresh;
            shownFrames = frames;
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

        internal void OnClosed(object? sender, EventArgs e)
        {
            poll.Stop();
            frame?.Dispose();
        }

        internal void OnPressed(object? sender, PointerPressedEventArgs e)
        {
            start = e.GetPosition(surface);
            lastDrag = RubberBand.Drag(start.Value.X, start.Value.Y, start.Value.X, start.Value.Y);
            ApplyDrag(lastDrag);
            e.Pointer.Capture(surface);
        }

        internal void OnMoved(object? sender, PointerEventArgs e)
        {
            if (!start.HasValue || !e.GetCurrentPoint(surface).Properties.IsLeftButtonPressed) return;
            var p = e.GetPosition(surface);
            lastDrag = RubberBand.Drag(start.Value.X, start.Value.Y, p.X, p.Y);
            ApplyDrag(lastDrag);
        }

        internal void OnReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (!start.HasValue) return;
            var p = e.GetPosition(surface);
            lastDrag = RubberBand.Drag(start.Value.X, start.Value.Y, p.X, p.Y);
            ApplyDrag(lastDrag);
        }

        internal void ModeChanged()
        {
            surface.IsVisible = wizard.mode == CaptureCrop.Band;
            live.IsVisible = wizard.mode != CaptureCrop.Band;
            // A kept band picture belongs to the band, so it hides with it.
            if (wizard.mode != CaptureCrop.Band)
            {
                kept.IsVisible = false;
                keptNote.IsVisible = false;
            }
            ShowStatus(frame == null ? wizard.CropWaitText() : "");
            ShowLive();
            wizard.UpdateNext();
        }

        internal void OnWhole(object? sender, RoutedEventArgs e)
        {
            if (whole.IsChecked == true) { wizard.mode = CaptureCrop.Whole; ModeChanged(); }
        }

        internal void OnTitle(object? sender, RoutedEventArgs e)
        {
            if (title.IsChecked == true) { wizard.mode = CaptureCrop.TitleBar; ModeChanged(); }
        }

        internal void OnRubber(object? sender, RoutedEventArgs e)
        {
            if (rubber.IsChecked == true) { wizard.mode = CaptureCrop.Band; ModeChanged(); }
        }
    }
}
