/*
 * Turns server JSON for reading progress and annotations into immutable records. Each Decode reads
 * fields through the BookReaderException and ReaderJson helpers and substitutes zero, empty or
 * default when an optional field is absent, while a missing or malformed locator aborts with a
 * decode error. Locator failures raised by BookLocator.DecodeObject are rethrown as
 * BookReaderException, so callers handle a single exception type. AnnotationPage.Decode runs
 * BookAnnotation.Decode on each list element, drops entries that fail, and returns the shared
 * Empty page for input that is not an object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Zalbelor.Net.Ebook.Reader;

/// <summary>阅读进度：图书级，以权威定位点为总锚点。</summary>
/// <param name="Id">进度行 id。</param>
/// <param name="FileId">文件 id。</param>
/// <param name="Locator">权威总定位点。</param>
/// <param name="ChapterIndex">冗余章节序号（仅展示，总锚点始终是 <see cref="Locator"/>）。</param>
/// <param name="ChapterTitle">章节标题。</param>
/// <param name="PageNo">页序号。</param>
/// <param name="Progress">总体进度 0~1 cover，服务端钳制。</param>
/// <param name="ChapterProgress">章内进度 0~1 cover，服务端钳制。</param>
/// <param name="ReadingMode">实际阅读模式。</param>
/// <param name="CreatedTime">创建日期：Unix 毫秒 UTC。</param>
/// <param name="UpdatedTime">更新日期：Unix 毫秒 UTC。</param>
public sealed record ReadingProgress(
    string Id,
    string FileId,
    BookLocator Locator,
    long ChapterIndex,
    string ChapterTitle,
    int PageNo,
    double Progress,
    double ChapterProgress,
    ReadingMode ReadingMode,
    long CreatedTime,
    long UpdatedTime)
{
    /// <summary>从服务端进度 JSON 构建。locator 缺失 → Decode；locator 内容非法 → 映射 Decode。</summary>
    internal static ReadingProgress Decode(JsonElement o)
    {
        // Declared outside the try so that the value assigned inside it can still be passed to the
        // constructor after the catch.
        BookLocator locator;
        var locObj = BookReaderException.Field(o, "locator");
        // A missing field and any non-object kind, such as null, string or array, both fail here
        // before other fields are read, so no partially filled progress is ever returned.
        if (locObj is not { ValueKind: JsonValueKind.Object })
        {
            throw BookReaderException.Decode("progress 缺少 locator");
        }
        try
        {
            locator = BookLocator.DecodeObject(locObj.Value);
        }
        catch (LocatorException e)
        {
            // Wrapping the LocatorException keeps its message but turns it into the same decode
            // error type that the caller already handles for every other malformed field.
            throw BookReaderException.Decode("progress.locator 非法：" + e.Message);
        }
        // Optional fields fall back instead of failing: chapter_index and both timestamps become
        // 0, chapter_title becomes empty, and a missing or unrecognised reading_mode becomes the
        // enum's default value; page_no is read as a long and narrowed to int by an explicit cast.
        return new ReadingProgress(
            ReaderJson.StringOf(BookReaderException.Field(o, "id")),
            ReaderJson.StringOf(BookReaderException.Field(o, "file_id")),
            locator,
            BookReaderException.IntOf(BookReaderException.Field(o, "chapter_index")) ?? 0L,
            BookReaderException.StringField(o, "chapter_title") ?? string.Empty,
            (int)(BookReaderException.IntOf(BookReaderException.Field(o, "page_no")) ?? 0L),
            ReaderJson.DoubleOf(BookReaderException.Field(o, "progress")),
            ReaderJson.DoubleOf(BookReaderException.Field(o, "chapter_progress")),
            (BookReaderEnumExtensions.ReadingModeFrom(BookReaderException.StringField(o, "reading_mode")) ?? default),
            BookReaderException.IntOf(BookReaderException.Field(o, "created_time")) ?? 0L,
            BookReaderException.IntOf(BookReaderException.Field(o, "updated_time")) ?? 0L);
    }
}

/// <summary>一项标注（与进度独立共存）。高光必带样式与颜色；批注另有 content_preview，可能 null（不持久化全文）。</summary>
/// <param name="Id">标注 id。</param>
/// <param name="Type">类型。</param>
/// <param name="FileId">文件 id。</param>
/// <param name="Locator">定位。</param>
/// <param name="ChapterIndex">章节序号（仅展示）。</param>
/// <param name="ChapterTitle">章节标题。</param>
/// <param name="PageNo">页序号。</param>
/// <param name="Excerpt">摘录文本。</param>
/// <param name="Style">高光样式（仅高光）。</param>
/// <param name="Color">高光颜色（仅高光）。</param>
/// <param name="ContentPreview">批注内容预览（可能 null；content_preview）。</param>
/// <param name="ContentTruncated">是否截断。</param>
/// <param name="CreatedTime">创建日期：Unix 毫秒 UTC。</param>
/// <param name="UpdatedTime">更新日期：Unix 毫秒 UTC。</param>
public sealed record BookAnnotation(
    string Id,
    AnnotationType Type,
    string FileId,
    BookLocator Locator,
    long ChapterIndex,
    string ChapterTitle,
    int PageNo,
    string Excerpt,
    HighlightStyle? Style,
    HighlightColor? Color,
    string? ContentPreview,
    bool ContentTruncated,
    long CreatedTime,
    long UpdatedTime)
{
    /// <summary>从服务端标注 JSON 构建。type/locator 缺失或非法 → Decode。</summary>
    internal static BookAnnotation Decode(JsonElement o)
    {
        // The type is checked before the locator, so an entry with a missing or unknown type is
        // rejected without examining anything else.
        var type = BookReaderEnumExtensions.AnnotationTypeFrom(BookReaderException.StringField(o, "type"))
                   ?? throw BookReaderException.Decode("标注 type 非法");
        BookLocator locator;
        var locObj = BookReaderException.Field(o, "locator");
        // The same object-kind rule as for progress applies; a locator that is null or an array
        // counts as missing.
        if (locObj is not { ValueKind: JsonValueKind.Object })
        {
            throw BookReaderException.Decode("标注缺少 locator");
        }
        try
        {
            locator = BookLocator.DecodeObject(locObj.Value);
        }
        catch (LocatorException e)
        {
            // Converted to BookReaderException so that AnnotationPage.Decode, which catches only
            // that type, drops this entry instead of failing the whole page.
            throw BookReaderException.Decode("标注 locator 非法：" + e.Message);
        }
        // Absent style or color is normalised to empty so the Length checks below map it to null;
        // only non-empty strings reach the enum parsers.
        var styleWire = BookReaderException.StringField(o, "style") ?? string.Empty;
        var colorWire = BookReaderException.StringField(o, "color") ?? string.Empty;
        // content_preview falls back to an empty string when absent, content_truncated to false,
        // and the remaining numeric fields to 0 as in progress decoding.
        return new BookAnnotation(
            ReaderJson.StringOf(BookReaderException.Field(o, "id")),
            type,
            ReaderJson.StringOf(BookReaderException.Field(o, "file_id")),
            locator,
            BookReaderException.IntOf(BookReaderException.Field(o, "chapter_index")) ?? 0L,
            BookReaderException.StringField(o, "chapter_title") ?? string.Empty,
            (int)(BookReaderException.IntOf(BookReaderException.Field(o, "page_no")) ?? 0L),
            BookReaderException.StringField(o, "excerpt") ?? string.Empty,
            styleWire.Length == 0 ? null : BookReaderEnumExtensions.HighlightStyleFrom(styleWire),
            colorWire.Length == 0 ? null : BookReaderEnumExtensions.HighlightColorFrom(colorWire),
            BookReaderException.StringField(o, "content_preview") ?? string.Empty,
            BookReaderException.BoolOf(BookReaderException.Field(o, "content_truncated")) ?? false,
            BookReaderException.IntOf(BookReaderException.Field(o, "created_time")) ?? 0L,
            BookReaderException.IntOf(BookReaderException.Field(o, "updated_time")) ?? 0L);
    }
}

/// <summary>一页标注：<paramref name="List"/> 为一批 <see cref="BookAnnotation"/>；<paramref name="NextCursor"/> 为再
/// 下一页的提取位置（null 或 <paramref name="HasMore"/>=false 即无更多）；<paramref name="Count"/> 为本页条数。</summary>
/// <param name="List">本页标注。</param>
/// <param name="Count">本页条数（服务端给出时取之，否则等于 <paramref name="List"/>.Count）。</param>
/// <param name="HasMore">是否有下一页。</param>
/// <param name="NextCursor">下一页游标（null 或 <paramref name="HasMore"/>=false 即无更多）。</param>
public sealed record AnnotationPage(
    IReadOnlyList<BookAnnotation> List,
    int Count,
    bool HasMore,
    string? NextCursor)
{
    /// <summary>空页常量：无标注、无更多页。返回库内部唯一真源，消费者只读（record 值语义，绝不可变更），不每次分配。</summary>
    public static AnnotationPage Empty { get; } = new(Array.Empty<BookAnnotation>(), 0, false, null);

    /// <summary>宽松解码：对象含 list 数组、元素非对象或解码失败即丢弃、
    /// count（缺则长度）、next_cursor（null/缺 → 无更多）、has_more（缺则 false）；非对象/空 → <see cref="Empty"/>。</summary>
    internal static AnnotationPage Decode(JsonElement? o)
    {
        // Handles both a null argument and a JSON value that is not an object, returning the
        // shared Empty instance rather than allocating a new page.
        if (o is not { ValueKind: JsonValueKind.Object })
        {
            return Empty;
        }
        var list = new List<BookAnnotation>();
        // When list is missing or is not an array the page has no items, but count, has_more and
        // next_cursor are still read from the object.
        if (BookReaderException.Field(o.Value, "list") is { ValueKind: JsonValueKind.Array } arr)
        {
            foreach (var element in arr.EnumerateArray())
            {
                // Non-object elements are skipped silently, exactly like elements that fail to
                // decode.
                if (element.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                try
                {
                    // Only BookReaderException is swallowed; for example, three elements whose
                    // middle one has an unknown type yield a list of two.
                    list.Add(BookAnnotation.Decode(element));
                }
                catch (BookReaderException)
                {
                    // 单条非法即丢弃，不影响整页。
                }
            }
        }
        // A server-supplied count wins even when entries were dropped: a count of 5 with two
        // rejected elements leaves Count at 5 while List.Count is 3.
        var parsedCount = BookReaderException.IntOf(BookReaderException.Field(o.Value, "count"));
        // Without a server count, the fallback is the number of entries that survived decoding,
        // not the raw array length.
        var count = parsedCount ?? list.Count;
        // A missing has_more becomes false and a missing or null next_cursor becomes null, either
        // of which means there are no further pages; the long count is narrowed to int here.
        return new AnnotationPage(
            list,
            (int)count,
            BookReaderException.BoolOf(BookReaderException.Field(o.Value, "has_more")) ?? false,
            BookReaderException.StringField(o.Value, "next_cursor"));
    }

    /// <summary>主动值等：<paramref name="other"/> 非空、<see cref="Count"/>/<see cref="HasMore"/>/<see cref="NextCursor"/>
    /// 全等，<see cref="List"/> 用 <see cref="Enumerable.SequenceEqual{TSource}(IEnumerable{TSource}, IEnumerable{TSource})"/>
    /// 元素有序比较<em>（不能用 record auto-eq——IReadOnlyList&lt;T&gt; 只按引用相等，非内容等）</em>。</summary>
    public bool Equals(AnnotationPage? other) =>
        other != null && Count == other.Count && HasMore == other.HasMore &&
        string.Equals(NextCursor, other.NextCursor, StringComparison.Ordinal) &&
        List.SequenceEqual(other.List);

    /// <summary>可变字段进哈希码：<see cref="List"/> 仅的 <c>Count</c> 使用（元素内容不进）。</summary>
    public override int GetHashCode() => HashCode.Combine(Count, HasMore, NextCursor, List.Count);
}
