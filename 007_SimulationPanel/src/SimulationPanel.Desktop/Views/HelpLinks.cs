using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using InstrumentStudio.Core;

namespace SimulationPanel.Desktop.Views;

/// <summary>A help page link for the property sheet: a small button that opens the page in the browser.</summary>
public static class HelpLinks
{
    /// <summary>The link for <paramref name="url"/>, or null when there is no usable page.</summary>
    public static Control? Create(string? url, string label)
    {
        if (!HelpUrls.TryNormalize(url, out var page))
        {
            return null;
        }
        var link = new Button
        {
            Content = label, Padding = new Thickness(6, 0), Margin = new Thickness(6, 0, 0, 0), FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(link, page);
        link.Click += (_, _) => ExternalBrowser.Open(page);
        return link;
    }
}
