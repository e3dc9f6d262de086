/*
 * Groups what the login screens receive: the QR and auth services, the saved-login store, the
 * client type and the logged-in callback are required, while history, settings, developer
 * environment and the auto-login and add-account callbacks are optional.
 */
using Zalbelor.Net.Auth;
using Zalbelor.Net.Networking;
using Talrovik.Desktop.Features.Settings;

namespace Talrovik.Desktop.Features.Login;

/// <summary>
/// 登录前依赖:按账号存储、登录动作、交互回调分组。
/// </summary>
public sealed class LoginEnvironment
{
    // ── 账号存储 ──
    public required QrLoginService QrLoginService { get; init; }
    public required SavedLoginStore SavedLoginStore { get; init; }
    /// <summary>
    /// May be null; callers must check it before use.
    /// </summary>
    public LoginHistoryStore? LoginHistoryStore { get; init; }

    // ── 登录动作 ──
    public required Action<Session> OnLoggedIn { get; init; }
    /// <summary>添加账号模式下「返回」要回到哪个 uid。</summary>
    public Func<long?>? AddAccountReturnUserId { get; init; }
    /// <summary>
    /// Optional; it may be null when no add-account flow needs cancelling.
    /// </summary>
    public Action? CancelAddAccount { get; init; }
    /// <summary>取走登录器的提示文案。</summary>
    public Func<string?>? ConsumeLoginNotice { get; init; }

    // ── 交互回调 ──
    public required AuthService AuthService { get; init; }
    /// <summary>
    /// Required string passed along with the auth service; it cannot be omitted at initialization.
    /// </summary>
    public required string ClientType { get; init; }
    /// <summary>取走待执行的自动登录请求。</summary>
    public Func<bool>? ConsumePendingAutoLogin { get; init; }
    /// <summary>是否成功登录后自动点开始使用。</summary>
    public Func<bool>? GetAutoLoginEnabled { get; init; }
    public IDeveloperEnvironment? DeveloperEnvironment { get; init; }
    public SettingsStore? Settings { get; init; }
    /// <summary>
    /// Optional setter paired with GetAutoLoginEnabled; either may be null independently.
    /// </summary>
    public Action<bool>? SetAutoLoginEnabled { get; init; }
}
