using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Threading;

namespace InstrumentStudio.Ui;

/// <summary>
/// Fits windows to the screen. Content that does not fit goes into a scroller and is scrolled, which is the least any layout
/// can do when the screen is smaller than the layout.
/// </summary>
public static partial class Responsive
{
    public static Size? ScreenOverride { get; set; }

    /// <summary>The work area of a screen is the largest size a window on it can have. Values are logical pixels, so a screen
    /// at 125% scales to its physical size divided by the factor.</summary>
    public static Size ScreenSize(Window w)
    {
        if (ScreenOverride is Size forced) return forced;
        try
        {
            var s = w.Screens.ScreenFromWindow(w) ?? w.Screens.Primary;
            if (s is not null) return new Size(s.WorkingArea.Width / s.Scaling, s.WorkingArea.Height / s.Scaling);
        }
        catch (ObjectDisposedException) { }
        return new Size(double.PositiveInfinity, double.PositiveInfinity);
    }
    public static readonly Size Chrome = new(16, 40);

    private static readonly HashSet<string> Skip = [nameof(InstrumentStudio.Desktop.Views.InstrumentWindow), nameof(SimulationPanel.Desktop.Views.PanelRunWindow), nameof(InstrumentStudio.Desktop.Views.MainWindow)];

    private static Size Wanted(Window w)
    {
        double wi = w.Bounds.Width, hi = w.Bounds.Height;
        if (!double.IsNaN(w.Width) && w.SizeToContent is SizeToContent.Manual or SizeToContent.Height) wi = Math.Max(wi, w.Width);
        if (!double.IsNaN(w.Height) && w.SizeToContent is SizeToContent.Manual or SizeToContent.Width) hi = Math.Max(hi, w.Height);
        if (w.SizeToContent != SizeToContent.Manual && w.Content is Control content)
        {
            content.Measure(new Size(w.SizeToContent.HasFlag(SizeToContent.Width) ? double.PositiveInfinity : double.IsNaN(w.Width) ? wi : w.Width, double.PositiveInfinity));
            if (w.SizeToContent.HasFlag(SizeToContent.Width)) wi = Math.Max(wi, content.DesiredSize.Width);
            if (w.SizeToContent.HasFlag(SizeToContent.Height)) hi = Math.Max(hi, content.DesiredSize.Height);
        }
        return new Size(Math.Max(wi, w.MinWidth), Math.Max(hi, w.MinHeight));
    }

    static readonly object FitDock = new();

    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        Window.WindowOpenedEvent.AddClassHandler<Window>(static (w, _) => Fit(w));
    }
    static bool _installed;

    public static void Fit(Window w)
    {
        if (Skip.Contains(w.GetType().Name) || w.Classes.Contains("nofit")) return;
        FitNow(w);
        Dispatcher.UIThread.Post(() => { if (w.IsVisible) FitNow(w); }, DispatcherPriority.Loaded);
    }

    /// <summary>Puts the content in a scroller. A trailing row of buttons is taken out of the content and docked below the
    /// scroller, so it stays in view while the content scrolls.</summary>
    public static void MakeScroll(Window w)
    {
        if (w.Content is not Control content || content is ScrollViewer || (content is DockPanel dock && dock.Tag == FitDock)) return;
        Control? extras = null;
        if (content is Panel p && p.Children.Count > 1 && p.Children[^1] is Control last && IsButtonRow(last)
            && (p is not Grid g || g.RowDefinitions.Count > 0 && Grid.GetRow(last) == g.RowDefinitions.Count - 1))
        {
            extras = last;
            p.Children.Remove(last);
            if (p is Grid g2 && g2.RowDefinitions.Count > 0) g2.RowDefinitions[^1].Height = new GridLength(0);
        }
        w.Content = null;
        var page = new DockPanel { Tag = FitDock, LastChildFill = true };
        if (extras is not null)
        {
            var m = content.Margin;
            extras.Margin = new Thickness(m.Left + extras.Margin.Left, 8, m.Right + extras.Margin.Right, Math.Max(m.Bottom, 8));
            DockPanel.SetDock(extras, Dock.Bottom);
            page.Children.Add(extras);
            content.Margin = new Thickness(m.Left, m.Top, m.Right, 0);
        }
        page.Children.Add(new ScrollViewer { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
        w.Content = page;
    }

    static bool IsButtonRow(Control c)
    {
        if (c is not Panel p || p.Children.Count == 0) return false;
        if (p is StackPanel { Orientation: Orientation.Vertical }) return false;
        bool any = false;
        foreach (var ch in p.Children)
        {
            if (ch is Button) any = true;
            else if (ch is TextBlock || ch is { IsVisible: false }) continue;
            else if (ch is Panel inner && IsButtonRow(inner)) any = true;
            else return false;
        }
        return any;
    }
}
