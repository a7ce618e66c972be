/*
 * Shows a modal About dialog with the app name, build details, an optional license, trust-root
 * status, the Lua engine name and, on macOS, LAN addresses. One plain-text string is built for the
 * Copy button, separately from the text blocks the window displays. The method finishes when the
 * dialog closes.
 */
namespace InstrumentStudio.Desktop.Views;

using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Interactivity;
using InstrumentStudio.Core;
using InstrumentStudio.Core.Scripting;
using InstrumentStudio.Core.Sealing;

/// <summary>Modal About dialog with copyable build details.</summary>
public static class AboutWindow
{
    /// <summary>
    /// The awaited task completes only when the dialog closes. A null license hides its text block
    /// and leaves it out of the copied text.
    /// </summary>
    public static async Task Show(Window owner, string appName, string? license = null)
    {
        // The copied text is built apart from the displayed blocks below, so a line added to one
        // place has to be added to the other as well.
        var text = BuildInfo.Full(appName) + (license == null ? "" : "\n" + license) + "\n" + TrustRoot.Status + "\nLua engine: " + Script.EngineName;
        // The LAN line is copied only on macOS, which matches the block that is visible only
        // there.
        if (OperatingSystem.IsMacOS())
            text += "\n" + InstrumentStudio.Core.App.TrayAbout.LanLine(InstrumentStudio.Core.App.TrayAbout.LanAddresses());
        var ok = new Button { Content = "OK", MinWidth = 80, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        var copy = new Button { Content = "Copy" };
        // The width is fixed at 420, and SizeToContent.Height lets the height grow as the license
        // and status text wrap.
        var dlg = new Window
        {
            Title = "About " + appName,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#1B1E24")),
            Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 6,
                Children =
                {
                    new SelectableTextBlock { Text = appName, FontSize = 16, FontWeight = FontWeight.Bold },
                    new SelectableTextBlock { Text = $"Version {BuildInfo.Version}\nCommit {BuildInfo.Commit}\nBuilt {BuildInfo.BuildTime}", Foreground = new SolidColorBrush(Color.Parse("#D0D3D8")) },
                    new SelectableTextBlock { Text = license ?? "", IsVisible = license != null, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#C9A227")) },
                    new SelectableTextBlock { Text = TrustRoot.Status, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse(TrustRoot.IsDev ? "#FFB347" : "#D0D3D8")) },
                    new SelectableTextBlock { Text = "Lua engine: " + Script.EngineName, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#D0D3D8")) },
                    new SelectableTextBlock { Text = OperatingSystem.IsMacOS() ? InstrumentStudio.Core.App.TrayAbout.LanLine(InstrumentStudio.Core.App.TrayAbout.LanAddresses()) : "", IsVisible = OperatingSystem.IsMacOS(), TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#D0D3D8")) },
                    new SelectableTextBlock { Text = "Simulation Instruments", FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#8A8F99")) },
                    new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), Children = { copy, ok } },
                }
            }
        };
        // The text was captured once when the dialog opened. If the window has no clipboard, Copy
        // does nothing.
        copy.Click += async (_, _) => { var c = dlg.Clipboard; if (c != null) await c.SetTextAsync(text); };
        ok.Click += (_, _) => dlg.Close();
        // Passing the owner makes the dialog modal to that window until OK or the title-bar close
        // dismisses it.
        await dlg.ShowDialog(owner);
    }
}
