/*
 * Handles the steps of third-party sign-in and QR-code login confirmation that need no UI.
 * Extension methods map each of the three providers to its wire name, display name, login API path
 * and bind template, and throw for any other enum value. ThirdPartyOAuth builds the desktop
 * authorization URL from the wire name. It also turns a callback URI with the expected scheme and
 * host into a ThirdPartyCredential, reading code for Wechat and Qq and auth_code for Alipay.
 * WebAuthService posts a token to one of three QR actions and throws an ApiException when the
 * response envelope reports failure.
 */
using System.Text.Json;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Support;

namespace Zalbelor.Net.Auth;

// 第三方登录：Zalbelor.Net 不开 WebView，只提供授权页 URL、协议回调 URL 解析与扫码登录确认等业务步骤；UI 负责打开浏览器/窗口。
public enum ThirdPartyProvider
{
    Wechat,
    Qq,
    Alipay
}

public static class ThirdPartyProviderExtensions
{
    /// <summary>
    /// Wire name placed in the authorization URL and compared with the callback's provider
    /// parameter; an integer cast to the enum outside the three members reaches the throwing arm.
    /// </summary>
    public static string RawValue(this ThirdPartyProvider provider) => provider switch
    {
        ThirdPartyProvider.Wechat => "wechat",
        ThirdPartyProvider.Qq => "qq",
        ThirdPartyProvider.Alipay => "alipay",
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, "未知第三方登录渠道")
    };

    public static string DisplayName(this ThirdPartyProvider provider) => provider switch
    {
        ThirdPartyProvider.Wechat => "微信",
        ThirdPartyProvider.Qq => "QQ",
        ThirdPartyProvider.Alipay => "支付宝",
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, "未知第三方登录渠道")
    };

    // 各渠道的登录接口路径：login/auth<Provider>。
    internal static string AuthPath(this ThirdPartyProvider provider) => provider switch
    {
        ThirdPartyProvider.Wechat => "login/authWechat",
        ThirdPartyProvider.Qq => "login/authQQ",
        ThirdPartyProvider.Alipay => "login/authAlipay",
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, "未知第三方登录渠道")
    };

    /// <summary>
    /// Same wire names as RawValue with a bind_ prefix.
    /// </summary>
    public static string BindTpl(this ThirdPartyProvider provider) => provider switch
    {
        ThirdPartyProvider.Wechat => "bind_wechat",
        ThirdPartyProvider.Qq => "bind_qq",
        ThirdPartyProvider.Alipay => "bind_alipay",
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, "未知第三方登录渠道")
    };
}

// 授权回调凭据：微信/QQ 使用 code 参数，支付宝使用 auth_code 参数。
public sealed record ThirdPartyCredential(string? Code = null, string? AuthCode = null)
{
    /// <summary>
    /// Same rule as Credential: Wechat and Qq need a non-empty Code, Alipay needs a non-empty
    /// AuthCode, and the other field is ignored, so a credential holding only AuthCode is unusable
    /// for Qq.
    /// </summary>
    public bool IsUsable(ThirdPartyProvider provider) => provider switch
    {
        ThirdPartyProvider.Wechat or ThirdPartyProvider.Qq => !string.IsNullOrEmpty(Code),
        ThirdPartyProvider.Alipay => !string.IsNullOrEmpty(AuthCode),
        _ => false,
    };
}

// 第三方登录结果：
// ① Success；② NeedsBind 新账号需绑定；③ AlreadyBound 已被绑定；④ NeedsTwoStep 待两步验证。
public abstract record ThirdPartyOutcome
{
    public sealed record Success(Session Session) : ThirdPartyOutcome;

    public sealed record NeedsBind() : ThirdPartyOutcome;

    public sealed record AlreadyBound() : ThirdPartyOutcome;

    public sealed record NeedsTwoStep(string Account, string Mobile) : ThirdPartyOutcome;
}

// 授权 URL 与协议回调 URL 解析：桌面模式授权页完成后跳转 talrovik://third-party-auth?…，
// UI 打开授权 URL 并用本类型从回调 URL 解析出 ThirdPartyCredential。
public static class ThirdPartyOAuth
{
    public const string CallbackScheme = "talrovik";
    public const string CallbackHost = "third-party-auth";

    /// <summary>
    /// RawValue becomes the last path segment, and the query always selects the desktop service.
    /// </summary>
    public static Uri DesktopAuthorizeUrl(ThirdPartyProvider provider)
        => new Uri("https://passportapi.115.com/third_party_login/" + provider.RawValue() + "?service=desktop");

    public static bool IsCallback(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        // Only scheme and host are compared, case-insensitively; path, query and fragment play no
        // part here.
        return string.Equals(url.Scheme, CallbackScheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(url.Host, CallbackHost, StringComparison.OrdinalIgnoreCase);
    }

    // 非回调 URL、渠道不符或缺少凭据参数时返回 null。
    public static ThirdPartyCredential? Credential(Uri url, ThirdPartyProvider provider)
    {
        ArgumentNullException.ThrowIfNull(url);
        if (!IsCallback(url)) return null;
        
            // ParseQueryString skips the leading '?' of Uri.Query and URL-decodes values; a
            // missing key reads as null.
            var q = System.Web.HttpUtility.ParseQueryString(url.Query);
            var cbProvider = q["provider"];
            // A missing or empty provider parameter is accepted and only a differing value
            // rejects, compared case-sensitively: provider=qq while expecting Wechat returns null,
            // and so does provider=WECHAT.
            if (!string.IsNullOrEmpty(cbProvider) && cbProvider != provider.RawValue()) return null;
            switch (provider)
            {
                case ThirdPartyProvider.Wechat:
                case ThirdPartyProvider.Qq:
                    {
                        var code = q["code"];
                        // An empty code is treated as missing, so every credential returned here
                        // passes IsUsable for its provider.
                        return string.IsNullOrEmpty(code) ? null : new ThirdPartyCredential(Code: code);
                    }
                case ThirdPartyProvider.Alipay:
                    {
                        var authCode = q["auth_code"];
                        return string.IsNullOrEmpty(authCode) ? null : new ThirdPartyCredential(AuthCode: authCode);
                    }

                default:
                    throw new ArgumentOutOfRangeException(nameof(provider), provider, "未知第三方登录渠道");
            }
    }
}

// 扫码登录确认客户端能力：向 qrcodeapi 提交扫码提示、确认登录与取消登录。
public sealed class WebAuthService
{
    private readonly ApiClient _client;

    public WebAuthService(ApiClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
    }

    /// <summary>
    /// Read through the client on every use instead of being copied at construction.
    /// </summary>
    ClientInfo Info => _client.ClientInfo;

            /// <summary>
            /// Client type and version become two path segments ahead of the action name (prompt,
            /// slogin or cancel).
            /// </summary>
            string Url(string path) => $"https://qrcodeapi.115.com/api/1.0/{Info.ClientType}/{Info.ClientVersion}/{path}";

                    // prompt / slogin / cancel（扫码提示 / 直接确认 / 取消登录申请）。
    /// <summary>prompt — 扫码提示。</summary>
    public Task ScanAsync(string tokenUid, CancellationToken ct = default)
        => PostAsync("prompt", tokenUid, ct);

    /// <summary>slogin — 直接确认登录。</summary>
    public Task ConfirmAsync(string tokenUid, CancellationToken ct = default)
        => PostAsync("slogin", tokenUid, ct);

    /// <summary>cancel — 取消登录申请。</summary>
    public Task CancelAsync(string tokenUid, CancellationToken ct = default)
        => PostAsync("cancel", tokenUid, ct);

    async Task PostAsync(string path, string tokenUid, CancellationToken ct)
    {
        // A null or empty token throws before any request is built.
        ArgumentException.ThrowIfNullOrEmpty(tokenUid);
        // The token is sent as the uid form field, and the client type is sent again as scanfrom.
        var endpoint = Endpoint.Post(Url(path), null,
            new Dictionary<string, string> { ["uid"] = tokenUid, ["scanfrom"] = Info.ClientType });
        // Only the envelope's state, code and message are used; the JsonElement payload is
        // discarded.
        var env = await _client.EnvelopeAsync<JsonElement>(endpoint, ct).ConfigureAwait(false);
        // A false state becomes an ApiException built from the server's code and message; a true
        // state completes with no result.
        if (!env.State)
            throw ApiException.FromCode(env.Code, env.Message);
    }
}
