using System.Globalization;
using System.Text.Json;

namespace Zalbelor.Net.Ebook.Reader;

/// <summary>Lenient readers for fields that may arrive as numbers or strings.</summary>
internal static class ReaderJson
{
    /// <summary>A string as it is, a number as its raw text, anything else empty.</summary>
    internal static string StringOf(JsonElement? any) => any switch
    {
        { ValueKind: JsonValueKind.String } s => s.GetString() ?? string.Empty,
        { ValueKind: JsonValueKind.Number } n => n.GetRawText(),
        _ => string.Empty,
    };

    /// <summary>A number or numeric string; 0 otherwise.</summary>
    internal static double DoubleOf(JsonElement? any) => any switch
    {
        { ValueKind: JsonValueKind.Number } n => n.GetDouble(),
        { ValueKind: JsonValueKind.String } s when double.TryParse(s.GetString(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var d) => d,
        _ => 0,
    };

    /// <summary>The strings of an array field; other items and a missing field give nothing.</summary>
    internal static IReadOnlyList<string> StringArray(JsonElement obj, string key)
    {
        if (BookReaderException.Field(obj, key) is not { ValueKind: JsonValueKind.Array } arr) return Array.Empty<string>();
        var list = new List<string>();
        foreach (var item in arr.EnumerateArray())
            if (item.ValueKind is JsonValueKind.String or JsonValueKind.Number) list.Add(StringOf(item));
        return list;
    }
}

/// <summary>Everything the reader needs on opening a book (section=all).</summary>
public sealed record ReaderInitData(
    BookFileInfo File,
    ReadingProgress? Progress,
    AnnotationPage Bookmarks,
    AnnotationPage Highlights,
    AnnotationPage Notes,
    IReadOnlyList<SearchHistoryEntry> SearchHistory)
{
    /// <summary>A missing or broken progress is no progress; missing lists are empty.</summary>
    internal static ReaderInitData Decode(JsonElement o)
    {
        ReadingProgress? progress = null;
        if (BookReaderException.Field(o, "progress") is { ValueKind: JsonValueKind.Object } p)
            try { progress = ReadingProgress.Decode(p); } catch (BookReaderException) { }
        var history = new List<SearchHistoryEntry>();
        if (BookReaderException.Field(o, "search_history") is { ValueKind: JsonValueKind.Array } arr)
            foreach (var item in arr.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Object) history.Add(SearchHistoryEntry.Decode(item));
        return new ReaderInitData(
            BookFileInfo.Decode(BookReaderException.Field(o, "file") ?? default),
            progress,
            AnnotationPage.Decode(BookReaderException.Field(o, "bookmarks")),
            AnnotationPage.Decode(BookReaderException.Field(o, "highlights")),
            AnnotationPage.Decode(BookReaderException.Field(o, "notes")),
            history);
    }
}

/// <summary>What one position query found: the bookmark on that page and the annotations in range.</summary>
public sealed record PositionResult(BookAnnotation? Bookmark, AnnotationPage Annotations);

/// <summary>A note with its full text.</summary>
public sealed record NoteDetail(BookAnnotation Annotation, string Content);

public sealed record SearchHistoryEntry(string Id, string Keyword, long CreatedTime)
{
    internal static SearchHistoryEntry Decode(JsonElement o) => new(
        ReaderJson.StringOf(BookReaderException.Field(o, "id")),
        BookReaderException.StringField(o, "keyword") ?? string.Empty,
        BookReaderException.IntOf(BookReaderException.Field(o, "created_time")) ?? 0L);
}
