/*
 * Turns a reader API response body into a typed failure, or into null when the body reports
 * success. The failure carries its kind, errno, verification address, appeal handles, label and
 * parse detail. Parse checks the code field for verification first, then state and errno, builds a
 * readable message from the built-in errno table or the body's own error text, and picks one of
 * four factory methods. IsAssetOnly then sorts failures into those that block reading and those
 * that only affect preview assets. BookFileInfo.Decode also uses the lenient JSON helpers at the
 * end of the class.
 */
namespace Zalbelor.Net.Ebook.Reader;

using System.Globalization;
using System.Text.Json;

/// <summary>
/// 阅读器接口给出的业务失败。
/// </summary>
public sealed class BookReaderException : Exception
{
    private BookReaderException(
        BookReaderErrorKind kind,
        string message,
        int errno,
        string verifyUrl,
        IReadOnlyList<string> appealIds,
        string? label,
        string? detail) : base(message)
    {
        Kind = kind;
        Errno = errno;
        VerifyUrl = verifyUrl;
        AppealIds = appealIds;
        Label = label;
        Detail = detail;
    }

    /// <summary>失败归类。</summary>
    public BookReaderErrorKind Kind { get; }

    /// <summary>API 给出的 errno；解析失败为 0。</summary>
    public int Errno { get; }

    /// <summary>验证地址；可能为空。</summary>
    public string VerifyUrl { get; }

    /// <summary>申诉句柄。</summary>
    public IReadOnlyList<string> AppealIds { get; }

    public string? Label { get; }

    public string? Detail { get; }

    /// <summary>
    /// Api keeps the caller's errno, but the other factories fix their own: 911 for verification,
    /// 2003 for appeals and 0 for decode failures. Errno alone therefore identifies each case.
    /// </summary>
    public static BookReaderException Api(int errno, string message) =>
        new(BookReaderErrorKind.Api, message, errno, string.Empty, NoAppealIds, null, null);

    public static BookReaderException VerifyRequired(string? url) =>
        new(BookReaderErrorKind.VerifyRequired, "账号存在异常，需要完成验证后才能继续",
            911, url ?? string.Empty, NoAppealIds, null, null);

    public static BookReaderException Appealable(string message,
        IReadOnlyList<string> appealIds, string? label) =>
        new(BookReaderErrorKind.Appealable, message, 2003,
            string.Empty, appealIds ?? NoAppealIds, label, null);

    public static BookReaderException Decode(string detail) =>
        new(BookReaderErrorKind.Decode, "阅读器数据解析失败", 0, string.Empty,
            NoAppealIds, null, detail);

    /// <summary>错误是否只影响预览资源而不影响阅读。</summary>
    public bool IsAssetOnly => Kind switch
    {
        BookReaderErrorKind.VerifyRequired => false,
        BookReaderErrorKind.Api => !BlocksReading.Contains(Errno),
        BookReaderErrorKind.Appealable => false,
        BookReaderErrorKind.Decode => true,
        _ => true,
    };

    /// <summary>
    /// 判定响应体是否为失败，并产出等价异常：<c>null</c> 表示成功。
    /// 未识别的 errno 保留原始 message 透传。
    /// </summary>
    public static BookReaderException? Parse(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        JsonDocument doc;
        // Malformed JSON comes back as a Decode failure rather than an exception, so callers get
        // one result type for every bad body.
        try { doc = JsonDocument.Parse(data); }
        catch (JsonException) { return Decode("不是 JSON 对象"); }
        // The document is disposed before the method returns. The inner Parse copies everything it
        // keeps into strings and lists, so the result holds no JsonElement.
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return Decode("不是 JSON 对象");
            }
            return Parse(doc.RootElement);
        }
    }

    public static BookReaderException? Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) { return Decode("不是 JSON 对象"); }
        // Verification is checked before state and errno, so a body with code 911 is
        // VerifyRequired whatever its other fields say. The string "911" also matches, because
        // IntOf parses numeric strings.
        if (IntOf(Field(root, "code")) == 911)
        {
            string? url = Field(root, "data") is { } ev && ev.ValueKind == JsonValueKind.Object
                ? StringField(ev, "url")
                : null;
            return VerifyRequired(url ?? string.Empty);
        }
        // A missing state counts as success and a missing errno as 0, and both must hold for null.
        // {"state":false} alone yields Api(0, message), and {"errno":70005} alone yields
        // Api(70005) with the built-in text.
        bool success = BoolOf(Field(root, "state")) ?? true;
        int errno = (int)(IntOf(Field(root, "errno")) ?? IntOf(Field(root, "errNo")) ?? 0);
        if (success && errno == 0) { return null; }

        // The body's own text is looked up in the order error, error_msg, message. MessageForErrno
        // uses it only when the errno has no built-in text.
        string fallback = StringField(root, "error")
            ?? StringField(root, "error_msg")
            ?? StringField(root, "message")
            ?? string.Empty;
        string message = MessageForErrno(errno, fallback);

        if (errno == 2003)
        {
            JsonElement? data = Field(root, "data");
            var ids = new List<string>();
            // Handles are kept only when data is an object holding an array, and non-string items
            // are skipped. ["a", 7] gives ["a"], and a missing array gives an empty list.
            if (data is { ValueKind: JsonValueKind.Object } d
                && d.TryGetProperty("appeal_unique_ids", out JsonElement arr)
                && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in arr.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String) { ids.Add(item.GetString()!); }
                }
            }
            string? label = data is { ValueKind: JsonValueKind.Object } od
                ? StringField(od, "label") : null;
            return Appealable(message, ids, label);
        }
        return Api(errno, message);
    }

    /// <summary>errno 对应的用户可读词。</summary>
    public static string MessageForErrno(int errno, string fallback) =>
        KnownMessage(errno) ?? (string.IsNullOrEmpty(fallback) ? "阅读器服务异常，请稍后重试" : fallback);

    /// <summary>
    /// One shared empty array goes to every exception without appeal handles. Appealable also falls
    /// back to it when given a null list.
    /// </summary>
    private static readonly string[] NoAppealIds = Array.Empty<string>();

    // 仅内置条目命中。
    private static string? KnownMessage(int errno) => errno switch
    {
        70005 => "文件不存在或已删除",
        4500014 => "家庭共享不存在",
        4500018 => "当前成员无对应权限",
        4500028 => "文件不在共享目录内",
        710101 => "暂不支持此文件来源",
        710102 => "暂不支持此电子书格式或操作",
        710103 => "阅读位置无效",
        710104 => "标注内容无效",
        710105 => "记事内容不能为空",
        710106 => "操作繁忙，请稍后重试",
        710107 => "阅读器服务异常，请稍后重试",
        710108 => "标注不存在或已被删除",
        710109 => "标注范围过大，请缩小选区",
        990002 => "参数错误",
        990010 => "账号存在异常，此功能已被停用",
        2002 => "文件含违规内容，不支持预览",
        2003 => "文件含违规内容，可提交申诉",
        2005 => "预览功能维护中，请稍后重试",
        2007 => "文件正在处理中，请稍后重试",
        2008 => "文件状态异常，不支持预览",
        _ => null,
    };

    /// <summary>会阻断阅读的 errno。</summary>
    private static readonly HashSet<int> BlocksReading =
    [
        70005,
        2002,
        2003,
        2005,
        2007,
        2008,
        990010,
        4500014,
        4500018,
        4500028,
    ];

    /// <summary>
    /// Returns null both when obj is not an object and when the key is absent, so lookups on a
    /// non-object never throw.
    /// </summary>
    internal static JsonElement? Field(JsonElement obj, string key) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out JsonElement v)
            ? v : null;

    internal static string? StringField(JsonElement obj, string key) =>
        Field(obj, key) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    /// <summary>取数字形态的整数；数字/字符串均支持。</summary>
    internal static long? IntOf(JsonElement? any)
    {
        // A number that does not fit Int64 is read as a double and truncated toward zero, so 3.7
        // gives 3. true and false become 1 and 0. Strings are parsed as invariant integers, so "
        // 42 " gives 42 and "4.2" gives null.
        if (any is not { } v) { return null; }
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.TryGetInt64(out long l) ? l :
                (v.TryGetDouble(out double d) ? (long)d : null),
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            JsonValueKind.String => long.TryParse(v.GetString(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out long l2) ? l2 : null,
            _ => null,
        };
    }

    internal static bool? BoolOf(JsonElement? any)
    {
        // Nonzero numbers are true. Among strings only "1" and "true" in any case are true, so
        // "0", "yes" and "" are false. Objects, arrays and JSON null give null.
        if (any is not { } v) { return null; }
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => IntOf(v) is { } n ? n != 0 : false,
            JsonValueKind.String => (v.GetString() ?? string.Empty) is var s
                && (s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)),
            _ => null,
        };
    }
}
