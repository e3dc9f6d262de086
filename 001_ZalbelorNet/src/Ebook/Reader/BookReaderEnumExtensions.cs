/*
 * Maps each reader enum value to the lowercase string used on the wire, and maps that string back
 * to the enum. Each enum has a RawValue extension and a matching From method, and each pair
 * round-trips for the listed members. The two directions fail differently: writing an undeclared
 * value throws, while reading an unknown string returns null.
 */
namespace Zalbelor.Net.Ebook.Reader;

/// <summary>阅读器枚举的字面值。</summary>
public static class BookReaderEnumExtensions
{
    /// <summary>
    /// A value outside the declared members, such as an integer cast to AnnotationType, reaches the
    /// discard arm and throws ArgumentOutOfRangeException.
    /// </summary>
    public static string RawValue(this AnnotationType type) => type switch
    {
        AnnotationType.Bookmark => "bookmark",
        AnnotationType.Highlight => "highlight",
        AnnotationType.Note => "note",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    };

    /// <summary>
    /// Matching is exact and case-sensitive. "Bookmark" or a null string falls to the discard arm
    /// and returns null, which leaves the caller to choose a default.
    /// </summary>
    public static AnnotationType? AnnotationTypeFrom(string raw) => raw switch
    {
        "bookmark" => AnnotationType.Bookmark,
        "highlight" => AnnotationType.Highlight,
        "note" => AnnotationType.Note,
        _ => null,
    };

    public static string RawValue(this HighlightStyle style) => style switch
    {
        HighlightStyle.Background => "background",
        HighlightStyle.Underline => "underline",
        HighlightStyle.Wavy => "wavy",
        _ => throw new ArgumentOutOfRangeException(nameof(style), style, null),
    };

    public static HighlightStyle? HighlightStyleFrom(string raw) => raw switch
    {
        "background" => HighlightStyle.Background,
        "underline" => HighlightStyle.Underline,
        "wavy" => HighlightStyle.Wavy,
        _ => null,
    };

    public static string RawValue(this HighlightColor color) => color switch
    {
        HighlightColor.Red => "red",
        HighlightColor.Orange => "orange",
        HighlightColor.Yellow => "yellow",
        HighlightColor.Green => "green",
        HighlightColor.Blue => "blue",
        HighlightColor.Purple => "purple",
        _ => throw new ArgumentOutOfRangeException(nameof(color), color, null),
    };

    /// <summary>
    /// Only the six listed names are recognised; "pink" or "RED" returns null rather than throwing.
    /// </summary>
    public static HighlightColor? HighlightColorFrom(string raw) => raw switch
    {
        "red" => HighlightColor.Red,
        "orange" => HighlightColor.Orange,
        "yellow" => HighlightColor.Yellow,
        "green" => HighlightColor.Green,
        "blue" => HighlightColor.Blue,
        "purple" => HighlightColor.Purple,
        _ => null,
    };

    public static string RawValue(this ReadingMode mode) => mode switch
    {
        ReadingMode.Paged => "paged",
        ReadingMode.Scroll => "scroll",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
    };

    /// <summary>
    /// As with the other From methods, the parse is case-sensitive, so "Paged" returns null.
    /// </summary>
    public static ReadingMode? ReadingModeFrom(string raw) => raw switch
    {
        "paged" => ReadingMode.Paged,
        "scroll" => ReadingMode.Scroll,
        _ => null,
    };
}
