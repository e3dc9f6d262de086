/*
 * Keeps a saved queue of upload tasks and runs a few of them at a time. The Enqueue methods build
 * task records, put them at the front of the list, save them and call Pump. Pump starts the oldest
 * Waiting tasks until MaxConcurrent are running. Each RunAsync either hashes and inits the file or
 * picks up a stored multipart upload, sends the bytes through UploadService, and then records the
 * end state under _sync. Every change to a task goes through Update, which keeps group stats,
 * batch progress, live byte counts and the SQLite store in step and raises PropertyChanged for
 * Tasks. A one-second timer works out per-task speeds, and ThrottleAsync shares one byte allowance
 * among all sends.
 */
using System.ComponentModel;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Storage;
using Zalbelor.Net.Transfer;

namespace Zalbelor.Net.Upload;

/// <summary>
/// Upload queue: hashes, inits and sends files through <see cref="UploadService"/>, a few at a time,
/// with pause/resume (multipart uploads continue from their last part) and state kept across restarts.
/// Its public surface mirrors <see cref="DownloadEngine"/>'s.
/// </summary>
public sealed class UploadEngine : IDisposable, INotifyPropertyChanged
{
    /// <summary>
    /// A single cached instance; every change in this class is reported as a change of Tasks.
    /// </summary>
    private static readonly PropertyChangedEventArgs TasksChangedArgs = new(nameof(Tasks));
    /// <summary>
    /// Guards every mutable field below. The callbacks (OnCompleted, OnFailed, OnGroupFinished,
    /// OnDirectorySettled) are invoked while it is held. C# locks are reentrant, so calls such as
    /// PauseAll into Pause and Pump into RunAsync can take it again on the same thread.
    /// </summary>
    private readonly object _sync = new();
    private readonly UploadService _service;
    private readonly Func<DateTime> _clock;
    private SqliteRecordStore<UploadTaskState> _store;
    private List<UploadTaskState> _tasks;
    /// <summary>
    /// Maps task id to the token source of its current run. Its count is what Pump holds to
    /// MaxConcurrent, and the identity of an entry tells RunAsync whether its run is still the
    /// current one (IsCurrent).
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _running = new();
    /// <summary>
    /// Byte counts reported by sends in progress. They are kept outside the stored records, so a
    /// progress tick neither rewrites a task nor saves the store. Update drops an entry once its
    /// task leaves Running.
    /// </summary>
    private readonly Dictionary<string, long> _liveSent = new();
    /// <summary>
    /// The time and byte count of the previous speed sample for each running task; SampleSpeeds
    /// divides the difference by the elapsed time.
    /// </summary>
    private readonly Dictionary<string, (DateTime At, long Sent)> _speedMarks = new();
    private Dictionary<string, long> _speeds = new();
    private Dictionary<string, UploadGroupStats> _groupStats = new();
    /// <summary>
    /// A group reports completion only after it is sealed, which means no more members will join.
    /// </summary>
    private readonly HashSet<string> _sealedGroups = new();
    /// <summary>
    /// Groups already reported, so that OnGroupFinished fires once per group.
    /// </summary>
    private readonly HashSet<string> _notifiedGroups = new();
    /// <summary>
    /// Tasks that failed because the network dropped; ResumeNetworkInterrupted restarts exactly
    /// these.
    /// </summary>
    private readonly HashSet<string> _networkInterruptedIds = new();
    private readonly TransferBatchAggregator _batch = new();
    private readonly Timer _speedTimer;
    private int _maxConcurrent = 3;
    /// <summary>
    /// Limiter totals: _rateTaken is the sum of bytes all reads have asked for, and _rateAllowed is
    /// the sum the limit has released so far. They only grow.
    /// </summary>
    private double _rateTaken;
    private double _rateAllowed;
    private DateTime _rateLastRefill;
    /// <summary>
    /// Set by PrepareForTerminationAsync. It stops Pump from starting work and Persist from
    /// overwriting the final snapshot.
    /// </summary>
    private bool _terminating;
    private bool _disposed;

    public UploadEngine(UploadService service, string stateDirectory, Func<DateTime>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        _service = service;
        _clock = clock ?? (() => DateTime.UtcNow);
        // The store is opened and restored, and the stats are rebuilt, before the timer starts;
        // the first speed sample comes one second after construction.
        _store = OpenStore(stateDirectory);
        _tasks = LoadRestored();
        RebuildStats();
        _speedTimer = new Timer(_ => SampleSpeeds(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public TransferFailureLogger? FailureLogger { get; set; }
    public long SpeedLimitBytesPerSec { get; set; }
    public Action<UploadTaskState>? OnCompleted { get; set; }
    public Action<UploadTaskState, Exception>? OnFailed { get; set; }
    public Action<UploadGroupCompletion>? OnGroupFinished { get; set; }
    /// <summary>Raised with a folder id once no upload into it is left to run.</summary>
    public Action<string>? OnDirectorySettled { get; set; }
    public Func<bool>? NetworkReachable { get; set; }
    public Action? OnNetworkInterrupted { get; set; }

    public int MaxConcurrent
    {
        get { lock (_sync) return _maxConcurrent; }
        // Values below 1 become 1. Pump runs at once, so raising the limit starts waiting tasks
        // right away; lowering it leaves running tasks alone and only starts fewer later.
        set { lock (_sync) { _maxConcurrent = Math.Max(1, value); Pump(); } }
    }

    /// <summary>
    /// Each item is a copy, with the live sent count put in for Running tasks.
    /// </summary>
    public IReadOnlyList<UploadTaskState> Tasks { get { lock (_sync) return _tasks.Select(WithLive).ToList(); } }
    public IReadOnlyDictionary<string, long> Speeds { get { lock (_sync) return new Dictionary<string, long>(_speeds); } }
    public long TotalSpeed { get { lock (_sync) return _speeds.Values.Sum(); } }
    /// <summary>
    /// Adds the bytes already sent but not yet written into the records, Live(t) minus SentBytes
    /// for each task. For example, a stored 4 MiB with a live 6 MiB adds 2 MiB to DoneBytes.
    /// </summary>
    public TransferBatchProgress BatchProgress { get { lock (_sync) return _batch.Progress with { DoneBytes = _batch.Progress.DoneBytes + _tasks.Sum(t => Live(t) - t.SentBytes) }; } }
    public int TaskCount { get { lock (_sync) return _tasks.Count; } }
    /// <summary>
    /// Unlike ActiveWorkTotal, this leaves out Preparing tasks.
    /// </summary>
    public int PendingTotal { get { lock (_sync) return _tasks.Count(t => t.TaskStatus is UploadTaskState.Status.Waiting or UploadTaskState.Status.Hashing or UploadTaskState.Status.Running); } }
    public int ActiveWorkTotal { get { lock (_sync) return _tasks.Count(t => IsActiveWork(t.TaskStatus)); } }
    public int IdleLeftoverTotal { get { lock (_sync) return _tasks.Count(t => t.TaskStatus is UploadTaskState.Status.Paused or UploadTaskState.Status.Failed); } }
    public IReadOnlyList<string> SingleIds { get { lock (_sync) return _tasks.Where(t => t.GroupId is null).Select(t => t.Id).ToList(); } }
    public int SingleCountFor(UploadTaskState.Status status) { lock (_sync) return _tasks.Count(t => t.GroupId is null && t.TaskStatus == status); }
    public UploadTaskState? GetTask(string id) { lock (_sync) return _tasks.FirstOrDefault(t => t.Id == id) is { } t ? WithLive(t) : null; }

    public IReadOnlyDictionary<string, UploadGroupStats> GroupStats
    {
        get { lock (_sync) return _groupStats.ToDictionary(p => p.Key, p => p.Value.Clone()); }
    }

    // ------------------------------------------------------------------ enqueue

    /// <summary>Adds single files for folder <paramref name="targetDirectoryId"/>.</summary>
    public void Enqueue(IReadOnlyList<string> filePaths, string targetDirectoryId, string? shareId)
    {
        ArgumentNullException.ThrowIfNull(filePaths);
        Add(filePaths.Select(p => new UploadItem { FilePath = p, TargetDirectoryId = targetDirectoryId, ShareId = shareId }).ToList(),
            null, null, UploadTaskState.Status.Waiting, null);
    }

    /// <summary>Queues items whose targets were already worked out (no group).</summary>
    public void EnqueuePrepared(IReadOnlyList<UploadItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        Add(items.ToList(), null, null, UploadTaskState.Status.Waiting, null);
    }

    public void EnqueueGroup(IReadOnlyList<UploadItem> items, string groupId, string groupName)
    {
        // Enqueueing into a group id that was used before clears its sealed and reported marks, so
        // the group can report once more.
        lock (_sync) { _sealedGroups.Remove(groupId); _notifiedGroups.Remove(groupId); }
        Add(items, groupId, groupName, UploadTaskState.Status.Waiting, null);
    }

    /// <summary>Adds a folder's files as Preparing until their remote folders exist (<see cref="ActivatePreparing"/>).</summary>
    public void EnqueuePreparingGroup(IReadOnlyList<UploadItem> items, string groupId, string groupName) =>
        Add(items, groupId, groupName, UploadTaskState.Status.Preparing, null);

    public void EnqueueFailedGroup(IReadOnlyList<UploadItem> items, string groupId, string groupName, string message) =>
        Add(items, groupId, groupName, UploadTaskState.Status.Failed, message);

    private void Add(IReadOnlyList<UploadItem> items, string? groupId, string? groupName, UploadTaskState.Status status, string? error)
    {
        var now = _clock();
        var fresh = items.Select(item => new UploadTaskState
        {
            Id = Guid.NewGuid().ToString("N"),
            FileName = Path.GetFileName(item.FilePath),
            SourcePath = item.FilePath,
            TargetDirectoryId = item.TargetDirectoryId,
            TotalBytes = item.Size ?? SizeOf(item.FilePath),
            TaskStatus = status,
            ErrorMessage = error,
            AddedAt = now,
            GroupId = groupId,
            GroupName = groupName,
            RelativePath = item.RelativePath,
            UploadPath = item.UploadPath,
            ShareId = item.ShareId,
        }).ToList();
        // Empty input changes nothing and raises no event.
        if (fresh.Count == 0) return;
        lock (_sync)
        {
            NotifyChanged();
            // The newest tasks go first. Pump takes the last Waiting task, so tasks run in the
            // order they were added.
            _tasks.InsertRange(0, fresh);
            foreach (var task in fresh)
            {
                // The aggregator gets the group's totals as they were before this task;
                // RebuildStats below adds the new tasks to the group stats afterwards.
                TransferBatchProgress? before = task.GroupId is { } g && _groupStats.TryGetValue(g, out var s) ? new(s.DoneBytes, s.TotalBytes) : null;
                _batch.Add(Sample(task), before);
            }
            // A full rebuild, because new tasks may join an existing group or start a new one.
            RebuildStats();
            Persist();
            Pump();
        }
    }

    private static long SizeOf(string path)
    {
        // An unreadable or invalid path counts as size 0 here; RunAsync reads the real length
        // again before it hashes.
        try { return new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return 0; }
    }

    /// <summary>Runs a group's preparation (remote folder creation); a throw fails the preparing members.</summary>
    public async Task<bool> RunGroupPreparationAsync(string groupId, Func<CancellationToken, Task<bool>> prepare, CancellationToken ct)
    {
        // Cancellation passes through to the caller and leaves the Preparing members as they are;
        // any other exception fails them and returns false.
        try
        {
            return await prepare(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            FailPreparing(groupId, ex.Message);
            return false;
        }
    }

    /// <summary>Preparing members start, each into the folder named for its source path.</summary>
    public void ActivatePreparing(string groupId, IReadOnlyDictionary<string, string> targetByPath)
    {
        lock (_sync)
        {
            NotifyChanged();
            // Only the group's Preparing members start. A source path missing from the map keeps
            // the target folder it already had.
            Update(t => t.GroupId == groupId && t.TaskStatus == UploadTaskState.Status.Preparing,
                t => t with
                {
                    TaskStatus = UploadTaskState.Status.Waiting,
                    TargetDirectoryId = targetByPath.TryGetValue(t.SourcePath, out var cid) ? cid : t.TargetDirectoryId,
                });
            Pump();
        }
    }

    public void FailPreparing(string groupId, string message)
    {
        lock (_sync)
        {
            // A failed preparation seals the group, since no more members can come, so
            // CheckGroupFinished can report it.
            _sealedGroups.Add(groupId);
            NotifyChanged();
            Update(t => t.GroupId == groupId && t.TaskStatus == UploadTaskState.Status.Preparing,
                t => t with { TaskStatus = UploadTaskState.Status.Failed, ErrorMessage = message });
            CheckGroupFinished(groupId);
        }
    }

    /// <summary>No more members will join the group; it reports once all have settled.</summary>
    public void SealGroup(string groupId)
    {
        lock (_sync)
        {
            _sealedGroups.Add(groupId);
            CheckGroupFinished(groupId);
        }
    }

    // ------------------------------------------------------------------ control

    public void Pause(IReadOnlyList<string> ids)
    {
        // StopRunning removes each run's token source before the status changes, so the cancelled
        // RunAsync fails its IsCurrent check and cannot overwrite Paused. Preparing tasks pause as
        // well, because IsActiveWork includes them.
        var set = ids.ToHashSet();
        lock (_sync)
        {
            NotifyChanged();
            foreach (var id in set) StopRunning(id);
            Update(t => set.Contains(t.Id) && IsActiveWork(t.TaskStatus),
                t => t with { TaskStatus = UploadTaskState.Status.Paused, SentBytes = Live(t) });
            Pump();
        }
    }

    public void Resume(IReadOnlyList<string> ids)
    {
        var set = ids.ToHashSet();
        lock (_sync)
        {
            // A task the user resumes by hand is no longer waiting for ResumeNetworkInterrupted.
            _networkInterruptedIds.ExceptWith(set);
            NotifyChanged();
            // Failed tasks restart too. Their stored Resume state is kept, so a multipart upload
            // goes on from its last finished part.
            Update(t => set.Contains(t.Id) && t.TaskStatus is UploadTaskState.Status.Paused or UploadTaskState.Status.Failed,
                t => t with { TaskStatus = UploadTaskState.Status.Waiting, ErrorMessage = null });
            Pump();
        }
    }

    /// <summary>
    /// Passes every id; Pause itself keeps only tasks in active work.
    /// </summary>
    public void PauseAll() { lock (_sync) Pause(_tasks.Select(t => t.Id).ToList()); }

    /// <summary>
    /// Only Paused tasks resume; Failed ones stay failed.
    /// </summary>
    public void ResumeAll() { lock (_sync) Resume(_tasks.Where(t => t.TaskStatus == UploadTaskState.Status.Paused).Select(t => t.Id).ToList()); }

    public void ResumeNetworkInterrupted()
    {
        lock (_sync)
        {
            // The set is copied and cleared before Resume, which would otherwise remove ids from
            // it while they are being read.
            var ids = _networkInterruptedIds.ToList();
            _networkInterruptedIds.Clear();
            Resume(ids);
        }
    }

    public void Cancel(IReadOnlyList<string> ids)
    {
        var set = ids.ToHashSet();
        lock (_sync)
        {
            // Runs are cancelled before their records go. A late result then fails IsCurrent, and
            // Set would match nothing anyway.
            foreach (var id in set) StopRunning(id);
            NotifyChanged();
            _tasks.RemoveAll(t => set.Contains(t.Id));
            // A full rebuild, because Update's step-by-step stats only follow changes, not
            // removals.
            RebuildStats();
            PersistNow();
            Pump();
        }
    }

    /// <summary>Drops completed tasks, except those of a group that still has unfinished members.</summary>
    public void ClearCompleted()
    {
        lock (_sync)
        {
            NotifyChanged();
            // Groups that still have any member not Completed; their completed members stay, so
            // the group's counts remain whole.
            var unfinished = _tasks.Where(t => t.GroupId is not null && t.TaskStatus != UploadTaskState.Status.Completed)
                .Select(t => t.GroupId!).ToHashSet();
            _tasks.RemoveAll(t => t.TaskStatus == UploadTaskState.Status.Completed && (t.GroupId is null || !unfinished.Contains(t.GroupId)));
            RebuildStats();
            PersistNow();
        }
    }

    public void SwitchStateDirectory(string stateDirectory)
    {
        lock (_sync)
        {
            // Running uploads are stopped and paused and then saved to the old store before it is
            // closed. Preparing tasks are saved as they are, so the next load of that store marks
            // them failed.
            foreach (var id in _running.Keys.ToList()) StopRunning(id);
            Update(t => IsActiveWork(t.TaskStatus) && t.TaskStatus != UploadTaskState.Status.Preparing,
                t => t with { TaskStatus = UploadTaskState.Status.Paused, SentBytes = Live(t) });
            PersistNow();
            _store.Dispose();
            _store = OpenStore(stateDirectory);
            // The new directory's tasks come back under the same restore rules as at startup, and
            // the per-group and network-interruption marks from the old queue are cleared.
            _tasks = LoadRestored();
            _sealedGroups.Clear();
            _notifiedGroups.Clear();
            _networkInterruptedIds.Clear();
            _batch.Reset();
            RebuildStats();
            NotifyChanged();
            Pump();
        }
    }

    /// <summary>Pauses what runs and saves the queue, so uploads resume after the program starts again.</summary>
    public async Task PrepareForTerminationAsync()
    {
        List<UploadTaskState> snapshot;
        lock (_sync)
        {
            // Set first, so no Update below or later saves through Persist and Pump starts
            // nothing. The snapshot is then written with SaveAndWaitAsync outside the lock.
            _terminating = true;
            foreach (var id in _running.Keys.ToList()) StopRunning(id);
            // Preparing tasks are not paused here; LoadRestored turns them into failures on the
            // next start.
            Update(t => t.TaskStatus is UploadTaskState.Status.Waiting or UploadTaskState.Status.Hashing or UploadTaskState.Status.Running,
                t => t with { TaskStatus = UploadTaskState.Status.Paused, SentBytes = Live(t) });
            snapshot = _tasks.ToList();
        }
        await _store.SaveAndWaitAsync(snapshot).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // A second call does nothing. The timer stops first, so no speed sample runs against a
        // closed store.
        if (_disposed) return;
        _disposed = true;
        _speedTimer.Dispose();
        lock (_sync)
        {
            foreach (var cts in _running.Values) cts.Cancel();
            _running.Clear();
        }
        _store.Dispose();
    }

    // ------------------------------------------------------------------ running

    private void Pump()
    {
        // Callers hold _sync. Example: with MaxConcurrent 3, two tasks running and five waiting,
        // one more starts.
        if (_disposed || _terminating) return;
        while (_running.Count < _maxConcurrent
               && _tasks.LastOrDefault(t => t.TaskStatus == UploadTaskState.Status.Waiting) is { } next)
        {
            var cts = new CancellationTokenSource();
            _running[next.Id] = cts;
            // Marked Hashing before RunAsync starts, so the next pass of the loop does not pick
            // the same task. RunAsync is not awaited; it runs on its own and reports back under
            // _sync.
            Set(next.Id, t => t with { TaskStatus = UploadTaskState.Status.Hashing });
            _ = RunAsync(next.Id, cts);
        }
    }

    private async Task RunAsync(string id, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        UploadTaskState task;
        // A snapshot taken when the run starts; later changes to the record, such as a new target
        // folder, do not reach this run.
        lock (_sync) task = _tasks.First(t => t.Id == id);
        try
        {
            if (!File.Exists(task.SourcePath)) throw new UploadSourceFileException("源文件不存在");
            var size = new FileInfo(task.SourcePath).Length;
            // A multipart upload under way goes on in its own object; anything else starts with hash and init.
            InitUploadResult init;
            // A stored multipart upload is used only while the file still has the recorded size.
            // The empty pick code is what SendAsync falls back to when the final response has
            // none.
            if (task.Resume is { } r && r.FileSize == size)
            {
                lock (_sync) Set(id, t => t with { TaskStatus = UploadTaskState.Status.Running });
                init = new InitUploadResult.NeedUpload(r.Bucket, r.ObjectKey, r.Callback, r.CallbackVar, "");
            }
            else
            {
                var (sha1, preId) = await UploadService.HashAsync(task.SourcePath, ct).ConfigureAwait(false);
                // TotalBytes is refreshed from the file's length as it was just measured.
                lock (_sync) Set(id, t => t with { TotalBytes = size, TaskStatus = UploadTaskState.Status.Running });
                (init, var rootCid) = await _service.InitAsync(task.FileName, size, sha1, preId, task.TargetDirectoryId, task.UploadPath, ct).ConfigureAwait(false);
                // The folder made for an upload path is where a folder upload's other files go.
                if (rootCid is not null) lock (_sync) Set(id, t => t with { ResultCid = rootCid });
            }
            string pickCode;
            if (init is InitUploadResult.Instant instant)
            {
                pickCode = instant.PickCode;
            }
            else
            {
                pickCode = await _service.SendAsync(task.SourcePath, size, (InitUploadResult.NeedUpload)init, task.Resume,
                    resume => { lock (_sync) Set(id, t => t with { Resume = resume, SentBytes = Live(t) }); },
                    sent => { lock (_sync) if (_running.ContainsKey(id)) _liveSent[id] = sent; },
                    ct, ThrottleAsync).ConfigureAwait(false);
            }
            lock (_sync)
            {
                // The result is dropped when the task was paused, cancelled or moved to another
                // state directory meanwhile, because its run then has a different token source or
                // none.
                if (!IsCurrent(id, cts)) return;
                // Frees the slot before the status change, so the Pump below can start the next
                // task.
                Finish(id);
                Set(id, t => t with
                {
                    TaskStatus = UploadTaskState.Status.Completed, SentBytes = t.TotalBytes, PickCode = pickCode,
                    ResultCid = t.ResultCid ?? t.TargetDirectoryId, Resume = null, ErrorMessage = null,
                });
                PersistNow();
                var done = _tasks.First(t => t.Id == id);
                OnCompleted?.Invoke(done);
                Settle(done);
                Pump();
            }
        }
        catch (Exception error)
        {
            lock (_sync)
            {
                // A cancel by StopRunning reaches here as an OperationCanceledException and is
                // discarded by this check, so the Paused status or the removal stands.
                if (!IsCurrent(id, cts)) return;
                Finish(id);
                var interrupted = NetworkReachabilityMonitor.IsNetworkInterruption(error);
                // The id is noted so that ResumeNetworkInterrupted can restart it once the network
                // is back.
                if (interrupted) { _networkInterruptedIds.Add(id); OnNetworkInterrupted?.Invoke(); }
                Set(id, t => t with { TaskStatus = UploadTaskState.Status.Failed, ErrorMessage = error.Message, SentBytes = Live(t) });
                var failed = _tasks.First(t => t.Id == id);
                var (code, category) = TransferFailure.Classify(error);
                FailureLogger?.Log(new TransferFailure
                {
                    FailureKind = TransferFailure.Kind.Upload, Phase = "upload", Id = id, FileName = failed.FileName,
                    FileSize = failed.TotalBytes, DoneBytes = failed.SentBytes, Code = code, Category = category,
                    Error = error.Message, RelativePath = failed.RelativePath, GroupName = failed.GroupName,
                    NetworkReachable = NetworkReachable?.Invoke(), Concurrency = _running.Count,
                    UploadId = failed.Resume?.UploadId, Underlying = TransferFailure.UnderlyingChain(error),
                });
                OnFailed?.Invoke(failed, error);
                Settle(failed);
                Pump();
            }
        }
    }

    private bool IsCurrent(string id, CancellationTokenSource cts) =>
        _running.TryGetValue(id, out var current) && ReferenceEquals(current, cts) && !cts.IsCancellationRequested;

    private void Finish(string id)
    {
        // Used when a run has ended; StopRunning instead cancels a run that is still going, which
        // then ends at its next cancellable await.
        if (_running.Remove(id, out var cts)) cts.Dispose();
    }

    private void StopRunning(string id)
    {
        if (_running.Remove(id, out var cts)) cts.Cancel();
    }

    /// <summary>Group finish and folder-settled notices after a task reached an end state.</summary>
    private void Settle(UploadTaskState task)
    {
        if (task.GroupId is { } groupId) CheckGroupFinished(groupId);
        // The folder counts as settled only when no task in active work, Preparing included, still
        // targets it.
        if (!_tasks.Any(t => t.TargetDirectoryId == task.TargetDirectoryId && IsActiveWork(t.TaskStatus)))
            OnDirectorySettled?.Invoke(task.TargetDirectoryId);
    }

    private void CheckGroupFinished(string groupId)
    {
        // A group reports only when it is sealed, not yet reported, has stats, has no Preparing
        // member and has nothing in progress.
        if (!_sealedGroups.Contains(groupId) || _notifiedGroups.Contains(groupId)
            || !_groupStats.TryGetValue(groupId, out var stats) || stats.PreparingCount > 0 || stats.InProgress) return;
        _notifiedGroups.Add(groupId);
        OnGroupFinished?.Invoke(new UploadGroupCompletion
        {
            GroupId = groupId, GroupName = stats.GroupName ?? groupId,
            CompletedCount = stats.CompletedCount, FailedCount = stats.FailedCount,
        });
    }

    // ------------------------------------------------------------------ state

    private long Live(UploadTaskState t) => _liveSent.TryGetValue(t.Id, out var sent) ? sent : t.SentBytes;

    private UploadTaskState WithLive(UploadTaskState t) =>
        _liveSent.TryGetValue(t.Id, out var sent) && t.TaskStatus == UploadTaskState.Status.Running ? t with { SentBytes = sent } : t;

    private void Set(string id, Func<UploadTaskState, UploadTaskState> change) => Update(t => t.Id == id, change);

    /// <summary>
    /// For each matched task, the change is computed first, so it can still read Live(t). The live
    /// count is then dropped if the task is no longer Running. The batch aggregator gets the before
    /// and after samples with the group totals from before this change, and the group stats are
    /// changed in place. When nothing matches, no event fires and nothing is saved.
    /// </summary>
    private void Update(Func<UploadTaskState, bool> match, Func<UploadTaskState, UploadTaskState> change)
    {
        var changed = false;
        for (var i = 0; i < _tasks.Count; i++)
        {
            if (!match(_tasks[i])) continue;
            var before = _tasks[i];
            var after = change(before);
            if (after.TaskStatus != UploadTaskState.Status.Running) _liveSent.Remove(after.Id);
            _tasks[i] = after;
            TransferBatchProgress? group = after.GroupId is { } g && _groupStats.TryGetValue(g, out var s) ? new(s.DoneBytes, s.TotalBytes) : null;
            _batch.Apply(Sample(before), Sample(after), group);
            if (after.GroupId is { } gid && _groupStats.TryGetValue(gid, out var stats)) stats.Apply(before, after);
            changed = true;
        }
        if (!changed) return;
        // Lets the batch end once no task is left in active work.
        _batch.FinishIfIdle(_tasks.Count(t => IsActiveWork(t.TaskStatus)));
        NotifyChanged();
        Persist();
    }

    private void RebuildStats()
    {
        // A fresh dictionary, so groups that no longer have tasks disappear.
        _groupStats = new Dictionary<string, UploadGroupStats>();
        foreach (var task in _tasks)
        {
            if (task.GroupId is not { } groupId) continue;
            if (!_groupStats.TryGetValue(groupId, out var stats)) _groupStats[groupId] = stats = new UploadGroupStats();
            stats.Add(task);
        }
    }

    private static bool IsActiveWork(UploadTaskState.Status status) => status is UploadTaskState.Status.Preparing
        or UploadTaskState.Status.Waiting or UploadTaskState.Status.Hashing or UploadTaskState.Status.Running;

    private static TransferBatchSample Sample(UploadTaskState t) => new(t.Id, t.GroupId, t.SentBytes, t.TotalBytes, IsActiveWork(t.TaskStatus));

    /// <summary>
    /// Speed is (sent now minus sent at the mark) divided by the seconds between them. For example,
    /// 3 MB at the mark and 5 MB one second later give 2 MB/s. The first sample of a task only sets
    /// its mark, and a negative result is clamped to 0.
    /// </summary>
    private void SampleSpeeds()
    {
        lock (_sync)
        {
            if (_disposed) return;
            var now = _clock();
            var speeds = new Dictionary<string, long>();
            foreach (var id in _running.Keys)
            {
                // A task that is still hashing has no live count yet and reads as 0.
                var sent = _liveSent.TryGetValue(id, out var s) ? s : 0;
                if (_speedMarks.TryGetValue(id, out var mark) && now > mark.At)
                    speeds[id] = Math.Max(0, (long)((sent - mark.Sent) / (now - mark.At).TotalSeconds));
                _speedMarks[id] = (now, sent);
            }
            // Marks of tasks that stopped are dropped, so a later run starts from a fresh mark.
            foreach (var id in _speedMarks.Keys.Where(k => !_running.ContainsKey(k)).ToList()) _speedMarks.Remove(id);
            // An event is raised only when some speed exists now or existed before, so an idle
            // queue raises nothing each second.
            var moved = speeds.Count > 0 || _speeds.Count > 0;
            _speeds = speeds;
            if (moved) NotifyChanged();
        }
    }

    /// <summary>
    /// One limiter for every running upload, read against the limit as it is now: each read takes its place in
    /// line and waits until the allowance, growing at the limit rate, reaches it, so uploads together keep to the limit.
    /// </summary>
    private async Task ThrottleAsync(int byteCount, CancellationToken ct)
    {
        double place;
        // place is the running total including this read; the read may go once the allowance has
        // reached it.
        lock (_sync) place = _rateTaken += byteCount;
        while (true)
        {
            TimeSpan pause;
            lock (_sync)
            {
                var limit = SpeedLimitBytesPerSec;
                var now = _clock();
                // The allowance runs at most one second ahead of what was taken; no limit lets every waiting read go.
                _rateAllowed = limit <= 0 ? _rateTaken
                    : Math.Min(_rateTaken + limit, _rateAllowed + Math.Max(0.0, (now - _rateLastRefill).TotalSeconds) * limit);
                _rateLastRefill = now;
                if (_rateAllowed >= place) return;
                // Waited in short steps, so a changed limit applies to running uploads.
                pause = TimeSpan.FromSeconds(Math.Min(0.2, (place - _rateAllowed) / limit));
            }
            // A cancelled token ends the wait with an exception, which stops the read and the
            // send.
            await Task.Delay(pause, ct).ConfigureAwait(false);
        }
    }

    private void NotifyChanged() => PropertyChanged?.Invoke(this, TasksChangedArgs);

    private void Persist()
    {
        // Skipped while terminating or disposed, so the termination snapshot is not overwritten.
        if (!_terminating && !_disposed) _store.Save(_tasks.ToList());
    }

    private void PersistNow() => Persist();

    private static SqliteRecordStore<UploadTaskState> OpenStore(string directory)
    {
        Directory.CreateDirectory(directory);
        // Records are keyed by task id.
        return new SqliteRecordStore<UploadTaskState>(Path.Combine(directory, "uploads.sqlite3"), t => t.Id);
    }

    /// <summary>Loaded tasks that were under way come back paused; a preparing folder can't go on and fails.</summary>
    private List<UploadTaskState> LoadRestored() => _store.Load().Select(t => t.TaskStatus switch
    {
        UploadTaskState.Status.Waiting or UploadTaskState.Status.Hashing or UploadTaskState.Status.Running => t with { TaskStatus = UploadTaskState.Status.Paused },
        UploadTaskState.Status.Preparing => t with { TaskStatus = UploadTaskState.Status.Failed, ErrorMessage = "文件列表计算中断" },
        _ => t,
    }).ToList();
}
