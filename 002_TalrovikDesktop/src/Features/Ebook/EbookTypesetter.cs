namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// A chapter laid out into pages by a reading surface.
/// </summary>
public interface IEbookChapterLayout
{
    int PageCount { get; }

    /// <summary>The full chapter's plain text, the coordinate space of every range this layout reports.</summary>
    string FullText { get; }

    /// <summary>Characters laid out on the page, or null when it carries none.</summary>
    EbookTextRange? CharacterRange(int page);

    /// <summary>The page that lays the character out, or null for text that sits on none.</summary>
    int? PageContaining(int characterIndex);

    /// <summary>Marks a spoken range in <paramref name="color"/>.</summary>
    void SetSpeechHighlight(EbookTextRange range, EbookSpeechHighlight color);

    /// <summary>Clears a spoken range.</summary>
    void ClearSpeechHighlight(EbookTextRange range);

    /// <summary>
    /// Default for layouts that report no source mapping; implementers may override it.
    /// </summary>
    public Zalbelor.Net.Ebook.Reader.SourceOffsetMap SourceMap => Zalbelor.Net.Ebook.Reader.SourceOffsetMap.Empty;

    /// <summary>Inline media laid out on a page, for surfaces that repaint it.</summary>
    public IReadOnlyList<EbookInlineImageBox> ImagesOnPage(int page) => [];
}

public static class EbookTypesetterMetrics
{
    /// <summary>A rough count of the characters a page of the given size holds with the given settings.</summary>
    public static int EstimatedCharsPerPage(EbookPageSize pageSize, EbookSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Each character is treated as a square one font size wide. Example: size 16 with a
        // spacing multiple of 1.5 gives 24-unit lines, so a 320 by 480 page holds 20 lines of 20
        // columns, or 400 characters.
        var lineHeight = settings.FontSize * EbookSettingsMetrics.Multiple(settings.LineSpacing);
        // Both counts are floored at one, so a page smaller than a line or a glyph still yields
        // one character.
        var lines = Math.Max(1, (int)(pageSize.Height / lineHeight));
        var columns = Math.Max(1, (int)(pageSize.Width / settings.FontSize));
        return Math.Max(1, lines * columns);
    }
}
