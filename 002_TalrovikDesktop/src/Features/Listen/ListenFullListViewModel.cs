/*
 * Backs a paged listen list whose backend endpoint is picked by Section. LoadAsync and
 * LoadMoreAsync both go through FetchAsync: a reset fetch replaces Items with the first page, and
 * a load-more fetch appends the next page using the loaded count as its offset. Changing Asc
 * starts a reload through OnAscChanged, and SetAscAsync hands that task back to the caller. The
 * mark, delete, clear and unfavorite actions call the service first and change local Items only
 * after it succeeds. Items, TotalCount and the loading and error flags are assigned only inside
 * _dispatch actions, so by default they change later on the UI thread.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Files;
using Zalbelor.Net.Listen;
using Zalbelor.Net.Networking;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// 听歌全量列表（最近收听 / 收藏 / 最近添加 / 未听列表）共用的 ViewModel：分页加载、上拉加载更多、
/// 播放标记 + 延迟重排、删除单条、清空、移出收藏。按 Section 路由到对应的后端接口，每页 60 条。
/// </summary>
public sealed partial class ListenFullListViewModel : ObservableObject
{
    /// <summary>
    /// This is both the request limit and the page step, because the next offset is Items.Count;
    /// after two full pages the offset is 120.
    /// </summary>
    private const int PageSize = 60;
    private static readonly TimeSpan RecentReorderDelay = TimeSpan.FromSeconds(1);

    private readonly ListenService _service;
    /// <summary>
    /// Injected so that callers can run assignments inline instead of posting them to the UI
    /// thread.
    /// </summary>
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Only ReorderAfterDelayAsync awaits this, with RecentReorderDelay and the caller's token.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMore))]
    private int _totalCount;

    /// <summary>
    /// Items is always replaced with a new list and never mutated in place, so each change raises
    /// HasMore and PlayableFiles notifications.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMore))]
    [NotifyPropertyChangedFor(nameof(PlayableFiles))]
    private IReadOnlyList<ListenItem> _items = Array.Empty<ListenItem>();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _loadingMore;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _actionError;
    [ObservableProperty] private bool _asc;

    /// <summary>该页的 ListenSection（只读）。</summary>
    public ListenSection Section { get; }

    // Asc 变更触发的重载任务；SetAscAsync 返回它，供调用方等待「改排序」后的加载结果。
    private Task _pendingAscReload = Task.CompletedTask;

    // Set synchronously when a load-more starts; cleared through _dispatch after the new Items land.
    private bool _loadMoreInFlight;

    /// <param name="service">ListenService 门面。</param>
    /// <param name="section">最近收听 / 收藏 / 最近添加 / 未听列表。</param>
    /// <param name="dispatch">
    /// 状态赋值的派发方式：默认经 Avalonia 的 <see cref="Dispatcher.UIThread"/> 把赋值送到 UI 线程。
    /// </param>
    /// <param name="delay">延迟实现（默认 Task.Delay），重排前的等待经它完成。</param>
    public ListenFullListViewModel(
        ListenService service,
        ListenSection section,
        Action<Action>? dispatch = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
        Section = section;
        // Post queues the action, so a property set this way is not yet visible when _dispatch
        // returns.
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _delay = delay ?? Task.Delay;
    }

    /// <summary>已加载条数是否还比后端总数少。</summary>
    public bool HasMore => Items.Count < TotalCount;

    /// <summary>当前已加载项映射到 Zalbelor.Net.Files.FileItem（可播放的音频才出现）。</summary>
    public IReadOnlyList<FileItem> PlayableFiles =>
        new ReadOnlyCollection<FileItem>(
            Items.Select(i => i.AsFileItem).Where(f => f is not null).Cast<FileItem>().ToList());

    /// <summary>切换「最近添加」排序，返回由此触发的重载任务。</summary>
    internal Task SetAscAsync(bool value)
    {
        // The generated setter calls OnAscChanged only when the value actually differs; setting
        // the same value returns the previous, possibly completed, reload task.
        Asc = value;
        return _pendingAscReload;
    }

    partial void OnAscChanged(bool value)
    {
        // A reload that is already running is not cancelled; FetchAsync drops its page instead if
        // Asc has changed by the time it lands.
        _pendingAscReload = LoadAsync();
    }

    /// <summary>从首页重新加载列表（失败留 ErrorMessage）。</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        _dispatch(() => IsLoading = true);
        await FetchAsync(reset: true, ct).ConfigureAwait(true);
        // FetchAsync catches every exception, so this line runs after success, failure or
        // cancellation alike.
        _dispatch(() => IsLoading = false);
    }

    /// <summary>上拉加载更多。</summary>
    public void LoadMore() => _ = LoadMoreAsync(CancellationToken.None);

    internal async Task LoadMoreAsync(CancellationToken ct)
    {
        // The observable flags are only set through _dispatch, which by default posts, so
        // _loadMoreInFlight is set right away to stop a second call made before they land.
        if (!HasMore || LoadingMore || IsLoading || _loadMoreInFlight)
        {
            return;
        }

        // This flag is set before the first await, so a second call in the same turn sees it and
        // returns.
        _loadMoreInFlight = true;
        _dispatch(() => LoadingMore = true);
        await FetchAsync(reset: false, ct).ConfigureAwait(true);
        _dispatch(() =>
        {
            LoadingMore = false;
            // The flag is cleared in an action queued after the one that assigns the new Items, so
            // HasMore already reflects the appended page.
            _loadMoreInFlight = false;
        });
    }

    /// <summary>
    /// 滚动接近底部时补加载：最后一项可见时触发 LoadMore。
    /// </summary>
    public void LoadMoreIfNeeded(int currentIndex)
    {
        // Only the exact last index triggers a load; with 60 items, index 59 loads and 58 does
        // not. An empty list never triggers, so the first page must come from LoadAsync.
        if (Items.Count == 0 || currentIndex != Items.Count - 1)
        {
            return;
        }
        LoadMore();
    }

    /// <summary>reset 时从 offset 0 取首页并替换；否则以已加载条数为 offset 追加下一页。</summary>
    private async Task FetchAsync(bool reset, CancellationToken ct)
    {
        try
        {
            // Items is read before the request, and again after the await when building the
            // appended list.
            var offset = reset ? 0 : Items.Count;
            // Captured before the request so the dispatched check can tell whether the order
            // changed while the page was in flight.
            var asc = Asc;
            var page = await PageRequestAsync(offset, ct).ConfigureAwait(true);
            var newItems = reset
                ? page.Items.ToList()
                : Items.Concat(page.Items).ToList();
            _dispatch(() =>
            {
                // A page fetched for an order that Asc no longer has is dropped.
                if (asc != Asc)
                {
                    return;
                }
                Items = newItems;
                // The server total drives HasMore; for example, with 120 of 130 loaded it is true,
                // and after the next page of 10 it becomes false.
                TotalCount = page.TotalCount;
                ErrorMessage = null;
            });
        }
        catch (Exception ex) when (IsCancellation(ex))
        {
            // 取消不是失败：保留旧 Items，不写任何状态
        }
        catch (Exception ex)
        {
            // A failed fetch keeps the existing Items, and ErrorMessage is cleared only by the
            // next successful fetch.
            _dispatch(() => ErrorMessage = Localized(ex));
        }
    }

    /// <summary>按 Section 选择分页接口。</summary>
    private Task<ListenPage> PageRequestAsync(int offset, CancellationToken ct) => Section switch
    {
        ListenSection.Recent => _service.RecentListenAsync(PageSize, offset, ct),
        ListenSection.Collection => _service.CollectionListenAsync(0, 0, PageSize, offset, ct),
        ListenSection.Added => _service.RecentAddedAsync(PageSize, offset, Asc, ct),
        ListenSection.Unlistened => _service.NotListenedAsync(PageSize, offset, ct),
        _ => throw new InvalidOperationException($"未知的 ListenSection: {Section}"),
    };

    /// <summary>播放最近收听中的一项：标记单条已听 + 1s 后把它移到首位。</summary>
    public void MarkRecentPlayed(ListenItem item) => _ = MarkRecentPlayedAsync(item, CancellationToken.None);

    internal async Task MarkRecentPlayedAsync(ListenItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Calls from any other section, or for an item with a null or empty FileId, do nothing.
        if (Section != ListenSection.Recent || string.IsNullOrEmpty(item.FileId))
        {
            return;
        }

        var fileId = item.FileId!;
        // Both tasks are started before either is awaited, so the reorder delay runs while the
        // mark request is still pending.
        var markTask = ReportListenedAsync(item.MultimediaId, fileId, ct);
        var reorderTask = ReorderAfterDelayAsync(fileId, ct);
        // 两条并行推进；本方法在两者都结束后才返回。
        await Task.WhenAll(markTask, reorderTask).ConfigureAwait(true);
    }

    private async Task ReportListenedAsync(int multimediaId, string fileId, CancellationToken ct)
    {
        try
        {
            await _service
                .MarkListenedAsync(multimediaId, [fileId], ct)
                .ConfigureAwait(true);
        }
        catch
        {
            // 静默：标记失败不影响列表
        }
    }

    private async Task ReorderAfterDelayAsync(string fileId, CancellationToken ct)
    {
        try
        {
            await _delay(RecentReorderDelay, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return; // 取消时不重排
        }

        // The snapshot is taken after the delay, so it includes pages loaded in the meantime; the
        // first item with a matching FileId is the one moved.
        var items = Items.ToList();
        var index = items.FindIndex(i => i.FileId == fileId);
        // An index of -1 means the item is no longer loaded, and 0 means it is already first.
        if (index <= 0)
        {
            // 不存在或本来就在首位：不重排
            return;
        }

        var moved = items[index];
        items.RemoveAt(index);
        items.Insert(0, moved);
        _dispatch(() => Items = items);
    }

    /// <summary>从最近收听删除单条，成功后本地按 Id 移除；失败写 ActionError。</summary>
    public async Task DeleteRecentAsync(ListenItem item, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (string.IsNullOrEmpty(item.FileId))
        {
            return;
        }

        try
        {
            await _service
                .DeleteRecentListenAsync(item.MultimediaId, [item.FileId!], ct)
                .ConfigureAwait(true);
            // Removal matches on Id rather than FileId, so every loaded entry sharing that Id is
            // dropped.
            var next = Items.Where(i => i.Id != item.Id).ToList();
            _dispatch(() =>
            {
                Items = next;
                // The count is clamped so that a TotalCount of 0 stays at 0 instead of going
                // negative.
                TotalCount = Math.Max(0, TotalCount - 1);
            });
        }
        catch (Exception ex)
        {
            // Action failures go to ActionError rather than ErrorMessage, so the list's load error
            // state is left alone.
            _dispatch(() => ActionError = Localized(ex));
        }
    }

    /// <summary>清空最近收听。</summary>
    public async Task ClearRecentAsync(CancellationToken ct = default)
    {
        try
        {
            await _service.ClearRecentListenAsync(ct).ConfigureAwait(true);
            _dispatch(() =>
            {
                // The local list is emptied only after the server call succeeds; on failure the
                // old Items stay in place.
                Items = Array.Empty<ListenItem>();
                TotalCount = 0;
            });
        }
        catch (Exception ex)
        {
            _dispatch(() => ActionError = Localized(ex));
        }
    }

    /// <summary>把项移出收藏，成功后本地按 Id 移除；失败写 ActionError。</summary>
    public async Task RemovePlaylistAsync(ListenItem item, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        try
        {
            // Passing false removes the collection mark; this method does not check Section before
            // calling the service.
            await _service.SetCollectionAsync(item.MultimediaId, false, ct).ConfigureAwait(true);
            var next = Items.Where(i => i.Id != item.Id).ToList();
            _dispatch(() =>
            {
                Items = next;
                TotalCount = Math.Max(0, TotalCount - 1);
            });
        }
        catch (Exception ex)
        {
            _dispatch(() => ActionError = Localized(ex));
        }
    }

    /// <summary>
    /// An ApiException flagged IsCancelled counts as a cancellation too, so FetchAsync writes no
    /// state for it.
    /// </summary>
    private static bool IsCancellation(Exception ex) =>
        ex is OperationCanceledException || (ex is ApiException apiEx && apiEx.IsCancelled);

    /// <summary>
    /// An ApiException's LocalizedMessage is shown when present; any other exception falls back to
    /// its raw Message.
    /// </summary>
    private static string Localized(Exception ex) => ex switch
    {
        ApiException apiEx => apiEx.LocalizedMessage,
        _ => ex.Message,
    };
}
