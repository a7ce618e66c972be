/*
 * Turns Markdown option help into a small tree of MdDoc, MdBlock and MdInline objects that a
 * caller can render without touching Markdig types. Parse does four things in order: it normalizes
 * line endings, trims the text, asks Markdig for a syntax tree, and returns a plain-text MdDoc
 * when that tree holds only paragraphs of literal text and breaks. Otherwise ReadBlock and
 * ReadInline walk the tree recursively, mapping each node to its counterpart. Along the way they
 * flatten quotes, images and refused links into their inner content. Link targets pass through
 * HelpUrls.TryNormalize before becoming MdLink, and MdDoc.LinkUrls later walks the finished tree
 * to list those targets.
 */
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace InstrumentStudio.Core.Setup;

/// <summary>
/// Option help written in Markdown, parsed as CommonMark without an extension
/// list. Raw HTML stays off, so markup reads as text; links keep their
/// destinations for the caller to dispatch.
/// </summary>
public static class MarkdownDescription
{
    /// <summary>
    /// Built once and reused by every Parse call; with HTML parsing off, tags in the source come
    /// through as literal text.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .DisableHtml()
        .Build();

    /// <summary>Parses <paramref name="source"/> per the pipeline above.</summary>
    public static MdDoc Parse(string? source)
    {
        // Both \r\n and a lone \r become \n before trimming, so "a\r\nb" and "a\rb" parse the same
        // and PlainText never holds a carriage return; null is treated as empty.
        var normalized = (source ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        // Empty or whitespace-only input yields a plain document with empty text and no blocks,
        // without calling Markdig at all.
        if (normalized.Length == 0)
        {
            return MdDoc.Plain("");
        }
        var document = Markdig.Markdown.Parse(normalized, Pipeline);
        if (IsPlainDocument(document))
        {
            // Returns the normalized source itself rather than text rebuilt from the tree, so
            // spacing and line breaks stay as typed.
            return MdDoc.Plain(normalized);
        }
        var blocks = new List<MdBlock>();
        foreach (var block in document)
        {
            blocks.AddRange(ReadBlock(block));
        }
        // PlainText still carries the normalized source alongside the block list when the document
        // is structured.
        return new MdDoc(false, normalized, blocks);
    }

    /// <summary>Plain text: nothing but paragraphs whose only inlines are
    /// literal text and line breaks.</summary>
    private static bool IsPlainDocument(MarkdownDocument document)
    {
        foreach (var block in document)
        {
            if (block is not ParagraphBlock p)
            {
                return false;
            }
            // A paragraph with no inline container passes; any emphasis, code span, link or
            // autolink in any paragraph makes the whole document structured.
            for (var inline = p.Inline?.FirstChild; inline != null; inline = inline.NextSibling)
            {
                if (inline is not LiteralInline and not LineBreakInline)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Yields a sequence rather than one block because a quote contributes its children directly
    /// and an unmatched block contributes nothing; list items recurse through this same method, so
    /// nested content is kept.
    /// </summary>
    private static IEnumerable<MdBlock> ReadBlock(Block block)
    {
        switch (block)
        {
            case HeadingBlock h:
                yield return new MdHeading(h.Level, ReadInlines(h.Inline));
                break;
            case ParagraphBlock p:
                yield return new MdParagraph(ReadInlines(p.Inline));
                break;
            case FencedCodeBlock or CodeBlock:
                // Fenced and indented code both keep only their raw lines; a fence's info string
                // is not carried over.
                yield return new MdCode(CodeText((LeafBlock)block));
                break;
            case ListBlock list:
                var items = new List<IReadOnlyList<MdBlock>>();
                foreach (var item in list)
                {
                    // Only ListItemBlock children become items; a paragraph followed by a nested
                    // list in one item yields two MdBlocks in that item.
                    if (item is ListItemBlock container)
                    {
                        var children = new List<MdBlock>();
                        foreach (var child in container)
                        {
                            children.AddRange(ReadBlock(child));
                        }
                        items.Add(children);
                    }
                }
                yield return new MdList(list.IsOrdered, items);
                break;
            case QuoteBlock quote:
                // A quote has no MdBlock of its own; its children are emitted at the current
                // level, so "> text" reads as an ordinary paragraph.
                foreach (var child in quote)
                {
                    foreach (var inner in ReadBlock(child))
                    {
                        yield return inner;
                    }
                }
                break;
            case ThematicBreakBlock:
                yield return new MdRule();
                break;
            case HtmlBlock:
                // Markup is shown as text rather than interpreted.
                yield return new MdParagraph(new[] { (MdInline)new MdText(((LeafBlock)block).Lines.ToString()) });
                break;
            // Any other leaf that carries inlines falls back to a paragraph; a block matching no
            // case yields nothing.
            case LeafBlock leaf when leaf.Inline != null:
                yield return new MdParagraph(ReadInlines(leaf.Inline));
                break;
        }
    }

    private static string CodeText(LeafBlock block)
        => (block.Lines.ToString() ?? "").TrimEnd('\n', '\r');

    private static IReadOnlyList<MdInline> ReadInlines(ContainerInline? container)
    {
        var output = new List<MdInline>();
        for (var inline = container?.FirstChild; inline != null; inline = inline.NextSibling)
        {
            output.AddRange(ReadInline(inline));
        }
        return output;
    }

    private static IEnumerable<MdInline> ReadInline(Inline inline)
    {
        switch (inline)
        {
            case LiteralInline l:
                var text = l.Content.ToString();
                // Empty literals are skipped so no MdText holds an empty string.
                if (text.Length > 0)
                {
                    yield return new MdText(text);
                }
                break;
            case LineBreakInline:
                yield return new MdBreak();
                break;
            case CodeInline c:
                yield return new MdCodeSpan(c.Content ?? "");
                break;
            case EmphasisInline e:
                // The delimiter count maps to flags: one (*a*) gives emphasis only, two (**a**)
                // gives strong only, three (***a***) gives both.
                bool strong = e.DelimiterCount >= 2;
                bool emphasis = e.DelimiterCount == 1 || e.DelimiterCount >= 3;
                yield return new MdEmphasis(strong, emphasis, ReadInlines(e));
                break;
            case LinkInline link:
                // An image contributes only its alt-text inlines, spliced into the surrounding
                // text.
                if (link.IsImage)
                {
                    foreach (var child in ReadInlines(link))
                    {
                        yield return child;
                    }
                    break;
                }
                var children = ReadInlines(link);
                // The link carries the normalized target produced by TryNormalize, not link.Url as
                // written.
                if (HelpUrls.TryNormalize(link.Url, out var target))
                {
                    yield return new MdLink(target, children);
                }
                else
                {
                    // Schemes the surface refuses to open still show
                    // their text; the target is not displayed.
                    foreach (var child in children)
                    {
                        yield return child;
                    }
                }
                break;
            case AutolinkInline a:
                // An e-mail autolink never becomes a link. It and a refused URL show their address
                // as plain text, while an accepted autolink shows its original text but points to
                // the normalized target.
                if (!a.IsEmail && HelpUrls.TryNormalize(a.Url, out var autolink))
                {
                    yield return new MdLink(autolink, new[] { (MdInline)new MdText(a.Url) });
                }
                else
                {
                    yield return new MdText(a.Url ?? "");
                }
                break;
            case HtmlInline h:
                yield return new MdText(h.Tag ?? "");
                break;
            // Any remaining container inline is unwrapped so its children join the parent's list;
            // inline kinds matching no case are dropped.
            case ContainerInline container:
                foreach (var child in ReadInlines(container))
                {
                    yield return child;
                }
                break;
        }
    }
}

/// <summary>
/// A parsed help text: either plain text, or its blocks in document order.
/// </summary>
public sealed class MdDoc
{
    public MdDoc(bool isPlain, string plainText, IReadOnlyList<MdBlock> blocks)
    {
        IsPlain = isPlain;
        PlainText = plainText;
        Blocks = blocks;
    }

    public bool IsPlain { get; }

    public string PlainText { get; }

    public IReadOnlyList<MdBlock> Blocks { get; }

    /// <summary>
    /// A plain document has no blocks, so LinkUrls yields nothing for it.
    /// </summary>
    public static MdDoc Plain(string text) => new MdDoc(true, text, Array.Empty<MdBlock>());

    /// <summary>Every link target in the document, in order.</summary>
    public IEnumerable<string> LinkUrls()
    {
        foreach (var block in Blocks)
        {
            foreach (var url in Urls(block))
            {
                yield return url;
            }
        }
    }

    private static IEnumerable<string> Urls(MdBlock block)
    {
        // Only paragraphs, headings and lists are searched, recursing into list items; ReadBlock
        // never places an MdLink anywhere else, so no target is missed.
        switch (block)
        {
            case MdParagraph p:
                foreach (var url in Urls(p.Inlines))
                {
                    yield return url;
                }
                break;
            case MdHeading h:
                foreach (var url in Urls(h.Inlines))
                {
                    yield return url;
                }
                break;
            case MdList list:
                foreach (var item in list.Items)
                {
                    foreach (var child in item)
                    {
                        foreach (var url in Urls(child))
                        {
                            yield return url;
                        }
                    }
                }
                break;
        }
    }

    private static IEnumerable<string> Urls(IEnumerable<MdInline> inlines)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                // A link's own URL comes before any found inside its text, keeping document order;
                // emphasis is searched through, while text, breaks and code spans carry no URL.
                case MdLink link:
                    yield return link.Url;
                    foreach (var url in Urls(link.Inlines))
                    {
                        yield return url;
                    }
                    break;
                case MdEmphasis e:
                    foreach (var url in Urls(e.Inlines))
                    {
                        yield return url;
                    }
                    break;
            }
        }
    }
}
