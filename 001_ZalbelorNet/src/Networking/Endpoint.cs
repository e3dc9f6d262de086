/*
 * Describes one HTTP request: method, base URL, query parameters, and either a form dictionary or
 * a pre-encoded body with its content type. Instances come only from the Get, Post and PostRaw
 * factories. MakeUrl appends the query with the same ordinal sorting and percent encoding that
 * FormEncoder applies to form bodies.
 */
namespace Zalbelor.Net.Networking;

/// <summary>一次请求的描述：目标 URL、查询参数与表单正文。</summary>
public sealed class Endpoint
{
    public string Method { get; }
    public string Url { get; }
    public IReadOnlyDictionary<string, string> Query { get; }
    public IReadOnlyDictionary<string, string>? Form { get; }
    /// <summary>原始请求正文。</summary>
    public byte[]? RawBody { get; }
    public string? ContentType { get; }

    private Endpoint(
        string method,
        string url,
        IReadOnlyDictionary<string, string> query,
        IReadOnlyDictionary<string, string>? form,
        byte[]? rawBody,
        string? contentType)
    {
        Method = method;
        Url = url;
        Query = query;
        Form = form;
        RawBody = rawBody;
        ContentType = contentType;
    }

    /// <summary>
    /// Shared empty dictionary used when no query or form is given, so Query is never null and a
    /// Post endpoint's Form is never null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyDictionary =
        new Dictionary<string, string>();

    public static Endpoint Get(string url, IReadOnlyDictionary<string, string>? query = null)
        => new("GET", url, query ?? EmptyDictionary, null, null, null);

    public static Endpoint Post(
        string url,
        IReadOnlyDictionary<string, string>? query = null,
        IReadOnlyDictionary<string, string>? form = null)
        => new("POST", url, query ?? EmptyDictionary, form ?? EmptyDictionary, null, null);

    /// <summary>发送预先编码好的原始正文。</summary>
    public static Endpoint PostRaw(
        string url,
        byte[] body,
        string contentType = "application/x-www-form-urlencoded",
        IReadOnlyDictionary<string, string>? query = null)
        => new("POST", url, query ?? EmptyDictionary, null, body, contentType);

    /// <summary>拼出完整 URL。查询参数按键名排序并逐一百分号编码；
    /// 键名参与排序，使同一参数集合的地址确定，重放与日志比对时一致。</summary>
    public Uri MakeUrl()
    {
        var address = Url;
        if (Query.Count > 0)
        {
            // Ordinal sorting makes the URL depend only on the parameter set: {b=2, a=1} always
            // produces a=1&b=2.
            var query = string.Join("&",
                Query
                    .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                    .Select(pair => FormEncoder.PercentEncode(pair.Key) + "=" + FormEncoder.PercentEncode(pair.Value)));
            // `+` 在查询字符串中是合法的，部分服务端（以及签名认证）会还原成空格；作为普通数据必须编码为 %2B。
            query = query.Replace("+", "%2B", StringComparison.Ordinal);
            // If the base URL already carries a query string, the new parameters follow it after &
            // instead of opening a second ?.
            var separator = address.Contains('?', StringComparison.Ordinal) ? "&" : "?";
            address += separator + query;
        }
        // A relative or malformed address is reported as a Decoding failure, and the message shows
        // only the base URL, without the query.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri))
        {
            throw ApiException.Decoding("无效URL：" + Url);
        }
        return uri;
    }
}
