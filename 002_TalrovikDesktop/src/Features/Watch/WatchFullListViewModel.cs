/*
 * Backs a full-screen paged list for one watch section. LoadAsync and SetAsc fetch the first page,
 * and LoadMore and LoadMoreIfNeeded append further pages of PageSize items, using the loaded count
 * as the offset. Every property write after an await goes through the injected dispatcher, which
 * by default posts to the Avalonia UI thread. Delete, clear and remove-from-playlist call the
 * service first and only then edit the loaded list and total locally, without refetching. Fetch
 * failures land in ErrorMessage and action failures in ActionError.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Watch;

namespace Talrovik.Desktop.Features.Watch;

/// <summary>「全部数据」全屏列表状态：首页区块入口（最近播放/云播历史/最近添加/稍后再看）分页载入、
/// 取消/删除/移出播放列表。</summary>
public sealed partial class WatchFullListViewModel : ObservableObject
{
    private const int PageSize = 60;

    /// <summary>
    /// Wait between starting playback and moving the played row to the top of the Recent list.
    /// </summary>
    private static readonly TimeSpan MarkPlayedReorderDelay = TimeSpan.FromSeconds(1);

    private readonly WatchService _service;
    private readonly Action<Action> _dispatch;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public WatchSection Section { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMore))]
    private IReadOnlyList<WatchItem> _items = Array.Empty<WatchItem>();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMore))]
    private int _totalCount;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _loadingMore;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _actionError;

    /// <summary>仅「最近添加」有意义；默认 false。</summary>
    [ObservableProperty] private bool _asc;

    /// <summary>
    /// Dispatch and delay can be supplied by the caller; when omitted, writes are posted to the UI
    /// thread and waits use Task.Delay.
    /// </summary>
    public WatchFullListViewModel(
        WatchService service,
        WatchSection section,
        Action<Action>? dispatch = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
        Section = section;
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _delay = delay ?? Task.Delay;
    }

    /// <summary>
    /// Example: 60 loaded of 150 total gives true, and 150 of 150 gives false; local deletions
    /// decrement TotalCount so the two stay comparable.
    /// </summary>
    public bool HasMore => Items.Count < TotalCount;

    public Task LoadAsync(CancellationToken ct = default)
        => LoadAsync(Asc, ct);

    private async Task LoadAsync(bool asc, CancellationToken ct)
    {
        _dispatch(() => IsLoading = true);
        await FetchAsync(reset: true, asc, ct).ConfigureAwait(true);
        _dispatch(() => IsLoading = false);
    }

    /// <summary>同值时保持按钮点击幂等，避免重复拉取首页。</summary>
    public void SetAsc(bool asc)
    {
        if (asc == Asc)
        {
            return;
        }

        _ = SetAscAsync(asc);
    }

    internal Task SetAscAsync(bool asc)
    {
        // Asc is posted before the fetch starts, so the apply step in FetchAsync accepts this page
        // but discards a page fetched for the previous order that arrives later.
        _dispatch(() => Asc = asc);
        return LoadAsync(asc, CancellationToken.None);
    }

    /// <summary>加载中或无更多则无操作。</summary>
    public void LoadMore()
    {
        if (!HasMore || LoadingMore || IsLoading)
        {
            return;
        }

        // Written directly rather than dispatched, so a second call made before the fetch finishes
        // returns at the guard above.
        LoadingMore = true;
        _ = LoadMoreFlowAsync();
    }

    internal async Task LoadMoreFlowAsync()
    {
        await FetchAsync(reset: false, CancellationToken.None).ConfigureAwait(true);
        _dispatch(() => LoadingMore = false);
    }

    /// <summary>滚动接近底部时触发：仅当请求的行已是已载入列表末行时才翻页。</summary>
    public void LoadMoreIfNeeded(int index)
    {
        // Only the last loaded row triggers paging: with 60 items, index 59 loads more and index
        // 58 does nothing.
        if (Items.Count == 0 || index != Items.Count - 1)
        {
            return;
        }

        LoadMore();
    }

    internal Task FetchAsync(bool reset, CancellationToken ct)
        => FetchAsync(reset, Asc, ct);

    private async Task FetchAsync(bool reset, bool asc, CancellationToken ct)
    {
        try
        {
            // Appending continues from the loaded count; with 120 items loaded, the next request
            // uses offset 120.
            var offset = reset ? 0 : Items.Count;
            var page = await PageRequestAsync(offset, asc, ct).ConfigureAwait(true);
            // Appending builds a new array rather than mutating, so assigning Items raises change
            // notification along with HasMore.
            var newItems = reset
                ? page.Items
                : Items.Concat(page.Items).ToArray();
            _dispatch(() =>
            {
                // A page fetched for an order that Asc no longer has is dropped.
                if (asc != Asc)
                {
                    return;
                }
                Items = newItems;
                TotalCount = page.TotalCount;
                ErrorMessage = null;
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _dispatch(() => ErrorMessage = Localized(ex));
        }
    }

    private Task<WatchPage> PageRequestAsync(int offset, bool asc, CancellationToken ct)
        => Section switch
        {
            WatchSection.Recent => _service.RecentWatchAsync(PageSize, offset, ct),
            WatchSection.Collection => _service.CollectionWatchAsync(0, 0, PageSize, offset, ct),
            WatchSection.Added => _service.RecentAddedAsync(PageSize, offset, asc, ct),
            WatchSection.Unlistened => _service.NotWatchedAsync(PageSize, offset, ct),
            _ => throw new InvalidOperationException($"未知区块: {Section}"),
        };

    /// <summary>点击播放后标记已看，约 1s 后将该项移到「最近播放」首行。
    /// fire-and-forget：播放启动不等待 mark/delay。</summary>
    public void MarkRecentPlayed(WatchItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Only rows in the Recent section that carry a file id are marked or moved.
        if (Section != WatchSection.Recent || string.IsNullOrEmpty(item.FileId))
        {
            return;
        }

        var fileId = item.FileId;
        // Both tasks start unawaited and independently: the reorder does not wait for the mark,
        // and a failed mark is silently ignored.
        _ = MarkRecentWatchedAsync(item.MultimediaId, fileId);
        _ = ReorderRecentAfterDelayAsync(fileId);
    }

    internal async Task MarkRecentWatchedAsync(int multimediaId, string fileId)
    {
        try
        {
            await _service.MarkWatchedAsync(multimediaId, new[] { fileId }).ConfigureAwait(true);
        }
        catch
        {
        }
    }

    internal async Task ReorderRecentAfterDelayAsync(string fileId)
    {
        try
        {
            await _delay(MarkPlayedReorderDelay, CancellationToken.None).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The row is searched for by FileId after the wait, because the list may have been
        // reloaded or edited in the meantime.
        var index = -1;
        for (var i = 0; i < Items.Count; i++)
        {
            if (Items[i].FileId == fileId)
            {
                index = i;
                break;
            }
        }

        // Not found (-1) or already first (0) means there is nothing to move.
        if (index <= 0)
        {
            return;
        }

        // Example: with [A, B, C] and C played, the list becomes [C, A, B] as a new list instance.
        var items = Items.ToList();
        var item = items[index];
        items.RemoveAt(index);
        items.Insert(0, item);
        _dispatch(() => Items = items);
    }

    /// <summary>「取消观看」：删最近播放；删后从已载入列表中移除并计数减一。</summary>
    public async Task DeleteRecentAsync(WatchItem item, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (string.IsNullOrEmpty(item.FileId))
        {
            return;
        }

        try
        {
            await _service.DeleteRecentWatchAsync(
                item.MultimediaId, new[] { item.FileId }, ct).ConfigureAwait(true);
            _dispatch(() =>
            {
                var list = new List<WatchItem>();
                // Every loaded row whose Id equals the deleted item's Id is dropped, not just the
                // first.
                list.AddRange(Items.Where(i => i.Id != item.Id));
                Items = list;
                // The total is clamped at zero so it never goes negative after it has been reset
                // or is stale.
                TotalCount = Math.Max(0, TotalCount - 1);
            });
        }
        catch (Exception ex)
        {
            _dispatch(() => ActionError = Localized(ex));
        }
    }

    /// <summary>清空最近播放。</summary>
    public async Task ClearRecentAsync(CancellationToken ct = default)
    {
        try
        {
            await _service.ClearRecentWatchAsync(ct).ConfigureAwait(true);
            _dispatch(() =>
            {
                // Both reset together, so HasMore becomes false and no further paging is
                // attempted.
                Items = Array.Empty<WatchItem>();
                TotalCount = 0;
            });
        }
        catch (Exception ex)
        {
            _dispatch(() => ActionError = Localized(ex));
        }
    }

    /// <summary>「移出播放列表」。</summary>
    public async Task RemovePlaylistAsync(WatchItem item, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        try
        {
            await _service.SetCollectionAsync(item.MultimediaId, false, ct).ConfigureAwait(true);
            _dispatch(() =>
            {
                var list = new List<WatchItem>();
                list.AddRange(Items.Where(i => i.Id != item.Id));
                Items = list;
                // Same local removal and clamped decrement as in DeleteRecentAsync, applied only
                // after the service call succeeds.
                TotalCount = Math.Max(0, TotalCount - 1);
            });
        }
        catch (Exception ex)
        {
            _dispatch(() => ActionError = Localized(ex));
        }
    }

    /// <summary>
    /// ApiException messages use its localized text; any other exception shows its raw Message.
    /// </summary>
    private static string Localized(Exception ex)
        => ex is ApiException api ? api.LocalizedMessage : ex.Message;
}
