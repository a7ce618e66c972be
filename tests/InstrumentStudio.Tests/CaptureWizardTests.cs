using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Library;
using InstrumentStudio.Core.Panel;
using InstrumentStudio.Desktop.Views;
using SimulationPanel.Desktop.Views;

namespace InstrumentStudio.Tests;

/// <summary>Screen captures of pop-out windows. This machine has no window capture, so the wizard
/// opens from the Captures pane, says so, and adds nothing.</summary>
[Collection("process-wide")]
public class CaptureWizardTests
{

    static IEnumerable<string?> Texts(Window w) => w.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text);

    [AvaloniaFact]
    public void The_capture_wizard_opens_from_the_captures_pane_says_capture_is_unsupported_and_cancel_adds_nothing()
    {
        using var temp = new TempFolder();
        var home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", temp.Path);
        VeltevikSettings.FileOverride = Path.Combine(temp.Path, "settings.json");
        SharedLibrary.SharedPathOverride = Path.Combine(temp.Path, "library-folders.json");
        Directory.CreateDirectory(Path.Combine(temp.Path, "Documents"));
        var window = new MainWindow();
        try
        {
            window.ShowPanelsTab();
            window.Show();
            PanelsView view = window.Panels;
            Click(view.FindControl<RadioButton>("LibModeCaptures")!);
            Assert.True(view.FindControl<StackPanel>("CapturePane")!.IsVisible);

            Click(view.FindControl<Button>("AddCaptureButton")!);
            Dispatcher.UIThread.RunJobs();
            var wizard = Assert.Single(window.OwnedWindows, w => w.Title == "Screen capture");
            Assert.Contains("Name this capture.", Texts(wizard));
            Button Named(string text) => wizard.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text);

            // Next needs a name; then the window step lists no windows and the pick says why.
            Click(Named("Next"));
            Assert.Contains("Name this capture.", Texts(wizard));
            wizard.GetVisualDescendants().OfType<TextBox>().Single().Text = "PFD";
            Dispatcher.UIThread.RunJobs();
            Click(Named("Next"));
            Dispatcher.UIThread.RunJobs();
            Assert.Contains("No titled windows yet. Pop the instrument out, then come back.", Texts(wizard));
            Click(Named("Click a window's title bar"));
            Assert.Contains("This computer can't capture windows.", Texts(wizard));
            Click(Named("Next"));
            Assert.Equal("Choose a window, then Next.", view.FindControl<TextBlock>("StatusText")!.Text);

            Click(Named("Cancel"));
            Dispatcher.UIThread.RunJobs();
            Assert.False(wizard.IsVisible);
            var vm = (SimulationPanel.Desktop.ViewModels.PanelViewModel)typeof(PanelsView)
                .GetField("_vm", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(view)!;
            Assert.Empty(vm.Document.Captures ?? []);
        }
        finally
        {
            foreach (var owned in window.OwnedWindows.ToList()) owned.Close();
            window.Close();
            VeltevikSettings.FileOverride = null;
            SharedLibrary.SharedPathOverride = null;
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }
}
