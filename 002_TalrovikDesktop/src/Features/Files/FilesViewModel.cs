/*
 * Holds the state of one file list page and the operations on it. Opening a folder resets
 * selection, page and sort, then calls ReloadAsync. ReloadAsync bumps an epoch counter, so a late
 * answer from an older request is dropped both after the await and again inside the UI-thread
 * callback. Results of async work are applied through the dispatch delegate on the UI thread. Most
 * file operations run through RunAsync, which toasts, drops the cached listing and reloads, and
 * errors funnel into Handle. Directory-write events from other page models and background tasks
 * reload only when they name the open folder, and Dispose unhooks every handler the constructor
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 文件列表 ViewModel 的核心：当前目录、列表状态、选择与各项文件操作。
/// 分页/搜索/宫格取数在 FilesViewModel.*.cs 其余部分。
/// </summary>
public sealed partial class FilesViewModel : ObservableObject, ILabelDialogHost, IDisposable
{
    public enum FileViewMode { List, Grid }
    /// <summary>
    /// Which timestamp the time column shows; TimeSortField maps each value to its sort field, and
    /// ResolveServerSort maps a server time field back to a column.
    /// </summary>
    public enum FileTimeColumn { Modified, Created, Opened }
    /// <summary>
    /// Only Receive is tested when choosing listings and history deletes, so Upload, or no kind at
    /// all, takes the upload history calls.
    /// </summary>
    public enum HistoryKind { Upload, Receive }

    /// <summary>
    /// Carries a pending tree export from RequestDirectoryTreeExport to the view's depth dialog and
    /// back into ExportDirectoryTreeAsync; DestinationName is the open folder's name, or the root
    /// label when the path is empty.
    /// </summary>
    public sealed record TreeExportRequest(IReadOnlyList<FileItem> Items, string DirectoryId, string DestinationName);
    /// <summary>
    /// On success File and Text are set; on failure File is null, Error holds the user-facing
    /// message, and FileName reads as empty.
    /// </summary>
    public sealed record TreeExportResult(DirTreeExport? File, string? Error, string Text = "", string DestinationName = "")
    {
        public string FileName => File?.FileName ?? "";
    }

    /// <summary>
    /// One fetched page in the active list mode; RawCount is the number of rows the server sent,
    /// which PageEndOffset uses for the next offset, and Raw keeps the server page so its
    /// remembered sort can be read.
    /// </summary>
    private sealed record ModePage(IReadOnlyList<FileItem> Items, int Total, int Offset, int RawCount,
        IReadOnlyList<PathNode>? Path, long ServerUtime, FilePage? Raw);
    private readonly record struct ReloadResult(bool Applied, int Epoch);
    /// <summary>
    /// Sort, folder-first flag and time column kept together so ApplyResolvedSort sets all three at
    /// once.
    /// </summary>
    private readonly record struct ResolvedSort(FileSort Sort, bool FolderPin, FileTimeColumn TimeColumn);
    private sealed record HistoryPage(IReadOnlyList<FileItem> Items, int Total, int Offset, int RawCount);
    /// <summary>
    /// Everything the search list shows, including keyword, scope, loaded and visible rows, sort,
    /// filters, page, selection and scroll id, saved into _searchReturnState when
    /// OpenDirectoryAsync leaves a search.
    /// </summary>
    private sealed record SearchReturnState(string Keyword, string InputText, string DirectoryId, FileSearchScope Scope,
        IReadOnlyList<PathNode> Path, IReadOnlyList<FileItem> AllItems, IReadOnlyList<FileItem> VisibleItems, int ReportedCount,
        ResolvedSort Sort, FileTypeFilter TypeFilter, string ExtFilter, int Page, int NextPageOffset, HashSet<string> Selection,
        string? SelectionAnchorId, bool IsHistoryList, bool HistoryReturnPending, Guid ScrollId);

    /// <summary>
    /// A full reload asks for at least this many rows, or for as many as are already loaded when
    /// that is more.
    /// </summary>
    public const int PageSize = 100;
    private const int SearchHistoryMax = 10;
    /// <summary>
    /// RefreshIfStaleAsync skips a reload when the last successful load is younger than this.
    /// </summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(30);

    private readonly FilesEnvironment _env;
    /// <summary>
    /// Every UI-bound state change made after an await goes through this delegate.
    /// </summary>
    private readonly Action<Action> _dispatch;
    private readonly HistoryKind? _historyKind;
    private readonly bool _persistDirectory;
    /// <summary>
    /// Accessed through Volatile because continuations after ConfigureAwait(false) run off the UI
    /// thread; _reloadEpoch is incremented by each non-search ReloadAsync and compared by
    /// StillCurrent.
    /// </summary>
    private int _totalCount, _nextPageOffset, _reloadEpoch;
    private string _lastPagingContext = "";
    /// <summary>
    /// _restoringLastDirectory is true only until the first successful load of a restored non-root
    /// folder; _useServerSortMemory lets the server's remembered sort override the local sort on
    /// reload.
    /// </summary>
    private bool _restoringLastDirectory, _useServerSortMemory = true;
    private List<FileItem>? _searchItems;
    private SearchReturnState? _searchReturnState;
    private CancellationTokenSource? _searchCancellation;
    private string? _searchRequestKey;
    /// <summary>
    /// Null until the first successful load, which makes RefreshIfStaleAsync always reload.
    /// </summary>
    private DateTime? _loadedAt;

    [ObservableProperty] private IReadOnlyList<FileItem> _items = [];
    /// <summary>
    /// Every change in this file assigns a new set instead of editing in place, so the setter sees
    /// a new reference and raises change notification; ordinal comparison matches ids exactly.
    /// </summary>
    [ObservableProperty] private HashSet<string> _selection = new(StringComparer.Ordinal);
    /// <summary>
    /// "0" is the root id; the restore fallback opens it and the parent-name lookup treats it as
    /// having no name.
    /// </summary>
    [ObservableProperty] private string _currentDirectoryId = "0";
    [ObservableProperty] private IReadOnlyList<PathNode> _path = [];
    [ObservableProperty] private int _page = 1;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    /// <summary>
    /// Newest modified first with folders pinned; ResetSortMemoryScope returns to this before each
    /// folder opens.
    /// </summary>
    [ObservableProperty] private FileSort _sort = new(FileSort.Field.UpdateTime, false);
    [ObservableProperty] private bool _folderPin = true;
    [ObservableProperty] private FileTimeColumn _timeColumn = FileTimeColumn.Modified;
    [ObservableProperty] private FileTypeFilter _typeFilter = FileTypeFilter.All;
    [ObservableProperty] private string _extFilter = "";
    [ObservableProperty] private bool _starredOnly;
    [ObservableProperty] private FileLabel? _activeLabelFilter;
    [ObservableProperty] private bool _isHistoryList;
    [ObservableProperty] private bool _historyReturnPending;
    [ObservableProperty] private bool _isSearchResult;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private FileSearchScope _searchScope = FileSearchScope.AllFiles;
    [ObservableProperty] private IReadOnlyList<string> _searchHistory = [];
    [ObservableProperty] private string _searchReturnKeyword = "";
    [ObservableProperty] private string _activeSearchKeyword = "";
    [ObservableProperty] private int _searchReportedCount;
    [ObservableProperty] private int _searchAvailableCount;
    [ObservableProperty] private FileViewMode _viewMode = FileViewMode.List;
    [ObservableProperty] private ToastMessage? _toast;
    [ObservableProperty] private MoveConflictPrompt? _moveConflictPrompt;
    [ObservableProperty] private MoveProgressState? _movingProgress;
    [ObservableProperty] private PathMoveRequest? _pendingPathMove;
    [ObservableProperty] private ShareDeleteWarning? _pendingShareDelete;
    [ObservableProperty] private IReadOnlyList<FileLabel> _allLabels = [];
    [ObservableProperty] private IReadOnlyDictionary<string, int> _folderDurations = new Dictionary<string, int>();
    [ObservableProperty] private bool _isRenaming;
    [ObservableProperty] private bool _hiddenModeOn;
    [ObservableProperty] private bool _needEnterHiddenPassword;
    [ObservableProperty] private bool _requestExtFilterDialog;
    [ObservableProperty] private bool _showCover = true;
    [ObservableProperty] private int _thumbnailReloadToken;
    [ObservableProperty] private int _uploadingToCurrentDirectoryCount;
    [ObservableProperty] private TreeExportRequest? _pendingTreeExport;
    [ObservableProperty] private TreeExportResult? _treeExportOutcome;

    /// <param name="env">服务与回调。</param>
    /// <param name="starredOnly">星标页：只列星标文件。</param>
    /// <param name="historyKind">最近上传/接收页：列历史记录而不是目录。</param>
    /// <param name="labelFilter">标签页：只列此标签的文件。</param>
    /// <param name="dispatch">切到 UI 线程；默认 Avalonia 调度器。</param>
    /// <param name="restoreLastDirectory">启动时回到上次打开的目录。</param>
    /// <param name="persistDirectory">记住当前目录供下次启动。</param>
    public FilesViewModel(FilesEnvironment env, bool starredOnly = false, HistoryKind? historyKind = null, FileLabel? labelFilter = null,
        Action<Action>? dispatch = null, bool restoreLastDirectory = false, bool persistDirectory = false)
    {
        _env = env ?? throw new ArgumentNullException(nameof(env));
        // Runs the action inline when already on the Avalonia UI thread, otherwise posts it, so
        // callers on either thread can use Dispatch.
        _dispatch = dispatch ?? (a => { if (Dispatcher.UIThread.CheckAccess()) a(); else Dispatcher.UIThread.Post(a); });
        _starredOnly = starredOnly;
        _historyKind = historyKind;
        _isHistoryList = historyKind is not null;
        _activeLabelFilter = labelFilter;
        _persistDirectory = persistDirectory;
        // The key carries the user id, so each account restores its own folder; e.g. user 42 reads
        // lastDirectory_42. A saved "0" is applied but not flagged as a restore, so a not-found
        // error on the root does not fall back to the root again.
        if (restoreLastDirectory && _env.Settings.GetString(LastDirectoryKey, "0") is { Length: > 0 } last)
        {
            _currentDirectoryId = last;
            _restoringLastDirectory = last != "0";
        }
        LoadHistory();
        _env.Settings.SettingChanged += OnSettingChanged;
        // Each handler below filters by sender or directory id, so only writes touching this list
        // reload it.
        if (_env.Events is { } events) { events.UploadDirectorySettled += OnDirectoryWritten; events.ExtractTaskCompleted += OnDirectoryWritten; events.ShareReceiveCompleted += OnDirectoryWritten; events.FileDeleted += OnDirectoryWritten;
            events.VideoProgressReported += OnDirectoryWritten; events.FamilyShareDirectoryChanged += OnDirectoryWritten; events.RecycleBinReverted += OnDirectoriesWritten; events.FileRenamed += OnFileRenamed; events.FilesMoved += OnFilesMoved; events.FilesViewModeChanged += OnFilesViewModeChanged; }
    }

    /// <summary>List / grid is one choice for every Files page model: a switch here reaches the others.</summary>
    partial void OnViewModeChanged(FileViewMode value) => _env.WriteNotifications?.NotifyFilesViewModeChanged(this, value);

    /// <summary>
    /// Skips its own notification; setting the same value on the sender again would raise nothing
    /// anyway, because the generated setter ignores equal values, which ends the round trip between
    /// models.
    /// </summary>
    private void OnFilesViewModeChanged(object sender, FileViewMode mode) { if (sender != this) ViewMode = mode; }

    /// <summary>An upload, extract, restore, share save or other write into the folder on screen finished: reload it.</summary>
    private void OnDirectoryWritten(string dirId)
    {
        // The returned task is discarded; the reload reports its own errors through Handle while
        // it is still current.
        if (dirId == CurrentDirectoryId) _ = RefreshAfterOperationAsync();
    }

    /// <summary>
    /// RecycleBinReverted can name several folders; a match reloads only the open one.
    /// </summary>
    private void OnDirectoriesWritten(IReadOnlyList<string> dirIds) { if (dirIds.Contains(CurrentDirectoryId)) OnDirectoryWritten(CurrentDirectoryId); }

    /// <summary>A rename or move made by another Files page model (this one reloads its own).</summary>
    private void OnFileRenamed(object sender, string dirId) { if (sender != this) OnDirectoryWritten(dirId); }

    /// <summary>
    /// Only the source and target folders decide the reload, not movedIds; moves made by this model
    /// are skipped because AfterMoveAsync already reloads it.
    /// </summary>
    private void OnFilesMoved(object sender, IReadOnlyList<string> dirIds, IReadOnlyList<string> movedIds) { if (sender != this) OnDirectoriesWritten(dirIds); }

    /// <summary>Raised with the directory being left, before a navigation.</summary>
    public event Action<string>? WillNavigateDirectory;
    /// <summary>Raised when another directory is opened, so the view scrolls back to the top.</summary>
    public event Action<string>? DirectoryContentChanged;

    public FilesEnvironment Environment => _env;
    public HistoryKind? HistoryKindValue => _historyKind;
    public string? SelectionAnchorId { get; set; }
    public Guid SearchScrollId { get; private set; } = Guid.NewGuid();
    /// <summary>The last reload started by a paging change (awaited by tests).</summary>
    internal Task PendingWorkForTests { get; private set; } = Task.CompletedTask;
    public string CurrentFolderName => Path.Count > 0 ? Path[^1].Name : "";
    /// <summary>
    /// Search results never take the server's remembered sort, whatever the flag says.
    /// </summary>
    public bool UseServerSortMemory => _useServerSortMemory && !IsSearchResult;
    private FileSort EffectiveSort => Sort;
    private bool EffectiveStarredOnly => StarredOnly;
    private bool IsFiltering => TypeFilter != FileTypeFilter.All || ExtFilter.Length > 0;
    private ResolvedSort CurrentResolvedSort => new(Sort, FolderPin, TimeColumn);
    /// <summary>
    /// Without a signed-in user the id is 0, so the last-directory key becomes lastDirectory_0.
    /// </summary>
    private long EffectiveUserId => _env.CurrentUserId() ?? 0;
    private string LastDirectoryKey => $"lastDirectory_{EffectiveUserId}";

    private void OnSettingChanged(object? sender, string key)
    {
        // Only the two paging keys matter here; any other setting change is ignored.
        if (key is FilesPagingSettings.ModeKey or FilesPagingSettings.SizeKey) OnPagingSettingChanged();
    }

    // ------------------------------------------------------------------ helpers

    private void Dispatch(Action action) => _dispatch(action);

    /// <summary>
    /// An epoch stays current until the next non-search ReloadAsync increments the counter;
    /// LoadMoreIfNeededAsync reads it without incrementing, so a reload started during a load-more
    /// makes that page be dropped.
    /// </summary>
    private bool StillCurrent(int epoch) => Volatile.Read(ref _reloadEpoch) == epoch;

    /// <summary>
    /// Stored in UTC because RefreshIfStaleAsync compares it with DateTime.UtcNow.
    /// </summary>
    private void MarkLoaded() => _loadedAt = DateTime.UtcNow;

    /// <summary>
    /// Order matters: cancellations stay silent, an expired session goes to the session handler, a
    /// space-guide case is shown by the environment, and only the rest reach ErrorMessage and an
    /// error toast.
    /// </summary>
    private void Handle(Exception ex)
    {
        if (ex is OperationCanceledException) return;
        if (ex is ApiException { IsSessionExpired: true }) { _env.OnSessionExpired(); return; }
        if (_env.PresentSpaceGuideIfNeeded(ex)) return;
        string message = ApiClient.UserFacingMessage(ex);
        Dispatch(() => { ErrorMessage = message; ShowToast(message, true); });
    }

    public void ShowToast(string text, bool isError = false) => Dispatch(() => Toast = new ToastMessage(text, isError));

    /// <summary>
    /// Callers run this inside Dispatch. HasMore depends on the mode: in paged mode whether a later
    /// page number exists, otherwise whether the next offset is below the total, e.g. next 100 of
    /// total 250 gives true and next 250 gives false.
    /// </summary>
    private void SetPageState(IReadOnlyList<FileItem> items, int total, int nextOffset)
    {
        Volatile.Write(ref _totalCount, total);
        Volatile.Write(ref _nextPageOffset, nextOffset);
        Items = items;
        HasMore = IsPaged ? Page < PageCount : nextOffset < total;
        ErrorMessage = null;
        // TotalCount is announced explicitly after _totalCount changes.
        OnPropertyChanged(nameof(TotalCount));
    }

    private void SetPathState(IReadOnlyList<PathNode> path)
    {
        // CurrentFolderName is read from Path, so its change is raised right after.
        Path = path;
        OnPropertyChanged(nameof(CurrentFolderName));
    }

    /// <summary>
    /// Keeps the first row for each id, existing rows first, so rows repeated across a page
    /// boundary are dropped; e.g. [a, b] merged with [b, c] gives [a, b, c].
    /// </summary>
    private static List<FileItem> MergeDistinctById(IEnumerable<FileItem> existing, IEnumerable<FileItem> more)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return existing.Concat(more).Where(item => seen.Add(item.Id)).ToList();
    }

    /// <summary>Offset of the next page: where the server says this page started, plus the rows it sent.</summary>
    private static int PageEndOffset(int rangeStart, int offset, int rawCount, int total) =>
        Math.Min(Math.Max(rangeStart, offset) + rawCount, Math.Max(total, rawCount));

    /// <summary>A listing answered for another folder means the requested one is gone.</summary>
    private static FilePage EnsureDirectoryAlive(string requestDir, FilePage page) =>
        page.DirectoryId is { } dir && dir != requestDir
            ? throw ApiException.FromCode(FileService.NotFoundCode, "目录不存在或已删除")
            : page;

    /// <summary>
    /// Returns null, keeping the local sort, when server memory is off or the server sent no
    /// recognizable order field. A missing direction means descending and a missing folder-first
    /// flag keeps the current one; e.g. a server order of create time also switches the column to
    /// Created, while non-time fields leave the column unchanged.
    /// </summary>
    private ResolvedSort? ResolveServerSort(bool useSortMemory, FilePage raw)
    {
        if (!useSortMemory || FileSortFieldExtensions.FromApiValue(raw.ServerOrder) is not { } field) return null;
        var column = field switch
        {
            FileSort.Field.CreateTime => FileTimeColumn.Created,
            FileSort.Field.OpenTime => FileTimeColumn.Opened,
            FileSort.Field.UpdateTime => FileTimeColumn.Modified,
            _ => TimeColumn,
        };
        return new ResolvedSort(new FileSort(field, raw.ServerAscending ?? false), raw.ServerFolderFirst ?? FolderPin, column);
    }

    private void ApplyResolvedSort(ResolvedSort sort)
    {
        Sort = sort.Sort;
        FolderPin = sort.FolderPin;
        TimeColumn = sort.TimeColumn;
    }

    /// <summary>
    /// Saves only sort and folder-first per user and directory, not the time column; with no
    /// signed-in user nothing is saved.
    /// </summary>
    private void RememberServerSortLocally(string directoryId, ResolvedSort sort)
    {
        if (_env.CurrentUserId() is { } uid) _env.SortMemory?.Save(uid, directoryId, sort.Sort, sort.FolderPin);
    }

    /// <summary>
    /// Restores the defaults and re-enables server memory; OpenDirectoryAsync calls this before
    /// ApplyLocalSortMemory, which may then override both. TimeColumn is left as it was.
    /// </summary>
    private void ResetSortMemoryScope()
    {
        _useServerSortMemory = true;
        Sort = new FileSort(FileSort.Field.UpdateTime, false);
        FolderPin = true;
    }

    /// <summary>
    /// A local preference beats the server's: when one exists, server sort memory is turned off for
    /// this folder's reloads.
    /// </summary>
    private void ApplyLocalSortMemory(string directoryId)
    {
        if (_env.CurrentUserId() is not { } uid || _env.SortMemory?.Preference(uid, directoryId) is not { } pref) return;
        _useServerSortMemory = false;
        Sort = pref.Sort;
        FolderPin = pref.FolderFirst;
    }

    private void PersistCurrentDirectory()
    {
        // Runs only for models built with persistDirectory, under the per-user key.
        if (_persistDirectory) _env.Settings.SetString(LastDirectoryKey, CurrentDirectoryId);
    }

    private async Task<HistoryPage> FetchHistoryAsync(int offset, CancellationToken ct, int? limit = null)
    {
        // A null limit means PageSize; the type filter is sent to the server for both history
        // listings.
        int size = limit ?? PageSize;
        var page = _historyKind == HistoryKind.Receive
            ? await _env.FileService.ListReceiveAsync(offset, size, TypeFilter, ct).ConfigureAwait(false)
            : await _env.FileService.ListHistoryAsync(offset, size, TypeFilter, ct).ConfigureAwait(false);
        // RawCount is the count of rows actually returned, not the requested size.
        return new HistoryPage(page.Items, page.TotalCount, page.Offset, page.Items.Count);
    }

    /// <summary>Looks up the total play length of folders that show it.</summary>
    private async void RefreshFolderDurationsAsync(CancellationToken ct)
    {
        // Reads Items on the calling thread; ReloadAsync calls this inside its dispatched block,
        // right after the new rows are set.
        var folders = Items.Where(item => item.IsFolder && item.ShowsPlayDuration).ToList();
        if (folders.Count == 0) return;
        var durations = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var folder in folders)
        {
            // Lookups run one after another; a folder whose lookup fails is simply left out of the
            // map.
            try { durations[folder.Id] = (await _env.FileService.FileInfoAsync(folder.Id, true, ct).ConfigureAwait(false)).PlayLong; }
            catch (Exception) { }
        }
        // The finished map replaces FolderDurations in one assignment on the UI thread.
        Dispatch(() => FolderDurations = durations);
    }

    /// <summary>Fills in the parent-folder names of search hits (shown under each row).</summary>
    private async void ScheduleHistoryParentsResolve()
    {
        // Only search rows that still lack a parent name but have a parent id; grouping by parent
        // means one path lookup per distinct folder, with the root answered as an empty name
        // without a request and the last path segment used otherwise.
        var rows = _searchItems?.Where(item => item.ParentName is null && item.ParentId.Length > 0).ToList() ?? [];
        foreach (var group in rows.GroupBy(item => item.ParentId))
        {
            string name;
            try { name = group.Key == "0" ? "" : (await _env.FileService.FolderPathNamesAsync(group.Key).ConfigureAwait(false))?.LastOrDefault() ?? ""; }
            catch (Exception) { continue; }
            foreach (var item in group) item.ParentName = name;
        }
    }

    // ------------------------------------------------------------------ loading

    public Task OpenDirectoryAsync(string directoryId, CancellationToken ct = default)
    {
        // A null or empty id throws before any state changes or events fire.
        ArgumentException.ThrowIfNullOrEmpty(directoryId);
        // Raised with the old id, before CurrentDirectoryId changes.
        WillNavigateDirectory?.Invoke(CurrentDirectoryId);
        // Leaving a search saves its state and keyword first, then cancels the running search and
        // drops its rows.
        if (IsSearchResult)
        {
            _searchReturnState = CaptureSearchState();
            SearchReturnKeyword = ActiveSearchKeyword;
            CancelSearchRequest();
            _searchItems = null;
            IsSearchResult = false;
            ActiveSearchKeyword = "";
        }
        // A label filter survives a plain folder change but is dropped when leaving a history
        // list, and the history flag becomes a pending return for ReturnToHistoryListAsync.
        ActiveLabelFilter = IsHistoryList ? null : ActiveLabelFilter;
        if (IsHistoryList) { IsHistoryList = false; HistoryReturnPending = true; }
        CurrentDirectoryId = directoryId;
        Page = 1;
        Selection = new HashSet<string>(StringComparer.Ordinal);
        SelectionAnchorId = null;
        DirectoryContentChanged?.Invoke(directoryId);
        // Defaults first, then local memory for the new folder; if no local preference exists, the
        // server's remembered sort can still apply during the reload.
        ResetSortMemoryScope();
        ApplyLocalSortMemory(directoryId);
        // Saved before the load, so a folder that then fails is still remembered; on the next
        // start a not-found answer for it falls back to the root.
        PersistCurrentDirectory();
        return ReloadAsync(ct);
    }

    /// <summary>Goes back from a folder opened out of the recent upload/receive list to that list.</summary>
    public Task ReturnToHistoryListAsync(CancellationToken ct = default)
    {
        // Page resets to 1 while CurrentDirectoryId is left as it is.
        HistoryReturnPending = false;
        IsHistoryList = true;
        Page = 1;
        return ReloadAsync(ct);
    }

    public async Task ReloadAsync(CancellationToken ct = default)
    {
        // A reload of search results reruns the search, keeping as many rows as are loaded now.
        if (IsSearchResult)
        {
            await SearchCoreAsync(ActiveSearchKeyword, ct, resetPage: false, preserveLoadedOffset: Items.Count).ConfigureAwait(false);
            return;
        }
        // Directory and sort-memory flag are captured now, so changes made while the request runs
        // do not mix into it.
        int epoch = Interlocked.Increment(ref _reloadEpoch);
        string dir = CurrentDirectoryId;
        bool sortMemory = UseServerSortMemory;
        Dispatch(() => IsLoading = true);
        try
        {
            if (IsPaged)
            {
                await ReloadPagedAsync(epoch, dir, sortMemory, ct).ConfigureAwait(false);
                return;
            }
            // Fetches from offset 0 at least a page, or every row already loaded; e.g. with 240
            // rows scrolled in it asks for 240 in one request.
            var fetched = await FetchCurrentModePageAsync(0, ct, Math.Max(PageSize, Items.Count), sortMemory).ConfigureAwait(false);
            // Checked again inside the dispatched block, because another reload can start before
            // the UI thread runs it.
            if (!StillCurrent(epoch)) return;
            var resolved = fetched.Raw is { } raw ? ResolveServerSort(sortMemory, raw) : null;
            // Merging into an empty list removes ids the server repeats within one answer.
            var items = MergeDistinctById([], fetched.Items);
            // Example: start 0, server offset 0, 100 rows, total 250 gives 100; 30 rows with a
            // reported total of 0 still gives 30, since the cap is at least the row count.
            int next = PageEndOffset(0, fetched.Offset, fetched.RawCount, fetched.Total);
            Dispatch(() =>
            {
                if (!StillCurrent(epoch)) return;
                // A server sort is applied and copied into local memory in the same step, so later
                // visits keep it.
                if (resolved is { } rs) { ApplyResolvedSort(rs); RememberServerSortLocally(dir, rs); }
                SetPageState(items, fetched.Total, next);
                SetPathState(fetched.Path ?? []);
                // Selection keeps only ids still present after the reload.
                Selection = Selection.Intersect(items.Select(i => i.Id)).ToHashSet(StringComparer.Ordinal);
                // History lists skip the folder duration lookups.
                if (!IsHistoryList) RefreshFolderDurationsAsync(ct);
            });
            MarkLoaded();
            // Cleared after the first successful load, so a later not-found error shows as an
            // error instead of falling back.
            _restoringLastDirectory = false;
        }
        catch (Exception ex) when (StillCurrent(epoch))
        {
            // A remembered folder that is gone falls back to the root instead of showing an error.
            if (_restoringLastDirectory && ex is ApiException { Code: FileService.NotFoundCode })
            {
                _restoringLastDirectory = false;
                await OpenDirectoryAsync("0", ct).ConfigureAwait(false);
                return;
            }
            // An error from a reload that is no longer current skips this catch and passes to the
            // caller.
            Handle(ex);
        }
        finally
        {
            // Only the current reload clears the spinner, so an older one finishing late cannot
            // hide a newer one's loading state.
            Dispatch(() => { if (StillCurrent(epoch)) IsLoading = false; });
        }
    }

    /// <summary>Scrolling mode: fetches the next page once the list nears its end.</summary>
    public async Task LoadMoreIfNeededAsync(CancellationToken ct = default)
    {
        // Does nothing while a load runs, in paged mode, or once the end is reached.
        if (!HasMore || IsLoading || IsPaged) return;
        // Search widens its visible window by FetchLimit without a fetch here.
        if (IsSearchResult) { ApplySearchPage(visibleCount: Items.Count + FetchLimit); return; }
        // Read without incrementing, so a full reload started meanwhile supersedes this page.
        int epoch = Volatile.Read(ref _reloadEpoch);
        Dispatch(() => IsLoading = true);
        try
        {
            var fetched = await FetchCurrentModePageAsync(Volatile.Read(ref _nextPageOffset), ct).ConfigureAwait(false);
            Dispatch(() =>
            {
                if (!StillCurrent(epoch)) return;
                // Appends to the current rows without duplicates; e.g. from offset 100, server
                // offset 100, 100 rows, total 250 gives a next offset of 200.
                SetPageState(MergeDistinctById(Items, fetched.Items), fetched.Total, PageEndOffset(_nextPageOffset, fetched.Offset, fetched.RawCount, fetched.Total));
            });
        }
        catch (Exception ex) { Handle(ex); }
        finally { Dispatch(() => IsLoading = false); }
    }

    /// <summary>
    /// Reloads when nothing is loaded yet or the last load is 30 seconds or older.
    /// </summary>
    public Task RefreshIfStaleAsync(CancellationToken ct = default) =>
        _loadedAt is { } at && DateTime.UtcNow - at < StaleAfter ? Task.CompletedTask : ReloadAsync(ct);

    public Task RefreshAfterOperationAsync(CancellationToken ct = default)
    {
        // Drops the cached listing of the open folder before reloading it.
        _env.FileListCache.Invalidate(CurrentDirectoryId);
        return ReloadAsync(ct);
    }

    public Task SelectSortFieldAsync(FileSort.Field field, CancellationToken ct = default)
    {
        _useServerSortMemory = false;
        // The same field flips direction; a new field starts ascending for Name and descending for
        // the rest, e.g. clicking Name while sorted by update time gives Name ascending, and
        // clicking again gives descending.
        Sort = new FileSort(field, field == Sort.SortField ? !Sort.Ascending : field == FileSort.Field.Name);
        // Saving the choice and turning server memory off means the next reload keeps this sort
        // instead of the server's.
        RememberServerSortLocally(CurrentDirectoryId, CurrentResolvedSort);
        // Search results are re-sorted without a fetch.
        if (IsSearchResult) { ApplySearchSort(); return Task.CompletedTask; }
        return ReloadAsync(ct);
    }

    /// <summary>
    /// Any other column maps to update time.
    /// </summary>
    private FileSort.Field TimeSortField => TimeColumn switch
    {
        FileTimeColumn.Created => FileSort.Field.CreateTime,
        FileTimeColumn.Opened => FileSort.Field.OpenTime,
        _ => FileSort.Field.UpdateTime,
    };

    /// <summary>True while the list is sorted by the field the time column shows.</summary>
    public bool IsTimeColumnSorted => Sort.SortField == TimeSortField;

    /// <summary>Flips the direction of the time sort (the arrow beside the time column title).</summary>
    public Task ToggleTimeSortDirectionAsync(CancellationToken ct = default) => SelectSortFieldAsync(TimeSortField, ct);

    /// <summary>Shows another time in the time column and sorts by it.</summary>
    public Task SelectTimeColumnAsync(FileTimeColumn column, CancellationToken ct = default)
    {
        // The column is set first so TimeSortField reads the new one; if the list is already
        // sorted by that field, its direction flips.
        TimeColumn = column;
        return SelectSortFieldAsync(TimeSortField, ct);
    }

    public Task ApplyFiltersAsync(FileTypeFilter type, string ext, CancellationToken ct = default)
    {
        TypeFilter = type;
        // Surrounding spaces and every leading dot are removed, e.g. " ..mp4 " becomes "mp4"; case
        // is left alone.
        ExtFilter = ext.Trim().TrimStart('.');
        // A search reruns with the new filters; otherwise the folder reloads.
        return IsSearchResult ? SearchCoreAsync(ActiveSearchKeyword, ct) : ReloadAsync(ct);
    }

    public Task ApplyExtFilterAsync(string ext, CancellationToken ct = default) => ApplyFiltersAsync(TypeFilter, ext, ct);

    // ------------------------------------------------------------------ selection

    public IReadOnlyList<string> SelectedIds => Selection.ToList();

    /// <summary>A plain click: only <paramref name="id"/> is selected and becomes the Shift anchor.</summary>
    public void Select(string id)
    {
        Selection = new HashSet<string>(StringComparer.Ordinal) { id };
        SelectionAnchorId = id;
    }

    public void ToggleSelect(string id)
    {
        var next = new HashSet<string>(Selection, StringComparer.Ordinal);
        // Remove returns false when the id was absent, which makes the toggle one call.
        if (!next.Remove(id)) next.Add(id);
        Selection = next;
        SelectionAnchorId = id;
    }

    /// <summary>
    /// Compares the selection count with the row count: equal clears, otherwise every visible row
    /// is selected.
    /// </summary>
    public void ToggleSelectAll() =>
        Selection = Selection.Count == Items.Count ? new HashSet<string>(StringComparer.Ordinal) : Items.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);

    public void ClearSelection()
    {
        Selection = new HashSet<string>(StringComparer.Ordinal);
        SelectionAnchorId = null;
    }

    /// <summary>
    /// Replaces the selection and leaves the Shift anchor as it was.
    /// </summary>
    public void ApplyMarqueeSelection(IReadOnlySet<string> ids) => Selection = new HashSet<string>(ids, StringComparer.Ordinal);

    public bool IsSelected(string id) => Selection.Contains(id);

    /// <summary>Selects the range from the anchor to <paramref name="id"/> in list order (Shift+click).</summary>
    public void ExtendSelection(string id)
    {
        // Falls back to a toggle when there is no anchor or either id is not listed. The anchor
        // stays put, so repeated Shift-clicks span from it; e.g. anchor at index 5 and click at 2
        // select indices 2 to 5, four rows.
        var ids = Items.Select(i => i.Id).ToList();
        int from = SelectionAnchorId is { } anchor ? ids.IndexOf(anchor) : -1, to = ids.IndexOf(id);
        if (from < 0 || to < 0) { ToggleSelect(id); return; }
        Selection = ids.Skip(Math.Min(from, to)).Take(Math.Abs(to - from) + 1).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Ids of the rows being dragged out of this list; empty when no drag runs.</summary>
    public IReadOnlyList<string> DraggingIds { get; set; } = [];

    /// <summary>A drag from a selected row carries the whole selection, otherwise just that row.</summary>
    public IReadOnlyList<string> DragIds(string id) => IsSelected(id) ? Items.Where(i => Selection.Contains(i.Id)).Select(i => i.Id).ToList() : [id];

    /// <summary>Pick codes of the dragged files, one a line, for a drop outside the app.</summary>
    public string DragPickCodeForIds(IReadOnlyList<string> ids) =>
        string.Join('\n', Items.Where(i => ids.Contains(i.Id) && !string.IsNullOrEmpty(i.PickCode)).Select(i => i.PickCode));

    /// <summary>The dragged ids as the panes and folder rows read them (<see cref="FilesInternalDragOver.Format"/>).</summary>
    public string DragDataForIds(IReadOnlyList<string> ids) => string.Join(',', ids);

    /// <summary>Rows may be dropped into the open folder only while it lists a plain directory.</summary>
    public bool CanAcceptInternalMoveDrop => !IsSearchResult && !IsHistoryList && ActiveLabelFilter is null && !StarredOnly;

    /// <summary>
    /// A folder accepts a drop of at least one id, but not when it is among the dragged ids, so a
    /// folder cannot be dropped onto itself.
    /// </summary>
    public bool AcceptsInternalMoveToFolder(FileItem folder, IReadOnlyCollection<string> ids) =>
        folder.IsFolder && ids.Count > 0 && !ids.Contains(folder.Id, StringComparer.Ordinal);

    // ------------------------------------------------------------------ operations

    private IReadOnlyList<string> IdsOf(IEnumerable<FileItem> items) => items.Select(i => i.Id).ToList();

    /// <summary>
    /// Returns true once the operation and, if requested, the reload complete; any exception goes
    /// to Handle and gives false. A null doneText shows no toast.
    /// </summary>
    private async Task<bool> RunAsync(Func<Task> operation, string? doneText, bool reload = true)
    {
        try
        {
            await operation().ConfigureAwait(false);
            if (doneText is not null) ShowToast(doneText, false);
            if (reload) await RefreshAfterOperationAsync().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            Handle(ex);
            return false;
        }
    }

    /// <summary>Creates a folder in the current directory; an empty name is refused without a request.</summary>
    public Task<bool> CreateFolderAsync(string name, CancellationToken ct = default)
    {
        // A null name counts as empty.
        string trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
        {
            ShowToast("请输入文件夹名称", true);
            return Task.FromResult(false);
        }
        return RunAsync(() => _env.FileService.CreateFolderReturningIdAsync(CurrentDirectoryId, trimmed, ct), "新建文件夹成功");
    }

    public async Task<bool> RenameAsync(FileItem item, string newName, CancellationToken ct = default)
    {
        string trimmed = (newName ?? "").Trim();
        if (trimmed.Length == 0) { ShowToast("文件名不能为空", true); return false; }
        bool ok = await RunAsync(() => _env.FileService.RenameAsync(item.Id, trimmed, ct), null).ConfigureAwait(false);
        // Other models showing the renamed item's parent reload; this one already reloaded inside
        // RunAsync.
        if (ok) _env.WriteNotifications?.NotifyFileRenamed(this, item.ParentId);
        return ok;
    }

    /// <summary>Moves the items; name clashes come back as <see cref="MoveConflictPrompt"/> for the user to resolve.</summary>
    public async Task MoveAsync(IReadOnlyList<FileItem> items, string targetId, CancellationToken ct = default)
    {
        var ids = IdsOf(items);
        // Source folders are collected before the request, so every folder the rows leave can be
        // told to reload.
        var sources = items.Select(i => i.ParentId).Distinct().ToList();
        try
        {
            // When the server reports no conflict, the move counts as done and the follow-up runs.
            var check = await _env.FileService.MoveAsync(ids, targetId, checkConflict: true, ct: ct).ConfigureAwait(false);
            if (check.HasConflict)
            {
                // The prompt keeps ids, target and sources so ResolveMoveConflictsAsync can repeat
                // the move with the user's choices.
                Dispatch(() => MoveConflictPrompt = new MoveConflictPrompt(ids, targetId, "", check, sources));
                return;
            }
            await AfterMoveAsync(ids, targetId, sources).ConfigureAwait(false);
        }
        catch (Exception ex) { Handle(ex); }
    }

    public async Task ResolveMoveConflictsAsync(MoveConflictPrompt prompt, IReadOnlyDictionary<string, MoveConflictAction> actions, CancellationToken ct = default)
    {
        try
        {
            // Sends the move again with one action per conflicting item.
            await _env.FileService.MoveAsync(prompt.Ids, prompt.TargetId, checkConflict: true, actions, ct).ConfigureAwait(false);
            // A prompt without source ids notifies only the target.
            await AfterMoveAsync(prompt.Ids, prompt.TargetId, prompt.SourceDirectoryIds ?? []).ConfigureAwait(false);
        }
        catch (Exception ex) { Handle(ex); }
    }

    /// <summary>
    /// The target's cache is dropped here and the open folder's by RefreshAfterOperationAsync;
    /// notified folders are the sources plus the target, e.g. sources [a, b] and target t give [a,
    /// b, t].
    /// </summary>
    private Task AfterMoveAsync(IReadOnlyList<string> ids, string targetId, IReadOnlyList<string> sources)
    {
        ShowToast("移动成功", false);
        _env.FileListCache.Invalidate(targetId);
        _env.WriteNotifications?.NotifyFilesMoved(this, sources.Append(targetId).ToList(), ids);
        return RefreshAfterOperationAsync();
    }

    /// <summary>Moves the dragged rows <paramref name="ids"/> into <paramref name="folder"/>.</summary>
    public Task MoveItemsToFolderAsync(FileItem folder, IReadOnlyList<string> ids, CancellationToken ct = default) =>
        MoveAsync(Items.Where(i => ids.Contains(i.Id, StringComparer.Ordinal)).ToList(), folder.Id, ct);

    /// <summary>Carries out a confirmed <see cref="PathMoveRequest"/>: the rows of this list among <paramref name="ids"/> move to the target.</summary>
    public Task PerformPathMoveAsync(IReadOnlyList<string> ids, string targetId, string targetName, IReadOnlyList<string>? sourceDirectoryIds, CancellationToken ct = default) =>
        MoveAsync(Items.Where(i => ids.Contains(i.Id, StringComparer.Ordinal)).ToList(), targetId, ct);

    /// <summary>Asks the view to confirm moving <paramref name="ids"/> to a folder dropped on (crumb or list).</summary>
    public void RequestMoveToPath(IReadOnlyList<string> ids, string targetId, string targetName, IReadOnlyList<string>? sourceDirectoryIds = null) =>
        PendingPathMove = new PathMoveRequest(ids, targetId, targetName, sourceDirectoryIds);

    /// <summary>Creates a blank online document in the open folder; null when the server refused.</summary>
    public async Task<(string Id, string PickCode, string Ext, string Name)?> CreateDocumentAsync(BlankDocType type, CancellationToken ct = default)
    {
        // Any type other than Excel or Ppt gets the Word name.
        string name = type switch { BlankDocType.Excel => "新建Excel表格", BlankDocType.Ppt => "新建PPT演示", _ => "新建Word文档" };
        try
        {
            var (id, pickCode, fileName) = await _env.FileService.CreateBlankDocAsync(CurrentDirectoryId, name, type, ct).ConfigureAwait(false);
            await RefreshAfterOperationAsync(ct).ConfigureAwait(false);
            // The extension comes from the name the server returns, without the dot; e.g.
            // report.xlsx gives xlsx.
            return (id, pickCode, System.IO.Path.GetExtension(fileName).TrimStart('.'), fileName);
        }
        catch (Exception ex) { Handle(ex); return null; }
    }

    public Task<bool> CopyAsync(IReadOnlyList<FileItem> items, string targetId, CancellationToken ct = default) =>
        RunAsync(() => _env.FileService.CopyAsync(IdsOf(items), targetId, ct), "复制成功");

    /// <summary>Deletes to the recycle bin. A server warning asks first (<see cref="PendingShareDelete"/>);
    /// a warning about hidden files alone is confirmed at once.</summary>
    public async Task<bool> DeleteAsync(IReadOnlyList<FileItem> targets, bool confirmed = false, CancellationToken ct = default)
    {
        try
        {
            await _env.FileService.DeleteAsync(IdsOf(targets), CurrentDirectoryId, confirmed, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!confirmed && FileService.IsDeleteWarning(ex))
        {
            // Only the first, unconfirmed attempt reaches this catch, so the confirmed retry for a
            // hidden-files warning cannot loop; other warnings wait in PendingShareDelete for the
            // user.
            if (FileService.IsHiddenFileDeleteWarning(ex)) return await DeleteAsync(targets, true, ct).ConfigureAwait(false);
            Dispatch(() => PendingShareDelete = new ShareDeleteWarning(targets, ex.Message));
            return false;
        }
        catch (Exception ex)
        {
            Handle(ex);
            return false;
        }
        // Reached only after a successful delete.
        ShowToast("已删除到回收站", false);
        await RefreshAfterOperationAsync(ct).ConfigureAwait(false);
        return true;
    }

    public Task<bool> SetStarAsync(IReadOnlyList<FileItem> items, bool starred, CancellationToken ct = default) =>
        RunAsync(() => _env.FileService.SetStarAsync(IdsOf(items), starred, ct), starred ? "已星标" : "已取消星标");

    public Task<bool> SetTopAsync(IReadOnlyList<FileItem> items, bool top, CancellationToken ct = default) =>
        RunAsync(() => _env.FileService.SetTopAsync(IdsOf(items), top, ct), top ? "已置顶" : "已取消置顶");

    public Task<bool> SetHiddenAsync(IReadOnlyList<FileItem> items, bool hidden, CancellationToken ct = default) =>
        RunAsync(() => _env.FileService.SetHiddenAsync(IdsOf(items), hidden, ct), hidden ? "已隐藏" : "已取消隐藏");

    public Task<bool> SetScoreAsync(FileItem item, int score, CancellationToken ct = default) =>
        RunAsync(() => _env.FileService.SetScoreAsync([item.Id], score, ct), null);

    public Task<bool> SetShowPlayDurationAsync(FileItem item, bool show, CancellationToken ct = default) =>
        RunAsync(() => _env.FileService.SetShowPlayDurationAsync([item.Id], show, ct), null);

    public Task<bool> SetCoverAsync(FileItem folder, string imageFileId, CancellationToken ct = default) =>
        RunAsync(() => _env.FileService.SetCoverAsync(folder.Id, imageFileId, ct), "封面设置成功");

    public Task<bool> SetCoverDisplayAsync(IReadOnlyList<FileItem> items, bool show, CancellationToken ct = default) =>
        RunAsync(() => _env.FileService.SwitchCoverDisplayAsync(IdsOf(items), show, ct), null);

    /// <summary>Asks the view for the depth choice of a tree export saved into the open folder.</summary>
    public void RequestDirectoryTreeExport(IReadOnlyList<FileItem> items) =>
        PendingTreeExport = new TreeExportRequest(items, CurrentDirectoryId, Path.Count > 0 ? CurrentFolderName : "根目录");

    /// <summary>Starts the export, polls until the txt file exists, reads its text, and publishes the
    /// outcome (<see cref="TreeExportOutcome"/>).</summary>
    public async Task<TreeExportResult> ExportDirectoryTreeAsync(TreeExportRequest request, bool limited, int depth = 25, CancellationToken ct = default)
    {
        TreeExportResult result;
        try
        {
            // The destination is the request's directory id with a U_1_ prefix; depth is sent only
            // for a limited export and null otherwise.
            string exportId = await _env.FileService.ExportDirTreeAsync(IdsOf(request.Items), $"U_1_{request.DirectoryId}", limited ? depth : null, ct).ConfigureAwait(false);
            DirTreeExport? file = null;
            // At most 30 polls with a one-second wait before each poll after the first, so about
            // 29 seconds of waiting before the timeout.
            for (int i = 0; i < 30 && file is null; i++)
            {
                if (i > 0) await _env.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
                file = await _env.FileService.GetExportDirStatusAsync(exportId, ct).ConfigureAwait(false);
            }
            if (file is null) throw new TimeoutException("导出超时，请稍后在目标文件夹查看");
            // Without a text fetcher the result carries empty text.
            string text = _env.FetchTextFile is { } fetch ? await fetch(file.PickCode, ct).ConfigureAwait(false) : "";
            result = new TreeExportResult(file, null, text, request.DestinationName);
            // Reloads so the new export file appears in the list.
            await RefreshAfterOperationAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Handle(ex);
            // The error is shown through Handle and also kept in the result for the caller.
            result = new TreeExportResult(null, ApiClient.UserFacingMessage(ex));
        }
        // Published on success and on failure alike.
        Dispatch(() => TreeExportOutcome = result);
        return result;
    }

    public async Task<bool> VerifyAndEnterHiddenModeAsync(string password, CancellationToken ct = default)
    {
        bool ok;
        // Cleared on each attempt and set only from an ApiException, so other failures leave it
        // null.
        LastVerifyError = null;
        try { ok = await _env.FileService.VerifyHiddenModeAsync(password, ct).ConfigureAwait(false); }
        catch (Exception ex) { LastVerifyError = ex is ApiException api ? api.LocalizedMessage : null; Handle(ex); return false; }
        // A false answer without an exception means the password was refused.
        if (!ok) { ShowToast("安全密钥错误", true); return false; }
        Dispatch(() => HiddenModeOn = true);
        await RefreshAfterOperationAsync(ct).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> ExitHiddenModeAsync(CancellationToken ct = default)
    {
        bool ok = await RunAsync(() => _env.FileService.ExitHiddenModeAsync(ct), null).ConfigureAwait(false);
        if (ok) Dispatch(() => HiddenModeOn = false);
        return ok;
    }

    /// <summary>The server's reason for the last refused safe password, shown by the verify sheet.</summary>
    public string? LastVerifyError { get; private set; }

    /// <summary>Moves the chosen duplicates to the recycle bin; throws so the duplicates view can restore its state.</summary>
    public async Task DeleteDuplicateFilesAsync(IReadOnlyList<DuplicateFile> targets, CancellationToken ct = default)
    {
        // Confirmed is passed as true with no directory id, and exceptions reach the caller
        // instead of Handle.
        await _env.FileService.DeleteAsync(targets.Select(f => f.Id).ToList(), null, true, ct).ConfigureAwait(false);
        await RefreshAfterOperationAsync(ct).ConfigureAwait(false);
    }

    public Task<bool> DeleteHistoryRecordsAsync(IReadOnlyList<FileItem> items, CancellationToken ct = default) =>
        RunAsync(() => _env.FileService.DeleteHistoryAsync(items.Select(i => i.HistoryId ?? i.Id).ToList(), _historyKind == HistoryKind.Receive, ct), null);

    public Task<bool> ClearHistoryAsync(bool deleteSources, CancellationToken ct = default) =>
        RunAsync(() => _env.FileService.ClearHistoryAsync(_historyKind == HistoryKind.Receive, deleteSources, ct), null);

    public async Task<FileProperties?> LoadPropertiesAsync(FileItem item, CancellationToken ct = default)
    {
        try { return await _env.FileService.FileInfoAsync(item.Id, item.IsFolder, ct).ConfigureAwait(false); }
        catch (Exception ex) { Handle(ex); return null; }
    }

    /// <summary>Duplicate lookup is offered on drive files, not on upload/receive history records.</summary>
    public bool AllowsDuplicateLookup => !IsHistoryList;

    /// <summary>Total play length (seconds) of a folder's videos; null when it cannot be had.</summary>
    public async Task<int?> FolderDurationAsync(string folderId, CancellationToken ct = default)
    {
        // Any failure, cancellation included, gives null without a toast.
        try { return (await _env.FileService.FileInfoAsync(folderId, true, ct).ConfigureAwait(false)).PlayLong; }
        catch (Exception) { return null; }
    }

    public async Task<IReadOnlyList<DuplicateFile>> LoadDuplicateFilesAsync(FileItem item, CancellationToken ct = default)
    {
        // On failure the error is shown and an empty list returned.
        try { return await _env.FileService.DuplicatesAsync(item.Id, ct).ConfigureAwait(false); }
        catch (Exception ex) { Handle(ex); return []; }
    }

    // ------------------------------------------------------------------ labels (ILabelDialogHost)

    public async Task LoadLabelsAsync()
    {
        try
        {
            var labels = await _env.FileService.LabelListAsync(force: true).ConfigureAwait(false);
            // AllLabels is replaced on the UI thread.
            Dispatch(() => AllLabels = labels);
        }
        catch (Exception ex) { Handle(ex); }
    }

    public Task AddLabelsAsync(IReadOnlyList<string> labelIds, IReadOnlyList<FileItem> targets) =>
        RunAsync(() => _env.FileService.SetFileLabelsAsync(IdsOf(targets), labelIds, FileLabelAction.Add), null);

    public Task<bool> RemoveLabelAsync(string labelId, FileItem item) =>
        RunAsync(() => _env.FileService.SetFileLabelsAsync([item.Id], [labelId], FileLabelAction.Remove), null);

    public async Task<string> CreateLabelAndAssignAsync(string name, string color, IReadOnlyList<FileItem> targets)
    {
        try
        {
            // Steps run in order: create, set color only when one is given, assign when there are
            // targets, then reload the labels; a failure in create, color or reload returns an
            // empty id and leaves earlier steps in place, while an assign failure is handled
            // inside RunAsync.
            string id = await _env.FileService.CreateLabelAsync(name).ConfigureAwait(false);
            if (color.Length > 0) await _env.FileService.EditLabelAsync(id, null, color).ConfigureAwait(false);
            if (targets.Count > 0) await AddLabelsAsync([id], targets).ConfigureAwait(false);
            await LoadLabelsAsync().ConfigureAwait(false);
            return id;
        }
        catch (Exception ex)
        {
            Handle(ex);
            return "";
        }
    }

    public void Dispose()
    {
        // Unhooks the same handlers the constructor attached and cancels any running search.
        _env.Settings.SettingChanged -= OnSettingChanged;
        if (_env.Events is { } events) { events.UploadDirectorySettled -= OnDirectoryWritten; events.ExtractTaskCompleted -= OnDirectoryWritten; events.ShareReceiveCompleted -= OnDirectoryWritten; events.FileDeleted -= OnDirectoryWritten;
            events.VideoProgressReported -= OnDirectoryWritten; events.FamilyShareDirectoryChanged -= OnDirectoryWritten; events.RecycleBinReverted -= OnDirectoriesWritten; events.FileRenamed -= OnFileRenamed; events.FilesMoved -= OnFilesMoved; events.FilesViewModeChanged -= OnFilesViewModeChanged; }
        CancelSearchRequest();
    }
}
