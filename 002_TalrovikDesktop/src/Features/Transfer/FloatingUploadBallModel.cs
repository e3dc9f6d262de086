/*
 * Summarises upload and download activity for a UI binding: each direction gets a speed, a batch
 * progress fraction and one status text. Engine Changed events are coalesced. The first event arms
 * a one-shot timer, and later events are absorbed until it fires. The timer callback posts to the
 * Avalonia UI thread, where RefreshNow reads both engines. RefreshNow raises a single
 * PropertyChanged only when some value differs. Dispose unsubscribes from both engines, stops the
 * timer and disposes either engine that implements IDisposable.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Avalonia.Threading;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Upload;

namespace Talrovik.Desktop.Features.Transfer;

internal sealed class FloatingUploadBallModel : INotifyPropertyChanged, IDisposable
{
    internal static readonly TimeSpan RefreshDebounce = TimeSpan.FromMilliseconds(100);

    private readonly IUploadEngineFacade _uploads;
    private readonly IDownloadEngineFacade _downloads;
    private readonly Timer _refreshTimer;
    private bool _disposed;
    /// <summary>
    /// Holds 0 or 1. A value of 1 means a refresh is already pending, so further engine events are
    /// ignored.
    /// </summary>
    private int _refreshScheduled;

    public FloatingUploadBallModel(IUploadEngineFacade uploads, IDownloadEngineFacade downloads)
    {
        ArgumentNullException.ThrowIfNull(uploads);
        ArgumentNullException.ThrowIfNull(downloads);
        _uploads = uploads;
        _downloads = downloads;
        // Created disarmed, with an infinite due time and no period. OnEngineChanged arms it for a
        // single shot. The callback runs off the UI thread, so it posts the refresh to the UI
        // thread.
        _refreshTimer = new Timer(
            _ => Dispatcher.UIThread.Post(OnRefreshTimerFired),
            state: null,
            dueTime: Timeout.InfiniteTimeSpan,
            period: Timeout.InfiniteTimeSpan);
        _uploads.Changed += OnEngineChanged;
        _downloads.Changed += OnEngineChanged;
        // Takes an initial snapshot so the properties are populated before any engine event
        // arrives.
        RefreshNow();
    }

    private void OnRefreshTimerFired()
    {
        // Clears the flag before reading the engines, so a change that arrives during the read
        // schedules another refresh instead of being lost.
        Volatile.Write(ref _refreshScheduled, 0);
        RefreshNow();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public long UploadSpeed { get; private set; }
    public long DownloadSpeed { get; private set; }
    public string? UploadStatus { get; private set; }
    public string? DownloadStatus { get; private set; }
    public double? UploadProgress { get; private set; }
    public double? DownloadProgress { get; private set; }

    /// <summary>
    /// A line shows when its speed is positive or it has a status. A task that is only Waiting
    /// therefore shows a line at zero speed.
    /// </summary>
    public bool ShowsUploadLine => UploadSpeed > 0 || UploadStatus is not null;
    public bool ShowsDownloadLine => DownloadSpeed > 0 || DownloadStatus is not null;
    public int ActiveLineCount => (ShowsUploadLine ? 1 : 0) + (ShowsDownloadLine ? 1 : 0);
    public bool HasActivity => ActiveLineCount > 0;

    private void OnEngineChanged()
    {
        if (_disposed)
            return;

        // For example, three events within 100 ms: the first swaps 0 to 1 and arms the timer, and
        // the other two see 1 and return. One refresh then runs about 100 ms after the first
        // event.
        if (Interlocked.CompareExchange(ref _refreshScheduled, 1, 0) == 0)
            _refreshTimer.Change(RefreshDebounce, Timeout.InfiniteTimeSpan);
    }

    internal void RefreshNow()
    {
        if (_disposed)
            return;

        long up = _uploads.TotalSpeed;
        long down = _downloads.TotalSpeed;
        string? uploadStatus = CurrentUploadStatus(_uploads);
        string? downloadStatus = CurrentDownloadStatus(_downloads);

        double? uploadProgress = _uploads.BatchProgress.Fraction;
        double? downloadProgress = _downloads.BatchProgress.Fraction;
        // Returns without notifying when every value is unchanged. Two null progress values
        // compare equal here.
        if (up == UploadSpeed && down == DownloadSpeed
            && uploadStatus == UploadStatus && downloadStatus == DownloadStatus
            && uploadProgress == UploadProgress && downloadProgress == DownloadProgress
            )
            return;

        UploadSpeed = up;
        DownloadSpeed = down;
        UploadStatus = uploadStatus;
        DownloadStatus = downloadStatus;
        UploadProgress = uploadProgress;
        DownloadProgress = downloadProgress;
        // An empty property name tells listeners that all properties changed, so derived ones such
        // as ShowsUploadLine are re-read too.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    private static string? CurrentUploadStatus(IUploadEngineFacade engine)
    {
        bool hasPreparing = false, hasHashing = false, hasRunning = false, hasWaiting = false;

        foreach (UploadGroupStats g in engine.GroupStats.Values)
        {
            hasPreparing |= g.PreparingCount > 0;
            hasHashing |= g.HashingCount > 0;
            hasRunning |= g.RunningCount > 0;
            hasWaiting |= g.WaitingCount > 0;
        }

        foreach (string id in engine.SingleIds)
        {
            UploadTaskState.Status? status = engine.GetTask(id)?.TaskStatus;
            if (status is not null)
            {
                switch (status.Value)
                {
                    case UploadTaskState.Status.Preparing: hasPreparing = true; break;
                    case UploadTaskState.Status.Hashing: hasHashing = true; break;
                    case UploadTaskState.Status.Running: hasRunning = true; break;
                    case UploadTaskState.Status.Waiting: hasWaiting = true; break;
                }
            }
            // Stops scanning single tasks once all four flags are set, because further tasks
            // cannot change the result.
            if (hasPreparing && hasHashing && hasRunning && hasWaiting) break;
        }

        // Priority is Preparing, then Running, then Hashing, then Waiting, so Running outranks
        // Hashing. Returns null when no flag is set.
        if (hasPreparing)
            return Localization.L.T("创建目录结构中…");
        if (hasRunning)
            return Localization.L.T("上传中");
        if (hasHashing)
            return Localization.L.T("计算SHA1");
        if (hasWaiting)
            return Localization.L.T("排队中");
        return null;
    }

    private static string? CurrentDownloadStatus(IDownloadEngineFacade engine)
    {
        bool hasPreparing = false, hasRunning = false, hasWaiting = false;

        foreach (DownloadGroupStats g in engine.GroupStats.Values)
        {
            hasPreparing |= g.PreparingCount > 0;
            hasRunning |= g.RunningCount > 0;
            hasWaiting |= g.WaitingCount > 0;
        }

        // Single downloads are counted per status by the engine rather than enumerated task by
        // task.
        hasPreparing |= engine.SingleCountFor(DownloadTaskState.Status.Preparing) > 0;
        hasRunning |= engine.SingleCountFor(DownloadTaskState.Status.Running) > 0;
        hasWaiting |= engine.SingleCountFor(DownloadTaskState.Status.Waiting) > 0;

        // Priority is Preparing, then Running, then Waiting.
        if (hasPreparing)
            return Localization.L.T("正在计算文件列表…");
        if (hasRunning)
            return Localization.L.T("下载中");
        if (hasWaiting)
            return Localization.L.T("排队中");
        return null;
    }

    public void Dispose()
    {
        // Repeated calls do nothing. The _disposed flag also turns late engine events and
        // already-posted refreshes into no-ops.
        if (_disposed)
            return;

        _disposed = true;
        _uploads.Changed -= OnEngineChanged;
        _downloads.Changed -= OnEngineChanged;
        _refreshTimer.Dispose();
        (_uploads as IDisposable)?.Dispose();
        (_downloads as IDisposable)?.Dispose();
    }
}
