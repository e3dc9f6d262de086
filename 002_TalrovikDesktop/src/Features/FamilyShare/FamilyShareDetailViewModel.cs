/*
 * Backs the detail view of one family share. It lists the folder at the end of a breadcrumb stack
 * through FamilyShareService, then pages and selects those files in memory, and adds watch
 * progress to video rows by looking it up per pickcode. Every change the view observes goes
 * through the injected dispatch action, which by default posts to the Avalonia UI thread; service
 * calls run as async flows that report errors and toasts the same way. Each listing request takes
 * a generation number so only the newest result replaces Files, and upload completions for the
 * shown folder trigger a debounced reload. Public action methods start internal awaitable flows
 * without waiting, and Dispose detaches both event handlers and cancels the pending timers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Zalbelor.Net.Files;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Video;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.FamilyShare;

public sealed partial class FamilyShareDetailViewModel : ObservableObject, System.IDisposable
{
    private readonly AppServices _env;
    private readonly FamilyShareService _service;
    private readonly IShareUploadDispatcher _uploadQueue;
    private readonly IShareDownloadDispatcher _downloadQueue;
    private readonly IUploadCompletionEvents _uploadEvents;
    /// <summary>
    /// Runs every change to bound state; the default posts it to the Avalonia UI thread, while an
    /// injected action may run it inline.
    /// </summary>
    private readonly System.Action<System.Action> _dispatch;
    /// <summary>
    /// _delay paces the upload-reload debounce and _toastDelay the toast expiry; both default to
    /// Task.Delay.
    /// </summary>
    private readonly System.Func<System.TimeSpan, CancellationToken, Task> _delay;
    private readonly System.Func<System.TimeSpan, CancellationToken, Task> _toastDelay;
    private readonly System.Func<string, long> _fileSizeOf;
    /// <summary>
    /// True only when the default FileInfo reader is in use, so only real disk reads are moved to
    /// the thread pool.
    /// </summary>
    private readonly bool _fileSizeInBackground;
    /// <summary>
    /// Called with the extension, without its dot, of each file queued for download.
    /// </summary>
    private readonly System.Action<string>? _onFileQueuedForDownload;
    /// <summary>
    /// Each holds the token of the latest pending debounce or toast expiry; starting a new one
    /// cancels and disposes the previous.
    /// </summary>
    private System.Threading.CancellationTokenSource? _uploadDebounceCts;
    private System.Threading.CancellationTokenSource? _toastCts;
    /// <summary>
    /// Created on the first watch-progress lookup and reused for later ones.
    /// </summary>
    private PlayHistoryService? _playHistory;
    // Bumped on every listing request; only the newest request may publish its result.
    private int _loadGeneration;
    /// <summary>
    /// Most history requests one watch-progress resolution keeps outstanding at once.
    /// </summary>
    private const int WatchProbeConcurrency = 4;

    public FamilyShareItem Share { get; }
    public AppServices Env => _env;

    /// <summary>
    /// Seeded from the share summary in the constructor.
    /// </summary>
    [ObservableProperty] private int _fileCount;
    /// <summary>
    /// The whole listing of the shown folder; paging, counts, selection views and the footer all
    /// derive from it, which is why they are notified together.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CurrentFolderCount))]
    [NotifyPropertyChangedFor(nameof(CurrentFileCount))]
    [NotifyPropertyChangedFor(nameof(FooterStat))]
    [NotifyPropertyChangedFor(nameof(TotalCount))]
    [NotifyPropertyChangedFor(nameof(TotalPages))]
    [NotifyPropertyChangedFor(nameof(PageFiles))]
    [NotifyPropertyChangedFor(nameof(SelectedFiles))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelected))]
    private IReadOnlyList<ShareDetailFile> _files = System.Array.Empty<ShareDetailFile>();
    /// <summary>
    /// Seeded from the share summary, not summed from the current folder's listing.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FooterStat))] private long _totalSize;
    /// <summary>
    /// Breadcrumbs from the share root, which every navigation keeps as the first crumb, to the
    /// folder being listed in the last crumb.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CurrentCid))]
    [NotifyPropertyChangedFor(nameof(IsAtRoot))]
    private IReadOnlyList<ShareCrumb> _pathStack = System.Array.Empty<ShareCrumb>();
    [ObservableProperty] private IReadOnlyList<ShareMember> _headerMembers = System.Array.Empty<ShareMember>();
    [ObservableProperty] private ShareViewMode _viewMode;
    /// <summary>
    /// 1-based index of the page shown from Files.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PageFiles))]
    [NotifyPropertyChangedFor(nameof(SelectedFiles))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelected))] private int _currentPage = 1;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TotalPages))]
    [NotifyPropertyChangedFor(nameof(PageFiles))]
    [NotifyPropertyChangedFor(nameof(SelectedFiles))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelected))] private int _pageSize = 20;
    /// <summary>
    /// Holds Fid values and is always replaced with a new set, never mutated, so change
    /// notifications fire.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SelectedFiles))]
    [NotifyPropertyChangedFor(nameof(CanDeleteSelected))]
    private IReadOnlySet<string> _selected = new HashSet<string>();
    [ObservableProperty] private FileSort.Field _sortField = FileSort.Field.CreateTime;
    [ObservableProperty] private bool _sortAsc;
    [ObservableProperty] private FileTypeFilter _typeFilter;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _toast;
    [ObservableProperty] private bool _toastIsError;
    [ObservableProperty] private bool _canUpload = true;
    [ObservableProperty] private bool _canDownload = true;
    [ObservableProperty] private bool _canCopy = true;
    /// <summary>
    /// Published snapshot of _watchCache, seconds watched per pickcode.
    /// </summary>
    [ObservableProperty] private IReadOnlyDictionary<string, int> _watchSeconds = new Dictionary<string, int>();
    // Last-known 观看时长 per pickcode, retained across page changes so the column doesn't
    // flash empty while the new page's history resolves. Main-thread only.
    private readonly Dictionary<string, int> _watchCache = new(System.StringComparer.Ordinal);
    // Completes once the most recent watch-progress resolution (if any) has also published to the page,
    // so tests can await the async watch fetch without guessing a delay.
    internal Task WatchProgressTask { get; private set; } = Task.CompletedTask;
    // Pickcodes whose history is being fetched right now, so overlapping resolutions don't probe twice.
    private readonly HashSet<string> _watchInFlight = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Only the first five arguments are required; each optional hook falls back to production
    /// behaviour: no-op upload events, UI-thread posting, Task.Delay and the FileInfo size reader.
    /// </summary>
    public FamilyShareDetailViewModel(AppServices env, FamilyShareService service, FamilyShareItem share,
        IShareUploadDispatcher uploadQueue, IShareDownloadDispatcher downloadQueue,
        IUploadCompletionEvents? uploadEvents = null,
        System.Action<System.Action>? dispatch = null,
        System.Func<System.TimeSpan, CancellationToken, Task>? delay = null,
        System.Func<string, long>? fileSizeOf = null,
        System.Action<string>? onFileQueuedForDownload = null,
        System.Func<System.TimeSpan, CancellationToken, Task>? toastDelay = null)
    {
        System.ArgumentNullException.ThrowIfNull(env);
        System.ArgumentNullException.ThrowIfNull(service);
        System.ArgumentNullException.ThrowIfNull(share);
        System.ArgumentNullException.ThrowIfNull(uploadQueue);
        System.ArgumentNullException.ThrowIfNull(downloadQueue);
        _env = env;
        _service = service;
        Share = share;
        _uploadQueue = uploadQueue;
        _downloadQueue = downloadQueue;
        _uploadEvents = uploadEvents ?? NullUploadCompletionEvents.Instance;
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _delay = delay ?? Task.Delay;
        _toastDelay = toastDelay ?? Task.Delay;
        _fileSizeOf = fileSizeOf ?? DefaultFileSizeOf;
        _fileSizeInBackground = fileSizeOf is null;
        _onFileQueuedForDownload = onFileQueuedForDownload;
        FileCount = share.FileCount;
        TotalSize = share.TotalSize;
        // The share's root folder starts as the only crumb.
        PathStack = new[] { new ShareCrumb(share.ShareFid, share.FileName) };

        // Both subscriptions are removed in Dispose.
        _uploadEvents.UploadTaskCompleted += OnUploadTaskCompleted;
        _env.Settings.SettingChanged += OnSettingChanged;
    }

    /// <summary>
    /// Read from settings on each access; OnSettingChanged raises the change when this key changes.
    /// </summary>
    public bool ShowListCheckboxes => _env.Settings.GetBool("showListCheckboxes", false);

    // ---------- navigation ----------
    public string CurrentCid => PathStack.Count > 0 ? PathStack[^1].Cid : Share.ShareFid;
    /// <summary>
    /// True with only the root crumb left, which GoUp uses as its stop condition.
    /// </summary>
    public bool IsAtRoot => PathStack.Count <= 1;

    /// <summary>
    /// Counted over the whole listing, not just the current page.
    /// </summary>
    public int CurrentFolderCount => Files.Count(f => f.IsFolder);
    public int CurrentFileCount => Files.Count - CurrentFolderCount;

    public string FooterStat
    {
        get
        {
            var parts = new System.Collections.Generic.List<string>();
            if (CurrentFileCount > 0) parts.Add(L.F("文件 {0} 个", CurrentFileCount));
            if (CurrentFolderCount > 0) parts.Add(L.F("文件夹 {0} 个", CurrentFolderCount));
            // Example: 3 files and 2 folders give a breakdown of both counts after the total of 5;
            // an empty listing drops the breakdown and leaves only the count and size.
            var breakdown = parts.Count == 0 ? "" : "（" + string.Join("，", parts) + "）";
            return L.F("{0} 个{1} · {2}", Files.Count, breakdown, Talrovik.Desktop.UI.Formatters.FormatBytesAllowZero(TotalSize));
        }
    }

    // ---------- pagination ----------

    public int TotalCount => Files.Count;
    /// <summary>
    /// Example: 41 items at size 20 gives ceil(2.05) = 3 pages; an empty listing still reports 1 so
    /// page 1 stays valid.
    /// </summary>
    public int TotalPages => System.Math.Max(1, (int)System.Math.Ceiling(TotalCount / (double)PageSize));

    public IReadOnlyList<ShareDetailFile> PageFiles
    {
        get
        {
            // Example: page 3 at size 20 starts at index 40; with 41 files it holds only the last
            // one, and any page past the end is empty.
            var start = (CurrentPage - 1) * PageSize;
            if (start >= Files.Count) return System.Array.Empty<ShareDetailFile>();
            var list = new System.Collections.Generic.List<ShareDetailFile>();
            list.AddRange(Files.Skip(start).Take(System.Math.Min(start + PageSize, Files.Count) - start));
            return list;
        }
    }

    public void SetPage(int page)
    {
        // Out-of-range pages are ignored; the change is dispatched so the page-change handler runs
        // with the view state.
        if (page < 1 || page > TotalPages) return;
        _dispatch(() => CurrentPage = page);
    }

    /// <summary>
    /// A page change looks up progress for rows newly in view; cached or in-flight pickcodes are
    /// skipped.
    /// </summary>
    partial void OnCurrentPageChanged(int value) => WatchProgressTask = LoadWatchProgressAsync();

    partial void OnPageSizeChanged(int value) => WatchProgressTask = LoadWatchProgressAsync();

    // ---------- load ----------
    public async System.Threading.Tasks.Task LoadAsync(System.Threading.CancellationToken ct = default)
    {
        // Members load only after the listing finishes, and their failure is swallowed, so avatars
        // never block or break the file list.
        await RefreshAsync(ct).ConfigureAwait(true);
        await LoadHeaderMembersAsync(ct).ConfigureAwait(true);
    }

    public async System.Threading.Tasks.Task RefreshAsync(System.Threading.CancellationToken ct = default)
    {
        // Privileges are settled before the listing request goes out.
        await LoadSelfPrivilegesAsync(ct).ConfigureAwait(true);
        await LoadFilesAsync(ct).ConfigureAwait(true);
    }

    // Members get the permissions the creator granted them; every other share kind allows everything.
    private async Task LoadSelfPrivilegesAsync(CancellationToken ct)
    {
        // Only member shares of kind Others read their privileges from the server.
        if (Share.ShareKind != FamilyShareKind.Others)
        {
            _dispatch(() =>
            {
                CanUpload = true;
                CanDownload = true;
                CanCopy = true;
            });
            return;
        }
        try
        {
            var info = await _service.MemberInfoAsync(Share.ShareId, ct).ConfigureAwait(true);
            var privi = info.Privileges.Effective();
            _dispatch(() =>
            {
                CanUpload = privi.HasFlag(SharePrivilege.Upload);
                CanDownload = privi.HasFlag(SharePrivilege.Download);
                CanCopy = privi.HasFlag(SharePrivilege.Copy);
            });
        }
        catch { /* keep the current permissions when the member info can't be read */ }
    }

    public async System.Threading.Tasks.Task LoadFilesAsync(System.Threading.CancellationToken ct = default)
    {
        // Set before the request; the finally block clears it on success, failure and cancellation
        // alike.
        _dispatch(() => IsLoading = true);
        // Taken before the await so any later call gets a higher number. Example: calls A(1) then
        // B(2); if A's response lands last, 1 != 2 and A's result is dropped.
        var generation = Interlocked.Increment(ref _loadGeneration);
        try
        {
            // One request of up to 1000 entries from offset 0 with the current sort and type
            // filter; PageFiles then pages in memory.
            var page = await _service.FileListAsync(CurrentCid, Share.ShareId, 0, 1000,
                SortField.ToApiValue(), SortAsc, (int)TypeFilter, ct).ConfigureAwait(true);
            _dispatch(() =>
            {
                // A newer listing request has started since this one; its result wins.
                if (generation != Volatile.Read(ref _loadGeneration)) return;
                // Both watch caches are reset so the new listing resolves its own progress.
                _watchCache.Clear();
                _watchInFlight.Clear();
                WatchSeconds = new Dictionary<string, int>();
                Files = page.Files;

                // A fresh listing starts with an empty selection.
                Selected = new HashSet<string>();

                // Example: on page 4 with a new listing of 30 items at size 20, the page drops to
                // 2. Its change handler then starts a resolution, and the one started next skips
                // pickcodes already in flight, so none is probed twice.
                if (CurrentPage > TotalPages) CurrentPage = TotalPages;
                // Start the watch-progress join only after Files holds the fresh listing.
                WatchProgressTask = LoadWatchProgressAsync(ct);
            });
        }
        catch (System.Exception ex)
        {
            Handle(ex);
        }
        finally
        {
            _dispatch(() => IsLoading = false);
        }
    }

    // Resolves watch progress for the current page's videos that aren't cached or already being fetched.
    internal async Task LoadWatchProgressAsync(CancellationToken ct = default)
    {
        // Only non-folder videos with a positive play length and a pickcode qualify, each pickcode
        // once, minus those cached or being fetched.
        var targets = PageFiles
            .Where(f => !f.IsFolder && f.IsVideo && f.PlayLong > 0 && f.PickCode.Length > 0)
            .Select(f => f.PickCode)
            .Distinct(System.StringComparer.Ordinal)
            .Where(pc => !_watchCache.ContainsKey(pc) && !_watchInFlight.Contains(pc))
            .ToList();
        if (targets.Count == 0) return;
        // Marked before the first await so a resolution started meanwhile skips them.
        foreach (var pc in targets) _watchInFlight.Add(pc);
        // Built once from the shared API client and kept in _playHistory.
        var service = _playHistory ??= new PlayHistoryService(_env.ApiClient);
        var fetched = new List<KeyValuePair<string, int>>(targets.Count);
        // Example: with 10 targets, 4 requests run and the other 6 wait on the semaphore until a
        // slot is released.
        var gate = new SemaphoreSlim(WatchProbeConcurrency);
        var probes = targets.Select(async pickCode =>
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // A missing history value becomes 0 seconds.
                var seconds = await service.PlayHistoryAsync(pickCode, 1, ct).ConfigureAwait(false);
                return new KeyValuePair<string, int>(pickCode, seconds.GetValueOrDefault());
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation propagates so WhenAll fails and the whole batch is dropped; any
                // other failure records 0, which is cached and not fetched again.
                throw;
            }
            catch (System.Exception)
            {
                return new KeyValuePair<string, int>(pickCode, 0);
            }
            finally
            {
                gate.Release();
            }
        });
        try
        {
            // Continues off the UI thread, so cache and property updates below go through
            // _dispatch.
            fetched.AddRange(await Task.WhenAll(probes).ConfigureAwait(false));
        }
        catch (System.OperationCanceledException)
        {
            // The targets are released uncached so a later resolution can retry them.
            _dispatch(() => _watchInFlight.ExceptWith(targets));
            return;
        }
        _dispatch(() =>
        {
            _watchInFlight.ExceptWith(targets);
            foreach (var (pickCode, seconds) in fetched)
                _watchCache[pickCode] = seconds;
            // A new dictionary instance is published so bindings update; it carries values cached
            // for earlier pages too.
            WatchSeconds = new Dictionary<string, int>(_watchCache, System.StringComparer.Ordinal);
        });
    }

    public void SetSort(FileSort.Field field, bool asc)
    {
        // Sort, page reset and reload run in one dispatched action, so the reload reads the new
        // sort values.
        _dispatch(() =>
        {
            SortField = field;
            SortAsc = asc;
            CurrentPage = 1;
            _ = LoadFilesAsync();
        });
    }

    public void SetTypeFilter(FileTypeFilter filter)
    {
        // Same order as SetSort: filter first, then page 1, then a reload that reads the new
        // filter.
        _dispatch(() =>
        {
            TypeFilter = filter;
            CurrentPage = 1;
            _ = LoadFilesAsync();
        });
    }

    public async System.Threading.Tasks.Task<IReadOnlyList<ShareDetailFile>> SubfoldersAsync(string cid, System.Threading.CancellationToken ct = default)
    {
        // Lists one folder with a fixed sort and no type filter, independent of the main view,
        // keeps only folders and leaves Files and PathStack untouched.
        var page = await _service.FileListAsync(cid, Share.ShareId, 0, 1000, "user_ptime", false, 0, ct).ConfigureAwait(true);
        var list = new System.Collections.Generic.List<ShareDetailFile>();
        list.AddRange(page.Files.Where(f => f.IsFolder));
        return list;
    }

    public void OpenFolder(ShareDetailFile file)
    {
        System.ArgumentNullException.ThrowIfNull(file);
        // Files are ignored; only folders push a crumb.
        if (!file.IsFolder) return;
        _dispatch(() =>
        {
            // Appends the folder after the deepest crumb, e.g. [root, A] becomes [root, A,
            // folder].
            var next = new System.Collections.Generic.List<ShareCrumb>(PathStack) { new(file.Fid, file.Name) };
            PathStack = next.ToArray();
            CurrentPage = 1;
            _ = LoadFilesAsync();
        });
    }

    // Sidebar folder click: open that folder under the crumb at parentIndex, truncating any
    // deeper crumbs. Refreshes the main folder's contents.
    public void OpenSubfolder(int parentIndex, ShareDetailFile folder)
    {
        System.ArgumentNullException.ThrowIfNull(folder);
        if (parentIndex < 0 || parentIndex >= PathStack.Count) return;
        // If the folder is already the next crumb this becomes Navigate. Example: [root, A, B]
        // with parentIndex 0 and folder A keeps [root, A].
        if (parentIndex + 1 < PathStack.Count && PathStack[parentIndex + 1].Cid == folder.Fid)
        {
            Navigate(parentIndex + 1);
            return;
        }
        _dispatch(() =>
        {
            // Example: [root, A, B] with parentIndex 0 and folder X becomes [root, X].
            var next = new System.Collections.Generic.List<ShareCrumb>(PathStack.Take(parentIndex + 1))
                { new(folder.Fid, folder.Name) };
            PathStack = next.ToArray();
            CurrentPage = 1;
            Selected = new HashSet<string>();
            _ = LoadFilesAsync();
        });
    }

    public void Navigate(int index)
    {
        // Index 0 returns to the share root; out-of-range indexes are ignored.
        if (index < 0 || index >= PathStack.Count) return;
        _dispatch(() =>
        {
            PathStack = PathStack.Take(index + 1).ToArray();
            CurrentPage = 1;
            _ = LoadFilesAsync();
        });
    }

    // Go up one level, no-op at root.
    public void GoUp()
    {
        if (IsAtRoot) return;
        _dispatch(() =>
        {
            // Drops the last crumb; the listing reloads for the new last one.
            PathStack = PathStack.Take(PathStack.Count - 1).ToArray();
            CurrentPage = 1;
            _ = LoadFilesAsync();
        });
    }

    public async System.Threading.Tasks.Task LoadHeaderMembersAsync(System.Threading.CancellationToken ct = default)
    {
        try
        {
            // Failure leaves HeaderMembers as it was, so FaceFor keeps answering from the previous
            // list.
            var members = await _service.MembersAsync(Share.ShareId, ct).ConfigureAwait(true);
            _dispatch(() => HeaderMembers = members);
        }
        catch { /* avatar row failing must not affect listing */ }
    }

    // ---------- selection & actions ----------
    public void ToggleSelect(string id)
    {
        // Works on a copy: removing the id if present, adding it otherwise.
        var next = new HashSet<string>(Selected);
        if (!next.Remove(id)) next.Add(id);
        _dispatch(() => Selected = next);
    }

    public void SelectAllOnPage(bool on)
    {
        var next = new HashSet<string>(Selected);
        // Only rows on the current page change; ids selected on other pages stay in the set.
        foreach (var f in PageFiles)
        {
            if (on) next.Add(f.Fid);
            else next.Remove(f.Fid);
        }
        _dispatch(() => Selected = next);
    }

    public void ClearSelection() => _dispatch(() => Selected = new HashSet<string>());

    public void ApplyMarqueeSelection(IReadOnlySet<string> finalSelection)
    {
        ArgumentNullException.ThrowIfNull(finalSelection);
        // Replaces the selection rather than merging, and copies the given set into a new one.
        var next = new HashSet<string>(finalSelection);
        _dispatch(() => Selected = next);
    }

    public IReadOnlyList<ShareDetailFile> SelectedFiles
    {
        get
        {
            var list = new System.Collections.Generic.List<ShareDetailFile>();
            // Only ids on the current page count, so ids kept from another page are left out of
            // any action using this list.
            list.AddRange(PageFiles.Where(f => Selected.Contains(f.Fid)));
            return list;
        }
    }

    /// <summary>
    /// Null when the uid is not among the header members or has no face.
    /// </summary>
    public Uri? FaceFor(string uid) => HeaderMembers.FirstOrDefault(m => m.UserId == uid)?.Face;

    // Can delete iff creator, or you uploaded it.
    public bool CanDelete(ShareDetailFile file)
    {
        System.ArgumentNullException.ThrowIfNull(file);
        if (Share.IsCreator) return true;
        var session = _env.SessionStore.Session;
        if (session is null) return false;
        // Compares the uploader uid string with the session user id in the invariant culture; with
        // no session only the creator may delete.
        return file.UploaderUid == session.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public bool CanDeleteSelected
    {
        get
        {
            var selected = SelectedFiles;
            // False on an empty selection, so nothing chosen means nothing deletable.
            return selected.Count > 0 && selected.All(CanDelete);
        }
    }

    /// <summary>Enqueues files into the share upload queue after the size and space checks; oversize files or missing space show the membership guide via <see cref="AppServices.EnsureSpaceAsync"/>.</summary>
    public void Upload(IReadOnlyList<string> filePaths)
    {
        System.ArgumentNullException.ThrowIfNull(filePaths);
        // An empty list does nothing, without a toast.
        if (filePaths.Count == 0) return;
        _ = UploadFlowAsync(filePaths);
    }

    internal async Task UploadFlowAsync(IReadOnlyList<string> filePaths, CancellationToken ct = default)
    {
        // Only the first oversize guide is kept and shown once, however many files exceed the
        // limit.
        MembershipGuideConfig? oversizeGuide = null;
        long totalBytes = 0;
        var sized = new List<string>();
        foreach (var path in filePaths)
        {
            var size = await FileSizeOfAsync(path, ct).ConfigureAwait(true);
            // A non-null guide marks the file as too large; it is skipped and its size isn't
            // counted.
            var oversize = _env.UploadSizeGuide(size);
            if (oversize is not null)
            {
                oversizeGuide ??= oversize;
                continue;
            }
            totalBytes += size;
            sized.Add(path);
        }
        if (oversizeGuide is not null)
            _env.ShowMembershipGuide(oversizeGuide);
        // With every file rejected, the space check and enqueue are skipped.
        if (sized.Count == 0) return;
        // Captured before the space check's await, so the files go to the folder shown at this
        // point even if the user navigates meanwhile.
        var targetCid = CurrentCid;
        // Only shares of kind Others pass their share id to the queue; other kinds enqueue with
        // null.
        var uploadShareId = Share.ShareKind == FamilyShareKind.Others ? Share.ShareId : null;
        // Checks only the summed size of accepted files; a returned guide means nothing is
        // enqueued.
        var spaceGuide = await _env.EnsureSpaceAsync(totalBytes, ct).ConfigureAwait(true);
        if (spaceGuide is not null)
            _env.ShowMembershipGuide(spaceGuide);
        else
        {
            _uploadQueue.Enqueue(sized, targetCid, uploadShareId);
            ShowToast(L.T("已加入上传队列"));
        }
    }

    private Task<long> FileSizeOfAsync(string path, CancellationToken ct)
    {
        // Injected readers run inline; the default FileInfo read runs on the thread pool.
        if (!_fileSizeInBackground) return Task.FromResult(_fileSizeOf(path));
        return Task.Run(() => _fileSizeOf(path), ct);
    }

    public async System.Threading.Tasks.Task CreateSubFolderAsync(string name, System.Threading.CancellationToken ct = default)
    {
        // Null counts as empty, so a name of only spaces gets the error toast.
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
        {
            ShowToast(L.T("请输入文件夹名称"), isError: true);
            return;
        }
        try
        {
            // On success, other views are told about the folder first, then this listing reloads.
            await _service.AddFolderAsync(CurrentCid, Share.ShareId, trimmed, ct).ConfigureAwait(true);
            ShowToast(L.F("已创建文件夹「{0}」", trimmed));
            // Let other views showing this directory refresh.
            NotifyDirectoryChanged(CurrentCid);
            await LoadFilesAsync(ct).ConfigureAwait(true);
        }
        catch (System.Exception ex)
        {
            Handle(ex);
        }
    }

    public void AddExistingFiles(IReadOnlyList<string> fileIds)
    {
        System.ArgumentNullException.ThrowIfNull(fileIds);
        if (fileIds.Count == 0) return;
        _ = AddExistingFilesAsync(fileIds);
    }

    internal async Task AddExistingFilesAsync(IReadOnlyList<string> fileIds, CancellationToken ct = default)
    {
        try
        {
            // Copy type 1 targets the current share folder; CopyToMyDiskAsync calls the same
            // method with 0 and a folder of my disk.
            await _service.CopyFilesAsync(CurrentCid, Share.ShareId, fileIds, 1, ct).ConfigureAwait(true);
            ShowToast(L.T("已添加到共享"));
            // Let other views showing this directory refresh.
            NotifyDirectoryChanged(CurrentCid);
            await LoadFilesAsync(ct).ConfigureAwait(true);
        }
        catch (System.Exception ex)
        {
            Handle(ex);
        }
    }

    private void NotifyDirectoryChanged(string dirId)
    {
        // No message is sent for an empty folder id.
        if (string.IsNullOrEmpty(dirId)) return;
        _env.Messenger.Send(new FamilyShareDirectoryChangedMessage(dirId));
    }

    public void CopyToMyDisk(IReadOnlyList<string> fileIds, string toCid)
    {
        System.ArgumentNullException.ThrowIfNull(fileIds);
        // Checked before filtering, so without the copy privilege nothing is sent.
        if (!CanCopy)
        {
            ShowToast(L.T("共享创建者未授予你转存权限"), isError: true);
            return;
        }
        // Violating files can't be saved; drop them so the rest of a mixed batch
        // still transfers instead of the whole call failing.
        var violating = Files.Where(f => f.IsViolation).Select(f => f.Fid).ToHashSet();
        var saveable = fileIds.Where(id => !violating.Contains(id)).ToList();
        if (saveable.Count == 0)
        {
            ShowToast(L.T("文件内含违规内容，无法转存"), isError: true);
            return;
        }
        _ = CopyToMyDiskAsync(saveable, toCid);
    }

    internal async Task CopyToMyDiskAsync(IReadOnlyList<string> fileIds, string toCid, CancellationToken ct = default)
    {
        try
        {
            await _service.CopyFilesAsync(toCid, Share.ShareId, fileIds, copyType: 0, ct).ConfigureAwait(true);
            ShowToast(L.T("已转存到我的网盘"));
            // Let other views showing this directory refresh.
            NotifyDirectoryChanged(toCid);
            // The selection clears but the listing doesn't reload, as the copy goes to my disk.
            _dispatch(() => Selected = new HashSet<string>());
        }
        catch (System.Exception ex)
        {
            Handle(ex);
        }
    }

    public void DeleteFiles(IReadOnlyList<string> fileIds)
    {
        System.ArgumentNullException.ThrowIfNull(fileIds);
        if (fileIds.Count == 0) return;
        _ = DeleteFilesAsync(fileIds);
    }

    internal async Task DeleteFilesAsync(IReadOnlyList<string> fileIds, CancellationToken ct = default)
    {
        try
        {
            // Runs with ignoreWarn set, then refreshes other views and reloads.
            await _service.DeleteFilesAsync(Share.ShareId, fileIds, ignoreWarn: true, ct).ConfigureAwait(true);
            ShowToast(L.T("已删除"));
            // Let other views showing this directory refresh.
            NotifyDirectoryChanged(CurrentCid);
            await LoadFilesAsync(ct).ConfigureAwait(true);
        }
        catch (System.Exception ex)
        {
            Handle(ex);
        }
    }

    /// <summary>Enqueues a share file download; refuses folders, violating files and shares without download permission.</summary>
    public void Download(ShareDetailFile file)
    {
        System.ArgumentNullException.ThrowIfNull(file);
        // Checks run in order: privilege, folder, violation; the first failure shows its toast and
        // stops.
        if (!CanDownload)
        {
            ShowToast(L.T("共享创建者未授予你下载权限"), isError: true);
            return;
        }
        if (file.IsFolder)
        {
            ShowToast(L.T("暂不支持下载文件夹"), isError: true);
            return;
        }
        if (file.IsViolation)
        {
            ShowToast(L.T("文件内含违规内容，无法下载"), isError: true);
            return;
        }
        // pickCode/shareId/name/size are captured at queue time; only the download url, cookies
        // and a fresh sha1 resolve lazily.
        var shareId = Share.ShareId;
        var pc = file.PickCode;
        var name = file.Name;
        var size = file.Size;
        var svc = _service;
        // The pickcode is the queue entry id, and the destination is the download directory
        // current at queue time.
        _downloadQueue.Enqueue(new Zalbelor.Net.Transfer.DownloadEngine.DownloadResolver(
            async ct =>
            {
                var target = await svc.DownloadTargetAsync(pc, shareId, ct).ConfigureAwait(true);
                // Prefer the resolver's sha1; fall back to the one from the listing.
                return new Zalbelor.Net.Transfer.DownloadInfo(name, size, target.Url, target.CdnCookies, false,
                    target.Sha1 ?? file.Sha1);
            }),
            id: pc, fileName: name, fileSize: size,
            destinationDirectory: _env.DownloadDirectory.Current);
        // Example: a file named clip.mp4 reports "mp4"; a name without an extension reports an
        // empty string.
        _onFileQueuedForDownload?.Invoke(PathExtensionWithoutDot(name));
    }

    /// <summary>Uploads a report image; null on failure so the caller inserts no token.</summary>
    public async Task<string?> UploadReportImageAsync(byte[] data, string filename, int width, int height, CancellationToken ct = default)
    {
        try
        {
            // Returns the service's token for the uploaded image.
            return await _service.UploadReportImageAsync(data, filename, width, height, ct).ConfigureAwait(true);
        }
        catch (System.Exception ex)
        {
            // Cancellation is silent; only real per-image failures warrant a warning.
            if (ex is Zalbelor.Net.Networking.ApiException { IsCancelled: true })
                return null;
            // Any other failure shows an error toast naming the file, and null tells the caller to
            // skip it.
            ShowToast(L.F("图片「{0}」上传失败", filename), isError: true);
            return null;
        }
    }

    public void Report(IReadOnlyList<ShareDetailFile> files, string type, string reason, IReadOnlyList<string>? picTokens)
    {
        System.ArgumentNullException.ThrowIfNull(files);
        if (files.Count == 0) return;
        _ = ReportAsync(files, type, reason, picTokens);
    }

    internal async Task ReportAsync(IReadOnlyList<ShareDetailFile> files, string type, string reason, IReadOnlyList<string>? picTokens, CancellationToken ct = default)
    {
        try
        {
            // Tokens are joined with commas; null yields an empty string.
            await _service.ReportFilesAsync(files, type, reason, string.Join(",", picTokens ?? System.Array.Empty<string>()), ct).ConfigureAwait(true);
            ShowToast(L.T("举报已提交，我们会尽快处理"));
            // The selection clears only after a successful report.
            _dispatch(() => Selected = new HashSet<string>());
        }
        catch (System.Exception ex)
        {
            Handle(ex);
        }
    }

    /// <summary>Preview isn't supported for share files; surfaces a guidance toast.</summary>
    public void PreviewUnsupported(string name)
        => ShowToast(L.F("暂不支持预览「{0}」，可下载或转存后查看", name), isError: true);

    // ---------- folder-picker factories (reused from the files feature) ----------

    // Picker for adding files from my disk into the share.
    public ShareAddPickerViewModel CreateAddFilesPickerViewModel()
        => new(new Zalbelor.Net.Files.FileService(_env.ApiClient), foldersOnly: false, singleSelect: false);

    /// <summary>
    /// Starts with an empty set of excluded ids, keeps recent targets in the app settings, and
    /// passes a null user id with no session.
    /// </summary>
    public Talrovik.Desktop.Features.Files.FolderPickerViewModel CreateTransferPickerViewModel()
        => new(new Zalbelor.Net.Files.FileService(_env.ApiClient), new HashSet<string>(),
               preferences: new Talrovik.Desktop.Features.Files.FolderPickerPreferences(
                   new Talrovik.Desktop.Features.Files.SettingsRecentTargetStorage(_env.Settings)),
               userId: _env.SessionStore.Session?.UserId);

    // ---------- upload refresh (listens to the shared queue) ----------

    private void OnUploadTaskCompleted(string dirId)
    {
        // Compared with the folder shown when the event fires; completions elsewhere are ignored.
        if (dirId != CurrentCid) return;
        // Debounce: several completions can land close together; reload the listing only once.
        _uploadDebounceCts?.Cancel();
        _uploadDebounceCts?.Dispose();
        // Example: three completions 100 ms apart cancel the first two waits, so one reload runs
        // 400 ms after the last.
        var cts = new System.Threading.CancellationTokenSource();
        _uploadDebounceCts = cts;
        _ = DebouncedReloadAsync(cts.Token);
    }

    internal async Task DebouncedReloadAsync(CancellationToken ct)
    {
        try
        {
            await _delay(System.TimeSpan.FromMilliseconds(400), ct).ConfigureAwait(true);
        }
        catch (System.OperationCanceledException)
        {
            return;
        }
        // Checked again in case the delay completes without throwing after cancellation.
        if (ct.IsCancellationRequested) return;
        // Passing the same token means a newer completion also cancels this reload.
        await LoadFilesAsync(ct).ConfigureAwait(true);
    }

    // ---------- toast / error ----------
    public void ShowToast(string text, bool isError = false)
    {
        // The text is published first; the expiry timer below is then reset for it.
        _dispatch(() =>
        {
            Toast = text;
            ToastIsError = isError;
        });
        _toastCts?.Cancel();
        _toastCts?.Dispose();
        var cts = new System.Threading.CancellationTokenSource();
        _toastCts = cts;
        // Errors stay 3 seconds, other toasts 2; cancelling the older expiry stops it clearing the
        // newer text.
        _ = ExpireToastAsync(System.TimeSpan.FromSeconds(isError ? 3 : 2), cts.Token);
    }

    internal async Task ExpireToastAsync(System.TimeSpan duration, CancellationToken ct)
    {
        try
        {
            await _toastDelay(duration, ct).ConfigureAwait(true);
        }
        catch (System.OperationCanceledException)
        {
            return;
        }
        if (ct.IsCancellationRequested) return;
        _dispatch(() => Toast = null);
    }

    private void Handle(System.Exception ex)
    {
        // A cancelled API call is silent, and a not-logged-in error logs out instead of showing a
        // message.
        if (ex is Zalbelor.Net.Networking.ApiException api)
        {
            if (api.IsCancelled) return;
            if (api.Kind == Zalbelor.Net.Networking.ApiErrorKind.NotLoggedIn) { _env.Logout(); return; }
        }
        // A space-related failure may be shown as a guide instead of an error.
        if (_env.PresentSpaceGuideIfNeeded(ex))
            return;
        // API errors show their localized message, other exceptions their plain Message.
        var message = ex is Zalbelor.Net.Networking.ApiException a ? a.LocalizedMessage : ex.Message;
        _dispatch(() => ErrorMessage = message);
    }

    private static long DefaultFileSizeOf(string path)
    {
        // Only the listed I/O, access, path and security exceptions become 0 bytes; anything else
        // propagates to the caller.
        try { return new FileInfo(path).Length; }
        catch (System.Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException) { return 0; }
    }

    private static string PathExtensionWithoutDot(string fileName)
    {
        var ext = Path.GetExtension(fileName);
        // Path.GetExtension keeps the leading dot, which the slice drops.
        return ext.Length > 0 ? ext[1..] : "";
    }

    private void OnSettingChanged(object? sender, string key)
    {
        if (key == "showListCheckboxes")
        {
            // Only this key matters here; the notice makes the view reread ShowListCheckboxes.
            _dispatch(() => OnPropertyChanged(nameof(ShowListCheckboxes)));
        }
    }

    public void Dispose()
    {
        IsAlive = false;
        // Handlers are removed first so no new debounce or reload starts while disposing.
        _uploadEvents.UploadTaskCompleted -= OnUploadTaskCompleted;
        _env.Settings.SettingChanged -= OnSettingChanged;
        // Cancelling the debounce token also cancels a reload it started, since that reload
        // received the same token.
        _uploadDebounceCts?.Cancel();
        _uploadDebounceCts?.Dispose();
        _toastCts?.Cancel();
        _toastCts?.Dispose();
    }

    /// <summary>
    /// Default event source when none is passed: adding or removing handlers does nothing, so the
    /// constructor and Dispose need no null checks.
    /// </summary>
    private sealed class NullUploadCompletionEvents : IUploadCompletionEvents
    {
        public static readonly NullUploadCompletionEvents Instance = new();
        public event System.Action<string>? UploadTaskCompleted { add { } remove { } }
        public event System.Action<string>? UploadDirectorySettled { add { } remove { } }
    }
}
