/*
 * Wraps a holder of download and upload engines so callers can enqueue transfers, change limits
 * and switch accounts without touching the engines directly. Each engine is taken from the holder
 * on first access under _sync. It is then wired to forward its callbacks into the host's events
 * and given any settings and network hooks stored earlier. Settings calls store the value first
 * and push it to an engine only if that engine already exists. With deferOperations set, Dispatch
 * chains each control operation behind the previous one on the thread pool, so they run one at a
 * time in call order; otherwise it runs them inline. The dispatchers and adapters built in the
 * constructor all route back through this host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zalbelor.Net;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Upload;
using Zalbelor.Net.Video;
using Talrovik.Desktop.Features.FamilyShare;
using Talrovik.Desktop.Features.Preview;
using Talrovik.Desktop.Features.Settings;

namespace Talrovik.Desktop.Features.Transfer;

public sealed class TransferHost : IDisposable
{
    private readonly TransferEnginesHolder _engines;
    private readonly bool _ownsEngines;
    /// <summary>
    /// When true, Dispatch queues work onto the background chain; when false, it runs on the
    /// caller's thread.
    /// </summary>
    private readonly bool _deferOperations;
    /// <summary>
    /// _sync guards the engine fields, stored settings, account and disposal flag; _backgroundSync
    /// guards only the chain tail, so queueing work never takes _sync.
    /// </summary>
    private readonly object _sync = new();
    private readonly object _backgroundSync = new();
    /// <summary>
    /// Tail of the background chain. It is the error-swallowing wrapper of the last queued task, so
    /// it never faults and a failed operation does not stop later ones.
    /// </summary>
    private Task _backgroundTail = Task.CompletedTask;
    private readonly NetworkReachabilityMonitor? _networkMonitor;
    private readonly bool _ownsNetworkMonitor;
    private DownloadEngine? _download;
    private UploadEngine? _upload;
    /// <summary>
    /// Set immediately by SwitchAccount while the engines switch later on the background chain, so
    /// it can differ from the holder's account until that queued switch runs.
    /// </summary>
    private string _requestedAccount;
    private TransferFailureLogger? _failureLogger;
    private bool _failureLogEnabled;
    // 各引擎字段尚未由设置加载路径写入前为 null，延后到引擎实例化时应用。
    private int? _maxConcurrentDownloads;
    private int? _maxConcurrentUploads;
    private long? _downloadSpeedLimit;
    private bool? _downloadIntegrityCheckEnabled;
    private long? _uploadSpeedLimit;
    private bool _disposed;

    public string Account
    {
        get { lock (_sync) return _requestedAccount; }
    }

    /// <summary>
    /// The engine callbacks wired in the getters below invoke whichever handlers are attached when
    /// they fire, so subscribers can attach before any engine exists.
    /// </summary>
    public event Action<UploadTaskState>? UploadCompleted;
    public event Action<DownloadTaskState>? DownloadCompleted;
    public event Action<UploadTaskState, Exception>? UploadFailed;
    public event Action<UploadGroupCompletion>? UploadGroupFinished;
    public event Action<string>? UploadDirectorySettled;
    public event Action<DownloadGroupCompletion>? DownloadGroupFinished;

    public DownloadEngine DownloadEngine
    {
        get
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // The first access takes the engine from the holder and wires it; later calls
                // return the same instance until disposal.
                if (_download is null)
                {
                    _download = _engines.Download;
                    _download.OnCompleted = task => DownloadCompleted?.Invoke(task);
                    _download.OnGroupFinished = completion => DownloadGroupFinished?.Invoke(completion);
                    // Runs while _sync is held, so the stored settings it reads cannot change
                    // midway.
                    ApplySideChannels(_download);
                }
                return _download;
            }
        }
    }

    public UploadEngine UploadEngine
    {
        get
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_upload is null)
                {
                    _upload = _engines.Upload;
                    _upload.OnCompleted = task => UploadCompleted?.Invoke(task);
                    _upload.OnGroupFinished = completion => UploadGroupFinished?.Invoke(completion);
                    _upload.OnFailed = (task, error) => UploadFailed?.Invoke(task, error);
                    _upload.OnDirectorySettled = dirId => UploadDirectorySettled?.Invoke(dirId);
                    ApplySideChannels(_upload);
                }
                return _upload;
            }
        }
    }

    public TransferDownloadDispatcher Downloads { get; }
    public TransferUploadDispatcher Uploads { get; }
    public ITransferLimits Limits { get; }
    public IUploadCompletionEvents UploadEvents { get; }

    /// <summary>生产入口：所有入队和调度操作排入后台执行。</summary>
    public TransferHost(ApiClient apiClient, string stateDirectory)
        : this(new TransferEnginesHolder(apiClient, stateDirectory), ownsEngines: true, deferOperations: true,
               networkMonitor: new NetworkReachabilityMonitor(),
               ownsNetworkMonitor: true)
    { }

    /// <summary>
    /// The dispatchers and adapters are built before the monitor starts, and from then on the
    /// monitor's reachable event resumes network-interrupted tasks in whichever engines exist.
    /// </summary>
    public TransferHost(TransferEnginesHolder engines, bool ownsEngines = false, bool deferOperations = false, NetworkReachabilityMonitor? networkMonitor = null, bool ownsNetworkMonitor = false)
    {
        ArgumentNullException.ThrowIfNull(engines);
        _engines = engines;
        _ownsEngines = ownsEngines;
        _deferOperations = deferOperations;
        _requestedAccount = engines.Account;
        Downloads = new TransferDownloadDispatcher(this);
        Uploads = new TransferUploadDispatcher(this);
        Limits = new TransferLimitsAdapter(this);
        UploadEvents = new UploadCompletionEventsAdapter(this);
        _networkMonitor = networkMonitor;
        _ownsNetworkMonitor = ownsNetworkMonitor;
        if (_networkMonitor is not null)
        {
            _networkMonitor.OnBecameReachable += ResumeNetworkInterrupted;
            _networkMonitor.Start();
        }
    }

    // 失败日志目录布局：本地数据目录/transfer-failure-logs。
    public static string FailureLogDirectory(string localDataDirectory)
        => Path.Combine(localDataDirectory, "transfer-failure-logs");

    // 关闭即停止写盘；开启时按需创建日志器并下发到已实例化的引擎。
    public void SetFailureLogging(bool enabled, string directory, string appVersion = "")
    {
        // The logger is created once and kept when logging is turned off, so re-enabling reuses it
        // and later directory or version arguments are ignored. The holder and any existing
        // engines receive the same value, or null when disabled.
        ArgumentException.ThrowIfNullOrEmpty(directory);
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _failureLogEnabled = enabled;
            if (enabled && _failureLogger is null)
                _failureLogger = new TransferFailureLogger(directory, appVersion);
            TransferFailureLogger? logger = enabled ? _failureLogger : null;
            _engines.FailureLogger = logger;
            if (_download is not null) _download.FailureLogger = logger;
            if (_upload is not null) _upload.FailureLogger = logger;
        }
    }

    // 设置值先在宿主暂存，引擎已实例化时立即应用。
    internal void SetDownloadIntegrityCheckEnabled(bool value)
    {
        // Stores the value under _sync, then sets it on the engine outside the lock, so engine
        // code runs without holding _sync. If the engine does not exist yet, ApplySideChannels
        // applies the stored value when it is created. The setters below follow the same pattern.
        DownloadEngine? engine;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _downloadIntegrityCheckEnabled = value;
            engine = _download;
        }
        if (engine is not null) engine.IntegrityCheckEnabled = value;
    }

    internal void SetMaxConcurrentDownloads(int value)
    {
        DownloadEngine? engine;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _maxConcurrentDownloads = value;
            engine = _download;
        }
        if (engine is not null) engine.MaxConcurrent = value;
    }

    internal void SetMaxConcurrentUploads(int value)
    {
        UploadEngine? engine;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _maxConcurrentUploads = value;
            engine = _upload;
        }
        if (engine is not null) engine.MaxConcurrent = value;
    }

    internal void SetDownloadSpeedLimit(long bytesPerSecond)
    {
        DownloadEngine? engine;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _downloadSpeedLimit = bytesPerSecond;
            engine = _download;
        }
        if (engine is not null) engine.SpeedLimitBytesPerSec = bytesPerSecond;
    }

    internal void SetUploadSpeedLimit(long bytesPerSecond)
    {
        UploadEngine? engine;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _uploadSpeedLimit = bytesPerSecond;
            engine = _upload;
        }
        if (engine is not null) engine.SpeedLimitBytesPerSec = bytesPerSecond;
    }

    // 引擎实例化时重新应用暂存的设置值与网络侧路。
    private void ApplySideChannels(DownloadEngine engine)
    {
        // Only values that were set are applied, so the engine keeps its own defaults for the
        // rest.
        if (_downloadIntegrityCheckEnabled is { } integrity) engine.IntegrityCheckEnabled = integrity;
        if (_maxConcurrentDownloads is { } download) engine.MaxConcurrent = download;
        if (_downloadSpeedLimit is { } downloadLimit) engine.SpeedLimitBytesPerSec = downloadLimit;
        // Follows the current flag, so disabling logging before the engine is created leaves it
        // without a logger.
        engine.FailureLogger = _failureLogEnabled ? _failureLogger : null;
        // Copied into a local so the lambdas capture the monitor itself rather than the host.
        NetworkReachabilityMonitor? monitor = _networkMonitor;
        if (monitor is not null)
        {
            engine.NetworkReachable = () => monitor.IsConnected;
            engine.OnNetworkInterrupted = monitor.NoteUnreachable;
        }
    }

    private void ApplySideChannels(UploadEngine engine)
    {
        if (_maxConcurrentUploads is { } upload) engine.MaxConcurrent = upload;
        if (_uploadSpeedLimit is { } uploadLimit) engine.SpeedLimitBytesPerSec = uploadLimit;
        engine.FailureLogger = _failureLogEnabled ? _failureLogger : null;
        NetworkReachabilityMonitor? monitor = _networkMonitor;
        if (monitor is not null)
        {
            engine.NetworkReachable = () => monitor.IsConnected;
            engine.OnNetworkInterrupted = monitor.NoteUnreachable;
        }
    }

    /// <summary>
    /// Called by the monitor's reachable event. Engine references are read under _sync, and the
    /// resume itself goes through Dispatch so it joins the ordered background chain when deferring.
    /// </summary>
    internal void ResumeNetworkInterrupted()
    {
        DownloadEngine? download;
        UploadEngine? upload;
        lock (_sync)
        {
            if (_disposed) return;
            download = _download;
            upload = _upload;
        }
        // With neither engine created there are no tasks to resume.
        if (download is null && upload is null) return;
        Dispatch(() =>
        {
            download?.ResumeNetworkInterrupted();
            upload?.ResumeNetworkInterrupted();
        });
    }

    public void SwitchAccount(string userId)
    {
        // Blank or whitespace ids are recorded as "anonymous", while the holder still receives the
        // id as passed.
        string requested = string.IsNullOrWhiteSpace(userId) ? "anonymous" : userId;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _requestedAccount = requested;
        }
        // The engine switch is queued, so it runs after any operations already queued for the
        // previous account.
        Dispatch(() =>
        {
            _engines.SwitchAccount(userId);
        });
    }

    internal void ResumeUnfinishedTasks(string account)
    {
        Dispatch(() =>
        {
            DownloadEngine download;
            UploadEngine upload;
            lock (_sync)
            {
                // Both the requested account and the holder's account must equal the argument, so
                // a resume queued for one account does nothing if a switch to another was
                // requested or completed since.
                if (_disposed || !string.Equals(_requestedAccount, account, StringComparison.Ordinal) ||
                    !string.Equals(_engines.Account, account, StringComparison.Ordinal))
                    return;
                // The engine getters lock _sync again; Monitor locks are reentrant on the same
                // thread, so this does not deadlock.
                download = DownloadEngine;
                upload = UploadEngine;
            }
            // Downloads resume when Paused or Waiting, except folder placeholders.
            string[] downloadIds = download.Tasks
                .Where(task => task.TaskStatus is DownloadTaskState.Status.Paused or DownloadTaskState.Status.Waiting && !task.IsFolderPlaceholder)
                .Select(task => task.Id).ToArray();
            // Uploads resume when Paused or Running, and only if ungrouped or given a non-empty
            // target directory id.
            string[] uploadIds = upload.Tasks
                .Where(task => task.TaskStatus is UploadTaskState.Status.Paused or UploadTaskState.Status.Running &&
                               (task.GroupId is null || task.TargetDirectoryId.Length > 0))
                .Select(task => task.Id).ToArray();
            download.Resume(downloadIds);
            upload.Resume(uploadIds);
        });
    }

    // 入队与调度属于控制操作，排到后台线程，不阻塞 UI
    internal void Dispatch(Action operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Observe swallows errors from the queued task, so the caller gets neither a result nor an
        // exception.
        if (_deferOperations) Observe(QueueBackground(operation));
        else operation();
    }

    internal Task<T> QueueBackground<T>(Func<T> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        lock (_backgroundSync)
        {
            // Example: if A is queued and then B, B first awaits A's wrapped tail and only then
            // starts on the thread pool, so B never overlaps A, even if A throws.
            Task<T> task = RunAfterAsync(_backgroundTail, operation);
            // The tail is replaced under _backgroundSync, so two concurrent callers chain one
            // behind the other rather than both behind the same predecessor.
            _backgroundTail = ObserveCompletionAsync(task);
            return task;
        }
    }

    /// <summary>
    /// Adapts an action to the generic overload; the true result is only a placeholder for the
    /// Task&lt;T&gt; signature.
    /// </summary>
    internal Task QueueBackground(Action operation)
        => QueueBackground(() =>
        {
            operation();
            return true;
        });

    /// <summary>
    /// Returns the tail as of this call; it completes once every operation queued so far has
    /// finished, successfully or not.
    /// </summary>
    internal Task DrainBackgroundForTestingAsync()
    {
        lock (_backgroundSync) return _backgroundTail;
    }

    private static async Task<T> RunAfterAsync<T>(Task previous, Func<T> operation)
    {
        await previous.ConfigureAwait(false);
        // Task.Run moves the work off whichever thread completed the previous task.
        return await Task.Run(operation).ConfigureAwait(false);
    }

    private static async Task ObserveCompletionAsync(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch (Exception) { }
    }

    /// <summary>
    /// Fire-and-forget; the wrapper task is discarded.
    /// </summary>
    private static void Observe(Task task) => _ = ObserveCompletionAsync(task);

    public void Dispose()
    {
        // Second and later calls return immediately. The completion, group and failure callbacks
        // are cleared, and the monitor and holder are disposed only when the host owns them.
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            if (_networkMonitor is not null)
            {
                _networkMonitor.OnBecameReachable -= ResumeNetworkInterrupted;
                if (_ownsNetworkMonitor) _networkMonitor.Dispose();
            }
            if (_download is not null)
            {
                _download.OnCompleted = null;
                _download.OnGroupFinished = null;
            }
            if (_upload is not null)
            {
                _upload.OnCompleted = null;
                _upload.OnGroupFinished = null;
                _upload.OnFailed = null;
            }
            if (_ownsEngines) _engines.Dispose();
        }
    }

    /// <summary>
    /// Both delegate straight to the holder without checking the disposal flag.
    /// </summary>
    public bool HasPendingTerminationFlush => _engines.HasLiveEngines;
    public Task PrepareForTerminationAsync() => _engines.PrepareForTerminationAsync();
}

public sealed class TransferDownloadDispatcher : IShareDownloadDispatcher, IPhotoDownloadDispatcher
{
    private readonly Func<DownloadEngine> _engine;
    private readonly Action<Action>? _dispatch;

    /// <summary>
    /// An instance built here runs every call inline on the caller's thread.
    /// </summary>
    public TransferDownloadDispatcher(Func<DownloadEngine> engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
    }

    internal TransferDownloadDispatcher(TransferHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        // The engine is resolved inside the dispatched operation, so on a deferring host the
        // engine is created, and the call runs, on the background chain.
        _engine = () => host.DownloadEngine;
        _dispatch = host.Dispatch;
    }

    public void Enqueue(DownloadEngine.DownloadResolver resolver, string id, string fileName, long fileSize, string destinationDirectory)
        => Dispatch(() => _engine().Enqueue(resolver, id, fileName, fileSize, destinationDirectory));

    // 视频预览下载可附带期望的 SHA1，交由引擎校验。
    public void Enqueue(string pickCode, string fileName, long fileSize, string destinationDirectory, string? expectedSha1 = null)
        => Dispatch(() => _engine().Enqueue(pickCode, fileName, fileSize, destinationDirectory, expectedSha1: expectedSha1));

    // 字幕经由专属通道入队。
    public void EnqueueSubtitle(SubtitleTrack track, string? videoPickCode, string destinationDirectory)
        => Dispatch(() => _engine().EnqueueSubtitle(track, videoPickCode, destinationDirectory));

    private void Dispatch(Action operation)
    {
        if (_dispatch is null) operation();
        else _dispatch(operation);
    }
}

public sealed class TransferUploadDispatcher : IShareUploadDispatcher
{
    private readonly Func<UploadEngine> _engine;
    private readonly Action<Action>? _dispatch;

    public TransferUploadDispatcher(Func<UploadEngine> engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
    }

    internal TransferUploadDispatcher(TransferHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _engine = () => host.UploadEngine;
        _dispatch = host.Dispatch;
    }

    /// <summary>
    /// Same routing as the download dispatcher: inline without a host, otherwise through the host's
    /// Dispatch.
    /// </summary>
    public void Enqueue(IReadOnlyList<string> filePaths, string targetDirectoryId, string shareId)
    {
        if (_dispatch is null) _engine().Enqueue(filePaths, targetDirectoryId, shareId);
        else _dispatch(() => _engine().Enqueue(filePaths, targetDirectoryId, shareId));
    }

    public void EnqueuePrepared(IReadOnlyList<UploadItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        if (_dispatch is null) _engine().EnqueuePrepared(items);
        else _dispatch(() => _engine().EnqueuePrepared(items));
    }
}

internal sealed class TransferLimitsAdapter : ITransferLimits
{
    private readonly TransferHost _host;

    internal TransferLimitsAdapter(TransferHost host) => _host = host;

    public void SetDownloadIntegrityCheckEnabled(bool value) => _host.SetDownloadIntegrityCheckEnabled(value);
    public void SetMaxConcurrentDownloads(int value) => _host.SetMaxConcurrentDownloads(value);
    public void SetMaxConcurrentUploads(int value) => _host.SetMaxConcurrentUploads(value);
    public void SetDownloadSpeedLimit(long bytesPerSecond) => _host.SetDownloadSpeedLimit(bytesPerSecond);
    public void SetUploadSpeedLimit(long bytesPerSecond) => _host.SetUploadSpeedLimit(bytesPerSecond);
}

internal sealed class UploadCompletionEventsAdapter : IUploadCompletionEvents
{
    private readonly TransferHost _host;

    internal UploadCompletionEventsAdapter(TransferHost host)
    {
        _host = host;
        _host.UploadCompleted += OnUploadCompleted;
        _host.UploadDirectorySettled += OnDirectorySettled;
    }

    private void OnDirectorySettled(string dirId)
    {
        // Empty directory ids are dropped, so subscribers only receive non-empty ids.
        if (dirId.Length > 0) UploadDirectorySettled?.Invoke(dirId);
    }

    public event Action<string>? UploadTaskCompleted;
    public event Action<string>? UploadDirectorySettled;

    private void OnUploadCompleted(UploadTaskState task)
    {
        // Completions without a target directory id are dropped; subscribers get the directory id,
        // not the task.
        if (task.TargetDirectoryId.Length > 0) UploadTaskCompleted?.Invoke(task.TargetDirectoryId);
    }
}
