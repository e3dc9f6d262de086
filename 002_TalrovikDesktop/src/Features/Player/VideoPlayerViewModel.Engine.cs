/*
 * Handles the playback-engine side of the player view model. The constructor checks and stores its
 * services and reads volume, gain, EQ, subtitle style and decode settings from preferences. It
 * also registers the instance as the video progress flusher. BindCallbacks wraps each engine's
 * callbacks in closures that capture a load generation, run on the UI dispatcher and drop events
 * from older loads. HandleEngineState is the central state machine: it turns early Ended into a
 * failure, absorbs stale failures while a refresh reopens, and sends failures to origin retry, a
 * single HLS master refresh, disc retries with backoff, or periodic auto-retry. It resets counters
 * on Playing and starts or stops the 500 ms buffer poll, whose stall check feeds a synthetic
 * network failure back into the same handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Zalbelor.Net;
using Zalbelor.Net.Contacts;
using Zalbelor.Net.Files;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Video;
using QRCoder;
using SkiaSharp;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Platform.Power;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 播放器 ViewModel。状态机 + 双引擎切换 + 字幕/速度/播放列表/清晰度 + 退出进度 flush + 自动下一集。
/// 采集层：VideoPlayService / MediaListService / PlayHistoryService / VideoSubtitleService（net115）。
/// </summary>
public sealed partial class VideoPlayerViewModel : ObservableObject, IDisposable, IPlaybackProgressFlushable
{
    private string _currentPickCode = "";

    /// <summary>
    /// Both cookie maps start empty and use ordinal key comparison, so cookie names match
    /// case-sensitively.
    /// </summary>
    private IReadOnlyDictionary<string, string> _discCdnCookies = new Dictionary<string, string>(StringComparer.Ordinal);
    private IReadOnlyDictionary<string, string> _shareCdnCookies = new Dictionary<string, string>(StringComparer.Ordinal);
    private string _sharePickCode = "";
    private string _shareId = "";
    private string _currentExt = "";
    /// <summary>
    /// -1 means no hold is active. The HLS refresh branch sets this to the failing generation, and
    /// reaching Playing resets it to -1.
    /// </summary>
    private int _recoveryHoldGeneration = -1; // 某引擎报 Playing 代后才允许自愈重开
    private string _currentFileId = "";

    private int _lastPlaylistProgressSecond = -1; // 上报维度缓存

    // ===== 媒体源状态 =====
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShouldShowTranscodePanel))] private EngineState _engineState = EngineState.Idle;

    [ObservableProperty] private IReadOnlyList<CachedRange> _cachedRanges = Array.Empty<CachedRange>();
    [ObservableProperty] private float _rate = 1.0f;
    [ObservableProperty] private float _volume = 1.0f;
    [ObservableProperty] private float _audioGain = 1.0f;
    [ObservableProperty] private IReadOnlyList<VideoDefinition> _definitions = Array.Empty<VideoDefinition>();
    /// <summary>
    /// Until real definitions arrive, the current choice defaults to the transcoded entry with
    /// argument 0.
    /// </summary>
    [ObservableProperty] private DefinitionChoice _currentDefinition = new DefinitionChoice.Transcoded(0);
    [ObservableProperty] private IReadOnlyList<SubtitleTrack> _subtitles = Array.Empty<SubtitleTrack>(); // 全集：软 + 硬 + 外挂
    [ObservableProperty] private IReadOnlyList<SubtitleCue> _currentCues = Array.Empty<SubtitleCue>();
    [ObservableProperty] private IReadOnlyList<MediaListItem> _playlist = Array.Empty<MediaListItem>();
    [ObservableProperty] private IReadOnlyList<VideoChapter> _chapters = Array.Empty<VideoChapter>();
    [ObservableProperty] private IReadOnlyList<PlayQualityAccess> _qualityAccess = Array.Empty<PlayQualityAccess>();
    [ObservableProperty] private bool _controlsVisible = true;
    [ObservableProperty] private double _downloadBytesPerSec = -1; // <0 = 未知

    [ObservableProperty] private string _fileName = "";


    /// <summary>当前音轨标题。</summary>
    [ObservableProperty] private IReadOnlyList<string> _audioTrackTitles = Array.Empty<string>();

    private List<SubtitleTrack> _localSubtitles = new();
    /// <summary>
    /// Raw bytes of local subtitles added in this session, keyed with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, byte[]> _sessionLocalSubtitleData = new(StringComparer.Ordinal);

    private IReadOnlyList<SubtitleTrack> _serverSubtitles = Array.Empty<SubtitleTrack>();
    private IReadOnlyList<SubtitleTrack> _derivedExternalSubtitles = Array.Empty<SubtitleTrack>();
    private readonly List<SubtitleTrack> _driveAddedSubtitles = new();
    private List<SubtitleTrack> _embeddedSubtitles = new();
    private IReadOnlyList<string> _serverAudioTracks = Array.Empty<string>();
    private int _audioTrackRestoreGeneration = -1;

    // ===== 字幕设置（样式 / 偏移 / 编码覆盖） =====
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSubtitleStyleDirty))] private int _subtitleFontSizePt = SubtitleStyle.DefaultFontSize;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSubtitleStyleDirty))] private int _subtitleColorHex = SubtitleStyle.DefaultColor;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSubtitleStyleDirty))] private int _subtitleEffectIndex = SubtitleStyle.DefaultEffect;
    /// <summary>字幕编码覆盖（auto 或 codepage 名）。</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSubtitleStyleDirty))] private string _subtitleEncoding = SubtitleStyle.DefaultEncoding;
    // ===== 视频 =====
    [ObservableProperty] private bool _bottomProgressEnabled = true;

    /// <summary>
    /// Seventeen required dependencies are null-checked and throw ArgumentNullException. Every
    /// optional one falls back to a default (Avalonia UI-thread posting, Task.Delay, UTC clock,
    /// no-op sleep inhibitor, native PGS/VobSub factories) or stays null.
    /// </summary>
    public VideoPlayerViewModel(
        VideoPlayService playService,
        MediaListService mediaListService,
        PlayHistoryService historyService,
        VideoSubtitleService subtitleService,
        FileService fileService,
        FamilyShareService familyShareService,
        ContactService contactService,
        DownloadService downloadService,
        IVideoPlayerEngine avEngine,
        IVideoPlayerEngine ffmpegEngine,
        IMediaDownloader downloader,
        IHlsMasterProxy hlsProxy,
        ExternalAssRendererFactory assRendererFactory,
        IPlayerPreferences preferences,
        Func<string> cookieHeaderProvider,
        Func<string> userAgentProvider,
        Func<bool> isAnnualVip,
        PlayMode playMode = PlayMode.ListSequential,
        Action<Action>? dispatch = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<DateTime>? now = null,
        IDirectLinkProbe? linkProbe = null,
        ISystemSleepInhibitor? sleepInhibitor = null,
        StreamCacheMaintenance? streamCache = null,
        ExternalPgsRendererFactory? pgsRendererFactory = null,
        Func<Uri, IReadOnlyDictionary<string, string>, CancellationToken, Task<DiscImageKind>>? identifyDisc = null,
        LocalSubtitleStore? localSubtitleStore = null,
        Func<long?>? currentUserId = null,
        ExternalVobSubRendererFactory? vobSubRendererFactory = null)
    {
        ArgumentNullException.ThrowIfNull(playService);
        ArgumentNullException.ThrowIfNull(mediaListService);
        ArgumentNullException.ThrowIfNull(historyService);
        ArgumentNullException.ThrowIfNull(subtitleService);
        ArgumentNullException.ThrowIfNull(fileService);
        ArgumentNullException.ThrowIfNull(familyShareService);
        ArgumentNullException.ThrowIfNull(contactService);
        ArgumentNullException.ThrowIfNull(downloadService);
        ArgumentNullException.ThrowIfNull(avEngine);
        ArgumentNullException.ThrowIfNull(ffmpegEngine);
        ArgumentNullException.ThrowIfNull(downloader);
        ArgumentNullException.ThrowIfNull(hlsProxy);
        ArgumentNullException.ThrowIfNull(assRendererFactory);
        ArgumentNullException.ThrowIfNull(preferences);
        ArgumentNullException.ThrowIfNull(cookieHeaderProvider);
        ArgumentNullException.ThrowIfNull(userAgentProvider);
        ArgumentNullException.ThrowIfNull(isAnnualVip);
        // When no disc identifier is injected, the instance's own IdentifyDiscAsync is used.
        _identifyDisc = identifyDisc ?? IdentifyDiscAsync;
        _playService = playService;
        _mediaListService = mediaListService;
        _historyService = historyService;
        _subtitleService = subtitleService;
        _fileService = fileService;
        _familyShareService = familyShareService;
        _contactService = contactService;
        _downloadService = downloadService;
        _avEngine = avEngine;
        _ffmpegEngine = ffmpegEngine;
        _downloader = downloader;
        _hlsProxy = hlsProxy;
        _assRendererFactory = assRendererFactory;
        _pgsRendererFactory = pgsRendererFactory ?? ExternalPgsRendererFactories.Native;
        _vobSubRendererFactory = vobSubRendererFactory ?? ExternalVobSubRendererFactories.Native;
        _prefs = preferences;
        _cookieHeader = cookieHeaderProvider;
        _userAgent = userAgentProvider;
        _isAnnualVip = isAnnualVip;
        _linkProbe = linkProbe;
        _sleepInhibitor = sleepInhibitor ?? NoOpSystemSleepInhibitor.Instance;
        _streamCache = streamCache;
        // Callers can substitute a synchronous dispatcher, a controllable delay and a fixed clock.
        // All engine callbacks and timers below go through these three delegates.
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _delay = delay ?? Task.Delay;
        _now = now ?? (() => DateTime.UtcNow);
        _localSubtitleStore = localSubtitleStore;
        _currentUserId = currentUserId ?? (() => null);
        _playMode = playMode;

        _colorEQ = preferences.GetColorEq() ?? ColorEQ.Zero;
        // The constructor writes backing fields directly, so no change notifications fire during
        // construction. Volume is clamped to 0..1, so a stored 1.3 becomes 1.0 and -0.2 becomes
        // 0.0.
        if (preferences.GetVolume() is double v) _volume = (float)Math.Min(1.0, Math.Max(0.0, v));
        // Gain is clamped to 0..2, so a stored 2.5 becomes 2.0 (200%).
        if (preferences.GetAudioGain() is double g) _audioGain = (float)Math.Min(2.0, Math.Max(0.0, g)); // 0~200%
        if (AudioEQPresetExtensions.FromRawValue(preferences.GetEqPresetRaw()) is { } eq) _eqPreset = eq;
        // Custom EQ gains are used only when exactly ten values are stored. Each is clamped to
        // ±12, so 15 becomes 12. Any other count keeps the default gains.
        if (preferences.GetEqCustomGains() is { Count: 10 } g10)
            _eqCustomGains = g10.Select(s => (float)Math.Min(12, Math.Max(-12, s))).ToList();
        var style = preferences.GetSubtitleStyle();
        _subtitleFontSizePt = style.FontSizePt;
        _subtitlePositionIndex = style.PositionIndex;
        _subtitleSyncOffset = style.SyncOffset;
        _subtitleColorHex = style.ColorHex;
        _subtitleEffectIndex = style.EffectIndex;
        _subtitleEncoding = preferences.GetSubtitleEncodingRaw();
        _bottomProgressEnabled = preferences.GetBottomProgress();
        // 硬 / 软解码偏好：进引擎前预置
        _preferSoftwareDecode = preferences.GetSoftwareDecode();
        // Both engines get the same decode preference before either is mounted, so switching
        // engines later keeps the setting.
        _avEngine.PreferSoftwareDecode = _preferSoftwareDecode;
        _ffmpegEngine.PreferSoftwareDecode = _preferSoftwareDecode;
        // Records the starting values of these computed properties so later refreshes have a
        // baseline to compare against.
        _hardwareDecodeAvailableSeen = HardwareDecodeAvailable;
        _hardwareDecodeAvailabilityKnownSeen = HardwareDecodeAvailabilityKnown;
        _decodePreferenceVisibleSeen = DecodePreferenceVisible;

        // The static slot holds one instance, so each newly constructed view model replaces the
        // previous one as the flush target.
        PlaybackProgressFlush.Video = this;
    }

    /// <summary>当前挂载引擎自建的渲染视图；无引擎时返回 null。</summary>
    public object? CurrentVideoView() => _currentEngine?.CreateVideoView();

    /// <summary>缓冲叠层延迟显示：等待 1.5s 期间被取消则返回；到点若仍在缓冲则显示叠层。</summary>
    private async Task RunBufferOverlayDelayAsync(CancellationTokenSource cts)
    {
        // Cancellation during the 1.5 s wait exits without touching UI state.
        try { await _delay(TimeSpan.FromMilliseconds(1500), cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        _dispatch(() =>
        {
            // Checked again on the UI thread because cancellation can land between the end of the
            // delay and the dispatched callback.
            if (cts.IsCancellationRequested) return;
            if (EngineState == EngineState.Buffering) BufferOverlayVisible = true;
            // The field is cleared only if it still holds this token source, so a newer overlay
            // timer started meanwhile is kept.
            if (_bufferOverlayCts == cts) _bufferOverlayCts = null;
        });
    }

    // ===== 事件绑定（引擎回调 → per-engine 闭包） =====
    private void BindCallbacks(IVideoPlayerEngine engine, int generation)
    {
        // Each closure captures the generation it was bound with. Once a new load increments
        // _loadGeneration, late callbacks from the old engine are ignored.
        engine.OnTimeChanged = time => _dispatch(() =>
        {
            if (generation != _loadGeneration) return;
            RefreshHardwareDecodeAvailability();
            if (!AcceptTimeUpdate(time)) return;
            // Buffering switches to Playing only when time moves more than 0.05 s forward. With
            // CurrentTime 10.00, a report of 10.03 stays Buffering and 10.06 switches.
            if (EngineState == EngineState.Buffering && time > CurrentTime + 0.05)
                EngineState = EngineState.Playing;
            CurrentTime = time;
            // Only positive times are kept, so an engine resetting to 0 does not erase the last
            // real position used by PrematureEndedFailure.
            if (time > 0) _lastKnownTime = time;
            if (ActivePanel == PlayerSidePanel.Playlist) SyncCurrentPlaylistProgress();
            PushExternalSubtitleClock(); // 时间流动即推外挂字幕时钟
            CheckOutroSkip(time);
            SampleNetworkSpeed();
        });
        engine.OnDurationChanged = dur => _dispatch(() =>
        {
            if (generation != _loadGeneration) return;
            AdoptKnownDuration(dur);
            if (IsDiscLoading && dur > 0) StopDiscLoading(); // 时长取得即加载完成
            RefreshEngineTracksAndRestoreAudio(engine, generation);
            MaybeSkipIntro();
            // The chapter list is rebuilt on every duration change; a non-ffmpeg engine always
            // yields an empty list.
            Chapters = engine.IsFFmpeg
                // 仅 ffmpeg 引擎提供章节
                ? engine.Chapters.Select(c => new VideoChapter(c.Start, c.End, c.Title)).ToList()
                : new List<VideoChapter>();
        });
        engine.OnStateChanged = st => _dispatch(() => HandleEngineState(engine, generation, st));
        engine.OnDecodeOverloaded = () => _dispatch(() =>
        {
            if (generation != _loadGeneration) return;
            // The automatic return to hardware decoding happens at most once while
            // _decodeAutoSwitchUsed stays set. In all other overload cases only seek thumbnails
            // are suppressed.
            if (PreferSoftwareDecode && HardwareDecodeAvailable && !_decodeAutoSwitchUsed)
            {
                _decodeAutoSwitchUsed = true;
                FFCoreVideoPlayerEngine.PlayerDiag("解码超载：当前为强制软件解码且硬解可用，自动切回硬件解码重载当前视频");
                SetDecodePreference(false);
                return;
            }
            SuppressSeekThumbnailForDecodePressure();
        });

    }

    /// <summary>引擎状态事件处理（失败重试/换链 + 缓冲轮询；ended 自动下一集）。</summary>
    private void HandleEngineState(IVideoPlayerEngine engine, int generation, EngineState state)
    {
        if (generation != _loadGeneration) return; // 旧会话事件忽略

        // Hardware-decode availability, audio tracks and embedded subtitles refresh before any
        // branch, so they stay current even when a failure branch returns early.
        RefreshHardwareDecodeAvailability();
        RefreshEngineTracksAndRestoreAudio(engine, generation);

        // 非片尾的 Ended 按播放流提前结束的失败处理
        if (state == EngineState.Ended && PrematureEndedFailure() is { } shortStream)
            state = shortStream;

        // 刷新重开在途：旧会话残留失败被吸收，保持缓冲
        if (state is EngineState.Failed && _awaitingRefreshReopen)
        {
            FFCoreVideoPlayerEngine.PlayerDiag(string.Create(CultureInfo.InvariantCulture,
                $"换链在途，吸收旧会话残留失败（{(state as EngineState.Failed)?.Message}）→ 保持缓冲"));
            if (EngineState != EngineState.Buffering) EngineState = EngineState.Buffering;
            return;
        }

        // 自动连播倒计时期间引擎离开播完/暂停态 → 立刻撤下倒计时
        if (AutoNextCountdown is not null
            && state != EngineState.Ended && state != EngineState.Paused)
        {
            FFCoreVideoPlayerEngine.PlayerDiag("自动连播倒计时期间引擎离开播完形态 → 撤下倒计时");
            StopAutoNext();
        }

        // 非 HLS 源失败 → 原画失败处理
        if (state is EngineState.Failed f && !_isDiscMode &&
            _currentKind is { } kind0 && kind0 != PlaybackKind.Hls
            && HandleOriginFailure(f.Message, generation)) return;

        // HLS 会话失败 → 重取 playInfo 刷新 master 重试一次
        if (state is EngineState.Failed f2 && _currentKind == PlaybackKind.Hls && !_hlsRefreshTried)
        {
            _hlsRefreshTried = true;
            _recoveryHoldGeneration = generation; // 容忍本轮噪声失败直到新会话报 Playing
            _awaitingRefreshReopen = true; // 刷新重开前旧会话的迟到失败吸收（不直接显示，见上）
            // 失败发生在分片缓存会话上 → 本媒体禁用缓存路，刷新走直连
            if (_hlsCacheSession is not null)
            {
                FFCoreVideoPlayerEngine.PlayerDiag("HLS 失败发生在分片缓存会话上 → 本媒体禁用缓存路，刷新走直连");
                _hlsCacheDisabledForMedia = true;
                DisposeHlsCacheSession();
            }
            var resume = FailureResumePosition();
            FFCoreVideoPlayerEngine.PlayerDiag($"HLS 播放失败({f2.Message})→重取 playInfo 刷新 master 重试（续播 {(int)resume}s）");
            EngineState = EngineState.Buffering;
            var cts = new CancellationTokenSource();
            // The refresh token is kept in _openCts. The refresh task is fire-and-forget, and the
            // state shown meanwhile is Buffering.
            _openCts = cts;
            _ = RunHlsRefreshAsync(f2.Message, resume, generation, cts.Token);
            return;
        }
        // HLS 刷新后仍失败 → 失败文案 + 定期自动重试（不作第二次刷新）
        if (state is EngineState.Failed f3 && _currentKind == PlaybackKind.Hls && _hlsRefreshTried)
        {
            ErrorMessage = ExplainFailure(f3.Message, _currentEngine?.RecentNetwork403 == true)
                           ?? PlaybackFailureText.RetryLater;
            FFCoreVideoPlayerEngine.PlayerDiag($"HLS 刷新额度已用仍失败（{f3.Message}）→ 终态提示，转入定期自动重试");
            StartFailedAutoRetry(generation);
        }
        // 光盘模式原画失败 → 分层重试（Forbidden 仅 1 次，其它 2 次）；用尽后出失败文案并定期自动重试
        if (state is EngineState.Failed f4 && _isDiscMode && _currentKind == PlaybackKind.OriginFFmpeg)
        {
            var msg = f4.Message;
            var kind = PlaybackFailureClassifier.Classify(msg);
            // Forbidden failures get one retry and every other kind gets two. Expired-link retries
            // index OriginRetry403Backoffs with min(attempt-1, 1): attempt 1 uses entry 0 and
            // attempt 2 uses entry 1. Otherwise the backoff is 800 ms for attempt 1 and 1600 ms
            // for attempt 2.
            int limit = kind == PlaybackFailureKind.Forbidden ? 1 : 2;
            if (_discRetries < limit)
            {
                _discRetries++;
                int attempt = _discRetries;
                // 链接失效类失败走较长退避，其它按 800ms 递增
                bool linkExpired =
                    (_currentEngine?.RecentNetwork403 == true) || kind is PlaybackFailureKind.Network or PlaybackFailureKind.Forbidden;
                var backoff = linkExpired
                    ? OriginRetry403Backoffs[Math.Min(attempt - 1, 1)]
                    : TimeSpan.FromMilliseconds(attempt * 800);
                EngineState = EngineState.Loading; // 重试等待期保持加载界面
                StartDiscLoading();
                // The retry task is not awaited. This branch returns before EngineState is
                // assigned, so the Loading state set above stays visible.
                RunDiscRetryAsync(attempt, msg, generation, backoff);
                return;
            }
            // Once retries are used up, execution falls through, so the Failed state becomes
            // visible and periodic auto-retry continues in the background.
            ErrorMessage = ExplainFailure(msg, false) ?? PlaybackFailureText.RetryLater;
            StartFailedAutoRetry(generation);
        }

        // A successful start clears origin and disc retry counts and the probe suppression, so a
        // later failure gets the full retry budget again.
        if (state == EngineState.Playing)
        {
            // 播放起来即重置各重试计数
            _originRetryAttempts = 0;
            _discRetries = 0;
            _suppressProbeForNextOriginRetry = false;
            StartCachedRangesPollingIfAvailable(generation);
            _recoveryHoldGeneration = -1;
        }

        // Only reached when no branch above returned, so absorbed or retried failures never show
        // as Failed here.
        EngineState = state;
        PushExternalSubtitleClock(); // 播放状态变化也推外挂字幕时钟

        // The disc loading indicator stops on any state other than Loading, including Buffering
        // and Failed.
        if (IsDiscLoading && state != EngineState.Loading) StopDiscLoading();

        if (state == EngineState.Buffering)
        {
            // 缓冲进度（仅 ffmpeg 提供缓冲占比）+ 缓冲轮询
            BufferProgress = engine.IsFFmpeg ? engine.BufferFillRatio : null;
            // At most one poll loop runs at a time. The stall baseline is the engine's byte count
            // at the moment buffering begins.
            if (_bufferPollCts is null)
            {
                _bufferStallTicks = 0; _bufferStallBytes = engine.NetworkBytesTotal;
                var cts = new CancellationTokenSource();
                _bufferPollCts = cts;
                _ = RunBufferPollAsync(cts);
            }
        }
        else
        {
            BufferProgress = null;
            // Leaving Buffering cancels the poll loop and clears BufferProgress.
            _bufferPollCts?.Cancel(); _bufferPollCts = null;
        }

        // Ended here is a real end of stream, since an early Ended was already turned into Failed
        // above.
        if (state == EngineState.Ended)
        {
            HandlePlaybackEnded();
        }
    }

    /// <summary>刷新引擎音轨并恢复偏好音轨，同时刷新内嵌字幕。</summary>
    private void RefreshEngineTracksAndRestoreAudio(IVideoPlayerEngine engine, int generation)
    {
        // Titles are set first, then the preferred track is restored against them, then embedded
        // subtitles are rebuilt.
        AudioTrackTitles = ResolvedAudioTrackTitles(engine.AudioTrackTitles);
        RestorePreferredAudioTrackIfNeeded(engine, generation);
        RefreshEmbeddedSubtitles();
    }

    /// <summary>非片尾位置的 Ended 视作播放流提前结束的失败。返回 null = 按常规 ended。</summary>
    private EngineState.Failed? PrematureEndedFailure()
    {
        // Without a known duration, an Ended cannot be judged early, so it is treated as a normal
        // end.
        var total = KnownPlaybackDuration();
        if (total <= 0) return null; // 时长未知，按常规 ended
        var pos = Math.Max(CurrentTime, _lastKnownTime);
        // Positions under 1 s or within 5 s of the end count as a real end. With total 3600: pos
        // 3597 (≥ 3595) returns null, pos 0.5 returns null, and pos 1200 becomes a failure.
        if (pos < 1 || pos >= total - 5) return null; // 真片尾
        FFCoreVideoPlayerEngine.PlayerDiag(string.Create(CultureInfo.InvariantCulture, $"非片尾 Ended：位置 {pos:0.0}s / 已知时长 {total:0.0}s，按播放流提前结束处理"));
        return new EngineState.Failed(L.F("播放流提前结束（当前位置 {0:0.#} 秒，视频时长 {1:0.#} 秒）", pos, total));
    }

    /// <summary>已知播放时长：取引擎时长、播放信息时长与播放列表条目时长中的最大值。</summary>
    private double KnownPlaybackDuration()
    {
        // Takes the largest positive of three sources. With Duration 0, info 1800 and playlist
        // entry 1795, the result is 1800; if none is positive, it is 0.
        double dur = 0;
        if (Duration > 0) dur = Math.Max(dur, Duration);
        if (_currentInfo?.Duration > 0) dur = Math.Max(dur, _currentInfo.Duration);
        if (PlaylistIndex >= 0 && PlaylistIndex < Playlist.Count && Playlist[PlaylistIndex].PlayDuration > 0)
            dur = Math.Max(dur, Playlist[PlaylistIndex].PlayDuration);
        return dur;
    }

    /// <summary>采纳引擎报告的时长：仅在尚无时长或新值更大时更新。</summary>
    private void AdoptKnownDuration(double duration)
    {
        if (duration <= 0) return;
        // Duration only grows, with a 0.001 s tolerance. With Duration 100, a report of 99 or
        // 100.0005 is ignored and 101 is adopted.
        if (Duration <= 0 || duration > Duration + 0.001) Duration = duration;
    }

    /// <summary>缓冲停滞检测：网络字节持续无增长达阈值时按网络失败上抛，走换链自愈。</summary>
    private void CheckBufferStall()
    {
        var eng = _currentEngine;
        long bytes = eng?.NetworkBytesTotal ?? 0;
        // A missing engine, zero bytes, or any change in the byte count resets the stall counter
        // and takes a new baseline, so only an unchanged positive count adds up.
        if (eng == null || bytes <= 0 || bytes != _bufferStallBytes)
        {
            _bufferStallBytes = bytes;
            _bufferStallTicks = 0;
            return;
        }
        // Each poll tick with no new bytes increments the counter. Reaching BufferStallFailTicks
        // resets it to 0 and raises the failure; the text always reports 20 seconds.
        if (++_bufferStallTicks < BufferStallFailTicks) return;
        _bufferStallTicks = 0;
        var seconds = 20;
        FFCoreVideoPlayerEngine.PlayerDiag($"缓冲停滞 {seconds}s（零字节进账）→ 按网络失败上抛换链自愈");
        // The synthetic failure uses the current generation, so it passes the generation check and
        // gets the same HLS refresh, origin or disc retry handling as an engine-reported failure.
        HandleEngineState(eng, _loadGeneration, new EngineState.Failed(L.F("网络异常：缓冲连续 {0} 秒无数据", seconds)));
    }
    /// <summary>
    /// Polls every 500 ms while buffering, updating fill ratio and network speed and running the
    /// stall check on the UI dispatcher.
    /// </summary>
    private async Task RunBufferPollAsync(CancellationTokenSource cts)
    {
        while (!cts.IsCancellationRequested)
        {
            try { await _delay(TimeSpan.FromMilliseconds(500), cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            var stop = false;
            _dispatch(() =>
            {
                // Cancellation or leaving Buffering both stop the loop.
                if (cts.IsCancellationRequested || EngineState != EngineState.Buffering) { stop = true; return; }
                var eng = _currentEngine;
                BufferProgress = eng is { IsFFmpeg: true } ? eng.BufferFillRatio : null;
                SampleNetworkSpeed();
                CheckBufferStall();
            });
            if (stop) break;
        }
        // The field is cleared only if it still holds this loop's token source, so a newer poll
        // loop keeps its reference.
        _dispatch(() => { if (_bufferPollCts == cts) _bufferPollCts = null; });
    }
}
