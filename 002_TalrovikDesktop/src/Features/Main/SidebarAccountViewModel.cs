/*
 * Keeps the sidebar's user and storage-space data current by calling UserService and publishing
 * results through the injected dispatch delegate. LoadAsync fetches both at startup; later, four
 * space-related events share one 2 s debounce before a space-only refresh, while a profile change
 * triggers an immediate user-then-space refresh. Fetch failures become null, so refreshes keep the
 * previous values. Debounce state lives in one CancellationTokenSource that is replaced on each
 * space event.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Main;

/// <summary>
/// 左侧栏账号区 ViewModel（M4b.2）。
/// 持有 <see cref="UserInfo"/>（头像 + 用户名）和 <see cref="SpaceInfo"/>（空间条数据）。
/// 订阅 <see cref="ISidebarAccountEvents"/> 5 个事件：4 个空间条触发事件通过 2 s 防抖后刷新空间；
/// <c>UserProfileDidChange</c> 直接立即刷新用户 + 空间。
/// UI 线程调度与延时均通过可注入的委托完成，测试可注入 fake。
/// </summary>
public sealed partial class SidebarAccountViewModel : ObservableObject
{
    /// <summary>
    /// Example: events at 0 s and 1.5 s cancel the first wait, so one refresh runs at about 3.5 s.
    /// </summary>
    private static readonly TimeSpan DebounceInterval = TimeSpan.FromSeconds(2);

    private readonly UserService _userService;
    private readonly ISidebarAccountEvents _events;
    private readonly Action<SpaceInfo> _onSpaceUpdated;
    private readonly Action<Action> _dispatch;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// Only read or replaced inside RestartDebounce, which runs through _dispatch, so events
    /// arriving on different threads do not race over it.
    /// </summary>
    private CancellationTokenSource? _debounceCts;

    [ObservableProperty]
    public partial UserInfo? User { get; set; }

    [ObservableProperty]
    public partial SpaceInfo? Space { get; set; }

    /// <summary>
    /// 构造函数。除 <paramref name="userService"/> 和 <paramref name="events"/> 外，其余参数均可省略，
    /// 省略时使用默认实现。
    /// </summary>
    public SidebarAccountViewModel(
        UserService userService,
        ISidebarAccountEvents events,
        Action<SpaceInfo>? onSpaceUpdated = null,
        Action<Action>? dispatch = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(userService);
        ArgumentNullException.ThrowIfNull(events);

        _userService = userService;
        _events = events;
        _onSpaceUpdated = onSpaceUpdated ?? (_ => { });
        // The default posts to the Avalonia UI thread, so observable properties change where
        // bindings expect them.
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _delay = delay ?? Task.Delay;

        // The four space events share one handler and therefore one debounce window.
        _events.UploadTaskCompleted += OnSpaceUsageEvent;
        _events.ExtractTaskCompleted += OnSpaceUsageEvent;
        _events.ShareReceiveCompleted += OnSpaceUsageEvent;
        _events.SpaceUsageDidChange += OnSpaceUsageEvent;
        _events.UserProfileDidChange += OnUserProfileDidChange;
    }

    /// <summary>防抖结束后启动的空间刷新 Task。测试可 await。</summary>
    internal Task? LastSpaceRefreshTask { get; private set; }

    /// <summary>
    /// <see cref="OnUserProfileDidChange"/> 立即触发的完整刷新 Task（用户 + 空间）。
    /// 测试可 await 以验证 UserInfo / SpaceInfo 已更新。
    /// </summary>
    internal Task? LastProfileRefreshTask { get; private set; }

    /// <summary>启动时拉取用户 + 空间（含头像）。失败不抛。</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Both requests start before either is awaited, so they run concurrently.
        var userTask = TryUserInfoAsync(ct);
        var spaceTask = TrySpaceInfoAsync(ct);

        var freshUser = await userTask.ConfigureAwait(false);
        var freshSpace = await spaceTask.ConfigureAwait(false);

        // Unlike the refresh methods, a failed fetch here assigns null.
        _dispatch(() =>
        {
            User = freshUser;
            Space = freshSpace;
            if (freshSpace is not null)
            {
                _onSpaceUpdated(freshSpace);
            }
        });
    }

    /// <summary>
    /// 刷新用户 + 空间（立即）。
    /// 也供 <see cref="OnUserProfileDidChange"/> 复用。
    /// 失败时保留上次数据不抛异常。
    /// </summary>
    public async Task RefreshProfileAsync(CancellationToken ct = default)
    {
        var freshUser = await TryUserInfoAsync(ct).ConfigureAwait(false);
        // Null means the fetch failed; the current User is kept.
        if (freshUser is not null)
        {
            _dispatch(() => { User = freshUser; });
        }

        // Runs only after the user fetch has finished, not in parallel with it.
        await RefreshSpaceAsync(ct).ConfigureAwait(false);
    }

    /// <summary>单独刷新空间（不重复拉用户 API）。失败时不抛。</summary>
    public async Task RefreshSpaceAsync(CancellationToken ct = default)
    {
        var freshSpace = await TrySpaceInfoAsync(ct).ConfigureAwait(false);
        if (freshSpace is not null)
        {
            _dispatch(() =>
            {
                Space = freshSpace;
                _onSpaceUpdated(freshSpace);
            });
        }
    }

    // MARK: - Private helpers

    private async Task<UserInfo?> TryUserInfoAsync(CancellationToken ct)
    {
        // Every exception, including cancellation, is turned into null.
        try { return await _userService.UserInfoAsync(ct).ConfigureAwait(false); }
        catch { return null; }
    }

    private async Task<SpaceInfo?> TrySpaceInfoAsync(CancellationToken ct)
    {
        try { return await _userService.SpaceInfoAsync(ct).ConfigureAwait(false); }
        catch { return null; }
    }

    // MARK: - Event handlers (all dispatched to UI thread)

    /// <summary>上传 / 解压 / 接收转存 / 空间变化时触发。来自任意线程，统一 dispatch 到 UI。</summary>
    private void OnSpaceUsageEvent() => _dispatch(RestartDebounce);

    /// <summary>取消上一次 pending Task 并启动新的 2s CTS。</summary>
    private void RestartDebounce()
    {
        // Cancelling before disposing makes the pending delay end with OperationCanceledException,
        // so that older wait never refreshes.
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();

        var cts = new CancellationTokenSource();
        _debounceCts = cts;

        // Not awaited; the handler returns at once and the wait continues in the background.
        _ = DebounceThenRefreshAsync(cts.Token);
    }

    private async Task DebounceThenRefreshAsync(CancellationToken ct)
    {
        try
        {
            await _delay(DebounceInterval, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // 被新事件推翻，正常——新 CTS 已由 RestartDebounce 创建
            return;
        }

        // Covers a delay delegate that completes normally even though the token was cancelled.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        // No token is passed, so once the wait is over, later events cannot cancel this refresh.
        LastSpaceRefreshTask = RefreshSpaceAsync();
        await LastSpaceRefreshTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Not debounced: each event starts its own refresh and replaces LastProfileRefreshTask.
    /// </summary>
    private void OnUserProfileDidChange()
    {
        // 直接用 RefreshProfileAsync（先拉用户，再拉空间）
        LastProfileRefreshTask = RefreshProfileAsync();
    }
}
