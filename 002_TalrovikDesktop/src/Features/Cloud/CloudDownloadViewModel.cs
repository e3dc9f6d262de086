/*
 * Holds the state and actions of the cloud-download page. It loads task lists from
 * CloudDownloadService in either paged or scroll mode, keeps per-tab counts, the selection and a
 * client-side sort, and turns add, BT, delete and clear requests into service calls that end in a
 * reload. Every observable property is written through the injected _dispatch action, so service
 * calls can run on any thread while state changes are posted to the UI thread. Public void actions
 * start a task and keep it in LastFireAndForgetTask, and each shares its body with an internal
 * awaitable version. Two loops run on separate cancellation sources: auto-refresh, started by
 * OnAppearAsync and stopped by OnDisappear, and badge polling, started after a successful add.
 * Dispose stops both loops and detaches the settings and messenger handlers.
 */
using System.Security.Cryptography;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Zalbelor.Net.CloudDownload;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Support;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Features.Main;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Cloud;

/// <summary>115 生活「云下载」页面的状态与动作：任务列表（分页 / 滚动加载）、分区计数、选择、排序、
/// 添加链接与 BT 任务、删除 / 清空确认、保存目录与配额引导。数据与动作经 [CloudDownloadService]。
///
/// **自动刷新**：仅「下载中」分区、且确有进行中任务时每 30s 重载一次，页面消失即取消。添加结果：整批同一
/// 配额/空间错误码时弹会员引导或设置 [Upsell]，否则经 [AddResults] 把每条结果交视图展示。
/// </summary>
public sealed partial class CloudDownloadViewModel : ObservableObject, IDisposable
{
    /// <summary>30s 自动刷新（仅下载中分区、有进行中任务）。</summary>
    internal static readonly TimeSpan AutoRefreshInterval = TimeSpan.FromSeconds(30);

    /// <summary>全局徽标轮询间隔（见 [BadgePollingLoopAsync]）。</summary>
    internal static readonly TimeSpan BadgePollInterval = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Splits pasted text on every common line break. A "\r\n" pair yields an empty piece between
    /// the two characters, and SubmitAsync drops that piece when it filters out empty lines.
    /// </summary>
    private static readonly char[] NewlineSeparators = ['\n', '\r', '\u000B', '\u000C', '\u0085', '\u2028', '\u2029'];

    /// <summary>异步自动刷新循环（等 [AutoRefreshInterval]、仅下载中有进行中任务时重载）。</summary>
    internal Task? AutoRefreshLoopTask { get; private set; }

    /// <summary>全局徽标轮询循环（按 [BadgePollInterval] 刷新全 tab 计数）。</summary>
    internal Task? BadgePollingLoopTask { get; private set; }

    private readonly AppServices _env;
    private readonly CloudDownloadService _service;
    private readonly ICloudTorrentFileAccess _torrentFiles;
    private readonly IMessenger _messenger;
    /// <summary>
    /// Runs UI-bound state changes. By default it posts to the Avalonia UI thread, so a property
    /// written through it may not be updated yet when the next line runs.
    /// </summary>
    private readonly Action<Action> _dispatch;
    private readonly Func<DateTime> _now;
    /// <summary>
    /// Wait used by both loops. It receives the loop token, so cancelling that token ends the wait
    /// early.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<string> _copyToClipboard;
    private readonly Action<CloudWebPage> _openWebPage;
    /// <summary>
    /// Owned by StartAutoRefresh and StopAutoRefresh. It is replaced on each start and disposed on
    /// each stop.
    /// </summary>
    private CancellationTokenSource? _refreshCts;   // 30s 自动刷新
    private CancellationTokenSource? _countCts;     // 全局计数轮询
    /// <summary>
    /// Stays null until the first successful RefreshCountsAsync, so that first fetch only records
    /// the value and never broadcasts.
    /// </summary>
    private int? _lastFinishedCount;    // 跟踪 finished 增量（空间变化通知）

    /// <summary>最近一次 fire-and-forget 的异步操作，供测试 await（生产忽略）。</summary>
    internal Task? LastFireAndForgetTask { get; private set; }

    /// <summary>已释放（退出登录 / 切号时）：工厂不再交出此模型。</summary>
    internal bool IsDisposed { get; private set; }

    /// <summary>
    /// Only env and service are required. Each optional argument falls back to a production
    /// default: a torrent access that throws, the app messenger, UI-thread posting, UtcNow,
    /// Task.Delay, and no-op clipboard and web-page actions.
    /// </summary>
    public CloudDownloadViewModel(AppServices env, CloudDownloadService service,
        ICloudTorrentFileAccess? torrentFiles = null,
        IMessenger? messenger = null,
        Action<Action>? dispatch = null,
        Func<DateTime>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Action<string>? copyToClipboard = null,
        Action<CloudWebPage>? openWebPage = null)
    {
        ArgumentNullException.ThrowIfNull(env);
        ArgumentNullException.ThrowIfNull(service);
        _env = env;
        _service = service;
        // Without an injected implementation, local-torrent flows fail inside StartBtFlowAsync and
        // surface through Handle as an error message.
        _torrentFiles = torrentFiles ?? UnavailableTorrentFileAccess.Instance;
        _messenger = messenger ?? env.Messenger;
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _now = now ?? (() => DateTime.UtcNow);
        _delay = delay ?? Task.Delay;
        _copyToClipboard = copyToClipboard ?? (_ => { });
        _openWebPage = openWebPage ?? (_ => { });
        // The page size is read once here. After that it changes only through SetPageSizeAsync or
        // OnSettingChanged.
        PageSize = FilesPagingSettings.PageSize(env.Settings);
        env.Settings.SettingChanged += OnSettingChanged;
        // The handler gets the recipient as a parameter, so the lambda does not capture this.
        // Dispose removes the registration with UnregisterAll.
        _messenger.Register<CloudDownloadViewModel, Purchase.CloudQuotaChangedMessage>(this,
            (recipient, _) => recipient.OnCloudQuotaChanged());
    }

    /// <summary>收到配额变化消息（如购买完成）后重载当前分区数据。</summary>
    private void OnCloudQuotaChanged()
    {
        // The reload starts inside the dispatched block and uses the current Tab, Page and
        // PageSize as they are at that moment.
        _dispatch(() =>
        {
            LastFireAndForgetTask = ReloadAsync(CancellationToken.None);
        });
    }

    private void OnSettingChanged(object? sender, string key)
    {
        // Setting changes that are not about paging are ignored.
        if (!FilesPagingSettings.IsPagingKey(key)) return;
        _dispatch(() =>
        {
            var size = FilesPagingSettings.PageSize(_env.Settings);
            // For the page-size key, an unchanged size is a no-op. Any other paging key, such as a
            // mode switch, always resets to page 1 and may reload.
            if (key == "filesPageSize" && size == PageSize) return;
            PageSize = size;
            Page = 1;
            // Scroll mode restarts from a single loaded batch.
            _loadedScrollPages = 1;
            // IsPagingEnabled is computed from settings and has no backing field, so its change
            // must be raised by hand.
            OnPropertyChanged(nameof(IsPagingEnabled));
            // Reloads only when something was already shown. A page that never loaded keeps
            // waiting for OnAppearAsync.
            if (Tasks.Count > 0 || TotalCount > 0)
                LastFireAndForgetTask = ReloadAsync(Tab, 1, PageSize, CancellationToken.None);
        });
    }

    // MARK: - 添加任务

    /// <summary>添加下载链接（每行一条）。返回 **null** 表示已处理（成功 toast、会员引导或把逐条结果
    /// 交 <see cref="AddResults"/>），否则返回给用户的错误文案。超过 100 条时经 [AddProgress] 报告进度。</summary>
    public async Task<string?> SubmitAsync(string urlsText, CancellationToken ct = default)
    {
        // The return value follows a fixed rule: a non-null string is an error the caller should
        // show, and null means the outcome was already presented here.
        ArgumentNullException.ThrowIfNull(urlsText);
        // Example: "a\r\n\r\n  b  " splits into "a", several empty pieces and "  b  ". Trimming
        // and the empty filter leave ["a", "b"].
        var urls = urlsText.Split(NewlineSeparators)
                           .Select(line => line.Trim())
                           .Where(line => line.Length > 0)
                           .ToList();
        // Empty or whitespace-only input gives an error text and makes no service call.
        if (urls.Count == 0) return L.T("请输入至少一个下载链接");
        try
        {
            // A single URL goes through AddTaskAsync, where any failure is thrown and handled by
            // the catch blocks below. It never produces AddResults.
            if (urls.Count == 1)
            {
                await _service.AddTaskAsync(urls[0], SelectedPathId, ct).ConfigureAwait(true);
                ShowToast(L.T("成功添加 1 个下载任务"));
                AfterAddSuccess();
                return null;
            }
            // Progress is shown only for batches above 100. With 101 URLs it starts at 0/101; with
            // 100 URLs it never appears.
            if (urls.Count > 100) _dispatch(() => AddProgress = new CloudAddProgress(0, urls.Count));
            try
            {
                // The progress callback updates only while AddProgress is non-null, so small
                // batches stay without a progress display. The finally block clears progress even
                // when the batch throws.
                var results = await _service.AddTasksAsync(urls, SelectedPathId, (done, total) =>
                {
                    _dispatch(() => { if (AddProgress != null) AddProgress = new CloudAddProgress(done, total); });
                }, ct).ConfigureAwait(true);
                // Per-URL failures come back as results rather than exceptions.
                var failures = results.Where(static r => !r.Success).ToList();
                if (failures.Count == 0)
                {
                    ShowToast(L.F("成功添加 {0} 个下载任务", results.Count));
                    AfterAddSuccess();
                    return null;
                }
                // The upsell path applies only when every URL failed with one shared code. For
                // example, three failures all coded 10007 open the membership guide and return
                // without AddResults. Mixed codes fall through to the result list.
                if (failures.Count == results.Count)
                {
                    var code = failures[0].ErrorCode;
                    if (failures.All(f => f.ErrorCode == code) && HandleUpsell(code)) return null;
                }
                // Partial or non-upsell failures are handed to the view. The reload and polling
                // still run so that any added tasks appear.
                _dispatch(() => AddResults = results);
                AfterAddSuccess();
                return null;
            }
            finally { _dispatch(() => AddProgress = null); }
        }
        catch (ApiException ex) when (ex.Kind == ApiErrorKind.Server)
        {
            // A server error without a code becomes 0, which matches no upsell case.
            var code = ex.Code ?? 0;
            // This code is reported as an error toast but counts as handled, so the caller gets
            // null.
            if (code == 10008) { ShowToast(L.T("任务已存在"), true); return null; }
            if (HandleUpsell(code)) return null;
            var msg = ex.LocalizedMessage;
            // An empty localized message falls back to the generic add-failure text.
            return msg.Length == 0 ? L.T("添加任务失败") : msg;
        }
        catch (Exception ex)
        {
            // Other errors go to Handle (error banner or logout), and null tells the caller
            // nothing more is needed.
            Handle(ex);
            return null;
        }
    }

    /// <summary>添加成功后切到「下载中」tab 第 1 页、重载并启动徽标轮询。</summary>
    private void AfterAddSuccess()
    {
        // Tab and Page are posted to the UI thread. The reload below passes its tab and page
        // explicitly, so it does not depend on those writes having happened.
        _dispatch(() =>
        {
            Tab = CloudTab.Downloading;
            Page = 1;
        });
        LastFireAndForgetTask = ReloadAsync(CloudTab.Downloading, 1, PageSize, CancellationToken.None);
        // Restarting cancels any earlier polling loop, so only one badge loop runs at a time.
        StartBadgePolling();
    }

    /// <summary>命中已知配额/空间错误码时弹会员引导或设置 [Upsell]，返回是否已处理。</summary>
    private bool HandleUpsell(int code)
    {
        // With no current user, the guide is chosen for the non-VIP case.
        var isVip = _env.CurrentUser?.IsLongTermVIP ?? false;
        switch (code)
        {
            // Each known code maps to one action. Any other code returns false, and the caller
            // shows its own message.
            case 10007: case 10010:
                _env.ShowMembershipGuide(MembershipGuideConfig.CloudQuotaInsufficient(isVip));
                return true;
            case 190031:
                _env.ShowMembershipGuide(MembershipGuideConfig.SpaceInsufficient(isVip));
                return true;
            case 10013: case 10029:
                _env.ShowMembershipGuide(MembershipGuideConfig.CloudSinglePkg);
                return true;
            case 10003:
                // Only this code uses the in-page Upsell prompt. Its null SecondaryUrl makes
                // UpsellSecondaryAction clear finished records instead of opening a page.
                _dispatch(() => Upsell = new CloudUpsellPrompt(
                    Text: "升级VIP，可存储更多链接任务",
                    Detail: "当前VIP身份已超过存储云下载链接的限制，你可以先清理已完成的任务或升级至年费VIP会员以上。",
                    PrimaryText: "升级VIP会员",
                    PrimaryUrl: CloudDownloadUrls.UpgradeVip,
                    SecondaryText: "立即清理",
                    SecondaryUrl: null));
                return true;
            default:
                return false;
        }
    }

    // MARK: - BT 任务

    /// <summary>从本地种子文件开始 BT 流程：算 SHA1 后解析；服务端返回 10001 时先上传种子再解析。</summary>
    public void StartBtFlow(string filePath)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        // Errors are handled inside StartBtFlowAsync, so the stored task does not fault on service
        // errors.
        LastFireAndForgetTask = StartBtFlowAsync(filePath);
    }

    internal async Task StartBtFlowAsync(string filePath, CancellationToken ct = default)
    {
        // The busy flag goes up before the file read. The finally block lowers it on every path.
        _dispatch(() => IsParsingTorrent = true);
        try
        {
            var data = await _torrentFiles.ReadAllBytesAsync(filePath, ct).ConfigureAwait(true);
            // The hash runs on the thread pool and is written as lowercase hex (40 characters for
            // SHA-1). The same string is used for parsing and later for ConfirmBtAsync.
            var sha1 = await Task.Run(() => Convert.ToHexStringLower(SHA1.HashData(data)), ct).ConfigureAwait(true);
            TorrentInfo info;
            try
            {
                // The first attempt passes no pick code, in case the server already knows this
                // hash.
                info = await _service.ParseTorrentAsync(sha1, null, ct).ConfigureAwait(true);
            }
            catch (ApiException ex) when (ex.Kind == ApiErrorKind.Server && ex.Code == 10001)
            {
                // Only server code 10001 triggers an upload into directory "0", followed by a
                // second parse with the returned pick code. A failure in either step reaches the
                // outer catch.
                var pickCode = await _torrentFiles.UploadAsync(filePath, Path.GetFileName(filePath), "0", ct)
                    .ConfigureAwait(true);
                info = await _service.ParseTorrentAsync(sha1, pickCode, ct).ConfigureAwait(true);
            }
            // BtSelect keeps the hash with the parse result, because the confirm step sends both.
            _dispatch(() => BtSelect = new BtSelectState(info, sha1));
        }
        catch (Exception ex) { Handle(ex); }
        finally { _dispatch(() => IsParsingTorrent = false); }
    }

    /// <summary>从云端种子文件开始 BT 流程（需文件 SHA1）。</summary>
    public void StartBtFlow(FileItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A cloud file without a hash cannot be parsed, so the user gets an error toast and no
        // task starts.
        if (string.IsNullOrEmpty(item.Sha1))
        {
            ShowToast(L.T("无法解析该种子（缺少文件校验信息）"), true);
            return;
        }
        LastFireAndForgetTask = StartBtFlowAsync(item);
    }

    internal async Task StartBtFlowAsync(FileItem item, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        _dispatch(() => IsParsingTorrent = true);
        try
        {
            // The file is already in the cloud, so its pick code goes with the first request and
            // there is no upload fallback.
            var info = await _service.ParseTorrentAsync(item.Sha1, item.PickCode, ct).ConfigureAwait(true);
            _dispatch(() => BtSelect = new BtSelectState(info, item.Sha1));
        }
        catch (Exception ex) { Handle(ex); }
        finally { _dispatch(() => IsParsingTorrent = false); }
    }

    /// <summary>提交所选 BT 文件；文件夹名与种子名不同时才作为自定义名传出。</summary>
    public async Task ConfirmBtAsync(BtSelectState state, IReadOnlyList<int> wanted, string? folderName = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(wanted);
        var trimmed = folderName?.Trim();
        // Example: "  Movie " trims to "Movie". It is sent only if it differs from
        // state.Info.Name; an empty or whitespace-only name also gives null.
        var customName = trimmed is { Length: > 0 } && trimmed != state.Info.Name ? trimmed : null;
        try
        {
            await _service.AddTorrentTaskAsync(state.Info.InfoHash, wanted, SelectedPathId, state.Sha1, customName, ct)
                .ConfigureAwait(true);
            // The selection dialog closes only on success or on an upsell. Other errors leave it
            // open with a toast so the user can retry.
            _dispatch(() => BtSelect = null);
            ShowToast(L.T("BT任务添加成功"));
            AfterAddSuccess();
        }
        catch (ApiException ex) when (ex.Kind == ApiErrorKind.Server)
        {
            // A server error without a code becomes 0 and is not treated as an upsell.
            if (HandleUpsell(ex.Code ?? 0))
            {
                _dispatch(() => BtSelect = null);
                return;
            }
            var msg = ex.LocalizedMessage;
            ShowToast(msg.Length == 0 ? L.T("添加BT任务失败") : msg, true);
        }
        catch (Exception ex) { Handle(ex); }
    }

    // MARK: - 任务列表 / tab

    /// <summary>按 [SortField]/[SortAscending] 排序后的 [Tasks]（客户端排序，仅已加载的任务）；
    /// 未设排序列时即 [Tasks]。</summary>
    public IReadOnlyList<CloudTask> SortedTasks
    {
        get
        {
            // With no sort column, the Tasks list itself is returned unsorted.
            if (SortField is not { } sortBy) return Tasks;
            // The comparer uses LessThan in both directions and returns 0 when neither item is
            // less. OrderBy is stable, so tied items keep their load order.
            var sorted = Tasks.OrderBy(x => x, Comparer<CloudTask>.Create((a, b) =>
                LessThan(a, b, sortBy) ? -1 : (LessThan(b, a, sortBy) ? 1 : 0))).ToList();
            // Descending order reverses the ascending result, so tied items also come out in
            // reverse load order.
            if (!SortAscending) sorted.Reverse();   // 降序 = 逆序
            return sorted;
        }
    }

    /// <summary>与 [SortedTasks] 配套的比较。</summary>
    private static bool LessThan(CloudTask a, CloudTask b, CloudSortField field) => field switch
    {
        CloudSortField.Name => LocaleStringComparer.Default.Compare(a.Name, b.Name) < 0,
        CloudSortField.Size => a.Size < b.Size,
        CloudSortField.AddTime => (a.AddTime ?? DateTime.MinValue) < (b.AddTime ?? DateTime.MinValue),
        CloudSortField.Percent => a.Percent < b.Percent,
        _ => false,
    };

    /// <summary>当前选中（按 infoHash）；批量操作作用于此。</summary>
    public int SelectedCount => Selection.Count;

    /// <summary>分页条显示的页码序列：总页数 &lt;=5 时全量；否则首尾显示 1/总页，
    /// 中间以 `-1` 表示省略号。</summary>
    public IReadOnlyList<int> PageNumbers
    {
        get
        {
            // Example with 10 pages: current 2 gives [1,2,3,4,-1,10], current 9 gives
            // [1,-1,7,8,9,10], and current 5 gives [1,-1,4,5,6,-1,10]. Zero pages gives an empty
            // list.
            var total = PageCount;
            var current = Page;
            const int omit = -1;
            if (total <= 5) return total > 0 ? Enumerable.Range(1, total).ToList() : Array.Empty<int>();
            if (current <= 3) return [1, 2, 3, 4, omit, total];
            if (current >= total - 2) return [1, omit, total - 3, total - 2, total - 1, total];
            return [1, omit, current - 1, current, current + 1, omit, total];
        }
    }

    /// <summary>配额详情弹窗的「剩余/总配额/已用」来自 [QuotaDetail]；未加载时退回列表返回的配额。</summary>
    public int QuotaDetailSurplus => QuotaDetail?.Surplus ?? QuotaRemaining;
    /// <inheritdoc cref="QuotaDetailSurplus"/>
    public int QuotaDetailCount => QuotaDetail?.Count ?? QuotaTotal;
    /// <inheritdoc cref="QuotaDetailSurplus"/>
    public int QuotaDetailUsed => QuotaDetail?.Used ?? 0;

    /// <summary>是否有待展示的逐条添加结果。</summary>
    public bool HasAddResults => AddResults != null;

    /// <summary>点列头切换排序：同列 升序 → 降序 → 取消；换列从升序开始。</summary>
    public void ToggleSort(CloudSortField field)
    {
        // The same column cycles ascending, then descending, then unsorted. A different column
        // always restarts at ascending.
        if (SortField == field)
        {
            if (SortAscending)
            {
                SortAscending = false;
                return;
            }
            SortField = null;
            return;
        }
        SortField = field;
        SortAscending = true;
    }

    /// <summary>toast 反馈。视图绑 Toast.Current。</summary>
    public ToastCenter Toast { get; } = new();

    // MARK: - 添加任务面板

    /// <summary>添加任务面板预填文本（默认空）。</summary>
    [ObservableProperty] private string _addSheetPrefill = "";
    /// <summary>待删除记录的 hash 集（[RequestDelete] 暂存）。</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(DeleteConfirmMessage))]
    private IReadOnlyList<string> _deleteHashes = Array.Empty<string>();

    /// <summary>删除确认文案（单条 / 批量）。</summary>
    public string DeleteConfirmMessage => DeleteHashes.Count <= 1
        ? L.T("确定要删除该云下载记录吗？")
        : L.F("删除所选 {0} 个云下载记录？", DeleteHashes.Count);
    /// <summary>待清空目标（[RequestClear] 暂存）。</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ClearMessage), nameof(CanClearWithFiles))]
    private CloudClearFlag? _clearTarget;

    /// <summary>清空确认文案（随 [ClearTarget]：进行中/已失败/已完成；其余为「全部记录」）。</summary>
    public string ClearMessage
    {
        get
        {
            // Any target other than the three named ones, including null and the with-files flags,
            // gets the all-records text.
            var tab = ClearTarget;
            if (tab == CloudClearFlag.Downloading)
            {
                return L.T("确定要清空所有进行中记录?");
            }
            if (tab == CloudClearFlag.Failed)
            {
                return L.T("确定要清空所有已失败记录?");
            }
            if (tab == CloudClearFlag.Finished)
            {
                return L.T("确定要清空所有已完成记录?");
            }
            return L.T("确定要清空全部记录?");
        }
    }
    /// <summary>「已完成」与「全部」可带文件一起清，其他目标仅清记录。</summary>
    public bool CanClearWithFiles => ClearTarget is CloudClearFlag.Finished or CloudClearFlag.All;

    // MARK: - 入口 / 生命周期

    /// <summary>页面出现：重载列表、加载保存目录并启动自动刷新。</summary>
    public async Task OnAppearAsync(CancellationToken ct = default)
    {
        // The steps run in order. A reload error goes to Handle, and a failure to load save paths
        // is ignored, so auto-refresh starts in either case.
        await ReloadAsync(ct).ConfigureAwait(true);
        await LoadSavePathsAsync(ct).ConfigureAwait(true);
        StartAutoRefresh();
    }

    /// <summary>
    /// Only auto-refresh stops here; badge polling keeps running until its count reaches zero or
    /// Dispose runs.
    /// </summary>
    public void OnDisappear() => StopAutoRefresh();

    /// <summary>从外部打开添加面板前的准备：配额未知时先重载，再加载保存目录。</summary>
    public void PrepareExternalAddSheet()
    {
        LastFireAndForgetTask = PrepareExternalAddSheetAsync();
    }

    internal async Task PrepareExternalAddSheetAsync(CancellationToken ct = default)
    {
        // A QuotaTotal of 0 is taken to mean no list has loaded yet. The reload is skipped while
        // another one is running.
        if (QuotaTotal == 0 && !IsLoading) await ReloadAsync(ct).ConfigureAwait(true);
        await LoadSavePathsAsync(ct).ConfigureAwait(true);
    }

    /// <summary>消费 [AutoAddPrefill]：有值时以其预填并打开添加面板。</summary>
    public void ConsumeAutoAddPrefill()
    {
        // AutoAddPrefill is cleared after use, so a later call returns early until a new prefill
        // is set.
        var prefill = AutoAddPrefill;
        if (prefill is null) return;
        _dispatch(() =>
        {
            AddSheetPrefill = prefill;
            ShowAddSheet = true;
            AutoAddPrefill = null;
        });
    }

    public void OpenAddSheet() => _dispatch(() =>
    {
        // The prefill is reset so that text from an earlier retry does not reappear.
        AddSheetPrefill = "";
        ShowAddSheet = true;
    });

    public void Refresh()
    {
        // Reloads the current tab, page and page size.
        LastFireAndForgetTask = ReloadAsync();
    }

    public void ToggleMorePanel() => _dispatch(() => ShowMorePanel = !ShowMorePanel);

    public void OpenQuotaDetail() => _dispatch(() => ShowQuotaDetail = true);

    /// <summary>购买配额：优先走应用内购买入口，否则打开购买网页。</summary>
    public void OpenBuyQuota()
    {
        // The in-app purchase callback takes priority over the web page and is given the fixed
        // argument shown.
        if (_env.OnOpenVipPurchase is { } openPurchase)
        {
            openPurchase("odq");
            return;
        }
        _openWebPage(new CloudWebPage(L.T("购买配额"), CloudDownloadUrls.BuyQuota));
    }

    public void OpenQuotaHelp() =>
        _openWebPage(new CloudWebPage(L.T("云下载配额说明"), CloudDownloadUrls.QuotaHelp));

    public void OpenUserAgreement() =>
        _openWebPage(new CloudWebPage(L.T("115生活用户服务协议"), CloudDownloadUrls.UserAgreement));

    public void OpenWebPage(CloudWebPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        _openWebPage(page);
    }

    // MARK: - 删除 / 清空确认

    public void RequestDelete(IReadOnlyList<string> hashes)
    {
        ArgumentNullException.ThrowIfNull(hashes);
        _dispatch(() =>
        {
            // The hashes are kept until a confirm method reads them back from DeleteHashes.
            DeleteHashes = hashes;
            ShowDeleteConfirm = true;
        });
    }

    public void ConfirmDeleteRecordsOnly()
    {
        _dispatch(() => ShowDeleteConfirm = false);
        // Uses the hashes stored by RequestDelete. They are not cleared afterwards.
        Delete(DeleteHashes, false);
    }

    public void ConfirmDeleteWithFiles()
    {
        _dispatch(() => ShowDeleteConfirm = false);
        Delete(DeleteHashes, true);
    }

    public void CancelDelete() => _dispatch(() => ShowDeleteConfirm = false);

    public void RequestClear(CloudClearFlag flag)
    {
        _dispatch(() =>
        {
            ShowMorePanel = false;
            ClearTarget = flag;
            ShowClearConfirm = true;
        });
    }

    public void ConfirmClearRecordsOnly()
    {
        _dispatch(() => ShowClearConfirm = false);
        // Without a stored target, nothing is cleared.
        if (ClearTarget is { } target) Clear(target);
    }

    /// <summary>带文件清空：「已完成」→ 已完成连文件，否则 → 全部连文件。</summary>
    public void ConfirmClearWithFiles()
    {
        _dispatch(() => ShowClearConfirm = false);
        // Every target except Finished, including Downloading and Failed, becomes AllWithFiles.
        // CanClearWithFiles is true only for Finished and All.
        Clear(ClearTarget == CloudClearFlag.Finished ? CloudClearFlag.FinishedWithFiles : CloudClearFlag.AllWithFiles);
    }

    public void CancelClear() => _dispatch(() => ShowClearConfirm = false);

    // MARK: - Upsell / 弹窗关闭

    /// <summary>Upsell 主按钮：升级 VIP 优先走应用内购买入口，否则打开对应网页；之后关闭提示。</summary>
    public void UpsellPrimaryAction()
    {
        // Without a prompt this does nothing. A prompt without PrimaryUrl is simply dismissed.
        if (Upsell is not { } prompt) return;
        if (prompt.PrimaryUrl is { } url)
        {
            // The VIP upgrade URL goes to the in-app purchase callback when one exists; any other
            // URL opens as a web page titled with the localized button text.
            if (url == CloudDownloadUrls.UpgradeVip && _env.OnOpenVipPurchase is { } openPurchase)
                openPurchase(null!);
            else
                _openWebPage(new CloudWebPage(L.T(prompt.PrimaryText), url));
        }
        DismissUpsell();
    }

    /// <summary>Upsell 次按钮：有网址则打开，否则清空已完成记录；之后关闭提示。</summary>
    public void UpsellSecondaryAction()
    {
        // A prompt without secondary text has no secondary action and stays open.
        if (Upsell is not { } prompt || prompt.SecondaryText == null) return;
        // With no URL, the secondary button clears finished records, which is how the prompt set
        // by HandleUpsell behaves.
        if (prompt.SecondaryUrl is { } url)
            _openWebPage(new CloudWebPage(L.T(prompt.SecondaryText), url));
        else
            Clear(CloudClearFlag.Finished);
        DismissUpsell();
    }

    public void DismissUpsell() => _dispatch(() => Upsell = null);

    public void DismissAddResults() => _dispatch(() => AddResults = null);

    /// <summary>把失败的链接预填回添加面板重试。</summary>
    public void RetryFailedAdds(IReadOnlyList<string> failedUrls)
    {
        ArgumentNullException.ThrowIfNull(failedUrls);
        _dispatch(() =>
        {
            AddResults = null;
            // Joined with "\n", which SubmitAsync splits back into one URL per line.
            AddSheetPrefill = string.Join("\n", failedUrls);
            ShowAddSheet = true;
        });
    }

    public void DismissBtSelect() => _dispatch(() => BtSelect = null);

    public void DismissError() => _dispatch(() => ErrorMessage = null);

    // MARK: - 加载

    /// <summary>刷新任务列表：并发拉取全 tab 计数，再拉当前 tab 任务与列表返回的配额。
    /// 当前页落在末页之后时回退到末页重拉。</summary>
    public Task ReloadAsync(CancellationToken ct = default) =>
        ReloadAsync(Tab, Page, PageSize, ct);

    /// <summary>
    /// Takes tab, page and size as arguments so that callers which have just posted new values do
    /// not read stale properties.
    /// </summary>
    private async Task ReloadAsync(CloudTab tab, int page, int pageSize, CancellationToken ct)
    {
        _dispatch(() => IsLoading = true);
        try
        {
            // 并发拉 tab 计数（角标用）。
            var countsTask = TryTaskCountsAsync(ct);   // null = 获取失败
            try
            {
                // The paging mode is read from settings on each reload.
                if (IsPagingEnabled)
                {
                    var result = await _service.TaskListAsync(page, pageSize, tab.Stat(), ct).ConfigureAwait(true);
                    // The page count is at least 1 even when the server reports 0 for an empty
                    // list.
                    var pageCount = Math.Max(result.PageCount, 1);
                    var requestedPage = page;
                    _dispatch(() =>
                    {
                        Tasks = result.Tasks;
                        TotalCount = result.TotalCount;
                        PageCount = pageCount;
                        QuotaRemaining = result.QuotaRemaining;
                        QuotaTotal = result.QuotaTotal;
                    });
                    // 当前页 > 总页数时回退到 pageCount 重拉。
                    if (requestedPage > pageCount)
                    {
                        // Example: page 5 requested while the server now has 3 pages. Page becomes
                        // 3 and page 3 is fetched again, but only Tasks is replaced; the totals
                        // and quota from the first response stay.
                        _dispatch(() => Page = pageCount);
                        var fallback = await _service.TaskListAsync(pageCount, pageSize, tab.Stat(), ct)
                            .ConfigureAwait(true);
                        _dispatch(() => Tasks = fallback.Tasks);
                    }
                }
                else
                {
                    // 滚动模式：每页 ScrollBatch 行，重拉已加载的 _loadedScrollPages 页。
                    var all = new List<CloudTask>();
                    // landedPageCount stays 1 and landed stays null only if no response arrives.
                    int fetchedPages = 0, landedPageCount = 1;
                    CloudTaskPage? landed = null;
                    // Fetches pages 1 through _loadedScrollPages again, so a reload keeps
                    // everything already scrolled in.
                    while (fetchedPages < _loadedScrollPages)
                    {
                        var result = await _service.TaskListAsync(fetchedPages + 1, ScrollBatch, tab.Stat(), ct)
                            .ConfigureAwait(true);
                        all.AddRange(result.Tasks);
                        fetchedPages++;
                        landedPageCount = Math.Max(result.PageCount, 1);
                        landed = result;
                        // Stops early when the server now has fewer pages or returns an empty
                        // page. Example: 3 batches loaded but the server reports 2 pages, so pages
                        // 1 and 2 are fetched and the loop stops.
                        if (fetchedPages >= landedPageCount || result.Tasks.Count == 0) break;
                    }
                    // The loaded-page count shrinks to what was actually fetched, which keeps
                    // CanLoadMore correct.
                    _loadedScrollPages = Math.Max(1, fetchedPages);
                    _dispatch(() =>
                    {
                        Tasks = all;
                        if (landed != null)
                        {
                            TotalCount = landed.TotalCount;
                            QuotaRemaining = landed.QuotaRemaining;
                            QuotaTotal = landed.QuotaTotal;
                        }
                        PageCount = landedPageCount;
                    });
                }
            }
            catch (Exception ex) { Handle(ex); }

            // 最后合并角标计数。
            var counts = await countsTask.ConfigureAwait(true);
            // A failed count fetch leaves the previous Counts. Counts are merged even when the
            // list fetch failed.
            if (counts != null) _dispatch(() => Counts = counts);
        }
        finally { _dispatch(() => IsLoading = false); }
    }

    private async Task<CloudTaskCounts?> TryTaskCountsAsync(CancellationToken ct)
    {
        // Every exception is swallowed and becomes null, so count failures never show an error.
        try { return await _service.TaskCountsAsync(ct).ConfigureAwait(true); }
        catch { return null; }
    }

    // MARK: - 状态

    /// <summary>切到新 tab（与 <see cref="ChangePage"/> / <see cref="SetPageSize"/> 同为 fire-and-forget）。</summary>
    public void SwitchTab(CloudTab newTab)
    {
        // Choosing the current tab does nothing and keeps the selection.
        if (newTab == Tab) return;
        LastFireAndForgetTask = SwitchTabAsync(newTab);
    }

    /// <summary>切到新 tab，**可等待**于载入完成（= 重载新 tab 第 1 页，分页重置、清空选择）。</summary>
    internal Task SwitchTabAsync(CloudTab newTab, CancellationToken ct = default)
    {
        // Set before the reload so that scroll mode refetches only the first batch of the new tab.
        _loadedScrollPages = 1;   // 重置滚动模式已加载页数
        _dispatch(() =>
        {
            Tab = newTab;
            Page = 1;
            // The selection is replaced, because hashes from the old tab do not apply to the new
            // one.
            Selection = new HashSet<string>();
        });
        return ReloadAsync(newTab, 1, PageSize, ct);
    }

    /// <summary>滚动模式下到列表底部且未加载完 → 追加下一页。分页模式无效果。</summary>
    public void LoadMoreIfNeeded(int currentIndex)
    {
        // The conditions are checked on the calling thread before any request starts.
        if (!CanLoadMore(currentIndex)) return;
        LastFireAndForgetTask = LoadMoreCoreAsync(CancellationToken.None);
    }

    /// <summary>LoadMoreIfNeeded 的可等待版本。</summary>
    internal Task LoadMoreAsync(int currentIndex, CancellationToken ct = default)
    {
        if (!CanLoadMore(currentIndex)) return Task.CompletedTask;
        return LoadMoreCoreAsync(ct);
    }

    /// <summary>
    /// Example: 200 tasks loaded, TotalCount 350, PageCount 2, one batch loaded. Reaching index 199
    /// allows page 2; any other index, paging mode or a running load returns false.
    /// </summary>
    private bool CanLoadMore(int currentIndex) =>
        !IsPagingEnabled && !IsLoading && !IsLoadingMore
        && _loadedScrollPages < PageCount && Tasks.Count < TotalCount
        && Tasks.Count > 0 && currentIndex == Tasks.Count - 1;

    private async Task LoadMoreCoreAsync(CancellationToken ct)
    {
        // Set directly rather than dispatched, so CanLoadMore sees it on the next check. The
        // finally block lowers it through dispatch.
        IsLoadingMore = true;
        try
        {
            var next = _loadedScrollPages + 1;
            try
            {
                var result = await _service.TaskListAsync(next, ScrollBatch, Tab.Stat(), ct).ConfigureAwait(true);
                // 按 infoHash 去重：服务端在滚动过程中可能重排/重复。
                var known = Tasks.Select(static t => t.InfoHash).ToHashSet();
                // Only tasks whose InfoHash is not already listed are appended.
                var fresh = result.Tasks.Where(t => !known.Contains(t.InfoHash)).ToList();
                var pageCount = Math.Max(result.PageCount, 1);
                // The page counter advances even when every returned task was a duplicate, so the
                // next call asks for the following page.
                _loadedScrollPages = next;
                _dispatch(() =>
                {
                    // The list is built inside the dispatched block, against whatever Tasks holds
                    // when that block runs.
                    Tasks = Tasks.Concat(fresh).ToList();
                    TotalCount = result.TotalCount;
                    PageCount = pageCount;   // 服务端任务集可能变化
                });
            }
            catch (Exception ex) { Handle(ex); }
        }
        finally { _dispatch(() => IsLoadingMore = false); }
    }

    /// <summary>翻到第 N 页。</summary>
    public void ChangePage(int newPage)
    {
        // Out-of-range page numbers and the current page are ignored.
        if (newPage < 1 || newPage > PageCount || newPage == Page) return;
        LastFireAndForgetTask = ChangePageAsync(newPage);
    }

    /// <summary>ChangePage 的可等待版本：设页码 + 清除选择 + 重载。</summary>
    internal Task ChangePageAsync(int newPage, CancellationToken ct = default)
    {
        _dispatch(() =>
        {
            Page = newPage;
            // The selection resets because it covers only the tasks on the page being left.
            Selection = new HashSet<string>();
        });
        return ReloadAsync(Tab, newPage, PageSize, ct);
    }

    /// <summary>改页大小：重置第 1 页 + 持久化(filesPageSize) + 重载。</summary>
    public void SetPageSize(int size)
    {
        // An unchanged size starts no reload.
        if (size == PageSize) return;
        LastFireAndForgetTask = SetPageSizeAsync(size);
    }

    /// <summary>SetPageSize 的可等待版本：重置第 1 页 + 持久化(filesPageSize) + 重载第 1 页。</summary>
    internal Task SetPageSizeAsync(int size, CancellationToken ct = default)
    {
        _dispatch(() =>
        {
            PageSize = size;
            Page = 1;
        });
        // The new size is saved before the reload, and the reload uses the size argument rather
        // than the posted PageSize.
        FilesPagingSettings.SetPageSize(_env.Settings, size);
        return ReloadAsync(Tab, 1, size, ct);
    }

    /// <summary>某 tab 的数量（角标）。</summary>
    public int Count(CloudTab tab) => tab switch
    {
        CloudTab.Downloading => Counts.Downloading,
        CloudTab.Failed => Counts.Failed,
        CloudTab.Completed => Counts.Finished,
        _ => throw new ArgumentOutOfRangeException(nameof(tab), tab, null),
    };

    public void StartAutoRefresh()
    {
        // Stopping first cancels any running loop, so at most one auto-refresh loop is active.
        StopAutoRefresh();
        var cts = new CancellationTokenSource();
        _refreshCts = cts;
        AutoRefreshLoopTask = AutoRefreshLoopAsync(cts.Token);
    }

    /// <summary>自动刷新循环（测试可注入 [delay] 与取消）：仅下载中分区 + 有进行中任务时重载。</summary>
    private async Task AutoRefreshLoopAsync(CancellationToken ct)
    {
        // Each pass waits first, so the first automatic reload comes a full interval after the
        // start.
        while (!ct.IsCancellationRequested)
        {
            // Cancellation during the wait ends the loop quietly.
            try { await _delay(AutoRefreshInterval, ct).ConfigureAwait(true); }
            catch (OperationCanceledException) { return; }
            if (ct.IsCancellationRequested) return;
            // Active means a displayed status of "downloading" or "waiting" among the tasks loaded
            // at that moment.
            var hasActiveTask = Tasks.Any(static t => t.DisplayStatus == "downloading" || t.DisplayStatus == "waiting");
            // The reload gets the loop token, so stopping the loop also cancels a reload in
            // progress.
            if (Tab == CloudTab.Downloading && hasActiveTask) await ReloadAsync(ct).ConfigureAwait(true);
        }
    }

    public void StopAutoRefresh()
    {
        // Cancel comes before Dispose so the loop sees the request; clearing the field makes a
        // second stop a no-op.
        _refreshCts?.Cancel();
        _refreshCts?.Dispose();
        _refreshCts = null;
    }

    /// <summary>全局计数刷新（不触任务列表）：已完成数增加时广播 <see cref="SpaceDidChangeMessage"/>。</summary>
    public async Task<CloudTaskCounts?> RefreshCountsAsync(CancellationToken ct = default)
    {
        // On failure the method returns null without broadcasting, and _lastFinishedCount stays as
        // it was.
        var counts = await TryTaskCountsAsync(ct).ConfigureAwait(true);
        if (counts is null) return null;
        // Example: previously 4 finished and now 5, so the space-change message is sent. A lower
        // or equal count is recorded silently.
        if (_lastFinishedCount is int prev && counts.Finished > prev)
            _messenger.Send(new SpaceDidChangeMessage());
        _lastFinishedCount = counts.Finished;
        _dispatch(() => Counts = counts);
        return counts;
    }

    /// <summary>启动全局计数轮询。</summary>
    public void StartBadgePolling()
    {
        // Restarting cancels the previous polling loop first.
        StopBadgePolling();
        var cts = new CancellationTokenSource();
        _countCts = cts;
        BadgePollingLoopTask = BadgePollingLoopAsync(cts.Token);
    }

    /// <summary>计数轮询循环（测试可注入 [delay] 与取消）：首次立即刷新，之后每 [BadgePollInterval]
    /// 轮询，直到「下载中」归零或取消。</summary>
    private async Task BadgePollingLoopAsync(CancellationToken ct)
    {
        // The first fetch happens at once. If it fails, polling continues from the currently shown
        // Counts.
        var counts = await RefreshCountsAsync(ct).ConfigureAwait(true) ?? Counts;
        // The loop ends once the downloading count reaches 0. It tests the fetched counts, because
        // the posted Counts may not be set yet. A failed fetch keeps the old value, so polling
        // continues on it.
        while (!ct.IsCancellationRequested && counts.Downloading > 0)
        {
            // Cancellation during the wait ends the loop quietly.
            try { await _delay(BadgePollInterval, ct).ConfigureAwait(true); }
            catch (OperationCanceledException) { return; }
            if (ct.IsCancellationRequested) return;
            // A failed fetch keeps the previous counts for the loop condition.
            counts = await RefreshCountsAsync(ct).ConfigureAwait(true) ?? counts;
        }
    }

    public void StopBadgePolling()
    {
        // Cancel, dispose and clear, the same pattern as StopAutoRefresh.
        _countCts?.Cancel();
        _countCts?.Dispose();
        _countCts = null;
    }

    // MARK: - 保存目录

    /// <summary>加载记忆的保存目录（最多 5 个），并以服务端标记为选中的那条作为当前目录。失败忽略。</summary>
    public async Task LoadSavePathsAsync(CancellationToken ct = default)
    {
        IReadOnlyList<CloudSavePath> paths;
        // Any failure leaves the previous paths and selection untouched.
        try { paths = await _service.SavePathMemoriesAsync(limit: 5, ct).ConfigureAwait(true); }
        catch { return; }
        var pathSelected = paths.FirstOrDefault(static p => p.IsSelected);
        _dispatch(() =>
        {
            SavePaths = paths;
            // If no entry is marked selected, the current SelectedPathId and name stay, which
            // starts out as the "0" default.
            if (pathSelected is { } selected)
            {
                SelectedPathId = selected.FileId;
                SelectedPathName = selected.FileName;
            }
        });
    }

    /// <summary>选中保存目录：立即更新显示，再记住该目录并刷新目录列表。</summary>
    public void SelectSavePath(string id, string name)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(name);
        // The choice shows at once, before the server call.
        _dispatch(() =>
        {
            SelectedPathId = id;
            SelectedPathName = name;
        });
        LastFireAndForgetTask = SelectSavePathAsync(id, name);
    }

    /// <summary>[SelectSavePath] 的异步体：先记住路径（失败忽略），再重新加载 savePaths
    /// 并以服务端返回的名称为准。</summary>
    internal async Task SelectSavePathAsync(string id, string name, CancellationToken ct = default)
    {
        // A failure to remember the path is ignored, and the local choice stays.
        try { await _service.RememberSavePathAsync(id, ct).ConfigureAwait(true); }
        catch { /* 记忆路径失败不影响当前选择 */ }
        // Loading the paths may overwrite the selection with the server's marked entry, so the
        // next lines set this id again.
        await LoadSavePathsAsync(ct).ConfigureAwait(true);
        // Takes the server's name for the id, or the passed name if the id is not among the
        // returned paths.
        var resolved = SavePaths.FirstOrDefault(p => p.FileId == id)?.FileName ?? name;
        _dispatch(() => { SelectedPathId = id; SelectedPathName = resolved; });
    }

    // MARK: - 选择（批量）

    /// <summary>全选当前已加载的任务（按 infoHash）。</summary>
    public void SelectAll() => _dispatch(() => Selection = new HashSet<string>(Tasks.Select(static t => t.InfoHash)));

    /// <summary>
    /// A new set instance is assigned so the property raises change notifications.
    /// </summary>
    public void UnselectAll() => _dispatch(() => Selection = new HashSet<string>());

    public void InvertSelection()
    {
        // The result is every loaded hash not currently selected. Selected hashes that are not
        // among the loaded tasks are dropped.
        var all = new HashSet<string>(Tasks.Select(static t => t.InfoHash));
        all.ExceptWith(Selection);
        _dispatch(() => Selection = all);
    }

    public void ToggleSelection(string infoHash)
    {
        ArgumentNullException.ThrowIfNull(infoHash);
        // The set is copied, not mutated, so assigning it changes the reference and notifies
        // SelectedCount.
        var next = new HashSet<string>(Selection);
        if (!next.Remove(infoHash)) next.Add(infoHash);   // 已选则取消，否则加入
        _dispatch(() => Selection = next);
    }

    // MARK: - Toast

    /// <summary>短暂 toast。</summary>
    public void ShowToast(string text, bool isError = false)
        => _dispatch(() => Toast.Show(text, isError, _now()));

    private void Handle(Exception error)
    {
        // A not-logged-in error triggers logout and shows no message.
        if (error is ApiException { Kind: ApiErrorKind.NotLoggedIn }) { _env.Logout(); return; }
        // ApiException contributes its localized message; other exceptions contribute their own
        // Message.
        var message = (error as ApiException)?.LocalizedMessage ?? error.Message;
        _dispatch(() => ErrorMessage = message);
    }

    public void Dispose()
    {
        // Both loops stop before the handlers are detached, and IsDisposed is set last.
        StopAutoRefresh();
        StopBadgePolling();
        _env.Settings.SettingChanged -= OnSettingChanged;
        _messenger.UnregisterAll(this);
        IsDisposed = true;
    }

    // MARK: - Generated properties

#pragma warning disable MVVMTK0045

    [ObservableProperty] private CloudTab _tab;
    /// <summary>
    /// A new Tasks list re-raises SortedTasks, which re-sorts on each read.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(SortedTasks))] private IReadOnlyList<CloudTask> _tasks = Array.Empty<CloudTask>();
    /// <summary>
    /// Starts with all counts at zero until the first count fetch succeeds.
    /// </summary>
    [ObservableProperty] private CloudTaskCounts _counts = new(Downloading: 0, Failed: 0, Finished: 0, Total: 0);
    [ObservableProperty] private int _totalCount;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(PageNumbers))] private int _pageCount = 1;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(PageNumbers))] private int _page = 1;
    /// <summary>
    /// Starts at ScrollBatch, and the constructor then overwrites it from settings.
    /// </summary>
    [ObservableProperty] private int _pageSize = ScrollBatch;
    [ObservableProperty] private bool _isLoadingMore;
    /// <summary>
    /// Number of scroll batches currently loaded, at least 1. ReloadAsync refetches this many
    /// pages, and LoadMoreCoreAsync advances it.
    /// </summary>
    private int _loadedScrollPages = 1;
    /// <summary>
    /// Fixed batch size for each scroll-mode request, independent of PageSize.
    /// </summary>
    internal const int ScrollBatch = 200;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(QuotaDetailSurplus))] private int _quotaRemaining;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(QuotaDetailCount))] private int _quotaTotal;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(QuotaDetailSurplus), nameof(QuotaDetailCount), nameof(QuotaDetailUsed))]
    private CloudQuotaInfo? _quotaDetail;
    [ObservableProperty] private IReadOnlyList<CloudSavePath> _savePaths = Array.Empty<CloudSavePath>();
    /// <summary>
    /// Save directory id sent with every add. It stays "0" until a path is loaded or chosen.
    /// </summary>
    [ObservableProperty] private string _selectedPathId = "0";
    [ObservableProperty] private string _selectedPathName = L.T("云下载");
    [ObservableProperty][NotifyPropertyChangedFor(nameof(SortedTasks))] private CloudSortField? _sortField;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(SortedTasks))] private bool _sortAscending = true;
    /// <summary>
    /// Always replaced with a new set rather than mutated, so bindings are notified.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(SelectedCount))] private IReadOnlySet<string> _selection = new HashSet<string>();
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private CloudUpsellPrompt? _upsell;
    /// <summary>
    /// Non-null while the view should show per-URL add results; cleared by DismissAddResults or
    /// RetryFailedAdds.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasAddResults))] private IReadOnlyList<CloudTaskAddResult>? _addResults;
    [ObservableProperty] private CloudAddProgress? _addProgress;
    /// <summary>
    /// Non-null while the BT file-selection dialog is open.
    /// </summary>
    [ObservableProperty] private BtSelectState? _btSelect;
    [ObservableProperty] private bool _isParsingTorrent;
    [ObservableProperty] private string? _autoAddPrefill;
    [ObservableProperty] private bool _showAddSheet;
    [ObservableProperty] private bool _showQuotaDetail;
    [ObservableProperty] private bool _showDeleteConfirm;
    [ObservableProperty] private bool _showClearConfirm;
    [ObservableProperty] private bool _showMorePanel;

#pragma warning restore MVVMTK0045

    /// <summary>是否为分页模式（否则为滚动加载），读自文件页共用的分页设置。</summary>
    public bool IsPagingEnabled => FilesPagingSettings.IsPaged(_env.Settings);

    /// <summary>「查看」回调；未设置时发 NavigateToFolderMessage。</summary>
    public Action<string>? OnViewFile { get; set; }

    /// <summary>目的地文件夹选择器工厂（测试/应用注入）；null 时按默认文件服务构造。</summary>
    public Func<FolderPickerViewModel>? FolderPickerFactory { get; set; }

    /// <summary>最近目标文件夹的持久化；未注入时读写为空操作。</summary>
    public RecentTargetFolders? RecentTargets { get; set; }

    /// <summary>
    /// Entries are scoped by the session's user id, which is null when there is no session. Without
    /// RecentTargets the list is empty.
    /// </summary>
    public IReadOnlyList<RecentTargetFolders.Entry> LoadRecentTargets() =>
        RecentTargets?.Load(RecentTargetFolders.Scope.MoveCopy, _env.SessionStore.Session?.UserId)
        ?? Array.Empty<RecentTargetFolders.Entry>();

    /// <summary>
    /// Without RecentTargets nothing is recorded.
    /// </summary>
    public void RecordRecentTarget(string folderId, string name) =>
        RecentTargets?.Record(folderId, name, RecentTargetFolders.Scope.MoveCopy, _env.SessionStore.Session?.UserId);

    /// <summary>
    /// The injected factory wins; otherwise a picker is built over the app API client with an empty
    /// hidden-folder set.
    /// </summary>
    public FolderPickerViewModel CreateFolderPicker() =>
        FolderPickerFactory?.Invoke() ?? new FolderPickerViewModel(
            new FileService(_env.ApiClient),
            hiddenCidForUi: new HashSet<string>(StringComparer.Ordinal));

    // MARK: - 单条操作

    /// <summary>暂停下载：成功后重载当前 tab。</summary>
    public void Pause(CloudTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        LastFireAndForgetTask = PauseAsync(task);
    }

    /// <summary>暂停的可等待版本：生效后重载。</summary>
    internal async Task PauseAsync(CloudTask task, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(task);
        try
        {
            // The toast and the reload run only after the service call succeeds; any error goes to
            // Handle.
            await _service.PauseAsync(task.InfoHash, ct).ConfigureAwait(true);
            ShowToast(L.T("已暂停"));
            await ReloadAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex) { Handle(ex); }
    }

    /// <summary>继续下载：成功后重载当前 tab。</summary>
    public void Resume(CloudTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        LastFireAndForgetTask = ResumeAsync(task);
    }

    /// <summary>继续下载的可等待版本：生效后重载。</summary>
    internal async Task ResumeAsync(CloudTask task, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(task);
        try
        {
            // Same flow as PauseAsync: service call, toast, then a reload of the current tab.
            await _service.ResumeAsync(task.InfoHash, ct).ConfigureAwait(true);
            ShowToast(L.T("已继续下载"));
            await ReloadAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex) { Handle(ex); }
    }

    /// <summary>重试任务：成功后重载当前 tab。</summary>
    public void Retry(CloudTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        LastFireAndForgetTask = RetryAsync(task);
    }

    /// <summary>重试的可等待版本：生效后重载。</summary>
    internal async Task RetryAsync(CloudTask task, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(task);
        try
        {
            // Same flow as PauseAsync, with the retry call.
            await _service.RetryAsync(task.InfoHash, ct).ConfigureAwait(true);
            ShowToast(L.T("已重试"));
            await ReloadAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex) { Handle(ex); }
    }

    /// <summary>删除任务记录（可选 deleteFiles 同步删云端文件）。</summary>
    public void Delete(IReadOnlyList<string> hashes, bool deleteFiles)
    {
        ArgumentNullException.ThrowIfNull(hashes);
        LastFireAndForgetTask = DeleteAsync(hashes, deleteFiles);
    }

    /// <inheritdoc cref="Delete"/>
    internal async Task DeleteAsync(IReadOnlyList<string> hashes, bool deleteFiles, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(hashes);
        try
        {
            // After deleting, only the deleted hashes leave the selection, and other selected
            // tasks stay selected.
            await _service.DeleteAsync(hashes, deleteFiles, ct).ConfigureAwait(true);
            var next = new HashSet<string>(Selection);
            next.ExceptWith(hashes);
            _dispatch(() => Selection = next);
            ShowToast(L.T("已删除"));
            await ReloadAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex) { Handle(ex); }
    }

    /// <summary>按标志清空记录（可带文件），成功后清空选择并刷新列表。</summary>
    public void Clear(CloudClearFlag flag)
    {
        // Errors are handled inside ClearAsync.
        LastFireAndForgetTask = ClearAsync(flag);
    }

    /// <inheritdoc cref="Clear"/>
    internal async Task ClearAsync(CloudClearFlag flag, CancellationToken ct = default)
    {
        try
        {
            await _service.ClearAsync(flag, ct).ConfigureAwait(true);
            // The whole selection is cleared, because the cleared set of records is not known
            // locally.
            _dispatch(() => Selection = new HashSet<string>());
            ShowToast(L.T("已清空"));
            await ReloadAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex) { Handle(ex); }
    }

    // MARK: - Other Actions

    /// <summary>复制任务的源链接到剪贴板。</summary>
    public void CopyLink(CloudTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        var url = task.SourceUrl;
        // A task without a source link is ignored with no toast.
        if (url is null) return;
        _copyToClipboard(url);
        ShowToast(L.T("链接已复制"));
    }

    /// <summary>查看任务文件：有 [OnViewFile] 时交给它，否则发 <see cref="NavigateToFolderMessage"/>。</summary>
    public void ViewFile(CloudTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        var fileId = task.FileId;
        // A task without a file id is ignored. Otherwise the callback, if set, takes priority over
        // the navigation message.
        if (fileId is null) return;
        if (OnViewFile is { } onView) { onView(fileId); return; }
        _messenger.Send(new NavigateToFolderMessage(fileId));
    }

    /// <summary>加载配额详情到 [QuotaDetail]。</summary>
    public async Task LoadQuotaDetailAsync(CancellationToken ct = default)
    {
        try
        {
            var detail = await _service.QuotaInfoAsync(ct).ConfigureAwait(true);
            // Errors go to Handle, and QuotaDetail keeps its previous value.
            _dispatch(() => QuotaDetail = detail);
        }
        catch (Exception ex) { Handle(ex); }
    }

    /// <summary>未注入本地种子文件访问时的占位实现：任何调用都报错。</summary>
    private sealed class UnavailableTorrentFileAccess : ICloudTorrentFileAccess
    {
        /// <summary>
        /// Shared stateless instance used as the constructor default.
        /// </summary>
        public static readonly UnavailableTorrentFileAccess Instance = new();

        /// <summary>
        /// Throws synchronously. StartBtFlowAsync awaits this inside its try block, so the user
        /// sees the message through Handle.
        /// </summary>
        public Task<byte[]> ReadAllBytesAsync(string filePath, CancellationToken ct = default) =>
            throw new InvalidOperationException("未注入 ICloudTorrentFileAccess，无法读取本地种子文件。");

        public Task<string> UploadAsync(string filePath, string fileName, string targetDirectoryId,
            CancellationToken ct = default) =>
            throw new InvalidOperationException("未注入 ICloudTorrentFileAccess，无法上传本地种子文件。");
    }
}
