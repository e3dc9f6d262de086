/*
 * Wraps one reader endpoint for e-book reading state: progress, annotations, bookmarks at
 * positions, note details and search history. Each public method starts from Base, adds an op (for
 * POST) or section (for GET) key plus clamped or clipped fields, and sends it through the shared
 * ApiClient. UnwrapRoot parses the reply, and UnwrapObject then narrows it to its "data" object.
 * Each call holds the resulting JsonOwner in a using block while a decoder reads it, because the
 * element is only valid until its JsonDocument is disposed. Free text is cut to UTF-8 byte limits
 * by ClipUtf8.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Ebook.Reader;

/// <summary>指定电子书文件的阅读与批注能力。</summary>
public class BookReaderService
{
    /// <summary>
    /// Every request in the class goes to this single address; only the op or section value tells
    /// the operations apart.
    /// </summary>
    public const string EndpointUrl = "https://webapi.115.com/multimedia/book_reader";

    private readonly ApiClient _client;

    public BookReaderService(ApiClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
    }

    public virtual async Task<ReaderInitData> InitReaderAsync(string pickCode, string? shareId = null, CancellationToken ct = default)
    {
        var query = Base(pickCode, shareId);
        // The GET with section "all" is the response that gets decoded into ReaderInitData.
        query["section"] = "all";
        using var data = await GetAsync(query, ct).ConfigureAwait(false);
        return ReaderInitData.Decode(data.Value);
    }

    public virtual async Task<ReadingProgress> SaveProgressAsync(string pickCode, string? shareId, BookLocator locator,
        long chapterIndex, string chapterTitle, int? pageNo, double progress, double chapterProgress,
        ReadingMode readingMode, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(locator);
        ArgumentNullException.ThrowIfNull(chapterTitle);
        var f = Base(pickCode, shareId);
        f["op"] = "save_progress";
        f["locator"] = locator.ToJsonString();
        // Clamps to the unsigned 32-bit range before formatting, so -5 is sent as "0" and
        // 5_000_000_000 as "4294967295".
        f["chapter_index"] = Math.Max(0, Math.Min(chapterIndex, uint.MaxValue)).ToString(CultureInfo.InvariantCulture);
        f["chapter_title"] = ClipUtf8(chapterTitle, 255);
        // page_no is sent only when a value is given, and negative values become 0.
        if (pageNo is { } pn) f["page_no"] = Math.Max(0, pn).ToString(CultureInfo.InvariantCulture);
        // ProgressString clamps to 0–100 and treats NaN or infinity as 0, so 150 is sent as
        // "100.000" and 12.34567 as "12.346".
        f["progress"] = ProgressString(progress);
        f["chapter_progress"] = ProgressString(chapterProgress);
        f["reading_mode"] = readingMode.RawValue();
        using var data = await PostAsync(f, ct).ConfigureAwait(false);
        return ReadingProgress.Decode(data.Value);
    }

    public virtual async Task<BookAnnotation> SaveAnnotationAsync(string pickCode, string? shareId, string? annotationId,
        AnnotationType type, BookLocator locator, long chapterIndex, string chapterTitle, int? pageNo = null,
        string excerpt = "", HighlightStyle? style = null, HighlightColor? color = null, string? content = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(locator);
        ArgumentNullException.ThrowIfNull(chapterTitle);
        ArgumentNullException.ThrowIfNull(excerpt);
        var f = Base(pickCode, shareId);
        f["op"] = "save_annotation";
        f["type"] = type.RawValue();
        f["locator"] = locator.ToJsonString();
        f["chapter_index"] = Math.Max(0, Math.Min(chapterIndex, uint.MaxValue)).ToString(CultureInfo.InvariantCulture);
        f["chapter_title"] = ClipUtf8(chapterTitle, 255);
        // An empty id is treated like null, and the annotation_id field is then left out.
        if (!string.IsNullOrEmpty(annotationId)) f["annotation_id"] = annotationId;
        if (pageNo is { } pn) f["page_no"] = Math.Max(0, pn).ToString(CultureInfo.InvariantCulture);
        // An empty excerpt is omitted rather than sent as an empty value; a longer one is cut at
        // 10,000 UTF-8 bytes.
        if (excerpt.Length > 0) f["excerpt"] = ClipUtf8(excerpt, 10_000);
        if (style is { } st) f["style"] = st.RawValue();
        if (color is { } cl) f["color"] = cl.RawValue();
        // Unlike excerpt, content is sent whenever it is non-null, so an empty string still
        // reaches the server as an empty field.
        if (content != null) f["content"] = ClipUtf8(content, 100_000);
        using var data = await PostAsync(f, ct).ConfigureAwait(false);
        return BookAnnotation.Decode(data.Value);
    }

    public virtual async Task DeleteAnnotationAsync(string pickCode, string? shareId, string? annotationId,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(annotationId);
        var f = Base(pickCode, shareId);
        f["op"] = "delete_annotation";
        f["annotation_id"] = annotationId;
        // The response is unwrapped only so that a server-reported failure throws; its data is
        // disposed unread.
        using var data = await PostAsync(f, ct).ConfigureAwait(false);
    }

    public virtual async Task<AnnotationPage> AnnotationsAsync(string pickCode, string? shareId = null,
        AnnotationType? type = null, string? keyword = null, string? cursor = null, int limit = 100,
        CancellationToken ct = default)
    {
        var q = Base(pickCode, shareId);
        q["section"] = "annotation";
        if (type is { } t) q["type"] = t.RawValue();
        if (!string.IsNullOrEmpty(keyword)) q["keyword"] = ClipUtf8(keyword!, 255);
        if (!string.IsNullOrEmpty(cursor)) q["cursor"] = cursor!;
        // limit is clamped to 1..100, so 0 is sent as "1" and 500 as "100".
        q["limit"] = Math.Max(1, Math.Min(limit, 100)).ToString(CultureInfo.InvariantCulture);
        using var data = await GetAsync(q, ct).ConfigureAwait(false);
        return AnnotationPage.Decode(data.Value);
    }

    public virtual async Task<IReadOnlyList<PositionResult>> PositionAnnotationsAsync(string pickCode, string? shareId,
        IReadOnlyList<PositionQuery> positions, int limit = 100, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(positions);
        // An empty list returns at once without a request.
        if (positions.Count == 0) return Array.Empty<PositionResult>();
        var q = Base(pickCode, shareId);
        q["section"] = "position";
        // Only the first two queries are serialized; any further entries are not sent.
        q["positions"] = PositionsJson(positions.Take(2).ToList());
        q["limit"] = Math.Max(1, Math.Min(limit, 100)).ToString(CultureInfo.InvariantCulture);
        using var data = await GetAsync(q, ct).ConfigureAwait(false);
        var results = new List<PositionResult>();
        // A missing or non-array "positions" field yields an empty result list rather than an
        // error.
        if (BookReaderException.Field(data.Value, "positions") is { ValueKind: JsonValueKind.Array } arr)
        {
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                BookAnnotation? bm = null;
                // A bookmark that fails to decode becomes null, so one bad bookmark does not fail
                // the whole lookup.
                if (BookReaderException.Field(item, "bookmark") is { ValueKind: JsonValueKind.Object } b)
                    try { bm = BookAnnotation.Decode(b); } catch (BookReaderException) { bm = null; }
                results.Add(new PositionResult(bm, AnnotationPage.Decode(BookReaderException.Field(item, "annotations"))));
            }
        }
        return results;
    }

    public virtual async Task<NoteDetail> NoteDetailAsync(string pickCode, string? shareId, string annotationId,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(annotationId);
        var q = Base(pickCode, shareId);
        q["section"] = "note_detail";
        q["annotation_id"] = annotationId;
        using var data = await GetAsync(q, ct).ConfigureAwait(false);
        // The annotation and its content are both read from the same data object; missing content
        // becomes an empty string.
        return new NoteDetail(BookAnnotation.Decode(data.Value),
            BookReaderException.StringField(data.Value, "content") ?? string.Empty);
    }

    public virtual async Task<IReadOnlyList<SearchHistoryEntry>> SaveSearchHistoryAsync(string pickCode, string? shareId,
        string keyword, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(keyword);
        var trimmed = keyword.Trim();
        // A keyword that is empty after trimming returns an empty list and sends nothing.
        if (trimmed.Length == 0) return Array.Empty<SearchHistoryEntry>();
        var f = Base(pickCode, shareId);
        f["op"] = "save_search_history";
        f["keyword"] = ClipUtf8(trimmed, 255);
        // Uses the root-level unwrap because the history entries sit in a "data" array, and
        // UnwrapObject would replace a non-object "data" with an empty object.
        using var data = await PostRootAsync(f, ct).ConfigureAwait(false);
        var result = new List<SearchHistoryEntry>();
        if (BookReaderException.Field(data.Value, "data") is { ValueKind: JsonValueKind.Array } arr)
            foreach (var item in arr.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Object) result.Add(SearchHistoryEntry.Decode(item));
        return result;
    }

    public virtual async Task DeleteSearchHistoryAsync(string pickCode, string? shareId, string historyId,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(historyId);
        var f = Base(pickCode, shareId);
        f["op"] = "delete_search_history";
        f["history_id"] = historyId;
        using var data = await PostAsync(f, ct).ConfigureAwait(false);
    }

    public virtual async Task ClearSearchHistoryAsync(string pickCode, string? shareId = null, CancellationToken ct = default)
    {
        var f = Base(pickCode, shareId);
        f["op"] = "clear_search_history";
        using var data = await PostAsync(f, ct).ConfigureAwait(false);
    }

    private static Dictionary<string, string> Base(string pickCode, string? shareId)
    {
        ArgumentNullException.ThrowIfNull(pickCode);
        // Every request carries pick_code; the dictionary is ordinal so key lookups are
        // case-sensitive.
        var d = new Dictionary<string, string>(StringComparer.Ordinal) { ["pick_code"] = pickCode };
        // share_id is sent only when it is non-empty and not "0".
        if (!string.IsNullOrEmpty(shareId) && shareId != "0") d["share_id"] = shareId;
        return d;
    }

    private async Task<JsonOwner> GetAsync(Dictionary<string, string> query, CancellationToken ct)
        => UnwrapObject(await _client.RawAsync(Endpoint.Get(EndpointUrl, query), ct).ConfigureAwait(false));

    private async Task<JsonOwner> PostAsync(Dictionary<string, string> form, CancellationToken ct)
        => UnwrapObject(await _client.RawAsync(Endpoint.Post(EndpointUrl, form: form), ct).ConfigureAwait(false));

    private async Task<JsonOwner> PostRootAsync(Dictionary<string, string> form, CancellationToken ct)
        => UnwrapRoot(await _client.RawAsync(Endpoint.Post(EndpointUrl, form: form), ct).ConfigureAwait(false));

    /// <summary>
    /// Both a parse error and a non-object root raise the same decode error. On each failure path
    /// the document is disposed before throwing; on success, ownership passes to the returned
    /// JsonOwner.
    /// </summary>
    internal static JsonOwner UnwrapRoot(byte[] raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(raw);
        }
        catch (JsonException)
        {
            throw BookReaderException.Decode("响应不是 JSON 对象");
        }

        if (doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            doc.Dispose();
            throw BookReaderException.Decode("响应不是 JSON 对象");
        }

        // BookReaderException.Parse inspects the root and returns an exception when the body
        // reports a failure, or null otherwise.
        var failure = BookReaderException.Parse(doc.RootElement);
        if (failure != null)
        {
            doc.Dispose();
            throw failure;
        }

        return new JsonOwner(doc, doc.RootElement);
    }

    /// <summary>
    /// When "data" is an object, the same document is reused with a narrowed element, and only the
    /// returned owner must be disposed.
    /// </summary>
    internal static JsonOwner UnwrapObject(byte[] raw)
    {
        var root = UnwrapRoot(raw);
        var data = BookReaderException.Field(root.Value, "data");
        if (data is { ValueKind: JsonValueKind.Object })
        {
            return root.With(data.Value);
        }

        // A missing or non-object "data" (for example an array) disposes the parsed reply and
        // returns a fresh "{}", so decoders still see an object and the caller still has something
        // to dispose.
        root.Dispose();
        return JsonOwner.EmptyObject();
    }

    /// <summary>
    /// 把阅读进度限制在 0 … 100，并格式化为三位小数。
    /// </summary>
    public static string ProgressString(double value)
        => Math.Min(100, Math.Max(0, double.IsFinite(value) ? value : 0)).ToString("F3", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the positions JSON by string concatenation. A query with neither locator throws
    /// Malformed, and an array over 20,000 UTF-8 bytes throws PayloadTooLarge.
    /// </summary>
    public static string PositionsJson(IReadOnlyList<PositionQuery> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);
        var items = new List<string>(positions.Count);
        foreach (var p in positions)
        {
            var fields = new List<string> { "\"cursor\":\"" + (p.Cursor ?? string.Empty) + "\"" };
            if (p.PageLocator != null) fields.Add("\"page_locator\":" + p.PageLocator.ToJsonString());
            if (p.RangeLocator != null) fields.Add("\"range_locator\":" + p.RangeLocator.ToJsonString());
            // A count of one means only the cursor entry is present.
            if (fields.Count <= 1) throw LocatorException.Malformed("position 至少需要 page_locator 或 range_locator");
            // Sorting the "key":value strings ordinally always yields cursor, page_locator,
            // range_locator, because the keys differ at their first letter.
            fields.Sort(StringComparer.Ordinal);
            items.Add("{" + string.Join(",", fields) + "}");
        }
        var result = "[" + string.Join(",", items) + "]";
        if (Encoding.UTF8.GetByteCount(result) > 20_000) throw LocatorException.PayloadTooLarge();
        return result;
    }

    /// <summary>
    /// Returns s unchanged when it fits. Otherwise it appends whole text elements while the byte
    /// total stays within maxBytes, so a multi-byte character or combining sequence is never split.
    /// Example: "ab中" with maxBytes 4: a gives 1 byte, b gives 2, and 中 needs 3 more (total 5 &gt;
    /// 4), so the result is "ab".
    /// </summary>
    internal static string ClipUtf8(string s, int maxBytes)
    {
        ArgumentNullException.ThrowIfNull(s);
        if (Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;
        var sb = new StringBuilder();
        var used = 0;
        for (var i = 0; i < s.Length;)
        {
            var len = StringInfo.GetNextTextElementLength(s.AsSpan(i));
            var count = Encoding.UTF8.GetByteCount(s.AsSpan(i, len));
            // Stops at the first element that does not fit; shorter elements after it are not
            // tried.
            if (used + count > maxBytes) break;
            sb.Append(s.AsSpan(i, len));
            used += count;
            i += len;
        }
        return sb.ToString();
    }

    /// <summary>
    /// One position to look up: at least one locator must be set for PositionsJson to accept it,
    /// and a null cursor is written as an empty string.
    /// </summary>
    public sealed record PositionQuery(BookLocator? PageLocator, BookLocator? RangeLocator, string? Cursor = null);

    /// <summary>由 <see cref="JsonDocument"/> 支撑单次请求的 data 元素；调用方必须释放。</summary>
    internal readonly struct JsonOwner : IDisposable
    {
        /// <summary>
        /// Copies made by With share this document, so disposing any one copy invalidates the Value
        /// of all of them.
        /// </summary>
        private readonly JsonDocument _document;

        internal JsonOwner(JsonDocument document, JsonElement value)
        {
            _document = document;
            Value = value;
        }

        internal JsonElement Value { get; }

        internal JsonOwner With(JsonElement value) => new(_document, value);

        internal static JsonOwner EmptyObject()
        {
            // Each call parses its own "{}" so that the caller's Dispose never affects another
            // caller's document.
            var document = JsonDocument.Parse("{}");
            return new JsonOwner(document, document.RootElement);
        }

        public void Dispose() => _document.Dispose();
    }
}
