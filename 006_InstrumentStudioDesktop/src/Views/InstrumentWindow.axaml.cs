/*
 * Shows an instrument's rendered frame in the View image and turns pointer input over it into
 * view-model calls. Norm maps each pointer position to 0..1 coordinates inside the letterboxed
 * picture. Those coordinates drive hover cursors and tooltips, presses, releases and wheel steps,
 * and View.Source is then re-read from the view model's Frame. Frames pushed through FrameReady
 * also replace the picture until the window closes. A right-click or context request opens a
 * freshly built menu where RunWindowMenu.Allowed agrees, and a left press off every button and
 * dial drags the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using InstrumentStudio.Desktop.ViewModels;
using InstrumentStudio.Core.App;
using InstrumentStudio.Ui;
using SkiaSharp;
using System;
using Avalonia.Media.Imaging;

namespace InstrumentStudio.Desktop.Views
{
    public partial class InstrumentWindow : Window
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used; every handler then gets no
        /// coordinates from Norm and does nothing with the view model.
        /// </summary>
        private MainViewModel? _vm;
        private ContextMenu? _menu;
        /// <summary>
        /// Supplied by the owner; the menu offers Run or Stop only when the matching callback is
        /// set.
        /// </summary>
        public Action? RunRequested { get; set; }
        public Action? StopRequested { get; set; }

        /// <summary>
        /// Builds a new menu on every call, so the Keep on top check mark and the Run/Stop entry
        /// match the state at the moment of opening.
        /// </summary>
        private void OpenMenu()
        {
            MenuItem top = new() { Header = "Keep on top", ToggleType = MenuItemToggleType.CheckBox, IsChecked = Topmost };
            top.Click += (_, _) => this.Topmost = top.IsChecked == true;
            MenuItem close = new() { Header = "Close window" };
            close.Click += (_, _) => { Close(); };
            _menu = new ContextMenu();
            // Captured once; the Run/Stop click handler uses this snapshot, so the item does what
            // its label said even if the state changes while the menu is open.
            bool running = _vm?.IsRunning == true;
            if ((running && StopRequested != null) || (!running && RunRequested != null && _vm is { HasInstrument: true }))
            {
                // The gesture is only a label here: F5 for Run, Shift+F5 for Stop; this class's
                // key handler reacts to Escape alone.
                MenuItem run = new() { Header = running ? "Stop" : "Run", InputGesture = new KeyGesture(Key.F5, running ? KeyModifiers.Shift : KeyModifiers.None) };
                run.Click += (_, _) => { if (running) StopRequested?.Invoke(); else RunRequested?.Invoke(); };
                _menu.Items.Add(run);
                _menu.Items.Add(new Separator());
            }
            _menu.Items.Add(top);
            _menu.Items.Add(new Separator());
            _menu.Items.Add(close);
            _menu.Open(this);
        }
        /// <summary>
        /// Passes two facts to RunWindowMenu.Allowed: whether the point lands on the picture, and
        /// whether it is over a button or a dial.
        /// </summary>
        private bool MenuAllowedAt(Avalonia.Point p)
        {
            (double X, double Y)? u = _vm == null ? null : Norm(p);
            return RunWindowMenu.Allowed(u.HasValue,
                u.HasValue && (_vm!.OverButton(u.Value.X, u.Value.Y) || _vm.HoverDial(u.Value.X, u.Value.Y, out _)));
        }
        private void OnContextRequested(object? sender, Avalonia.Controls.ContextRequestedEventArgs e)
        {
            // Marked handled before any check, so the request stops here even when no menu opens.
            e.Handled = true;
            // A request that carries no position relative to View opens no menu.
            if (e.TryGetPosition(View, out Avalonia.Point p) && MenuAllowedAt(p))
                OpenMenu();
        }

        /// <summary>
        /// Built once and shared by every window, since cursor creation draws and copies a bitmap.
        /// </summary>
        private static readonly Cursor Hand = new(StandardCursorType.Hand);
        private static readonly Cursor TurnLeft = MakeCursor(false);
        private static readonly Cursor TurnRight = MakeCursor(true);

        // A CW/CCW turn cursor: a half-circle arc with a head (which side it falls on = left
        // or right). The SkiaSharp drawing is copied pixel by pixel as unpremultiplied BGRA
        // into a WriteableBitmap that carries an explicit 96 DPI.
        private static unsafe Cursor MakeCursor(bool clockwise)
        {
            // Uses the same 32×32 BGRA unpremultiplied layout as the WriteableBitmap below, so
            // channel bytes copy across unchanged.
            var map = new SKBitmap(32, 32, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            using (var c = new SKCanvas(map))
            {
                c.Clear(SKColors.Transparent);
                using var p = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2, StrokeCap = SKStrokeCap.Butt };
                var r = new SKRect(7, 7, 25, 25);
                // Starts at the top (-90°); +180 sweeps through the right side to the bottom, -180
                // through the left, so both arcs end at (16, 25).
                c.DrawArc(r, -90, clockwise ? 180 : -180, false, p);          // the half-circle arc
                using var t = new SKPaint { Color = SKColors.White, IsAntialias = true, StrokeWidth = 2, StrokeCap = SKStrokeCap.Round };
                c.DrawLine(12, 16, 20, 16, t);                                // minus
                if (clockwise) c.DrawLine(16, 12, 16, 20, t);                 // plus
                using var fill = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Fill };
                using var path = new SKPath();
                // Arrowhead at the arc's end: base on x = 16 from y = 22 to 28, tip at x = 10 for
                // clockwise or x = 22 otherwise.
                if (clockwise) { path.MoveTo(10, 25); path.LineTo(16, 22); path.LineTo(16, 28); }
                else { path.MoveTo(22, 25); path.LineTo(16, 22); path.LineTo(16, 28); }
                path.Close();
                c.DrawPath(path, fill);
            }
            var wb = new WriteableBitmap(new PixelSize(32, 32), new Vector(96, 96),
                Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Unpremul);
            using (var fb = wb.Lock())
            {
                // Writes each pixel's four channels in B, G, R, A order at i * 4, walking the 1024
                // pixels row by row.
                var px = map.Pixels;
                byte* dst = (byte*)fb.Address;
                for (int i = 0; i < px.Length; i++)
                {
                    var col = px[i];
                    dst[i * 4] = col.Blue; dst[i * 4 + 1] = col.Green; dst[i * 4 + 2] = col.Red; dst[i * 4 + 3] = col.Alpha;
                }
            }
            // Hotspot is the centre of the 32×32 image.
            return new Cursor(wb, new PixelPoint(16, 16));
        }
        public InstrumentWindow()
        {
            InitializeComponent();
            // Registered with handledEventsToo = true, so requests already handled by child
            // controls still reach OnContextRequested.
            AddHandler(Avalonia.Controls.Control.ContextRequestedEvent, OnContextRequested, RoutingStrategies.Bubble, true);
        }
        public InstrumentWindow(MainViewModel vm) : this()
        {
            _vm = vm;
            vm.FrameReady += OnFrame;
            // Unsubscribes on close so frames are no longer pushed into a closed window.
            this.Closed += (_, _) => vm.FrameReady -= OnFrame;
        }
        private void OnFrame(WriteableBitmap bmp) { if (View != null) View.Source = bmp; }
        /// <summary>
        /// Same effect as FitClient; only the argument type differs.
        /// </summary>
        public void Fit(int width, int height)
        {
            ClientSize = new Size(width, height);
        }
        public void FitClient(double width, double height)
        {
            ClientSize = new Size(width, height);
        }
        public void Refresh()
        {
            if (_vm == null) return;
            // Joins name, size and status with " · ", e.g. a 640×480 instrument gives "Name ·
            // 640×480 · status".
            Title = _vm.LoadedName + "  ·  " + _vm.InstrumentWidth + "×" + _vm.InstrumentHeight + "  ·  " + _vm.NiceStatus;
            View.Source = _vm.Frame;
            PreviewMark.IsVisible = _vm.IsPreview;
        }
        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            Refresh();
        }

        private void OnMoved(object? sender, PointerEventArgs e)
        {
            (double X, double Y)? u = _vm == null ? null : Norm(e.GetPosition(View));
            if (u == null) { Cursor = Cursor.Default; NodeTooltip.Apply(View, null); return; }
            // Buttons win over dials; over a dial, the cw flag picks the clockwise or
            // counter-clockwise turn cursor.
            if (_vm!.OverButton(u.Value.X, u.Value.Y)) Cursor = Hand;
            else Cursor = _vm.HoverDial(u.Value.X, u.Value.Y, out bool cw) ? (cw ? TurnRight : TurnLeft) : Cursor.Default;
            NodeTooltip.Apply(View, _vm.NodeTooltip(u.Value.X, u.Value.Y));
        }
        private void OnLeave(object? sender, PointerEventArgs e)
        {
            Cursor = Cursor.Default;
            NodeTooltip.Apply(View, null);
            if (_vm != null) _ = _vm.HoverDial(-1, -1, out _);   // cursor left: drop the dial's turn-direction hover zone
        }
        private void OnPressed(object? sender, PointerPressedEventArgs e)
        {
            // right-click opens the window menu only where RunWindowMenu allows it
            if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed && MenuAllowedAt(e.GetPosition(View)))
            {
                e.Handled = true;
                OpenMenu();
                return;
            }
            // A left press reaches the view model only over a button or dial; anywhere else it
            // starts a window drag.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                Avalonia.Point p = e.GetPosition(View);
                (double X, double Y)? u = _vm == null ? null : Norm(p);
                if (u == null || !(_vm!.OverButton(u.Value.X, u.Value.Y) || _vm.HoverDial(u.Value.X, u.Value.Y, out _)))
                {
                    BeginMoveDrag(e);       // blank area / panel picture — never an instrument gesture
                    e.Handled = true;
                    return;
                }
            }
            // Presses not taken above, including right-clicks where no menu is allowed, are
            // forwarded as a pointer-down.
            Point(e, true);
        }
        protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
            base.OnKeyDown(e);
        }
        private void OnReleased(object? sender, PointerReleasedEventArgs e) => Point(e, false);
        /// <summary>
        /// Pointer capture goes to View on press and is released on release, so a drag started on a
        /// control keeps receiving moves while held.
        /// </summary>
        private void Point(PointerEventArgs e, bool down)
        {
            (double X, double Y)? u = _vm == null ? null : Norm(e.GetPosition(View));
            if (u == null) return;
            _vm!.Pointer(u.Value.X, u.Value.Y, down);
            e.Pointer.Capture(down ? View : null);
            // Re-reads Frame so the result of the gesture shows at once rather than waiting for
            // FrameReady.
            View.Source = _vm.Frame;
            e.Handled = true;
        }
        private void OnWheel(object? sender, PointerWheelEventArgs e)
        {
            (double X, double Y)? u = _vm == null ? null : Norm(e.GetPosition(View));
            if (u == null) return;
            // Only the sign is used: one step per event, +1 for a positive Delta.Y, otherwise -1.
            _vm!.Wheel(u.Value.X, u.Value.Y, e.Delta.Y > 0 ? 1 : -1);
            View.Source = _vm.Frame;
            e.Handled = true;
        }
        /// <summary>
        /// Example: bounds 400×200 with a 100×100 bitmap give scale = min(4, 2) = 2 and a 200×200
        /// picture at ox = 100, oy = 0; point (150, 50) maps to (0.25, 0.25), while (50, 50) lies
        /// in the side band and yields null.
        /// </summary>
        private (double X, double Y)? Norm(Avalonia.Point p)
        {
            // Returns null with no bitmap or a collapsed control, which makes every input handler
            // ignore the event.
            if (View.Source is not Avalonia.Media.Imaging.Bitmap || View.Bounds.Width <= 1 || View.Bounds.Height <= 1) return null;
            double w = View.Bounds.Width, h = View.Bounds.Height, ox = 0, oy = 0;
            if (View.Source is Avalonia.Media.Imaging.Bitmap bm && bm.Size.Width > 0 && bm.Size.Height > 0)
            {
                double scale = Math.Min(View.Bounds.Width / bm.Size.Width, View.Bounds.Height / bm.Size.Height);
                w = bm.Size.Width * scale; h = bm.Size.Height * scale;
                ox = (View.Bounds.Width - w) / 2; oy = (View.Bounds.Height - h) / 2;
            }
            if (p.X < ox || p.Y < oy || p.X > ox + w || p.Y > oy + h) return null;
            // The clamp keeps results inside 0..1 when the inclusive edge tests and floating-point
            // division meet at a border.
            return (Math.Clamp((p.X - ox) / w, 0.0, 1.0), Math.Clamp((p.Y - oy) / h, 0.0, 1.0));
        }
    }
}
