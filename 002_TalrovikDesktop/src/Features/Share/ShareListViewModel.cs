/*
 * Backs the share-link list screen. It loads share snapshots from ShareService in one of two
 * modes: as numbered pages, or as a scroll list that grows in PageSize chunks. From the loaded
 * Items it derives counts, filter tabs, a selection kept by share code, and the batch and row
 * actions those rows allow. Every mutating action calls the service, shows a toast and then runs
 * ReloadAsync, which tags each run with a generation number so that only the newest reload may
 * write properties. All property writes go through the injected _dispatch, which posts to the UI
 * thread by default.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Sharing;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Avalonia.Threading;

namespace Talrovik.Desktop.Features.Share {
    public sealed partial class ShareListViewModel : ObservableObject {
        /// <summary>
        /// Chunk size for scroll-mode requests only. Paged mode takes its page size from the
        /// settings through PagedSize.
        /// </summary>
        const int PageSize = 200;
        readonly AppServices _env;
        readonly ShareService _service;
        readonly Action<Action> _dispatch;
        readonly Func<DateTime> _now;
        readonly Func<TimeSpan, CancellationToken, Task> _delay;
        readonly Action<string> _copyToClipboard;
        readonly ShareWebWindowPresenter _presentWebWindow;
        /// <summary>
        /// Stops LoadMoreAsync calls from overlapping. It is set and cleared directly on the
        /// calling thread, not through _dispatch.
        /// </summary>
        bool _loadingMore;
        /// <summary>
        /// Server offset where the next scroll chunk starts. It advances by the raw count returned,
        /// not the deduplicated count, so a chunk full of duplicates still moves the offset
        /// forward.
        /// </summary>
        int _nextScrollOffset;
        /// <summary>
        /// Incremented once per ReloadAsync call. StillCurrent compares a captured value against it
        /// to discard results from older reloads.
        /// </summary>
        int _reloadGeneration;
        /// <summary>
        /// Holds the generation of the reload now running, or 0 when none is running. LoadMore
        /// checks it so that scroll loading does not run during a reload.
        /// </summary>
        int _reloadInProgress;
        /// <summary>
        /// Remembers the last seen mode so OnPagingSettingChanged can tell a switch between paged
        /// and scroll from a simple page-size change.
        /// </summary>
        bool _lastIsPaged;
        /// <summary>
        /// How many scroll chunks are loaded. ReloadAsync refetches this many, so a reload keeps
        /// the scroll depth; after two successful LoadMore calls it is 3, and a reload fetches up
        /// to 600 rows.
        /// </summary>
        int _loadedScrollPages = 1;

        /// <summary>
        /// Server total for the unfiltered list. A change re-raises the counts that depend on it.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(CountAll), nameof(CountInvalid))]
        private int _totalCount;
        [ObservableProperty]
        private bool _isLoading;
        [ObservableProperty]
        private bool _isLoadingMore;
        [ObservableProperty]
        private bool _hasMore;
        [ObservableProperty]
        private string? _errorMessage;
        /// <summary>
        /// Changing the filter only recomputes the visible rows. The selection is left untouched,
        /// so codes hidden by the new filter stay selected.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(FilteredItems), nameof(AllFilteredSelected))]
        private ShareFilter _filter;

        public Talrovik.Desktop.UI.ToastCenter Toast { get; } = new();

        /// <summary>
        /// Always replaced with a new set and never mutated in place. The new reference makes the
        /// generated setter raise change notifications for every property that depends on the
        /// selection.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(SelectedSnapshots), nameof(SelectedCodes), nameof(AvailableBatchOps), nameof(AllFilteredSelected))]
        private IReadOnlySet<string> _selection = new HashSet<string>();
        /// <summary>
        /// Every count, the filtered view and all selection-derived properties depend on Items, so
        /// replacing it notifies all of them.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(CountAll), nameof(CountActive), nameof(CountInvalid), nameof(FilteredItems), nameof(SelectedSnapshots), nameof(SelectedCodes), nameof(AvailableBatchOps), nameof(AllFilteredSelected))]
        private IReadOnlyList<ShareSnapshot> _items = Array.Empty<ShareSnapshot>();
        [ObservableProperty]
        private SkipLoginQuota? _quota;
        [ObservableProperty]
        private ShareManageRequest? _shareRequest;
        [ObservableProperty]
        private bool _showCustomCode;
        [ObservableProperty]
        private ShareSnapshot? _customCodeTarget;
        [ObservableProperty]
        private ShareRenewRequest? _renewRequest;
        [ObservableProperty]
        private GuestTrafficPrompt? _trafficPrompt;
        [ObservableProperty]
        private bool _showVipCustomCode;
        [ObservableProperty]
        private bool _showFlowDetails;
        [ObservableProperty]
        private IReadOnlyList<SkipDownRecord> _flowDetails = Array.Empty<SkipDownRecord>();
        [ObservableProperty]
        private string _flowDetailsTotalSize = "";
        [ObservableProperty]
        private bool _flowDetailsLoading;
        /// <summary>
        /// Server count of state-1 links, from a one-row query. While it is null, CountActive and
        /// CountInvalid fall back to counting the local Items.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(CountActive), nameof(CountInvalid))]
        private int? _activeTotal;
        /// <summary>
        /// One-based page number, used only in paged mode. ReloadAsync may lower it when the
        /// requested page turns out to be past the end.
        /// </summary>
        [ObservableProperty]
        private int _page = 1;

        /// <summary>
        /// Every optional dependency falls back to a real default when null: a post to the Avalonia
        /// UI thread, DateTime.UtcNow, Task.Delay, and a no-op clipboard and web-window presenter.
        /// </summary>
        public ShareListViewModel(AppServices env, ShareService service,
            Action<Action>? dispatch = null, Func<DateTime>? now = null,
            Func<TimeSpan, CancellationToken, Task>? delay = null, Action<string>? copyToClipboard = null,
            ShareWebWindowPresenter? presentWebWindow = null) {
            ArgumentNullException.ThrowIfNull(env);
            ArgumentNullException.ThrowIfNull(service);
            _env = env;
            _service = service;
            _dispatch = dispatch ?? (action => global::Avalonia.Threading.Dispatcher.UIThread.Post(action));
            _now = now ?? (() => DateTime.UtcNow);
            _delay = delay ?? ((span, ct) => Task.Delay(span, ct));
            _copyToClipboard = copyToClipboard ?? (_ => { });
            _presentWebWindow = presentWebWindow ?? ((_, __, ___) => { });
            // Records the starting mode so the first paging-setting change can detect a mode
            // switch.
            _lastIsPaged = IsPaged;
            // A change to the checkbox key only re-raises ShowListCheckboxes. Paging keys go to
            // OnPagingSettingChanged, which does its own dispatching.
            env.Settings.SettingChanged += (_, key) => {
                if (key == "showListCheckboxes")
                    _dispatch(() => OnPropertyChanged(nameof(ShowListCheckboxes)));
                else if (FilesPagingSettings.IsPagingKey(key))
                    OnPagingSettingChanged();
            };
        }

        /// <summary>
        /// Gives the dialog the same service, dispatcher, clock, delay and clipboard as this list.
        /// VIP status and cookies are passed as lambdas, so the dialog reads their current values
        /// each time it calls them.
        /// </summary>
        public ShareDialogViewModel CreateShareDialogViewModel(ShareSnapshot existing, IShareDialogPreferences? prefs = null) {
            ArgumentNullException.ThrowIfNull(existing);
            return new(_env, _service, existing, prefs: prefs,
                dispatch: _dispatch, now: _now, delay: _delay,
                copyToClipboard: _copyToClipboard,
                isAnnualVip: () => IsAnnualVip, reloadCookies: () => SessionCookies);
        }

        /// <summary>
        /// Yields an empty dictionary when there is no session, so callers never receive null.
        /// </summary>
        public IReadOnlyDictionary<string, string> SessionCookies
            => _env.SessionStore.Session?.Cookies ?? new Dictionary<string, string>();
        public bool IsAnnualVip => _env.CurrentUser?.IsAnnualVIPOrAbove ?? false;
        public bool ShowListCheckboxes
            => _env.Settings.GetBool("showListCheckboxes", false);

        /// <summary>
        /// State 1 is the only state counted as active. Every other state falls under the Invalid
        /// tab.
        /// </summary>
        public static bool IsActive(ShareSnapshot link) => link.State == 1;

        // 顶部细标签计数：全局计数总量；其余沿用当前页的本地归类提示。
        public int CountAll => Math.Max(TotalCount, Items.Count);
        /// <summary>
        /// Example: with ActiveTotal null and 3 of 5 loaded rows in state 1, the count is 3.
        /// </summary>
        public int CountActive => ActiveTotal ?? Items.Count(IsActive);
        /// <summary>
        /// With a server active count, the invalid count is the server total minus the active
        /// total, floored at 0: TotalCount 250 and ActiveTotal 180 give 70.
        /// </summary>
        public int CountInvalid
            => ActiveTotal is { } activeTotal
                ? Math.Max(0, TotalCount - activeTotal)
                : Items.Count(link => !IsActive(link));

        /// <summary>
        /// Supplies the number shown on each filter tab. An undefined enum value throws.
        /// </summary>
        public int Count(ShareFilter filter) => filter switch {
            ShareFilter.All => CountAll,
            ShareFilter.Active => CountActive,
            ShareFilter.Invalid => CountInvalid,
            _ => throw new ArgumentOutOfRangeException(nameof(filter))
        };

        /// <summary>
        /// Rebuilt on every read. The All tab returns Items itself, while the other tabs return new
        /// filtered arrays.
        /// </summary>
        public IReadOnlyList<ShareSnapshot> FilteredItems => Filter switch {
            ShareFilter.All => Items,
            ShareFilter.Active => [.. Items.Where(IsActive)],
            ShareFilter.Invalid => [.. Items.Where(link => !IsActive(link))],
            _ => throw new InvalidOperationException("未知过滤标签")
        };
        /// <summary>
        /// Walks Items in list order, so a selected code that is no longer in Items produces no
        /// snapshot.
        /// </summary>
        public IReadOnlyList<ShareSnapshot> SelectedSnapshots
            => [.. Items.Where(link => Selection.Contains(link.ShareCode))];
        public IReadOnlyList<string> SelectedCodes => [.. SelectedSnapshots.Select(link => link.ShareCode)];
        /// <summary>
        /// True when the selection size equals the visible row count and at least one row is
        /// visible. It compares counts, not membership.
        /// </summary>
        public bool AllFilteredSelected
            => FilteredItems.Count > 0 && Selection.Count == FilteredItems.Count;
        /// <summary>
        /// Copy-on-write: it builds a new set, removes the code if present or adds it otherwise,
        /// and then assigns the new set so notifications fire.
        /// </summary>
        public void ToggleSelect(string code) {
            ArgumentNullException.ThrowIfNull(code);
            var next = new HashSet<string>(Selection);
            if (!next.Remove(code)) next.Add(code);
            Selection = next;
        }
        public void ClearSelection() => Selection = new HashSet<string>();
        /// <summary>
        /// If the selection size already equals the number of visible rows, it clears the
        /// selection; otherwise it selects exactly the visible codes.
        /// </summary>
        public void ToggleSelectAllVisible() {
            var codes = FilteredItems.Select(link => link.ShareCode).ToList();
            Selection = Selection.Count == codes.Count
                ? new HashSet<string>() : new HashSet<string>(codes);
        }
        public void SetFilter(ShareFilter filter) => Filter = filter;

        /// <summary>
        /// Holds reloads that ChangePage and OnPagingSettingChanged start without awaiting, so
        /// tests can await them.
        /// </summary>
        internal Task PendingReloadForTests { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// Refetches the whole current view, either the current page or every loaded scroll chunk,
        /// and then the active total and the quota. A stale generation aborts after every await,
        /// and the dispatched writes check it again.
        /// </summary>
        public async Task ReloadAsync(CancellationToken ct = default) {
            // Claims a new generation. Any reload already in flight becomes stale from this point.
            int generation = Interlocked.Increment(ref _reloadGeneration);
            // Marks this generation as running. The CompareExchange in finally clears the mark
            // only if it still holds this generation, so an older reload that finishes late cannot
            // clear a newer one's mark.
            Volatile.Write(ref _reloadInProgress, generation);
            _dispatch(() => { if (StillCurrent(generation)) IsLoading = true; });
            try {
                // The paged branch loads exactly one page, and FetchPagedAsync may move it to the
                // last real page.
                if (IsPaged) {
                    var (landedPage, paged) = await FetchPagedAsync(ct).ConfigureAwait(true);
                    if (!StillCurrent(generation)) return;
                    _dispatch(() => {
                        if (!StillCurrent(generation)) return;
                        Page = landedPage;
                        Items = paged.Items;
                        TotalCount = paged.TotalCount;
                        // Paged mode never scroll-loads, so HasMore is forced false.
                        HasMore = false;
                        var codes = new HashSet<string>(paged.Items.Select(link => link.ShareCode));
                        // Keeps only the selected codes that appear on the freshly loaded page.
                        Selection = new HashSet<string>(Selection.Where(codes.Contains));
                        // PageCount is a computed property with no backing field, so its change
                        // must be raised by hand.
                        OnPropertyChanged(nameof(PageCount));
                    });
                } else {
                    // The scroll branch restarts from offset 0 and refetches up to
                    // _loadedScrollPages chunks, replacing the list instead of appending to it.
                    var all = new List<ShareSnapshot>();
                    int fetchedPages = 0, nextOffset = 0;
                    SharePage? last = null;
                    int targetPages = Math.Max(1, _loadedScrollPages);
                    while (fetchedPages < targetPages) {
                        var page = await _service.ListAsync(nextOffset, PageSize, ct: ct).ConfigureAwait(true);
                        if (!StillCurrent(generation)) return;
                        all.AddRange(page.Items);
                        last = page;
                        fetchedPages++;
                        nextOffset += page.Items.Count;
                        // Stops on an empty chunk or once the offset reaches the server total.
                        // Example: total 450 with three target pages gives offsets 0, 200, 400 and
                        // then 450, and 450 >= 450 ends the loop.
                        if (page.Items.Count == 0 || nextOffset >= page.TotalCount) break;
                    }
                    // Can shrink the depth when the server now has fewer chunks than before, but
                    // never goes below 1.
                    _loadedScrollPages = Math.Max(1, fetchedPages);
                    _nextScrollOffset = nextOffset;
                    // Chunks fetched at shifting offsets can repeat a row. DistinctBy keeps the
                    // first occurrence of each share code.
                    var reloadedItems = all.DistinctBy(link => link.ShareCode).ToList();
                    var reloadedTotalCount = last?.TotalCount ?? 0;
                    _dispatch(() => {
                        if (!StillCurrent(generation)) return;
                        Items = reloadedItems;
                        TotalCount = reloadedTotalCount;
                        // More rows exist only while the offset is below the total and the last
                        // chunk was non-empty. Example: offset 450 with total 450 gives false.
                        HasMore = nextOffset < TotalCount && last?.Items.Count > 0;
                        var codes = new HashSet<string>(reloadedItems.Select(link => link.ShareCode));
                        Selection = new HashSet<string>(Selection.Where(codes.Contains));
                    });
                }
                try {
                    // Asks for one row filtered to state 1 and uses only the TotalCount of the
                    // response as the server-wide active count.
                    var active = await _service.ListAsync(0, 1, shareState: 1, ct: ct).ConfigureAwait(true);
                    if (!StillCurrent(generation)) return;
                    _dispatch(() => { if (StillCurrent(generation)) ActiveTotal = active.TotalCount; });
                } catch { /* active=1 统计失败不阻断列表加载；不显示告警。 */ }
                try {
                    // Refreshes the quota on each reload. A failure leaves the previous Quota in
                    // place.
                    var quota = await _service.NotLoginDownloadQuotaAsync(ct).ConfigureAwait(true);
                    if (!StillCurrent(generation)) return;
                    _dispatch(() => { if (StillCurrent(generation)) Quota = quota; });
                } catch { /* 配额失败不阻断列表加载 */ }
            } catch (Exception ex) { if (StillCurrent(generation)) Handle(ex, generation); }
            finally { Interlocked.CompareExchange(ref _reloadInProgress, 0, generation); _dispatch(() => { if (StillCurrent(generation)) IsLoading = false; }); }
        }

        /// <summary>
        /// Reads the generation with Volatile so that a reload started on another thread is seen.
        /// </summary>
        bool StillCurrent(int generation) => generation == Volatile.Read(in _reloadGeneration);

        /// <summary>
        /// Called as rows come into view. When the row is among the last six visible rows, it
        /// starts the next scroll chunk: with 200 visible rows, index 194 triggers a load and index
        /// 193 does not.
        /// </summary>
        public void LoadMoreIfNeeded(ShareSnapshot current) {
            ArgumentNullException.ThrowIfNull(current);
            // Does nothing in paged mode, during any reload, when the end has been reached, or
            // while a chunk is already loading.
            if (IsPaged || IsLoading || Volatile.Read(in _reloadInProgress) != 0 || !HasMore || _loadingMore) return;
            var list = FilteredItems;
            int index = -1;
            for (int i = 0; i < list.Count; i++) if (list[i].ShareCode == current.ShareCode) { index = i; break; }
            // A row that the current filter does not show gives no position to compare, so it is
            // ignored.
            if (index < 0) return;
            // Started without awaiting. LoadMoreAsync handles its own errors.
            if (index >= list.Count - 6) _ = LoadMoreAsync();
        }

        /// <summary>
        /// Appends one scroll chunk. It repeats the entry guards so direct callers are held to the
        /// same rules.
        /// </summary>
        internal async Task LoadMoreAsync(CancellationToken ct = default) {
            if (IsPaged || IsLoading || Volatile.Read(in _reloadInProgress) != 0 || !HasMore || _loadingMore) return;
            _loadingMore = true;
            // Captures the generation without incrementing it. If a reload starts while this fetch
            // is in flight, the fetched chunk is dropped.
            int generation = Volatile.Read(in _reloadGeneration);
            // Falls back to the Items count when no offset has been recorded yet.
            int offset = _nextScrollOffset > 0 ? _nextScrollOffset : Items.Count;
            _dispatch(() => IsLoadingMore = true);
            try {
                var page = await _service.ListAsync(offset, PageSize, ct: ct).ConfigureAwait(true);
                // Returning here still runs finally, which clears _loadingMore and the spinner.
                if (!StillCurrent(generation)) return;
                var existing = new HashSet<string>(Items.Select(link => link.ShareCode));
                // Drops rows already in the list, so a shifted offset does not add duplicates.
                var fresh = page.Items.Where(link => !existing.Contains(link.ShareCode)).ToList();
                _nextScrollOffset = offset + page.Items.Count;
                // Counts only non-empty chunks toward the depth that ReloadAsync refetches.
                if (page.Items.Count > 0) _loadedScrollPages++;
                _dispatch(() => {
                    if (!StillCurrent(generation)) return;
                    Items = [.. Items, .. fresh];
                    // A zero total in the response is treated as missing and does not overwrite
                    // the known total.
                    if (page.TotalCount > 0) TotalCount = page.TotalCount;
                    // Stops auto-loading when a chunk adds no new rows, even if the offset is
                    // still below the total. This prevents repeated loads of all-duplicate chunks.
                    HasMore = _nextScrollOffset < TotalCount && fresh.Count > 0;
                });
            } catch (Zalbelor.Net.Networking.ApiException ex) when (ex.IsCancelled) { }
            catch {
                // Any other failure turns HasMore off. Scroll loading stays off until a later
                // reload sets HasMore again.
                if (StillCurrent(generation)) _dispatch(() => { if (StillCurrent(generation)) HasMore = false; });
            }
            finally {
                // Cleared directly rather than through _dispatch, so the guard opens as soon as
                // the request ends.
                _loadingMore = false;
                _dispatch(() => IsLoadingMore = false);
            }
        }

        /// <summary>
        /// Derives the batch toolbar from flags over the selected rows; the flags any and none mean
        /// some row is in state 1 and some row is in state 4. Example: one state-1 row with an
        /// expiry, auto-renewal off, guest download off, no custom code and no receive limit gives
        /// Copy, AutoOn, LongTerm, SkipOn and Cancel.
        /// </summary>
        public IReadOnlyList<ShareBatchOp> AvailableBatchOps {
            get {
                var selected = SelectedSnapshots;
                // An empty selection offers no actions at all, not even Copy.
                if (selected.Count == 0) return [];
                bool any = selected.Any(s => s.State == 1);
                bool none = selected.Any(s => s.State == 4);
                bool anyExpire = selected.Any(s => s.ExpireTime != null);
                bool anyReceive = selected.Any(s => s.ReceiveUserLimit > 0);
                bool anySkip = selected.Any(s => s.SkipLoginState == 1);
                bool anyNoSkip = selected.Any(s => s.SkipLoginState != 1);
                bool anyAuto = selected.Any(s => s.AutoRenewal);
                bool anyNoAuto = selected.Any(s => !s.AutoRenewal);
                bool anyCode = selected.Any(s => s.State == 1 && s.DefineReceiveCode);
                var ops = new List<ShareBatchOp> { ShareBatchOp.Copy };
                if (any && anyCode) ops.Add(ShareBatchOp.ChangeCode);
                if (any && anyExpire && anyNoAuto) ops.Add(ShareBatchOp.AutoOn);
                if (any && anyExpire && anyAuto) ops.Add(ShareBatchOp.AutoOff);
                if (any && anyExpire) ops.Add(ShareBatchOp.LongTerm);
                if (any && anyReceive) ops.Add(ShareBatchOp.Reset);
                if (any && anyNoSkip) ops.Add(ShareBatchOp.SkipOn);
                if (any && anySkip) ops.Add(ShareBatchOp.SkipOff);
                // Cancel is offered unless the selection has state-4 rows and no state-1 rows.
                if (!none || any) ops.Add(ShareBatchOp.Cancel);
                // Activate and Delete appear whenever at least one selected row is in state 4.
                if (none) { ops.Add(ShareBatchOp.Activate); ops.Add(ShareBatchOp.Delete); }
                return ops;
            }
        }
        /// <summary>
        /// Only SkipOff, Cancel and Delete ask for confirmation first; every other operation
        /// returns null and runs directly. The shown count is Selection.Count.
        /// </summary>
        public ShareConfirm? BatchConfirm(ShareBatchOp op) {
            int count = Selection.Count;
            return op switch {
                ShareBatchOp.SkipOff => new ShareConfirm(L.T("关闭免登录下载"),
                    L.F("关闭后访客需登录才能下载，确定关闭选中的 {0} 项？", count), L.T("关闭"), IsError: true),
                ShareBatchOp.Cancel => new ShareConfirm(L.T("取消分享"),
                    L.F("取消后链接立即失效，确定取消选中的 {0} 项？", count), L.T("取消分享"), IsError: true),
                ShareBatchOp.Delete => new ShareConfirm(L.T("删除分享记录"),
                    L.F("删除后无法恢复，确定删除选中的 {0} 项？", count), L.T("删除"), IsError: true),
                _ => null
            };
        }
        /// <summary>
        /// Maps each batch operation to its handler. ChangeCode only opens the code dialog, and
        /// ApplyCustomCode sends the actual request.
        /// </summary>
        public void ExecuteBatchOp(ShareBatchOp op) {
            switch (op) {
                case ShareBatchOp.Copy: BatchCopy(); break;
                case ShareBatchOp.ChangeCode: OpenBatchCustomCode(); break;
                case ShareBatchOp.LongTerm: BatchSetLongTerm(); break;
                case ShareBatchOp.AutoOn: BatchAutoRenewal(true); break;
                case ShareBatchOp.AutoOff: BatchAutoRenewal(false); break;
                case ShareBatchOp.Reset: BatchResetReceiveCount(); break;
                case ShareBatchOp.SkipOn: BatchSetSkipLogin(true); break;
                case ShareBatchOp.SkipOff: BatchSetSkipLogin(false); break;
                case ShareBatchOp.Cancel: BatchCancel(); break;
                case ShareBatchOp.Delete: BatchDelete(); break;
                case ShareBatchOp.Activate: BatchActivate(); break;
                default: throw new ArgumentOutOfRangeException(nameof(op));
            }
        }

        /// <summary>
        /// Builds the per-row menu by state. Every state offers Copy, and every state except 4 also
        /// offers Cancel, with Cancel always placed last.
        /// </summary>
        public static IReadOnlyList<ShareRowAction> RowActions(ShareSnapshot link) {
            ArgumentNullException.ThrowIfNull(link);
            var copy = new ShareRowAction(ShareRowActionKind.Copy, L.T("复制链接"));
            var cancel = new ShareRowAction(ShareRowActionKind.Cancel, L.T("取消分享"), IsDanger: true,
                Confirm: new ShareConfirm(L.T("取消分享"), L.T("取消后链接立即失效，确定继续？"), L.T("取消分享"), IsError: true));
            switch (link.State) {
                // State-4 rows get Activate, Copy and Delete, and Delete asks for confirmation.
                case 4:
                    return new[] {
                        new ShareRowAction(ShareRowActionKind.Activate, L.T("激活")), copy,
                        new ShareRowAction(ShareRowActionKind.Delete, L.T("删除"), IsDanger: true,
                            Confirm: new ShareConfirm(L.T("删除分享记录"), L.T("删除后无法恢复，确定删除？"), L.T("删除"), IsError: true))
                    };
                // State-1 rows get actions that depend on the link: auto-renew and long-term need
                // an expiry, ChangeCode needs a custom code, Reset needs a receive limit, and the
                // guest-download toggle shows the opposite of its current value.
                case 1:
                    bool hasExpire = link.ExpireTime != null;
                    var actions = new List<ShareRowAction> { copy };
                    if (hasExpire) {
                        if (link.AutoRenewal)
                            actions.Add(new ShareRowAction(ShareRowActionKind.AutoRenewOff, L.T("取消自动续期")));
                        else
                            actions.Add(new ShareRowAction(ShareRowActionKind.AutoRenewOn, L.T("自动续期"),
                                Confirm: new ShareConfirm(L.T("信息提示"),
                                    L.T("确定自动续期吗？\n确认后，若已开启免登录下载，将自动开启。"), L.T("确定"), IsError: false)));
                    }
                    if (link.DefineReceiveCode) actions.Add(new ShareRowAction(ShareRowActionKind.ChangeCode, L.T("变更访问码")));
                    if (hasExpire) actions.Add(new ShareRowAction(ShareRowActionKind.LongTerm, L.T("设为长期")));
                    if (link.ReceiveUserLimit > 0) actions.Add(new ShareRowAction(ShareRowActionKind.ResetReceive, L.T("重置接收次数")));
                    if (link.SkipLoginState == 1)
                        actions.Add(new ShareRowAction(ShareRowActionKind.SkipOff, L.T("关闭免登录"), IsDanger: true,
                            Confirm: new ShareConfirm(L.T("关闭免登录下载"), L.T("关闭后访客需登录才能下载，确定关闭？"), L.T("关闭"), IsError: true)));
                    else actions.Add(new ShareRowAction(ShareRowActionKind.SkipOn, L.T("开启免登录")));
                    actions.Add(cancel);
                    return actions;
                // State-7 rows add Renew between Copy and Cancel.
                case 7:
                    return new[] { copy, new ShareRowAction(ShareRowActionKind.Renew, L.T("链接续期")), cancel };
                default:
                    return new[] { copy, cancel };
            }
        }
        /// <summary>
        /// Renew does not call the service. It only sets RenewRequest, and ConfirmRenew completes
        /// the renewal afterwards.
        /// </summary>
        public void ExecuteRowAction(ShareRowActionKind kind, ShareSnapshot link) {
            ArgumentNullException.ThrowIfNull(link);
            switch (kind) {
                case ShareRowActionKind.Copy: CopyOne(link); break;
                case ShareRowActionKind.Renew: RenewRequest = new ShareRenewRequest(link); break;
                case ShareRowActionKind.Cancel: CancelOne(link); break;
                case ShareRowActionKind.Activate: ActivateOne(link); break;
                case ShareRowActionKind.Delete: DeleteOne(link); break;
                case ShareRowActionKind.AutoRenewOff: AutoRenewalOne(link, false); break;
                case ShareRowActionKind.AutoRenewOn: AutoRenewalOne(link, true); break;
                case ShareRowActionKind.ChangeCode: OpenCustomCode(link); break;
                case ShareRowActionKind.LongTerm: SetLongTermOne(link); break;
                case ShareRowActionKind.ResetReceive: ResetReceiveCountOne(link); break;
                case ShareRowActionKind.SkipOff: SkipLoginOne(link, false); break;
                case ShareRowActionKind.SkipOn: SkipLoginOne(link, true); break;
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
        }
        /// <summary>
        /// Sets ShareRequest so the view can open its manage dialog for this link.
        /// </summary>
        public void OpenShare(ShareSnapshot link) {
            ArgumentNullException.ThrowIfNull(link);
            ShareRequest = new ShareManageRequest(link);
        }
        public void CopyOne(ShareSnapshot link) {
            ArgumentNullException.ThrowIfNull(link);
            _copyToClipboard(CopyText(link));
            ShowToast(L.T("分享链接已复制"));
        }

        /// <summary>
        /// Joins each row's copy text with a blank line between rows. The toast shows the number of
        /// rows copied.
        /// </summary>
        public void BatchCopy() {
            var selected = SelectedSnapshots;
            string text = string.Join("\n\n", selected.Select(CopyText));
            _copyToClipboard(text);
            ShowToast(L.F("已复制 {0} 条分享链接", selected.Count));
        }
        /// <summary>
        /// Without an access code the text is the URL and the title on separate lines. With a code,
        /// "password=CODE&amp;#" is appended using ? or &amp; depending on whether the URL already
        /// has a query, followed by the title and a localized code line.
        /// </summary>
        public static string CopyText(ShareSnapshot link) {
            ArgumentNullException.ThrowIfNull(link);
            string url = link.ShareUrl;
            // An empty title falls back to a localized placeholder.
            string title = link.Title.Length == 0 ? L.T("未命名分享") : link.Title;
            if (link.ReceiveCode.Length == 0) return url + "\n" + title;
            string sep = url.Contains('?') ? "&" : "?";
            return $"{url}{sep}password={link.ReceiveCode}&#\n{title}\n" + L.F("访问码：{0}", link.ReceiveCode);
        }
        public void ApplyCustomCode(string code) {
            ArgumentNullException.ThrowIfNull(code);
            _ = ApplyCustomCodeAsync(code);
        }
        /// <summary>
        /// Sends the same validated code for every selected link through RunBatchAsync, which
        /// clears the selection on success.
        /// </summary>
        internal Task ApplyCustomCodeAsync(string code, CancellationToken ct = default) {
            ArgumentNullException.ThrowIfNull(code);
            // 自定义访问码经 4 格输入：只收字母与数字，未填满 4 格不发送
            var slots = new CustomCodeSlots();
            slots.Reset(code);
            // Incomplete input shows an error toast and sends nothing. The dialog stays open
            // because ShowCustomCode is still true.
            if (!slots.IsComplete) { ShowToast(L.T("请输入4位字母或数字"), true); return Task.CompletedTask; }
            // Uses the normalized value from CustomCodeSlots instead of the raw input.
            code = slots.Value;
            // Reads the codes before any awaits, so later selection changes do not affect this
            // request.
            var codes = SelectedCodes;
            ShowCustomCode = false;
            return RunBatchAsync(L.F("访问码已变更为 {0}", code),
                op: c => _service.UpdateAsync(codes, receiveCode: code, ct: c), ct: ct);
        }

        public void BatchSetLongTerm() => _ = BatchSetLongTermAsync();
        /// <summary>
        /// Checks membership first and sends one request covering all the selected codes.
        /// </summary>
        internal Task BatchSetLongTermAsync(CancellationToken ct = default) {
            var links = SelectedSnapshots;
            if (!CanSetLongTerm(links)) return Task.CompletedTask;
            var codes = links.Select(s => s.ShareCode).ToList();
            return RunBatchAsync(L.T("已设为长期链接"),
                op: c => _service.SetLongTermAsync(codes, c), ct: ct);
        }
        /// <summary>
        /// Long-term is allowed for annual VIPs, or when no target has guest download on. Otherwise
        /// it shows the membership guide and returns false, so nothing is sent.
        /// </summary>
        bool CanSetLongTerm(IReadOnlyList<ShareSnapshot> links) {
            if (IsAnnualVip || !links.Any(s => s.SkipLoginState == 1)) return true;
            _env.ShowMembershipGuide(MembershipGuideConfig.LongTermGuestDownload);
            return false;
        }
        /// <summary>
        /// Turning guest download on is allowed for annual VIPs, or when every target has an
        /// expiry. Otherwise it shows the same membership guide.
        /// </summary>
        bool CanEnableSkipLogin(IReadOnlyList<ShareSnapshot> links) {
            if (IsAnnualVip || !links.Any(s => s.ExpireTime == null)) return true;
            _env.ShowMembershipGuide(MembershipGuideConfig.LongTermGuestDownload);
            return false;
        }
        public void BatchAutoRenewal(bool on) => _ = BatchAutoRenewalAsync(on);
        internal Task BatchAutoRenewalAsync(bool on, CancellationToken ct = default) {
            var codes = SelectedCodes;
            return RunBatchAsync(on ? L.T("已开启自动续期") : L.T("已取消自动续期"),
                op: c => _service.SetAutoRenewalAsync(codes, on, c), ct: ct);
        }
        public void BatchCancel() => _ = BatchCancelAsync();
        internal Task BatchCancelAsync(CancellationToken ct = default) {
            var codes = SelectedCodes;
            return RunBatchAsync(L.T("已取消分享，链接立即失效"), op: c => _service.CancelAsync(codes, c), ct: ct);
        }
        public void BatchDelete() => _ = BatchDeleteAsync();
        internal Task BatchDeleteAsync(CancellationToken ct = default) {
            var codes = SelectedCodes;
            return RunBatchAsync(L.T("分享记录已删除"), op: c => _service.DeleteAsync(codes, c), ct: ct);
        }
        public void BatchActivate() => _ = BatchActivateAsync();
        internal Task BatchActivateAsync(CancellationToken ct = default) {
            var codes = SelectedCodes;
            return RunBatchAsync(L.T("已激活，等待审核"), op: c => _service.ActivateAsync(codes, c), ct: ct);
        }
        public void BatchResetReceiveCount() => _ = BatchResetReceiveCountAsync();
        internal Task BatchResetReceiveCountAsync(CancellationToken ct = default) {
            // Makes one request per link, one after another. The first failure skips the remaining
            // links and goes to Handle, and the selection is not cleared.
            var targets = SelectedSnapshots;
            return RunBatchAsync(L.T("已重置接收次数"),
                op: async c => { foreach (var link in targets) await _service.ResetReceiveCountAsync(link.ShareCode, c).ConfigureAwait(true); }, ct: ct);
        }
        public void BatchSetSkipLogin(bool on) => _ = BatchSetSkipLoginAsync(on);
        /// <summary>
        /// Toggles guest download for each link in turn and updates Quota after each response. When
        /// turning it on leaves no usable quota, it stops at that link; links already processed
        /// keep the new setting.
        /// </summary>
        internal async Task BatchSetSkipLoginAsync(bool on, CancellationToken ct = default) {
            var targets = SelectedSnapshots;
            if (on && !CanEnableSkipLogin(targets)) return;
            try {
                foreach (var link in targets) {
                    var quota = await _service.SetSkipLoginDownAsync(link.ShareCode, on, ct).ConfigureAwait(true);
                    _dispatch(() => Quota = quota);
                    // Rejects the result if the quota is disabled, exhausted, or smaller than a
                    // known file size. Example: a surplus of 100 against a FileSize of 500 is
                    // rejected.
                    if (on && (!quota.Enabled
                        || quota.Surplus <= 0
                        || (link.FileSize > 0 && quota.Surplus < link.FileSize))) {
                        // Best-effort rollback of this link, tried only when quota is enabled. A
                        // rollback failure is swallowed so the prompt still appears.
                        if (quota.Enabled) { try { await _service.SetSkipLoginDownAsync(link.ShareCode, false, ct).ConfigureAwait(true); } catch { } }
                        // The prompt's flag is true when the surplus is zero or below.
                        _dispatch(() => TrafficPrompt = new GuestTrafficPrompt(quota.Surplus <= 0));
                        await ReloadAsync(ct).ConfigureAwait(true);
                        return;
                    }
                }
                ShowToast(on ? L.T("已开启免登录下载") : L.T("已关闭免登录下载"));
                // The selection is cleared only when every link succeeded. The early quota exit
                // keeps it.
                _dispatch(() => Selection = new HashSet<string>());
                await ReloadAsync(ct).ConfigureAwait(true);
            } catch (Exception ex) { HandleSkipLoginError(ex); }
        }
        /// <summary>
        /// Users below annual VIP get the VIP prompt instead of the code dialog for this link.
        /// </summary>
        public void OpenCustomCode(ShareSnapshot link) {
            ArgumentNullException.ThrowIfNull(link);
            if (!IsAnnualVip) { ShowVipCustomCode = true; return; }
            CustomCodeTarget = link;
        }
        public void OpenBatchCustomCode() {
            if (!IsAnnualVip) { ShowVipCustomCode = true; return; }
            ShowCustomCode = true;
        }
        /// <summary>
        /// Closes the VIP prompt first. The host purchase callback is used when one is set;
        /// otherwise a web window opens with the session cookies.
        /// </summary>
        public void BuyVip() {
            ShowVipCustomCode = false;
            if (_env.OnOpenVipPurchase != null) _env.OnOpenVipPurchase(null);
            else PresentWebWindow(L.T("购买 VIP"), new Uri("https://vendor.example/life/mine/vip"));
        }
        public void ApplyCustomCodeOne(string code, ShareSnapshot link) => _ = ApplyCustomCodeOneAsync(code, link);
        /// <summary>
        /// Validates the code the same way as the batch path, clears CustomCodeTarget to close the
        /// dialog, and updates only this link without touching the selection.
        /// </summary>
        internal Task ApplyCustomCodeOneAsync(string code, ShareSnapshot link, CancellationToken ct = default) {
            ArgumentNullException.ThrowIfNull(code);
            ArgumentNullException.ThrowIfNull(link);
            var slots = new CustomCodeSlots();
            slots.Reset(code);
            if (!slots.IsComplete) { ShowToast(L.T("请输入4位字母或数字"), true); return Task.CompletedTask; }
            code = slots.Value;
            CustomCodeTarget = null;
            return RunOneAsync(L.F("访问码已变更为 {0}", code),
                c => _service.UpdateAsync([link.ShareCode], receiveCode: code, ct: c), ct);
        }
        public void SetLongTermOne(ShareSnapshot link) => _ = SetLongTermOneAsync(link);
        internal Task SetLongTermOneAsync(ShareSnapshot link, CancellationToken ct = default) {
            ArgumentNullException.ThrowIfNull(link);
            if (!CanSetLongTerm([link])) return Task.CompletedTask;
            return RunOneAsync(L.T("已设为长期链接"),
                c => _service.SetLongTermAsync([link.ShareCode], c), ct);
        }
        public void AutoRenewalOne(ShareSnapshot link, bool on) => _ = AutoRenewalOneAsync(link, on);
        internal Task AutoRenewalOneAsync(ShareSnapshot link, bool on, CancellationToken ct = default) {
            ArgumentNullException.ThrowIfNull(link);
            return RunOneAsync(on ? L.T("已开启自动续期") : L.T("已取消自动续期"),
                c => _service.SetAutoRenewalAsync([link.ShareCode], on, c), ct);
        }
        public void RenewOne(ShareSnapshot link, bool renewSkipLogin = false) => _ = RenewOneAsync(link, renewSkipLogin);
        internal Task RenewOneAsync(ShareSnapshot link, bool renewSkipLogin = false, CancellationToken ct = default) {
            ArgumentNullException.ThrowIfNull(link);
            return RunOneAsync(L.T("链接已续期"),
                c => _service.RenewAsync([link.ShareCode], renewSkipLogin: renewSkipLogin, ct: c), ct);
        }
        public void ConfirmRenew(bool renewSkipLogin) => _ = ConfirmRenewAsync(renewSkipLogin);
        /// <summary>
        /// Takes the pending request and clears it before starting, so the dialog closes and a
        /// second confirm finds null and does nothing.
        /// </summary>
        internal Task ConfirmRenewAsync(bool renewSkipLogin, CancellationToken ct = default) {
            var request = RenewRequest;
            if (request == null) return Task.CompletedTask;
            RenewRequest = null;
            return RenewOneAsync(request.Link, renewSkipLogin, ct);
        }
        public void CancelOne(ShareSnapshot link) => _ = CancelOneAsync(link);
        internal Task CancelOneAsync(ShareSnapshot link, CancellationToken ct = default) {
            ArgumentNullException.ThrowIfNull(link);
            return RunOneAsync(L.T("已取消分享，链接立即失效"),
                c => _service.CancelAsync([link.ShareCode], c), ct);
        }
        public void DeleteOne(ShareSnapshot link) => _ = DeleteOneAsync(link);
        internal Task DeleteOneAsync(ShareSnapshot link, CancellationToken ct = default) {
            ArgumentNullException.ThrowIfNull(link);
            return RunOneAsync(L.T("分享记录已删除"),
                c => _service.DeleteAsync([link.ShareCode], c), ct);
        }
        public void ActivateOne(ShareSnapshot link) => _ = ActivateOneAsync(link);
        internal Task ActivateOneAsync(ShareSnapshot link, CancellationToken ct = default) {
            ArgumentNullException.ThrowIfNull(link);
            return RunOneAsync(L.T("已激活，等待审核"),
                c => _service.ActivateAsync([link.ShareCode], c), ct);
        }
        public void ResetReceiveCountOne(ShareSnapshot link) => _ = ResetReceiveCountOneAsync(link);
        internal Task ResetReceiveCountOneAsync(ShareSnapshot link, CancellationToken ct = default) {
            ArgumentNullException.ThrowIfNull(link);
            return RunOneAsync(L.T("已重置接收次数"),
                c => _service.ResetReceiveCountAsync(link.ShareCode, c), ct);
        }
        public void SkipLoginOne(ShareSnapshot link, bool on) => _ = SkipLoginOneAsync(link, on);
        /// <summary>
        /// Follows the same quota check and rollback as the batch toggle, but for one link and
        /// without changing the selection.
        /// </summary>
        internal async Task SkipLoginOneAsync(ShareSnapshot link, bool on, CancellationToken ct = default) {
            ArgumentNullException.ThrowIfNull(link);
            if (on && !CanEnableSkipLogin([link])) return;
            try {
                var quota = await _service.SetSkipLoginDownAsync(link.ShareCode, on, ct).ConfigureAwait(true);
                _dispatch(() => Quota = quota);
                if (on && (!quota.Enabled || quota.Surplus <= 0 || (link.FileSize > 0 && quota.Surplus < link.FileSize))) {
                    if (quota.Enabled) { try { await _service.SetSkipLoginDownAsync(link.ShareCode, false, ct).ConfigureAwait(true); } catch { } }
                    _dispatch(() => TrafficPrompt = new GuestTrafficPrompt(quota.Surplus <= 0));
                    await ReloadAsync(ct).ConfigureAwait(true);
                    return;
                }
                ShowToast(on ? L.T("已开启免登录下载") : L.T("已关闭免登录下载"));
                await ReloadAsync(ct).ConfigureAwait(true);
            } catch (Exception ex) { HandleSkipLoginError(ex); }
        }
        public void BuyTraffic() => _ = BuyTrafficAsync();
        /// <summary>
        /// Closes the traffic prompt, waits 0.3 seconds through the injectable delay, and then
        /// opens the purchase view. A cancelled wait opens nothing.
        /// </summary>
        internal async Task BuyTrafficAsync(CancellationToken ct = default) {
            _dispatch(() => TrafficPrompt = null);
            try {
                await _delay(TimeSpan.FromSeconds(0.3), ct).ConfigureAwait(true);
            } catch (OperationCanceledException) {
                return;
            }
            _dispatch(() => {
                if (_env.OnOpenVipPurchase != null) _env.OnOpenVipPurchase("nld");
                else PresentWebWindow(L.T("购买免登录下载流量"), new Uri("https://vendor.example/life/mine/vip#nld"));
            });
        }

        public void LoadFlowDetails() => _ = LoadFlowDetailsAsync();
        /// <summary>
        /// Opens the details panel in an empty loading state, then fills in up to 50 records and
        /// the total size. On failure the panel stays empty; finally always ends the loading state.
        /// </summary>
        internal async Task LoadFlowDetailsAsync(CancellationToken ct = default) {
            _dispatch(() => {
                ShowFlowDetails = true;
                FlowDetails = Array.Empty<SkipDownRecord>();
                FlowDetailsTotalSize = "";
                FlowDetailsLoading = true;
            });
            try {
                var page = await _service.SkipDownDetailsAsync(limit: 50, ct: ct).ConfigureAwait(true);
                _dispatch(() => { FlowDetails = page.Records; FlowDetailsTotalSize = page.TotalSize; });
            } catch { /* 接口失败时静默，保持弹窗空态 */ }
            finally { _dispatch(() => FlowDetailsLoading = false); }
        }

        /// <summary>
        /// Shared path for single-row actions: run the operation, show a toast, reload. Exceptions
        /// from the operation or the reload go to Handle without a generation, and the selection is
        /// left as it is.
        /// </summary>
        async Task RunOneAsync(string successText, Func<CancellationToken, Task> op, CancellationToken ct) {
            try {
                await op(ct).ConfigureAwait(true);
                ShowToast(successText);
                await ReloadAsync(ct).ConfigureAwait(true);
            } catch (Exception ex) { Handle(ex); }
        }
        /// <summary>
        /// Same as RunOneAsync, but it clears the selection after success and before the reload.
        /// </summary>
        async Task RunBatchAsync(string successText, Func<CancellationToken, Task> op, CancellationToken ct) {
            try {
                await op(ct).ConfigureAwait(true);
                ShowToast(successText);
                _dispatch(() => Selection = new HashSet<string>());
                await ReloadAsync(ct).ConfigureAwait(true);
            } catch (Exception ex) { Handle(ex); }
        }
        /// <summary>
        /// Every web window receives the current session cookies.
        /// </summary>
        public void PresentWebWindow(string title, Uri url) => _presentWebWindow(title, url, SessionCookies);
        /// <summary>
        /// Each toast is timestamped with the injected clock on the UI thread.
        /// </summary>
        public void ShowToast(string text, bool isError = false) {
            ArgumentNullException.ThrowIfNull(text);
            _dispatch(() => Toast.Show(text, isError, _now()));
        }
        /// <summary>
        /// A server message that mentions traffic becomes a traffic prompt instead of an error
        /// banner; the flag passed is the negation of MentionsExhausted. Errors that are not
        /// ApiException give an empty message and fall through to Handle.
        /// </summary>
        void HandleSkipLoginError(Exception error) {
            string msg = error is Zalbelor.Net.Networking.ApiException apiEx ? apiEx.LocalizedMessage : "";
            if (ServerMessageKeywords.MentionsTraffic(msg)) {
                _dispatch(() => TrafficPrompt = new GuestTrafficPrompt(!ServerMessageKeywords.MentionsExhausted(msg)));
                return;
            }
            Handle(error);
        }
        /// <summary>
        /// Cancellations are ignored, and NotLoggedIn logs the user out. Other errors set
        /// ErrorMessage, and when a reload generation is given, only a still-current reload may set
        /// it.
        /// </summary>
        void Handle(Exception error, int? reloadGeneration = null) {
            if (IsCancellation(error)) return;
            if (error is Zalbelor.Net.Networking.ApiException { Kind: Zalbelor.Net.Networking.ApiErrorKind.NotLoggedIn }) { _env.Logout(); return; }
            string message = error is Zalbelor.Net.Networking.ApiException apiEx ? apiEx.LocalizedMessage : error.Message;
            _dispatch(() => { if (reloadGeneration is null || StillCurrent(reloadGeneration.Value)) ErrorMessage = message; });
        }

        /// <summary>
        /// Treats both OperationCanceledException and an ApiException flagged IsCancelled as
        /// cancellation.
        /// </summary>
        static bool IsCancellation(Exception ex) => ex is OperationCanceledException
            || (ex is Zalbelor.Net.Networking.ApiException { IsCancelled: true });

        // === 分页（跟随全局偏好）===
        public bool IsPaged => FilesPagingSettings.IsPaged(_env.Settings);
        /// <summary>
        /// Page size for paged mode, read from the shared settings on each access.
        /// </summary>
        int PagedSize => FilesPagingSettings.PageSize(_env.Settings);
        public int PagedPageSize => PagedSize;
        public void SetPagedPageSize(int size) => FilesPagingSettings.SetPageSize(_env.Settings, size);
        /// <summary>
        /// Ceiling of CountAll divided by the page size, never below 1. Example: 45 rows with size
        /// 20 gives (45 + 19) / 20 = 3.
        /// </summary>
        public int PageCount => Math.Max(1, (CountAll + PagedSize - 1) / PagedSize);

        /// <summary>
        /// Clamps to 1 through PageCount and ignores a request for the current page. It clears the
        /// selection because the visible rows will change, then starts a reload.
        /// </summary>
        public void ChangePage(int newPage) {
            if (!IsPaged) return;
            int clamped = Math.Clamp(newPage, 1, PageCount);
            if (clamped == Page) return;
            Selection = new HashSet<string>();
            Page = clamped;
            PendingReloadForTests = ReloadAsync();
        }

        /// <summary>
        /// A mode switch resets scroll depth and offset. Any paging change returns to page 1 and
        /// reloads, but only when something has already been loaded.
        /// </summary>
        void OnPagingSettingChanged() {
            _dispatch(() => {
                if (_lastIsPaged != IsPaged) {
                    _loadedScrollPages = 1;
                    _nextScrollOffset = 0;
                    _lastIsPaged = IsPaged;
                }
                Page = 1;
                OnPropertyChanged(nameof(IsPaged));
                OnPropertyChanged(nameof(PageCount));
                if (Items.Count > 0 || TotalCount > 0) PendingReloadForTests = ReloadAsync();
            });
        }

        /// <summary>
        /// Fetches the requested page. If it comes back empty while the total is positive and the
        /// page is above 1, it refetches the last real page. Example: size 20, page 5 and total 61
        /// first try offset 80, then land on page 4 at offset 60.
        /// </summary>
        async Task<(int landedPage, SharePage page)> FetchPagedAsync(CancellationToken ct) {
            int size = PagedSize, page = Page;
            var result = await _service.ListAsync((page - 1) * size, size, ct: ct).ConfigureAwait(true);
            if (result.Items.Count == 0 && result.TotalCount > 0 && page > 1) {
                page = Math.Max(1, (result.TotalCount + size - 1) / size);
                result = await _service.ListAsync((page - 1) * size, size, ct: ct).ConfigureAwait(true);
            }
            return (page, result);
        }
    }
}
