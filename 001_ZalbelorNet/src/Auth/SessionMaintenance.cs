/*
 * Keeps a logged-in session alive and detects when the account has been signed in elsewhere. Start
 * runs only when the isLoggedIn callback returns true. It clears any earlier kick state, renews
 * once at once, starts a background loop that waits the renewal interval (six hours by default)
 * and renews again until its token is cancelled, then starts the push connection. When the push
 * connection asks for a recheck, RecheckKickedAsync queries login status one call at a time and
 * raises Kicked only when a query succeeds and reports the account offline. StopAsync cancels the
 * loop and stops the push connection.
 */
using Zalbelor.Net.Networking;
using Zalbelor.Net.Push;

namespace Zalbelor.Net.Auth;

// 登录维持·被挤兑检测：登录成功后定时续期 token，并启动推送长连接；推送连接请求重查登录状态时查询在线状态，
// 确认账号已不在线（被挤兑）后记录提示消息并触发 Kicked，由调用方停止续期、清登录态并回登录页。
public sealed class SessionMaintenance : IDisposable
{
    private readonly AuthService _authService;
    private readonly PushService _pushService;
    private readonly PushConnection _pushConnection;
    private readonly Func<bool> _isLoggedIn;
    /// <summary>
    /// Wait used by the renewal loop; when null is passed it falls back to Task.Delay, which throws
    /// an OperationCanceledException subtype on cancellation, and the loop relies on that to exit.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeSpan _renewalInterval;

    private CancellationTokenSource? _timerCts;
    /// <summary>
    /// One-slot semaphore, so at most one status query is in flight; a recheck that has to wait
    /// re-reads the state once it gets the slot.
    /// </summary>
    private readonly SemaphoreSlim _recheckGate = new(1, 1);

    /// <summary>被挤兑时的服务端提示消息（登录状态查询结果的 Message）；
    /// 由 <see cref="Kicked"/> 触发后由调用方读取、展示；非挤兑时为空串。</summary>
    public string SessionKickedMessage { get; private set; } = "";

    public SessionMaintenance(
        AuthService authService,
        PushService pushService,
        PushConnection pushConnection,
        Func<bool> isLoggedIn,
        Action onUserProfileChanged,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        TimeSpan? renewalInterval = null)
    {
        ArgumentNullException.ThrowIfNull(authService);
        ArgumentNullException.ThrowIfNull(pushService);
        ArgumentNullException.ThrowIfNull(pushConnection);
        ArgumentNullException.ThrowIfNull(isLoggedIn);
        ArgumentNullException.ThrowIfNull(onUserProfileChanged);
        _authService = authService;
        _pushService = pushService;
        _pushConnection = pushConnection;
        _isLoggedIn = isLoggedIn;
        _delay = delay ?? ((span, ct) => Task.Delay(span, ct));
        _renewalInterval = renewalInterval ?? TimeSpan.FromHours(6);

        // 推送连接要求重查登录状态 → 即刻查询在线状态确认是否被挤兑。
        _pushConnection.OnShouldRecheckLogin = () => LastRecheckTask = RecheckKickedAsync();

        // 用户资料变更通知直接转给调用方。
        _pushConnection.OnUserProfileChanged = onUserProfileChanged;
    }

    /// <summary>已确认被挤兑（账号不再在线）。</summary>
    public bool SessionKicked { get; private set; }

    public event EventHandler? Kicked;

    /// <summary>测试/调用方可 await 的调试钩子：<see cref="Start"/> 发起的立即续期 fire-and-forget 任务，方便确定性等待。</summary>
    internal Task? LastImmediateRenewalTask { get; private set; }

    /// <summary>测试辅助：推送连接要求重查登录状态时触发的
    /// <see cref="RecheckKickedAsync"/> 任务，供测试 await；生产代码不读它。</summary>
    internal Task? LastRecheckTask { get; private set; }

    public void Start()
    {
        // When logged out, nothing starts and kick state from an earlier session is left as it
        // was.
        if (!_isLoggedIn())
            return;

        // A new session starts unkicked; otherwise a second kick in the same run would go unnoticed.
        SessionKicked = false;
        SessionKickedMessage = "";

        // 启动即续期一次（确认生效），随后定时续期 + 推送长连接
        LastImmediateRenewalTask = RenewSessionAsync();

        // Cancelling and disposing the previous source stops any loop from an earlier Start, so
        // repeated calls leave one live loop.
        _timerCts?.Cancel();
        _timerCts?.Dispose();
        _timerCts = new CancellationTokenSource();
        // The loop task is discarded; RenewSessionAsync catches its own renewal failures, so a
        // failed renewal does not end the loop.
        _ = RenewalLoopAsync(_timerCts.Token);

        _pushConnection.Start();
    }

    public async Task StopAsync()
    {
        // The loop exits at its next delay or cancellation check; a renewal already in progress
        // still runs to completion.
        _timerCts?.Cancel();
        _timerCts = null;
        await _pushConnection.StopAsync().ConfigureAwait(false);
    }

    private async Task RenewalLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _delay(_renewalInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Handles a custom delay that returns normally instead of throwing after cancellation.
            if (ct.IsCancellationRequested)
                return;

            await RenewSessionAsync().ConfigureAwait(false);
        }
    }

    /// <summary>被挤兑重查：查询一次登录状态，确认账号确实不在线才记录并触发 <see cref="Kicked"/>。</summary>
    internal async Task RecheckKickedAsync()
    {
        // Cheap check before taking the semaphore: logged out or already kicked means there is
        // nothing to query.
        if (!_isLoggedIn() || SessionKicked)
            return;

        var shouldFireKicked = false;
        await _recheckGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // 闸门内二次检视：等锁期间会话可能已停止或已被上个重查判定，避免重复请求、重复触发。
            if (!_isLoggedIn() || SessionKicked)
                return;

            LoginStatus? status = null;
            try
            {
                // A throwing query leaves the session untouched; a failed probe is never treated
                // as a kick.
                status = await _pushService.CheckLoginStatusAsync().ConfigureAwait(false);
            }
            catch
            {
                // 探测失败维持现状。
            }

            // 查询成功且不在线才认定被挤兑。
            if (status is not null && !status.IsOnline)
            {
                SessionKickedMessage = status.Message;
                // Once set, later rechecks return early until Start clears it, so Kicked fires at
                // most once per started session.
                SessionKicked = true;
                shouldFireKicked = true;
            }
        }
        finally
        {
            _recheckGate.Release();
        }

        // 在闸门外触发 Kicked：订阅方可能同步调用 StopAsync 等操作，避免在持有闸门时回调。
        if (shouldFireKicked)
            Kicked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Does nothing when logged out; exceptions from RenewalAsync are swallowed, so the timer and
    /// Start never see a renewal error.
    /// </summary>
    public async Task RenewSessionAsync()
    {
        if (!_isLoggedIn())
            return;

        try
        {
            await _authService.RenewalAsync().ConfigureAwait(false);
        }
        catch
        {
            // 续期失败不影响下一轮定时续期。
        }
    }

    public void Dispose()
    {
        _timerCts?.Dispose();
        _recheckGate.Dispose();
    }
}
