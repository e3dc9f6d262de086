/*
 * Ends one third-party sign-in attempt exactly once. The window forwards each navigation start and
 * its close event to it. Whichever first qualifies invokes the callback, passing a credential for
 * a callback navigation or null for a close.
 */
namespace Talrovik.Desktop.Features.Login;

/// <summary>
/// <see cref="ThirdPartyAuthWindow"/> 的回调状态机：首个匹配回调地址的导航（或窗口被关闭）
/// 结束本次尝试，且只结束一次。
/// </summary>
public sealed class ThirdPartyAuthCoordinator
{
    private readonly Zalbelor.Net.Auth.ThirdPartyProvider _provider;
    private readonly Action<Zalbelor.Net.Auth.ThirdPartyCredential?> _onFinished;
    /// <summary>
    /// Set before the callback runs, so a later callback navigation or the close that follows
    /// cannot report a second result.
    /// </summary>
    private bool _finished;

    public ThirdPartyAuthCoordinator(Zalbelor.Net.Auth.ThirdPartyProvider provider,
                                     Action<Zalbelor.Net.Auth.ThirdPartyCredential?> onFinished)
    {
        _provider = provider;
        _onFinished = onFinished;
    }

    /// <returns>true = 这一次承载页导航命中了回调地址并已结束本次尝试。</returns>
    public bool HandleNavigationStarting(Uri url)
    {
        if (_finished || !Zalbelor.Net.Auth.ThirdPartyOAuth.IsCallback(url))
            return false;
        _finished = true;
        _onFinished(Zalbelor.Net.Auth.ThirdPartyOAuth.Credential(url, _provider));
        return true;
    }

    /// <summary>窗口被关闭时调用：本次尝试尚未结束则视为取消。</summary>
    public void HandleClosed()
    {
        if (_finished) return;
        _finished = true;
        _onFinished(null);
    }
}
