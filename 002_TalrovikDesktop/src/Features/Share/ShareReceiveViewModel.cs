/*
 * Runs the share-receive flow: check the share and access code, page through folder contents,
 * track selection and the target folder, then submit the receive. Every property write goes
 * through _dispatch, which by default posts to the UI thread. Operations started from the UI are
 * stored in LastTask. All service calls share one CancellationTokenSource, which Dispose cancels;
 * Handle ignores cancellations. Start leads to SubmitCodeAsync, which loads the root; OpenFolder
 * and GoToCrumb reload with a new path, and ReceiveAsync uses the current selection and target.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Sharing;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Features.Main;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Share;

/// <summary>
/// 接收分享链接面板：校验接收码（缺失或错误时显示输入框），浏览分享内容，勾选后保存到自己网盘的目标文件夹。
/// 数据与动作经 <see cref="ShareReceiveService"/>。
/// </summary>
public sealed partial class ShareReceiveViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _services;
    private readonly ShareReceiveService _service;
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Injectable delay used only to time how long the toast stays visible.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly IMessenger _messenger;
    private readonly Action<string> _copyText;
    private readonly int _pageSize;
    /// <summary>
    /// One token for every request; cancelled and disposed together in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public ShareReceiveViewModel(AppServices services, ShareReceiveService service, string shareCode, string? receiveCode,
        Action<Action>? dispatch = null, Func<TimeSpan, CancellationToken, Task>? delay = null, IMessenger? messenger = null,
        int? pageSize = null, string? targetId = null, Action<string>? copyText = null, string? targetName = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(shareCode);
        _services = services;
        _service = service;
        ShareCode = shareCode;
        _receiveCode = receiveCode ?? "";
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _delay = delay ?? Task.Delay;
        _messenger = messenger ?? services.Messenger;
        // A null, zero or negative page size becomes 100, so -5 gives 100.
        _pageSize = pageSize is > 0 ? pageSize.Value : 100;
        _copyText = copyText ?? (_ => { });
        // Defaults to "0", the same id the root chip passes to SelectTarget.
        _targetId = targetId ?? "0";
        _targetName = targetName ?? L.T("根目录");
    }

    public string ShareCode { get; }

    /// <summary>目标文件夹选择器工厂（由协调器注入）。</summary>
    public Func<FolderPickerViewModel>? FolderPickerFactory { get; set; }

    /// <summary>最近的目标文件夹；未注入时为空。</summary>
    public RecentTargetFolders? RecentTargets { get; set; }

    /// <summary>最近一次 fire-and-forget 的异步操作，供测试 await。</summary>
    internal Task? LastTask { get; private set; }

    [ObservableProperty] private string _receiveCode;
    [ObservableProperty] private bool _needsCode;
    [ObservableProperty] private string? _codeError;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _toast;
    [ObservableProperty] private ShareOwner? _owner;
    [ObservableProperty] private ShareSnapInfo? _info;
    [ObservableProperty] private IReadOnlyList<ShareDetailFile> _files = [];
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private IReadOnlyList<ShareCrumb> _path = [];
    /// <summary>
    /// Selected is always replaced with a new set and never changed in place, so the generated
    /// setter sees a different value and raises the change that redraws checkboxes.
    /// </summary>
    [ObservableProperty] private IReadOnlySet<string> _selected = new HashSet<string>();
    [ObservableProperty] private string _targetId;
    [ObservableProperty] private string _targetName;
    [ObservableProperty] private bool _isReceiving;
    [ObservableProperty] private ShareReceiveResult? _received;

    /// <summary>
    /// "0" at the share root; otherwise the cid of the last crumb in Path.
    /// </summary>
    public string CurrentCid => Path.Count == 0 ? "0" : Path[^1].Cid;

    /// <summary>
    /// For example, 100 loaded of 250 gives true, and 250 of 250 gives false.
    /// </summary>
    public bool HasMore => Files.Count < TotalCount;

    /// <summary>
    /// Recent targets are scoped by the current user id; when RecentTargets is null, this returns
    /// an empty list.
    /// </summary>
    public IReadOnlyList<RecentTargetFolders.Entry> LoadRecentTargets() =>
        RecentTargets?.Load(RecentTargetFolders.Scope.Transfer, _services.SessionStore.Session?.UserId) ?? [];

    /// <summary>打开面板：以链接带的接收码（可为空）校验；不对时显示输入框。</summary>
    public void Start() => LastTask = SubmitCodeAsync(ReceiveCode);

    /// <summary>校验接收码；正确则加载根目录，错误时留在输入框并提示。</summary>
    public async Task SubmitCodeAsync(string code)
    {
        // A null code becomes "" before trimming.
        code = (code ?? "").Trim();
        try
        {
            _dispatch(() => { IsLoading = true; CodeError = null; });
            var judge = await _service.JudgeAsync(ShareCode, code, _cts.Token).ConfigureAwait(true);
            // An invalid share code only sets ErrorMessage; NeedsCode stays unchanged.
            if (!judge.RightShareCode)
            {
                _dispatch(() => ErrorMessage = L.T("分享链接已失效或不存在"));
                return;
            }
            if (!judge.RightReceiveCode)
            {
                // An empty code, as when a link has none, opens the gate without an error; a wrong
                // non-empty code shows the error.
                _dispatch(() => { NeedsCode = true; CodeError = code.Length == 0 ? null : L.T("访问码错误，请重新输入"); });
                return;
            }
            // The code is stored only once accepted, and every later load, load-more and receive
            // reuses it.
            _dispatch(() => { ReceiveCode = code; NeedsCode = false; });
            await LoadAsync("0", null, code).ConfigureAwait(true);
        }
        catch (Exception ex) { Handle(ex); }
        finally { _dispatch(() => IsLoading = false); }
    }

    /// <summary>进入分享内的文件夹。</summary>
    public void OpenFolder(ShareDetailFile folder)
    {
        // Non-folders are ignored, so double-taps on files do nothing.
        if (!folder.IsFolder) return;
        LastTask = LoadAsync(folder.Fid, [.. Path, new ShareCrumb(folder.Fid, folder.Name)], ReceiveCode);
    }

    /// <summary>回到路径上的第 index 层（-1 为分享根）。</summary>
    public void GoToCrumb(int index) =>
        LastTask = LoadAsync(index < 0 ? "0" : Path[index].Cid, [.. Path.Take(index + 1)], ReceiveCode);

    /// <summary>
    /// Always fetches the first page (offset 0) and, only on success, replaces Files, Path, Owner
    /// and Info, clears the selection and clears ErrorMessage. A failed navigation keeps the old
    /// path. A null path means the share root. For example, GoToCrumb(1) on [A, B, C] loads B's cid
    /// with path [A, B].
    /// </summary>
    private async Task LoadAsync(string cid, IReadOnlyList<ShareCrumb>? path, string code)
    {
        try
        {
            _dispatch(() => IsLoading = true);
            var page = await _service.SnapAsync(ShareCode, code, cid, 0, _pageSize, _cts.Token).ConfigureAwait(true);
            _dispatch(() =>
            {
                Owner = page.Owner;
                Info = page.Info;
                Files = page.Files;
                TotalCount = page.TotalCount;
                Path = path ?? [];
                Selected = new HashSet<string>();
                ErrorMessage = null;
            });
        }
        catch (Exception ex) { Handle(ex); }
        finally { _dispatch(() => IsLoading = false); }
    }

    /// <summary>加载当前目录的下一页。</summary>
    public async Task LoadMoreAsync()
    {
        // Skipped when everything is loaded or a load is in progress.
        if (!HasMore || IsLoading) return;
        try
        {
            // The offset is the number of files already loaded: with 100 loaded and a page size of
            // 100, this requests items 100 to 199 of the current folder.
            var page = await _service.SnapAsync(ShareCode, ReceiveCode, CurrentCid, Files.Count, _pageSize, _cts.Token).ConfigureAwait(true);
            _dispatch(() => { Files = [.. Files, .. page.Files]; TotalCount = page.TotalCount; });
        }
        catch (Exception ex) { Handle(ex); }
    }

    public void ToggleSelect(string fid)
    {
        var next = new HashSet<string>(Selected);
        // Remove returns false when the id is absent, in which case it is added instead.
        if (!next.Remove(fid)) next.Add(fid);
        Selected = next;
    }

    public void ToggleSelectAll() =>
        Selected = Selected.Count == Files.Count ? new HashSet<string>() : Files.Select(f => f.Fid).ToHashSet();

    public void SelectTarget(string id, string name)
    {
        TargetId = id;
        TargetName = name;
    }

    /// <summary>保存：勾选的文件（在根且未勾选时为整个分享）接收到目标文件夹。</summary>
    public void Receive() => LastTask = ReceiveAsync();

    internal async Task ReceiveAsync()
    {
        if (IsReceiving) return;
        // Uses the selected ids if any; with nothing selected it sends an empty list at the root,
        // and inside a folder the Fids of the files loaded so far.
        IReadOnlyList<string> ids = Selected.Count > 0 ? [.. Selected] : CurrentCid == "0" ? [] : [.. Files.Select(f => f.Fid)];
        // Snapshots the target before awaiting, so a change made during the request doesn't alter
        // what is recorded or shown in the toast.
        var (targetId, targetName) = (TargetId, TargetName);
        try
        {
            _dispatch(() => IsReceiving = true);
            var result = await _service.ReceiveAsync(ShareCode, ReceiveCode, ids, targetId, _cts.Token).ConfigureAwait(true);
            // Recorded only after the service call succeeds.
            RecentTargets?.Record(targetId, targetName, RecentTargetFolders.Scope.Transfer, _services.SessionStore.Session?.UserId);
            _dispatch(() => Received = result);
            ShowToast(L.F("已保存到「{0}」", targetName));
            _messenger.Send(new ShareReceiveDidCompleteMessage(targetId)); // the space usage and the Files page showing the folder refresh
        }
        catch (ApiException ex) when (_services.PresentSpaceGuideIfNeeded(ex)) { }
        catch (Exception ex) { Handle(ex); }
        finally { _dispatch(() => IsReceiving = false); }
    }

    /// <summary>打开保存到的文件夹。</summary>
    public void ViewReceived()
    {
        // Does nothing until a receive has succeeded.
        if (Received is { } r) _messenger.Send(new NavigateToFolderMessage(r.Pid));
    }

    /// <summary>
    /// The password query is appended only when a receive code is set.
    /// </summary>
    public void CopyLink() => _copyText($"https://{InsecureRedirectUpgrade.OwnDomains[0]}/s/{ShareCode}" + (ReceiveCode.Length > 0 ? "?password=" + ReceiveCode : ""));

    private void ShowToast(string text)
    {
        _dispatch(() => Toast = text);
        // Not awaited; the toast clears itself after two seconds unless Dispose cancels the wait
        // first.
        _ = ClearToastAsync(text);
    }

    private async Task ClearToastAsync(string text)
    {
        try { await _delay(TimeSpan.FromSeconds(2), _cts.Token).ConfigureAwait(true); }
        catch (OperationCanceledException) { return; }
        // Clears only if the toast still shows this text, so an older timer never hides a newer
        // toast.
        _dispatch(() => { if (Toast == text) Toast = null; });
    }

    private void Handle(Exception ex)
    {
        // Cancellations are silent, a not-logged-in error logs out, and any other error is shown
        // in ErrorMessage, using the localized message for API errors.
        if (ex is OperationCanceledException || ex is ApiException { IsCancelled: true }) return;
        if (ex is ApiException { Kind: ApiErrorKind.NotLoggedIn }) { _services.Logout(); return; }
        _dispatch(() => ErrorMessage = ex is ApiException api ? api.LocalizedMessage : ex.Message);
    }

    public void Dispose()
    {
        // Cancelling makes pending awaits throw OperationCanceledException, which Handle and
        // ClearToastAsync ignore.
        _cts.Cancel();
        _cts.Dispose();
    }
}
