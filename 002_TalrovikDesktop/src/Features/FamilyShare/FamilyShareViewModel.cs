/*
 * Runs the family-share page. ReloadAsync fetches one batch of shares into Items, and the
 * filtered, searched and paged lists are recomputed from that batch whenever they are read.
 * Sharing a folder goes through OpenShareAsync, which can move through a warning prompt
 * (ShareWarn) and a security-key prompt (ShareSafePwd) before it opens the management panel for
 * the share. The management panel (Managing) loads self info and then members, loads activity only
 * when its tab is opened, and reuses one cached invite for the copy, contact, QR and social-link
 * actions. State writes go through the injected dispatch action, which by default posts to the
 * Avalonia UI thread. Failures go to Handle, which sets ErrorMessage or logs the user out.
 */
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Contacts;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Transfer;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform.Web;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.FamilyShare;

/// Family-share page ViewModel.
public sealed partial class FamilyShareViewModel : ObservableObject
{
    /// <summary>
    /// Caps how often a warning refusal shows the prompt again. Round starts at 0, so warnings on
    /// rounds 0, 1 and 2 each show a new prompt. A warning on round 3 fails the catch filter and
    /// goes to the later catch clauses.
    /// </summary>
    private const int ShareWarnMaxRounds = 3;
    private readonly AppServices _env;
    private readonly FamilyShareService _service;
    private readonly FileService _fileService;
    private readonly ContactService _contactService;
    /// <summary>
    /// Routes observable-state writes. With the default, writes are queued on the UI thread and may
    /// apply after the calling method has already moved on. A caller can pass an action that runs
    /// synchronously instead.
    /// </summary>
    private readonly Action<Action> _dispatch;
    private readonly IClipboardAccess _clipboard;
    private readonly Action<Uri> _openUrl;
    private readonly IShareUploadDispatcher? _uploadQueue;
    private readonly IShareDownloadDispatcher? _downloadQueue;
    private readonly IUploadCompletionEvents? _uploadEvents;
    /// <summary>
    /// Delay used by ExpireToastAsync, defaulting to Task.Delay. Passing a different one changes
    /// how toast expiry is timed.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _toastDelay;
    /// <summary>
    /// Token for the one pending toast expiry. ShowToast replaces it on every call, so only the
    /// newest toast can clear itself.
    /// </summary>
    private CancellationTokenSource? _toastCts;

    /// <summary>
    /// The four derived list properties are computed getters with no backing field, so each input
    /// that feeds them must raise notifications for them by name.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilteredItems))]
    [NotifyPropertyChangedFor(nameof(TotalCount))]
    [NotifyPropertyChangedFor(nameof(TotalPages))]
    [NotifyPropertyChangedFor(nameof(PageItems))]
    private ShareTypeTab _typeFilter;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _toast;

    [ObservableProperty]
    private bool _toastIsError;

    [ObservableProperty]
    private ShareViewMode _viewMode;

    [ObservableProperty]
    private FamilyShareItem? _openedShare;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ManagingIsCreator))]
    private FamilyShareItem? _managing;

    [ObservableProperty]
    private ShareManageTab _manageTab;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ManagingIsCreator))]
    private ShareSelfInfo? _selfInfo;

    [ObservableProperty]
    private int _actionsTotal;

    [ObservableProperty]
    private bool _membersLoading;

    [ObservableProperty]
    private bool _actionsLoading;

    [ObservableProperty]
    private bool _noticeOn;

    [ObservableProperty]
    private ShareInviteInfo? _inviteInfo;

    [ObservableProperty]
    private bool _showWechatQR;

    [ObservableProperty]
    private bool _showFellowPicker;

    [ObservableProperty]
    private ShareMember? _permissionTarget;

    [ObservableProperty]
    private SharePrivilege _editingPrivileges;

    [ObservableProperty]
    private ShareWarnPrompt? _shareWarn;

    [ObservableProperty]
    private ShareWarnPrompt? _shareSafePwd;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilteredItems))]
    [NotifyPropertyChangedFor(nameof(TotalCount))]
    [NotifyPropertyChangedFor(nameof(TotalPages))]
    [NotifyPropertyChangedFor(nameof(PageItems))]
    private IReadOnlyList<FamilyShareItem> _items = Array.Empty<FamilyShareItem>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilteredItems))]
    [NotifyPropertyChangedFor(nameof(TotalCount))]
    [NotifyPropertyChangedFor(nameof(TotalPages))]
    [NotifyPropertyChangedFor(nameof(PageItems))]
    private string _search = "";

    /// <summary>
    /// One-based page index. SetPage and ReloadAsync keep it inside 1..TotalPages, while SwitchTab
    /// and SetPageSize reset it to 1.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageItems))]
    private int _currentPage = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalPages))]
    [NotifyPropertyChangedFor(nameof(PageItems))]
    private int _pageSize = 20;

    /// <summary>
    /// Replaced with a new set rather than mutated, because only assigning a new set raises change
    /// notification.
    /// </summary>
    [ObservableProperty]
    private IReadOnlySet<string> _selected = new HashSet<string>();

    [ObservableProperty]
    private IReadOnlyList<ShareMember> _members = Array.Empty<ShareMember>();

    [ObservableProperty]
    private IReadOnlyList<ShareActionItem> _actions = Array.Empty<ShareActionItem>();

    public FamilyShareViewModel(
        AppServices env,
        FamilyShareService service,
        FileService fileService,
        ContactService contactService,
        Action<Action>? dispatch = null,
        IClipboardAccess? clipboard = null,
        Action<Uri>? openUrl = null,
        IShareUploadDispatcher? uploadQueue = null,
        IShareDownloadDispatcher? downloadQueue = null,
        IUploadCompletionEvents? uploadEvents = null,
        Func<TimeSpan, CancellationToken, Task>? toastDelay = null)
    {
        ArgumentNullException.ThrowIfNull(env);
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(fileService);
        ArgumentNullException.ThrowIfNull(contactService);
        _env = env;
        _service = service;
        _fileService = fileService;
        _contactService = contactService;
        // Post queues the action and returns at once, so values read right after a dispatch may
        // still be the old ones.
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _clipboard = clipboard ?? new NullClipboardAccess();
        _openUrl = openUrl ?? DefaultOpenUrl;
        _uploadQueue = uploadQueue;
        _downloadQueue = downloadQueue;
        _uploadEvents = uploadEvents;
        // Task.Delay's (TimeSpan, CancellationToken) overload fits the delegate signature
        // directly.
        _toastDelay = toastDelay ?? Task.Delay;
    }

    /// <summary>
    /// Formats with the invariant culture so the id text does not depend on the user's locale.
    /// Returns an empty string when no user is signed in.
    /// </summary>
    public string CurrentUserId => _env.CurrentUser?.UserId.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    public ContactService ContactService => _contactService;

    /// 独立视图模型，只列文件夹、单选。
    /// 每次调用都返回新实例，自身不缓存。
    public ShareAddPickerViewModel CreateShareFolderPickerViewModel() =>
        new(_fileService, foldersOnly: true, singleSelect: true);

    /// <summary>
    /// Builds a new picker on each call. Recent targets are stored through the app settings, and
    /// the user id comes from the session and is null when there is none.
    /// </summary>
    public FolderPickerViewModel CreateTransferPickerViewModel() => new(
        _fileService, new HashSet<string>(),
        preferences: new FolderPickerPreferences(new SettingsRecentTargetStorage(_env.Settings)),
        userId: _env.SessionStore.Session?.UserId);

    /// 详情页 ViewModel。
    public FamilyShareDetailViewModel CreateDetailViewModel(FamilyShareItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // When no transfer queues were injected, the detail view gets the no-op dispatcher, so its
        // upload and download enqueues do nothing.
        return new(
            _env, _service, item,
            _uploadQueue ?? NullShareTransferDispatcher.Instance,
            _downloadQueue ?? NullShareTransferDispatcher.Instance,
            _uploadEvents,
            dispatch: _dispatch,
            onFileQueuedForDownload: ext =>
            {
                // Runs each time the detail view reports a file queued for download, passing that
                // file's value to the app's transfer hook.
                _env.FlyToTransfers(false, ext);
            });
    }

    // MARK: List state

    /// Tab 筛选（目录 / 其他）+ 搜索的派生结果。
    public IReadOnlyList<FamilyShareItem> FilteredItems
    {
        get
        {
            // Recomputed on every read. TotalCount, TotalPages and PageItems each read it again,
            // so each of them filters the whole Items list anew.
            IEnumerable<FamilyShareItem> f = Items;
            if (TypeFilter != ShareTypeTab.All)
            {
                // Any tab other than All and Others filters to my own shares.
                var kind = TypeFilter == ShareTypeTab.Others ? FamilyShareKind.Others : FamilyShareKind.Mine;
                f = f.Where(i => i.ShareKind == kind);
            }
            // The search text is trimmed, so a blank or whitespace-only search applies no keyword
            // filter. Matching is a case-insensitive substring test on FileName, so "doc" matches
            // "My Docs".
            string kw = Search.Trim();
            if (kw.Length > 0)
            {
                f = f.Where(i => i.FileName.Contains(kw, StringComparison.OrdinalIgnoreCase));
            }
            // Materialises the result into a new list, so consumers do not re-run the deferred
            // Where filters.
            return [.. f];
        }
    }

    /// Pagination state and derived values for family-share files.
    public int TotalCount => FilteredItems.Count;
    /// <summary>
    /// Example: 45 items with a page size of 20 gives 2.25, rounded up to 3 pages. With 0 items the
    /// ceiling is 0 and Math.Max raises it to 1, so an empty list still reports one page.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling((double)TotalCount / PageSize));
    /// 当前页可见的 FamilyShareItem。
    public IReadOnlyList<FamilyShareItem> PageItems
    {
        get
        {
            var all = FilteredItems;
            // Example: page 3 with a page size of 20 gives start 40. With 45 items, end is 45 and
            // the page holds 5 items. Page 4 gives start 60, which is at least 45, so it returns
            // an empty list.
            int start = (CurrentPage - 1) * PageSize;
            if (start >= all.Count) return [];
            int end = Math.Min(start + PageSize, all.Count);
            return [.. all.Skip(start).Take(end - start)];
        }
    }

    /// Switch the visible Tab and reset list state.
    public void SwitchTab(ShareTypeTab tab)
    {
        // The tab change, page reset and cleared selection run in one dispatched action, so they
        // apply together.
        _dispatch(() => { TypeFilter = tab; CurrentPage = 1; Selected = new HashSet<string>(); });
    }

    /// Move to one valid local pagination page.
    public void SetPage(int page)
    {
        // Checked against TotalPages on the caller's thread at call time. A page out of range is
        // silently ignored.
        if (page < 1 || page > TotalPages) return;
        _dispatch(() => CurrentPage = page);
    }

    /// Change page size and return to the first page.
    public void SetPageSize(int size)
    {
        // Goes back to page 1 because the old page index may exceed the page count for the new
        // size.
        _dispatch(() => { PageSize = size; CurrentPage = 1; });
    }

    /// Load family-share files and refresh local pagination.
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        // IsLoading is set here and cleared in finally, so it also clears after a failure or a
        // cancellation.
        _dispatch(() => IsLoading = true);
        try
        {
            // One request with arguments 0 and 1000. All later filtering and paging work only on
            // what this call returns.
            var page = await _service.ListAsync("all", 0, 1000, ct).ConfigureAwait(true);
            _dispatch(() =>
            {
                Items = page.Items;
                // Runs after Items is assigned in the same action, so TotalPages already reflects
                // the new list. Example: on page 3, if the list shrinks to 25 items, TotalPages
                // becomes 2 and the page moves to 2.
                if (CurrentPage > TotalPages)
                {
                    CurrentPage = TotalPages;
                }
            });
        }
        catch (Exception ex)
        {
            Handle(ex);
        }
        finally
        {
            _dispatch(() => IsLoading = false);
        }
    }

    // MARK: Create / cancel / quit / copy

    /// Create a folder in the root directory, then share the created folder.
    public async Task CreateSharedFolderAsync(string name, CancellationToken ct = default)
    {
        // Users without membership see the membership guide, and no folder is created.
        if (!_env.IsVip) { _env.ShowMembershipGuide(MembershipGuideConfig.FamilyShare); return; }
        string trimmed = (name ?? "").Trim();
        // A null, empty or whitespace-only name shows an error toast and creates nothing.
        if (trimmed.Length == 0)
        {
            ShowToast(L.T("请输入文件夹名称"), true);
            return;
        }
        string fileId;
        try
        {
            // Creates the folder under parent id "0". If this fails, the method returns before any
            // share is attempted.
            fileId = await _fileService.CreateFolderReturningIdAsync("0", trimmed, ct)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Handle(ex);
            return;
        }
        // Starts a fresh share attempt for the new folder, with no warning ignored and no security
        // key.
        await OpenShareAsync(new ShareWarnPrompt(fileId, trimmed, "", 0, true, 0), false, null, ct)
            .ConfigureAwait(true);
    }

    public async Task SetShareExistingAsync(string folderId, string folderName, CancellationToken ct = default)
    {
        if (!_env.IsVip) { _env.ShowMembershipGuide(MembershipGuideConfig.FamilyShare); return; }
        await OpenShareAsync(new ShareWarnPrompt(folderId, folderName, "", 0, false, 0), false, null, ct)
            .ConfigureAwait(true);
    }

    /// Shares the target folder. A warning the user may skip shows ShareWarn (up to ShareWarnMaxRounds
    /// rounds); another refusal may mean the folder is shared already, which then opens. Returns the
    /// error for the security-key form when a key was sent, otherwise null.
    private async Task<string?> OpenShareAsync(ShareWarnPrompt target, bool ignoreWarn, string? safePwd, CancellationToken ct)
    {
        string shareId;
        try
        {
            // The same service call is used by CancelShareAsync with 2 in place of 1.
            shareId = await _service.SetShareAsync(target.FileId, 1, ignoreWarn, safePwd, ct).ConfigureAwait(true);
        }
        catch (ApiException ex) when (FamilyShareService.ShareWarningCode(ex) is { } code && target.Round < ShareWarnMaxRounds)
        {
            // The with expression makes a copy, so the original prompt is unchanged. The copy
            // carries the server message, the next round and the code that ConfirmShareWarnAsync
            // checks.
            var prompt = target with { Message = ex.LocalizedMessage, Round = target.Round + 1, Errno = code };
            // Clears the security-key prompt when it sets the warning, so at most one of the two
            // prompts is showing.
            _dispatch(() => { ShareSafePwd = null; ShareWarn = prompt; });
            return null;
        }
        catch (ApiException ex) when (ex.Kind == ApiErrorKind.Server)
        {
            // When a key was submitted, the server message goes back to the key form instead of
            // ErrorMessage, and no lookup of an existing share happens.
            if (safePwd is not null) return ex.LocalizedMessage;
            // Without a key, a server refusal first tries to open a share that may already exist
            // for the folder. The error is shown only when that lookup finds nothing.
            if (!await TryOpenExistingShareAsync(target, ct).ConfigureAwait(true)) Handle(ex);
            return null;
        }
        catch (Exception ex)
        {
            Handle(ex);
            return null;
        }
        // On success both prompts are cleared, the management panel opens for the returned share
        // id, and the list reloads so the new share appears.
        _dispatch(() => { ShareSafePwd = null; ShareWarn = null; });
        ShowToast(L.T("共享成功"), false);
        OpenManageById(shareId, target.FolderName, target.FileId);
        await ReloadAsync(ct).ConfigureAwait(true);
        return null;
    }

    /// Non-risk new-share refusal can mean the folder already has a share. Reload that internal
    /// detail before showing security-key flow, so VIP users do not fight for a key they do not need.
    private async Task<bool> TryOpenExistingShareAsync(ShareWarnPrompt target, CancellationToken ct)
    {
        // Returns false for any failure of the lookup, including cancellation, so the caller falls
        // back to showing the original refusal.
        string shareId;
        try
        {
            var info = await _service.ShareInfoAsync(null, target.FileId, ct).ConfigureAwait(true);
            shareId = info.ShareId;
        }
        catch
        {
            return false;
        }
        // An empty share id from the lookup counts as no existing share.
        if (shareId.Length == 0)
        {
            return false;
        }
        // The same cleanup as a successful share: both prompts close before the existing share's
        // panel opens.
        _dispatch(() =>
        {
            ShareSafePwd = null;
            ShareWarn = null;
        });
        OpenManageById(shareId, target.FolderName, target.FileId);
        await ReloadAsync(ct).ConfigureAwait(true);
        return true;
    }

    /// Retry sharing with the level warning ignored after the user consents.
    public async Task ConfirmShareWarnAsync(CancellationToken ct = default)
    {
        var prompt = ShareWarn;
        if (prompt is null) return;
        // For this error code, no retry happens here. The same prompt moves into the security-key
        // form, and VerifySharePwdAsync later retries with the key.
        if (prompt.Errno == 4500026)
        {
            _dispatch(() => { ShareSafePwd = prompt; ShareWarn = null; });
            return;
        }
        // The prompt is cleared before the retry. The retry can set a new ShareWarn with a higher
        // round if the server warns again.
        _dispatch(() => ShareWarn = null);
        await OpenShareAsync(prompt, ignoreWarn: true, null, ct).ConfigureAwait(true);
    }

    /// Submit the security key and retry sharing with the level warning ignored.
    public async Task<string?> VerifySharePwdAsync(string code, CancellationToken ct = default)
    {
        // Null when the prompts were dismissed or the share already succeeded. The form then gets
        // a retry message instead of a new attempt.
        var prompt = ShareSafePwd;
        if (prompt is null)
        {
            return L.T("请求已失效，请重试");
        }
        var outcome = await OpenShareAsync(prompt, ignoreWarn: true, code, ct).ConfigureAwait(true);
        if (outcome is not null)
        {
            // A non-null outcome is the server message from a keyed attempt. It is returned only
            // while no warning prompt is showing, and otherwise the form gets null.
            return ShareWarn is null ? outcome : null;
        }
        return null;
    }

    /// Show the no-recovery message for security-key form.
    public void ForgotSharePwd() =>
        ShowToast(L.T(ForgotSharePwdHint), false);

    /// <summary>
    /// The hint shown as a plain, non-error toast by ForgotSharePwd.
    /// </summary>
    internal const string ForgotSharePwdHint = "请前往 115生活网页版，在「设置 → 账号安全」中重置安全密钥。";

    /// Dismiss the level-warning and security-key prompts.
    public void DismissShareWarn()
    {
        _dispatch(() => { ShareWarn = null; ShareSafePwd = null; });
    }

    /// Cancel one shared item.
    public void CancelShare(FamilyShareItem item) => _ = CancelShareAsync(item);

    /// 取消已经共享的文件。
    internal async Task CancelShareAsync(FamilyShareItem item, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        try
        {
            // Keyed on the item's ShareFid rather than its ShareId, with warnings ignored and no
            // key. The list reloads only after the cancel succeeds.
            await _service.SetShareAsync(item.ShareFid, 2, true, null, ct).ConfigureAwait(true);
            ShowToast(L.T("已取消共享"), false);
            await ReloadAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex) { Handle(ex); }
    }

    /// Quit a shared item.
    public void QuitShare(FamilyShareItem item, bool deleteMyFiles) => _ = QuitShareAsync(item, deleteMyFiles);

    /// Quit a shared item.
    internal async Task QuitShareAsync(FamilyShareItem item, bool deleteMyFiles, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        try
        {
            // Keyed on ShareId, with deleteMyFiles passed through unchanged. A failure skips both
            // the toast and the reload.
            await _service.QuitAsync(item.ShareId, deleteMyFiles, ct).ConfigureAwait(true);
            ShowToast(L.T("已退出共享"), false);
            await ReloadAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex) { Handle(ex); }
    }

    /// Copy a shared item to another 115 cloud-storage directory.
    public void CopyToMyDisk(FamilyShareItem item, string toCid) => _ = CopyToMyDiskAsync(item, toCid);

    internal async Task CopyToMyDiskAsync(FamilyShareItem item, string toCid, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        try
        {
            // Copies just the item's own ShareFid into the target directory. The list is not
            // reloaded, because the shares themselves do not change.
            await _service.CopyFilesAsync(toCid, item.ShareId, [item.ShareFid], 0, ct).ConfigureAwait(true);
            ShowToast(L.T("已转存到我的网盘"), false);
        }
        catch (Exception ex) { Handle(ex); }
    }

    // MARK: Management panel (members / actions / notices / copy / share)

    public void OpenManageById(string shareId, string fileName, string fileId)
    {
        // Only ShareId, ShareFid and FileName come from the caller. The owner, size and count
        // fields hold fixed values, and ShareUid is the current user's id, empty when no user is
        // signed in.
        var managed = new FamilyShareItem(
            ShareId: shareId,
            ShareUid: CurrentUserId,
            ShareFid: fileId,
            ShareState: 0,
            ShareUserName: "",
            ShareUserAvatar: null,
            JoinTime: null,
            FileName: fileName,
            PickCode: "",
            FileType: "folder",
            ShareKind: FamilyShareKind.Mine,
            FileCount: 0,
            TotalSize: 0);
        // Opens the panel with the item built above. The panel reads Managing, so fields left at
        // fixed values show as such until the list reloads.
        OpenManage(managed);
    }

    /// 打开共享面板，并清空当前面板中上一项缓存的成员和管理操作。
    public void OpenManage(FamilyShareItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Cached members, actions, self info and invite are cleared in the same action that sets
        // Managing, so the panel never shows another share's data.
        _dispatch(() =>
        {
            Managing = item;
            ManageTab = ShareManageTab.Members;
            Members = [];
            Actions = [];
            SelfInfo = null;
            InviteInfo = null;
        });
        // Not awaited. The loaders handle their own errors, and self-info failures are ignored.
        _ = OpenManageAsync(item);
    }

    /// 打开管理面板并刷新成员/个人信息。
    internal async Task OpenManageAsync(FamilyShareItem item, CancellationToken ct = default)
    {
        // Self info loads first, then members. Self info feeds ManagingIsCreator and NoticeOn, and
        // a failure there does not stop the members load.
        await LoadSelfInfoAsync(item, ct).ConfigureAwait(true);
        await LoadMembersAsync(item, ct).ConfigureAwait(true);
    }

    /// 关闭管理子面板。
    public void CloseManage()
    {
        // Leaves members, actions, self info and invite in place. The next OpenManage clears them.
        _dispatch(() =>
        {
            Managing = null;
            PermissionTarget = null;
            ShowWechatQR = false;
        });
    }

    /// 加载指定共享下的成员列表。
    public async Task LoadMembersAsync(FamilyShareItem item, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        // MembersLoading is cleared in finally, so it also resets after a failure.
        _dispatch(() => MembersLoading = true);
        try
        {
            var members = await _service.MembersAsync(item.ShareId, ct).ConfigureAwait(true);
            _dispatch(() => Members = members);
        }
        catch (Exception ex)
        {
            Handle(ex);
        }
        finally
        {
            _dispatch(() => MembersLoading = false);
        }
    }

    public async Task LoadSelfInfoAsync(FamilyShareItem item, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        try
        {
            var info = await _service.MemberInfoAsync(item.ShareId, ct).ConfigureAwait(true);
            _dispatch(() =>
            {
                // NoticeOn is synced from the server value here, and ToggleNoticeAsync later flips
                // it.
                SelfInfo = info;
                NoticeOn = info.NoticeOn;
            });
        }
        catch
        {
            // 可选信息；失败时保持默认设置。
        }
    }

    /// 加载指定共享下的活动列表。
    public async Task LoadActionsAsync(FamilyShareItem item, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        _dispatch(() => ActionsLoading = true);
        try
        {
            // Fetches one batch with arguments 0 and 100. ActionsTotal is the server's total,
            // which can be larger than Actions.Count.
            var page = await _service.ActionsAsync(item.ShareId, 0, 100, ct).ConfigureAwait(true);
            _dispatch(() =>
            {
                Actions = page.Items;
                ActionsTotal = page.TotalCount;
            });
        }
        catch (Exception ex)
        {
            Handle(ex);
        }
        finally
        {
            _dispatch(() => ActionsLoading = false);
        }
    }

    /// Switch management tabs and load actions on first visit.
    public void SwitchManageTab(ShareManageTab tab)
    {
        _dispatch(() => ManageTab = tab);
        // Loads only while Actions is empty. OpenManage empties it, so each newly opened share
        // fetches once, and a share with no actions fetches again on every visit. The check reads
        // Actions on the caller's thread, before the dispatched tab change runs.
        if (tab == ShareManageTab.Activity && Actions.Count == 0 && Managing is { } mg)
        {
            _ = LoadActionsAsync(mg);
        }
    }

    /// Creators and administrators can edit sharing notice.
    public bool ManagingIsCreator => Managing is { } m && (m.IsCreator || SelfInfo?.Role == ShareMemberRole.Admin);

    public void ToggleNotice() => _ = ToggleNoticeAsync();

    /// Toggle sharing notice and revert on failure.
    internal async Task ToggleNoticeAsync(CancellationToken ct = default)
    {
        if (Managing is not { } item) return;
        // An optimistic toggle. The new value is shown at once, computed from NoticeOn at call
        // time, and the catch restores it if the server call fails.
        bool target = !NoticeOn;
        _dispatch(() => NoticeOn = target);
        try
        {
            await _service.SetNoticeAsync(item.ShareId, target, ct).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _dispatch(() => NoticeOn = !target);
            Handle(ex);
        }
    }

    /// Open permission form for one member, starting from the rights the server holds (转存 included).
    public void OpenPermission(ShareMember member)
    {
        ArgumentNullException.ThrowIfNull(member);
        _dispatch(() =>
        {
            PermissionTarget = member;
            // The form starts from the member's current privileges, so toggles edit a copy and
            // nothing is saved until ConfirmPermissionAsync.
            EditingPrivileges = member.Privileges;
        });
    }

    /// Toggle one local permission.
    public void TogglePrivilege(SharePrivilege p) =>
        _dispatch(() => EditingPrivileges = EditingPrivileges.HasFlag(p) ? (EditingPrivileges & ~p) : (EditingPrivileges | p));

    /// Confirm a local permission form.
    public void ConfirmPermission() => _ = ConfirmPermissionAsync();

    /// Save the edited permission bits and refresh members.
    internal async Task ConfirmPermissionAsync(CancellationToken ct = default)
    {
        if (Managing is not { } item || PermissionTarget is not { } member) return;
        // Preview is always added to the saved bits, whatever the form toggles hold. The form
        // therefore cannot remove it.
        var privileges = EditingPrivileges | SharePrivilege.Preview;
        try
        {
            await _service.SetPrivilegeAsync(item.ShareId, member.UserId, privileges, ct).ConfigureAwait(true);
            ShowToast(L.T("权限设置成功"), false);
            // The form closes only after a successful save. On failure it stays open with the
            // edits.
            _dispatch(() => PermissionTarget = null);
            await LoadMembersAsync(item, ct).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Handle(ex);
        }
    }

    /// Remove one member, with optional deletion of provided files.
    public void RemoveMember(ShareMember member, bool deleteFile = false) =>
        _ = RemoveMemberAsync(member, deleteFile);

    /// Remove one member, with optional deletion of provided files.
    internal async Task RemoveMemberAsync(ShareMember member, bool deleteFile = false, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(member);
        if (Managing is not { } item) return;
        try
        {
            // Removes a single member, passed as a one-element list. Members reload only after the
            // removal succeeds.
            await _service.RemoveMemberAsync(item.ShareId, [member.UserId], deleteFile, ct).ConfigureAwait(true);
            ShowToast(L.T("已移除成员"), false);
            await LoadMembersAsync(item, ct).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Handle(ex);
        }
    }

    // Sharing uses the current shared folder and generates one invite URL.
    private async Task<ShareInviteInfo> EnsureInviteAsync(CancellationToken ct)
    {
        // Reuses the cached invite when its URL is not empty. OpenManage clears the cache, so each
        // share gets its own invite, and a cached empty URL is fetched again.
        if (InviteInfo is { InviteUrl.Length: > 0 } cached) return cached;
        // With no managed share, this throws an ApiException that the callers' catch blocks send
        // to Handle, so it shows in ErrorMessage.
        if (Managing is not { } item) throw ApiException.Decoding(L.T("无共享上下文"));
        var invite = await _service.GenerateInviteAsync(item.ShareId, ct).ConfigureAwait(true);
        var info = invite;
        _dispatch(() => InviteInfo = info);
        return info;
    }

    /// Build the invitation message with the current user and folder name.
    private string InviteMessage()
    {
        string uname = _env.CurrentUser?.Name ?? L.T("我");
        string folder = Managing?.FileName ?? "";
        return L.F("{0}邀请你加入共享文件夹「{1}」，加入后可共同管理文件夹。", uname, folder);
    }

    public void CopyInviteLink() => _ = CopyInviteLinkAsync();

    internal async Task CopyInviteLinkAsync(CancellationToken ct = default)
    {
        try
        {
            var invite = await EnsureInviteAsync(ct).ConfigureAwait(true);
            // The text is the invite URL, then "#", a newline, and the invitation message.
            string text = invite.InviteUrl + "#\n" + InviteMessage();
            _clipboard.WriteText(text);
            ShowToast(L.T("邀请链接已复制到剪贴板"), false);
        }
        catch (Exception ex)
        {
            Handle(ex);
        }
    }

    public void ShareToFellows() => _ = ShareToFellowsAsync();

    internal async Task ShareToFellowsAsync(CancellationToken ct = default)
    {
        try
        {
            await EnsureInviteAsync(ct).ConfigureAwait(true);
            _dispatch(() => ShowFellowPicker = true);
        }
        catch (Exception ex)
        {
            Handle(ex);
        }
    }

    public void InviteFellows(IReadOnlyList<Contact> contacts)
    {
        ArgumentNullException.ThrowIfNull(contacts);
        _dispatch(() => ShowFellowPicker = false);
        // An empty selection still closes the picker but sends nothing and shows no toast.
        var uids = contacts.Select(c => c.Id).ToList();
        if (uids.Count == 0) return;
        _ = InviteFellowsAsync(uids);
    }

    internal async Task InviteFellowsAsync(IReadOnlyList<string> uids, CancellationToken ct = default)
    {
        try
        {
            var invite = await EnsureInviteAsync(ct).ConfigureAwait(true);
            string text = invite.InviteUrl + "#\n" + InviteMessage();
            int sent = 0;
            // Sends one message per contact, in order. A send that returns false or throws,
            // including by cancellation, counts as not sent, and the loop goes on.
            foreach (string uid in uids)
            {
                bool ok;
                try
                {
                    ok = await _contactService.SendTextAsync(text, uid, ct).ConfigureAwait(true);
                }
                catch
                {
                    ok = false;
                }
                if (ok)
                {
                    sent++;
                }
            }
            // Example: if 3 of 5 sends succeed, the success toast reports 3. If none succeed, an
            // error toast shows.
            if (sent == 0)
            {
                ShowToast(L.T("邀请发送失败，请重试"), true);
                return;
            }
            ShowToast(L.F("邀请已发送给 {0} 位 115 老乡，待对方同意加入", sent), false);
        }
        catch (Exception ex)
        {
            Handle(ex);
        }
    }

    public void ShareToWechat() => _ = ShareToWechatAsync();

    internal async Task ShareToWechatAsync(CancellationToken ct = default)
    {
        try
        {
            await EnsureInviteAsync(ct).ConfigureAwait(true);
            _dispatch(() => ShowWechatQR = true);
        }
        catch (Exception ex)
        {
            Handle(ex);
        }
    }

    public void ShareToWeibo() => OpenSocial("weibo");

    public void ShareToQzone() => OpenSocial("qzone");

    private void OpenSocial(string host) => _ = OpenSocialAsync(host);

    internal async Task OpenSocialAsync(string host, CancellationToken ct = default)
    {
        try
        {
            var invite = await EnsureInviteAsync(ct).ConfigureAwait(true);
            // Unlike the copied link, the message comes first here and the URL follows with no
            // separator.
            string text = InviteMessage() + invite.InviteUrl;
            // When no link can be built for the host, nothing opens and no message shows.
            Uri? url = SocialShareLink.Url(host, invite.InviteUrl, text);
            if (url is not null)
            {
                _openUrl(url);
            }
        }
        catch (Exception ex)
        {
            Handle(ex);
        }
    }

    private void ShowToast(string text, bool isError)
    {
        _dispatch(() =>
        {
            Toast = text;
            ToastIsError = isError;
        });
        // Cancels the previous expiry so an older timer cannot clear this newer toast. Error
        // toasts last 3 seconds and the others 2.
        _toastCts?.Cancel();
        _toastCts?.Dispose();
        var cts = new CancellationTokenSource();
        _toastCts = cts;
        _ = ExpireToastAsync(TimeSpan.FromSeconds(isError ? 3 : 2), cts.Token);
    }

    internal async Task ExpireToastAsync(TimeSpan duration, CancellationToken ct)
    {
        try
        {
            await _toastDelay(duration, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Checked again because an injected delay may finish without throwing after cancellation.
        if (ct.IsCancellationRequested) return;
        _dispatch(() => Toast = null);
    }

    private void Handle(Exception ex)
    {
        // Cancelled API calls are ignored. A not-logged-in error logs the user out without a
        // message, other API errors show their localized message, and any other exception shows
        // its raw Message.
        if (ex is ApiException api)
        {
            if (api.IsCancelled) return;
            if (api.Kind == ApiErrorKind.NotLoggedIn)
            {
                _env.Logout();
                return;
            }
            _dispatch(() => ErrorMessage = api.LocalizedMessage);
            return;
        }
        _dispatch(() => ErrorMessage = ex.Message);
    }

    /// <summary>
    /// The result of TryOpen is not used.
    /// </summary>
    private static void DefaultOpenUrl(Uri url) => ExternalBrowser.TryOpen(url);

    /// <summary>
    /// Used by CreateDetailViewModel when no transfer queues were injected. Both Enqueue overloads
    /// do nothing, and the single Instance is shared.
    /// </summary>
    private sealed class NullShareTransferDispatcher : IShareUploadDispatcher, IShareDownloadDispatcher
    {
        public static readonly NullShareTransferDispatcher Instance = new();

        public void Enqueue(IReadOnlyList<string> filePaths, string targetDirectoryId, string shareId)
        {
        }

        public void Enqueue(DownloadEngine.DownloadResolver resolver, string id, string fileName, long fileSize, string destinationDirectory)
        {
        }
    }

    /// <summary>
    /// Used when no clipboard is injected. Reads return null and writes are discarded, so
    /// CopyInviteLinkAsync still shows its copied toast.
    /// </summary>
    private sealed class NullClipboardAccess : IClipboardAccess
    {
        public string? ReadText() => null;

        public void WriteText(string text)
        {
        }
    }
}
