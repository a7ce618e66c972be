/*
 * Runs a four-step, modal Avalonia wizard (Buy, Use on this computer, Download, Ready) that is
 * built entirely in code, plus a separate dialog for releasing this computer's data seat. The two
 * convenience Show overloads turn a uuid or a panel's instrument list into ScopeBags and a
 * preferred scope, then call the main Show. All wizard state lives in that method's locals, and
 * its nested functions capture them. Render(step) rebuilds the steppers, the scope radio buttons
 * and the page body on every visit, and each button handler changes those locals and calls Render
 * again. When the window closes, the caller reads the returned Result and the static
 * LastDownloadUuids, and can pass those uuids to DownloadAllAsync.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Aviation;
using static InstrumentStudio.Core.Aviation.DataWizard;

namespace InstrumentStudio.Ui;

/// <summary>
/// "Set up aviation data": Buy → Use on this computer → Download → Ready. Step 2 carries its own
/// sub-stepper (choose products → email → code) while this computer holds no seat.
/// </summary>
public static class DataWizardWindow
{
    /// <summary>UUIDs the caller should download once the window closes, or null if none.</summary>
    public static IReadOnlyList<string>? LastDownloadUuids { get; private set; }

    /// <summary>
    /// Download is returned only when a download button closed the window after setting
    /// LastDownloadUuids. Every other way of closing, including the window's own title-bar close,
    /// leaves the default Closed.
    /// </summary>
    public enum Result { Closed, Download }

    /// <summary>
    /// Builds a fully opaque solid brush from a colour literal. Color.Parse throws on text it
    /// cannot read, so every string passed here must be a valid colour.
    /// </summary>
    private static IBrush B(string c) => new SolidColorBrush(Color.Parse(c), 1);

    /// <summary>Opens the wizard for one instrument, or for the whole library when no uuid is given.</summary>
    public static Task<Result> Show(Window owner, string? uuid)
        => Show(owner,
                new ScopeBags
                {
                    LaunchingPanel = uuid == null ? null : new[] { new Instrument(uuid, DataWizard.NameOf(uuid)) },
                    Scope0Available = uuid != null,
                    All = DataWizard.LibraryContext(),
                },
                uuid == null ? DataWizard.Scope.All : DataWizard.Scope.LaunchingPanel);

    /// <summary>Opens the wizard for a panel's instruments; with none, it starts on all panels.</summary>
    public static Task<Result> Show(Window owner, IReadOnlyList<Instrument> context, string contextTitle)
    {
        // A null or empty list means there is no launching panel, so the LaunchingPanel scope is
        // hidden and the wizard starts on All. contextTitle is still passed on but is used only by
        // the LaunchingPanel blurb.
        bool has = context != null && context.Count > 0;
        // The same list also fills HighlightedPanel, so choosing that scope resolves to the same
        // instruments as the launching panel.
        return Show(owner, new ScopeBags
        {
            LaunchingPanel   = has ? context : null,
            HighlightedPanel = has ? context : null,
            Scope0Available  = has,
            All              = DataWizard.LibraryContext(),
        }, has ? DataWizard.Scope.LaunchingPanel : DataWizard.Scope.All, contextTitle);
    }

    /// <summary>
    /// With a null owner the window is shown modeless, and the method still waits for it to close
    /// before it returns the result.
    /// </summary>
    public static async Task<Result> Show(Window? owner, ScopeBags bags, DataWizard.Scope preferred,
                                          string? contextTitle = null)
    {
        // A preferred LaunchingPanel with no scope-0 data falls back to All. For example,
        // LaunchingPanel with Scope0Available false starts on All and never shows the
        // LaunchingPanel radio button.
        var scope = preferred;
        if (scope == DataWizard.Scope.LaunchingPanel && !bags.Scope0Available)
            scope = DataWizard.Scope.All;
        // Current and Lines are local functions, evaluated on every call, so they always follow
        // the `scope` local that the radio buttons reassign. Nothing caches the resolved
        // instruments or pack lines between calls.
        IReadOnlyList<Instrument> Current() => bags.Resolve(scope);
        IReadOnlyList<PackLine> Lines() => DataWizard.Screen(Current());
        // The context title is used only for the LaunchingPanel scope, and a blank or whitespace
        // title falls back to the generic sentence. Every scope without its own case, such as All,
        // gets the default text.
        string ScopeBlurb() => scope switch
        {
            DataWizard.Scope.LaunchingPanel => string.IsNullOrWhiteSpace(contextTitle)
                ? "Data for instruments on the panel that launched this wizard" : $"Data for {contextTitle}",
            DataWizard.Scope.ShownInPanelsList => "Data for panels shown in the panels list",
            DataWizard.Scope.HighlightedPanel => "Data for the highlighted panel in the panels list",
            DataWizard.Scope.HighlightedInstrument => "Data for the highlighted / marked instrument",
            _ => "Data for all panels and instruments",
        };

        // LastDownloadUuids is static and shared by every call. It is cleared at the start so that
        // a run which closes without downloading does not hand back the previous run's list.
        LastDownloadUuids = null;
        Result result = Result.Closed;
        bool bought = false;            // the user chose "I already bought it"
        // Once set, this stays true for the rest of the session, and Render then keeps the no-seat
        // sub-step at EmailCode or later.
        bool codeRequested = false;     // an email code was just sent (Step 2 sub-state)
        var useSub = UseSubStep.SelectProducts; // current Step 2 sub-state
        // Instruments picked on Step 3 for download; set by "Download data".
        IReadOnlyList<string>? downloadPick = null;

        // SizeToContent on Height lets the window grow and shrink as Render swaps page content,
        // while the width stays fixed.
        var dlg = new Window { Title = "Set up aviation data", Width = 640, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = B("#1B1E24") };

        var disclaimer = new TextBlock { Text = "For flight simulation use only. Not for real airplane navigation.",
            TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold, Foreground = B("#E0C27A"), Margin = new Avalonia.Thickness(0, 0, 0, 4) };

        // Both stepper grids are filled in again on every render. The sub-stepper stays hidden
        // except on Step 2.
        var stepper = new Grid { Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        var useSubStepper = new Grid { Margin = new Avalonia.Thickness(0, 0, 0, 10), IsVisible = false };
        var scopeBox = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        var heading = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = B("#FFFFFF") };
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = B("#D0D3D8") };
        // Render clears this text, so handlers that call Render set their message afterwards, or
        // it would be wiped at once. Being selectable lets the user copy error text.
        var msg = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Foreground = B("#C9A227") };
        var body = new StackPanel { Spacing = 6 };
        var back = new Button { Content = "Previous" };
        var primary = new Button { Content = "Next", IsVisible = false }; // label/handler per step
        var close = new Button { Content = "Close" };
        var foot = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        // The footer order puts Previous first, then Close, with the per-page primary button
        // rightmost.
        foot.Children.Add(back); foot.Children.Add(close); foot.Children.Add(primary);

        // Activation fields
        var email = new TextBox { Watermark = "Email you bought data with" };
        // The email and code boxes are created once, outside Render, so typed text survives the
        // re-renders between sub-steps. The code box stays hidden until a code has been requested
        // or the Activate sub-step is shown.
        var code = new TextBox { Watermark = "8-digit code from the email, not your email address", IsVisible = false };

        // This is null only until the first Render, which is why the Back and scope handlers check
        // it before re-rendering.
        DataWizard.Step? shown = null;           // the page currently rendered
        // Both dictionaries are cleared and refilled by Render. Handlers read them when clicked,
        // so they always see the checkboxes of the page currently shown.
        var productChecks = new Dictionary<PackKind, CheckBox>();
        var downloadChecks = new Dictionary<PackKind, CheckBox>();

        // The footer primary button: each page sets its label, handler and enabled state.
        EventHandler<Avalonia.Interactivity.RoutedEventArgs>? primaryClick = null;
        // A null label hides and disables the button. Otherwise it sets the label and enabled
        // state and stores the handler that the single Click subscription below forwards to.
        void SetPrimary(string? content, EventHandler<Avalonia.Interactivity.RoutedEventArgs>? onClick,
                        bool enabled = true)
        {
            primaryClick = onClick;
            if (content == null) { primary.IsVisible = false; primary.IsEnabled = false; }
            else { primary.Content = content; primary.IsVisible = true; primary.IsEnabled = enabled; }
        }
        // The button is subscribed only once, and it forwards to whatever handler the current page
        // stored. Re-rendering therefore replaces the action instead of stacking another Click
        // handler per visit.
        primary.Click += (s, e) => primaryClick?.Invoke(s, e);
        back.Click += (_, _) =>
        {
            if (shown == null) return;
            // While this computer holds no seat, Back on Step 2 walks the sub-steps first.
            if (shown == DataWizard.Step.UseHere && ParentSeat.Load() == null && useSub > UseSubStep.SelectProducts)
            { useSub = useSub - 1; Render(DataWizard.Step.UseHere); return; }
            // Goes to the step whose integer value is one lower, clamped at zero. From Download
            // this is UseHere, and Back on Buy is hidden anyway.
            var prev = (DataWizard.Step)Math.Max(0, (int)shown.Value - 1);
            Render(prev);
        };
        // The result is set to Closed explicitly so that Close always reports Closed, even after
        // an earlier page had prepared a download pick.
        close.Click += (_, _) => { result = Result.Closed; dlg.Close(); };

        // Rebuilds the scope radio list from the enum each time so that the checked item, its bold
        // weight and its brighter brush all match the current `scope`.
        void RenderScopeBox()
        {
            scopeBox.Children.Clear();
            scopeBox.Children.Add(new TextBlock { Text = "Which instruments?", FontSize = 12, FontWeight = FontWeight.SemiBold,
                Foreground = B("#FFFFFF") });
            // Buttons appear in the enum's declaration order, and the LaunchingPanel entry is
            // skipped when the bags have no scope-0 data.
            foreach (DataWizard.Scope s in System.Enum.GetValues(typeof(DataWizard.Scope)))
            {
                if (s == DataWizard.Scope.LaunchingPanel && !bags.Scope0Available) continue;
                // Each button's handler keeps its own scope value in `captured`, which it compares
                // with the live `scope` when it fires.
                var captured = s;
                var rb = new RadioButton { Content = DataWizard.ScopeLabel(s), GroupName = "veltevik-data-scope",
                    IsChecked = s == scope, Foreground = B(s == scope ? "#FFFFFF" : "#D0D3D8"),
                    FontWeight = s == scope ? FontWeight.SemiBold : FontWeight.Normal };

                // React only when a different scope becomes checked.
                rb.IsCheckedChanged += (_, _) =>
                {
                    // Unchecking the old button, or building a button already checked, also raises
                    // this event. The guard ignores both and acts only when the captured scope
                    // differs from the current one.
                    if (rb.IsChecked != true || scope == captured) return;
                    scope = captured;
                    // After the first render, the whole page is rebuilt so that pack lines, blurbs
                    // and checkboxes follow the new scope. Before it, only the radio list is
                    // refreshed.
                    if (shown != null) Render(shown.Value); else RenderScopeBox();
                };
                scopeBox.Children.Add(rb);
            }
        }

        // Lays out one column per sub-step name, with the dot cell in row 0 and the name in row 1,
        // and marks sub-steps before `cur` as done and `cur` as current.
        void RenderUseSubStepper(UseSubStep cur)
        {
            useSubStepper.Children.Clear();
            useSubStepper.ColumnDefinitions.Clear();
            useSubStepper.RowDefinitions.Clear();
            useSubStepper.IsVisible = true;
            useSubStepper.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            useSubStepper.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            int n = UseSubStepNames.Length;
            for (int i = 0; i < n; i++) useSubStepper.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            for (int i = 0; i < n; i++)
            {
                // Done and current come from comparing the column index with the sub-step's
                // integer value. With `cur` at index 1, cell 0 is done, cell 1 is current and cell
                // 2 is pending.
                bool done = i < (int)cur, here = i == (int)cur;
                string dot = done ? "#3FB950" : (here ? "#C9A227" : "#4A4F58");

                var cell = new Grid { Height = 22, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
                // The left half-line into cell i uses the done colour when i <= cur, and the right
                // half-line uses it when i < cur. With cur at 1, the link from cell 0 into cell 1
                // is done-coloured, and the link from cell 1 onward is not.
                if (i > 0)
                    cell.Children.Add(new Rectangle { Height = 3, Fill = B(i <= (int)cur ? "#3FB950" : "#4A4F58"),
                        HorizontalAlignment = HorizontalAlignment.Left, Width = 60, VerticalAlignment = VerticalAlignment.Center });
                if (i < n - 1)
                    cell.Children.Add(new Rectangle { Height = 3, Fill = B(i < (int)cur ? "#3FB950" : "#4A4F58"),
                        HorizontalAlignment = HorizontalAlignment.Right, Width = 60, VerticalAlignment = VerticalAlignment.Center });

                cell.Children.Add(new Border { Width = 18, Height = 18, CornerRadius = new Avalonia.CornerRadius(9), Background = B(dot),
                    HorizontalAlignment = HorizontalAlignment.Center, BorderBrush = B(here ? "#FFFFFF" : dot),
                    BorderThickness = new Avalonia.Thickness(here ? 1.5 : 0),
                    Child = new TextBlock { Text = done ? "✓" : (i + 1).ToString(), Foreground = B("#101216"),
                        FontWeight = FontWeight.Bold, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center } });

                // Clicking any sub-step jumps straight to it. Render may still change the choice:
                // a parent seat resets it to SelectProducts, and a requested code lifts it to at
                // least EmailCode.
                var jump = (UseSubStep)i;
                cell.PointerPressed += (_, e) =>
                {
                    // Only a left-button press moves to the sub-step, so right clicks and other
                    // buttons do nothing.
                    if (!e.GetCurrentPoint(cell).Properties.IsLeftButtonPressed) return;
                    useSub = jump;
                    Render(DataWizard.Step.UseHere);
                };
                Grid.SetColumn(cell, i);
                useSubStepper.Children.Add(cell);

                var label = new TextBlock { Text = UseSubStepNames[i], FontSize = 10, TextAlignment = Avalonia.Media.TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                    Margin = new Avalonia.Thickness(2, 2, 2, 0),
                    Foreground = B(here ? "#FFFFFF" : (done ? "#9FD8A8" : "#8A9099")),
                    FontWeight = here ? FontWeight.SemiBold : FontWeight.Normal,
                    Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
                // The label repeats the dot's handler so that the text under each dot is clickable
                // as well.
                label.PointerPressed += (_, e) =>
                {
                    if (!e.GetCurrentPoint(label).Properties.IsLeftButtonPressed) return;
                    useSub = jump;
                    Render(DataWizard.Step.UseHere);
                };
                Grid.SetColumn(label, i);
                Grid.SetRow(label, 1);
                useSubStepper.Children.Add(label);
            }
        }

        // Builds the main four-step stepper: a 28-pixel dot row above a label row, with one star
        // column per step name and `cur` marking the current step.
        void RenderStepper(DataWizard.Step cur)
        {
            stepper.Children.Clear();
            stepper.ColumnDefinitions.Clear();
            stepper.RowDefinitions.Clear();
            stepper.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // dot row
            stepper.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // label row
            int n = StepNames.Length;
            for (int i = 0; i < n; i++) stepper.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // The use coverage is worked out once per stepper render from the current scope's
            // lines. A Partial result changes how the UseHere dot is drawn.
            var curUseFill = DataWizard.UseCoverage(Lines());
            for (int i = 0; i < n; i++)
            {
                bool done = i < (int)cur, here = i == (int)cur;
                // Turning the column index into a Step relies on the step enum's integer values
                // matching the order of StepNames.
                var step = (DataWizard.Step)i;
                // A divided Step 2 stays amber even when done.
                string dot = step == DataWizard.Step.UseHere && curUseFill == DataWizard.UseFill.Partial && (done || here)
                    ? "#C9A227" : done ? "#3FB950" : here ? "#C9A227" : "#4A4F58";

                // Connector lines
                var cell = new Grid { Height = 28, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
                if (i > 0) // left-half line into the cell
                    cell.Children.Add(new Rectangle { Height = 4, Fill = B(i <= (int)cur ? "#3FB950" : "#4A4F58"), HorizontalAlignment = HorizontalAlignment.Left,
                        Width = 80, VerticalAlignment = VerticalAlignment.Center });
                if (i < n - 1) // right-half line out of the cell
                    cell.Children.Add(new Rectangle { Height = 4, Fill = B(i < (int)cur ? "#3FB950" : "#4A4F58"), HorizontalAlignment = HorizontalAlignment.Right,
                        Width = 80, VerticalAlignment = VerticalAlignment.Center });

                Control inner;
                // A partial UseHere dot is a pending-coloured full circle with a copy of the
                // circle on top, clipped to the rectangle 0–12 wide of 24. Only the left half
                // shows in the current colour, with the step number drawn over both.
                if (step == DataWizard.Step.UseHere && curUseFill == DataWizard.UseFill.Partial)
                {
                    // Divided use: a half-filled dot with the step number.
                    var g = new Grid { Width = 24, Height = 24 };
                    g.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 24, Height = 24, Fill = B("#4A4F58") });
                    g.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 24, Height = 24, Fill = B("#C9A227"),
                        Clip = new Avalonia.Media.RectangleGeometry(new Avalonia.Rect(0, 0, 12, 24)) });
                    g.Children.Add(new TextBlock { Text = (i + 1).ToString(), Foreground = B("#101216"),
                        FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
                    inner = g;
                }
                else
                    inner = new TextBlock { Text = done ? "✓" : (i + 1).ToString(), Foreground = B("#101216"), FontWeight = FontWeight.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

                // In the partial case the border's background is transparent so that the two
                // ellipses stay visible. The border ring is drawn only on the current step.
                cell.Children.Add(new Border { Width = 24, Height = 24, CornerRadius = new Avalonia.CornerRadius(12),
                    Background = step == DataWizard.Step.UseHere && curUseFill == DataWizard.UseFill.Partial ? Brushes.Transparent : B(dot),
                    HorizontalAlignment = HorizontalAlignment.Center, BorderBrush = B(here ? "#FFFFFF" : dot),
                    BorderThickness = new Avalonia.Thickness(here ? 2 : 0),
                    Child = inner });
                // Any step opens when its dot or label is clicked, whether or not earlier steps are done.
                var jump = (DataWizard.Step)i;
                // Unlike Back, this jump does not step through the no-seat sub-steps.
                // Render(UseHere) shows whatever sub-step `useSub` already holds.
                cell.PointerPressed += (_, e) =>
                {
                    if (!e.GetCurrentPoint(cell).Properties.IsLeftButtonPressed) return;
                    Render(jump);
                };
                Grid.SetColumn(cell, i);
                stepper.Children.Add(cell);

                var label = new TextBlock { Text = StepNames[i], FontSize = 11, TextAlignment = Avalonia.Media.TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                    Margin = new Avalonia.Thickness(2, 4, 2, 0),
                    Foreground = B(here ? "#FFFFFF" : (done ? "#9FD8A8" : "#8A9099")), FontWeight = here ? FontWeight.SemiBold : FontWeight.Normal,
                    Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
                label.PointerPressed += (_, e) =>
                {
                    if (!e.GetCurrentPoint(label).Properties.IsLeftButtonPressed) return;
                    Render(jump);
                };
                Grid.SetColumn(label, i);
                Grid.SetRow(label, 1);
                stepper.Children.Add(label);
            }
        }

        // Saves the checked products, if any, and returns them.
        List<PackKind> PersistSelectedProducts()
        {
            // With nothing checked, Save is skipped, so the stored product list keeps its earlier
            // contents instead of being emptied.
            var picked = productChecks.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToList();
            if (picked.Count > 0) ProductSeats.Save(picked);
            return picked;
        }

        // ==== Render one page =================================================
        void Render(DataWizard.Step step)
        {
            // `shown` is set first so that any handler firing during the rebuild sees the new
            // page. The scope box, the stepper and the body are then all rebuilt from scratch.
            shown = step;
            RenderScopeBox();
            RenderStepper(step);
            body.Children.Clear();
            msg.Text = "";
            // Hide the footer primary; pages that want one call SetPrimary.
            SetPrimary(null, null, true);
            // Previous is hidden only on Buy, the first step.
            back.IsVisible = step != DataWizard.Step.Buy;
            // Only Step 2 shows the sub-stepper.
            useSubStepper.IsVisible = step == DataWizard.Step.UseHere;

            // Seat state is read again on every render, so changes made by the LAN dialog,
            // activation or Stop show up on the next page. A child seat counts only while
            // ChildSeat reports it as live.
            var activated = ParentSeat.Load();
            var child = ChildSeat.IsLive() ? ChildSeat.Load() : null;
            bool thisSeat = activated != null || child != null;   // either mode holds a seat here
            // One snapshot of the pack lines serves the whole page. Handlers call Lines() again
            // when clicked, so they pick up a scope change.
            var curLines = Lines();

            switch (step)
            {
                case DataWizard.Step.Buy:
                    heading.Text = "Step 1 of 4: Buy aviation data";
                    info.Text = $"{DataWizard.StatusBlurb(curLines, thisSeat, ScopeBlurb())} Buy packs in your web browser, then come back here. " +
                                 "One subscription works on up to 2 computers. Other computers on the same network can use a subscription that is already signed in, without taking one of those 2. Some store cards include an instrument and data together (one card, not two).";
                    body.Children.Add(BuildLinesPanel(curLines));
                    var open = new Button { Content = "Open store" };
                    open.Click += (_, _) => StoreLinks.Open(StoreLinks.DataYear);
                    body.Children.Add(open);
                    // Setting `bought` tells FirstIncompleteFor, in every later call this session,
                    // that the Buy step is finished.
                    SetPrimary("I already bought it – Next",
                        (_, _) => { bought = true; Render(DataWizard.Step.UseHere); });
                    break;

                case DataWizard.Step.UseHere:
                    heading.Text = "Step 2 of 4: Use this purchase on this computer";
                    // With a parent seat the sub-state resets to SelectProducts, because that
                    // branch shows no sub-steps of its own. With no seat at all and a code already
                    // sent, anything below EmailCode is lifted to EmailCode.
                    if (activated != null)
                        useSub = UseSubStep.SelectProducts;
                    else if (child == null && codeRequested && useSub < UseSubStep.EmailCode)
                        useSub = UseSubStep.EmailCode;
                    // The sub-stepper is rendered, which makes it visible, and is then hidden
                    // again for the borrowed-subscription case just below.
                    RenderUseSubStepper(useSub);
                    // A computer borrowing another computer's subscription has no sub-steps.
                    if (activated == null && child != null)
                        useSubStepper.IsVisible = false;

                    productChecks.Clear();
                    var productBody = new StackPanel { Spacing = 4 };
                    productBody.Children.Add(new TextBlock {
                        Text = "Each purchase works on 2 computers. This computer is one of them. Check the data this computer should use. " +
                               "You can use the same purchase on one other computer. A computer on the same network can use it too, without taking one of those 2.",
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = B("#D0D3D8") });
                    productBody.Children.Add(new TextBlock {
                        Text = "Data to use on this computer:",
                        Foreground = B("#FFFFFF"), FontWeight = FontWeight.SemiBold });
                    // The product checkboxes start from the saved product list. When that list is
                    // empty, every paid line starts checked; otherwise only the saved ones do.
                    var activeNow = ProductSeats.Load().ToHashSet();
                    // With nothing saved yet, every paid line starts checked.
                    bool any = false;
                    // Only lines that need a seat get a checkbox. Lines that are free or need no
                    // seat never appear here.
                    foreach (var line in curLines.Where(x => x.NeedsSeat))
                    {
                        any = true;
                        var cb = new CheckBox {
                            Content = $"{line.Label}  ({string.Join(", ", line.NeededBy)})",
                            IsChecked = activeNow.Contains(line.Kind) || activeNow.Count == 0,
                            IsEnabled = true,
                            Focusable = true,
                            Foreground = B("#D0D3D8") };
                        productChecks[line.Kind] = cb;
                        productBody.Children.Add(cb);
                    }
                    if (!any)
                        productBody.Children.Add(new TextBlock {
                            Text = "No paid aviation data packs are needed for this selection (map is free).",
                            Foreground = B("#8A9099") });

                    info.Text = DataWizard.StatusBlurb(curLines, thisSeat, ScopeBlurb());
                    // This branch covers a live borrowed seat with no parent seat of its own: the
                    // checkboxes are shown but disabled, and the page offers a poll of the other
                    // computer or a local stop.
                    if (child != null && activated == null)
                    {
                        info.Text += $" This computer uses the data subscription from {(string.IsNullOrWhiteSpace(child.ParentLabel) ? "another computer" : child.ParentLabel)}{(string.IsNullOrWhiteSpace(child.Email) ? "" : $" ({child.Email})")}. It does not use one of the 2 computers. It keeps working while that computer keeps the subscription. If that computer frees the subscription, this computer stops using the data.";
                        // The choices belong to the other computer here.
                        foreach (var d in productChecks.Values) d.IsEnabled = false;
                        info.Text += " These choices are off because this computer is using a purchase from another computer on your network. It does not use one of the 2 computers. Choose Stop using that subscription if you want to sign in here instead.";
                        body.Children.Add(productBody);

                        var check = new Button { Content = "Check the other computer" };
                        // The button is disabled while the poll runs and shows the returned text.
                        // If the borrowed seat is no longer live afterwards, the page is rebuilt
                        // and switches to the no-seat layout.
                        check.Click += async (_, _) =>
                        {
                            check.IsEnabled = false;
                            msg.Text = await LanDataService.PollOnceAsync();
                            check.IsEnabled = true;
                            if (!ChildSeat.IsLive()) Render(DataWizard.Step.UseHere);
                        };
                        var stopLink = new Button { Content = "Stop using that subscription" };
                        // StopLocal drops only this computer's use of the borrowed seat, and the
                        // re-render then shows the no-seat sub-steps.
                        stopLink.Click += (_, _) => { ChildSeat.StopLocal(); Render(DataWizard.Step.UseHere); };
                        body.Children.Add(check);
                        body.Children.Add(stopLink);

                        // The next page is chosen when clicked, from the live borrowed-seat state
                        // and the current scope's lines. No product choice is saved here, because
                        // the checkboxes are disabled.
                        SetPrimary("Continue with selected products", (_, _) => Render(DataWizard.FirstIncompleteFor(
                            ChildSeat.IsLive(), Lines(), bought)));
                    }
                    else if (activated == null)
                    {
                        // This branch is for no seat of any kind. It has three sub-pages, and
                        // anything past EmailCode falls to the default Activate page.
                        switch (useSub)
                        {
                            case UseSubStep.SelectProducts:
                                info.Text += " Select each paid data product this computer should use, then continue to get a code by email.";
                                body.Children.Add(productBody);
                                SetPrimary("Next: get code from email", (_, _) =>
                                {
                                    // Continuing is blocked only when paid lines exist and none is
                                    // checked. With no paid lines, productChecks is empty and the
                                    // user moves on without saving any products.
                                    if (productChecks.Count > 0 && productChecks.Values.All(d => d.IsChecked != true))
                                    { msg.Text = "Select at least one paid data product to use on this computer."; return; }
                                    PersistSelectedProducts();
                                    useSub = UseSubStep.EmailCode;
                                    Render(DataWizard.Step.UseHere);
                                });
                                break;
                            case UseSubStep.EmailCode:
                                info.Text += " Type the email you bought data with and press Email me a code.";
                                body.Children.Add(productBody);
                                body.Children.Add(email);
                                // The button is disabled while the code request runs. On success
                                // the page is rebuilt on the Activate sub-step before the returned
                                // text is shown, because Render clears the message. On an
                                // exception the page stays on EmailCode and shows the error.
                                SetPrimary("Email me a code", async (_, _) =>
                                {
                                    primary.IsEnabled = false; msg.Text = "Working…";
                                    try
                                    {
                                        // A null email box is sent as an empty string. The awaited
                                        // string is the message shown to the user afterwards.
                                        var sent = await ParentSeat.RequestCodeAsync(email.Text ?? "");
                                        codeRequested = true;
                                        code.IsVisible = true;
                                        useSub = UseSubStep.Activate;
                                        Render(DataWizard.Step.UseHere);
                                        msg.Text = sent;
                                    }
                                    catch (Exception ex) { msg.Text = ex.Message; }
                                    primary.IsEnabled = true;
                                });
                                break;
                            default:
                                info.Text += " Type the 8-digit code from the email. An email address is not a code. Then use the selected data on this computer.";
                                body.Children.Add(productBody);
                                body.Children.Add(email);
                                code.IsVisible = true;
                                body.Children.Add(code);
                                SetPrimary("Activate selected products on this computer", async (_, _) =>
                                {
                                    // The checked products are saved before the code is checked,
                                    // so a rejected code still leaves the new selection stored.
                                    var picked = PersistSelectedProducts();
                                    if (productChecks.Count > 0 && picked.Count == 0) { msg.Text = "Select at least one paid data product to use on this computer."; return; }
                                    // Error returns null for an acceptable code. Any other value
                                    // is shown as the message, and nothing is sent.
                                    var codeErr = SignInCode.Error(code.Text);
                                    if (codeErr != null) { msg.Text = codeErr; return; }
                                    primary.IsEnabled = false; msg.Text = "Working…";
                                    try
                                    {
                                        var seat = await ParentSeat.ActivateAsync(email.Text ?? "", code.Text ?? "");
                                        // Success means that a parent seat is now stored locally,
                                        // not just that the call returned. Otherwise this throws,
                                        // and the catch shows the message.
                                        if (ParentSeat.Load() == null)
                                            throw new InvalidOperationException("The store did not activate this computer. Check the 8-digit code and try again.");
                                        // A failure to start LAN sharing is swallowed, so
                                        // activation still counts as done.
                                        try { await LanFirewallWindow.StartLanShareAsync(dlg); } catch { }
                                        PersistSelectedProducts();
                                        // After activation, the next page is chosen as if a seat
                                        // is active, and the success message is set after the
                                        // rebuild so that it survives.
                                        Render(DataWizard.FirstIncompleteFor(true, Lines(), bought));
                                        msg.Text = "Done. This computer can use the data for " + seat.Email + ". A purchase works on 2 computers.";
                                    }
                                    catch (Exception ex) { msg.Text = ex.Message; }
                                    primary.IsEnabled = true;
                                });
                                break;
                        }
                        // This offer appears on every no-seat sub-page. When the LAN dialog
                        // reports success, the wizard moves to the first incomplete step for the
                        // new seat state.
                        var useLan = new Button { Content = "Use a data subscription from another computer on this network…" };
                        ToolTip.SetTip(useLan, "The other computer must already be using your data subscription and be on this network. This computer does not use one of the 2 computers. If that computer unsubscribes, this computer stops using the data.");
                        useLan.Click += async (_, _) => { if (await ChildSeatWindow.Show(dlg)) Render(DataWizard.FirstIncompleteFor(DataWizard.SeatActive(), Lines(), bought)); };
                        body.Children.Add(useLan);
                    }
                    else
                    {
                        // This branch covers an existing parent seat: the product choice stays
                        // editable, and saving it moves on to the first incomplete step.
                        info.Text += $" This computer already uses the subscription for {activated.Email}. Update which products are active, then continue.";
                        body.Children.Add(productBody);
                        SetPrimary("Continue with selected products", (_, _) =>
                        {
                            var picked = PersistSelectedProducts();
                            // An empty choice is refused here rather than saved, because
                            // PersistSelectedProducts would keep the old list anyway.
                            if (productChecks.Count > 0 && picked.Count == 0)
                            { msg.Text = "Select at least one paid data product, or choose Unsubscribe on this computer from Account."; return; }
                            Render(DataWizard.FirstIncompleteFor(true, Lines(), bought));
                            msg.Text = "Saved. This computer can use this data.";
                        });
                    }
                    break;

                case DataWizard.Step.Download:
                    {
                        heading.Text = "Step 3 of 4: Download data";
                        // Whether the page is unlocked decides both the status blurb and whether
                        // any pack checkboxes appear.
                        bool unlocked = DataWizard.DownloadUnlocked();
                        info.Text = DataWizard.StatusBlurb(curLines, unlocked, ScopeBlurb()) + (unlocked
                            ? " Check the packs to download, then press Download data (lower right). You can cancel anytime; partial files are kept."
                            : " Download stays locked until Use on this computer succeeds (this data is in use on this computer).");
                        body.Children.Add(BuildLinesPanel(curLines));
                        downloadChecks.Clear();
                        var packBody = new StackPanel { Spacing = 4 };
                        packBody.Children.Add(new TextBlock {
                            Text = "Packs to download now:",
                            Foreground = B("#FFFFFF"), FontWeight = FontWeight.SemiBold });
                        var owned = ProductSeats.Load().ToHashSet();
                        bool anyPack = false;
                        // Only lines that are in the store are listed. Each needs to be free, need
                        // no seat, or be among the saved products to be enabled.
                        foreach (var line in curLines.Where(x => x.InStore))
                        {
                            // For example, a paid line missing from the saved products appears
                            // disabled and unchecked. An installed line appears enabled but
                            // unchecked, so it is downloaded again only if picked.
                            bool allowed = unlocked && (!line.NeedsSeat || owned.Contains(line.Kind) || line.Free);
                            // While the page is locked, the loop skips every line, so no checkbox
                            // is made and the locked note appears instead.
                            if (!unlocked) continue;
                            anyPack = true;
                            var cb = new CheckBox {
                                Content = line.Label + (line.Done ? "  (already installed — re-download)" : "") + $"  ({string.Join(", ", line.NeededBy)})",
                                IsChecked = allowed && !line.Done,
                                IsEnabled = allowed,
                                Foreground = B("#D0D3D8") };
                            downloadChecks[line.Kind] = cb;
                            packBody.Children.Add(cb);
                        }
                        if (!anyPack)
                            packBody.Children.Add(new TextBlock {
                                Text = unlocked ? "No downloadable packs for this selection with the aviation data in use on this computer." : "Use this data on this computer first.",
                                Foreground = B("#8A9099") });
                        body.Children.Add(packBody);
                        // The targets come from the whole scope, not from the checkboxes. Their
                        // count alone decides whether the button is enabled.
                        var targets = DataWizard.DownloadTargets(Current());
                        bool canPress = unlocked && targets.Count > 0;
                        SetPrimary("Download data", (_, _) =>
                        {
                            // Only boxes that are both checked and enabled count, so disabled paid
                            // packs are never sent.
                            var picked = downloadChecks
                                .Where(kv => kv.Value.IsChecked == true && kv.Value.IsEnabled)
                                .Select(kv => kv.Key)
                                .ToList();
                            // A pack list with nothing checked is refused. When no pack list was
                            // built at all, the code falls through to every target.
                            if (picked.Count == 0 && downloadChecks.Count > 0)
                            {
                                msg.Text = "Check at least one pack to download.";
                                return;
                            }
                            downloadPick = picked.Count > 0
                                ? DataWizard.DownloadTargetsForPacks(Current(), picked).ToList()
                                : targets.ToList(); // no pack list shown = download all targets
                            // A pick can still end up empty when no instrument in scope needs the
                            // chosen packs. The window then stays open with a message.
                            if (downloadPick.Count == 0)
                            {
                                msg.Text = "No instruments match the selected packs.";
                                return;
                            }
                            // The static is set before closing so that the caller can read it as
                            // soon as Show returns Download.
                            LastDownloadUuids = downloadPick;
                            result = Result.Download;
                            dlg.Close();
                        }, enabled: canPress);
                        // The tooltip explains why the button is disabled, in the two cases that
                        // disable it.
                        if (!unlocked) ToolTip.SetTip(primary, "Use this data on this computer first.");
                        else if (targets.Count == 0) ToolTip.SetTip(primary, "No downloadable packs for this selection with the aviation data in use on this computer.");
                        break;
                    }

                default: // Ready
                    {
                        heading.Text = "Ready";
                        info.Text = DataWizard.StatusBlurb(curLines, thisSeat, ScopeBlurb())
                            + " To stop using data on this computer or move the data plan, use Account > Unsubscribe on this computer.";
                        body.Children.Add(BuildLinesPanel(curLines));
                        // The button is enabled only when downloads are unlocked and the scope has
                        // at least one target.
                        bool haveAll = DataWizard.DownloadUnlocked()
                            && DataWizard.DownloadTargets(Current()).Count > 0;
                        SetPrimary("Check for new data", (_, _) =>
                        {
                            // Unlike Step 3, this downloads every target in scope, with no pack
                            // filter.
                            downloadPick = DataWizard.DownloadTargets(Current()).ToList();
                            LastDownloadUuids = downloadPick;
                            result = Result.Download;
                            dlg.Close();
                        }, enabled: haveAll);
                        break;
                    }
            }
        }

        // The first page is the first incomplete step for the current seat state. `bought` is
        // still false at this point, because no page has set it yet.
        Render(DataWizard.FirstIncompleteFor(DataWizard.SeatActive(), Lines(), bought));

        // Render has already filled these controls, so placing them here only sets their
        // top-to-bottom order: disclaimer, steppers, scope, heading, text, body, message and
        // footer.
        var outer = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 8,
            Children = { disclaimer, stepper, useSubStepper, scopeBox, heading, info, body, msg, foot } };
        dlg.Content = outer;

        // With an owner the window is modal. Without one, a TaskCompletionSource completed by
        // Closed makes the await last until the window shuts.
        if (owner != null) await dlg.ShowDialog(owner);
        else { var closed = new TaskCompletionSource(); dlg.Closed += (_, _) => closed.TrySetResult(); dlg.Show(); await closed.Task; }
        // This reports Download only if a download handler set it before closing. Every other path
        // returns Closed.
        return result;
    }

    /// <summary>
    /// Checks and downloads data for each distinct instrument in turn and collects the results.
    /// </summary>
    public static async Task<IReadOnlyList<DataUpdateResult>> DownloadAllAsync(
        IEnumerable<string> uuids, IProgress<DataProgress> progress = null, CancellationToken ct = default)
    {
        // The uuids are deduplicated without regard to case and checked one after another, with
        // results appended in order. For example, "A", "a" and "B" lead to two checks.
        var all = new List<DataUpdateResult>();
        foreach (var u in uuids.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            // Cancellation is checked before each instrument. Task.Run is given the same token, so
            // a token already cancelled stops a check from starting.
            all.AddRange(await Task.Run(() => DataUpdater.CheckAllAsync(u, progress: progress, ct: ct), ct));
        }
        return all;
    }

    /// <summary>
    /// Opens a modal dialog that releases data on this computer: single products of a parent seat,
    /// the whole parent seat, or a borrowed seat.
    /// </summary>
    public static async Task FreeThisComputer(Window owner)
    {
        // Seat state and the product list are read once when the dialog opens, and every handler
        // below acts on these snapshots.
        var seat = ParentSeat.Load();
        var child = ChildSeat.IsLive() ? ChildSeat.Load() : null;
        var staying = ProductSeats.Load().ToList();

        var dlg = new Window { Title = "Unsubscribe on this computer", Width = 640, MinWidth = 420,
            SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = B("#1B1E24") };
        var blurb = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = B("#D0D3D8") };
        // The text is chosen by priority: a parent seat first, then a live borrowed seat, then
        // ChildSeat's freed note, and a fixed sentence when that note is null.
        blurb.Text = seat != null
            ? $"This computer uses the data subscription for {seat.Email}. Stop using individual data on this computer, or unsubscribe the entire subscription so another computer can use it. Downloaded files stay on disk, but instruments stop using that data right away, until it is used on this computer again."
            : child != null
                ? $"This computer uses the data subscription from {(string.IsNullOrWhiteSpace(child.ParentLabel) ? "another computer" : child.ParentLabel)}. It does not use one of the 2 computers. Stopping here does not unsubscribe that computer. Downloaded files stay on disk, but instruments stop using the data right away."
                : ChildSeat.FreedNote() ??
                  "This computer is not using a data subscription, so there is nothing to unsubscribe.";
        var msg = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Foreground = B("#C9A227") };
        var body = new StackPanel { Spacing = 4 };

        // Pick which data this computer stops using; nothing is checked by default.
        var removeChecks = new Dictionary<PackKind, CheckBox>();
        // Per-product checkboxes exist only for a parent seat. A borrowed seat offers only the
        // whole-stop button.
        if (seat != null)
        {
            body.Children.Add(new TextBlock { Text = "Aviation data on this computer:",
                Foreground = B("#FFFFFF"), FontWeight = FontWeight.SemiBold });
            if (staying.Count == 0)
                body.Children.Add(new TextBlock { Text = "No individual data products are in use on this computer (only the data plan). Unsubscribe the entire subscription below.",
                    Foreground = B("#8A9099"), TextWrapping = TextWrapping.Wrap });
            foreach (var v in staying)
            {
                var cb = new CheckBox { Content = DataWizard.PackLabel(v), IsChecked = false, Foreground = B("#D0D3D8") };
                removeChecks[v] = cb;
                body.Children.Add(cb);
            }
        }

        // Stopping single products is offered only when a parent seat holds at least one saved
        // product.
        var removeOne = new Button { Content = "Stop using the selected data on this computer", IsVisible = seat != null && staying.Count > 0 };
        // The button is shown for either kind of seat, and its label says it stops a borrowed seat
        // when there is no parent seat of its own.
        var freeAll = new Button { Content = seat == null && child != null ? "Stop using that subscription" : "Unsubscribe entire subscription on this computer", IsVisible = seat != null || child != null };
        var close = new Button { Content = "Close" };
        foreach (var b in new Button[] { close, removeOne, freeAll }) b.Margin = new Avalonia.Thickness(8, 4, 0, 0);

        // Checked products are removed from the saved list, their checkboxes leave the dialog, and
        // the button hides once none are left.
        removeOne.Click += (_, _) =>
        {
            var toGo = removeChecks.Where(kv => kv.Value.IsChecked == true).Select(kv => kv.Key).ToList();
            if (toGo.Count == 0) { msg.Text = "Check the data you want to stop using on this computer."; return; }
            ProductSeats.Remove(toGo);
            msg.Text = $"Stopped using {toGo.Count} data product(s) on this computer. Instruments stop using that data now (files stay on disk). The subscription stays until you unsubscribe the entire subscription.";
            foreach (var pv in toGo) if (removeChecks.TryGetValue(pv, out var cb)) { body.Children.Remove(cb); removeChecks.Remove(pv); }
            if (removeChecks.Count == 0) removeOne.IsVisible = false;
        };

        freeAll.Click += async (_, _) =>
        {
            // Both action buttons are disabled while the release runs. They are turned back on
            // only in the catch, after a failure.
            freeAll.IsEnabled = false; removeOne.IsEnabled = false; msg.Text = "Working…";
            try
            {
                // A borrowed seat is stopped locally with no network call. Otherwise the parent
                // seat is deactivated, and LAN sharing is refreshed with any error swallowed.
                if (seat == null && child != null)
                {
                    ChildSeat.StopLocal();
                    msg.Text = $"This computer stopped using the other computer's subscription. That computer still has it. Instruments stop using the data now; files stay on disk.";
                }
                else
                {
                    await ParentSeat.DeactivateAsync();
                    try { LanDataService.Refresh(true); } catch { }
                    msg.Text = "Unsubscribed on this computer (entire subscription). Instruments stop using its paid data now; files stay on disk.";
                }
                // After a successful release, the action buttons and the product list are removed,
                // so only Close remains.
                freeAll.IsVisible = false; removeOne.IsVisible = false; body.Children.Clear();
            }
            catch (Exception ex) { msg.Text = ex.Message; freeAll.IsEnabled = true; removeOne.IsEnabled = true; }
        };

        close.Click += (_, _) => dlg.Close();
        // A WrapPanel lets the footer buttons wrap onto a new line when the dialog is narrow.
        var foot = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foot.Children.Add(close); foot.Children.Add(removeOne); foot.Children.Add(freeAll);
        var outer = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 8,
            Children = { blurb, body, msg, foot } };
        dlg.Content = outer;
        // ShowDialog needs a real owner, which is why this method, unlike the wizard, does not
        // accept a null one.
        await dlg.ShowDialog(owner);
    }

    /// <summary>One status line per pack: ✓ when done, – otherwise.</summary>
    internal static Control BuildLinesPanel(IReadOnlyList<PackLine> lines)
    {
        var panel = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(0, 2, 0, 4) };
        // An empty list still returns a panel, holding a single note instead of status lines.
        if (lines.Count == 0)
            panel.Children.Add(new TextBlock { Text = "No instrument here needs store aviation data.", Foreground = B("#8A9099") });
        foreach (var line in lines)
        {
            // The status text is chosen in priority order. For example, a line that is both
            // installed and free reads "installed", and a paid line in the store with no seat
            // reads "not on this computer yet".
            string there = line.Installed ? "installed" :
                (line.CoveredElsewhere ? "already have it (another instrument)" :
                !line.InStore ? "coming soon" :
                (line.Free ? "free, downloads with Download data" :
                (line.SeatActive ? "in use on this computer"
                 : "not on this computer yet")));
            // The tick mark and the green text follow Done, not Installed. A line can therefore
            // show its status text yet still be marked with a dash.
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 520,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Foreground = B(line.Done ? "#9FD8A8" : "#D0D3D8"),
                Text = $"{(line.Done ? "✓ " : "– ")}{line.Label}  – {there}  ({string.Join(", ", line.NeededBy)})",
            };
            panel.Children.Add(text);
        }
        return panel;
    }
}
