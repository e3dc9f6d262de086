/*
 * Adapts a ready DownloadEngine to IDownloadEngineFacade with no deferral: every query and command
 * forwards straight to the engine, so the caller must supply an engine that is already built. The
 * constructor subscribes to the engine's PropertyChanged and Dispose removes that subscription;
 * until then the engine holds a reference to this facade. Each property change, whatever its name,
 * collapses into a Changed event with no arguments, raised on whichever thread the engine raised
 * it.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using Zalbelor.Net.Transfer;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// 下载引擎的 ViewModel 适配层。转发属性变更通知、透传查询、统一操作调用。
/// 引擎 PropertyChanged 在非 UI 线程时 marshal 回 UI 由调用方自行处理——这层只负责引擎到 Changed 事件的单向转发。
/// </summary>
public sealed class DownloadEngineFacade : IDownloadEngineFacade, IDisposable
{
    private readonly DownloadEngine _engine;

    public DownloadEngineFacade(DownloadEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
        // Notifications start as soon as the facade is built, so Dispose must be called to detach
        // it from the engine.
        _engine.PropertyChanged += OnEnginePropertyChanged;
    }

    public event Action? Changed;

    public IReadOnlyList<DownloadTaskState> Tasks => _engine.Tasks;

    public IReadOnlyDictionary<string, long> Speeds => _engine.Speeds;

    public IReadOnlyDictionary<string, long> GroupSpeeds => _engine.GroupSpeeds;

    /// <summary>
    /// Forwards to the engine's own implementation, replacing the interface default that returns an
    /// empty set.
    /// </summary>
    public IReadOnlySet<int> GetActiveSegmentIndices(string taskId) => _engine.GetActiveSegmentIndices(taskId);

    public long TotalSpeed => _engine.TotalSpeed;

    public TransferBatchProgress BatchProgress => _engine.BatchProgress;

    public int PendingTotal => _engine.PendingTotal;

    public IReadOnlyDictionary<string, DownloadGroupStats> GroupStats => _engine.GroupStats;

    public IReadOnlyList<string> SingleIds => _engine.SingleIds;

    public IReadOnlySet<string> SingleIdsFor(DownloadTaskState.Status status) => _engine.SingleIdsFor(status);

    public IReadOnlyList<DownloadTaskState> SingleTasksFor(DownloadTaskState.Status status) =>
        _engine.SingleTasksFor(status);

    public int SingleCountFor(DownloadTaskState.Status status) => _engine.SingleCountFor(status);

    public DownloadTaskState? GetTask(string id) => _engine.GetTask(id);

    public void Pause(IReadOnlyList<string> ids) => _engine.Pause(ids);

    public void Resume(IReadOnlyList<string> ids) => _engine.Resume(ids);

    public void Cancel(IReadOnlyList<string> ids) => _engine.Cancel(ids);

    public void ClearCompleted() => _engine.ClearCompleted();

    public void ResolveNames(IReadOnlyDictionary<string, string> nameByPickCode) => _engine.ResolveNames(nameByPickCode);

    public void Dispose()
    {
        _engine.PropertyChanged -= OnEnginePropertyChanged;
    }

    private void OnEnginePropertyChanged(object? sender, PropertyChangedEventArgs e) => Changed?.Invoke();
}
