/*
 * View model for one listen item's detail screen. It loads the detail, every page of files, child
 * items and related categories in parallel, then applies the results to observable properties
 * through a dispatch delegate, which by default posts to the UI thread. Sort and Asc are captured
 * before a file fetch and compared again when the result is applied, so a list fetched for an
 * older sort is dropped. Actions call the service and then either patch a local list or reload.
 * Load failures go to ErrorMessage and action failures to ActionError, while cancellations are
 * ignored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using Zalbelor.Net.Contacts;
using Zalbelor.Net.Files;
using Zalbelor.Net.Listen;
using Zalbelor.Net.Networking;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>所藏详情 VM：分页拉取全部文件（按排序，每页 100 条）、子集、关联分类。</summary>
public sealed partial class ListenDetailViewModel : ObservableObject
{
    /// <summary>
    /// Page size sent to RelateFilesAsync; the paging offset grows by this amount after each page.
    /// </summary>
    private const int FilePageLimit = 100;
    /// <summary>
    /// Guard against endless paging, checked after a page is added. With 100 per page, the offsets
    /// run 0, 100, …, 20000, 20100: 202 requests and at most 20200 files, even if TotalCount claims
    /// more.
    /// </summary>
    private const int FileOffsetSafetyLimit = 20000;
    private readonly ListenService _service;
    private readonly ContactService _contactService;
    /// <summary>
    /// Every property change made after an await goes through this delegate, so changes happen in
    /// the order they were posted; a caller may pass a synchronous delegate instead.
    /// </summary>
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Wait used only before the reload that follows cover generation; it can be replaced so the
    /// wait need not be real.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    [ObservableProperty]
    private ListenDetail? _detail;

    /// <summary>是否显示封面。</summary>
    [ObservableProperty]
    private bool _showCover = true;

    /// <summary>全部文件（分页拉完后汇总）。</summary>
    [ObservableProperty]
    private IReadOnlyList<ListenFile> _files = Array.Empty<ListenFile>();

    /// <summary>子集（系列内的书）。</summary>
    [ObservableProperty]
    private IReadOnlyList<ListenItem> _children = Array.Empty<ListenItem>();

    /// <summary>关联分类（按 category_id 查名称）。</summary>
    [ObservableProperty]
    private IReadOnlyList<ListenRelatedCategory> _relatedCategories = Array.Empty<ListenRelatedCategory>();

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Set only by LoadAsync when the detail or the file list fails; it is cleared at the start of
    /// each load.
    /// </summary>
    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Error text for user actions such as sorting, moving, removing and sharing; nothing here
    /// clears it.
    /// </summary>
    [ObservableProperty]
    private string? _actionError;

    /// <summary>
    /// Success notices from sharing and cover generation.
    /// </summary>
    [ObservableProperty]
    private string? _infoMessage;

    /// <summary>是否已收藏（由外部传入并随操作维护）。</summary>
    [ObservableProperty]
    private bool _isCollection;

    /// <summary>当前文件排序（服务端排序；切换后重新拉取全部页）。</summary>
    [ObservableProperty]
    private ListenFileSort _sort = ListenFileSort.RelatedTime;

    /// <summary>升序。</summary>
    [ObservableProperty]
    private bool _asc;

    public int MultimediaId { get; }
    public string InitialTitle { get; }
    public Uri? InitialCoverUrl { get; }
    /// <summary>
    /// Once Detail is loaded, its CoverUrl is used even when that is null; the initial cover shows
    /// only before the first load.
    /// </summary>
    public Uri? HeaderCoverUrl => Detail != null ? Detail.CoverUrl : InitialCoverUrl;

    /// <summary>用于"分享详情给老乡"的选人器（只读借用，不归本类所有）。</summary>
    public ContactService ContactService => _contactService;

    /// <summary>
    /// Holds the last scheduled delayed reload so it can be awaited. It starts as a completed task
    /// and is replaced on each cover submission that reports work.
    /// </summary>
    internal Task PendingCoverReload { get; private set; } = Task.CompletedTask;
    private static readonly TimeSpan GenerateCoverReloadDelay = TimeSpan.FromSeconds(3);

    public ListenDetailViewModel(
        ListenService service,
        ContactService contactService,
        int multimediaId,
        string initialTitle,
        Uri? initialCoverUrl,
        bool isCollection,
        Action<Action>? dispatch = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(contactService);
        ArgumentNullException.ThrowIfNull(initialTitle);
        _service = service;
        _contactService = contactService;
        MultimediaId = multimediaId;
        InitialTitle = initialTitle;
        InitialCoverUrl = initialCoverUrl;
        IsCollection = isCollection;
        // Posting means each assignment runs later on the UI thread, in the same order the calls
        // were made.
        _dispatch = dispatch ?? (static action => Dispatcher.UIThread.Post(action));
        _delay = delay ?? Task.Delay;
    }

    /// <summary>加载详情、全部文件（分页）、子集、关联分类。</summary>
    public async Task LoadAsync(bool force = false, CancellationToken ct = default)
    {
        // The spinner shows only for a forced load or the first load; a refresh of an already
        // loaded detail stays quiet.
        _dispatch(() => IsLoading = force || Detail == null);
        _dispatch(() => ErrorMessage = null);
        // Sort and Asc are captured here so the file list can be checked against the current sort
        // when it is applied.
        ListenFileSort sort = Sort;
        bool asc = Asc;
        try
        {
            Task<ListenDetail> detailTask = _service.DetailAsync(MultimediaId, ct);
            Task<IReadOnlyList<ListenFile>> filesTask = FetchAllFilesAsync(sort, asc, ct);
            Task<IReadOnlyList<ListenItem>> childrenTask = FetchChildrenAsync(ct);
            Task<IReadOnlyList<ListenRelatedCategory>> categoriesTask = FetchCategoriesAsync(ct);
            // The four requests run at once. Children and categories catch their own failures and
            // return empty lists, so only a detail or file failure reaches the catch blocks, and
            // then none of the results are applied.
            await Task.WhenAll(detailTask, filesTask, childrenTask, categoriesTask).ConfigureAwait(true);
            ListenDetail detail = detailTask.Result;
            IReadOnlyList<ListenFile> files = filesTask.Result;
            IReadOnlyList<ListenItem> children = childrenTask.Result;
            IReadOnlyList<ListenRelatedCategory> categories = categoriesTask.Result;
            _dispatch(() =>
            {
                Detail = detail;
                ShowCover = detail.ShowCover;
                // Files fetched for a sort that is no longer current are left to that sort's reload.
                if (sort == Sort && asc == Asc)
                {
                    Files = files;
                }
                Children = children;
                RelatedCategories = categories;
            });
        }
        catch (Exception exception) when (IsCancellation(exception))
        {
        }
        catch (Exception exception)
        {
            // For an ApiException the message is its LocalizedMessage; otherwise it is the
            // exception's Message.
            _dispatch(() => ErrorMessage = Localized(exception));
        }
        finally
        {
            // Posted after the earlier dispatches, so the spinner clears last, even after a
            // cancellation or an error.
            _dispatch(() => IsLoading = false);
        }
    }

    /// <summary>按页拉取全部文件。</summary>
    private async Task<IReadOnlyList<ListenFile>> FetchAllFilesAsync(ListenFileSort sort, bool asc, CancellationToken ct)
    {
        // Paging stops on an empty page, once the collected count reaches TotalCount, or at the
        // offset guard. For example, with TotalCount 250 the pages at offsets 0, 100 and 200
        // return 100, 100 and 50 files, and the loop stops after the third request. Errors are not
        // caught here and pass to the caller.
        var all = new List<ListenFile>();
        int offset = 0;
        while (true)
        {
            ListenFilePage page = await _service.RelateFilesAsync(MultimediaId, offset, FilePageLimit, sort, asc, ct)
                .ConfigureAwait(true);
            all.AddRange(page.Files);
            if (page.Files.Count == 0 || all.Count >= page.TotalCount || offset > FileOffsetSafetyLimit)
            {
                break;
            }
            offset += FilePageLimit;
        }
        return all;
    }

    private async Task<IReadOnlyList<ListenItem>> FetchChildrenAsync(CancellationToken ct)
    {
        try
        {
            // Any failure, cancellation included, gives an empty list. A reload that fails
            // therefore sets Children to empty.
            ListenItemPage result = await _service.RelatedDetailsAsync(MultimediaId, 0, false, 0, 0, ct).ConfigureAwait(true);
            return result.Items;
        }
        catch
        {
            return Array.Empty<ListenItem>();
        }
    }

    private async Task<IReadOnlyList<ListenRelatedCategory>> FetchCategoriesAsync(CancellationToken ct)
    {
        try
        {
            // Any failure returns an empty list, so RoleName then falls back to an empty string.
            return await _service.RelatedCategoriesAsync(ct).ConfigureAwait(true);
        }
        catch
        {
            return Array.Empty<ListenRelatedCategory>();
        }
    }

    /// <summary>演职人员称谓：优先服务端返回的 label，否则按 category_id 查相关分类。</summary>
    public string RoleName(ListenRelatedPerson person)
    {
        ArgumentNullException.ThrowIfNull(person);
        // A non-empty label from the server wins. Otherwise the name comes from the first category
        // whose Id equals RelatedId, or "" when none matches or the categories are not loaded.
        return string.IsNullOrEmpty(person.RoleName)
            ? RelatedCategories.FirstOrDefault(c => c.Id == person.RelatedId)?.Name ?? ""
            : person.RoleName;
    }

    /// <summary>刷新子集列表；失败静默，下次详情刷新会再拉。</summary>
    public async Task ReloadChildrenAsync(CancellationToken ct = default)
    {
        IReadOnlyList<ListenItem> children = await FetchChildrenAsync(ct).ConfigureAwait(true);
        _dispatch(() => Children = children);
    }

    /// <summary>关联子集：过滤掉自己；失败设 ActionError；成功再刷新子集列表。</summary>
    public async Task AddChildrenAsync(IReadOnlyList<int> childIds, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(childIds);
        // The item's own id is removed and duplicates are kept; if only the own id was given, no
        // request is made.
        List<int> valid = childIds.Where(id => id != MultimediaId).ToList();
        if (valid.Count == 0)
        {
            return;
        }
        try
        {
            // Children are reloaded only after the relate call succeeds. The reload catches its
            // own fetch errors, so the catch below handles relate failures.
            await _service.RelateDetailsAsync(MultimediaId, valid, ct).ConfigureAwait(true);
            await ReloadChildrenAsync(ct).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _dispatch(() => ActionError = Localized(exception));
        }
    }

    /// <summary>解除子集：当前所藏从子集列表移除。</summary>
    public async Task RemoveChildAsync(ListenItem item, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        try
        {
            // The server call uses the item's MultimediaId, while the local list drops entries
            // whose Id equals item.Id; the list is patched without a refetch.
            await _service.UnrelateDetailsAsync(MultimediaId, new[] { item.MultimediaId }, ct).ConfigureAwait(true);
            List<ListenItem> next = Children.Where(c => c.Id != item.Id).ToList();
            _dispatch(() => Children = next);
        }
        catch (Exception exception)
        {
            _dispatch(() => ActionError = Localized(exception));
        }
    }

    /// <summary>把详情分享给老乡；成功后提示。</summary>
    public async Task SendDetailToFellowsAsync(IReadOnlyList<Zalbelor.Net.Contacts.Contact> contacts, bool shareRelated, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(contacts);
        if (contacts.Count == 0)
        {
            return;
        }
        // Size is summed over the files loaded now, so it is 0 before the files load.
        long totalSize = Files.Sum(f => f.FileSize);
        string title = Detail?.Title ?? InitialTitle;
        // Unlike HeaderCoverUrl, this falls back to the initial cover when the loaded detail has a
        // null cover.
        Uri? coverUrl = Detail?.CoverUrl ?? InitialCoverUrl;
        try
        {
            // Shares are sent one by one. On the first failure the rest are skipped and no success
            // notice appears, but shares already sent stay sent.
            foreach (Zalbelor.Net.Contacts.Contact contact in contacts)
            {
                await _contactService.SendMultimediaAsync(
                        MultimediaId, shareRelated ? 1 : 0, title, coverUrl, null, totalSize, contact.Id, 1, ct)
                    .ConfigureAwait(true);
            }
            _dispatch(() => InfoMessage = Talrovik.Desktop.Localization.L.F("已分享给 {0} 位老乡", contacts.Count));
        }
        catch (Exception exception)
        {
            _dispatch(() => ActionError = Localized(exception));
        }
    }

    /// <summary>应用排序：状态收敛 + 重载列表（服务端排序）。</summary>
    public void ApplySort(ListenFileSort field, bool asc) => ApplySortAsync(field, asc);
    internal Task ApplySortAsync(ListenFileSort field, bool asc)
    {
        // Choosing the current sort again does nothing, so no reload happens.
        if (field == Sort && asc == Asc)
        {
            return Task.CompletedTask;
        }
        // Sort changes through the dispatcher, while the fetch uses the passed values. If the user
        // picks sort A and then B, A's files arrive after Sort is B and are dropped.
        _dispatch(() => { Sort = field; Asc = asc; });
        // Uses CancellationToken.None, so a sort reload cannot be cancelled by the caller.
        return ReloadFilesAsync(field, asc, CancellationToken.None);
    }

    /// <summary>重载全部文件（按当前排序）。</summary>
    public Task ReloadFilesAsync(CancellationToken ct = default) => ReloadFilesAsync(Sort, Asc, ct);

    private async Task ReloadFilesAsync(ListenFileSort sort, bool asc, CancellationToken ct)
    {
        try
        {
            IReadOnlyList<ListenFile> files = await FetchAllFilesAsync(sort, asc, ct).ConfigureAwait(true);
            _dispatch(() =>
            {
                // A reload for a sort that is no longer current is dropped.
                if (sort == Sort && asc == Asc)
                {
                    Files = files;
                }
            });
        }
        catch (Exception exception) when (IsCancellation(exception))
        {
        }
        catch (Exception exception)
        {
            // Reload failures go to ActionError rather than ErrorMessage, and the current Files
            // stay in place.
            _dispatch(() => ActionError = Localized(exception));
        }
    }

    /// <summary>播放：以"全部文件"为子队列让全局播放器接管；打开后上报已听。</summary>
    public void Play(ListenFile file, IListenAudioPlayer audioPlayer) => PlayAsync(file, audioPlayer, CancellationToken.None);
    internal async Task PlayAsync(ListenFile file, IListenAudioPlayer audioPlayer, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(audioPlayer);
        // The queue is a snapshot of all loaded files in their current order, and the chosen file
        // is opened within it.
        List<FileItem> queue = Files.Select(f => f.AsFileItem).ToList();
        audioPlayer.Open(file.AsFileItem, queue);
        // Reported only after the player opens; a report failure is swallowed and does not affect
        // playback.
        await ReportListenedAsync(file.FileId, ct).ConfigureAwait(true);
    }

    /// <summary>"听"按钮：从头播放整部所藏。</summary>
    public void PlayAll(IListenAudioPlayer audioPlayer)
    {
        ArgumentNullException.ThrowIfNull(audioPlayer);
        // Plays the first file in the current sort order; nothing happens when no files are
        // loaded.
        ListenFile? first = Files.Count > 0 ? Files[0] : null;
        if (first == null)
        {
            return;
        }
        Play(first, audioPlayer);
    }

    /// <summary>上报已听（失败静默）。</summary>
    private async Task ReportListenedAsync(string fileId, CancellationToken ct)
    {
        try
        {
            await _service.MarkListenedAsync(MultimediaId, new[] { fileId }, ct).ConfigureAwait(true);
        }
        catch
        {
            // 上报失败不影响播放。
        }
    }

    /// <summary>添加文件（详情"添加文件"），成功后重新加载。</summary>
    public async Task AddFilesAsync(IReadOnlyList<string> fileIds, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fileIds);
        if (fileIds.Count == 0)
        {
            return;
        }
        try
        {
            await _service.AddFilesAsync(MultimediaId, fileIds, false, ct).ConfigureAwait(true);
            // LoadAsync handles its own errors, so this catch sees add failures. It has no
            // cancellation filter, so a cancelled add also sets ActionError.
            await LoadAsync(false, ct).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _dispatch(() => ActionError = Localized(exception));
        }
    }

    /// <summary>从所藏移除文件。</summary>
    public async Task RemoveAsync(ListenFile file, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        try
        {
            await _service.RemoveFilesAsync(MultimediaId, new[] { file.FileId }, ct).ConfigureAwait(true);
            // Every entry with the same FileId is removed locally instead of reloading.
            List<ListenFile> next = Files.Where(f => f.FileId != file.FileId).ToList();
            _dispatch(() => Files = next);
        }
        catch (Exception exception)
        {
            _dispatch(() => ActionError = Localized(exception));
        }
    }

    /// <summary>切换收藏状态（详情里的"收藏"按钮）。</summary>
    public async Task ToggleCollectionAsync(CancellationToken ct = default)
    {
        // Not optimistic: IsCollection changes only after the server call succeeds.
        bool target = !IsCollection;
        try
        {
            await _service.SetCollectionAsync(MultimediaId, target, ct).ConfigureAwait(true);
            _dispatch(() => IsCollection = target);
        }
        catch (Exception exception)
        {
            _dispatch(() => ActionError = Localized(exception));
        }
    }

    /// <summary>切换是否显示封面并刷新详情；失败时回滚。</summary>
    public async Task ToggleShowCoverAsync(CancellationToken ct = default)
    {
        ListenDetail? detail = Detail;
        if (detail == null)
        {
            return;
        }
        // Optimistic: the toggle shows at once and is set back to its old value if the server call
        // fails. The reload that follows then takes ShowCover from the server detail.
        bool target = !ShowCover;
        _dispatch(() => ShowCover = target);
        try
        {
            await _service.SetEnableCoverAsync(detail, target, ct).ConfigureAwait(true);
            // LoadAsync catches its own errors, so the rollback below runs only when
            // SetEnableCoverAsync (or the dispatcher) throws.
            await LoadAsync(false, ct).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _dispatch(() => { ShowCover = !target; ActionError = Localized(exception); });
        }
    }

    /// <summary>生成封面：提交后按需延迟重载详情。</summary>
    public async Task GenerateCoverAsync(CancellationToken ct = default)
    {
        try
        {
            ListenCoverResult result = await _service.GenerateCoverAsync(new[] { MultimediaId }, false, ct).ConfigureAwait(true);
            // A positive Submitted count means work was queued. The notice shows today's count
            // against the daily limit, and one delayed reload is scheduled.
            if (result.Submitted > 0)
            {
                _dispatch(() => InfoMessage = Talrovik.Desktop.Localization.L.F("已提交生成封面（今日 {0}/{1}），稍后刷新可见。", result.TodayCount, result.DailyLimit));
                // Not awaited: it shares ct, so cancelling that token during the three second wait
                // skips the reload.
                PendingCoverReload = DelayedReloadAfterCoverAsync(ct);
            }
            else
            {
                _dispatch(() => InfoMessage = Talrovik.Desktop.Localization.L.T("无需生成：关联文件已有封面或无可处理文件。"));
            }
        }
        catch (Exception exception)
        {
            _dispatch(() => ActionError = Localized(exception));
        }
    }

    /// <summary>生成封面提交后延迟再刷新一次详情；取消时不刷新。</summary>
    private async Task DelayedReloadAfterCoverAsync(CancellationToken ct)
    {
        try
        {
            await _delay(GenerateCoverReloadDelay, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Not forced, so the detail refreshes without the spinner; LoadAsync handles its own
        // errors.
        await LoadAsync(false, ct).ConfigureAwait(true);
    }

    /// <summary>删除所藏；成功后由容器回调 onDeleted 返回。</summary>
    public async Task DeleteDetailAsync(Action onDeleted, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(onDeleted);
        try
        {
            await _service.DeleteDetailAsync(MultimediaId, ct).ConfigureAwait(true);
            // The callback runs through the dispatcher and only after the server confirms the
            // delete.
            _dispatch(onDeleted);
        }
        catch (Exception exception)
        {
            _dispatch(() => ActionError = Localized(exception));
        }
    }

    /// <summary>上移/下移单集（delta=-1/+1），提交全部文件新顺序。</summary>
    public async Task MoveAsync(ListenFile file, int delta, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        List<ListenFile> items = Files.ToList();
        // Matched by FileId; a file not in the list makes no change.
        int index = items.FindIndex(f => f.FileId == file.FileId);
        if (index < 0)
        {
            return;
        }
        int target = index + delta;
        // Moves past either end are ignored. For example, the first file with delta -1 gives
        // target -1 and returns.
        if (target < 0 || target >= items.Count)
        {
            return;
        }
        (items[index], items[target]) = (items[target], items[index]);
        // Optimistic: the swapped order shows before the server call. If the call fails, the
        // swapped order stays and only ActionError is set.
        _dispatch(() => Files = items);
        try
        {
            // The whole new order is sent as a list of FileIds, not just the two swapped files.
            await _service.ReorderFilesAsync(MultimediaId, items.Select(f => f.FileId).ToList(), 1, ct).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            _dispatch(() => ActionError = Localized(exception));
        }
    }

    /// <summary>
    /// Covers OperationCanceledException and its subclasses, and also ApiException with IsCancelled
    /// set, since the service can report cancellation either way.
    /// </summary>
    private static bool IsCancellation(Exception exception) =>
        exception is OperationCanceledException || (exception is ApiException api && api.IsCancelled);

    private static string Localized(Exception exception) =>
        exception is ApiException api ? api.LocalizedMessage : exception.Message;
}
