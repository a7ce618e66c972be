using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using InstrumentStudio.Core;
using InstrumentStudio.Core.App;

namespace InstrumentStudio.Desktop.Views;

public partial class MainWindow : Window
{
    // Dock-based items panel: children stack from the edges, nothing stretches to fill.
    private static readonly FuncTemplate<Panel?> DockItemsPanelTemplate =
        new(() => new DockPanel { LastChildFill = false });

    /// <summary>
    /// Puts the notice in the status line and shows it in a small modal
    /// "Map data required" box with a single Close button.
    /// </summary>
    private async void ShowMapDataRequiredNotice(string notice)
    {
        StatusText.Text = notice;

        var close = new Button
        {
            Content = "Close",
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = notice, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(close);

        var box = new Window
        {
            Title = "Map data required",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel,
        };
        close.Click += (_, _) => box.Close();
        await box.ShowDialog(this);
    }

    /// <summary>
    /// Puts the text in the status line and shows it, selectable, in a modal
    /// box with the given title and an OK button.
    /// </summary>
    private async Task ShowMessageAsync(string text, string title)
    {
        StatusText.Text = text;

        var ok = new Button
        {
            Content = "OK",
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(ok);

        var box = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel,
        };
        ok.Click += (_, _) => box.Close();
        await box.ShowDialog(this);
    }

    /// <summary>
    /// Shows the VS Code workspace-trust note for the library folder. Before a
    /// launch it offers "Don't show again", which is saved once the dialog closes.
    /// </summary>
    private async Task ShowVsCodeSetupAsync(bool beforeLaunch)
    {
        var root = LibraryRoot;

        var dlg = new Window
        {
            Title = "VS Code setup",
            Width = 560,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        var note = new SelectableTextBlock
        {
            Text = VsCodeTrustNote.Text(root),
            TextWrapping = TextWrapping.Wrap,
        };
        var dontShowAgain = new CheckBox
        {
            Content = "Don't show again",
            IsVisible = beforeLaunch,
            IsChecked = false,
        };

        var copy = new Button { Content = "Copy folder path" };
        copy.Click += async (_, _) =>
        {
            if (dlg.Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(root);
                copy.Content = "Copied";
            }
        };

        var done = new Button
        {
            Content = beforeLaunch ? "Continue" : "Close",
            IsDefault = true,
            MinWidth = 90,
        };
        done.Click += (_, _) => dlg.Close();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttons.Children.Add(copy);
        buttons.Children.Add(done);

        var content = new StackPanel { Margin = new Thickness(18), Spacing = 14 };
        content.Children.Add(note);
        content.Children.Add(dontShowAgain);
        content.Children.Add(buttons);
        dlg.Content = content;

        await dlg.ShowDialog(this);

        if (beforeLaunch && dontShowAgain.IsChecked == true)
            VeltevikSettings.SetString("vscodeTrustNoteHidden", "1");
    }
}
