/*
 * Gives UI consumers download and upload engine facades that can be built without waiting for the
 * engine itself. The constructor asks the TransferHost to fetch the engine in the background and
 * starts an unawaited observer. Until that task completes, every query returns an empty or zero
 * fallback and Changed stays silent. When the engine arrives it is stored and hooked for
 * PropertyChanged, and Changed fires once so views re-read. Commands never touch the cached field:
 * they are handed to the host's Dispatch and resolve the engine from the host when they run, while
 * a shared _disposed flag stops late loads and queued commands.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Upload;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// 延后加载下载引擎。引擎首次访问可能会触发存储初始化，
/// 消费者（包括仅引用 UI 属性的组件）都不应阻塞启动 UI 线程。
/// </summary>
public sealed class DeferredDownloadEngineFacade : IDownloadEngineFacade, IDisposable
{
    /// <summary>
    /// Shared empty fallbacks, allocated once and returned whenever the engine is not loaded yet,
    /// so callers must only read them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, long> EmptyLongMap =
        new Dictionary<string, long>(StringComparer.Ordinal);

    private static readonly IReadOnlyDictionary<string, DownloadGroupStats> EmptyGroupMap =
        new Dictionary<string, DownloadGroupStats>(StringComparer.Ordinal);

    private static readonly IReadOnlySet<string> EmptyStringSet =
        new HashSet<string>(StringComparer.Ordinal);

    private readonly TransferHost _host;
    /// <summary>
    /// Completes with the engine resolved through host.DownloadEngine, or faults if that access
    /// throws; only ObserveLoadAsync awaits it.
    /// </summary>
    private readonly Task<DownloadEngine> _loadTask;
    /// <summary>
    /// Null until the load task succeeds; it stays null if the load fails or the facade is disposed
    /// first, so every query keeps returning fallbacks.
    /// </summary>
    private DownloadEngine? _engine;
    /// <summary>
    /// 0 while live and 1 after Dispose; it is an int so Interlocked and Volatile can be used
    /// across the load continuation and dispatched commands.
    /// </summary>
    private int _disposed;

    public DeferredDownloadEngineFacade(TransferHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        _loadTask = host.QueueBackground(() => host.DownloadEngine);
        // Not awaited: the constructor returns at once, and the method's own catch keeps a failed
        // load from surfacing as an unobserved task exception.
        ObserveLoadAsync();
    }

    public event Action? Changed;

    public IReadOnlyList<DownloadTaskState> Tasks => _engine?.Tasks ?? Array.Empty<DownloadTaskState>();

    public IReadOnlyDictionary<string, long> Speeds => _engine?.Speeds ?? EmptyLongMap;

    public IReadOnlyDictionary<string, long> GroupSpeeds => _engine?.GroupSpeeds ?? EmptyLongMap;

    /// <summary>
    /// Before load this allocates a new empty set on every call, unlike the shared static
    /// fallbacks.
    /// </summary>
    public IReadOnlySet<int> GetActiveSegmentIndices(string taskId) =>
        _engine?.GetActiveSegmentIndices(taskId) ?? new HashSet<int>();

    public long TotalSpeed => _engine?.TotalSpeed ?? 0L;

    public TransferBatchProgress BatchProgress => _engine?.BatchProgress ?? default;

    public int PendingTotal => _engine?.PendingTotal ?? 0;

    public IReadOnlyDictionary<string, DownloadGroupStats> GroupStats =>
        _engine?.GroupStats ?? EmptyGroupMap;

    public IReadOnlyList<string> SingleIds => _engine?.SingleIds ?? Array.Empty<string>();

    public IReadOnlySet<string> SingleIdsFor(DownloadTaskState.Status status) =>
        _engine?.SingleIdsFor(status) ?? EmptyStringSet;

    public IReadOnlyList<DownloadTaskState> SingleTasksFor(DownloadTaskState.Status status) =>
        _engine?.SingleTasksFor(status) ?? Array.Empty<DownloadTaskState>();

    public int SingleCountFor(DownloadTaskState.Status status) =>
        _engine?.SingleCountFor(status) ?? 0;

    public DownloadTaskState? GetTask(string id) => _engine?.GetTask(id);

    /// <summary>
    /// Commands issued before the engine has loaded are not dropped, because Queue resolves the
    /// engine from the host when the dispatched action runs.
    /// </summary>
    public void Pause(IReadOnlyList<string> ids) => Queue(engine => engine.Pause(ids));

    public void Resume(IReadOnlyList<string> ids) => Queue(engine => engine.Resume(ids));

    public void Cancel(IReadOnlyList<string> ids) => Queue(engine => engine.Cancel(ids));

    public void ClearCompleted() => Queue(engine => engine.ClearCompleted());

    public void ResolveNames(IReadOnlyDictionary<string, string> nameByPickCode) =>
        Queue(engine => engine.ResolveNames(nameByPickCode));

    public void Dispose()
    {
        // Exchange makes Dispose idempotent: only the first caller, which sees 0, goes on to
        // unhook.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // If loading has not finished there is nothing to unhook; ObserveLoadAsync will see the
        // flag and skip subscribing.
        var loaded = _engine;
        if (loaded is not null)
        {
            loaded.PropertyChanged -= OnEnginePropertyChanged;
        }
    }

    private async Task ObserveLoadAsync()
    {
        try
        {
            // ConfigureAwait(false) means the continuation, including the Changed invocation
            // below, need not return to the constructing context, so handlers must marshal for
            // themselves.
            DownloadEngine engine = await _loadTask.ConfigureAwait(false);
            // A facade disposed while loading must not subscribe, or the engine would keep raising
            // into a handler nobody unhooks.
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            _engine = engine;
            engine.PropertyChanged += OnEnginePropertyChanged;
            // A single notification that data is now available; later changes arrive through
            // OnEnginePropertyChanged.
            Changed?.Invoke();
        }
        catch (Exception)
        {
            // 具体存储故障由下载引擎访问点展示。延后 facade 不能因为旧视图生命周期强制加载而触发未观察异常。
        }
    }

    /// <summary>
    /// The flag is checked when the dispatched action runs, not when it is queued, so a command
    /// queued just before Dispose is skipped.
    /// </summary>
    private void Queue(Action<DownloadEngine> operation)
    {
        _host.Dispatch(() =>
        {
            if (Volatile.Read(ref _disposed) == 0)
            {
                // Uses the host's engine property rather than _engine, so the command works even
                // if the observer has not stored the engine yet.
                operation(_host.DownloadEngine);
            }
        });
    }

    /// <summary>
    /// Every engine property change, whatever its name, becomes one Changed event with no
    /// arguments.
    /// </summary>
    private void OnEnginePropertyChanged(object? sender, PropertyChangedEventArgs e) => Changed?.Invoke();
}

/// <summary>上传引擎的延后加载形式；保持与下载 facade 一致的生命周期契约。</summary>
public sealed class DeferredUploadEngineFacade : IUploadEngineFacade, IDisposable
{
    /// <summary>
    /// Fallbacks for the upload facade; there is no empty-set fallback because it exposes no
    /// per-status single-id query.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, long> EmptyLongMap =
        new Dictionary<string, long>(StringComparer.Ordinal);

    private static readonly IReadOnlyDictionary<string, UploadGroupStats> EmptyGroupMap =
        new Dictionary<string, UploadGroupStats>(StringComparer.Ordinal);

    private readonly TransferHost _host;
    private readonly Task<UploadEngine> _loadTask;
    private UploadEngine? _engine;
    private int _disposed;

    public DeferredUploadEngineFacade(TransferHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        // Resolves host.UploadEngine in the background, mirroring the download constructor.
        _loadTask = host.QueueBackground(() => host.UploadEngine);
        ObserveLoadAsync();
    }

    public event Action? Changed;

    public IReadOnlyList<UploadTaskState> Tasks => _engine?.Tasks ?? Array.Empty<UploadTaskState>();

    public IReadOnlyDictionary<string, long> Speeds => _engine?.Speeds ?? EmptyLongMap;

    public long TotalSpeed => _engine?.TotalSpeed ?? 0L;

    public TransferBatchProgress BatchProgress => _engine?.BatchProgress ?? default;

    public int PendingTotal => _engine?.PendingTotal ?? 0;

    public IReadOnlyDictionary<string, UploadGroupStats> GroupStats =>
        _engine?.GroupStats ?? EmptyGroupMap;

    public IReadOnlyList<string> SingleIds => _engine?.SingleIds ?? Array.Empty<string>();

    public UploadTaskState? GetTask(string id) => _engine?.GetTask(id);

    public void Pause(IReadOnlyList<string> ids) => Queue(engine => engine.Pause(ids));

    public void Resume(IReadOnlyList<string> ids) => Queue(engine => engine.Resume(ids));

    public void Cancel(IReadOnlyList<string> ids) => Queue(engine => engine.Cancel(ids));

    /// <summary>
    /// PauseAll and ResumeAll exist only on the upload side and are queued the same way as the
    /// id-based commands.
    /// </summary>
    public void PauseAll() => Queue(engine => engine.PauseAll());

    public void ResumeAll() => Queue(engine => engine.ResumeAll());

    public void ClearCompleted() => Queue(engine => engine.ClearCompleted());

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        var loaded = _engine;
        if (loaded is not null)
        {
            loaded.PropertyChanged -= OnEnginePropertyChanged;
        }
    }

    private async Task ObserveLoadAsync()
    {
        try
        {
            UploadEngine engine = await _loadTask.ConfigureAwait(false);
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            _engine = engine;
            engine.PropertyChanged += OnEnginePropertyChanged;
            // The same one-time refresh as on the download side.
            Changed?.Invoke();
        }
        catch (Exception)
        {
            // 具体存储故障由上传引擎访问点展示。延后 facade 不能因为旧视图生命周期强制加载而触发未观察异常。
        }
    }

    private void Queue(Action<UploadEngine> operation)
    {
        _host.Dispatch(() =>
        {
            if (Volatile.Read(ref _disposed) == 0)
            {
                operation(_host.UploadEngine);
            }
        });
    }

    private void OnEnginePropertyChanged(object? sender, PropertyChangedEventArgs e) => Changed?.Invoke();
}
