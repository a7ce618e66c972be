/*
 * Runs a modal four-step wizard that collects a new instrument's name, author, size and category,
 * and returns them as a NewInstrumentSpec. It returns null if the window closes without creating.
 * All controls are built once. A local Show(i) swaps the chosen step's control into one shared
 * host and updates the title, buttons and error line, while step tracks the current index. Create
 * checks the name, builds the spec, saves a non-empty author to settings and closes the window, so
 * the awaited ShowDialog returns whatever result holds.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using InstrumentStudio.Core;

namespace InstrumentStudio.Desktop.Views;

public static class NewInstrumentWindow
{
    /// <summary>
    /// Inside this body, a call to Show with an index resolves to the local function, not to this
    /// method.
    /// </summary>
    public static async Task<NewInstrumentSpec?> Show(Window owner, string targetFolder)
    {
        var dlg = new Window { Title = "New instrument", Width = 440, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#1B1E24")) };
        var sub = new SolidColorBrush(Color.Parse("#8A8F99"));
        var name = new TextBox { Watermark = "e.g. Fuel gauge" };
        var author = new TextBox { Watermark = "Your name or company",
            Text = VeltevikSettings.GetString("newInstrumentAuthor") ?? "" };   // remembered
        const int dim = 512;   // default preferred size
        // Both sizes start at 512 and move in steps of 16, between 16 and 8192.
        var width = new NumericUpDown { Value = dim, Minimum = 16, Maximum = 8192, Increment = 16, FormatString = "0", Width = 130 };
        var height = new NumericUpDown { Value = dim, Minimum = 16, Maximum = 8192, Increment = 16, FormatString = "0", Width = 130 };
        var category = new TextBox { Watermark = "e.g. Cessna 172, Generic (optional)" };

        // Step, description, content, skippable.
        var steps = new[]
        {
            ("Name", "Shown in the library and the instrument's info.xml.", (Control)name, false),
            ("Author", "Optional.", author, true),
            ("Size", "Preferred size in pixels. You can change it later in info.xml.",
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { width,
                    new SelectableTextBlock { Text = "x", VerticalAlignment = VerticalAlignment.Center }, height } }, true),
            ("Category", "Optional aircraft or category.", category, true),
        };
        // Index of the visible step. It only changes through the local Show, so the index and the
        // UI stay in step.
        int step = 0;
        var title = new SelectableTextBlock { FontSize = 16, FontWeight = FontWeight.Bold };
        var help = new SelectableTextBlock { Foreground = sub, TextWrapping = TextWrapping.Wrap };
        var host = new ContentControl();
        var error = new SelectableTextBlock { Foreground = new SolidColorBrush(Color.Parse("#FF6B6B")), IsVisible = false };
        var back = new Button { Content = "Back" };
        var later = new Button { Content = "Finish later" };
        ToolTip.SetTip(later, "Create it now with the defaults for the remaining steps");
        var next = new Button { Content = "Next", MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = "Cancel" };

        void Show(int i)
        {
            step = i;
            var s = steps[i];
            title.Text = $"Step {i + 1} of {steps.Length}: {s.Item1}";
            help.Text = s.Item2;
            host.Content = s.Item3;
            back.IsEnabled = i > 0;
            // With four steps, "Finish later" appears on Author and Size. It is hidden on Name,
            // which can't be skipped, and on Category, the last step, where Next already reads
            // Create.
            later.IsVisible = s.Item4 && i < steps.Length - 1;
            next.Content = i == steps.Length - 1 ? "Create" : "Next";
            error.IsVisible = false;
        }
        NewInstrumentSpec? result = null;
        void Create()
        {
            // Create can also be reached through "Finish later", so the name is checked again
            // here. On failure the wizard jumps back to the name step so the field is in view.
            if (string.IsNullOrWhiteSpace(name.Text))
            {
                Show(0);
                // The error is set after Show(0), because Show hides the error line.
                error.Text = "A name is required.";
                error.IsVisible = true;
                return;
            }
            // An emptied size box gives a null Value, so the size falls back to 512. The decimal
            // is truncated to an int.
            result = new NewInstrumentSpec(name.Text.Trim(), author.Text?.Trim() ?? "",
                (int)(width.Value ?? 512), (int)(height.Value ?? 512), category.Text?.Trim() ?? "");
            // Only a non-empty author overwrites the stored one, so clearing the field keeps the
            // earlier saved author.
            if (result.Author.Length > 0) VeltevikSettings.SetString("newInstrumentAuthor", result.Author);
            dlg.Close();
        }
        next.Click += (_, _) =>
        {
            // An empty or whitespace name blocks Next on the first step.
            if (step == 0 && string.IsNullOrWhiteSpace(name.Text))
            {
                error.Text = "A name is required.";
                error.IsVisible = true;
            }
            else if (step == steps.Length - 1) Create();
            else Show(step + 1);
        };
        back.Click += (_, _) => { if (step > 0) Show(step - 1); };
        later.Click += (_, _) => Create();   // finish now with defaults for the rest
        // Closing without Create leaves result null, so the caller receives null. The same holds
        // for closing through the title bar.
        cancel.Click += (_, _) => dlg.Close();
        // Enter in the name box raises Next's click, so it runs the same check and advance as
        // clicking Next.
        name.KeyDown += (_, e) => { if (e.Key == Key.Enter) next.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)); };

        dlg.Content = new StackPanel
        {
            Margin = new Thickness(18), Spacing = 8,
            Children =
            {
                title, help, host, error,
                new SelectableTextBlock { Text = $"Creates a Simulation Instruments instrument in {targetFolder}. " +
                    "Instruments open in Simulation Instruments Panel and Studio.", FontSize = 11, Foreground = sub,
                    TextWrapping = TextWrapping.Wrap },
                new DockPanel { Margin = new Thickness(0, 10, 0, 0), Children =
                {
                    cancel,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { back, later, next } },
                } },
            },
        };
        // Fills the title, help and buttons for the first step before the window opens.
        Show(0);
        dlg.Opened += (_, _) => name.Focus();
        await dlg.ShowDialog(owner);
        return result;
    }
}
