using Avalonia.Threading;
using Zalbelor.Net.Networking;
using Zalbelor.Net.RecentOps;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Files;

public sealed partial class RecentOperationsViewModel : ObservableObject
{
    private const int PageSize = 30;
    private const int ItemsPageSize = 100;
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(45);
    private readonly RecentOperationsService _service;
    private readonly Action<Action> _dispatch;
    private readonly Func<DateTime> _now;
    private string? _lastData;
    private DateTime _lastLoadedAt = DateTime.MinValue;
    private int _reloadVersion;
    /// <summary>
    /// Maps item id to behavior type, which the delete request needs for each entry.
    /// </summary>
    private readonly Dictionary<string, string> _behaviorIndex = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Date, string BehaviorType), IReadOnlyList<string>> _expandedItemIds = new();

    [ObservableProperty] private IReadOnlyList<RecentOperationGroup> _groups = Array.Empty<RecentOperationGroup>();
    [ObservableProperty] private IReadOnlyList<RecentOperationTab> _tabs = DefaultTabs;
    [ObservableProperty] private int _selectedType;
    [ObservableProperty] private IReadOnlySet<string> _selectedIds = new HashSet<string>();
    [ObservableProperty] private int _count;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isLoadingMore;
    [ObservableProperty] private bool _hasMore;
    private int _loadedGroupCount;
    [ObservableProperty] private int _thumbnailReloadToken;
    [ObservableProperty] private bool? _recordingEnabled;
    [ObservableProperty] private string? _toast;
    [ObservableProperty] private bool _toastIsError;
    [ObservableProperty] private bool _recordsHidden;

    public static IReadOnlyList<RecentOperationTab> DefaultTabs =>
        [
            new(0, Localization.L.T("全部")),
            new(1, Localization.L.T("浏览")),
            new(2, Localization.L.T("移动复制")),
            new(3, Localization.L.T("重命名")),
        ];

    public RecentOperationsViewModel(
        RecentOperationsService service,
        Action<Action>? dispatch = null,
        Func<DateTime>? now = null,
        FilesViewModel? filesModel = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
        // By default, writes are posted to the UI thread and land after the current call returns.
        _dispatch = dispatch
                    ?? (action => Dispatcher.UIThread.Post(action));
        _now = now ?? (() => DateTime.UtcNow);
        FilesModel = filesModel;
    }

    public FilesViewModel? FilesModel { get; }

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Null means unknown. A failed query is ignored and leaves it null, so the next load asks
        // again.
        if (RecordingEnabled is null)
        {
            try
            {
                var enabled = await _service.IsRecordingEnabledAsync(ct).ConfigureAwait(true);
                _dispatch(() => RecordingEnabled = enabled);
            }
            catch
            {
            }
        }
        await ReloadAsync(ct).ConfigureAwait(true);
    }

    public Task ReloadAsync(CancellationToken ct = default) => ReloadAsync(SelectedType, ct);

    private async Task ReloadAsync(int operationType, CancellationToken ct)
    {
        // Reset the paging cursor and offset before the request, so a reload never continues an
        // earlier listing.
        var version = ++_reloadVersion;
        _lastData = null;
        _loadedGroupCount = 0;
        _dispatch(() => Tabs = DefaultTabs);
        _dispatch(() => IsLoading = true);
        try
        {
            var page = await _service
                .ListAsync(0, 0, 0, PageSize, null, operationType, ct)
                .ConfigureAwait(true);
            // A newer reload has started since this request; its result wins.
            if (version != _reloadVersion) return;
            Apply(page, reset: true);
            // Stamped only after a successful load, so a failed or cancelled load stays stale.
            _lastLoadedAt = _now();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ShowToast(Localized(ex), isError: true);
        }
        finally
        {
            if (version == _reloadVersion) _dispatch(() => IsLoading = false);
            // Bumped even on failure or cancellation so the view always re-requests thumbnails.
            _dispatch(() => ThumbnailReloadToken++);
        }
    }

    /// <summary>Quietly refreshes the open panel when the cached snapshot is older than
    /// <see cref="StaleAfter"/>. 115 only writes a new operation when the user actually
    /// acts, so an unfresh open must not re-render (and visibly flash) the same list.</summary>
    public async Task RefreshIfStaleAsync(CancellationToken ct = default)
    {
        // An empty panel or an active load is left to the regular load path.
        if (Groups.Count == 0 || IsLoading || IsLoadingMore) return;
        if (_now() - _lastLoadedAt <= StaleAfter) return;
        await ReloadAsync(ct).ConfigureAwait(true);
    }

    public async Task LoadMoreAsync(CancellationToken ct = default)
    {
        if (!HasMore || IsLoadingMore || IsLoading) return;
        var version = _reloadVersion;
        _dispatch(() => IsLoadingMore = true);
        try
        {
            var page = await _service
                .ListAsync(0, 0, _loadedGroupCount, PageSize, _lastData, SelectedType, ct)
                .ConfigureAwait(true);
            // A reload started meanwhile; this page belongs to the listing it replaced.
            if (version != _reloadVersion) return;
            Apply(page, reset: false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ShowToast(Localized(ex), isError: true);
        }
        finally
        {
            _dispatch(() => IsLoadingMore = false);
        }
    }

    private void Apply(RecentOperationsPage page, bool reset)
    {
        // Appended pages build on the groups already published.
        IReadOnlyList<RecentOperationGroup> newGroups = reset
            ? page.Groups.ToArray()
            : Groups
                  .Concat(page.Groups)
                  .ToArray();
        if (reset)
        {
            // The index and member cache only grow while appending; only a reset drops them.
            _behaviorIndex.Clear();
            _expandedItemIds.Clear();
        }
        _lastData = page.LastData;
        // This counts groups, not items, and is the offset for the next page.
        _loadedGroupCount += page.Groups.Count;
        foreach (var group in page.Groups)
        {
            foreach (var item in group.Items)
            {
                _behaviorIndex[item.Id] = group.BehaviorType;
            }
        }
        // If the server reports a total, compare the loaded group count with it (total 75, 60
        // loaded: more to fetch). Otherwise a full page of 30 implies more. An empty page always
        // ends paging.
        var hasMore = page.Groups.Count > 0 && (page.Count > 0
            ? _loadedGroupCount < page.Count
            : page.Groups.Count >= PageSize);
        _dispatch(() =>
        {
            Groups = newGroups;
            // Appending keeps the selection, because earlier ids are still listed.
            if (reset) SelectedIds = new HashSet<string>();
            // An empty tab list keeps the defaults set at the start of the reload.
            if (page.Tabs.Count > 0) Tabs = page.Tabs;
            Count = page.Count;
            HasMore = hasMore;
        });
    }

    public void SetType(int type)
    {
        if (type == SelectedType) return;
        // Fire-and-forget is intended: the handler returns immediately. Tests
        // await SetTypeAsync so they drive the reload deterministically.
        _ = SetTypeAsync(type);
    }

    internal Task SetTypeAsync(int type)
    {
        _dispatch(() => SelectedType = type);
        // The type is passed in explicitly because the SelectedType write is only posted and may
        // not have run yet.
        return ReloadAsync(type, CancellationToken.None);
    }

    public bool IsSelected(string id) => SelectedIds.Contains(id);

    public void ToggleSelect(string id)
    {
        // A new set per change, so the property setter sees a new instance and notifies.
        var next = new HashSet<string>(SelectedIds);
        if (!next.Remove(id)) next.Add(id);
        _dispatch(() => SelectedIds = next);
    }

    public int SelectedCount => SelectedIds.Count;

    /// <summary>State of one day group's members against the selection:
    /// 0 = none, 1 = some, 2 = all. Drives the day header checkbox.</summary>
    public int DateSelectionState(string date)
    {
        var ids = ItemIds(date);
        if (ids.Count == 0) return 0;
        var picked = ids.Count(SelectedIds.Contains);
        if (picked == 0) return 0;
        return picked == ids.Count ? 2 : 1;
    }

    public void ToggleDate(string date) => _ = ToggleDateAsync(date);

    internal async Task ToggleDateAsync(string date, CancellationToken ct = default)
    {
        // One day can hold several groups, one per behavior type.
        var targets = Groups.Where(g => g.Date == date).ToList();
        if (targets.Count == 0) return;
        // Only a fully selected day is deselected; none or some selects everything.
        var select = DateSelectionState(date) != 2;
        var next = new HashSet<string>(SelectedIds);
        Mutate(next, targets.SelectMany(g => g.Items.Select(i => i.Id)), select);
        PublishSelection(next);
        // A day can hold far more members than the page limit, so once the
        // loaded page is applied, resolve and fold in the remainder.
        foreach (var group in targets)
        {
            var all = await AllItemIdsAsync(group, ct).ConfigureAwait(true);
            // Publish again only if the full member list added or removed something beyond the
            // page.
            if (Mutate(next, all, select)) PublishSelection(next);
        }
    }

    public void ClearSelection() => _dispatch(() => SelectedIds = new HashSet<string>());

    public bool IsGroupSelected(RecentOperationGroup group) =>
        group.Items.Count > 0 && group.Items.All(item => SelectedIds.Contains(item.Id));

    /// <summary>Toggles every member of one group (a move that dragged companions along,
    /// or a rename). Deduped against the rest of the selection.</summary>
    public void ToggleGroup(RecentOperationGroup group) => _ = ToggleGroupAsync(group);

    internal async Task ToggleGroupAsync(RecentOperationGroup group, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(group);
        var select = !IsGroupSelected(group);
        var next = new HashSet<string>(SelectedIds);
        Mutate(next, group.Items.Select(i => i.Id), select);
        PublishSelection(next);
        var all = await AllItemIdsAsync(group, ct).ConfigureAwait(true);
        if (Mutate(next, all, select)) PublishSelection(next);
    }

    private List<string> ItemIds(string date) =>
        Groups.Where(g => g.Date == date).SelectMany(g => g.Items.Select(i => i.Id)).ToList();

    /// <summary>Applies <paramref name="select"/> to a batch with one pass, avoiding
    /// quadratic work when a folder holds hundreds of files. Returns whether anything
    /// actually changed.</summary>
    private static bool Mutate(HashSet<string> set, IEnumerable<string> ids, bool select)
    {
        var changed = false;
        foreach (var id in ids)
        {
            // Compound assignment rather than a short-circuit, so every id is applied even after
            // the first change.
            changed |= select ? set.Add(id) : set.Remove(id);
        }
        return changed;
    }

    private void PublishSelection(HashSet<string> ids)
    {
        // Publish a copy, because the caller keeps mutating next after the post. The setter only
        // raises a change when it gets a different instance, and the UI must not see later edits
        // without a notification.
        var snapshot = new HashSet<string>(ids);
        _dispatch(() => SelectedIds = snapshot);
    }

    /// <summary>A group's 30-entry page plus every member fetched here: a folder, a
    /// day or a dragged-along bundle routinely exceeds the page limit, and 115 serves
    /// each behavior type's detail separately, so those entries would otherwise be
    /// undeletable. The resolved ids are folded in so deletion sees them, while the
    /// displayed grid keeps its own page.</summary>
    private async Task<IReadOnlyList<string>> AllItemIdsAsync(
        RecentOperationGroup group,
        CancellationToken ct)
    {
        var loaded = group.Items.Select(item => item.Id).ToList();
        // No fetch when the page already holds the whole group or the key is incomplete.
        if (group.Total <= loaded.Count || group.Date.Length == 0 || group.BehaviorType.Length == 0)
        {
            return loaded;
        }
        var key = (group.Date, group.BehaviorType);
        if (_expandedItemIds.TryGetValue(key, out var cached)) return cached;
        try
        {
            var ids = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var offset = 0;
            while (true)
            {
                var (items, total) = await _service
                    .ItemsAsync(group.Date, group.BehaviorType, offset, ItemsPageSize, ct)
                    .ConfigureAwait(true);
                // An empty page ends the loop even when the reported total is higher.
                if (items.Count == 0) break;
                offset += items.Count;
                foreach (var item in items)
                {
                    if (seen.Add(item.Id)) ids.Add(item.Id);
                }
                // A short page or an offset that reaches the total is the last page. With 250
                // members this takes fetches at offsets 0, 100 and 200.
                if (items.Count < ItemsPageSize || offset >= total) break;
            }
            // Nothing fetched: fall back to the page ids and cache nothing, so a later call asks
            // again.
            if (ids.Count == 0) return loaded;
            // Page ids are appended after the fetched ones, so the result always covers what is
            // displayed.
            foreach (var id in loaded)
            {
                if (seen.Add(id)) ids.Add(id);
            }
            foreach (var id in ids)
            {
                _behaviorIndex[id] = group.BehaviorType;
            }
            // The cache is keyed by day and type and lives until the next reset reload.
            _expandedItemIds[key] = ids;
            return ids;
        }
        catch (OperationCanceledException)
        {
            return loaded;
        }
        catch (Exception ex)
        {
            ShowToast(Localized(ex), isError: true);
            return loaded;
        }
    }

    public async Task<IReadOnlyList<RecentOperationItem>> LoadItemsAsync(
        string date,
        string behaviorType,
        CancellationToken ct = default)
    {
        try
        {
            var (items, _) = await _service
                .ItemsAsync(date, behaviorType, 0, ItemsPageSize, ct)
                .ConfigureAwait(true);
            // Indexed like a listed page's items, so a record ticked from here can be deleted.
            foreach (var item in items) _behaviorIndex[item.Id] = behaviorType;
            return items;
        }
        catch (Exception ex)
        {
            ShowToast(Localized(ex), isError: true);
            return Array.Empty<RecentOperationItem>();
        }
    }

    public async Task DeleteSelectedAsync(CancellationToken ct = default)
    {
        var entries = new List<(string BehaviorType, string Id)>();
        // Ids without a known behavior type are dropped, so the count in the toast is the count
        // actually sent.
        foreach (var id in SelectedIds)
        {
            if (_behaviorIndex.TryGetValue(id, out var behavior))
            {
                entries.Add((behavior, id));
            }
        }
        await DeleteEntriesAsync(
            entries,
            Localization.L.F("已删除 {0} 条记录", entries.Count),
            ct).ConfigureAwait(true);
    }

    /// <summary>Deletes every record of one group: a move bundle, a day's operations or
    /// a whole folder. "Every record" is on the server side so a day or folder holding
    /// more than the 30-entry page is never left behind.</summary>
    public async Task DeleteGroupAsync(RecentOperationGroup group, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(group);
        List<(string BehaviorType, string Id)> entries;
        if (group.Items.Count == 0)
        {
            // Folder rows carry only the folder id; deleting by the day instead wipes
            // every record of that day, not just the folder.
            var folderId = group.RelationId;
            // With no id there are no entries, and the delete returns without a request.
            entries = string.IsNullOrEmpty(folderId)
                ? new List<(string, string)>()
                : new List<(string, string)> { (group.BehaviorType, folderId) };
        }
        else
        {
            // Resolve every member by id, not the contiguous 0..Total offset range:
            // 115 may credit an operation to the wrong day, so offset slicing leaves
            // members only the move-row aggregate endpoint can clear.
            var ids = await AllItemIdsAsync(group, ct).ConfigureAwait(true);
            entries = ids.Select(id => (group.BehaviorType, id)).ToList();
        }

        await DeleteEntriesAsync(entries, Localization.L.T("已删除记录"), ct).ConfigureAwait(true);
    }

    private async Task DeleteEntriesAsync(
        List<(string BehaviorType, string Id)> entries,
        string successText,
        CancellationToken ct)
    {
        if (entries.Count == 0) return;
        try
        {
            await _service
                .DeleteAsync(entries, _lastData, ct)
                .ConfigureAwait(true);
            ShowToast(successText, isError: false);
            // The reload clears the selection, the behavior index and the member cache.
            await ReloadAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowToast(Localized(ex), isError: true);
        }
    }

    public async Task ClearAllAsync(CancellationToken ct = default)
    {
        try
        {
            await _service.ClearAsync(0, ct).ConfigureAwait(true);
            ShowToast(Localization.L.T("已清空全部记录"), isError: false);
            await ReloadAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowToast(Localized(ex), isError: true);
        }
    }

    public async Task ToggleRecordingAsync(CancellationToken ct = default)
    {
        // Lifted negation: null (state unknown) becomes null and then falls back to true, so an
        // unknown state turns recording on. true becomes false and false becomes true.
        var target = !RecordingEnabled ?? true;
        try
        {
            await _service.SetRecordingEnabledAsync(target, ct).ConfigureAwait(true);
            _dispatch(() => RecordingEnabled = target);
            ShowToast(target
                          ? Localization.L.T("已开启操作记录")
                          : Localization.L.T("已关闭操作记录"),
                isError: false);
            // Only turning recording on reloads the list.
            if (target) await ReloadAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowToast(Localized(ex), isError: true);
        }
    }

    private void ShowToast(string text, bool isError)
    {
        _dispatch(() =>
        {
            Toast = text;
            ToastIsError = isError;
        });
    }

    /// <summary>
    /// Fall back to the raw message for non-API errors.
    /// </summary>
    private static string Localized(Exception ex) =>
        (ex as ApiException)?.LocalizedMessage ?? ex.Message;
}
