/*
 * Handles the player's background work that runs beside playback: a keep-awake toggle, a
 * five-second auto-next countdown, periodic and exit-time silent progress reports, transcode
 * polling, network speed sampling, and file actions on the current item such as star, pin, hide,
 * delete, move, copy, remark and share. Long operations run as fire-and-forget tasks off the UI
 * thread and send their results back through _dispatch. The pending countdown, report loop and
 * transcode poll each hold a CancellationTokenSource field that CancelTasks and Close cancel. Most
 * callbacks also compare a captured _loadGeneration with the current one, so work started for an
 * earlier video cannot change the state of a newer one.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Contacts;
using Zalbelor.Net.Files;
using Zalbelor.Net.Video;
using Talrovik.Desktop.Features.Settings;
using Talrovik.Desktop.Platform.Power;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 视频/音频播放器 ViewModel。计时器触发 + 后台长任务在独立 Task，结果经 _dispatch 封送回 UI 线程。
/// </summary>
public sealed partial class VideoPlayerViewModel : ObservableObject, IDisposable, IPlaybackProgressFlushable
{
    /// <summary>是否为年度 VIP。</summary>
    public bool IsAnnualVip => _isAnnualVip();

    /// <summary>当前生效的 EQ 增益：自定义或预设。</summary>
    public IReadOnlyList<float> EqEffectiveGains =>
        EqCustomGains ?? AudioEQPresetExtensions.Gains(EqPreset);

    /// <summary>当前活动引擎是否 FFmpeg（驱动视图注入 FFCoreVideoPlayer）。</summary>
    public bool IsFFmpegEngineActive => _currentEngine?.IsFFmpeg == true;

    /// <summary>当前正在打开/播放的 pickCode。</summary>
    internal string CurrentPickCode => _currentPickCode ?? "";

    /// <summary>上次刷新文件详情的异步任务（供测试等待）。</summary>
    internal Task? LastFilePropsTask { get; private set; }

    /// <summary>详情浮层转发上下文（为 null 时不转发）。</summary>
    public DetailShareContext? DetailShare { get; set; }

    /// <summary>进度上报已落盘；参数为所属目录 id，在 UI 线程回调。</summary>
    public Action<string>? ProgressReported { get; set; }

    /// <summary>入口被拒时回调（携播放提示）。</summary>
    public Action<PlayTip>? EntryDenied { get; set; }

    /// <summary>检测到音频光盘时回调。</summary>
    public System.Action<FileItem, VideoPlayInfo>? AudioDiscDetected { get; set; }

    private void UpdateSleepInhibition(bool active)
    {
        // A repeated request for the state already in effect does nothing, so the inhibitor is
        // called only on real transitions.
        if (_sleepInhibitionActive == active) return;

        // _sleepInhibitionActive changes only after SetActive succeeds, so a failed switch is
        // tried again on the next call instead of being recorded as done.
        try
        {
            _sleepInhibitor.SetActive(active);
            _sleepInhibitionActive = active;
        }
        catch (Exception ex)
        {
            FFCoreVideoPlayerEngine.PlayerDiag($"播放防休眠切换异常：{ex.Message}");
        }
    }

    /// <summary>播完后启动自动连播倒计时。</summary>
    private void StartAutoNextCountdown()
    {
        // The countdown length appears both in the diagnostic and as the first AutoNextCountdown
        // value shown to the view.
        const int countdownSeconds = 5;
        // Cancelling the earlier token makes any countdown still running exit at its next delay or
        // dispatch check, so only one countdown drives AutoNextCountdown.
        _autoNextCts?.Cancel();
        FFCoreVideoPlayerEngine.PlayerDiag(string.Create(CultureInfo.InvariantCulture,
            $"自动连播倒计时启动（{countdownSeconds}s）：位置 {Math.Max(CurrentTime, _lastKnownTime):0.0}s/时长 {KnownPlaybackDuration():0.0}s 状态={EngineState} 代际={_loadGeneration} 第 {PlaylistIndex + 1}/{Playlist.Count} 项"));
        AutoNextCountdown = countdownSeconds;
        // The generation is captured now so the loop can tell that a different item was opened (or
        // the page closed) while it waited.
        int generation = _loadGeneration;
        CancellationTokenSource cts = new();
        _autoNextCts = cts;
        _ = RunAutoNextAsync(countdownSeconds, generation, cts.Token);
    }

    private async Task RunAutoNextAsync(int countdownSeconds, int capturedGeneration, CancellationToken ct)
    {
        // Worked example with 5: each second remaining drops 5→4→3→2→1, and AutoNextCountdown
        // shows 4, 3, 2, 1 and then null when remaining reaches 0, after which the final dispatch
        // decides whether to advance.
        int remaining = countdownSeconds;
        while (remaining > 0)
        {
            try { await _delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            bool abort = false;
            _dispatch(() =>
            {
                // The cancel and generation check runs on the UI thread, the same thread that
                // increments _loadGeneration, and it clears the countdown display before stopping.
                if (ct.IsCancellationRequested || capturedGeneration != _loadGeneration)
                {
                    abort = true;
                    AutoNextCountdown = null;
                    return;
                }
                remaining--;
                AutoNextCountdown = remaining <= 0 ? null : remaining;
            });
            if (abort) return;
        }

        _dispatch(() =>
        {
            if (ct.IsCancellationRequested || capturedGeneration != _loadGeneration) return;
            // The switch happens only if the engine is still Ended or Paused; if the user started
            // playing or seeking during the countdown, the countdown is dropped instead of cutting
            // playback short.
            if (EngineState != EngineState.Ended && EngineState != EngineState.Paused)
            {
                FFCoreVideoPlayerEngine.PlayerDiag($"自动连播倒计时数完但引擎已离开播完形态（{EngineState}）→ 放弃切集");
                AutoNextCountdown = null;
                return;
            }
            FFCoreVideoPlayerEngine.PlayerDiag($"自动连播倒计时数完 → 切下一集（当前第 {PlaylistIndex + 1}/{Playlist.Count} 项，代际={_loadGeneration}）");
            PlayNext();
        });
    }

    /// <summary>切集/关闭自动连播倒计时。</summary>
    public void StopAutoNext()
    {
        // AutoNextCountdown is non-null only while a countdown is visible, so the diagnostic is
        // logged only when a countdown is actually removed.
        if (AutoNextCountdown is { } n) FFCoreVideoPlayerEngine.PlayerDiag($"撤下自动连播倒计时（剩余 {n}s）");
        _autoNextCts?.Cancel();
        _autoNextCts = null;
        AutoNextCountdown = null;
    }

    #region 上报 / 进度

    /// <summary>开启周期上报（后台线程）。</summary>
    private void StartReportTimer()
    {
        // Restarting cancels the previous loop so that only one periodic reporter runs at a time.
        _reportCts?.Cancel();
        CancellationTokenSource cts = new();
        _reportCts = cts;
        _ = RunReportTimerAsync(cts.Token);
    }

    private async Task RunReportTimerAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The first report happens after one full ReportInterval, not at once. A cancelled
            // delay ends the loop without a final report.
            try { await _delay(ReportInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            await ReportProgressAsync().ConfigureAwait(false);
        }
    }

    /// <summary>上报当前进度（退出兜底，fire-and-forget）。</summary>
    private void ReportProgressNow()
    {
        // force: true writes the playlist entry even when the whole second has not changed since
        // the last sync.
        SyncCurrentPlaylistProgress(force: true);
        // 按 (pickCode, 整秒秒数, 所属目录 id) 快照后触发后台单次上报，之后即便 _currentPickCode 被改写也不影响该次上报
        if (_currentPickCode is { Length: > 0 } pc
            && CurrentTime > 0) ReportSilentAsync(pc, (int)CurrentTime, OwningDirectoryId());
    }

    /// <summary>静默上报（silenced=1），落盘成功后转发完成通知。</summary>
    private async Task ReportSilentAsync(string pickCode, int seconds, string? dirId)
    {
        // Errors are swallowed and the completion callback is skipped, so listeners are told only
        // about reports that the history service accepted.
        try { await _historyService.ReportProgressAsync(pickCode, seconds, silenced: 1).ConfigureAwait(false); }
        catch (Exception) { return; }
        NotifyProgressReported(dirId);
    }

    /// <summary>
    /// Prefers the current item's own parent id and falls back to _listCid when the item is missing
    /// or has an empty ParentId.
    /// </summary>
    private string? OwningDirectoryId() => CurrentItem?.ParentId is { Length: > 0 } p ? p : _listCid;

    /// <summary>在 UI 线程通知进度已落盘。</summary>
    private void NotifyProgressReported(string? dirId)
    {
        // Without a non-empty directory id there is nothing to refresh, so no callback is sent.
        if (dirId is not { Length: > 0 } dir) return;
        Action<string>? notify = ProgressReported;
        if (notify is null) return;
        // The handler is copied to a local before dispatch, so a later reassignment of
        // ProgressReported does not affect a callback already queued.
        _dispatch(() => notify(dir));
    }

    /// <summary>在 UI 线程快照当前进度后静默上报（周期上报与终止兜底共用）。</summary>
    private async Task ReportProgressAsync()
    {
        // RunContinuationsAsynchronously keeps the code after the await from running inline inside
        // the UI-thread dispatch callback that completes the snapshot.
        var snapshot = new TaskCompletionSource<(string PickCode, int Seconds, string? DirId)?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dispatch(() =>
        {
            // Reading CurrentTime, _currentPickCode and the playlist only inside this UI-thread
            // callback gives a consistent snapshot while the network call itself runs off that
            // thread.
            SyncCurrentPlaylistProgress(force: true);
            snapshot.TrySetResult(_currentPickCode is { Length: > 0 } pc && CurrentTime > 0
                ? (pc, (int)CurrentTime, OwningDirectoryId())
                : null);
        });
        (string PickCode, int Seconds, string? DirId)? progress = await snapshot.Task.ConfigureAwait(false);
        if (progress is not { } value) return;
        try
        {
            await _historyService.ReportProgressAsync(value.PickCode, value.Seconds, silenced: 1).ConfigureAwait(false);
        }
        catch (Exception) { return; }

        NotifyProgressReported(value.DirId);
    }

    /// <summary>App 终止兜底：静默上报当前进度并等待其完成（常规退出走 fire-and-forget 的 <see cref="ReportProgressNow"/>）。</summary>
    public Task FlushProgressForTerminationAsync() => ReportProgressAsync();

    /// <summary>
    /// Writes the current position (and, with markEnded, completion) into the matching playlist
    /// entry by replacing the Playlist list, so bindings see a new collection. Without force or
    /// markEnded it changes nothing until the whole second moves on.
    /// </summary>
    private void SyncCurrentPlaylistProgress(bool force = false, bool markEnded = false)
    {
        if (_currentPickCode is not { Length: > 0 } pickCode) return;

        // Negative or fractional times are floored to whole seconds and clamped at 0, for example
        // 12.9 becomes 12 and -0.3 becomes 0.
        int progressSecond = Math.Max(0, (int)Math.Floor(CurrentTime));
        if (!force && !markEnded && progressSecond == _lastPlaylistProgressSecond) return;

        int? index = null;
        // The entry at PlaylistIndex is tried first; the linear search covers the case where the
        // index points elsewhere, for example after the list was reordered. If the pickCode is in
        // no entry, nothing is written.
        if (PlaylistIndex >= 0 && PlaylistIndex < Playlist.Count
            && Playlist[PlaylistIndex].PickCode == pickCode)
        {
            index = PlaylistIndex;
        }
        else
        {
            for (int i = 0; i < Playlist.Count; i++)
            {
                if (Playlist[i].PickCode != pickCode) continue;
                index = i; break;
            }
        }
        if (index is not { } itemIndex) return;

        _lastPlaylistProgressSecond = progressSecond;
        MediaListItem item = Playlist[itemIndex];
        // The item's own PlayDuration wins; the engine Duration is used only when the item has
        // none. Example: PlayDuration 0 and Duration 125.7 give 125, so a CurrentTime of 130.2
        // (second 130) is stored as playTime min(130, 125) = 125.
        int duration = item.PlayDuration > 0 ? item.PlayDuration : (int)Math.Floor(Duration);
        int playTime = markEnded && duration > 0
            ? duration
            : duration > 0
                ? Math.Min(progressSecond, duration)
                : progressSecond;
        // An existing played-end flag is kept only while the engine is Ended or the position is
        // still at or past the duration; seeking back earlier clears it unless markEnded is
        // passed.
        bool ended = item.IsPlayedEnd
            && (EngineState == EngineState.Ended || (duration > 0 && playTime >= duration));
        bool nextPlayedEnd = markEnded || ended;
        // An unchanged time and flag skip the list copy, so no change notification is raised when
        // nothing moved.
        if (item.CurrentPlayTime == playTime && item.IsPlayedEnd == nextPlayedEnd) return;

        List<MediaListItem> updated = new(Playlist);
        updated[itemIndex] = new MediaListItem
        {
            FileId = item.FileId,
            Name = item.Name,
            PickCode = item.PickCode,
            Size = item.Size,
            PlayDuration = duration > 0 ? duration : item.PlayDuration,
            CurrentPlayTime = playTime,
            IsPlayedEnd = nextPlayedEnd,
            CoverUrl = item.CoverUrl,
            Definition = item.Definition,
            LastPlayTime = item.LastPlayTime,
        };
        Playlist = updated;
    }

    #endregion

    #region 转码轮询

    /// <summary>开始转码轮询；没有排队地址时提示稍后重试。</summary>
    private void StartTranscodePolling(Uri? queueUrl, int generation)
    {
        // With no queue URL there is nothing to poll, so only an error is shown and
        // TranscodeWaiting stays as it was.
        if (queueUrl is null)
        {
            ErrorMessage = Talrovik.Desktop.Localization.L.T("视频尚未转码，请稍后重试");
            return;
        }
        TranscodeWaiting = true;
        _transcodeCts?.Cancel();
        // pickCode and file name are captured now so that a later Open reopens the same media even
        // if those fields change during polling.
        string pickCode = _currentPickCode!;
        string? fileName = FileName;
        CancellationTokenSource cts = new();
        _transcodeCts = cts;
        _ = RunTranscodePollingAsync(queueUrl, pickCode, fileName, generation, cts.Token);
    }

    /// <summary>轮询转码进度（代际校验防旧轮询作用于新视频），完成后打开。</summary>
    private async Task RunTranscodePollingAsync(
        Uri queueUrl,
        string pickCode,
        string? fileName,
        int generation,
        CancellationToken ct)
    {
        // The loop stops as soon as a newer load bumps _loadGeneration or the token is cancelled,
        // and the same check is repeated on the UI thread before any state is written.
        while (!ct.IsCancellationRequested && generation == _loadGeneration)
        {
            TranscodeStatus status;
            try
            {
                status = await _playService.CheckTranscodeAsync(queueUrl, ct).ConfigureAwait(false);

                bool done = false;
                _dispatch(() =>
                {
                    if (generation != _loadGeneration || ct.IsCancellationRequested) { done = true; return; } // 已被新视频取代
                    TranscodeStatus = status;
                    // Success or Done reopens the media through Open; other non-failed states only
                    // update TranscodeStatus and keep polling.
                    if (status.Status is TranscodeStatus.State.Success or TranscodeStatus.State.Done)
                    {
                        Open(pickCode, fileName);
                        done = true;
                    }
                    else if (status.Status == TranscodeStatus.State.Failed) // 转码失败不重试，落地显式失败态。
                    {
                        TranscodeWaiting = false;
                        EngineState = EngineState.Idle;
                        TranscodeFailed = true;
                        done = true;
                    }
                });
                if (done) break;
            }
            catch (Exception) { /* 什么也不做；等待下一轮 */ }

            try { await _delay(TranscodePollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>「极速转码」按钮（fire-and-forget）：触发极速 + 立刻刷新转码进度，失败写入错误文案。</summary>
    public void Accelerate() => _ = RunAccelerateAsync(_currentPickCode!);

    private async Task RunAccelerateAsync(string pickCode)
    {
        try
        {
            await _playService.AccelerateTranscodeAsync(pickCode).ConfigureAwait(false);
            // 加速后立刻刷新一次转码进度（不等轮询）
            Uri? queueUrl = _currentInfo?.QueueUrl;
            TranscodeStatus? status = null;
            if (queueUrl is not null)
            {
                // A failed status check does not count as a failed acceleration; it only skips the
                // immediate refresh.
                try { status = await _playService.CheckTranscodeAsync(queueUrl).ConfigureAwait(false); }
                catch (Exception) { status = null; }
            }
            if (status is not null) _dispatch(() => TranscodeStatus = status);
        }
        catch (Exception ex) { _dispatch(() => ErrorMessage = Localized(ex)); }
    }
    #endregion

    /// <summary>关闭播放页：解除防休眠、上报进度、取消全部任务并释放两个引擎。</summary>
    public void Close()
    {
        UpdateSleepInhibition(false);
        // Progress is snapshotted before the generation bump and engine teardown, while
        // CurrentTime and _currentPickCode still describe the file being closed.
        ReportProgressNow();
        // Only the instance registered for termination flushing removes itself, so a newer
        // player's registration is left in place.
        if (ReferenceEquals(PlaybackProgressFlush.Video, this)) PlaybackProgressFlush.Video = null;
        // Incrementing the generation makes callbacks already queued by the countdown, transcode
        // poll and other generation-checked work discard their results.
        _loadGeneration++;
        CancelTasks();
        StopDiscLoading();
        StopLoadingTimer();
        _bufferOverlayCts?.Cancel(); _bufferOverlayCts = null;
        _bufferPollCts?.Cancel(); _bufferPollCts = null;
        _toastCts?.Cancel(); _toastCts = null;
        _resumeToastCts?.Cancel(); _resumeToastCts = null;
        _avEngine.TearDown();
        _ffmpegEngine.TearDown();
        TearDownSeekThumbnail();
        // With no current engine, IsFFmpegEngineActive returns false after close.
        _currentEngine = null;
        EngineState = EngineState.Idle;
        RefreshHardwareDecodeAvailability();
    }

    /// <summary>取消进行中的后台任务（可保留指定的打开令牌）。</summary>
    private void CancelTasks(CancellationTokenSource? preserveOpen = null)
    {
        // When the caller passes the token of an open in progress, that token survives and every
        // other background loop is cancelled; otherwise the open token is cancelled and cleared as
        // well.
        if (!ReferenceEquals(_openCts, preserveOpen)) { _openCts?.Cancel(); _openCts = preserveOpen; }
        DisposeHlsCacheSession();
        StopCachedRangesPolling();
        _transcodeCts?.Cancel(); _transcodeCts = null;
        _reportCts?.Cancel(); _reportCts = null;
        _subtitleCts?.Cancel(); _subtitleCts = null;
        StopExternalSubtitleRenderers();
        _autoNextCts?.Cancel(); _autoNextCts = null;
        AutoNextCountdown = null;
        // The transcode flags and fallback note are reset so that the next media does not inherit
        // the waiting or failed overlay.
        TranscodeWaiting = false; TranscodeFailed = false; OriginFallbackNote = null;
    }

    // 下载速度（节流 1s）：按引擎累计读取字节差 ÷ 时间差。
    private void SampleNetworkSpeed()
    {
        double now = NowSeconds();
        // Samples closer than one second apart are ignored, so the rate is always averaged over at
        // least a second.
        if (now - _speedSampleAt < 1d) return;
        long bytes = _currentEngine?.NetworkBytesTotal ?? 0;
        // Example: 1,000,000 bytes at t=10 s and 2,500,000 at t=11.5 s give 1,500,000 / 1.5 =
        // 1,000,000 B/s. The first sample (_speedSampleAt 0) or a byte total that went backwards,
        // as after an engine change, gives -1.
        if (_speedSampleAt > 0 && bytes >= _speedSampleBytes)
            DownloadBytesPerSec = (bytes - _speedSampleBytes) / (now - _speedSampleAt);
        else
            DownloadBytesPerSec = -1;
        _speedSampleBytes = bytes;
        _speedSampleAt = now;
    }

    private void ResetNetworkSpeedSampling()
    {
        // Zeroing the sample time makes the next SampleNetworkSpeed call start a fresh baseline
        // and report -1 instead of a rate across two sources.
        _speedSampleBytes = 0; _speedSampleAt = 0; DownloadBytesPerSec = -1;
    }

    #region 其他操作

    /// <summary>星标 切换（详情浮层「标星」按钮；fire-and-forget）。</summary>
    public void ToggleStar()
    {
        if (_currentFileId.Length is 0) return;
        bool target = !IsStarred;
        // The star state is shown at once, before the server answers; the id is captured so a
        // later item change does not redirect the request.
        IsStarred = target;
        string id = _currentFileId;
        _ = RunToggleStarAsync(id, target);
    }

    private async Task RunToggleStarAsync(string id, bool target)
    {
        try
        {
            await _fileService.SetStarAsync([id], target).ConfigureAwait(false);
            _dispatch(() => ShowToast(Talrovik.Desktop.Localization.L.T(target ? "已星标" : "已取消星标")));
        }
        catch (Exception)
        {
            // On failure the optimistic star state is reverted to its previous value.
            _dispatch(() => { IsStarred = !target; ShowToast(Talrovik.Desktop.Localization.L.T("星标操作失败")); });
        }
    }

    /// <summary>刷新当前媒体的文件详情。不触发重载：
    /// 不调 Open()，播放引擎与位置都不动。fire-and-forget；<see cref="LastFilePropsTask"/> 供测试等待。</summary>
    public void RefreshFileProps()
    {
        if (CurrentItem is not { } item) return;
        LastFilePropsTask = RunRefreshFilePropsAsync(item);
    }

    private async Task RunRefreshFilePropsAsync(FileItem item)
    {
        FileProperties props;
        try { props = await _fileService.FileInfoAsync(item.Id).ConfigureAwait(false); }
        catch (Exception) { return; } // 解析失败保留现有展示
        _dispatch(() =>
        {
            // Results for an item the user has since moved away from are dropped.
            if (CurrentItem?.Id != item.Id) return; // 解析期间已切换
            // 标签/备注也回填源条目
            IReadOnlyList<FileLabel> labels = props.Labels;
            bool hasRemark = props.Desc.Length != 0;
            bool changed = false;
            if (CurrentItem is { } cur)
            {
                // The labels and remark flag are set on the existing item, which raises no change
                // of its own, so CurrentItem is re-announced only when either one actually
                // differs.
                changed = cur.HasRemark != hasRemark || !cur.Labels.SequenceEqual(labels);
                cur.Labels = labels;
                cur.HasRemark = hasRemark;
            }
            FileProps = props;
            IsStarred = props.IsStarred;
            if (changed) OnPropertyChanged(nameof(CurrentItem));
        });
    }

    /// <summary>置顶 切换（详情浮层「置顶」按钮；fire-and-forget）。</summary>
    public void ToggleTop()
    {
        if (CurrentItem is not { } item) return;
        // Unlike the star toggle, the pin state changes locally only after the server call
        // succeeds.
        bool target = !item.IsTop;
        _ = RunToggleTopAsync(item.Id, target);
    }

    private async Task RunToggleTopAsync(string id, bool target)
    {
        try
        {
            await _fileService.SetTopAsync([id], target).ConfigureAwait(false);
            _dispatch(() =>
            {
                // The in-place IsTop change is followed by a manual CurrentItem notification so
                // bound views refresh.
                if (CurrentItem is { } item) { item.IsTop = target; OnPropertyChanged(nameof(CurrentItem)); }
                ShowToast(Talrovik.Desktop.Localization.L.T(target ? "已置顶" : "已取消置顶"));
            });
        }
        catch (Exception)
        {
            _dispatch(() => ShowToast(Talrovik.Desktop.Localization.L.T("置顶操作失败")));
        }
    }

    /// <summary>加密隐藏 开关（文件菜单/详情浮层；fire-and-forget）。</summary>
    public void SetHiddenCurrent(bool hidden)
    {
        if (CurrentItem is not { } item) return;
        _ = RunSetHiddenAsync(item.Id, hidden);
    }

    private async Task RunSetHiddenAsync(string id, bool hidden)
    {
        try
        {
            await _fileService.SetHiddenAsync([id], hidden).ConfigureAwait(false);
            _dispatch(() =>
            {
                // The hidden flag is applied to whatever item is current at completion time, only
                // after the server call succeeds.
                if (CurrentItem is { } item) { item.IsHidden = hidden; OnPropertyChanged(nameof(CurrentItem)); }
                ShowToast(Talrovik.Desktop.Localization.L.T(hidden ? "已加密隐藏" : "已取消加密"));
            });
        }
        catch (Exception)
        {
            _dispatch(() => ShowToast(Talrovik.Desktop.Localization.L.T("加密操作失败")));
        }
    }

    /// <summary>删除当前媒体。服务端警告需确认时返回 NeedsConfirm，确认后以 force 再删；隐藏文件的警告直接强制重删。</summary>
    public async Task<DeleteOutcome> DeleteCurrentAsync(bool force = false)
    {
        // Calling with no current item reports Failure without showing a toast.
        if (CurrentItem is not { } item) return new DeleteOutcome.Failure();
        string msg;
        try
        {
            await _fileService.DeleteAsync([item.Id], item.ParentId, force).ConfigureAwait(false);
            // 播放器此处只回报结果，不自触发下一集。
            return new DeleteOutcome.Success();
        }
        catch (Exception ex)
        {
            msg = Localized(ex);

            // Only a non-forced attempt looks at warnings. A hidden-file warning is retried once
            // with force: true, which cannot recurse again; any other warning returns NeedsConfirm
            // for the caller to ask the user.
            if (!force && FileService.IsDeleteWarning(ex))
            {
                if (FileService.IsHiddenFileDeleteWarning(ex))
                    return await DeleteCurrentAsync(force: true).ConfigureAwait(false);
                return new DeleteOutcome.NeedsConfirm(msg);
            }
        }

        // Failure is the only outcome that shows a toast here; Success and NeedsConfirm leave the
        // feedback to the caller.
        _dispatch(() => ShowToast(msg.Length is 0 ? Talrovik.Desktop.Localization.L.T("删除失败") : Talrovik.Desktop.Localization.L.F("删除失败：{0}", msg)));
        return new DeleteOutcome.Failure();
    }

    /// <summary>移动当前媒体到 target 目录（fire-and-forget）。</summary>
    public void MoveCurrent(string targetId)
    {
        if (CurrentItem is not { } item) return;
        _ = RunMoveAsync(item.Id, targetId);
    }

    private async Task RunMoveAsync(string id, string targetId)
    {
        try
        {
            await _fileService.MoveAsync([id], targetId).ConfigureAwait(false);
            _dispatch(() =>
            {
                // The item's ParentId is updated so that OwningDirectoryId later reports progress
                // under the new directory.
                if (CurrentItem is { } item) item.ParentId = targetId;
                FileProps = null; // 父目录已变，旧详情失效
                ShowToast(Talrovik.Desktop.Localization.L.T("已移动"));
            });
        }
        catch (Exception) { _dispatch(() => ShowToast(Talrovik.Desktop.Localization.L.T("移动失败"))); }
    }

    /// <summary>复制当前媒体到 target 目录（fire-and-forget）。</summary>
    public void CopyCurrent(string targetId)
    {
        if (CurrentItem is not { } item) return;
        _ = RunCopyAsync(item.Id, targetId);
    }

    private async Task RunCopyAsync(string id, string targetId)
    {
        try
        {
            await _fileService.CopyAsync([id], targetId).ConfigureAwait(false);
            _dispatch(() => ShowToast(Talrovik.Desktop.Localization.L.T("已复制")));
        }
        catch (Exception) { _dispatch(() => ShowToast(Talrovik.Desktop.Localization.L.T("复制失败"))); }
    }

    /// <summary>保存备注，成功后刷新详情。fire-and-forget。</summary>
    public void SaveRemark(string html)
    {
        if (CurrentItem is not { } item) return;
        _ = RunSaveRemarkAsync(item.Id, html);
    }

    private async Task RunSaveRemarkAsync(string id, string html)
    {
        try
        {
            await _fileService.SetRemarkAsync(id, html).ConfigureAwait(false);
            _dispatch(() =>
            {
                // An empty html string counts as removing the remark.
                if (CurrentItem is { } item) item.HasRemark = html.Length > 0;
                ShowToast(Talrovik.Desktop.Localization.L.T("已保存备注"));
                // RefreshFileProps runs on the UI thread and reloads the details from the server,
                // replacing FileProps with the saved values.
                RefreshFileProps();
            });
        }
        catch (Exception) { _dispatch(() => ShowToast(Talrovik.Desktop.Localization.L.T("保存备注失败"))); }
    }

    /// <summary>转发给多位老乡：对每位 SendMultimediaAsync，Message 传标题 + 封面。</summary>
    public async Task SendDetailToFellowsAsync(IReadOnlyList<Contact> contacts, bool shareRelated)
    {
        // Without a share context or with no recipients, nothing is sent and no toast appears.
        if (DetailShare is not { } ctx || contacts.Count == 0) return;
        try
        {
            // Contacts are sent one after another; the first exception stops the rest and shows
            // the failure toast, even if earlier contacts have already received the item.
            foreach (Contact c in contacts)
            {
                // subLevel is 1 when related items are shared and 0 otherwise; no cover hash is
                // sent.
                await _contactService.SendMultimediaAsync(
                    multimediaId: ctx.MultimediaId,
                    subLevel: shareRelated ? 1 : 0,
                    title: ctx.Title,
                    coverUrl: ctx.CoverUrl,
                    coverSha1: null,
                    totalFilesSize: ctx.TotalFilesSize,
                    contactId: c.Id,
                    channelId: ctx.ChannelId).ConfigureAwait(false);
            }
            _dispatch(() => ShowToast(Talrovik.Desktop.Localization.L.F("已分享给 {0} 位老乡", contacts.Count)));
        }
        catch (Exception) { _dispatch(() => ShowToast(Talrovik.Desktop.Localization.L.T("分享失败"))); }
    }
    #endregion
}
