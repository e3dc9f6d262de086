/*
 * Wraps an UploadEngine that is already built so it satisfies IUploadEngineFacade, forwarding
 * every query and command, including PauseAll and ResumeAll, directly with no queueing or
 * deferral. The constructor hooks the engine's PropertyChanged and Dispose unhooks it. In between,
 * each engine property change is re-raised as a Changed event with no arguments, on the thread
 * where the engine raised it.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Upload;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>上传引擎：结构同 <see cref="DownloadEngineFacade"/> 但去掉下载独有的分段能力。</summary>
public sealed class UploadEngineFacade : IUploadEngineFacade, IDisposable
{
    private readonly UploadEngine _engine;

    public UploadEngineFacade(UploadEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
        _engine.PropertyChanged += OnEnginePropertyChanged;
    }

    public event Action? Changed;

    public IReadOnlyList<UploadTaskState> Tasks => _engine.Tasks;

    public IReadOnlyDictionary<string, long> Speeds => _engine.Speeds;

    public long TotalSpeed => _engine.TotalSpeed;

    public TransferBatchProgress BatchProgress => _engine.BatchProgress;

    /// <summary>
    /// Forwards the engine's own count rather than the interface default, which counts tasks that
    /// are neither completed nor canceled.
    /// </summary>
    public int PendingTotal => _engine.PendingTotal;

    public IReadOnlyDictionary<string, UploadGroupStats> GroupStats => _engine.GroupStats;

    public IReadOnlyList<string> SingleIds => _engine.SingleIds;

    public UploadTaskState? GetTask(string id) => _engine.GetTask(id);

    public void Pause(IReadOnlyList<string> ids) => _engine.Pause(ids);

    public void Resume(IReadOnlyList<string> ids) => _engine.Resume(ids);

    public void Cancel(IReadOnlyList<string> ids) => _engine.Cancel(ids);

    public void PauseAll() => _engine.PauseAll();

    public void ResumeAll() => _engine.ResumeAll();

    public void ClearCompleted() => _engine.ClearCompleted();

    public void Dispose()
    {
        _engine.PropertyChanged -= OnEnginePropertyChanged;
    }

    private void OnEnginePropertyChanged(object? sender, PropertyChangedEventArgs e) => Changed?.Invoke();
}
