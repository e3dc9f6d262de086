/*
 * Parses a JSON response body into a typed envelope. Parse checks that the bytes form a JSON
 * object, and ParseObject then reads state, code, message, data and error type from the root, each
 * by its own rule. Code, message and error type are searched under several alternative key names
 * in array order. Data is deserialized to T with the caller's options, and malformed data gives
 * default instead of an exception. Callers then use Result when they need success plus data, or
 * CheckState when only success matters; on a false state both throw through ApiException.FromCode.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Networking;

/// <summary>115 接口响应信封（<c>{ "state": ..., "code": ..., "message": ..., "data": ... }</c>）。</summary>
public sealed class ApiEnvelope<T>
{
    /// <summary>
    /// Each key array is tried in order and the first key that yields a usable value wins, so
    /// earlier names take precedence when a response carries several of them.
    /// </summary>
    private static readonly string[] CodeKeys = ["code", "errno", "errNo", "errcode", "errCode", "err_code"];
    private static readonly string[] MessageKeys = ["message", "error", "error_msg", "msg"];
    private static readonly string[] ErrorTypeKeys = ["errtype", "errType", "error_type"];

    public bool State { get; }
    public int Code { get; }
    public string? Message { get; }
    public T? Data { get; }
    public string? ErrorType { get; }

    private ApiEnvelope(bool state, int code, string? message, T? data, string? errorType)
    {
        State = state;
        Code = code;
        Message = message;
        Data = data;
        ErrorType = errorType;
    }

    /// <summary>解析信封，并按信封的 data 字段反序列化为 <typeparamref name="T"/>。</summary>
    public static ApiEnvelope<T> Parse(ReadOnlySpan<byte> json, JsonSerializerOptions? options = null)
    {
        JsonDocument document;
        try
        {
            // The span is copied to an array before parsing. A JsonException is rethrown as a
            // Decoding ApiException, so malformed JSON reaches callers as ApiException.
            document = JsonDocument.Parse(json.ToArray());
        }
        catch (JsonException ex)
        {
            throw ApiException.Decoding("响应不是合法 JSON：" + ex.Message);
        }

        // The document is disposed when ParseObject returns, so every field has to be read inside
        // this block.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw ApiException.Decoding($"响应不是 JSON 对象（实际为 {root.ValueKind}）");
            }
            return ParseObject(root, options);
        }
    }

    private static ApiEnvelope<T> ParseObject(JsonElement root, JsonSerializerOptions? options)
    {
        var state = ParseState(root);
        var code = ParseCode(root);
        var message = ParseMessage(root);
        var data = ParseData(root, options);
        var errorType = ParseStringByKeys(root, ErrorTypeKeys);
        return new ApiEnvelope<T>(state, code, message, data, errorType);
    }

    private static bool ParseState(JsonElement root)
    {
        if (!root.TryGetProperty("state", out var value))
        {
            return false;
        }
        // A missing state means failure. A number counts as success only if it fits in an int and
        // is non-zero: 1 gives true, while 0 and 1.5 give false because TryGetInt32 fails on 1.5.
        // A string such as "true" falls to the default arm and reads as false.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt32(out var number) && number != 0,
            _ => false,
        };
    }

    /// <summary>按 code / errno 家族字段的顺序取第一个非零值（部分接口用 errNo / errcode 表达 code）。</summary>
    private static int ParseCode(JsonElement root)
    {
        // A zero under an earlier key does not stop the search: for {"code":0,"errno":911} the
        // result is 911. Zero comes back only when every present key parses to zero.
        foreach (var key in CodeKeys)
        {
            if (root.TryGetProperty(key, out var value))
            {
                var parsed = ParseFlexibleInt(value);
                if (parsed != 0)
                {
                    return parsed;
                }
            }
        }
        return 0;
    }

    private static int ParseFlexibleInt(JsonElement element)
    {
        // The accepted value shapes are whatever FlexibleInt's deserialization handles. Unlike the
        // data field, an exception thrown here is not caught.
        var flexible = JsonSerializer.Deserialize<FlexibleInt>(element.GetRawText());
        return flexible.Value;
    }

    private static string? ParseMessage(JsonElement root) => ParseStringByKeys(root, MessageKeys);

    /// <summary>
    /// Only non-empty JSON strings count. A number or an empty string under an earlier key falls
    /// through to the next key, and null is returned when no key matches.
    /// </summary>
    private static string? ParseStringByKeys(JsonElement root, string[] keys)
    {
        foreach (var key in keys)
        {
            if (root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                if (!string.IsNullOrEmpty(text))
                {
                    return text;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Absent data, null data and data that cannot be deserialized as T all give default, so the
    /// envelope still parses and Result reports the gap later.
    /// </summary>
    private static T? ParseData(JsonElement root, JsonSerializerOptions? options)
    {
        if (!root.TryGetProperty("data", out var dataElement) || dataElement.ValueKind == JsonValueKind.Null)
        {
            return default;
        }
        try
        {
            return dataElement.Deserialize<T>(options);
        }
        catch (JsonException)
        {
            return default;
        }
        catch (NotSupportedException)
        {
            return default;
        }
    }

    /// <summary>取出 data：state 成功且 data 存在时返回它，否则抛出语义化错误。</summary>
    public T Result()
    {
        // A false state throws before Data is examined, even when data was parsed.
        if (!State)
        {
            throw ApiException.FromCode(Code, Message, ErrorType);
        }
        // For a value-type T, default is not null, so this check only detects missing data when T
        // is a reference or nullable type.
        return Data ?? throw ApiException.Decoding("响应缺少 data 字段");
    }

    /// <summary>只校验 state / code / message，不再要求 data 存在。</summary>
    public void CheckState()
    {
        // Uses the same failure mapping as Result but accepts any Data, including default.
        if (!State)
        {
            throw ApiException.FromCode(Code, Message, ErrorType);
        }
    }
}

/// <summary>仅需业务状态的接口响应占位类型。</summary>
public sealed class EmptyData;
