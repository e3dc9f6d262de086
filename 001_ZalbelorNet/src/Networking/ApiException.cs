/*
 * Describes network, HTTP, decoding, server and cancellation failures as one exception type
 * carrying a kind, an optional code, a display message and the raw text behind it. The constructor
 * is private, so instances come only from the static factories, which pick the kind and the
 * display text and keep the raw text in a separate field. The boolean properties then classify a
 * failure for callers (session expiry, rate limiting, transient errors) by kind and code, and for
 * server errors by looking for fixed words in the raw text rather than in the display message.
 */
using Zalbelor.Net.Video;

namespace Zalbelor.Net.Networking;

/// <summary>网络与业务错误的统一描述，供界面层直接展示。</summary>
public sealed class ApiException : Exception
{
    /// <summary>errtype 为「war」时，115 虽然同样返回 990009，但这是业务提示而非登录过期。
    /// 界面必须把这种「已登录但不可用」的业务提示交回插件自身，而不是启动再次登录。</summary>
    private const string BusinessWarningErrorType = "war";

    /// <summary>原始错误词 —— 用于按 115 的具体措辞分支判定，不直接展示给人。
    /// <see cref="Exception.Message"/> 是展示级文案。</summary>
    private readonly string? _rawMessage;

    public ApiErrorKind Kind { get; }
    /// <summary>
    /// Holds the business code for Server, the HTTP status for Http and a fixed code for
    /// NotLoggedIn; decoding, network and cancellation leave it null.
    /// </summary>
    public int? Code { get; }

    /// <summary>创建 play 分片型拒绝专用异常，保留原始错误码与可展示提示。</summary>
    public static ApiException PlayDenied(int code, PlayTip tip)
        => new(ApiErrorKind.Server, code, tip.Title, string.IsNullOrEmpty(tip.Title) ? $"操作失败（{code}）" : tip.Title)
        {
            PlayTip = tip,
        };

    /// <summary>
    /// Set only by PlayDenied through init; every other factory leaves it at its default.
    /// </summary>
    public PlayTip PlayTip { get; private init; }

    private ApiException(ApiErrorKind kind, int? code, string? rawMessage, string localizedMessage)
        : base(localizedMessage)
    {
        Kind = kind;
        Code = code;
        _rawMessage = rawMessage;
    }

    public static ApiException NotLoggedIn()
        => new(ApiErrorKind.NotLoggedIn, 990009, null,
            "登录已过期，请重新登录");

    /// <param name="code">115 的业务错误码。</param>
    /// <param name="message">115 给出的「具体原因」，无法按错误码分类时直接展示它。</param>
    public static ApiException Server(int code, string? message)
    {
        // A null or empty message falls back to text containing the code: code 7 with no message
        // displays 操作失败（7）. The raw message stays null, which IsUnspecifiedServerFailure relies
        // on.
        var localized = string.IsNullOrEmpty(message)
            ? $"操作失败（{code}）"
            : message;
        return new ApiException(ApiErrorKind.Server, code, message, localized);
    }

    /// <param name="status">HTTP 状态码。</param>
    public static ApiException Http(int status, string? body = null)
        => new(ApiErrorKind.Http, status, body, $"服务暂不可用（HTTP {status}）");

    /// <summary>
    /// The detail goes only into the raw text, exposed through DecodingDetail; the display message
    /// is the same generic text for every decoding failure.
    /// </summary>
    public static ApiException Decoding(string message)
        => new(ApiErrorKind.Decoding, null, message, "数据解析失败");

    /// <param name="message">原始失败原因，附在展示文案之后。</param>
    public static ApiException Network(string message)
        => new(ApiErrorKind.Network, null, message, "网络异常：" + message);

    public static ApiException Cancelled()
        => new(ApiErrorKind.Cancelled, null, null, "已取消");

    public static ApiException FromCode(int code, string? message, string? errorType = null)
    {
        // 990009 becomes NotLoggedIn unless errorType equals the warning marker, ignoring case
        // ("WAR" also matches). In that case, and for every other code, a Server exception keeps
        // the server's message.
        return code switch
        {
            990009 when !IsBusinessWarning(errorType) => NotLoggedIn(),
            _ => Server(code, message),
        };
    }

    private static bool IsBusinessWarning(string? errorType)
        => string.Equals(errorType, BusinessWarningErrorType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Besides NotLoggedIn, two server codes count as an expired session. A Server exception with
    /// 990009, created through the warning path, does not.
    /// </summary>
    public bool IsSessionExpired => Kind switch
    {
        ApiErrorKind.NotLoggedIn => true,
        ApiErrorKind.Server when Code is 40101032 or 40101037 => true,
        _ => false,
    };

    /// <summary>
    /// Server errors count as rate-limited when the raw message contains 频繁; HTTP 405 and 429 count
    /// as well. A Server exception with a null message is never rate-limited.
    /// </summary>
    public bool IsRateLimited => Kind switch
    {
        ApiErrorKind.Server => _rawMessage?.Contains("频繁", StringComparison.Ordinal) == true,
        ApiErrorKind.Http => Code is 405 or 429,
        _ => false,
    };

    /// <summary>
    /// Session expiry overrides everything else. Otherwise rate limits, every network error, HTTP
    /// 408, 429 and 5xx, and server messages containing 超时 are transient: HTTP 503 gives true, HTTP
    /// 404 gives false and HTTP 405 gives true only through IsRateLimited.
    /// </summary>
    public bool IsTransient => !IsSessionExpired && (IsRateLimited || Kind switch
    {
        ApiErrorKind.Network => true,
        ApiErrorKind.Http => Code is 408 or 429 || Code is >= 500 and <= 599,
        ApiErrorKind.Server => _rawMessage?.Contains("超时", StringComparison.Ordinal) == true,
        _ => false,
    });

    /// <summary>
    /// True for a Server failure with code 0 and no raw message. FromCode produces one when a
    /// response has a false state but no code or message.
    /// </summary>
    public bool IsUnspecifiedServerFailure
        => Kind == ApiErrorKind.Server && Code == 0 && string.IsNullOrEmpty(_rawMessage);

    public bool IsServerBusiness => Kind is ApiErrorKind.Server or ApiErrorKind.Http;

    public bool IsCancelled => Kind == ApiErrorKind.Cancelled;

    /// <summary>HTTP 非 2xx 响应的原始正文（<see cref="Kind"/> 为 <see cref="ApiErrorKind.Http"/> 时）。</summary>
    public string? HttpBody => Kind == ApiErrorKind.Http ? _rawMessage : null;

    /// <summary>响应信封无法按预期形状解码时的说明（<see cref="Kind"/> 为
    /// <see cref="ApiErrorKind.Decoding"/> 时）。<see cref="LocalizedMessage"/> 是用户可见的统一描述，
    /// 而诊断需要解码层给出的具体内容。</summary>
    public string? DecodingDetail => Kind == ApiErrorKind.Decoding ? _rawMessage : null;

    /// <summary>
    /// NotLoggedIn reports its fixed code; decoding, network and cancellation report none.
    /// </summary>
    public int? DiagnosticCode => Kind switch
    {
        ApiErrorKind.Server => Code,
        ApiErrorKind.Http => Code,
        ApiErrorKind.NotLoggedIn => 990009,
        _ => null,
    };

    /// <summary>
    /// Server messages containing 超时 are reported as timeout, matching the keyword the transient
    /// check uses.
    /// </summary>
    public string DiagnosticCategory => Kind switch
    {
        ApiErrorKind.Server => _rawMessage?.Contains("超时", StringComparison.Ordinal) == true
            ? "timeout" : "server",
        ApiErrorKind.Http => "http",
        ApiErrorKind.Network => "network",
        ApiErrorKind.Decoding => "decoding",
        ApiErrorKind.NotLoggedIn => "auth",
        ApiErrorKind.Cancelled => "cancelled",
        _ => "server",
    };

    /// <summary>
    /// Alias for Exception.Message, which holds the display text the factory chose.
    /// </summary>
    public string LocalizedMessage => Message;
}
