using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Transfer;

/// <summary>
/// 传输失败快照.<br/>把上传/下载的失败收成结构化载荷(阶段、端点、HTTP 状态、重试等),
/// 使消费方既能呈现可操作的诊断信息,也能按字段断言失败内容.
/// </summary>
public sealed record TransferFailure
{
    /// <summary>失败传输的方向.</summary>
    public enum Kind
    {
        /// <summary>上传.</summary>
        Upload,

        /// <summary>下载.</summary>
        Download,
    }

    /// <summary>方向.</summary>
    public required Kind FailureKind { get; init; }

    /// <summary>失败发生的阶段(如 <c>download</c>、<c>segment-upload</c>).</summary>
    public required string Phase { get; init; }

    /// <summary>稳定的发送端自然键.</summary>
    public required string Id { get; init; }

    /// <summary>下载为服务器返回文件名,上传为磁盘文件名.</summary>
    public required string FileName { get; init; }

    /// <summary>下载为会话已知文件大小(未知时 <c>0</c>),上传为磁盘文件字节长度.</summary>
    public required long FileSize { get; init; }

    /// <summary>失败前已确认的进度字节数.</summary>
    public long DoneBytes { get; init; }

    /// <summary>失败发生时的分段数;未查明为 <c>null</c>.</summary>
    public int? Segments { get; init; }

    /// <summary>重试失败时的尝试次数;非重试失败为 <c>null</c>.</summary>
    public int? Attempt { get; init; }

    /// <summary>
    /// 失败的数值诊断码 — <see cref="ApiException"/> 为其诊断码、<c>HttpRequestException</c> 为 HTTP 状态码、
    /// 其余异常为其 HResult,无此类信息时为 <c>null</c>.
    /// </summary>
    public int? Code { get; init; }

    /// <summary>
    /// 失败类别(如 <c>network</c>、<c>timeout</c>、<c>unknown</c>). 记录的默认值即 <c>unknown</c>,
    /// 因此默认初始化器不会让快照携带空类别.
    /// </summary>
    public string Category { get; init; } = "unknown";

    /// <summary>失败的可读消息.</summary>
    public required string Error { get; init; }

    /// <summary>相对路径字段;无时为 <c>null</c>.</summary>
    public string? RelativePath { get; init; }

    /// <summary>批次名字段;无时为 <c>null</c>.</summary>
    public string? GroupName { get; init; }

    /// <summary>同一端点是否仍可达;未知时为 <c>null</c>.</summary>
    public bool? NetworkReachable { get; init; }

    /// <summary>生效的并发数;未知时为 <c>null</c>.</summary>
    public int? Concurrency { get; init; }

    /// <summary>失败时已耗的毫秒数;未知时 <c>null</c>.</summary>
    public int? ElapsedMs { get; init; }

    /// <summary>
    /// A backing field is needed because the init accessor changes the value before storing it.
    /// </summary>
    private readonly IReadOnlyList<string>? _trace;

    /// <summary>
    /// 算法步骤轨迹(如 <c>["path:form","part:HttpRequestException"]</c>);空列表按 <c>null</c> 保存.
    /// </summary>
    public IReadOnlyList<string>? Trace
    {
        get => _trace;
        // An empty list is stored as null, so consumers only need to test Trace for null.
        init => _trace = value == null || value.Count == 0 ? null : value;
    }

    /// <summary>
    /// 异常链摘要 — <c>Type(HResult: Message)</c> 以 <c>" &lt;- "</c> 串联(见 <see cref="UnderlyingChain"/>);无时为 <c>null</c>.
    /// </summary>
    public string? Underlying { get; init; }

    /// <summary>请求端点 — 主机名,不含路径/查询字符串;无时为 <c>null</c>.</summary>
    public string? Endpoint { get; init; }

    /// <summary>段索引;非多段上传为 <c>null</c>.</summary>
    public int? SegIndex { get; init; }

    /// <summary>请求的字节范围;无时为 <c>null</c>.</summary>
    public string? SegRange { get; init; }

    /// <summary>分片 PUT 的分片编号;非分片步骤为 <c>null</c>.</summary>
    public int? Part { get; init; }

    /// <summary>分片 PUT 所属的上传任务标识;非分片步骤为 <c>null</c>.</summary>
    public string? UploadId { get; init; }

    /// <summary>已重试次数;非重试失败为 <c>null</c>.</summary>
    public int? RetryCount { get; init; }

    /// <summary>
    /// HTTP 失败的安全化来源标记 — 服务器标识类头的 <c>key=value</c> 串联(见 <see cref="HttpOriginFingerprint"/>),
    /// 无命中头时为 <c>null</c>; 不含凭证头(<c>Set-Cookie</c> 等).
    /// </summary>
    public string? HttpOrigin { get; init; }

    /// <summary>
    /// HTTP 失败的脱敏响应正文片段(见 <see cref="SanitizedHttpBody"/>):最多 300 字节;先将 <c>\r\n</c> 折叠为空格,
    /// 再将 URL 模式(正则 <c>https?://[^\s"'&lt;&gt;]+</c>)替换为 <c>[url]</c>,再将
    /// <c>(token|cookie|sign|signature|key|k|t)=...</c> 键值对的值替换为 <c>[redacted]</c>;脱敏后为空时为 <c>null</c>.
    /// </summary>
    public string? HttpBody { get; init; }

    /// <summary>HTTP 失败观察到的重定向次数;非 HTTP 失败为 <c>null</c>.</summary>
    public int? Redirects { get; init; }

    /// <summary>HTTP 失败关联 Cookie 的条数(仅数量,不含值);非 HTTP 失败为 <c>null</c>.</summary>
    public int? CookieCount { get; init; }

    /// <summary>HTTP 失败关联 Cookie 的总字节数;非 HTTP 失败为 <c>null</c>.</summary>
    public int? CookieBytes { get; init; }

    /// <summary>HTTP 失败时下载链接已存在的毫秒数;非 HTTP 失败为 <c>null</c>.</summary>
    public int? UrlAgeMs { get; init; }

    /// <summary>HTTP 失败时下载链接距到期还剩的毫秒数;非 HTTP 失败为 <c>null</c>.</summary>
    public int? ExpiresInMs { get; init; }

    /// <summary>HTTP 字节区间请求值(<c>bytes=A-B</c>);<c>null</c> 表示请求无限制.</summary>
    public string? RequestRange { get; init; }

    /// <summary>
    /// 从失败异常得出的数值诊断码与类别:<see cref="ApiException"/> 取其 <c>DiagnosticCode</c>/<c>DiagnosticCategory</c>;
    /// <see cref="TimeoutException"/>(或包裹它的 <see cref="TaskCanceledException"/>)为 <c>timeout</c>;
    /// <see cref="HttpRequestException"/> 取 HTTP 状态码,归为 <c>network</c>;
    /// <see cref="SocketException"/>/<see cref="IOException"/> 为 <c>network</c>;其余为 <c>unknown</c>.
    /// 非 API 异常的数值码为其 HResult,为 <c>0</c> 时为 <c>null</c>.
    /// </summary>
    public static (int? Code, string Category) Classify(Exception error)
    {
        // 服务器拒绝这类协议拒绝:沿用异常自带的诊断码与类别
        if (error is ApiException api) return (api.DiagnosticCode, api.DiagnosticCategory);
        // 超时(含包裹超时的 TaskCanceledException)
        if (error is TimeoutException
            || (error is TaskCanceledException && error.InnerException is TimeoutException))
            return (error.HResult != 0 ? error.HResult : null, "timeout");
        // HTTP 请求失败:带状态码时取状态码
        if (error is HttpRequestException http)
            return (http.StatusCode.HasValue ? (int)http.StatusCode.Value : null, "network");
        // 套接字/I-O 失败 → network
        if (error is SocketException || error is IOException)
            return (error.HResult != 0 ? error.HResult : null, "network");
        // 其余:HResult + unknown
        return (error.HResult != 0 ? error.HResult : null, "unknown");
    }

    /// <summary>
    /// 异常链摘要 — 从 <paramref name="error"/> 起沿 <c>InnerException</c> 最多 <paramref name="maxDepth"/> 层,
    /// 每层为 <c>Type(HResult: Message)</c>(HResult 为 0 时 <c>Type(Message)</c>),以 <c>" &lt;- "</c> 串联;
    /// <see cref="ApiException"/> 或无可用层时为 <c>null</c>.
    /// </summary>
    public static string? UnderlyingChain(Exception error, int maxDepth = 4)
    {
        // ApiException 已由 Code/Category/Error 表达,不拼继承链
        if (error is ApiException) return null;
        var chain = new List<string>();
        Exception? inner = error;
        // The walk stops at the first null InnerException or after maxDepth layers. With six
        // nested exceptions and the default 4, only the outermost four appear. A maxDepth of 0 or
        // less adds nothing and returns null.
        for (var depth = 0; inner != null && depth < maxDepth; inner = inner.InnerException, depth++)
        {
            var name = inner.GetType().Name;
            // A zero HResult is left out, so the layer reads "Type(Message)".
            chain.Add(inner.HResult != 0 ? $"{name}({inner.HResult}: {inner.Message})" : $"{name}({inner.Message})");
        }
        return chain.Count > 0 ? string.Join(" <- ", chain) : null;
    }

    /// <summary>请求端点的安全化形态 — 主机(<c>Uri.Host</c>),绝不含路径/查询字符串,无主机时为 <c>null</c>.</summary>
    public static string? SanitizedEndpoint(Uri? url)
        => string.IsNullOrEmpty(url?.Host) ? null : url.Host;

    /// <summary>
    /// HTTP 失败的安全化响应正文片段 — 读取 ≤<paramref name="limit"/> 字节,先将 <c>\r\n</c> 折叠为空格以保持摘要单行,
    /// 再将 URL 模式替换为 <c>[url]</c>,再将脱敏键值对的值替换为 <c>[redacted]</c>,脱敏规则见 <see cref="HttpBody"/>.
    /// </summary>
    public static string? SanitizedHttpBody(ReadOnlySpan<byte> body, int limit = 300)
    {
        // An empty body or a non-positive limit returns null, without decoding anything.
        if (body.IsEmpty || limit <= 0) return null;
        // The cut is made on bytes before decoding. A 1000-byte body with limit 300 keeps bytes
        // 0–299. A multi-byte character split at the cut decodes as a replacement character. Line
        // breaks become spaces so the snippet stays on one line.
        var text = Encoding.UTF8.GetString(body[..Math.Min(body.Length, limit)])
            .Replace('\r', ' ').Replace('\n', ' ');
        // URLs are replaced before key/value pairs, so a query string such as "?token=x"
        // disappears inside "[url]" and is not redacted piece by piece.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"https?://[^\s""'<>]+", "[url]",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // The match is case-insensitive and has no word boundary, so a key that only ends in one
        // of these names is also hit. For example, "limit=5" becomes "limit=[redacted]". A value
        // stops at &, whitespace, quotes or angle brackets.
        text = System.Text.RegularExpressions.Regex.Replace(text,
            @"(?i)(token|cookie|sign|signature|key|k|t)=([^&\s""'<>]+)", "$1=[redacted]");
        // Trimming after all replacements means a body of only whitespace or line breaks yields
        // null, not an empty string.
        text = text.Trim();
        return text.Length > 0 ? text : null;
    }

    /// <summary>
    /// HTTP 失败的安全化来源标记 — 服务器标识类响应头(<c>server</c>/<c>via</c> 及链路追踪类: <c>eagleid</c>/
    /// <c>x-request-id</c>/<c>x-trace-id</c> 等)的 <c>key=value</c> 按键名排序后以空格串联,无命中头时
    /// 为 <c>null</c>.<b>不含凭证头</b>(<c>Set-Cookie</c>/<c>Authorization</c> 等未列入).
    /// </summary>
    public static string? HttpOriginFingerprint(HttpResponseMessage response)
    {
        string[] wanted = ["server", "via", "eagleid", "x-request-id", "request-id", "x-trace-id", "x-eagleeye-traceid", "date", "content-length"];
        // Content-Length is kept in the content headers, not the response headers, so both
        // collections are searched. Names match case-insensitively. Ordinal sorting keeps the
        // output stable, but it is case-sensitive, so an uppercase name such as "Server" sorts
        // before "date". A header with several values becomes one key=value pair with the values
        // joined by commas.
        var parts = response.Headers.Concat(response.Content.Headers)
            .Where(header => wanted.Contains(header.Key, StringComparer.OrdinalIgnoreCase))
            .OrderBy(header => header.Key, StringComparer.Ordinal)
            .Select(header => $"{header.Key}={string.Join(",", header.Value)}")
            .ToList();
        // The pairs are joined with single spaces; if no listed header is present, the result is
        // null.
        return parts.Count > 0 ? string.Join(' ', parts) : null;
    }
}
