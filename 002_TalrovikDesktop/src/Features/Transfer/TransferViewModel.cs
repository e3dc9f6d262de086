/*
 * Turns the download and upload engines' task snapshots into TransferItem rows: one per standalone
 * task and one per folder group. It exposes the list for the current tab plus the badge count and
 * total speeds. Engine Changed events, which can arrive from worker threads, are collapsed into
 * one queued Refresh on the dispatcher. Refresh rebuilds and sorts both lists and recounts active
 * rows. Commands map a row to engine task ids, every member for a folder, and for folder downloads
 * they also call the folder orchestrator.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Talrovik.Desktop.Localization;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Upload;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// The transfer page: download and upload lists (a folder is one row), their badge count, and
/// pause / resume / retry / cancel / clear. Rows are rebuilt from the engines' snapshots on each change.
/// </summary>
public sealed partial class TransferViewModel : ObservableObject, IDisposable
{
    private readonly IDownloadEngineFacade _downloads;
    private readonly IUploadEngineFacade _uploads;
    /// <summary>
    /// Runs a queued refresh on the UI side. It is injected so a caller can supply its own
    /// scheduling.
    /// </summary>
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Given pick codes, returns a map of pick codes to names. It is optional; without it, name
    /// resolution is skipped.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyDictionary<string, string>>>? _lookupNames;
    private readonly ITransferFolderOrchestrator? _folders;
    /// <summary>
    /// 1 while a refresh is queued and not yet started, 0 otherwise. It is shared between engine
    /// threads and the dispatcher.
    /// </summary>
    private int _refreshQueued;

    /// <summary>
    /// Switching tabs also raises Items, so the bound list swaps without a rebuild.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Items))]
    private TransferKind _kind = TransferKind.Download;

    [ObservableProperty]
    private IReadOnlyList<TransferItem> _downloadItems = [];

    [ObservableProperty]
    private IReadOnlyList<TransferItem> _uploadItems = [];

    /// <summary>
    /// Active-group rows across both lists, counting a folder as one.
    /// </summary>
    [ObservableProperty]
    private int _activeTotal;

    [ObservableProperty]
    private long _downloadSpeed;

    [ObservableProperty]
    private long _uploadSpeed;

    /// <summary>
    /// Starts with newest first by added time.
    /// </summary>
    [ObservableProperty]
    private TransferSortDescriptor _sort = new(TransferSortKey.AddedAt, true);

    /// <param name="lookupNames">Pick codes to file names, for folder members queued before their names were known.</param>
    /// <param name="folders">The folder listing behind folder downloads, suspended, resumed and cancelled with their rows.</param>
    public TransferViewModel(IDownloadEngineFacade downloads, IUploadEngineFacade uploads, Action<Action>? dispatch = null,
        Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyDictionary<string, string>>>? lookupNames = null,
        ITransferFolderOrchestrator? folders = null)
    {
        _downloads = downloads ?? throw new ArgumentNullException(nameof(downloads));
        _uploads = uploads ?? throw new ArgumentNullException(nameof(uploads));
        // By default, work is posted to the Avalonia UI thread.
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _lookupNames = lookupNames;
        _folders = folders;
        // Subscribes before the first Refresh, so no change between the two is missed.
        _downloads.Changed += QueueRefresh;
        _uploads.Changed += QueueRefresh;
        Refresh();
    }

    public IReadOnlyList<TransferItem> Items => Kind == TransferKind.Download ? DownloadItems : UploadItems;

    /// <summary>Engine events come in bursts from worker threads: one rebuild per dispatch.</summary>
    private void QueueRefresh()
    {
        // Exchange returns the old value. If it was already 1, a refresh is pending and this event
        // is absorbed, so a burst of 50 events gives one rebuild.
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 1) return;
        _dispatch(() =>
        {
            // The flag is cleared before rebuilding, so an event that arrives during Refresh
            // queues another pass instead of being lost.
            Volatile.Write(ref _refreshQueued, 0);
            Refresh();
        });
    }

    public void Refresh()
    {
        DownloadItems = BuildDownloads();
        UploadItems = BuildUploads();
        // Items depends on both lists but is not raised by their setters, so it is raised here by
        // hand.
        OnPropertyChanged(nameof(Items));
        DownloadSpeed = _downloads.TotalSpeed;
        UploadSpeed = _uploads.TotalSpeed;
        // Counts only rows grouped as Active, so paused and waiting rows count but failed and
        // completed ones do not.
        ActiveTotal = DownloadItems.Concat(UploadItems).Count(i => i.Group == TransferGroup.Active);
    }

    [RelayCommand]
    private void ShowDownloads() => Kind = TransferKind.Download;

    [RelayCommand]
    private void ShowUploads() => Kind = TransferKind.Upload;

    /// <summary>The current key again turns the direction; a new key starts A→Z for names, largest or newest first otherwise.</summary>
    [RelayCommand]
    private void SortBy(TransferSortKey key) => Sort = new(key, key == Sort.Key ? !Sort.Descending : key != TransferSortKey.FileName);

    /// <summary>
    /// Any change to Sort rebuilds both lists at once. For example, from AddedAt descending,
    /// SortBy(AddedAt) gives ascending, SortBy(FileName) gives ascending, and SortBy(TotalBytes)
    /// gives descending.
    /// </summary>
    partial void OnSortChanged(TransferSortDescriptor value) => Refresh();

    [RelayCommand]
    private void Pause(TransferItem item) => Act(item, _downloads.Pause, _uploads.Pause, _folders!.SuspendFolderEnumeration);

    /// <summary>Resumes a paused row, or retries a failed one.</summary>
    [RelayCommand]
    private void Resume(TransferItem item) => Act(item, _downloads.Resume, _uploads.Resume, _folders!.ResumeFolderEnumeration);

    [RelayCommand]
    private void Cancel(TransferItem item) => Act(item, _downloads.Cancel, _uploads.Cancel, _folders!.CancelFolderEnumeration);

    [RelayCommand]
    private void PauseAll()
    {
        // Bulk pause covers only the visible tab's engine. TransferBulkActions also receives the
        // folder orchestrator.
        if (Kind == TransferKind.Upload) TransferBulkActions.PauseAllUploads(_uploads, _folders!);
        else TransferBulkActions.PauseAllDownloads(_downloads, _folders!);
    }

    [RelayCommand]
    private void ResumeAll()
    {
        if (Kind == TransferKind.Upload) TransferBulkActions.ResumeAllUploads(_uploads, _folders!);
        else TransferBulkActions.ResumeAllDownloads(_downloads, _folders!);
    }

    [RelayCommand]
    private void RetryFailed()
    {
        // Collects every failed task in the tab's engine, folder members included, and retries
        // them in one Resume call.
        if (Kind == TransferKind.Upload) _uploads.Resume(_uploads.Tasks.Where(t => t.TaskStatus == UploadTaskState.Status.Failed).Select(t => t.Id).ToList());
        else _downloads.Resume(_downloads.Tasks.Where(t => t.TaskStatus == DownloadTaskState.Status.Failed).Select(t => t.Id).ToList());
    }

    [RelayCommand]
    private void ClearCompleted()
    {
        // Clears completed tasks in the visible tab's engine only.
        if (Kind == TransferKind.Upload) _uploads.ClearCompleted();
        else _downloads.ClearCompleted();
    }

    /// <summary>A row's engine ids: the task itself, or every member of a folder row (whose listing is acted on first).</summary>
    private void Act(TransferItem item, Action<IReadOnlyList<string>> download, Action<IReadOnlyList<string>> upload, Action<string> folderListing)
    {
        // Only download folders have a listing to act on. Upload folders go straight to their
        // member tasks.
        if (item is { Kind: TransferKind.Download, IsFolder: true }) folderListing(item.Id);
        // A folder row's id is a GroupId, so its ids are every engine task carrying that GroupId.
        if (item.Kind == TransferKind.Download)
            download(item.IsFolder ? _downloads.Tasks.Where(t => t.GroupId == item.Id).Select(t => t.Id).ToList() : [item.Id]);
        else
            upload(item.IsFolder ? _uploads.Tasks.Where(t => t.GroupId == item.Id).Select(t => t.Id).ToList() : [item.Id]);
    }

    /// <summary>
    /// Looks in the last built lists, so it returns null once the row is gone, for example after
    /// clearing.
    /// </summary>
    public TransferItem? DetailItem(string id, TransferKind kind) =>
        (kind == TransferKind.Download ? DownloadItems : UploadItems).FirstOrDefault(i => i.Id == id);

    /// <summary>A folder row's members as blocks (the first <paramref name="limit"/>).</summary>
    public IReadOnlyList<TransferBlock> DetailBlocks(string id, TransferKind kind, int limit)
    {
        // For downloads, folder placeholder tasks are skipped. Take comes before Select, so block
        // ids are positions 0 to limit-1 among the kept members.
        if (kind == TransferKind.Download)
        {
            var speeds = _downloads.Speeds;
            return _downloads.Tasks.Where(t => t.GroupId == id && !t.IsFolderPlaceholder).Take(limit).Select((t, i) => new TransferBlock
            {
                Id = i, Label = t.RelativePath ?? t.FileName, Speed = speeds.GetValueOrDefault(t.Id), Received = t.ReceivedBytes,
                Total = t.TotalBytes, State = BlockState(t.TaskStatus == DownloadTaskState.Status.Completed, t.TaskStatus == DownloadTaskState.Status.Running, t.TaskStatus == DownloadTaskState.Status.Failed),
            }).ToList();
        }
        // For uploads, Hashing counts as running, matching how upload rows are labelled.
        var upSpeeds = _uploads.Speeds;
        return _uploads.Tasks.Where(t => t.GroupId == id).Take(limit).Select((t, i) => new TransferBlock
        {
            Id = i, Label = t.RelativePath ?? t.FileName, Speed = upSpeeds.GetValueOrDefault(t.Id), Received = t.SentBytes, Total = t.TotalBytes,
            State = BlockState(t.TaskStatus == UploadTaskState.Status.Completed, t.TaskStatus is UploadTaskState.Status.Running or UploadTaskState.Status.Hashing, t.TaskStatus == UploadTaskState.Status.Failed),
        }).ToList();
    }

    /// <summary>Folder members queued under a stand-in name get their server names.</summary>
    public async Task ResolveFolderMemberNamesAsync(string groupId, CancellationToken ct)
    {
        // Without a lookup function, members keep their current names.
        if (_lookupNames is null) return;
        // Only members flagged for resolution that also carry a pick code are looked up.
        var codes = _downloads.Tasks.Where(t => t.GroupId == groupId && t.NeedsNameResolution && t.PickCode is not null)
            .Select(t => t.PickCode!).ToList();
        // With nothing to resolve, the lookup is not called.
        if (codes.Count == 0) return;
        var names = await _lookupNames(codes, ct).ConfigureAwait(false);
        // A cancellation that comes after the lookup returns still stops the names from being
        // applied.
        ct.ThrowIfCancellationRequested();
        _downloads.ResolveNames(names);
    }

    /// <summary>
    /// Precedence is done, then failed, then running, then waiting. A completed segment of a failed
    /// task still shows Completed.
    /// </summary>
    private static TransferBlockState BlockState(bool done, bool running, bool failed) =>
        done ? TransferBlockState.Completed : failed ? TransferBlockState.Failed : running ? TransferBlockState.Running : TransferBlockState.Waiting;

    /// <summary>
    /// Standalone tasks, those with no GroupId, become one row each, and then every group in
    /// GroupStats adds one folder row.
    /// </summary>
    private IReadOnlyList<TransferItem> BuildDownloads()
    {
        var tasks = _downloads.Tasks;
        var speeds = _downloads.Speeds;
        var groupSpeeds = _downloads.GroupSpeeds;
        // A function giving each task's segment indices now downloading. Blocks whose index is in
        // it show as Running.
        var active = _downloads.GetActiveSegmentIndices;
        var rows = new List<TransferItem>();
        foreach (var t in tasks.Where(t => t.GroupId is null))
        {
            var status = t.TaskStatus;
            var running = active(t.Id);
            rows.Add(new TransferItem
            {
                Id = t.Id, FileName = t.FileName, AddedAt = t.AddedAt, TotalBytes = t.TotalBytes, DoneBytes = t.ReceivedBytes,
                Speed = speeds.GetValueOrDefault(t.Id), Group = GroupOf(status == DownloadTaskState.Status.Completed, status == DownloadTaskState.Status.Failed),
                StatusLabel = Label(status.ToString()), IsPaused = status == DownloadTaskState.Status.Paused,
                IsRunning = status == DownloadTaskState.Status.Running, ErrorMessage = t.ErrorMessage,
                RevealPath = status == DownloadTaskState.Status.Completed ? t.DestinationPath : null, Kind = TransferKind.Download,
                Blocks = t.Segments.Select(s => new TransferBlock
                {
                    Id = s.Index, Label = $"#{s.Index + 1}", Speed = 0, Received = s.Received, Total = s.Length, IsDownloadBlock = true,
                    State = BlockState(s.IsComplete, running.Contains(s.Index), status == DownloadTaskState.Status.Failed),
                }).ToList(),
                Directory = Path.GetDirectoryName(t.DestinationPath) ?? "", IsFolder = false, FileCount = 1,
                IsPreparing = status == DownloadTaskState.Status.Preparing,
            });
        }
        // A group with any active member is Running if any member runs, otherwise Preparing, then
        // Waiting, then Paused. Without active members it is Failed if any member failed, else
        // Completed.
        foreach (var (groupId, g) in _downloads.GroupStats)
        {
            var status = g.HasActiveish ? (g.RunningCount > 0 ? "Running" : g.PreparingCount > 0 ? "Preparing" : g.WaitingCount > 0 ? "Waiting" : "Paused")
                : g.FailedCount > 0 ? "Failed" : "Completed";
            // The folder is the placeholder's destination when there is one; otherwise it is
            // derived from the first real member's path and depth.
            var folder = g.PlaceholderDest ?? FolderOf(g.FirstRealDest, g.FirstRealRelDepth);
            rows.Add(new TransferItem
            {
                Id = groupId, FileName = g.GroupName ?? groupId, AddedAt = g.MinAddedAll ?? DateTime.MinValue, TotalBytes = g.TotalBytes,
                DoneBytes = g.DoneBytes, Speed = groupSpeeds.GetValueOrDefault(groupId), Group = GroupOf(status == "Completed", status == "Failed"),
                StatusLabel = Label(status), IsPaused = status == "Paused", IsRunning = status == "Running",
                ErrorMessage = g.MemberError ?? g.PlaceholderError, RevealPath = status == "Completed" ? folder : null, Kind = TransferKind.Download,
                Blocks = [], Directory = Path.GetDirectoryName(folder ?? "") ?? "", IsFolder = true, FileCount = g.RealCount,
                IsPreparing = g.PreparingCount > 0,
            });
        }
        // Both lists are sorted the same way by the current Sort.
        return Sorted(rows);
    }

    /// <summary>
    /// Builds rows the same way as downloads, from SentBytes and source paths. The cloud directory
    /// is the result id when present, otherwise the target.
    /// </summary>
    private IReadOnlyList<TransferItem> BuildUploads()
    {
        var speeds = _uploads.Speeds;
        var rows = new List<TransferItem>();
        var tasks = _uploads.Tasks;
        foreach (var t in tasks.Where(t => t.GroupId is null))
        {
            var status = t.TaskStatus;
            rows.Add(new TransferItem
            {
                Id = t.Id, FileName = t.FileName, AddedAt = t.AddedAt, TotalBytes = t.TotalBytes, DoneBytes = t.SentBytes,
                Speed = speeds.GetValueOrDefault(t.Id), Group = GroupOf(status == UploadTaskState.Status.Completed, status == UploadTaskState.Status.Failed),
                StatusLabel = Label(status.ToString()), IsPaused = status == UploadTaskState.Status.Paused,
                IsRunning = status is UploadTaskState.Status.Running or UploadTaskState.Status.Hashing, ErrorMessage = t.ErrorMessage,
                RevealPath = t.SourcePath, CloudDirectoryId = t.ResultCid ?? t.TargetDirectoryId, Kind = TransferKind.Upload, Blocks = [],
                Directory = Path.GetDirectoryName(t.SourcePath) ?? "", IsFolder = false, FileCount = 1,
                IsPreparing = status == UploadTaskState.Status.Preparing,
            });
        }
        foreach (var (groupId, g) in _uploads.GroupStats)
        {
            // A group's speed is the sum of its members' per-task speeds.
            var members = tasks.Where(t => t.GroupId == groupId).ToList();
            // Unlike downloads, Preparing is checked first. While in progress the row is Running
            // if any member runs or hashes, else Waiting. After that come Paused, Failed, then
            // Completed.
            var status = g.PreparingCount > 0 ? "Preparing" : g.InProgress ? (g.RunningCount + g.HashingCount > 0 ? "Running" : "Waiting")
                : g.PausedCount > 0 ? "Paused" : g.FailedCount > 0 ? "Failed" : "Completed";
            rows.Add(new TransferItem
            {
                Id = groupId, FileName = g.GroupName ?? groupId, AddedAt = g.MinAdded ?? DateTime.MinValue, TotalBytes = g.TotalBytes,
                DoneBytes = g.DoneBytes, Speed = members.Sum(m => speeds.GetValueOrDefault(m.Id)),
                Group = GroupOf(status == "Completed", status == "Failed"), StatusLabel = Label(status), IsPaused = status == "Paused",
                IsRunning = status == "Running", ErrorMessage = g.MemberError, RevealPath = FolderOf(g.FirstSourcePath, g.FirstRelDepth),
                CloudDirectoryId = g.RootTargetDirectoryId, Kind = TransferKind.Upload, Blocks = [],
                Directory = Path.GetDirectoryName(FolderOf(g.FirstSourcePath, g.FirstRelDepth) ?? "") ?? "", IsFolder = true,
                FileCount = g.MemberCount, IsPreparing = g.PreparingCount > 0,
            });
        }
        return Sorted(rows);
    }

    /// <summary>
    /// OrderBy is stable, so rows with equal keys keep build order, with standalone tasks ahead of
    /// folders.
    /// </summary>
    private List<TransferItem> Sorted(List<TransferItem> rows)
    {
        Func<TransferItem, IComparable> key = Sort.Key switch
        {
            TransferSortKey.FileName => r => r.FileName,
            TransferSortKey.StatusLabel => r => r.StatusLabel,
            TransferSortKey.TotalBytes => r => r.TotalBytes,
            _ => r => r.AddedAt,
        };
        return (Sort.Descending ? rows.OrderByDescending(key) : rows.OrderBy(key)).ToList();
    }

    /// <summary>The group's folder: the first member's path with its relative depth taken off.</summary>
    private static string? FolderOf(string? memberPath, int depth)
    {
        var path = memberPath;
        // Strips one directory per level of depth. For example, "/d/A/b/c.txt" with depth 2 gives
        // "/d/A". A null path stops early and stays null.
        for (var i = 0; i < depth && path is not null; i++) path = Path.GetDirectoryName(path);
        return path;
    }

    /// <summary>
    /// Completed wins if both are true; anything neither completed nor failed is Active.
    /// </summary>
    private static TransferGroup GroupOf(bool completed, bool failed) =>
        completed ? TransferGroup.Completed : failed ? TransferGroup.Failed : TransferGroup.Active;

    /// <summary>
    /// Any status not listed, including Completed, gets the last label.
    /// </summary>
    private static string Label(string status) => status switch
    {
        "Running" => L.T("传输中"),
        "Hashing" => L.T("计算中"),
        "Waiting" => L.T("等待中"),
        "Preparing" => L.T("准备中"),
        "Paused" => L.T("已暂停"),
        "Failed" => L.T("失败"),
        _ => L.T("已完成"),
    };

    /// <summary>
    /// Unhooks both engines. A refresh already posted to the dispatcher can still run once.
    /// </summary>
    public void Dispose()
    {
        _downloads.Changed -= QueueRefresh;
        _uploads.Changed -= QueueRefresh;
    }
}
