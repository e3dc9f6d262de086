namespace Talrovik.Desktop.Features.Settings;

/// <summary>
/// 应用锁「忘记密码」：用当前登录账号的账号密码核验身份（走与密码登录相同的接口）。
/// </summary>
public sealed class AppServicesIdentityVerifier(AppServices services) : IAppLockIdentityVerifier
{
    /// <summary>当前会话登录时用的账号（登录历史中同一用户的那一条）；没有记录时用用户 ID。</summary>
    public string DisplayAccount =>
        services.SessionStore.Session is not { } session
            ? ""
            : services.LoginHistoryStore.Entries.FirstOrDefault(e => e.UserId == session.UserId)?.Account
              ?? session.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public string DisplayNickname => services.CurrentUser?.Name ?? "";

    public bool CanVerify => DisplayAccount.Length > 0;

    /// <summary>密码不对时抛出接口的错误，由对话框显示。</summary>
    public async Task VerifyAsync(string password, CancellationToken ct = default)
    {
        var session = services.SessionStore.Session ?? throw new InvalidOperationException("未登录");
        await services.AuthService.VerifyAccountPasswordAsync(DisplayAccount, password, session.UserId, ct: ct)
            .ConfigureAwait(true);
    }
}
