using System.Collections.Generic;

namespace InstrumentStudio.Core.Setup;

/// <summary>
///     One block of a document: a heading, a paragraph, a list, a preformatted block or a rule.
/// </summary>
public abstract record MdBlock;

/// <summary>
///     A flowing paragraph. Its <c>Inlines</c> are the inline phrases (<see cref="MdInline"/>)
///     a card renderer draws.
/// </summary>
public sealed record MdParagraph(IReadOnlyList<MdInline> Inlines) : MdBlock;

/// <summary>
///     A heading of the given level. <c>Inlines</c> are the inline phrases
///     (<see cref="MdInline"/>) of its text.
/// </summary>
public sealed record MdHeading(int Level, IReadOnlyList<MdInline> Inlines) : MdBlock;

/// <summary>
///     A list: ordered or unordered. Each item is a list of blocks — usually a paragraph.
/// </summary>
public sealed record MdList(
    bool Ordered,
    IReadOnlyList<IReadOnlyList<MdBlock>> Items) : MdBlock;

/// <summary>
///     A preformatted block. <c>Text</c> is the inner text, carried exactly.
/// </summary>
public sealed record MdCode(string Text) : MdBlock;

/// <summary>
///     A full-width divider between entries or long-form sections.
/// </summary>
public sealed record MdRule : MdBlock;

/// <summary>
///     One inline phrase of a line of prose. A card renderer draws them in order: text,
///     line breaks, bold/italic runs, code spans, links.
/// </summary>
public abstract record MdInline;

/// <summary>Plain text — chars with no special meaning.</summary>
public sealed record MdText(string Text) : MdInline;

/// <summary>
///     A hard line break <i>inside</i> a block.
/// </summary>
public sealed record MdBreak : MdInline;

/// <summary>Inline code: a passage that must show as typed and may not wrap mid-span.</summary>
public sealed record MdCodeSpan(string Text) : MdInline;

/// <summary>Bold or italic text — double (<c>**</c>) or single (<c>*</c>) asterisks.</summary>
public sealed record MdEmphasis(
    bool Bold,
    bool Italic,
    IReadOnlyList<MdInline> Inlines) : MdInline;

/// <summary>
///     A link: <c>[Inlines](Url)</c> — the label may hold nested spans.
/// </summary>
public sealed record MdLink(string Url, IReadOnlyList<MdInline> Inlines) : MdInline;
