/*
 * Holds a minimal reading position (format, scope, kind and optional offset, block, start, end)
 * and converts it to and from a compact JSON payload. The Point, Page and Range factories build
 * instances without checking them. ToJsonString runs Validate, then ValueFields derives the scope
 * field from the format and the position fields from the kind. Decode parses bytes and hands the
 * root to DecodeObject, which applies the same mapping through the shared ScopeFieldOf, requires
 * exact key sets at both levels, and runs the same Validate.
 */
namespace Zalbelor.Net.Ebook.Reader;

using System.Globalization;
using System.Text;
using System.Text.Json;
using Zalbelor.Net.Ebook;

/// <summary>
/// 跨重启最小位置锚点。本 locator 不承载 HTML、分页、区块宽高或任何阅读器重建方式。
/// </summary>
public sealed record BookLocator : IEquatable<BookLocator>
{
    /// <summary>Sample 窗口 region 长度的共享硬上限。</summary>
    public const int MaxRangeSpan = 1048576;

    /// <summary>序列化后 UTF-8 字节的共享上限。</summary>
    public const int MaxPayloadBytes = 4096;

    /// <summary>
    /// Compared as a set with SetEquals, so key order is irrelevant, but any missing or extra
    /// top-level key is rejected.
    /// </summary>
    private static readonly string[] RootKeys = ["version", "kind", "format", "value"];

    public LocatorFormat Format { get; }
    public LocatorScope Scope { get; }
    public LocatorKind Kind { get; }
    public int? Offset { get; }
    public int? Block { get; }
    public int? Start { get; }
    public int? End { get; }

    /// <summary>
    /// Stores values without checking them; an inconsistent locator can exist until ToJsonString or
    /// DecodeObject runs Validate on it.
    /// </summary>
    private BookLocator(LocatorFormat format, LocatorScope scope, LocatorKind kind,
        int? offset, int? block, int? start, int? end)
    {
        Format = format;
        Scope = scope;
        Kind = kind;
        Offset = offset;
        Block = block;
        Start = start;
        End = end;
    }

    // ---- 构造器 ----

    public static BookLocator Point(LocatorFormat format, LocatorScope scope, int offset)
        => new(format, scope, LocatorKind.Point,
            format == LocatorFormat.Cbz ? null : offset, null, null, null);

    /// <summary>
    /// The block argument must stay null for Pdf and Cbz and must be set for every other format,
    /// otherwise ToJsonString throws.
    /// </summary>
    public static BookLocator Page(LocatorFormat format, LocatorScope scope, int? block = null)
        => new(format, scope, LocatorKind.Page, null, block, null, null);

    /// <summary>
    /// Start and end are not ordered or bounded here; Validate later rejects start 10, end 10 as
    /// empty and start 0, end 1048577 as too large.
    /// </summary>
    public static BookLocator Range(LocatorFormat format, LocatorScope scope, int start, int end)
        => new(format, scope, LocatorKind.Range, null, null, start, end);

    // ---- 排序锚点 ----

    public int SourceAnchor => Offset ?? Block ?? Start ?? 0;

    // ---- 序列化（外层与值对象键均按字典序）----

    public string ToJsonString()
    {
        // Runs before ValueFields, so negative values and bad ranges are reported ahead of any
        // scope or field mismatch.
        Validate();
        var valueFields = ValueFields();
        // Dictionary order is not guaranteed, so keys are sorted ordinally; a range yields "end"
        // before "start". Values are already JSON literals and are inserted raw.
        var valueBody = string.Join(",", valueFields.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => $"\"{pair.Key}\":{pair.Value}"));
        // The outer keys are written in a fixed literal order that is already alphabetical:
        // format, kind, value, version.
        var json = $"{{\"format\":\"{Format.RawValue()}\",\"kind\":\"{Kind.RawValue()}\","
                   + $"\"value\":{{{valueBody}}},\"version\":1}}";
        // Counts UTF-8 bytes rather than characters, so an idref made of multibyte characters
        // reaches the limit sooner.
        if (Encoding.UTF8.GetByteCount(json) > MaxPayloadBytes) throw LocatorException.PayloadTooLarge();
        return json;
    }

    /// <summary>
    /// A null result means the format carries no scope field and must use the Whole scope; an enum
    /// value outside the listed cases throws.
    /// </summary>
    private static LocatorScopeKind? ScopeFieldOf(LocatorFormat format) => format switch
    {
        LocatorFormat.Epub => LocatorScopeKind.Spine,
        LocatorFormat.Txt or LocatorFormat.Fb2 => null,
        LocatorFormat.Mobi or LocatorFormat.Azw or LocatorFormat.Azw3 => LocatorScopeKind.Stream,
        LocatorFormat.Pdf => LocatorScopeKind.Page,
        LocatorFormat.Cbz => LocatorScopeKind.ImagePage,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, null),
    };

    private Dictionary<string, string> ValueFields()
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each branch first checks that Scope.Kind matches what the format demands. Pdf and Cbz
        // both write a "page" key but need different scope kinds.
        switch (ScopeFieldOf(Format))
        {
            case LocatorScopeKind.Spine:
                if (Scope.Kind != LocatorScopeKind.Spine)
                    throw LocatorException.FieldMismatch(Format.RawValue() + " 要求 scope 为 spine");
                fields["idref"] = JsonQuoted(Scope.Identifier);
                break;
            case LocatorScopeKind.Stream:
                if (Scope.Kind != LocatorScopeKind.Stream)
                    throw LocatorException.FieldMismatch(Format.RawValue() + " 要求 scope 为 stream");
                // Only these two identifiers are accepted, the same pair DecodeObject allows.
                if (Scope.Identifier is not ("mobi6" or "kf8"))
                    throw LocatorException.FieldMismatch("stream 只能是 mobi6 或 kf8");
                fields["stream"] = JsonQuoted(Scope.Identifier);
                break;
            case LocatorScopeKind.Page:
                if (Scope.Kind != LocatorScopeKind.Page)
                    throw LocatorException.FieldMismatch("pdf 要求 scope 为 page");
                fields["page"] = Scope.PageIndex.ToString(CultureInfo.InvariantCulture);
                break;
            case LocatorScopeKind.ImagePage:
                if (Scope.Kind != LocatorScopeKind.ImagePage)
                    throw LocatorException.FieldMismatch("cbz 要求 scope 为 imagePage");
                fields["page"] = Scope.PageIndex.ToString(CultureInfo.InvariantCulture);
                break;
            case null:
                if (Scope.Kind != LocatorScopeKind.Whole)
                    throw LocatorException.FieldMismatch(Format.RawValue() + " 要求 scope 为 whole");
                break;
            default:
                throw new InvalidOperationException("不可达：scopeField 分支已穷举");
        }

        switch (Kind)
        {
            case LocatorKind.Point:
                // A Cbz point is identified by its image page alone: no offset is written, offset
                // 0 is tolerated and any other value is rejected.
                if (Format != LocatorFormat.Cbz)
                {
                    if (Offset is null) throw LocatorException.Malformed("point 缺少 offset");
                    fields["offset"] = Offset.Value.ToString(CultureInfo.InvariantCulture);
                }
                else if (Offset is not null && Offset.Value != 0)
                {
                    throw LocatorException.FieldMismatch("cbz 的 point locator 不接受 offset");
                }

                break;
            case LocatorKind.Page:
                // Pdf and Cbz pages are identified only by the scope's page index, so a block is
                // written only for the other formats.
                if (Format is not (LocatorFormat.Pdf or LocatorFormat.Cbz))
                {
                    if (Block is null) throw LocatorException.Malformed("page 缺少 block");
                    fields["block"] = Block.Value.ToString(CultureInfo.InvariantCulture);
                }
                else if (Block is not null)
                {
                    throw LocatorException.FieldMismatch(Format.RawValue() + " 的 page locator 不接受 block");
                }

                break;
            case LocatorKind.Range:
                if (Format == LocatorFormat.Cbz) throw LocatorException.FieldMismatch("cbz 不支持 range locator");
                if (Start is null || End is null) throw LocatorException.Malformed("range 缺少 start/end");
                fields["start"] = Start.Value.ToString(CultureInfo.InvariantCulture);
                fields["end"] = End.Value.ToString(CultureInfo.InvariantCulture);
                break;
            default:
                throw new InvalidOperationException("不可达：kind 分支已穷举");
        }

        return fields;
    }

    private void Validate()
    {
        // Null fields are skipped; any present field below zero fails regardless of the locator's
        // kind.
        foreach (var value in new[] { Offset, Block, Start, End })
            if (value is not null && value.Value < 0) throw LocatorException.NegativeValue();
        switch (Scope.Kind)
        {
            // Only page-based scopes carry a PageIndex that needs the sign check.
            case LocatorScopeKind.Page or LocatorScopeKind.ImagePage:
                if (Scope.PageIndex < 0) throw LocatorException.NegativeValue();
                break;
        }

        if (Kind == LocatorKind.Range)
        {
            if (Start is null || End is null) throw LocatorException.Malformed("range 缺少 start/end");
            // A range must cover at least one unit. Both ends are already known to be
            // non-negative, so End minus Start cannot overflow.
            if (End.Value <= Start.Value) throw LocatorException.EmptyRange();
            if (End.Value - Start.Value > MaxRangeSpan) throw LocatorException.RangeTooLarge();
        }
    }

    /// <summary>JSON 字符串转义（其余控制字符按四位十六进制转义）。</summary>
    private static string JsonQuoted(string s)
    {
        var builder = new StringBuilder("\"");
        foreach (var ch in s)
            switch (ch)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (ch < ' ')
                        builder.Append(CultureInfo.InvariantCulture, $"\\u{(int)ch:x4}");
                    else
                        builder.Append(ch);
                    break;
            }

        return builder.Append('"').ToString();
    }

    // ---- 解码（失败即拒绝 + 字段集完全相等）----

    public static BookLocator Decode(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Converts the string to UTF-8 so both overloads share one parsing path.
        return Decode(Encoding.UTF8.GetBytes(json));
    }

    public static BookLocator Decode(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        JsonDocument document;
        try
        {
            // Parse failures are rethrown as LocatorException.Malformed, so callers only have to
            // handle locator errors.
            document = JsonDocument.Parse(data);
        }
        catch (JsonException)
        {
            throw LocatorException.Malformed("不是 JSON 对象");
        }

        // The root element is only usable while the document is alive, so DecodeObject finishes
        // inside this block. The locator it returns holds only ints, enums and the scope built
        // from them.
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw LocatorException.Malformed("不是 JSON 对象");
            return DecodeObject(document.RootElement);
        }
    }

    /// <summary>
    /// Public so that a locator object embedded in a larger JSON document can be decoded; the
    /// caller then owns that document's lifetime.
    /// </summary>
    public static BookLocator DecodeObject(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) throw LocatorException.Malformed("不是 JSON 对象");
        var rootKeys = new HashSet<string>(StringComparer.Ordinal);
        // Names are gathered into a set, so the check depends on which names appear, not on their
        // order.
        foreach (var prop in root.EnumerateObject()) rootKeys.Add(prop.Name);
        if (!rootKeys.SetEquals(RootKeys))
            throw LocatorException.FieldMismatch("外层字段必须恰好是 version/kind/format/value");

        // StrictInt returns null for strings, booleans and non-integral numbers, and each of those
        // fails this check.
        if (StrictInt(root.GetProperty("version")) is not 1)
            throw LocatorException.FieldMismatch("version 必须为 1");
        // A non-string format or an unknown raw value both end up null and share one error.
        var format = root.GetProperty("format").ValueKind == JsonValueKind.String
            ? LocatorFormatExtensions.FromRawValue(root.GetProperty("format").GetString())
            : null;
        if (format is null) throw LocatorException.FieldMismatch("format 非法");
        var kind = root.GetProperty("kind").ValueKind == JsonValueKind.String
            ? LocatorKindExtensions.FromRawValue(root.GetProperty("kind").GetString())
            : null;
        if (kind is null) throw LocatorException.FieldMismatch("kind 非法");
        var obj = root.GetProperty("value");
        if (obj.ValueKind != JsonValueKind.Object) throw LocatorException.FieldMismatch("value 不是对象");

        var expectedKeys = new HashSet<string>(StringComparer.Ordinal);

        LocatorScope scope;
        // Uses the same mapping as ValueFields, and expectedKeys collects every key that this
        // format and kind require.
        switch (ScopeFieldOf(format.Value))
        {
            case LocatorScopeKind.Spine:
                var idref = StringField(obj, "idref")
                            ?? throw LocatorException.FieldMismatch("缺少 idref");
                scope = LocatorScope.Spine(idref);
                expectedKeys.Add("idref");
                break;
            case LocatorScopeKind.Stream:
                // A missing or non-string stream yields null, which fails the pattern together
                // with unknown identifiers.
                var stream = StringField(obj, "stream");
                if (stream is not ("mobi6" or "kf8"))
                    throw LocatorException.FieldMismatch("stream 非法");
                scope = LocatorScope.Stream(stream);
                expectedKeys.Add("stream");
                break;
            case LocatorScopeKind.Page:
                // A negative page index passes here and is rejected later by Validate.
                var pageIndex = IntField(obj, "page")
                                ?? throw LocatorException.FieldMismatch("缺少 page");
                scope = LocatorScope.Page(pageIndex);
                expectedKeys.Add("page");
                break;
            case LocatorScopeKind.ImagePage:
                var imagePage = IntField(obj, "page")
                                ?? throw LocatorException.FieldMismatch("缺少 page");
                scope = LocatorScope.ImagePage(imagePage);
                expectedKeys.Add("page");
                break;
            case null:
                scope = LocatorScope.Whole;
                break;
            default:
                throw new InvalidOperationException("不可达：scopeField 分支已穷举");
        }

        int? offset = null, block = null, start = null, end = null;
        switch (kind.Value)
        {
            case LocatorKind.Point:
                // For Cbz no offset is read or expected, so an "offset" key in the value object
                // fails the key-set check below.
                if (format.Value != LocatorFormat.Cbz)
                {
                    var v = IntField(obj, "offset") ?? throw LocatorException.FieldMismatch("缺少 offset");
                    offset = v;
                    expectedKeys.Add("offset");
                }

                break;
            case LocatorKind.Page:
                if (format.Value is not (LocatorFormat.Pdf or LocatorFormat.Cbz))
                {
                    var v = IntField(obj, "block") ?? throw LocatorException.FieldMismatch("缺少 block");
                    block = v;
                    expectedKeys.Add("block");
                }

                break;
            case LocatorKind.Range:
                start = IntField(obj, "start") ?? throw LocatorException.FieldMismatch("缺少 start/end");
                end = IntField(obj, "end") ?? throw LocatorException.FieldMismatch("缺少 start/end");
                expectedKeys.Add("start");
                expectedKeys.Add("end");
                break;
            default:
                throw new InvalidOperationException("不可达：kind 分支已穷举");
        }

        var valueKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var prop in obj.EnumerateObject()) valueKeys.Add(prop.Name);
        // Requires an exact match. An epub point expects {idref, offset}; an extra "note" key
        // fails, and the message lists both sets sorted.
        if (!valueKeys.SetEquals(expectedKeys))
            throw LocatorException.FieldMismatch("value 字段集应为 [" + string.Join(", ",
                expectedKeys.Order(StringComparer.Ordinal)) + "] 实为 [" + string.Join(", ",
                valueKeys.Order(StringComparer.Ordinal)) + "]");

        var locator = new BookLocator(format.Value, scope, kind.Value, offset, block, start, end);
        // Applies the same sign and range rules as encoding, so any locator returned here has
        // passed Validate.
        locator.Validate();
        return locator;
    }

    /// <summary>
    /// Returns null both when the key is missing and when its value is not a string, so an idref of
    /// 123 is reported as missing.
    /// </summary>
    private static string? StringField(JsonElement obj, string key)
        => obj.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Missing keys and non-integer values both give null, and callers report either one as a
    /// missing field.
    /// </summary>
    private static int? IntField(JsonElement obj, string key)
        => obj.TryGetProperty(key, out var value) ? StrictInt(value) : null;

    /// <summary>严格整数：只接受能放入 int 的 Number；其余一律拒绝。</summary>
    private static int? StrictInt(JsonElement element)
        => element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value)
            ? value
            : null;
}
