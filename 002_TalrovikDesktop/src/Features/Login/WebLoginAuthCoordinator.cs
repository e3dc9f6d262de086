/*
 * Drives the state of a single pending web-login authorization on the UI side. ReceiveAuthorize,
 * called from the bridge, either accepts a request into Request or returns Busy. The UI then ends
 * it through ConfirmAsync, Reject, Expire or Dismissed, and the web side can withdraw it with
 * CancelFromWeb. Server calls go through the injected scan, confirm and cancel delegates, and only
 * confirm is awaited and reported; scan and cancel are started without waiting and their failures
 * are swallowed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Networking;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Login;

/// <summary>授权请求的窗口期。</summary>
public sealed record WebLoginAuthRequest(
    string Uid,
    long Time,
    string Sign,
    string Origin,
    DateTime ReceivedAt,
    Guid Id);

/// <summary>
/// 网页免登录的授权流程编排。
/// </summary>
public sealed class WebLoginAuthCoordinator : ObservableObject
{
    /// <summary>窗口期（秒）。对齐网页端超时。</summary>
    public const int PendingSeconds = 60;

    private readonly Func<bool> _isLoggedIn;
    private readonly Func<string, Task> _scan;
    private readonly Func<string, Task> _confirm;
    private readonly Func<string, Task> _cancel;
    private readonly Func<DateTime> _clock;
    private readonly Action? _activateMainWindow;

    /// <summary>
    /// At most one request is pending; a non-null value blocks new ones until it is older than
    /// PendingSeconds.
    /// </summary>
    private WebLoginAuthRequest? _request;

    public WebLoginAuthCoordinator(
        Func<bool> isLoggedIn,
        Func<string, Task> scan,
        Func<string, Task> confirm,
        Func<string, Task> cancel,
        Func<DateTime>? clock = null,
        Action? activateMainWindow = null)
    {
        ArgumentNullException.ThrowIfNull(isLoggedIn);
        ArgumentNullException.ThrowIfNull(scan);
        ArgumentNullException.ThrowIfNull(confirm);
        ArgumentNullException.ThrowIfNull(cancel);
        _isLoggedIn = isLoggedIn;
        _scan = scan;
        _confirm = confirm;
        _cancel = cancel;
        _clock = clock ?? (() => DateTime.UtcNow);
        _activateMainWindow = activateMainWindow;
    }

    /// <summary>当前授权请求。非 null 时 UI 显示授权面板。</summary>
    public WebLoginAuthRequest? Request
    {
        get => _request;
        private set => SetProperty(ref _request, value);
    }

    /// <summary>授权处理。由 WebLoginAuthBridge.OnAuthorize 调用（UI 线程）。</summary>
    public WebLoginAuthBridge.AuthorizeOutcome ReceiveAuthorize(string uid, long time, string sign, string origin)
    {
        ArgumentException.ThrowIfNullOrEmpty(uid);
        // When not logged in, the result is Busy, which the bridge turns into 409.
        if (!_isLoggedIn())
        {
            return WebLoginAuthBridge.AuthorizeOutcome.Busy;
        }
        if (Request is { } current)
        {
            // Example: a request received at t makes a new one at t+30s return Busy, while one at
            // t+61s replaces it and cancels the old uid on the server.
            if ((_clock() - current.ReceivedAt).TotalSeconds < PendingSeconds)
            {
                return WebLoginAuthBridge.AuthorizeOutcome.Busy;
            }
            // 旧请求已过期：显式作废服务端那一次，再接受这一次。
            Request = null;
            _ = BestEffortCancelAsync(current.Uid);
        }
        // A fresh Guid tells two requests apart even when they share a uid, which ConfirmAsync
        // relies on.
        Request = new WebLoginAuthRequest(uid, time, sign, origin, _clock(), Guid.NewGuid());
        // scan 只是通知服务端改变状态、不带决策。
        _ = ScanBestEffortAsync(uid);
        _activateMainWindow?.Invoke();
        return WebLoginAuthBridge.AuthorizeOutcome.Accepted;
    }

    /// <summary>UI 点确认。返回错误文案（不弹模态对话框），成功返回 null。</summary>
    public async Task<string?> ConfirmAsync()
    {
        var request = Request;
        if (request is null)
        {
            return null;  // 已被取消/过期/登出处理掉
        }
        try
        {
            // Resuming on the captured context keeps the following read and write of Request on
            // the UI thread.
            await _confirm(request.Uid).ConfigureAwait(true);  // 落主线继续读 Request，避免假设续延线程
            // Request is cleared only if it is still the one that was confirmed; if it was
            // replaced during the await, the new one is kept.
            if (Request?.Id == request.Id)
            {
                Request = null;
            }
            return null;
        }
        catch (Exception ex)
        {
            // On failure Request is left in place so the user can retry. Session expiry and that
            // specific API code get the message about a changed login state.
            return ex is ApiException { IsSessionExpired: true } or ApiException { Code: 40105000 }
                ? L.T("授权失败，账号登录状态已变更")
                : L.T("授权失败，请重试");
        }
    }

    /// <summary>用户拒绝。</summary>
    public void Reject() => Finish("用户拒绝");

    /// <summary>超过窗口期。</summary>
    public void Expire() => Finish("超时未处理");

    /// <summary>网页端自身点取消。UI 只关窗口、不回调。</summary>
    public void CancelFromWeb(string uid)
    {
        // A cancel for a uid that is not the one pending is ignored, and no server cancel is sent.
        if (Request?.Uid == uid)
        {
            Request = null;
        }
    }

    /// <summary>用户关掉授权窗口。</summary>
    public void Dismissed()
    {
        // Rejects only when something is pending, so closing an empty panel sends nothing to the
        // server.
        if (Request is not null)
        {
            Reject();
        }
    }

    /// <summary>登出。仅清本地状态。</summary>
    public void ClearOnLogout()
    {
        // Unlike Finish, this sends no cancel to the server.
        Request = null;
    }

    /// <summary>清本地状态，并尽力通知服务端 cancel。</summary>
    private void Finish(string reason)
    {
        var request = Request;
        if (request is null)
        {
            return;
        }
        // Request is cleared before the server call, so the UI panel closes at once whatever the
        // call's result.
        Request = null;
        Console.Error.WriteLine($"[weblogin] 授权结束：{reason}");
        _ = BestEffortCancelAsync(request.Uid);
    }

    private async Task ScanBestEffortAsync(string uid)
    {
        // A failed scan is logged but leaves the pending request in place.
        try { await _scan(uid).ConfigureAwait(false); }
        catch (Exception ex) { Console.Error.WriteLine($"[weblogin] scan 失败（不重试）：{ex.Message}"); }
    }

    private async Task BestEffortCancelAsync(string uid)
    {
        // Cancel failures are swallowed silently.
        try { await _cancel(uid).ConfigureAwait(false); }
        catch { }
    }
}
