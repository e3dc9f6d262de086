/*
 * Handles opening a video and the helpers around playback: the disc-load retry, pushing audio and
 * picture settings to the engines, loading and toast timers, the local subtitle records, and the
 * open flow itself. StartOpen bumps `_openRequestId` and starts RunOpenAsync. That method fetches
 * play info, subtitles, playlist and history concurrently, then on the dispatched thread drops
 * stale results, starts the new session if it was deferred, and picks the definition, playlist,
 * subtitle and resume point before calling StartPlayback. Timers and toasts each replace and
 * cancel their previous token source, so only the latest one writes state.
 */
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Video;
using CommunityToolkit.Mvvm.ComponentModel;
using Talrovik.Desktop.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Desktop.Features.Player;

// UI 播放器核心层："唯一写者"状态机 + 发布属性，零UI依赖。
//   Open→Load [+字幕]→Playing/Failed→Idle。所有异步继续点回主线程 dispatch 并校验代际。
public sealed partial class VideoPlayerViewModel : IDisposable, IPlaybackProgressFlushable
{
    /// <summary>
    /// Fire-and-forget retry: waits out the backoff, refreshes play info for the current pick code,
    /// and applies the outcome on the dispatched thread only if no new session has begun.
    /// </summary>
    private void RunDiscRetryAsync(int attempt, string msg, int generation, TimeSpan backoff)
    {
        _ = Task.Run(async () =>
        {
            // A cancelled wait ends the retry without touching any state.
            try { await _delay(backoff, CancellationToken.None).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            // 退避后刷新直链
            VideoPlayInfo? info = null;
            // Any refresh failure counts as no info, which ends in the Failed branch below with
            // the original message.
            try { info = await _playService.PlayInfoAsync(_currentPickCode, false, "0", default).ConfigureAwait(false); }
            catch (Exception) { info = null; }
            string? cause = null;
            // 403 时探测刷新后的直链
            if (info != null && PlaybackFailureClassifier.Classify(msg) == PlaybackFailureKind.Forbidden)
                cause = await ProbeFreshLinkAsync(info, CancellationToken.None).ConfigureAwait(false);
            _dispatch(() =>
            {
                // `_loadGeneration` moves on when a new session starts, so a retry that outlived
                // its session is discarded here.
                if (generation != _loadGeneration) return;
                if (cause != null) // 探测确认失败 → 终态
                {
                    StopDiscLoading();
                    ErrorMessage = cause;
                    EngineState = new EngineState.Failed(cause);
                    return;
                }
                // Prefers the origin URL over the download URL; its CDN cookies are copied into an
                // ordinal dictionary before the FFmpeg engine reloads in disc ISO mode.
                if ((info?.OriginFileUrl ?? info?.DownloadUrl) is Uri fresh)
                {
                    _discCdnCookies = new Dictionary<string, string>(info!.CdnCookies, StringComparer.Ordinal);
                    _ffmpegEngine.DiscIso = true;
                    LoadInto(_ffmpegEngine, PlaybackKind.OriginFFmpeg, fresh, FailureResumePosition(), generation);
                }
                else
                {
                    // No usable URL after the refresh: stop the disc progress and fail with the
                    // original message.
                    StopDiscLoading();
                    EngineState = new EngineState.Failed(msg);
                }
            });
        });
    }

    // 把当前音频延迟推给 FFmpeg 引擎
    private void ApplyAudioDelay()
    {
        IVideoPlayerEngine? engine = _currentEngine;
        // Only FFmpeg engines receive the delay; other engines are left unchanged.
        if (engine is { IsFFmpeg: true }) engine.AudioDelay = AudioDelay;
    }

    // 音量 × 增益，下限 0
    private void ApplyVolume()
    {
        IVideoPlayerEngine? engine = _currentEngine;
        // Example: Volume 0.8 and gain 1.5 give 1.2; a negative product is clamped to 0, and there
        // is no upper clamp here.
        if (engine != null) engine.Volume = Math.Max(0f, Volume * AudioGain);
    }

    // 10 段均衡：有自定义段值或预设非 Off 即启用
    private void ApplyEqualizer()
    {
        // Enabled when custom gains exist or a preset other than Off is chosen; the bands passed
        // are always EqEffectiveGains.
        _currentEngine?.SetEqualizer(EqCustomGains != null || EqPreset != AudioEQPreset.Off,
            0f, EqEffectiveGains);
    }

    // 切预设：清除自定义段值
    public void SelectEqPreset(AudioEQPreset preset)
    {
        // Whether custom gains were active must be captured before they are cleared on the next
        // line.
        bool wasCustom = EqCustomGains != null;
        EqCustomGains = null;
        _prefs.ClearEqCustomGains();
        if (EqPreset != preset) EqPreset = preset;  // 切回同预设时属性赋值 no-op，手动改段须自己推
        else if (wasCustom) ApplyEqualizer();
    }

    // 用户拖动第 index 段（±12dB）：自定义增益立刻生效并写入偏好
    public void SetEqBand(int index, float gain)
    {
        // Indexes outside 0–9 are ignored without any feedback.
        if (index < 0 || index >= 10) return;
        // Starts from the effective gains, so the current preset's curve becomes the base of the
        // custom one. Example: a gain of 15 is stored as 12, and -20 as -12.
        float[] next = EqEffectiveGains.ToArray();
        next[index] = Math.Min(12f, Math.Max(-12f, gain));
        EqCustomGains = next;
        ApplyEqualizer();
        // Stored in preferences as doubles, after the engine already has the new curve.
        _prefs.SetEqCustomGains(next.Select(g => (double)g).ToList());
    }

    // 把画面比例模式推给两个引擎
    public void ApplyAspectMode()
    {
        // Both engines are set whether or not they are current, so a later engine switch keeps the
        // mode.
        _avEngine.SetVideoGravity(AspectModeExtensions.Gravity(AspectMode));
        _ffmpegEngine.SetVideoGravity(AspectModeExtensions.Gravity(AspectMode));
    }

    public void ApplyColorEQ()
    {
        // An all-zero color EQ is sent as null, which removes the filters.
        ColorEQ? eq = ColorEQ.IsZero ? null : ColorEQ;
        _avEngine.SetColorFilters(eq);
        _ffmpegEngine.SetColorFilters(eq);
    }

    public void SetAspectMode(AspectMode mode)
    {
        // An unchanged mode returns early, so no toast is shown.
        if (mode == AspectMode) return;
        AspectMode = mode;
        ApplyAspectMode();
        ShowToast(L.F("宽高比：{0}", AspectModeExtensions.DisplayName(mode)));
    }

    public void SetRotation(int degrees)
    {
        // Normalizes into 0–359: -90 gives 270 and 450 gives 90; an unchanged result shows no
        // toast.
        int normalized = ((degrees % 360) + 360) % 360;
        if (normalized == RotationDegrees) return;
        RotationDegrees = normalized;
        ShowToast(L.F("旋转：{0}°", normalized));
    }

    // 光盘加载起步：计时并推进渐近进度
    private void StartDiscLoading()
    {
        // Stops any earlier disc timer first, so two timers never tick at once.
        StopDiscLoading();
        IsDiscLoading = true; DiscElapsed = 0; DiscProgress = 0;
        var cts = new CancellationTokenSource();
        _discTimerCts = cts;
        _ = RunDiscTimerAsync(cts);
    }

    /// <summary>
    /// Ticks once a second. Progress is t/(t+45): 45 s gives 0.5, 135 s gives 0.75, and the 0.95
    /// cap is reached only at 855 s.
    /// </summary>
    private async Task RunDiscTimerAsync(CancellationTokenSource cts)
    {
        while (!cts.IsCancellationRequested)
        {
            try { await _delay(TimeSpan.FromSeconds(1), cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            _dispatch(() =>
            {
                // Checked again on the dispatched thread, because Stop may run between the delay
                // ending and this callback running.
                if (cts.IsCancellationRequested) return;
                DiscElapsed += 1;
                double t = DiscElapsed;
                DiscProgress = Math.Min(0.95, t / (t + 45.0));   // 渐近 95%
            });
        }
    }

    public void StopDiscLoading()
    {
        _discTimerCts?.Cancel();
        _discTimerCts = null;
        // Assigned only when it actually changes.
        if (IsDiscLoading) IsDiscLoading = false;
    }

    // 加载计时（1Hz）
    private void StartLoadingTimer()
    {
        // Restarting cancels the previous timer and resets the count to 0.
        _loadingTimerCts?.Cancel();
        LoadingElapsed = 0;
        var cts = new CancellationTokenSource();
        _loadingTimerCts = cts;
        _ = RunLoadingTimerAsync(cts);
    }

    private async Task RunLoadingTimerAsync(CancellationTokenSource cts)
    {
        while (!cts.IsCancellationRequested)
        {
            try { await _delay(TimeSpan.FromSeconds(1), cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // A tick queued before cancellation is dropped by the check inside the callback.
            _dispatch(() => { if (!cts.IsCancellationRequested) LoadingElapsed += 1; });
        }
    }

    private void StopLoadingTimer()
    {
        _loadingTimerCts?.Cancel();
        _loadingTimerCts = null;
        // Stopping also resets the count, written only when it is non-zero.
        if (LoadingElapsed != 0) LoadingElapsed = 0;
    }

    public void ShowToast(string message)
    {
        // Each call replaces the message and restarts the 2-second clear; the older timer is
        // cancelled so it cannot clear the new message.
        Toast = message;
        _toastCts?.Cancel();
        var cts = new CancellationTokenSource();
        _toastCts = cts;
        _ = RunToastAsync(cts);
    }

    private async Task RunToastAsync(CancellationTokenSource cts)
    {
        try { await _delay(TimeSpan.FromSeconds(2.0), cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        _dispatch(() => { if (!cts.IsCancellationRequested) Toast = null; });
    }

    // 续播提示条，3 秒后清除
    private void ShowResumeToast(string message)
    {
        // Same pattern as ShowToast, but the message clears after 3 seconds.
        ResumeToast = message;
        _resumeToastCts?.Cancel();
        var cts = new CancellationTokenSource();
        _resumeToastCts = cts;
        _ = RunResumeToastAsync(cts);
    }

    private async Task RunResumeToastAsync(CancellationTokenSource cts)
    {
        try { await _delay(TimeSpan.FromSeconds(3.0), cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        _dispatch(() => { if (!cts.IsCancellationRequested) ResumeToast = null; });
    }

    internal static string FormatTime(double seconds)
    {
        // The fraction is truncated. Example: 3725.9 gives 1:02:05, while 59 gives 00:59 with no
        // hour field.
        int total = (int)seconds;
        int hours = total / 3600;
        int minutes = total % 3600 / 60;
        int secs = total % 60;
        return hours > 0 ? $"{hours}:{minutes:D2}:{secs:D2}" : $"{minutes:D2}:{secs:D2}";
    }

    /// <summary>
    /// True once a new session has begun or this task's token is cancelled.
    /// </summary>
    private bool Stale(int generation, CancellationToken ct) =>
        generation != _loadGeneration || ct.IsCancellationRequested;

    /// <summary>
    /// An ApiException flagged as cancelled is treated the same as OperationCanceledException.
    /// </summary>
    private static bool IsCancellation(Exception ex) =>
        ex is OperationCanceledException || ex is ApiException { IsCancelled: true };

    private static string Localized(Exception ex) =>
        ex is ApiException api ? api.Message : ex.Message;

    public void Dispose()
    {
        // Closes playback first, then the HLS cache session, then the link probe if it is
        // disposable.
        Close();
        DisposeHlsCacheSession();
        (_linkProbe as IDisposable)?.Dispose();
    }

    // 本地字幕记录的作用域：仅登录用户、非分享模式、已有 pickCode
    private (LocalSubtitleStore Store, long UserId, string PickCode)? LocalSubtitleScope()
    {
        // Yields a scope only with a store, a logged-in user id, non-share mode and a non-empty
        // pick code; otherwise callers skip the record.
        LocalSubtitleStore? store = _localSubtitleStore;
        if (store == null) return null;
        long? userId = _currentUserId();
        if (userId is not long uid || _isShareMode || _currentPickCode.Length == 0) return null;
        return (store, uid, _currentPickCode);
    }

    private void RestoreLocalSubtitles()
    {
        // Resets first, so an out-of-scope video or a failed read leaves no tracks from the
        // previous video.
        _localSubtitles = new List<SubtitleTrack>();
        _sessionLocalSubtitleData.Clear();
        _rememberedLocalSubtitlePath = null;
        if (LocalSubtitleScope() is not { } scope) return;
        try
        {
            // File.Exists is passed to the store as the check for which recorded files are still
            // valid.
            LocalSubtitleVideo video = scope.Store.ValidVideo(scope.UserId, scope.PickCode, File.Exists);
            _localSubtitles = video.Entries.Select(entry => entry.Track).ToList();
            _rememberedLocalSubtitlePath = video.SelectedPath;
        }
        catch (Exception ex)
        {
            // A failed read is only logged; the video plays without restored local subtitles.
            FFCoreVideoPlayerEngine.PlayerDiag("本地字幕记录读取失败：" + ex.Message);
        }
    }

    private SubtitleTrack? RememberedLocalSubtitle()
    {
        string? path = _rememberedLocalSubtitlePath;
        if (path == null) return null;
        // Matches using the store's SamePath rule; returns null if the remembered path is no
        // longer in the list.
        return _localSubtitles.FirstOrDefault(track =>
            track.LocalPath is string local && LocalSubtitleStore.SamePath(local, path));
    }

    private void RememberLocalSubtitleSelection(SubtitleTrack? track, bool userInitiated)
    {
        // Only user-initiated selections are recorded; a null track records a null path.
        if (!userInitiated || LocalSubtitleScope() is not { } scope) return;
        try { scope.Store.Select(scope.UserId, scope.PickCode, track?.LocalPath); }
        catch (Exception ex) { FFCoreVideoPlayerEngine.PlayerDiag("本地字幕选中记录失败：" + ex.Message); }
    }

    private void InsertLocalSubtitle(SubtitleTrack track)
    {
        // Removes any matching entry before inserting, so re-adding a subtitle moves it to the
        // front instead of duplicating it.
        _localSubtitles.RemoveAll(t => SameLocalTrack(t, track));
        _localSubtitles.Insert(0, track);
        RebuildSubtitleList();
    }

    // 读取失败的本地字幕：从列表与记录中移除，正在使用则一并关闭
    private void ForgetLocalSubtitle(SubtitleTrack track)
    {
        ShowToast(L.T("字幕读取失败"));
        _localSubtitles.RemoveAll(t => SameLocalTrack(t, track));
        // Session-only subtitle bytes are keyed by Sid.
        _sessionLocalSubtitleData.Remove(track.Sid);
        if (track.LocalPath is string path && LocalSubtitleScope() is { } scope)
        {
            try { scope.Store.Remove(scope.UserId, scope.PickCode, path); }
            catch (Exception ex) { FFCoreVideoPlayerEngine.PlayerDiag("本地字幕记录删除失败：" + ex.Message); }
        }
        // If the failed track is the current one, its cues and raw data are cleared and the
        // external renderers stopped, so nothing keeps drawing it.
        if (CurrentSubtitle is { } current && SameLocalTrack(current, track))
        {
            CurrentSubtitle = null;
            CurrentCues = Array.Empty<SubtitleCue>();
            _currentSubtitleRaw = null;
            StopExternalSubtitleRenderers();
        }
        RebuildSubtitleList();
    }

    /// <summary>
    /// Two tracks that both have paths compare by path; otherwise they compare by Sid, using
    /// ordinal comparison.
    /// </summary>
    private static bool SameLocalTrack(SubtitleTrack a, SubtitleTrack b)
    {
        if (a.LocalPath is string pathA && b.LocalPath is string pathB)
            return LocalSubtitleStore.SamePath(pathA, pathB);
        return string.Equals(a.Sid, b.Sid, StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads bytes from the file path, or from session data for tracks without a path. Empty or
    /// unreadable data drops the track, but only if the load is still current; VobSub data also
    /// loads its index before applying.
    /// </summary>
    private async Task RunApplyLocalSubtitleAsync(SubtitleTrack track, int generation, CancellationToken ct)
    {
        byte[]? data = null;
        try
        {
            if (track.LocalPath is string path)
                data = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            else
                _sessionLocalSubtitleData.TryGetValue(track.Sid, out data);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception) { data = null; }
        // A missing entry, a read error and a zero-length file are all handled the same way.
        if (data == null || data.Length == 0)
        {
            _dispatch(() =>
            {
                if (!ct.IsCancellationRequested && generation == _loadGeneration) ForgetLocalSubtitle(track);
            });
            return;
        }
        byte[]? vobSubIndex = IsVobSubData(data)
            ? await ReadLocalVobSubIndexAsync(track.LocalPath, ct).ConfigureAwait(false)
            : null;
        await ApplySubtitleDataAsync(data, track.Type, null, generation, ct, vobSubIndex).ConfigureAwait(false);
    }

    /// <summary>
    /// A session counts as live only with an engine that is playing or paused, not loading or
    /// failed.
    /// </summary>
    private bool HasLiveSession =>
        _currentEngine != null && (EngineState == EngineState.Playing || EngineState == EngineState.Paused);

    public void Open(string pickCode, string fileName, int? knownProgress = null)
    {
        StartOpen(new OpenRequest(pickCode, fileName, knownProgress, _presetPlaylist, _playlistProvider, _listSort, _listCid, null));
    }

    // 正在播放时先取址再切换会话；否则立即开新会话
    private void StartOpen(OpenRequest req)
    {
        // Progress is reported before anything changes, so the outgoing item's position is saved.
        ReportProgressNow();
        // While a session is live, the switch is deferred: playback continues and only the
        // previous pending open is cancelled. Otherwise state is reset at once.
        bool deferred = HasLiveSession;
        if (deferred)
        {
            _openCts?.Cancel();
            _openCts = null;
            ShowToast(L.T("正在切换…"));
        }
        else
        {
            CancelTasks(null);
            BeginNewSession(req);
        }
        // Every call gets a new id, so results of earlier RunOpenAsync calls are rejected by
        // OpenStale.
        int request = ++_openRequestId;
        var cts = new CancellationTokenSource();
        _openCts = cts;
        _ = RunOpenAsync(req, request, deferred, cts);
    }

    /// <summary>
    /// Commits the request's selection and playlist source, then increments `_loadGeneration`,
    /// which makes earlier async work fail its Stale checks. Local subtitles are restored before
    /// the list is rebuilt, so the list includes them.
    /// </summary>
    private void BeginNewSession(OpenRequest req)
    {
        string pickCode = req.PickCode;
        string fileName = req.FileName;
        int? knownProgress = req.KnownProgress;
        req.CommitSelection?.Invoke();
        _presetPlaylist = req.PresetPlaylist;
        _playlistProvider = req.PlaylistProvider;
        _listSort = req.ListSort;
        _listCid = req.ListCid;
        _loadGeneration++;
        _currentPickCode = pickCode;
        _currentExt = PathExtension(fileName);
        FileName = fileName;
        _openKnownProgress = knownProgress;
        _isDiscMode = false;
        _isShareMode = false;
        _ffmpegEngine.DiscIso = false;
        LoadSkipSettings();
        _pendingIntroSkip = false;
        _originRetryAttempts = 0;
        _failedAutoRetriesUsed = 0;
        _originIsTranscodeFallback = false;
        _lastLinkVerdict = DirectLinkVerdict.Unknown;
        _suppressProbeForNextOriginRetry = false;
        _hlsRefreshTried = false;
        _hlsCacheDisabledForMedia = false;
        _currentKind = null;
        _lastKnownTime = 0;
        _lastPlaylistProgressSecond = -1;
        EngineState = EngineState.Loading;
        CurrentTime = 0;
        Duration = 0;
        ErrorMessage = null;
        ResumeToast = null;
        Toast = null;
        PlayTip = null;
        QualityAccess = Array.Empty<PlayQualityAccess>();
        TranscodeStatus = null;
        AutoNextCountdown = null;
        _serverAudioTracks = Array.Empty<string>();
        _serverSubtitles = Array.Empty<SubtitleTrack>();
        _derivedExternalSubtitles = Array.Empty<SubtitleTrack>();
        _driveAddedSubtitles.Clear();
        _subtitleFolderId = null;
        _embeddedSubtitles = new List<SubtitleTrack>();
        Subtitles = Array.Empty<SubtitleTrack>();
        CurrentSubtitle = null;
        CurrentCues = Array.Empty<SubtitleCue>();
        _userPickedSubtitle = false;
        RestoreLocalSubtitles();
        RebuildSubtitleList();
        ResetAudioTrackPreference();
    }

    private bool OpenStale(int request, CancellationToken ct) =>
        request != _openRequestId || ct.IsCancellationRequested;

    /// <summary>
    /// Runs off the UI thread. All results are awaited before one dispatched block applies them;
    /// any exception goes to the catch, which distinguishes first opens from deferred switches.
    /// </summary>
    private async Task RunOpenAsync(OpenRequest req, int request, bool deferred, CancellationTokenSource cts)
    {
        CancellationToken ct = cts.Token;
        string pickCode = req.PickCode;
        string fileName = req.FileName;
        int? knownProgress = req.KnownProgress;
        try
        {
            // Every fetch starts before the first await, so they run concurrently; the subtitle
            // and directory fetches return null on failure instead of throwing.
            Task<VideoPlayInfo> infoTask = _playService.PlayInfoAsync(pickCode, false, "0", ct);
            Task<(SubtitleTrack? Current, IReadOnlyList<SubtitleTrack> Tracks)?> subsTask = TrySubtitlesAsync(pickCode, ct);
            IReadOnlyList<MediaListItem>? preset = req.PresetPlaylist;
            Func<Task<IReadOnlyList<MediaListItem>>>? provider = req.PlaylistProvider;
            // The directory list is fetched only when neither a preset playlist nor a provider was
            // supplied.
            Task<MediaListPage?> listTask = preset == null && provider == null
                ? FetchDirectoryPlaylistAsync(pickCode, req.ListSort, req.ListCid, ct)
                : Task.FromResult<MediaListPage?>(null);
            Task<IReadOnlyList<MediaListItem>?> providedTask = provider != null
                ? provider()!
                : Task.FromResult<IReadOnlyList<MediaListItem>?>(null);
            Task<int?> historyTask = TryHistoryAsync(pickCode, ct);
            VideoPlayInfo info = await infoTask.ConfigureAwait(false);
            (SubtitleTrack? Current, IReadOnlyList<SubtitleTrack> Tracks)? subs = await subsTask.ConfigureAwait(false);
            MediaListPage? page = await listTask.ConfigureAwait(false);
            int? history = await historyTask.ConfigureAwait(false);
            IReadOnlyList<MediaListItem>? provided = await providedTask.ConfigureAwait(false);
            _dispatch(() =>
            {
                if (OpenStale(request, ct)) return;
                // For a deferred switch, the old session is torn down only now that info has
                // arrived, so a failed fetch leaves it playing.
                if (deferred)
                {
                    CancelTasks(cts);
                    BeginNewSession(req);
                }
                int generation = _loadGeneration;
                _currentInfo = info;
                _serverAudioTracks = info.Multitracks;
                // The cache key is the SHA-1 when present, otherwise the pick code.
                _cacheKey = info.Sha1.Length > 0 ? info.Sha1 : info.PickCode;
                FileName = info.FileName.Length == 0 ? fileName : info.FileName;
                _currentExt = PathExtension(FileName);
                Definitions = info.Definitions;
                QualityAccess = info.QualityAccess;
                SupportsOriginFile = info.OriginFileUrl != null;
                RotationDegrees = ((info.UserRotate % 360) + 360) % 360;

                bool origin;
                // Origin is used when it is preferred and its URL exists. Otherwise the bitrate
                // falls back from the default to the user's choice, then to the last listed
                // definition, then to 0.
                if (info.PrefersOriginFile && info.OriginFileUrl != null)
                {
                    CurrentDefinition = new DefinitionChoice.Origin();
                    origin = true;
                }
                else
                {
                    int bitrate = info.DefaultDefinitionBitrate
                        ?? info.UserDef
                        ?? (info.Definitions.Count > 0 ? info.Definitions[info.Definitions.Count - 1].Bitrate : 0);
                    CurrentDefinition = new DefinitionChoice.Transcoded(bitrate);
                    origin = false;
                }

                // Playlist precedence: preset, then a non-empty provided list, then the fetched
                // page. A pick code missing from the list gives index 0.
                if (preset != null)
                {
                    Playlist = preset;
                    PlaylistIndex = IndexOfPickCode(preset, pickCode).GetValueOrDefault();
                }
                else if (provided != null && provided.Count > 0)
                {
                    Playlist = provided;
                    PlaylistIndex = IndexOfPickCode(provided, pickCode).GetValueOrDefault();
                }
                else if (page != null)
                {
                    Playlist = page.Items;
                    PlaylistIndex = IndexOfPickCode(page.Items, pickCode).GetValueOrDefault();
                }

                if (subs is { } found)
                {
                    _serverSubtitles = found.Tracks;
                    RebuildSubtitleList();
                    CurrentSubtitle = found.Current;
                }
                // A remembered local subtitle is used only when the server chose none and the user
                // has not picked one.
                if (CurrentSubtitle == null && !_userPickedSubtitle && RememberedLocalSubtitle() is { } remembered)
                    CurrentSubtitle = remembered;

                // Uses the list's folder id when it is non-blank, else the current item's parent.
                string? folderId = string.IsNullOrWhiteSpace(req.ListCid) ? CurrentItem?.ParentId : req.ListCid;
                _subtitleFolderId = folderId;
                LoadDirectoryExternalSubtitlesAsync(folderId, generation, ct);

                // 续播位置：历史记录优先，其次列表进度与调用方已知进度；已看完或接近结尾则从头播放
                bool indexValid = Playlist.Count > PlaylistIndex && PlaylistIndex >= 0;
                int listProgress = indexValid ? Playlist[PlaylistIndex].CurrentPlayTime : 0;
                bool playedEnd = indexValid && Playlist[PlaylistIndex].IsPlayedEnd;
                // Example: with no history, list progress 120 and known progress 300, resume is
                // 300. With duration 305 that is within 5 s of the end, so playback starts at 0
                // with the intro skip pending. Any resume of 5 s or less also starts at 0.
                double resume = history ?? Math.Max(listProgress, knownProgress.GetValueOrDefault());
                int listDuration = indexValid ? Playlist[PlaylistIndex].PlayDuration : 0;
                double duration = info.Duration > 0 ? info.Duration : listDuration;
                bool nearEnd = duration > 0 && resume >= duration - 5;
                double start;
                if (!playedEnd && !nearEnd && resume > 5)
                {
                    start = resume;
                    ShowResumeToast(L.F("已从 {0} 继续播放", FormatTime(resume)));
                }
                else
                {
                    start = 0;
                    _pendingIntroSkip = true;
                }
                StartPlayback(info, origin, start, generation);
            });
        }
        catch (Exception ex)
        {
            // A PlayTip error on a first open goes to HandleEntryDenied. During a switch, an
            // upgrade tip is published and other tips become a toast, and the current session
            // continues. Other errors only toast during a switch, or leave the player Idle with
            // the message.
            _dispatch(() =>
            {
                if (OpenStale(request, ct)) return;
                if (ex is ApiException { PlayTip: { } tip })
                {
                    if (!deferred)
                    {
                        HandleEntryDenied(tip);
                        return;
                    }
                    if (tip.IsUpgrade) PlayTip = tip;
                    else ShowToast(tip.Title);
                    return;
                }
                if (deferred)
                {
                    FFCoreVideoPlayerEngine.PlayerDiag("切集取址失败（" + Localized(ex) + "）→ 留在当前会话继续播放");
                    ShowToast(Localized(ex));
                    return;
                }
                EngineState = EngineState.Idle;
                ErrorMessage = Localized(ex);
            });
        }
    }

    /// <summary>
    /// Lists the given folder with the given sort when both are present, otherwise lists around the
    /// pick code; at most 500 items. Any exception yields null.
    /// </summary>
    private async Task<MediaListPage?> FetchDirectoryPlaylistAsync(string pickCode, FileSort? listSort, string? listCid, CancellationToken ct)
    {
        try
        {
            if (listSort != null && !string.IsNullOrEmpty(listCid))
                return await _mediaListService.DirectoryMediaListAsync(listCid, 0, 500, listSort, ct).ConfigureAwait(false);
            return await _mediaListService.MediaListAsync(pickCode, 0, 500, ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Any failure, including cancellation, yields null; a cancelled open is later dropped by
    /// OpenStale anyway.
    /// </summary>
    private async Task<(SubtitleTrack? Current, IReadOnlyList<SubtitleTrack> Tracks)?> TrySubtitlesAsync(string pickCode, CancellationToken ct)
    {
        try
        {
            return await _subtitleService.SubtitlesAsync(pickCode, ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
