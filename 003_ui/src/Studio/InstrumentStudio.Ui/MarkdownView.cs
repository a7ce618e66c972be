using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using InstrumentStudio.Core.Setup;

namespace InstrumentStudio.Ui;

/// <summary>
/// A description written in Markdown, as selectable text: headings, paragraphs with bold, italic,
/// code and links, lists, code blocks and rules. Plain text stays one wrapped block.
/// </summary>
public static class MarkdownView
{
    public static Control Render(string text, string color)
    {
        var brush = new SolidColorBrush(Color.Parse(color));
        var doc = MarkdownDescription.Parse(text);
        if (doc.IsPlain)
            return new SelectableTextBlock { Text = doc.PlainText, TextWrapping = TextWrapping.Wrap, Foreground = brush };
        var panel = new StackPanel { Spacing = 6 };
        foreach (var block in doc.Blocks)
            panel.Children.Add(Block(block, brush));
        return panel;
    }

    static Control Block(MdBlock block, IBrush brush) => block switch
    {
        MdHeading h => Paragraph(h.Inlines, brush, h.Level <= 1 ? 18 : h.Level == 2 ? 16 : 14, FontWeight.SemiBold),
        MdParagraph p => Paragraph(p.Inlines, brush, null, FontWeight.Normal),
        MdList l => List(l, brush),
        MdCode c => new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), Padding = new Thickness(6),
            Child = new SelectableTextBlock { Text = c.Text, FontFamily = new FontFamily("monospace"), Foreground = brush },
        },
        MdRule => new Border { Height = 1, Background = brush, Opacity = 0.4, Margin = new Thickness(0, 4) },
        _ => new Control(),
    };

    static Control List(MdList list, IBrush brush)
    {
        var panel = new StackPanel { Spacing = 2 };
        int n = 1;
        foreach (var item in list.Items)
        {
            var row = new DockPanel();
            var mark = new TextBlock { Text = list.Ordered ? $"{n++}." : "•", Foreground = brush, Width = 20 };
            DockPanel.SetDock(mark, Dock.Left);
            row.Children.Add(mark);
            var body = new StackPanel { Spacing = 4 };
            foreach (var b in item) body.Children.Add(Block(b, brush));
            row.Children.Add(body);
            panel.Children.Add(row);
        }
        return panel;
    }

    static SelectableTextBlock Paragraph(IReadOnlyList<MdInline> inlines, IBrush brush, double? size, FontWeight weight)
    {
        var tb = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Foreground = brush, FontWeight = weight };
        if (size is { } s) tb.FontSize = s;
        tb.Inlines = new InlineCollection();
        foreach (var inline in inlines) tb.Inlines.Add(Inline(inline));
        return tb;
    }

    static Inline Inline(MdInline inline)
    {
        switch (inline)
        {
            case MdText t: return new Run(t.Text);
            case MdBreak: return new LineBreak();
            case MdCodeSpan c: return new Run(c.Text) { FontFamily = new FontFamily("monospace") };
            case MdEmphasis e:
            {
                var span = new Span();
                if (e.Bold) span.FontWeight = FontWeight.Bold;
                if (e.Italic) span.FontStyle = FontStyle.Italic;
                foreach (var i in e.Inlines) span.Inlines.Add(Inline(i));
                return span;
            }
            case MdLink l:
            {
                var span = new Span { TextDecorations = TextDecorations.Underline };
                foreach (var i in l.Inlines) span.Inlines.Add(Inline(i));
                return span;
            }
            default: return new Run("");
        }
    }
}
