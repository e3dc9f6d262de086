/*
 * Builds the encrypted request bodies for the upload-init and download-address calls, and decodes
 * the encrypted download responses. A download request puts its pick codes into a small JSON
 * object and encrypts it with the M115 codec under a fresh random key. The result goes into a form
 * field named data, and the form may then be wrapped with EC115 for the user. The caller must keep
 * that key and pass it to the decode methods, because the inner response payload is decrypted with
 * the same key. Responses are unwrapped in reverse order: optional EC115 decode, outer JSON, M115
 * decrypt of the outer data string, then inner JSON.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Crypto;

/// <summary>
/// 请求体加密 / 响应体解密逻辑。
/// </summary>
public static class TransportCipher
{
    /// <summary>
    /// Form-encodes the fields and always wraps them with EC115. There is no M115 layer here, so no
    /// key comes back; the token produced by the encoder travels with the body.
    /// </summary>
    public static TransportBody BuildInituploadBody(
        IEc115Codec ec115,
        long userId,
        IReadOnlyDictionary<string, string> form)
    {
        var innerBody = FormEncoder.Encode(form);
        var encoded = ec115.Encode(userId, innerBody);
        return new TransportBody(encoded.Body, encoded.KecToken);
    }

    /// <summary>
    /// pickCode 用 M115 加密后放入 form <c>data</c>；启用 EC115 且 userId &gt; 0 时外层再用 EC115 包裹。
    /// 调用方需自行保留返回的 <paramref name="key1"/>，用于解密服务端响应。
    /// </summary>
    public static TransportBody BuildDownloadBody(
        IM115Codec m115,
        IEc115Codec? ec115,
        bool ec115Enabled,
        long userId,
        string pickCode,
        out byte[] key1)
        => BuildDownloadBody(m115, ec115, ec115Enabled, userId, new[] { pickCode }, out key1);

    /// <summary>批量下载请求体：<c>pickcode</c> 为逗号拼接；多对象时 JSON 含 <c>dl:0</c>，单对象不含。</summary>
    public static TransportBody BuildDownloadBody(
        IM115Codec m115,
        IEc115Codec? ec115,
        bool ec115Enabled,
        long userId,
        IReadOnlyList<string> pickCodes,
        out byte[] key1)
    {
        ArgumentNullException.ThrowIfNull(pickCodes);
        // An empty list is rejected before any key is made.
        ArgumentOutOfRangeException.ThrowIfZero(pickCodes.Count);
        // Codes are joined as they stand. For example, ["a","b"] gives "a,b" and sets multi to
        // true, so the JSON is {"pickcode":"a,b","dl":0}.
        var joined = string.Join(',', pickCodes);
        var multi = pickCodes.Count > 1;
        // The key is the UTF-8 bytes of an uppercase hyphenated GUID, which is 36 bytes, and a new
        // one is made on every call.
        key1 = Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("D").ToUpperInvariant());
        var jsonBytes = Encoding.UTF8.GetBytes(multi
            ? $$"""{"pickcode":"{{joined}}","dl":0}"""
            : $$"""{"pickcode":"{{joined}}"}""");
        var encrypted = m115.Encode(jsonBytes, key1);
        var data = Encoding.UTF8.GetString(encrypted);
        // EC115 wrapping needs a codec, the enabled flag and a positive user id. In any other case
        // the same form body is sent with a null token.
        if (ec115 is not null && ec115Enabled && userId > 0)
        {
            var inner = FormEncoder.Encode(new Dictionary<string, string> { ["data"] = data });
            var encoded = ec115.Encode(userId, inner);
            return new TransportBody(encoded.Body, encoded.KecToken);
        }

        return new TransportBody(FormEncoder.Encode(new Dictionary<string, string> { ["data"] = data }), null);
    }

    /// <summary>
    /// 解密下载响应；<paramref name="key1"/> 为 <c>BuildDownloadBody</c> 输出。
    /// </summary>
    public static DownloadAddress DecodeDownloadResponse(
        IEc115Codec ec115,
        bool ec115Enabled,
        IM115Codec m115,
        byte[] raw,
        byte[] key1)
    {
        Inner inner = DecodeDownloadInner(ec115, ec115Enabled, m115, raw, key1);

        // Success needs state true and a file_url that parses as an absolute URI. A missing
        // msg_code is reported as 0.
        if (!inner.State || string.IsNullOrEmpty(inner.FileUrl) || !Uri.TryCreate(inner.FileUrl, UriKind.Absolute, out _))
        {
            throw ApiException.FromCode(inner.MsgCode ?? 0, inner.Msg ?? "获取下载地址失败");
        }

        return new DownloadAddress(
            inner.FileName ?? "",
            DecodeFlexibleLong(inner.FileSize),
            inner.FileUrl!,
            inner.Sha1 ?? inner.FileSha1 ?? inner.Sha);
    }

    /// <summary>
    /// 批量下载响应：遍历多下载对象；
    /// 单对象时退化为 <see cref="DownloadBatchOutcome.IsBatchResponse"/> 为 <c>false</c>。
    /// </summary>
    public static DownloadBatchOutcome DecodeDownloadResponseBatch(
        IEc115Codec ec115,
        bool ec115Enabled,
        IM115Codec m115,
        byte[] raw,
        byte[] key1)
    {
        var inner = DecodeDownloadInner(ec115, ec115Enabled, m115, raw, key1);
        if (!inner.State)
        {
            throw ApiException.FromCode(inner.MsgCode ?? 0, inner.Msg ?? "获取下载地址失败");
        }

        var addresses = new Dictionary<string, DownloadAddress>(StringComparer.Ordinal);
        var errors = new Dictionary<string, ApiException>(StringComparer.Ordinal);

        // A non-empty data map in the inner JSON marks a batch reply, and each map key names one
        // row.
        if (inner.Data is { Count: > 0 } dataMap)
        {
            foreach (var (rowKey, v) in dataMap)
            {
                // When an entry has no state, success is taken from whether file_url is present.
                // The URL must still be a non-empty absolute URI. So {"state":true} with no URL is
                // recorded as an error.
                if (!(v.State ?? v.FileUrl is not null) || string.IsNullOrEmpty(v.FileUrl) || !Uri.TryCreate(v.FileUrl, UriKind.Absolute, out _))
                {
                    // Row failures are collected instead of thrown, so one bad row does not
                    // discard the other rows.
                    errors[rowKey] = ApiException.FromCode(v.MsgCode ?? 0, v.Msg ?? "获取下载地址失败");
                    continue;
                }

                addresses[rowKey] = new DownloadAddress(
                    v.FileName ?? "",
                    DecodeFlexibleLong(v.FileSize),
                    v.FileUrl!,
                    v.Sha1 ?? v.FileSha1 ?? v.Sha);
            }

            return new DownloadBatchOutcome(addresses, errors, IsBatchResponse: true);
        }

        if (!string.IsNullOrEmpty(inner.FileUrl) && Uri.TryCreate(inner.FileUrl, UriKind.Absolute, out _))
        {
            // A single-object reply is stored under the empty-string key.
            addresses[string.Empty] = new DownloadAddress(
                inner.FileName ?? "",
                DecodeFlexibleLong(inner.FileSize),
                inner.FileUrl!,
                inner.Sha1 ?? inner.FileSha1 ?? inner.Sha);
            return new DownloadBatchOutcome(addresses, errors, IsBatchResponse: false);
        }

        throw ApiException.FromCode(inner.MsgCode ?? 0, inner.Msg ?? "获取下载地址失败");
    }

    private static Inner DecodeDownloadInner(
        IEc115Codec ec115,
        bool ec115Enabled,
        IM115Codec m115,
        byte[] raw,
        byte[] key1)
    {
        var outerBytes = raw;
        // Decoding is not tied to the user id. If EC115 decoding throws, the raw bytes are parsed
        // as they are.
        if (ec115 is not null && ec115Enabled)
        {
            try
            {
                outerBytes = ec115.Decode(raw);
            }
            catch
            {
                outerBytes = raw;
            }
        }

        Outer outer;
        try
        {
            outer = JsonSerializer.Deserialize<Outer>(outerBytes) ?? throw new JsonException("outer json is null");
        }
        catch (JsonException ex)
        {
            // Only JSON errors are turned into decoding errors, carrying the full exception text.
            throw ApiException.Decoding(ex.ToString());
        }

        if (!outer.State || outer.Data is null)
        {
            throw ApiException.FromCode(outer.MsgCode ?? 0, outer.Msg ?? "获取下载地址失败");
        }

        // The outer data string is turned back into UTF-8 bytes and decrypted with the key1 made
        // by BuildDownloadBody.
        var innerPlain = m115.Decode(Encoding.UTF8.GetBytes(outer.Data), key1);
        try
        {
            return JsonSerializer.Deserialize<Inner>(innerPlain) ?? throw new JsonException("inner json is null");
        }
        catch (JsonException ex)
        {
            throw ApiException.Decoding(ex.ToString());
        }
    }

    /// <summary>
    /// 服务端偶尔返回字符串数字而非 JSON number。
    /// 未识别形态按 0 兜底，不中断下载。
    /// </summary>
    private static long DecodeFlexibleLong(JsonElement? element)
    {
        // A missing file_size gives 0.
        if (element is not JsonElement el) return 0;
        switch (el.ValueKind)
        {
            case JsonValueKind.Number:
                // Non-integer numbers are truncated through double, so 1.5e3 becomes 1500.
                return el.TryGetInt64(out var n) ? n : (long)el.GetDouble();
            case JsonValueKind.String:
                // "2048" becomes 2048 and "12.9" becomes 12. Leading whitespace is not allowed, so
                // " 5" or any unparseable text gives 0.
                return double.TryParse(
                    el.GetString(),
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                    CultureInfo.InvariantCulture,
                    out var d)
                    ? (long)d
                    : 0;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Outer envelope; data holds the M115-encrypted inner payload as text.
    /// </summary>
    private sealed record Outer(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("data")] string? Data,
        [property: JsonPropertyName("msg")] string? Msg,
        [property: JsonPropertyName("msg_code")] int? MsgCode);

    /// <summary>
    /// Holds both the single-object fields and an optional per-row map. Data defaults to null when
    /// the map is absent.
    /// </summary>
    private sealed record Inner(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("msg")] string? Msg,
        [property: JsonPropertyName("msg_code")] int? MsgCode,
        [property: JsonPropertyName("file_name")] string? FileName,
        [property: JsonPropertyName("file_size")] JsonElement? FileSize,
        [property: JsonPropertyName("file_url")] string? FileUrl,
        [property: JsonPropertyName("sha1")] string? Sha1,
        [property: JsonPropertyName("file_sha1")] string? FileSha1,
        [property: JsonPropertyName("sha")] string? Sha,
        [property: JsonPropertyName("data")] Dictionary<string, Entry>? Data = null);

    /// <summary>
    /// State is nullable so that an absent state can be told apart from false.
    /// </summary>
    private sealed record Entry(
        [property: JsonPropertyName("state")] bool? State,
        [property: JsonPropertyName("msg")] string? Msg,
        [property: JsonPropertyName("msg_code")] int? MsgCode,
        [property: JsonPropertyName("file_name")] string? FileName,
        [property: JsonPropertyName("file_size")] JsonElement? FileSize,
        [property: JsonPropertyName("file_url")] string? FileUrl,
        [property: JsonPropertyName("sha1")] string? Sha1,
        [property: JsonPropertyName("file_sha1")] string? FileSha1,
        [property: JsonPropertyName("sha")] string? Sha);
}
