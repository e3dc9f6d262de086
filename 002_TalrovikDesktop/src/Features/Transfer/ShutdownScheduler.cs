/*
 * Turns transfer-engine activity into a shutdown-after-transfer countdown, and also provides bulk
 * pause and resume for uploads and downloads. Enabling through SetEnabled or
 * SyncWithStoredPreference wires observation once and passes the current active work total to
 * ShutdownAfterTransferArming. Engine notifications are merged into one evaluation per second and
 * posted to the UI thread. Each effect the arming returns either presents or dismisses the
 * countdown, and a settle recheck timer is re-armed whenever the arming asks for one.
 * TransferBulkActions orders folder suspension and resumption around the engine pause and resume
 * calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Talrovik.Desktop.Platform.Power;
using Zalbelor.Net.Transfer;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>「传输完成后关机」调度：静止判定委托 ShutdownAfterTransferArming；
/// 倒计时界面经 IShutdownCountdownPresenter 呈现，关机走 ISystemShutdown。</summary>
public sealed class ShutdownScheduler : IDisposable
{
    /// <summary>
    /// Used when the constructor receives no countdownSeconds.
    /// </summary>
    public const int DefaultCountdownSeconds = 60;

    private readonly SettingsStore _settings;
    private readonly Func<int> _activeWorkTotal;
    private readonly Func<int> _taskCount;
    private readonly Func<int> _leftoverCount;
    private readonly IShutdownCountdownPresenter _presenter;
    private readonly ISystemShutdown _shutdown;
    private readonly Func<DateTime> _clock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<Action> _post;
    private readonly int _countdownSeconds;

    private readonly ShutdownAfterTransferArming _arming = new();
    /// <summary>
    /// 0 or 1, changed through Interlocked; 1 means a debounced evaluation is already pending.
    /// </summary>
    private int _refreshScheduled;
    /// <summary>
    /// Evaluate compares the task count against this value to detect a growing task list, and
    /// ApplyEnabled refreshes it so tasks that existed before enabling are not counted as growth.
    /// </summary>
    private int _lastTaskCount;
    /// <summary>
    /// Never reset, so EnsureObservation runs at most once for the lifetime of the scheduler.
    /// </summary>
    private bool _observing;
    /// <summary>
    /// Source for the single pending settle recheck; it is replaced after every Apply and
    /// FinishRound.
    /// </summary>
    private CancellationTokenSource? _settleRecheck;
    private bool _disposed;

    /// <summary>首次启用开关时调用一次的观察接线回调。</summary>
    public Action? EnsureObservation { get; set; }

    /// <summary>关机请求被拒后复位 UI（关两枚开关的回调，由宿主接线）。</summary>
    public Action? OnShutdownRejected { get; set; }

    public ShutdownScheduler(
        SettingsStore settings,
        Func<int> activeWorkTotal,
        Func<int> taskCount,
        Func<int> leftoverCount,
        IShutdownCountdownPresenter presenter,
        ISystemShutdown shutdown,
        Func<DateTime>? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Action<Action>? post = null,
        int? countdownSeconds = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(activeWorkTotal);
        ArgumentNullException.ThrowIfNull(taskCount);
        ArgumentNullException.ThrowIfNull(leftoverCount);
        ArgumentNullException.ThrowIfNull(presenter);
        ArgumentNullException.ThrowIfNull(shutdown);
        _settings = settings;
        _activeWorkTotal = activeWorkTotal;
        _taskCount = taskCount;
        _leftoverCount = leftoverCount;
        _presenter = presenter;
        _shutdown = shutdown;
        // Clock, delay and dispatch can be injected; the defaults are UTC time, Task.Delay and the
        // Avalonia UI thread dispatcher.
        _clock = clock ?? (() => DateTime.UtcNow);
        _delay = delay ?? Task.Delay;
        _post = post ?? (a => Avalonia.Threading.Dispatcher.UIThread.Post(a));
        _countdownSeconds = countdownSeconds ?? DefaultCountdownSeconds;
    }

    /// <summary>只读诊断：当前阶段。</summary>
    public ShutdownAfterTransferArming.Phase Phase => _arming.CurrentPhase;

    /// <summary>未开启持续（always）开关时清除单次开关。</summary>
    public static void ResetOnceIfNeeded(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The once switch is cleared only while the always switch is off.
        if (!settings.GetBool("shutdownAfterTransferAlways", @default: false))
            settings.SetBool("shutdownAfterTransferOnce", false);
    }

    /// <summary>按持久化偏好应用启用状态。</summary>
    public void SyncWithStoredPreference()
    {
        bool b = _settings.GetBool("shutdownAfterTransferOnce", @default: false)
                 || _settings.GetBool("shutdownAfterTransferAlways", @default: false);
        ApplyEnabled(b);
    }

    /// <summary>用户勾选开关时调用：任一开关开启即启用。
    /// 由宿主的开关 Checked/Unchecked 处理器调用。</summary>
    public void SetEnabled(bool once, bool always) => ApplyEnabled(once || always);

    private void ApplyEnabled(bool enabled)
    {
        if (enabled)
        {
            BeginObservingIfNeeded();
            // Snapshot the task count before the arming sees the new state, so the first Evaluate
            // compares against the count at enable time.
            _lastTaskCount = _taskCount();
            Apply(_arming.SetEnabled(true, _activeWorkTotal()));
        }
        else
        {
            Apply(_arming.SetEnabled(false, 0));
        }
    }

    private void BeginObservingIfNeeded()
    {
        if (_observing) return;
        _observing = true;
        EnsureObservation?.Invoke();
    }

    /// <summary>引擎状态更新入口：1s 去重（一个周期只评估一次），随后在 UI 线程评估。</summary>
    public void NotifyEnginesChanged()
    {
        // Exchange returns the previous value, so if a debounce is already pending this call
        // simply joins it; for example, ten notifications within one second lead to a single
        // Evaluate.
        if (Interlocked.Exchange(ref _refreshScheduled, 1) == 1) return;
        _ = DebounceThenEvaluateAsync();
    }

    private async Task DebounceThenEvaluateAsync()
    {
        // The delay is never cancelled, and any exception is swallowed so the posted reset still
        // runs; otherwise the flag would stay at 1 and block all later evaluations.
        try { await _delay(TimeSpan.FromSeconds(1), CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { /* 兜底：延时异常不影响评估 */ }
        _post(() =>
        {
            // The flag is cleared before evaluating, so a notification that arrives during
            // Evaluate schedules a fresh pass.
            Volatile.Write(ref _refreshScheduled, 0);
            if (!_disposed)
                Evaluate();
        });
    }

    private void Evaluate()
    {
        int tasks = _taskCount();
        // If the count was 3 and is now 5, growth is true; going from 5 to 4 gives false.
        bool taskListGrew = tasks > _lastTaskCount;
        _lastTaskCount = tasks;
        Apply(_arming.Update(_activeWorkTotal(), taskListGrew, _clock()));
    }

    private void Apply(ShutdownAfterTransferArming.Effect effect)
    {
        switch (effect)
        {
            case ShutdownAfterTransferArming.Effect.PresentCountdown:
                PresentCountdown();
                break;
            case ShutdownAfterTransferArming.Effect.DismissCountdown:
                _presenter.Dismiss();
                break;
        }
        // Runs after every effect, including none, so the recheck timer always matches the
        // arming's current need.
        ScheduleSettleRecheckIfNeeded();
    }

    /// <summary>NeedsSettleRecheck 为真时，在静止窗口之后排一次复查；重新安排即取消上一次。</summary>
    private void ScheduleSettleRecheckIfNeeded()
    {
        _settleRecheck?.Cancel();
        _settleRecheck?.Dispose();
        _settleRecheck = null;
        if (!_arming.NeedsSettleRecheck) return;
        var cts = new CancellationTokenSource();
        _settleRecheck = cts;
        _ = RecheckAsync(cts);
    }

    private async Task RecheckAsync(CancellationTokenSource cts)
    {
        // Waits the settle window plus 0.2 s so the recheck lands just after the window has
        // closed; a cancelled wait returns without evaluating.
        try { await _delay(ShutdownAfterTransferArming.SettleWindow + TimeSpan.FromSeconds(0.2), cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        _post(() =>
        {
            // The token is checked again because it can be cancelled after the delay completes but
            // before the posted action runs.
            if (!_disposed && !cts.IsCancellationRequested)
                Evaluate();
        });
    }

    private void PresentCountdown()
    {
        Console.Error.WriteLine("[shutdown] 传输已静止，弹出关机倒计时");
        // The presenter receives the countdown length, the leftover count, a callback that
        // requests shutdown and a callback that ends the round.
        _presenter.Present(
            _countdownSeconds,
            _leftoverCount(),
            new Action(ExecuteShutdown),
            new Action(FinishRound));
    }

    private void ExecuteShutdown()
    {
        // A successful request ends the round normally; a refused one turns shutdown off entirely.
        if (_shutdown.RequestShutdown())
        {
            FinishRound();
        }
        else
        {
            // 关机请求被拒：复位两枚开关并通知宿主。
            Console.Error.WriteLine("[shutdown] 关机请求被拒，复位开关");
            DisableBoth();
            OnShutdownRejected?.Invoke();
        }
    }

    /// <summary>一轮倒计时结束：未开持续开关时清除单次开关，并通知静止判定。</summary>
    private void FinishRound()
    {
        bool stillAlways = _settings.GetBool("shutdownAfterTransferAlways", @default: false);
        if (!stillAlways)
            _settings.SetBool("shutdownAfterTransferOnce", false);
        // The current active work is passed only when the always switch stays on; otherwise 0 is
        // passed.
        _arming.CountdownDidFinish(stillAlways: stillAlways, activeWorkNow: stillAlways ? _activeWorkTotal() : 0);
        ScheduleSettleRecheckIfNeeded();
    }

    private void DisableBoth()
    {
        _settings.SetBool("shutdownAfterTransferOnce", false);
        _settings.SetBool("shutdownAfterTransferAlways", false);
        // Passed through Apply so a dismiss effect and the recheck timer are handled.
        Apply(_arming.SetEnabled(false, 0));
    }

    public void Dispose()
    {
        // Posted callbacks check this flag, so evaluations that are still queued do nothing after
        // disposal.
        _disposed = true;
        _settleRecheck?.Cancel();
        _settleRecheck?.Dispose();
        _settleRecheck = null;
        _presenter.Dismiss();
    }
}

/// <summary>批量暂停/继续上传与下载的组合胶水。</summary>
public static class TransferBulkActions
{
    public static void PauseAllUploads(IUploadEngineFacade uploads, ITransferFolderOrchestrator folders)
    {
        ArgumentNullException.ThrowIfNull(uploads);
        ArgumentNullException.ThrowIfNull(folders);
        // 先挂起各上传分组，再暂停引擎。
        foreach (string id in uploads.GroupStats.Keys)
            folders.SuspendUploadFolder(id);
        uploads.PauseAll();
    }

    public static void ResumeAllUploads(IUploadEngineFacade uploads, ITransferFolderOrchestrator folders)
    {
        ArgumentNullException.ThrowIfNull(uploads);
        ArgumentNullException.ThrowIfNull(folders);
        // 先恢复上传分组，再恢复引擎。
        folders.ResumeAllUploadFolders();
        uploads.ResumeAll();
    }

    public static void PauseAllDownloads(IDownloadEngineFacade downloads, ITransferFolderOrchestrator folders)
    {
        ArgumentNullException.ThrowIfNull(downloads);
        ArgumentNullException.ThrowIfNull(folders);
        // 先停文件夹枚举，再暂停等待中/停止中的任务。
        folders.SuspendAllFolderEnumerations();
        // Waiting and Running tasks are copied into a list, so the id set is fixed before Pause is
        // called.
        var ids = new System.Collections.Generic.List<string>(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(downloads.Tasks, t => t.TaskStatus is DownloadTaskState.Status.Waiting or DownloadTaskState.Status.Running),
            t => t.Id));
        downloads.Pause(ids);
    }

    public static void ResumeAllDownloads(IDownloadEngineFacade downloads, ITransferFolderOrchestrator folders)
    {
        ArgumentNullException.ThrowIfNull(downloads);
        ArgumentNullException.ThrowIfNull(folders);
        // 继续已暂停/失败的任务。
        var ids = new System.Collections.Generic.List<string>(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(downloads.Tasks, t => t.TaskStatus is DownloadTaskState.Status.Paused or DownloadTaskState.Status.Failed),
            t => t.Id));
        downloads.Resume(ids);
        // 随后恢复文件夹枚举。
        folders.ResumeAllFolderEnumerations();
    }
}
