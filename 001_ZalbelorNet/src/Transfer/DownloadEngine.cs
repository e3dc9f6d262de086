/*
 * Holds the shared state of a download engine and the entry points that create, restore, query,
 * enqueue and move download tasks to another state directory. The constructor builds an HTTP
 * client for transfers and, unless a handler is injected, a second client for redirect probes. It
 * then loads persisted tasks from a TransferStore, rebuilds the lookup index and stats, and starts
 * a background speed-sampling loop. Most getters take the single _sync lock, and those returning
 * collections hand back copies. Enqueue and SwitchStateDirectory change the task list under that
 * lock, then rebuild the index and stats before persisting or notifying and finally calling Pump.
 */
using System.Buffers;
using System.ComponentModel;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Zalbelor.Net.Video;

namespace Zalbelor.Net.Transfer;

public sealed partial class DownloadEngine : IDisposable, INotifyPropertyChanged
{
    private const int SegmentReadBufferSize = 65536;
    internal const int MaxPerTaskBlocks = 4;
    /// <summary>
    /// Computed on every access from DownloadLinkLimits.Fallback.PerUser rather than stored. The
    /// same fallback seeds _currentUserBudget, and SwitchStateDirectory restores that budget to it.
    /// </summary>
    internal static int MaxConcurrentCdnRequests => DownloadLinkLimits.Fallback.PerUser;
    /// <summary>
    /// The one lock object for the engine's task list, indexes and per-task maps. Every getter that
    /// returns a collection snapshot takes it.
    /// </summary>
    private readonly object _sync = new();
    internal const int FinalizeMoveMaxAttempts = 3;
    private readonly DownloadService _downloadService;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the handler itself. It is passed as disposeHandler,
    /// so an injected handler is left for its owner to dispose.
    /// </summary>
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Separate instance when the engine builds its own handlers. When a handler is injected, this
    /// is the same object as _httpClient and _ownsRedirectProbeClient stays false.
    /// </summary>
    private readonly HttpClient _redirectProbeClient;
    private readonly bool _ownsRedirectProbeClient;
    /// <summary>
    /// Injectable time source that defaults to UTC now. It is also handed to SpeedTracker,
    /// AggregateSpeedTracker and TransferStore, so a single clock drives all of them.
    /// </summary>
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Injectable wait that defaults to DefaultDelay, which is Task.Delay with the supplied
    /// cancellation token.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// Not readonly because SwitchStateDirectory replaces this tracker and the aggregate tracker
    /// with fresh instances on the same clock.
    /// </summary>
    private SpeedTracker _speedTracker;
    private AggregateSpeedTracker _aggregateSpeedTracker;
    private readonly Dictionary<string, DownloadThroughputTracker> _taskThroughputs = new();
    private readonly Dictionary<string, DownloadThroughputTracker> _segmentThroughputs = new();
    private readonly HashSet<string> _cancellingSegments = new();
    internal SpeedTracker SpeedTrackerForTesting => _speedTracker;
    /// <summary>
    /// Its token is passed to SpeedSampleLoopAsync, which the constructor starts, so that loop is
    /// tied to this source.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Replaced on a state-directory switch: the old store is disposed and _tasks is reloaded from
    /// the new one.
    /// </summary>
    private TransferStore _store;
    /// <summary>
    /// Ordered task list. Enqueue inserts new tasks at position 0, so newer tasks come first.
    /// _indexById must be rebuilt after any insert or removal.
    /// </summary>
    private List<DownloadTaskState> _tasks;
    /// <summary>
    /// This map and _groupSpeeds are replaced with new empty dictionaries on a state-directory
    /// switch. Their getters return copies.
    /// </summary>
    private Dictionary<string, long> _speeds;
    private Dictionary<string, long> _groupSpeeds;
    private long _totalSpeed;
    private readonly Dictionary<string, DownloadGroupStats> _groupStats = new();
    private List<string> _singleIds;
    /// <summary>
    /// Per-status sets of single-task ids. The three SingleXxxFor members read it and treat a
    /// status with no entry as empty.
    /// </summary>
    private Dictionary<DownloadTaskState.Status, HashSet<string>> _singleIdsByStatus;
    /// <summary>
    /// An id in this ordinal set makes Enqueue return immediately, without replacing or creating a
    /// task.
    /// </summary>
    private readonly HashSet<string> _batchEnqueueReservations = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps an id to its position in _tasks and is read through TaskIndexOf. It is stale after any
    /// change to _tasks until RebuildIndex runs.
    /// </summary>
    private Dictionary<string, int> _indexById;
    private int _maxConcurrent;
    private bool _integrityCheckEnabled;
    /// <summary>
    /// Internal replaceable hook that defaults to HashFileSha1Async.
    /// </summary>
    internal Func<string, CancellationToken, string> ComputeSha1 = HashFileSha1Async;
    /// <summary>
    /// Replaceable move operation that defaults to File.Move with source then destination.
    /// </summary>
    internal Action<string, string> MoveFile = File.Move;
    /// <summary>
    /// Starts at the fallback per-user limit and is reset to it on a state-directory switch.
    /// </summary>
    private int _currentUserBudget = DownloadLinkLimits.Fallback.PerUser;
    private readonly Dictionary<string, int> _perLinkLimits = new(StringComparer.Ordinal);
    /// <summary>
    /// Nested map with ordinal outer keys. It is cleared together with _perLinkLimits and
    /// _singleStreamTasks on a state-directory switch.
    /// </summary>
    private readonly Dictionary<string, Dictionary<int, int>> _salvageCounts = new(StringComparer.Ordinal);
    private readonly HashSet<string> _singleStreamTasks = new(StringComparer.Ordinal);

    // 地址拿不到等瞬时故障的重试参数。可按需调整或在测试中替换时钟/延迟实现。
    internal int AddressRetryMaxAttempts = 5;
    internal TimeSpan AddressRetryBaseDelay = TimeSpan.FromSeconds(3);
    // HTTP 传输重试参数
    internal int HttpRetryMaxAttempts = 8;
    internal int HttpRetryMaxTotalAttempts = 240;
    internal TimeSpan HttpRetryBaseDelay = TimeSpan.FromSeconds(1);
    internal double HttpRetryJitterFraction = 0.2;
    /// <summary>
    /// Three related settings: a count of 3 within a 120-second window, then a cooldown starting at
    /// 30 minutes and bounded by 4 hours. The per-key state lives in _cdnCircuits.
    /// </summary>
    internal int Cdn403CircuitThreshold = 3;
    internal TimeSpan Cdn403CircuitWindow = TimeSpan.FromSeconds(120);
    internal TimeSpan Cdn403CircuitBaseCooldown = TimeSpan.FromMinutes(30);
    internal TimeSpan Cdn403CircuitMaxCooldown = TimeSpan.FromHours(4);
    internal TimeSpan RateLimitRetryBaseDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The default draws Random.Shared.NextDouble, a value in [0, 1). Replacing the delegate makes
    /// the jitter deterministic.
    /// </summary>
    internal Func<double> RetryJitter = () => Random.Shared.NextDouble();
    // 分块损坏重置参数
    internal int SegmentResetMaxAttempts = 2;
    internal TimeSpan SegmentResetBaseDelay = TimeSpan.FromSeconds(1);
    // 批量地址解析参数
    internal int AddressBatchSize = 10;
    /// <summary>
    /// Two freshness limits: 60 minutes for direct download URLs and 10 minutes for intermediate
    /// URLs. Cached download info carries its StoredAt time for such comparisons.
    /// </summary>
    internal TimeSpan DownloadUrlMaxAge = TimeSpan.FromMinutes(60);
    internal TimeSpan IntermediateUrlMaxAge = TimeSpan.FromMinutes(10);
    internal int AddressLookaheadRounds = 1;
    // 主动换新：缓存直链接近过期时提前 120s 触发换新
    internal TimeSpan DownloadUrlExpirySafetyMargin = TimeSpan.FromSeconds(120);

    /// <summary>
    /// This set and _sealedGroups are what GroupNotificationStateCountForTesting sums.
    /// </summary>
    private readonly HashSet<string> _notifiedGroups = new();
    private readonly HashSet<string> _sealedGroups = new();
    /// <summary>
    /// These maps, together with _retryTrace and _retryTraceTotals, are what
    /// DiagnosticStateCountForTesting sums. A new per-task diagnostic map belongs in that sum too.
    /// </summary>
    private readonly Dictionary<string, PendingFailure> _pendingFailure = new();
    private readonly Dictionary<string, int> _addressAttempts = new();
    private readonly Dictionary<string, DateTime> _taskStartedAt = new();
    // 远端错误时 RetryCount 只增加 1 次，因此独立保存排队原因，避免把同一次
    // 重试误报为“上下文错误 + 地址刷新”。
    private readonly Dictionary<string, List<string>> _retryTrace = new();
    private readonly Dictionary<string, int> _retryTraceTotals = new();
    private const int MaxRetryTraceEntries = 32;
    private readonly Dictionary<string, int> _httpRetryAttempts = new();
    private readonly Dictionary<string, int> _httpRetryTotalAttempts = new();
    private readonly Dictionary<string, HashSet<int>> _httpExpectedSegments = new();
    private readonly Dictionary<string, HashSet<int>> _httpAcceptedSegments = new();
    private readonly HashSet<string> _httpRetryPending = new();
    /// <summary>
    /// On a state-directory switch, each source here is cancelled, then disposed, and the map is
    /// cleared.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _httpRetryCancellations = new();
    // 因临时地址故障进入排队的任务，仅由地址恢复扫描分批认领，避免失败分块同步刷新。
    private readonly HashSet<string> _recoveryAddressIds = new();
    private readonly HashSet<string> _pendingAddressIds = new();
    /// <summary>
    /// Ordinal-keyed circuit state. On a state-directory switch it is cleared, and
    /// _cdnCircuitWakeCts is cancelled, disposed and set to null.
    /// </summary>
    private readonly Dictionary<string, CdnCircuitState> _cdnCircuits = new(StringComparer.Ordinal);
    private CancellationTokenSource _cdnCircuitWakeCts;
    private readonly Dictionary<string, int> _segmentResetAttempts = new();
    private double _rateTokens;
    /// <summary>
    /// Initialised from the injected clock at the end of construction.
    /// </summary>
    private DateTime _rateLastRefill;
    // 进入 CDN 限速退避的唤醒点会等待同一个 TCS。成功激活新 Token 或取消限速时只完成当前 TCS，
    // 之后立即创建新的 TCS，绝不复用已完成的 TCS 再 SetResult。
    private bool _rateThrottled;
    private TaskCompletionSource _throttleGate;
    /// <summary>
    /// Keys are parsed by ParseKey into a task id and a segment index. GetActiveSegmentIndices
    /// depends on that key format.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _segTasks = new();
    private readonly List<PendingSegmentStart> _pendingSegmentStarts = new();
    private readonly HashSet<string> _pendingSegmentKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Sources here count toward LeasedCdnRequestCount along with _segTasks, so a segment that is
    /// closing still holds a lease in that count.
    /// </summary>
    private readonly Dictionary<CancellationTokenSource, string> _closingSegmentTasks = new();
    // 每个任务共享同一个文件流，使相邻分块可以合并为更大的定位写入。
    private readonly Dictionary<string, FileStream> _writers = new();
    /// <summary>
    /// On a state-directory switch, entries are first removed per task and then the map is cleared
    /// entirely. Its size plus _downloadInfoCache's size makes up DownloadCacheCountForTesting.
    /// </summary>
    private readonly Dictionary<string, ActiveDownload> _downloadUrls = new();
    private readonly Dictionary<string, CancellationTokenSource> _proactiveRefreshCancellations = new();
    private readonly Dictionary<string, int> _redirectCounts = new();
    private readonly Dictionary<string, (DownloadInfo Info, DateTime StoredAt)> _downloadInfoCache = new();
    // 懒惰哈希校验生成令牌：停止/删除/续传取消或重置任务时立即作废，避免延迟校验。
    private readonly Dictionary<string, Guid> _integrityVerificationTokens = new();
    private readonly Dictionary<string, Guid> _finalizeRetryTokens = new();
    /// <summary>
    /// Cleared on a state-directory switch at the same moment _addressGeneration is incremented and
    /// the prefetch flag and retry time are reset.
    /// </summary>
    private readonly Dictionary<string, Task<IReadOnlyDictionary<string, DownloadInfoResult>>> _addressBatches = new();
    private int _addressGeneration;
    private bool _addressPrefetchActive;
    private DateTime _addressPrefetchRetryAfter = DateTime.MinValue;
    private readonly Dictionary<string, DownloadResolver> _resolvers = new();
    private bool _persistScheduled;
    /// <summary>
    /// Incremented on a state-directory switch, while _persistScheduled is cleared.
    /// </summary>
    private int _persistenceGeneration;
    /// <summary>
    /// Cleared on a switch only after FlushProgress has run.
    /// </summary>
    private readonly Dictionary<string, long> _liveReceived = new();
    private bool _progressFlushScheduled;

    /// <summary>
    /// _pendingTotal, _activeWorkTotal and _idleLeftoverTotal are read without the lock through
    /// Volatile.Read. _runningTotal is logged as Concurrency for restored interrupted tasks.
    /// </summary>
    private int _runningTotal;
    private int _waitingTotal;
    private int _pendingTotal;
    private int _activeWorkTotal;
    private int _idleLeftoverTotal;
    /// <summary>
    /// Reset on a state-directory switch. BatchProgress reads its Progress under the lock.
    /// </summary>
    private readonly TransferBatchAggregator _batch = new();

    private readonly List<WaitingEntry> _waitingList = new();
    private readonly HashSet<string> _waitingIds = new();
    private bool _waitingListDirty;

    // 当前分块 HTTP 请求失败时，这些任务不会因为单个分块耗尽重试次数而使整批下载失败。
    // 它们会以表明临时性 HTTP 状态故障的消息在允许的总预算内重新排队。
    private readonly HashSet<string> _networkInterruptedIds = new();

    private bool _disposed;
    private bool _isTerminating;
    private const int MaxSegmentRedirects = 10;
    private const int MaxHttpFailureBodyBytes = 512;

    /// <summary>
    /// Requires a non-null service and a non-empty state directory. When handler is null, the
    /// engine builds and owns SocketsHttpHandlers with cookies and automatic redirects off and a
    /// two-minute connection lifetime. An injected handler is shared by both roles and is not
    /// disposed with the client. Construction ends by restoring tasks, rebuilding the index and
    /// stats, stamping the rate refill time and starting the speed loop without awaiting it.
    /// </summary>
    public DownloadEngine(DownloadService downloadService, string stateDirectory, HttpMessageHandler? handler = null, Func<DateTime>? clock = null, Func<TimeSpan, CancellationToken, Task>? delay = null, TransferFailureLogger? failureLogger = null)
    {
        ArgumentNullException.ThrowIfNull(downloadService);
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        _downloadService = downloadService;
        _clock = clock ?? (() => DateTime.UtcNow);
        _delay = delay ?? DefaultDelay;
        _speedTracker = new SpeedTracker(clock: _clock);
        _aggregateSpeedTracker = new AggregateSpeedTracker(_clock);
        _store = new TransferStore(stateDirectory, _clock);
        FailureLogger = failureLogger;
        bool ownsHandler = handler == null;
        // Automatic redirects are off, so a redirect response comes back to the engine's own code
        // instead of being followed by the handler. Decompression covers gzip, deflate and Brotli.
        HttpMessageHandler messageHandler = handler ?? new SocketsHttpHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
            // 连接寿命 2 分钟，自然轮换以跟上 CDN 均衡切换
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        };
        _ownsHttpClient = ownsHandler;
        _httpClient = new HttpClient(messageHandler, disposeHandler: _ownsHttpClient);
        if (handler == null)
        {
            _ownsRedirectProbeClient = true;
            // A separate handler gives probes their own connection pool with the same settings as
            // the transfer client.
            _redirectProbeClient = new HttpClient(new SocketsHttpHandler
            {
                UseCookies = false,
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
                PooledConnectionLifetime = TimeSpan.FromMinutes(2)
            });
        }
        else
        {
            // With an injected handler, one client serves both roles and only _ownsHttpClient,
            // which is false here, governs its disposal.
            _redirectProbeClient = _httpClient;
        }
        // Order matters: the index and stats are derived from the freshly loaded list.
        // FailureLogger is assigned earlier because LoadRestoredTasks logs through it.
        _tasks = LoadRestoredTasks();
        RebuildIndex();
        RebuildStats();
        _rateLastRefill = _clock();
        // The returned task is discarded. The loop's cancellation comes from _lifetimeCts's token.
        _ = SpeedSampleLoopAsync(_lifetimeCts.Token);
    }

    /// <summary>
    /// Loads tasks through the store's recovery path. Each task interrupted while preparing is
    /// logged as an enumerate-phase download failure when a logger is set, using the task's error
    /// message or a default text. Whenever at least one such task exists, the list is saved back to
    /// the store before it is returned.
    /// </summary>
    private List<DownloadTaskState> LoadRestoredTasks()
    {
        var result = _store.LoadWithRecoveryInfo();
        if (result.InterruptedPreparingTasks.Count > 0)
        {
            // The logger is read once into a local. During construction NetworkReachable is still
            // null, so those entries carry no reachability value.
            var logger = FailureLogger;
            if (logger != null)
            {
                foreach (var task in result.InterruptedPreparingTasks)
                {
                    logger.Log(new TransferFailure
                    {
                        FailureKind = TransferFailure.Kind.Download,
                        Phase = "enumerate",
                        Id = task.Id,
                        FileName = task.FileName,
                        FileSize = task.TotalBytes,
                        DoneBytes = task.ReceivedBytes,
                        Segments = task.Segments?.Count,
                        Category = "enumerate",
                        Error = task.ErrorMessage ?? "文件列表计算中断",
                        RelativePath = task.RelativePath,
                        GroupName = task.GroupName,
                        NetworkReachable = NetworkReachable?.Invoke(),
                        Concurrency = _runningTotal
                    });
                }
            }
            // Runs whenever interrupted tasks were found, whether or not a logger exists.
            _store.Save(result.Tasks);
        }
        return result.Tasks;
    }

    public IReadOnlyList<DownloadTaskState> Tasks
    {
        get
        {
            lock (_sync)
            {
                // Returns a copy of the list taken under the lock, so the caller can enumerate it
                // while the engine keeps changing _tasks.
                return _tasks.ToList();
            }
        }
    }

    public IReadOnlyDictionary<string, long> Speeds
    {
        get
        {
            lock (_sync)
            {
                // Calls RefreshThroughputSpeedsLocked before copying. By contrast, GroupSpeeds and
                // TotalSpeed return the stored values as they are.
                RefreshThroughputSpeedsLocked();
                return new Dictionary<string, long>(_speeds);
            }
        }
    }

    public IReadOnlyDictionary<string, long> GroupSpeeds
    {
        get
        {
            lock (_sync)
            {
                return new Dictionary<string, long>(_groupSpeeds);
            }
        }
    }

    public long TotalSpeed
    {
        get
        {
            lock (_sync)
            {
                return _totalSpeed;
            }
        }
    }

    /// <summary>
    /// Read with Volatile.Read instead of the lock, like ActiveWorkTotal and IdleLeftoverTotal.
    /// </summary>
    public int PendingTotal => Volatile.Read(ref _pendingTotal);

    public int ActiveWorkTotal => Volatile.Read(ref _activeWorkTotal);

    public IReadOnlyDictionary<string, DownloadGroupStats> GroupStats
    {
        get
        {
            lock (_sync)
            {
                // Each stats object is cloned, so changing the returned snapshot cannot alter
                // _groupStats.
                var copy = new Dictionary<string, DownloadGroupStats>(_groupStats.Count);
                foreach (var (groupId, stats) in _groupStats)
                    copy[groupId] = stats.Clone();
                return copy;
            }
        }
    }

    public IReadOnlyList<string> SingleIds
    {
        get
        {
            lock (_sync)
            {
                return _singleIds.ToList();
            }
        }
    }

    public IReadOnlySet<string> SingleIdsFor(DownloadTaskState.Status status)
    {
        lock (_sync)
        {
            // A status with no entry yields a new empty ordinal set. A present set is copied with
            // an ordinal comparer.
            return _singleIdsByStatus.TryGetValue(status, out var ids)
                ? new HashSet<string>(ids, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }
    }

    public IReadOnlyList<DownloadTaskState> SingleTasksFor(DownloadTaskState.Status status)
    {
        lock (_sync)
        {
            // Ids whose TaskIndexOf lookup fails are skipped, so this result can be shorter than
            // SingleCountFor for the same status.
            if (!_singleIdsByStatus.TryGetValue(status, out var ids) || ids.Count == 0)
                return Array.Empty<DownloadTaskState>();
            var result = new List<DownloadTaskState>(ids.Count);
            foreach (var id in ids)
            {
                if (TaskIndexOf(id) is int index)
                    result.Add(_tasks[index]);
            }
            return result;
        }
    }

    public int SingleCountFor(DownloadTaskState.Status status)
    {
        lock (_sync)
        {
            return _singleIdsByStatus.TryGetValue(status, out var ids) ? ids.Count : 0;
        }
    }

    public DownloadTaskState? GetTask(string id)
    {
        lock (_sync)
        {
            return TaskIndexOf(id) is int index ? _tasks[index] : null;
        }
    }

    public IReadOnlySet<int> GetActiveSegmentIndices(string taskId)
    {
        lock (_sync)
        {
            // Scans every active segment key across all tasks. It keeps keys that ParseKey accepts
            // and whose first part equals taskId, and drops unparsable keys silently. The cost
            // grows with the total number of active segments.
            return _segTasks.Keys
                .Select(ParseKey)
                .Where(key => key.HasValue && key.Value.Item1 == taskId)
                .Select(key => key!.Value.Item2)
                .ToHashSet();
        }
    }

    private static Task DefaultDelay(TimeSpan span, CancellationToken ct) => Task.Delay(span, ct);

    /// <summary>
    /// Returns the free space of the drive that holds the directory. It returns null when DriveInfo
    /// rejects the path or an I/O or access error occurs; other exception types propagate.
    /// </summary>
    private static long? DefaultAvailableDiskCapacity(string directory)
    {
        try
        {
            return new DriveInfo(directory).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Moves persistence to another directory, all under the lock. It flushes progress, cancels
    /// each task's segments and drops its URL, info and resolver entries, pauses active tasks and
    /// saves them to the old store. It then disposes the old store, loads tasks from the new one
    /// and clears address, retry, circuit, speed and per-task state. Finally it rebuilds the index
    /// and stats, notifies and pumps.
    /// </summary>
    public void SwitchStateDirectory(string stateDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        lock (_sync)
        {
            FlushProgress();
            foreach (var id in _tasks.Select(t => t.Id).ToList())
            {
                CancelAllSegments(id);
                _downloadUrls.Remove(id);
                _downloadInfoCache.Remove(id);
                _resolvers.Remove(id);
            }
            var paused = false;
            // Example: tasks in Running, Paused and Waiting become Paused, Paused and Paused, and
            // the old store is saved once. If no task was Waiting, Preparing or Running, nothing
            // is saved here.
            for (int i = 0; i < _tasks.Count; i++)
            {
                if (_tasks[i].TaskStatus is DownloadTaskState.Status.Waiting or DownloadTaskState.Status.Preparing or DownloadTaskState.Status.Running)
                {
                    _tasks[i] = _tasks[i] with { TaskStatus = DownloadTaskState.Status.Paused };
                    paused = true;
                }
            }
            if (paused)
                _store.Save(_tasks);
            _persistenceGeneration++;
            _persistScheduled = false;
            // The old store is disposed only after the paused state has been written to it.
            _store.Dispose();
            _store = new TransferStore(stateDirectory, _clock);
            _tasks = LoadRestoredTasks();
            _liveReceived.Clear();
            _integrityVerificationTokens.Clear();
            _finalizeRetryTokens.Clear();
            _downloadUrls.Clear();
            _downloadInfoCache.Clear();
            _addressGeneration++;
            _addressBatches.Clear();
            _addressPrefetchActive = false;
            _addressPrefetchRetryAfter = DateTime.MinValue;
            _segmentResetAttempts.Clear();
            _salvageCounts.Clear();
            _singleStreamTasks.Clear();
            _perLinkLimits.Clear();
            _currentUserBudget = DownloadLinkLimits.Fallback.PerUser;
            _resolvers.Clear();
            _networkInterruptedIds.Clear();
            _httpRetryAttempts.Clear();
            _httpRetryTotalAttempts.Clear();
            _httpExpectedSegments.Clear();
            _httpAcceptedSegments.Clear();
            _httpRetryPending.Clear();
            // Each retry source is cancelled before it is disposed, so anything waiting on its
            // token sees cancellation.
            foreach (var cts in _httpRetryCancellations.Values)
            {
                cts.Cancel();
                cts.Dispose();
            }
            _httpRetryCancellations.Clear();
            _recoveryAddressIds.Clear();
            _pendingAddressIds.Clear();
            foreach (var cts in _proactiveRefreshCancellations.Values)
            {
                cts.Cancel();
                cts.Dispose();
            }
            _proactiveRefreshCancellations.Clear();
            _redirectCounts.Clear();
            _retryTrace.Clear();
            _retryTraceTotals.Clear();
            _pendingFailure.Clear();
            _taskStartedAt.Clear();
            _addressAttempts.Clear();
            _cdnCircuits.Clear();
            _cdnCircuitWakeCts?.Cancel();
            _cdnCircuitWakeCts?.Dispose();
            _cdnCircuitWakeCts = null;
            _speeds = new Dictionary<string, long>();
            _taskThroughputs.Clear();
            _segmentThroughputs.Clear();
            _groupSpeeds = new Dictionary<string, long>();
            _totalSpeed = 0;
            _speedTracker = new SpeedTracker(clock: _clock);
            _aggregateSpeedTracker = new AggregateSpeedTracker(_clock);
            _batch.Reset();
            RebuildIndex();
            RebuildStats();
            NotifyChanged();
            // Pump runs last, after the index and stats reflect the newly loaded tasks.
            Pump();
        }
    }

    /// <summary>
    /// Returns null without queuing when the track cannot be downloaded. A track with an empty
    /// PickCode gets a SubtitleDownloadSource built from the video pick code, and that source
    /// supplies the id. Otherwise the track's own PickCode is the id and no source is attached.
    /// Size is passed as 0, and an empty Sha1 becomes null. The id is returned even when Enqueue
    /// ignores it.
    /// </summary>
    public string? EnqueueSubtitle(SubtitleTrack track, string videoPickCode, string destinationDirectory)
    {
        ArgumentNullException.ThrowIfNull(track);
        if (!track.CanDownload)
            return null;
        var source = track.PickCode.Length == 0 ? new SubtitleDownloadSource(videoPickCode, track) : null;
        var id = source?.TaskId ?? track.PickCode;
        Enqueue(id, track.DownloadFileName, 0, destinationDirectory,
            expectedSha1: track.Sha1.Length == 0 ? null : track.Sha1,
            subtitleSource: source);
        return id;
    }

    /// <summary>
    /// Stores the resolver under the id in its own lock section, then delegates. The resolver stays
    /// registered even when the inner Enqueue returns early for a reserved id or a task still in
    /// progress.
    /// </summary>
    public void Enqueue(DownloadResolver resolver, string id, string fileName, long fileSize, string destinationDirectory, string? groupId = null, string? groupName = null, string? relativePath = null, string? expectedSha1 = null)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        lock (_sync)
        {
            _resolvers[id] = resolver;
        }
        Enqueue(id, fileName, fileSize, destinationDirectory, groupId, groupName, relativePath, expectedSha1);
    }

    /// <summary>
    /// Rejects a null or empty pick code, file name or directory. Returns silently when the id is
    /// reserved by a batch enqueue, or when it belongs to a task that is neither Completed nor
    /// Failed; only finished or failed tasks are replaced. Otherwise it deletes a leftover .part
    /// file, builds a Waiting task, replaces earlier entries, persists and pumps.
    /// </summary>
    public void Enqueue(string pickCode, string fileName, long fileSize, string destinationDirectory, string? groupId = null, string? groupName = null, string? relativePath = null, string? expectedSha1 = null, SubtitleDownloadSource? subtitleSource = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(pickCode);
        ArgumentException.ThrowIfNullOrEmpty(fileName);
        ArgumentException.ThrowIfNullOrEmpty(destinationDirectory);
        lock (_sync)
        {
            if (_batchEnqueueReservations.Contains(pickCode))
                return;
            if (TaskIndexOf(pickCode) is int index
                && _tasks[index].TaskStatus != DownloadTaskState.Status.Completed
                && _tasks[index].TaskStatus != DownloadTaskState.Status.Failed)
                return;
            // Only the path is built from the sanitized name, while FileName keeps the raw name.
            // The .part path derives from the sanitized destination, so a stale partial file with
            // that name is removed before the new task starts.
            var destinationPath = Path.Combine(destinationDirectory, LocalFileName.Sanitize(fileName));
            TryDeleteFile(destinationPath + ".part");
            var task = new DownloadTaskState
            {
                Id = pickCode,
                PickCode = pickCode,
                FileName = fileName,
                TotalBytes = fileSize,
                ExpectedSha1 = expectedSha1,
                SubtitleSource = subtitleSource,
                DestinationPath = destinationPath,
                AddedAt = _clock(),
                GroupId = groupId,
                GroupName = groupName,
                RelativePath = relativePath,
                TaskStatus = DownloadTaskState.Status.Waiting
            };
            NotifyChanged();
            // Any earlier entry with the same id is removed, with its per-task entries (the resolver
            // stored for this call stays), before the new task is inserted at the front. The index
            // must be rebuilt because every position after 0 shifts.
            _tasks.RemoveAll(t => t.Id == pickCode);
            DropTaskEntriesLocked(pickCode);
            _tasks.Insert(0, task);
            RebuildIndex();
            RebuildStats();
            Persist();
            Pump();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IntegrityCheckEnabled
    {
        get
        {
            lock (_sync)
            {
                return _integrityCheckEnabled;
            }
        }
        set
        {
            lock (_sync)
            {
                _integrityCheckEnabled = value;
            }
        }
    }

    public int MaxConcurrent
    {
        get
        {
            lock (_sync)
            {
                return _maxConcurrent;
            }
        }
        // Setting the value calls Pump immediately, inside the same lock section.
        set
        {
            lock (_sync)
            {
                _maxConcurrent = value;
                Pump();
            }
        }
    }

    /// <summary>
    /// Unlike MaxConcurrent, this auto-property is not guarded by _sync and does not call Pump.
    /// </summary>
    public int Connections { get; set; } = 4;

    /// <summary>
    /// Sums the sizes of the five per-task diagnostic maps.
    /// </summary>
    internal int DiagnosticStateCountForTesting
    {
        get
        {
            lock (_sync)
            {
                return _pendingFailure.Count + _taskStartedAt.Count + _retryTrace.Count + _retryTraceTotals.Count + _addressAttempts.Count;
            }
        }
    }

    internal int DownloadCacheCountForTesting
    {
        get
        {
            lock (_sync)
            {
                return _downloadUrls.Count + _downloadInfoCache.Count;
            }
        }
    }

    internal int LiveReceivedCountForTesting
    {
        get
        {
            lock (_sync)
            {
                return _liveReceived.Count;
            }
        }
    }

    internal int GroupNotificationStateCountForTesting
    {
        get
        {
            lock (_sync)
            {
                return _notifiedGroups.Count + _sealedGroups.Count;
            }
        }
    }

    internal int WaitingListCountForTesting
    {
        get
        {
            lock (_sync)
            {
                return _waitingList.Count;
            }
        }
    }

    /// <summary>
    /// Counts both live segment sources and those still closing.
    /// </summary>
    internal int LeasedCdnRequestCount
    {
        get
        {
            lock (_sync)
            {
                return _segTasks.Count + _closingSegmentTasks.Count;
            }
        }
    }

    internal int QueuedCdnRequestCount
    {
        get
        {
            lock (_sync)
            {
                return _pendingSegmentStarts.Count;
            }
        }
    }

    internal int CurrentUserBudget
    {
        get
        {
            lock (_sync)
            {
                return _currentUserBudget;
            }
        }
    }

    public TransferBatchProgress BatchProgress
    {
        get
        {
            lock (_sync)
            {
                return _batch.Progress;
            }
        }
    }

    public int TaskCount
    {
        get
        {
            lock (_sync)
            {
                return _tasks.Count;
            }
        }
    }

    // 指定目录的即时查询。保持可测试的静默函数：只报告实际探测到的大小。
    public Func<string, long?> AvailableDiskCapacity { get; set; } = DefaultAvailableDiskCapacity;

    public long DiskSpaceSafetyMargin { get; set; }

    public long SpeedLimitBytesPerSec { get; set; }

    public Action<DownloadTaskState>? OnCompleted { get; set; }

    public Action<DownloadGroupCompletion>? OnGroupFinished { get; set; }

    public TransferFailureLogger? FailureLogger { get; set; }

    /// <summary>
    /// Read when logging restored interrupted tasks. A null delegate leaves NetworkReachable empty
    /// in those log entries.
    /// </summary>
    public Func<bool>? NetworkReachable { get; set; }

    public Action? OnNetworkInterrupted { get; set; }

    public TimeSpan TransferStallTimeout { get; set; } = TimeSpan.FromSeconds(60);

    public int IdleLeftoverTotal => Volatile.Read(ref _idleLeftoverTotal);
}
