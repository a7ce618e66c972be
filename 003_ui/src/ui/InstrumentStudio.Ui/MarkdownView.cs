using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using InstrumentStudio.Core.Setup;

namespace InstrumentStudio.Ui;

/// <summary>
/// Draws a description written in Markdown (parsed by <see cref="MarkdownDescription"/>, raw HTML off)
/// as selectable text: headings, paragraphs, lists, code blocks and rules, with bold, italic and code runs.
/// </summary>
public static class MarkdownView
{
    /// <summary>The description as controls, its text in <paramref name="color"/> (a colour string such as "#D0D3D8").</summary>
    public static Control Render(string markdown, string color)
    {
        var brush = new SolidColorBrush(Color.Parse(color));
        var doc = MarkdownDescription.Parse(markdown);
        if (doc.IsPlain)
            return new SelectableTextBlock { Text = doc.PlainText, Foreground = brush, TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Spacing = 6 };
        foreach (var block in doc.Blocks)
            panel.Children.Add(Block(block, brush));
        return panel;
    }

    private static Control Block(MdBlock block, IBrush brush)
    {
        switch (block)
        {
            case MdHeading h:
                return Text(h.Inlines, brush, h.Level <= 1 ? 16 : h.Level == 2 ? 14 : 13, FontWeight.SemiBold);
            case MdParagraph p:
                return Text(p.Inlines, brush, null, null);
            case MdList list:
            {
                var items = new StackPanel { Spacing = 2, Margin = new Thickness(12, 0, 0, 0) };
                var n = 1;
                foreach (var item in list.Items)
                {
                    var row = new DockPanel();
                    var mark = new TextBlock { Text = list.Ordered ? $"{n++}." : "•", Foreground = brush, Margin = new Thickness(0, 0, 6, 0) };
                    DockPanel.SetDock(mark, Dock.Left);
                    row.Children.Add(mark);
                    var body = new StackPanel { Spacing = 2 };
                    foreach (var child in item) body.Children.Add(Block(child, brush));
                    row.Children.Add(body);
                    items.Children.Add(row);
                }
                return items;
            }
            case MdCode code:
                return new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(0x30, 0x80, 0x80, 0x80)),
                    Padding = new Thickness(6, 4),
                    Child = new SelectableTextBlock { Text = code.Text, Foreground = brush, FontFamily = new FontFamily("monospace") },
                };
            case MdRule:
                return new Border { Height = 1, Background = brush, Opacity = 0.4, Margin = new Thickness(0, 4) };
            default:
                return new Control();
        }
    }

    private static SelectableTextBlock Text(IReadOnlyList<MdInline> inlines, IBrush brush, double? size, FontWeight? weight)
    {
        var text = new SelectableTextBlock { Foreground = brush, TextWrapping = TextWrapping.Wrap, Inlines = new InlineCollection() };
        if (size is { } s) text.FontSize = s;
        if (weight is { } w) text.FontWeight = w;
        foreach (var inline in inlines) Add(text.Inlines, inline, false, false);
        return text;
    }

    private static void Add(InlineCollection into, MdInline inline, bool bold, bool italic)
    {
        switch (inline)
        {
            case MdText t:
                into.Add(Styled(new Run(t.Text), bold, italic));
                break;
            case MdBreak:
                into.Add(new LineBreak());
                break;
            case MdCodeSpan c:
                into.Add(Styled(new Run(c.Text) { FontFamily = new FontFamily("monospace") }, bold, italic));
                break;
            case MdEmphasis e:
                foreach (var child in e.Inlines) Add(into, child, bold || e.Bold, italic || e.Italic);
                break;
            case MdLink l:
                // The label, underlined; the address is not followed from a description.
                foreach (var child in l.Inlines)
                {
                    var before = into.Count;
                    Add(into, child, bold, italic);
                    for (var i = before; i < into.Count; i++) into[i].TextDecorations = TextDecorations.Underline;
                }
                break;
        }
    }

    private static Run Styled(Run run, bool bold, bool italic)
    {
        if (bold) run.FontWeight = FontWeight.Bold;
        if (italic) run.FontStyle = FontStyle.Italic;
        return run;
    }
}
