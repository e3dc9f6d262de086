/*
 * Types for text projected into rendered coordinates: the text, its offset map back to the source,
 * style spans and inline image positions.
 */
namespace Zalbelor.Net.Ebook.Reader;

/// <summary>Markdown 最小文字樣式種類。</summary>
public readonly record struct StyleKind(StyleKindTag Tag, int HeadingLevel = 0)
{
    public static StyleKind Bold => new(StyleKindTag.Bold);
    public static StyleKind Italic => new(StyleKindTag.Italic);
    public static StyleKind Underline => new(StyleKindTag.Underline);
    public static StyleKind Strike => new(StyleKindTag.Strike);
    public static StyleKind Monospace => new(StyleKindTag.Monospace);
    /// <summary>
    /// HeadingLevel is set only here; every other kind leaves it 0.
    /// </summary>
    public static StyleKind Heading(int level) => new(StyleKindTag.Heading, level);
    public static StyleKind ListItem => new(StyleKindTag.ListItem);
    public static StyleKind Blockquote => new(StyleKindTag.Blockquote);
}

/// <summary>投影到「渲染後文字」座標的樣式區段；RenderedStart..RenderedEnd 為半開區間。</summary>
public readonly record struct StyleSpan(StyleKind Kind, int RenderedStart, int RenderedEnd)
{
    /// <summary>
    /// Half-open range, so RenderedStart 3 and RenderedEnd 7 give Length 4.
    /// </summary>
    public int Length => RenderedEnd - RenderedStart;
}

/// <summary>行內圖片參照。</summary>
public readonly record struct InlineImageRef(int RenderedIndex, string Src, string Alt);

/// <summary>一份已投影的文字：投影後文字、座標映射、樣式區段與行內圖片參照。</summary>
public sealed record ExtractedText(string Text, SourceOffsetMap Map,
    IReadOnlyList<StyleSpan> Styles, IReadOnlyList<InlineImageRef> Images)
{
    /// <summary>
    /// For text with no inline images; passes an empty array.
    /// </summary>
    public ExtractedText(string Text, SourceOffsetMap Map, IReadOnlyList<StyleSpan> Styles)
        : this(Text, Map, Styles, Array.Empty<InlineImageRef>()) { }

    /// <summary>
    /// One shared instance with empty text, an empty map and no styles or images.
    /// </summary>
    public static ExtractedText Empty { get; } = new(string.Empty, SourceOffsetMap.Empty,
        Array.Empty<StyleSpan>(), Array.Empty<InlineImageRef>());
}
