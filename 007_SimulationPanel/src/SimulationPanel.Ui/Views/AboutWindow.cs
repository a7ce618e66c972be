/*
 * Shows a modal About dialog for the given app name, listing build details, trust-root status, the
 * Lua engine name and, on macOS only, a line of LAN addresses. A plain-text version of the same
 * facts is assembled first, and the Copy button puts that text on the clipboard. The visible text
 * blocks are built separately from the same sources, so they are not a copy of that string. The
 * returned task finishes once the dialog is closed.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using InstrumentStudio.Core;

namespace SimulationPanel.Desktop.Views;

public static class AboutWindow
{
    public static async Task Show(Window? owner, string appName)
    {
        // Built once before the dialog exists and captured by the Copy handler, so it holds the
        // values read at open time; lines are joined with "\n".
        string text = BuildInfo.Full(appName) + "\n"
            + InstrumentStudio.Core.Sealing.TrustRoot.Status + "\n"
            + "Lua engine: " + InstrumentStudio.Core.Scripting.Script.EngineName;
        // Same macOS-only condition as the hidden text block below, so the copied text and the
        // visible lines agree on other platforms.
        if (OperatingSystem.IsMacOS()) text += "\n" + InstrumentStudio.Core.App.TrayAbout.LanLine(InstrumentStudio.Core.App.TrayAbout.LanAddresses());
        var dlg = new Window
        {
            Title = "About " + appName, Width = 420, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#1B1E24")),
        };
        var copy = new Button { Content = "Copy" };
        // The clipboard can be null, in which case the pattern fails and Copy does nothing instead
        // of throwing.
        copy.Click += async (_, _) => { if (dlg.Clipboard is { } cb) await cb.SetTextAsync(text); };
        var ok = new Button { Content = "OK", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Closing the window is what completes the ShowDialog call awaited at the end.
        ok.Click += (_, _) => dlg.Close();
        dlg.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(18), Spacing = 6,
            Children =
            {
                new SelectableTextBlock { Text = appName, FontSize = 16, FontWeight = FontWeight.Bold },
                new SelectableTextBlock { Text = $"Version {BuildInfo.Version}\nCommit {BuildInfo.Commit}\nBuilt {BuildInfo.BuildTime}", Foreground = new SolidColorBrush(Color.Parse("#D0D3D8")) },
                new SelectableTextBlock
                {
                    Text = InstrumentStudio.Core.Sealing.TrustRoot.Status, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.Parse(InstrumentStudio.Core.Sealing.TrustRoot.IsDev ? "#FFB347" : "#D0D3D8")),
                },
                new SelectableTextBlock
                {
                    Text = "Lua engine: " + InstrumentStudio.Core.Scripting.Script.EngineName,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.Parse("#D0D3D8")),
                },
                new SelectableTextBlock { Text = OperatingSystem.IsMacOS() ? InstrumentStudio.Core.App.TrayAbout.LanLine(InstrumentStudio.Core.App.TrayAbout.LanAddresses()) : "", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#D0D3D8")), IsVisible = OperatingSystem.IsMacOS() },
                new SelectableTextBlock { Text = "Simulation Instruments", FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#8A8F99")) },
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 10, 0, 0), Children = { copy, ok } },
            },
        };
        // Awaiting keeps the caller suspended until the user dismisses the dialog.
        await dlg.ShowDialog(owner);
    }
}
