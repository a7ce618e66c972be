/*
 * Shows a multi-step setup flow in a modal dialog and returns the same flow once the dialog
 * closes, so the caller reads its Outcome. One set of controls is built once and refilled from
 * flow.Screen whenever the flow raises Changed. User input goes back through Select, SetText,
 * Back, TryNext and Cancel. A filling flag stops control events raised during a refill from being
 * sent back to the flow. After opening, the dialog is moved so it sits fully inside the screen's
 * work area.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using InstrumentStudio.Core.Setup;

namespace InstrumentStudio.Ui;

/// <summary>
/// Hosts a setup flow in one dialog window; the screen is rebuilt each time the flow changes.
/// </summary>
public static class SetupFlowWindow
{
    public static async System.Threading.Tasks.Task<ISetupFlow> Show(Window owner, ISetupFlow flow, string title)
    {
        var work = WorkingArea(owner);
        var dlg = new Window
        {
            Title = title,
            Width = Math.Min(560, Math.Max(320, work.Width - 24)),
            MaxWidth = Math.Max(320, work.Width - 24),
            Height = Math.Min(640, Math.Max(280, work.Height - 48)),
            MaxHeight = Math.Max(280, work.Height - 24),
            SizeToContent = SizeToContent.Manual,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush("#1B1E24"),
        };

        var heading = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        var body = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brush("#D0D3D8") };
        var options = new StackPanel { Spacing = 4 };
        var text = new TextBox();
        var lines = new StackPanel { Spacing = 4 };
        var problem = new TextBlock { Foreground = Brush("#E0A0A0"), TextWrapping = TextWrapping.Wrap };
        var back = new Button { Content = "Back", MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true };
        var next = new Button { Content = "Next", MinWidth = 96, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        bar.Children.Add(cancel);
        bar.Children.Add(next);
        var nav = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        Grid.SetColumn(bar, 1);
        nav.Children.Add(back);
        nav.Children.Add(bar);
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel { Spacing = 10, Children = { heading, body, options, text, lines, problem } },
        };
        // The scroll area takes row 0 and all leftover height, so the button row stays visible
        // however long the screen's content is.
        Grid.SetRow(nav, 1);
        dlg.Content = new Grid
        {
            Margin = new Avalonia.Thickness(20),
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children = { scroll, nav },
        };

        // Setting IsChecked, Text and similar properties inside Fill raises change events;
        // handlers check this flag so a refill is not reported back to the flow as user input.
        bool filling = false;
        void Fill()
        {
            filling = true;
            var s = flow.Screen;
            heading.Text = s.Heading;
            body.Text = s.Body;
            body.IsVisible = !string.IsNullOrWhiteSpace(s.Body);
            options.Children.Clear();
            options.IsVisible = s.Options.Count > 0;
            foreach (var pick in s.Options)
            {
                var radio = new RadioButton { GroupName = "setup", IsChecked = pick.Id == s.SelectedId, Content = pick.Detail is null ? pick.Label : pick.Label + "\n" + pick.Detail, Foreground = Brush("#E8E8E8") };
                // Copies the id into a local so each radio's handler selects its own option.
                var id = pick.Id;
                radio.IsCheckedChanged += (_, _) => { if (!filling && radio.IsChecked == true) flow.Select(id); };
                options.Children.Add(radio);
            }
            text.IsVisible = s.ShowText;
            text.Text = s.Text;
            text.Watermark = s.TextWatermark;
            lines.Children.Clear();
            lines.IsVisible = s.Lines.Count > 0;
            foreach (var l in s.Lines) lines.Children.Add(new SelectableTextBlock { Text = l, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#D0D3D8") });
            back.IsEnabled = s.CanBack;
            next.IsVisible = s.CanNext;
            next.Content = s.IsLast ? "Finish" : "Next";
            // A refill clears any earlier TryNext error, because the new screen may not have that
            // error.
            problem.Text = "";
            filling = false;
        }
        text.TextChanged += (_, _) => { if (!filling) flow.SetText(text.Text ?? ""); };
        flow.Changed += Fill;
        back.Click += (_, _) => { problem.Text = ""; flow.Back(); };
        cancel.Click += (_, _) => { flow.Cancel(); dlg.Close(); };
        next.Click += (_, _) =>
        {
            // When TryNext fails, its reason is shown and the dialog stays on the current screen.
            if (!flow.TryNext(out var why)) { problem.Text = why ?? ""; return; }
            // A successful step that leaves the outcome Unanswered keeps the dialog open for the
            // next screen.
            if (flow.Outcome != SetupOutcome.Unanswered) dlg.Close();
        };
        dlg.Closed += (_, _) =>
        {
            // Closing from the title bar without an answer counts as a cancel, and unsubscribing
            // stops later Changed events from refilling controls of a closed window.
            if (flow.Outcome == SetupOutcome.Unanswered) flow.Cancel();
            flow.Changed -= Fill;
        };
        // Fills the first screen before showing, instead of waiting for a Changed event.
        Fill();
        // Runs on Opened because the dialog's final Bounds and Position are only reliable after it
        // is shown.
        dlg.Opened += (_, _) => KeepOnScreen(dlg, owner);
        await dlg.ShowDialog(owner);
        return flow;
    }

    // The work area of the owner's screen in logical units, so the dialog can be sized to fit it.
    private static (double Width, double Height) WorkingArea(Window owner)
    {
        var screen = owner.Screens?.ScreenFromWindow(owner) ?? owner.Screens?.Primary;
        // WorkingArea is in physical pixels, so it is divided by the scaling: 1920×1040 at 1.5
        // gives 1280×693.3.
        if (screen is not null && screen.Scaling > 0) return (screen.WorkingArea.Width / screen.Scaling, screen.WorkingArea.Height / screen.Scaling);
        return (800, 600); // no screen information to read
    }

    private static void KeepOnScreen(Window dlg, Window owner)
    {
        var screen = dlg.Screens?.ScreenFromWindow(dlg) ?? owner.Screens?.ScreenFromWindow(owner) ?? owner.Screens?.Primary;
        if (screen is null || screen.Scaling <= 0) return;
        double scale = screen.Scaling;
        var space = screen.WorkingArea; // physical pixels
        // Bounds are in logical units and are scaled up to match the pixel work area.
        int width = (int)Math.Ceiling(dlg.Bounds.Width * scale), height = (int)Math.Ceiling(dlg.Bounds.Height * scale);
        // The Math.Max keeps the upper bound no lower than space.X, so Math.Clamp stays valid when
        // the dialog is wider than the screen; for a 600-pixel-wide dialog at x=1500 on a
        // 1920-pixel screen, left becomes 1320.
        int left = Math.Clamp(dlg.Position.X, space.X, Math.Max(space.X, space.X + space.Width - width));
        int top = Math.Clamp(dlg.Position.Y, space.Y, Math.Max(space.Y, space.Y + space.Height - height));
        dlg.Position = new Avalonia.PixelPoint(left, top);
    }

    /// <summary>
    /// Color.Parse reads the "#RRGGBB" strings used for the dialog's colours.
    /// </summary>
    private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
}
