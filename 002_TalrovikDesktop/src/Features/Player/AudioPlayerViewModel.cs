/*
 * Drives audio playback for a playlist. OpenCurrent bumps a load generation, then resolves a play
 * source (disc, share or original-file link) while fetching metadata, history and permission in
 * parallel, and hands the URL and headers to the engine on the UI thread. Engine callbacks are
 * bound per generation and feed time, duration and state back: time updates move the lyric
 * highlight and silence skipping, and state changes lead to end-of-track handling or to failure
 * recovery. Recovery re-resolves the source within a bounded number of rounds, with an optional
 * link probe and backoff, and then falls back to a failure page that retries on a timer. Settings
 * persist through SettingsStore, and progress is reported on a timer and on pause, seek, track
 * change and close.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using Zalbelor.Net.Files;
using Zalbelor.Net.Music;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Video;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 音频播放界面状态。播放走 <see cref="IAudioPlayerEngine"/>（ffmpeg 引擎）。
/// </summary>
public sealed partial class AudioPlayerViewModel : ObservableObject, IDisposable, IPlaybackProgressFlushable
{
    /// <summary>
    /// Shared speed table; SpeedIndex indexes into it, and Speed/SpeedText are derived from that
    /// index.
    /// </summary>
    public static readonly IReadOnlyList<float> SpeedOptions = PlayerRate.Options;
    /// <summary>
    /// Sleep-timer presets, in minutes, as passed to SetSleepTimer.
    /// </summary>
    public static readonly IReadOnlyList<int> SleepPresets = [15, 30, 45, 60, 90];

    /// <summary>
    /// Settings keys for the persisted player options; each one is read in the constructor and
    /// written by the matching toggle or setter.
    /// </summary>
    private const string PlayModeKey = "audioPlayer.playMode";
    private const string SkipSilenceKey = "audioPlayer.skipSilence";
    private const string SkipIntroSilenceKey = "audioPlayer.skipIntroSilence";
    private const string RememberPositionKey = "audioPlayer.rememberPosition";
    private const string VolumeKey = "audioPlayer.volume";
    private const string EqEnabledKey = "audioPlayer.eqEnabled";
    private const string EqPresetKey = "audioPlayer.eqPreset";
    private const string EqGainsKey = "audioPlayer.eqGains";
    /// <summary>
    /// Period of the report timer loop, which also runs the buffering-stall check on each tick, so
    /// stalls are only noticed at this granularity.
    /// </summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Waits between lyric refetch attempts. They are awaited one after another, so the attempts
    /// run about 1, 6 and 21 seconds after scheduling.
    /// </summary>
    private static readonly IReadOnlyList<TimeSpan> LyricRefetchDelays =
        [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)];

    /// <summary>
    /// Seconds. A history position at or below this is not resumed, and a resume point within this
    /// distance of the end restarts from 0.
    /// </summary>
    private const double ResumeThreshold = 5;
    /// <summary>
    /// Category value passed both when reading play history and when reporting progress, so reads
    /// and writes use the same bucket.
    /// </summary>
    private const int HistoryCategory = 3;
    /// <summary>
    /// Matches [mm:ss] or [mm:ss.ff]. Group 1 is minutes, group 2 is seconds, and optional group 3
    /// holds the fraction digits.
    /// </summary>
    private static readonly Regex LrcTagRegex = new(@"\[(\d+):(\d+)(?:\.(\d+))?\]", RegexOptions.Compiled);
    /// <summary>
    /// Seconds; silence segments shorter than this are never skipped.
    /// </summary>
    private const double MinSilenceToSkip = 0.6;
    private readonly MusicService _musicService;
    private readonly MusicInfoService _musicInfoService;
    private readonly PlayHistoryService _historyService;
    private readonly FileService _fileService;
    private readonly FamilyShareService _shareService;
    private readonly SettingsStore _settings;
    /// <summary>
    /// The only engine StartPlayback uses; Close tears it down directly, even when _currentEngine
    /// is already null.
    /// </summary>
    private readonly IAudioPlayerEngine _ffmpegEngine;
    // 仅光盘播放时使用。
    private readonly VideoPlayService? _videoPlayService;
    /// <summary>
    /// Consumed and cleared by the first ResolveDiscSourceAsync call, so a later recovery asks the
    /// service again.
    /// </summary>
    private VideoPlayInfo? _preparedDiscSource;
    /// <summary>
    /// Marshals work to the UI thread; when none is supplied it runs the action inline.
    /// </summary>
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Delay, clock and random draw are injectable; they default to Task.Delay, DateTime.UtcNow and
    /// Random.Shared.Next.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<DateTime> _now;
    private readonly Func<int, int> _randomDraw;
    private readonly Func<string> _sessionCookieHeader;
    private readonly Func<string> _userAgent;
    /// <summary>
    /// Non-null means share context: progress reports and history-based resume are skipped, and
    /// sources come from the share service.
    /// </summary>
    private readonly string? _shareId;

    /// <summary>光盘播放模式（由 <see cref="PrepareDisc"/> 打开）。</summary>
    public bool IsDisc { get; private set; }
    /// <summary>预置光盘播放信息：下一次解析光盘来源时使用一次，没有时向服务端请求。</summary>
    public void PrepareDisc(VideoPlayInfo source) { IsDisc = true; _preparedDiscSource = source; }
    private bool IsShareContext => _shareId != null;

    // 高频播放状态放在 Clock 上，本类只做代理。
    public double CurrentTime { get => Clock.CurrentTime; set => Clock.CurrentTime = value; }
    /// <summary>
    /// -1 means no lyric line is highlighted.
    /// </summary>
    public int CurrentLyricIndex { get => Clock.CurrentLyricIndex; set => Clock.CurrentLyricIndex = value; }
    public float Speed => SpeedOptions[SpeedIndex];
    /// <summary>
    /// A whole-number speed gets one decimal place (1 becomes "1.0"); other speeds print as is
    /// (1.25 stays "1.25"). Both use the invariant culture.
    /// </summary>
    public string SpeedText => Speed != MathF.Round(Speed) ? Speed.ToString(System.Globalization.CultureInfo.InvariantCulture) : Speed.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Invoked instead of setting PlayTip when an upgrade tip arrives before any playback has
    /// started.
    /// </summary>
    public Action<PlayTip>? EntryDenied { get; set; }
    // 状态变更时一并通知 IsPlaying。
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPlaying))] private AudioEngineState _engineState = AudioEngineState.Idle.Instance;
    /// <summary>
    /// True only in the Playing state; Buffering or Loading count as not playing.
    /// </summary>
    public bool IsPlaying => EngineState is AudioEngineState.Playing;
    [ObservableProperty] private double _duration;
    [ObservableProperty] private float _rate = 1.0f;
    /// <summary>
    /// Seek guard. After Seek, time callbacks are ignored until the engine reports within 0.8 s of
    /// this target or the deadline passes.
    /// </summary>
    private double? _pendingSeekTarget;
    private DateTime? _pendingSeekDeadline;
    [ObservableProperty] private float _volume = 1.0f;
    [ObservableProperty] private bool _muted;
    [ObservableProperty] private IReadOnlyList<FileItem> _playlist;
    [ObservableProperty] private int _currentIndex;
    [ObservableProperty] private AudioPlayMode _playMode;
    /// <summary>播放时钟——进度条与歌词绑在这里，本 VM 不直接推高频属性。</summary>
    public PlaybackClock Clock { get; } = new();
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _artist = "";
    [ObservableProperty] private string _album = "";
    [ObservableProperty] private Uri? _coverUrl;
    [ObservableProperty] private string _fileFormat = "";
    [ObservableProperty] private string _fileSizeText = "";
    [ObservableProperty] private bool _isStarred;
    [ObservableProperty] private IReadOnlyList<LyricLine> _lyricLines = [];
    /// <summary>
    /// Initial position in SpeedOptions; changing it also raises Speed and SpeedText.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Speed)), NotifyPropertyChangedFor(nameof(SpeedText))] private int _speedIndex = 2;
    [ObservableProperty] private bool _skipSilence;
    [ObservableProperty] private bool _skipIntroSilence;
    [ObservableProperty] private bool _rememberPosition = true;
    [ObservableProperty] private int? _sleepRemaining;
    [ObservableProperty] private int _sleepMinutes;
    [ObservableProperty] private bool _eqEnabled;
    private const float EqPreamp = 0f;
    /// <summary>
    /// Ten band gains, all zero by default; the constructor replaces them only with a stored array
    /// of exactly ten values.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<float> _eqGains = new float[10];
    /// <summary>
    /// Display name of the active preset; "自定义" marks gains edited by hand.
    /// </summary>
    [ObservableProperty] private string _eqPresetName = "无";
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _toast;
    [ObservableProperty] private PlayTip? _playTip;
    /// <summary>
    /// Pick code of the loaded item. Progress reports and recovery re-resolution use it, so it must
    /// change only in OpenCurrent.
    /// </summary>
    private string _currentPickCode = "";
    private IReadOnlyList<SilenceSegment> _silenceSegments = [];
    /// <summary>
    /// Set on the first StartPlayback; it decides whether an upgrade denial goes to EntryDenied or
    /// to PlayTip.
    /// </summary>
    private bool _hasStartedOnce;
    /// <summary>
    /// Incremented by each OpenCurrent. Callbacks and async continuations capture it and drop their
    /// work once it has moved on.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// Position the current load started from. It restarts the track at 0 when it lies near the
    /// end, and it is the fallback resume point in recovery.
    /// </summary>
    private double _resumedAt;
    /// <summary>
    /// Distinguishes a user pause from an engine Paused near the end, which is treated as end of
    /// track.
    /// </summary>
    private bool _isUserPaused;
    private IAudioPlayerEngine? _currentEngine;
    private CancellationTokenSource? _openCts;
    private CancellationTokenSource? _reportCts;
    private CancellationTokenSource? _sleepCts;
    private CancellationTokenSource? _toastCts;
    private bool _disposed;
    // 播放失败后的自动恢复：独立 cts、回合预算、失败分类。
    private readonly IDirectLinkProbe? _linkProbe;
    private CancellationTokenSource? _recoveryCts;
    // 停在失败页时每分钟一次的自动重试。
    private CancellationTokenSource? _failureRetryCts;
    /// <summary>
    /// True while RunRecoveryCoreAsync owns _recoveryCts; it blocks new recovery rounds and the
    /// buffering check.
    /// </summary>
    private bool _recoveryInFlight;
    /// <summary>
    /// Recovery rounds that restarted playback in this load; OpenCurrent and the failure auto-retry
    /// reset it to 0.
    /// </summary>
    private int _recoveryRoundsUsed;
    /// <summary>
    /// Round limit for Forbidden failures; every other kind gets one round.
    /// </summary>
    private const int MaxOriginRounds = 3;
    /// <summary>
    /// Verdict of the last link probe. It picks the failure text and suppresses auto-retry when it
    /// is AntiLeech.
    /// </summary>
    private DirectLinkVerdict _lastLinkVerdict;
    /// <summary>
    /// EnterTerminalFailure schedules an auto-retry only while this is below FailureAutoRetryWaves;
    /// ResetRecoveryBudget sets it back to 0.
    /// </summary>
    private int _failureRetryWavesUsed;
    private const int FailureAutoRetryWaves = 8;
    /// <summary>
    /// Time the engine entered Buffering, or null when not buffering; CheckBufferingRecovery
    /// measures stalls from it.
    /// </summary>
    private DateTime? _bufferingSince;

    /// <summary>测试用：最近一次 <see cref="OpenCurrent"/> 触发的加载任务。</summary>
    internal Task OpenTaskForTests { get; private set; } = Task.CompletedTask;
    /// <summary>测试用：没有歌词时启动的补取歌词任务。</summary>
    internal Task LyricRefetchTaskForTests { get; private set; } = Task.CompletedTask;
    /// <summary>测试用：自动恢复任务。</summary>
    internal Task RecoveryTaskForTests { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Validates required services, fills in defaults for the optional hooks and loads persisted
    /// options into backing fields, so the property-change handlers do not run. It then registers
    /// itself as the audio flush target. It does not start playback; a caller must call
    /// OpenCurrent.
    /// </summary>
    public AudioPlayerViewModel(
        MusicService musicService,
        MusicInfoService musicInfoService,
        PlayHistoryService historyService,
        FileService fileService,
        FamilyShareService shareService,
        IReadOnlyList<FileItem> playlist,
        int startIndex,
        IAudioPlayerEngine ffmpegEngine,
        SettingsStore settings,
        Func<string> sessionCookieHeader,
        Func<string> userAgent,
        string? shareId = null,
        Action<Action>? dispatch = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<DateTime>? now = null,
        Func<int, int>? randomDraw = null,
        IDirectLinkProbe? linkProbe = null,
        VideoPlayService? videoPlayService = null)
    {
        ArgumentNullException.ThrowIfNull(musicService);
        ArgumentNullException.ThrowIfNull(musicInfoService);
        ArgumentNullException.ThrowIfNull(historyService);
        ArgumentNullException.ThrowIfNull(fileService);
        ArgumentNullException.ThrowIfNull(shareService);
        ArgumentNullException.ThrowIfNull(playlist);
        ArgumentNullException.ThrowIfNull(ffmpegEngine);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(sessionCookieHeader);
        ArgumentNullException.ThrowIfNull(userAgent);
        _musicService = musicService;
        _musicInfoService = musicInfoService;
        _historyService = historyService;
        _fileService = fileService;
        _shareService = shareService;
        _settings = settings;
        _ffmpegEngine = ffmpegEngine;
        _sessionCookieHeader = sessionCookieHeader;
        _userAgent = userAgent;
        _shareId = shareId;
        _dispatch = dispatch ?? (a => a());
        _delay = delay ?? Task.Delay;
        _now = now ?? (() => DateTime.UtcNow);
        _randomDraw = randomDraw ?? Random.Shared.Next;
        _linkProbe = linkProbe;
        _videoPlayService = videoPlayService;
        _playlist = playlist;
        // An out-of-range start falls back to 0. For example, -1 or 5 on a three-item list gives
        // 0; an empty list also gives 0, and OpenCurrent then returns at its range check.
        _currentIndex = startIndex >= 0 && startIndex < playlist.Count ? startIndex : 0;
        // An empty or unrecognised stored mode falls back to the enum's default value.
        _playMode = AudioPlayModeExtensions.FromRawValue(_settings.GetString(PlayModeKey, "")) ?? default;
        _skipSilence = _settings.GetBool(SkipSilenceKey, false);
        _skipIntroSilence = _settings.GetBool(SkipIntroSilenceKey, false);
        _rememberPosition = _settings.GetBool(RememberPositionKey, true);
        // NaN is the "not stored" sentinel; in that case the volume stays at 1.0.
        var savedVolume = _settings.GetDouble(VolumeKey, double.NaN);
        if (!double.IsNaN(savedVolume)) _volume = (float)savedVolume;
        _eqEnabled = _settings.GetBool(EqEnabledKey, false);
        // 取上次选择的均衡预设，默认"无"。
        _eqPresetName = _settings.GetString(EqPresetKey, "无");
        var savedGains = LoadEqGains();
        if (savedGains is { Length: 10 }) _eqGains = savedGains;
        // Makes this instance the global progress-flush target; Close clears it only if it still
        // points here.
        PlaybackProgressFlush.Audio = this;
    }

    /// <summary>关闭播放并释放直链探测器。</summary>
    public void Dispose()
    {
        // Idempotent: a second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        Close();
        if (_linkProbe is IDisposable probeDisposable)
            probeDisposable.Dispose();
    }

    /// <summary>
    /// True when a newer OpenCurrent has run or this load's token was cancelled; every async step
    /// checks it before touching state.
    /// </summary>
    private bool Stale(int generation, CancellationToken ct) =>
        generation != _loadGeneration || ct.IsCancellationRequested;

    // MARK: - 加载
    private void BindCallbacks(IAudioPlayerEngine engine, int generation)
    {
        // Each callback captures the generation it was bound with. Rebinding on every
        // StartPlayback replaces the handlers, and a stale generation drops events.
        engine.OnTimeChanged = time =>
        {
            if (generation != _loadGeneration) return;
            // Non-finite times such as NaN are ignored, so CurrentTime always stays a real number.
            if (!double.IsFinite(time)) return;
            if (_pendingSeekTarget is double target)
            {
                // For example, after Seek(60) a report of 12.3 is dropped, and 59.5 is accepted
                // and clears the guard. After 2 s any report is accepted.
                var seekSettled = Math.Abs(time - target) <= 0.8;
                var expired = _pendingSeekDeadline is { } deadline && _now() >= deadline;
                if (!seekSettled && !expired)
                    return; // hold off the just-issued seek's stale pre-seek positions
                _pendingSeekTarget = null;
                _pendingSeekDeadline = null;
            }
            // Order matters: the time is stored before the lyric and silence checks, which read
            // the new position.
            CurrentTime = time;
            UpdateLyricHighlight(time);
            ApplySkipSilence(time);
        };
        engine.OnDurationChanged = dur =>
        {
            // Non-positive or non-finite durations are ignored, so Duration is either 0 (unknown)
            // or a real length.
            if (generation != _loadGeneration || dur <= 0 || !double.IsFinite(dur)) return;
            Duration = dur;
            // Restart from the top when the resume point is effectively the end.
            if (_resumedAt > ResumeThreshold && _resumedAt >= dur - ResumeThreshold)
            {
                // For example, resuming at 178 of a 180 s track: 178 > 5 and 178 >= 175, so
                // playback rewinds to 0. Clearing _resumedAt stops later duration updates from
                // rewinding again.
                _resumedAt = 0;
                _currentEngine?.Seek(0);
                CurrentTime = 0;
            }
        };
        engine.OnStateChanged = state =>
        {
            if (generation != _loadGeneration) return;
            // Setting EngineState also raises IsPlaying.
            EngineState = state;
            // 只认进入 Buffering 的边沿，缓冲期间的重复通知不会顶掉起始时间。
            _bufferingSince = state is AudioEngineState.Buffering ? _bufferingSince ?? _now() : null;
            // A failure hands its message to HandleFailure, which classifies it and starts or ends
            // recovery.
            if (state is AudioEngineState.Failed failed) HandleFailure(failed.Message, generation);
            // The else-if means the near-end Paused check runs only when the state is not Ended.
            // For example, with Duration 200 an engine pause at 198 counts as the end, while a
            // user pause is excluded by _isUserPaused.
            if (state is AudioEngineState.Ended) HandleEnded();
            // 自然播完可能报 Paused 而非 Ended——接近尾部时按播放结束处理
            else if (state is AudioEngineState.Paused && !_isUserPaused && Duration > 0 && CurrentTime >= Duration - 2.5) HandleEnded();
        };
    }

    /// <summary>
    /// Resets all per-track state for the selected item and starts OpenAsync without awaiting it;
    /// callers see Loading right away.
    /// </summary>
    public void OpenCurrent()
    {
        if (CurrentIndex < 0 || CurrentIndex >= Playlist.Count) return;
        var item = Playlist[CurrentIndex];
        var pickCode = item.PickCode ?? "";
        // A missing pick code returns before anything is reset or cancelled.
        if (pickCode.Length == 0)
        {
            ErrorMessage = L.T("文件缺少提取码，无法播放");
            return;
        }
        // At this point _currentPickCode and CurrentTime still belong to the previous track, so
        // its position is saved under its own pick code.
        ReportProgressNow();
        // Stops the previous open, report timer, recovery and failure-retry work before the new
        // load begins.
        CancelLoadTasks();
        ResetRecoveryBudget();
        // Bumping the generation makes callbacks and async results from the previous load drop
        // themselves.
        _loadGeneration++;
        var generation = _loadGeneration;
        _currentPickCode = pickCode;
        // Seeded from the file name without extension; ApplyMetadata may replace it with a
        // non-empty metadata title.
        Title = Path.GetFileNameWithoutExtension(item.Name);
        Artist = "";
        Album = "";
        CoverUrl = null;
        // An empty extension shows nothing; otherwise it is shown upper-cased, for example "flac"
        // becomes "FLAC".
        FileFormat = item.Ext.Length == 0 ? "" : item.Ext.ToUpperInvariant();
        FileSizeText = Formatters.FormatBytes(item.Size);
        IsStarred = item.IsStarred;
        LyricLines = [];
        CurrentLyricIndex = -1;
        _silenceSegments = [];
        _resumedAt = 0;
        EngineState = AudioEngineState.Loading.Instance;
        CurrentTime = 0;
        // Clears any seek guard left from the previous track, so the new track's first time
        // reports are accepted.
        _pendingSeekTarget = null;
        _pendingSeekDeadline = null;
        Duration = 0;
        ErrorMessage = null;
        PlayTip = null;
        var cts = new CancellationTokenSource();
        _openCts = cts;
        // The task is kept only for observation and is not awaited; failures are handled inside
        // OpenAsync.
        OpenTaskForTests = OpenAsync(item, pickCode, generation, cts.Token);
    }

    // 解析播放来源（光盘 / 分享 / 原文件直链）后交给引擎播放。
    private async Task OpenAsync(FileItem item, string pickCode, int generation, CancellationToken ct)
    {
        try
        {
            // The disc path skips the permission, metadata and history requests and always starts
            // at 0.
            if (IsDisc)
            {
                // Resolved off the UI thread; the result is applied in a dispatch that re-checks
                // staleness.
                var (discUrl, discCookies) = await ResolveDiscSourceAsync(pickCode, ct).ConfigureAwait(false);
                _dispatch(() =>
                {
                    if (!Stale(generation, ct)) StartPlayback(discUrl, discCookies, item.Ext, 0, generation);
                });
                return;
            }
            // The permission check starts first and runs alongside the other requests; a returned
            // tip stops the load before the source is used.
            var permissionTask = AudioPermissionAsync(pickCode, _shareId, ct);
            if (_shareId is { } shareId)
            {
                // The share id is parsed as an int for the metadata call; a non-numeric id becomes
                // 0.
                var shareMetaTask = MetadataSafeAsync(pickCode, int.TryParse(shareId, out var sid) ? sid : 0, ct);
                var sharedTask = _shareService.DownloadUrlAsync(pickCode, shareId, ct);
                // On denial the method returns without awaiting the share link or metadata tasks,
                // so their results are never used.
                if (await permissionTask.ConfigureAwait(false) is { } sharedTip)
                {
                    DispatchPermissionDenied(sharedTip, generation, ct);
                    return;
                }
                var shared = await sharedTask.ConfigureAwait(false);
                var sharedMeta = await shareMetaTask.ConfigureAwait(false);
                // Lyrics are parsed on a worker thread before dispatch, so the UI thread only
                // assigns the finished list.
                var sharedLyrics = await ParseMetadataLyricsAsync(sharedMeta, ct).ConfigureAwait(false);
                if (Stale(generation, ct)) return;
                _dispatch(() =>
                {
                    ApplyMetadata(sharedMeta, sharedLyrics);
                    // The share path never reads history, so playback always starts at 0.
                    ScheduleLyricRefetch(pickCode, int.TryParse(shareId, out var id) ? id : 0, generation, ct);
                    StartPlayback(shared.Url, shared.CdnCookies, item.Ext, 0, generation);
                });
                return;
            }

            // Metadata, history and the source link are requested in parallel with the permission
            // check.
            var metaTask = MetadataSafeAsync(pickCode, 0, ct);
            var historyTask = HistorySafeAsync(pickCode, ct);
            var sourceTask = OriginalFileSourceAsync(pickCode, ct);
            if (await permissionTask.ConfigureAwait(false) is { } tip)
            {
                DispatchPermissionDenied(tip, generation, ct);
                return;
            }

            // A source failure throws into the catch below; metadata and history failures have
            // already become null in their Safe wrappers.
            var (playUrl, playCookies) = await sourceTask.ConfigureAwait(false);
            var meta = await metaTask.ConfigureAwait(false);
            var history = await historyTask.ConfigureAwait(false);
            var lyrics = await ParseMetadataLyricsAsync(meta, ct).ConfigureAwait(false);
            if (Stale(generation, ct)) return;

            _dispatch(() =>
            {
                ApplyMetadata(meta, lyrics);
                ScheduleLyricRefetch(pickCode, 0, generation, ct);
                // For example, a history of 3 s starts at 0. A history of 120 s with
                // RememberPosition on starts at 120 and shows "02:00" in the toast.
                var h = history ?? 0;
                var resumeAt = RememberPosition && h > ResumeThreshold ? h : 0;
                if (resumeAt > 0) ShowToast(L.F("已从 {0} 继续播放", FormatTime(resumeAt)));
                _resumedAt = resumeAt;
                StartPlayback(playUrl, playCookies, item.Ext, resumeAt, generation);
            });
        }
        catch (Exception ex)
        {
            // A stale load, including one cancelled by a newer OpenCurrent, drops its error
            // silently.
            if (Stale(generation, ct)) return;
            _dispatch(() =>
            {
                _currentEngine?.TearDown();
                EngineState = AudioEngineState.Idle.Instance;
                // An ApiException carrying a PlayTip goes through the permission-denied path
                // instead of showing an error.
                if (ex is ApiException { PlayTip: { } tip }) { HandlePermissionDenied(tip); return; }
                ErrorMessage = ex is ApiException a ? a.LocalizedMessage : ex.Message;
            });
        }
    }

    // 播放前检查权限：返回提示即为被拒，其他错误不拦截播放。
    private async Task<PlayTip?> AudioPermissionAsync(string pickCode, string? shareId, CancellationToken ct)
    {
        // PlayInfoAsync is called with empty and zero arguments only for its outcome: an
        // ApiException with a PlayTip returns that tip, and any other failure, cancellation
        // included, returns null. Later Stale checks stop a cancelled load.
        try
        {
            await _musicService.PlayInfoAsync(pickCode, "", 0, 0, shareId ?? "0", ct).ConfigureAwait(false);
            return null;
        }
        catch (ApiException e) when (e.PlayTip is not null) { return e.PlayTip; }
        catch (Exception) { return null; }
    }

    // 权限检查在工作线程完成；弹窗和状态改动随后切回 UI 线程应用。
    private void DispatchPermissionDenied(PlayTip tip, int generation, CancellationToken ct)
    {
        // Checked before dispatching and again inside the dispatch, because a new load can start
        // in between.
        if (Stale(generation, ct)) return;
        _dispatch(() =>
        {
            if (Stale(generation, ct)) return;
            _currentEngine?.TearDown();
            HandlePermissionDenied(tip);
        });
    }

    /// <summary>
    /// An upgrade tip before any playback goes to EntryDenied when set. A later upgrade tip sets
    /// PlayTip, which also blocks BeginRecovery. A non-upgrade tip only shows its title as the
    /// error.
    /// </summary>
    private void HandlePermissionDenied(PlayTip tip)
    {
        EngineState = AudioEngineState.Idle.Instance;
        if (tip.IsUpgrade && !_hasStartedOnce && EntryDenied is { } entryDenied)
        {
            entryDenied(tip);
            return;
        }
        if (tip.IsUpgrade) PlayTip = tip;
        else ErrorMessage = tip.Title;
    }

    private async Task<(Uri Url, IReadOnlyDictionary<string, string> Cookies)> ResolveDiscSourceAsync(string pickCode, CancellationToken ct)
    {
        // The prepared info is taken and cleared at once, so only the first resolve uses it.
        var prepared = _preparedDiscSource;
        _preparedDiscSource = null;
        // Without prepared info or a disc service this throws InvalidOperationException, which
        // ends up as the load's error message.
        var info = prepared ?? await (_videoPlayService
            ?? throw new InvalidOperationException("光盘播放服务未配置"))
            .DiscPlayInfoAsync(pickCode, ct).ConfigureAwait(false);
        // Prefers OriginFileUrl, then DownloadUrl; with neither it throws a decoding ApiException.
        var url = info.OriginFileUrl ?? info.DownloadUrl
            ?? throw ApiException.Decoding("服务端未返回可播放直链");
        // The CDN cookies are copied into an ordinal-keyed dictionary.
        return (url, new Dictionary<string, string>(info.CdnCookies, StringComparer.Ordinal));
    }

    private async Task<(Uri Url, IReadOnlyDictionary<string, string> Cookies)> OriginalFileSourceAsync(
        string pickCode, CancellationToken ct)
    {
        // The original-file link comes with no CDN cookies; PlaybackHeaders then sends only the
        // session cookie.
        var url = await _musicService.OriginalFileUrlAsync(pickCode, "apple_tv", ct)
            .ConfigureAwait(false);
        return (url, new Dictionary<string, string>());
    }
    /// <summary>
    /// Counts the token being cancelled, an OperationCanceledException or a cancelled ApiException
    /// as cancellation.
    /// </summary>
    private static bool IsCancellation(Exception ex, CancellationToken ct) =>
        ct.IsCancellationRequested || ex is OperationCanceledException
        || (ex is ApiException { IsCancelled: true });
    private async Task<MusicMetadata?> MetadataSafeAsync(string pickCode, int shareId, CancellationToken ct)
    {
        // Any failure, cancellation included, yields null, so a missing metadata service never
        // blocks playback.
        try { return await _musicInfoService.MetadataAsync(pickCode, shareId, true, ct).ConfigureAwait(false); }
        catch { return null; }
    }
    private async Task<int?> HistorySafeAsync(string pickCode, CancellationToken ct)
    {
        // Returns the stored position in seconds, or null on any failure, which OpenAsync treats
        // as 0.
        try { return await _historyService.PlayHistoryAsync(pickCode, HistoryCategory, ct).ConfigureAwait(false); }
        catch { return null; }
    }
    private void ApplyMetadata(MusicMetadata? meta, IReadOnlyList<LyricLine>? lyrics)
    {
        // With null metadata the fields seeded from the list item stay as they are.
        if (meta == null) return;
        // The title only overrides the list-seeded one when non-empty; artist/album whenever present.
        if (meta.Title is { Length: > 0 } t) Title = t;
        if (meta.Artist is { } ar) Artist = ar;
        if (meta.Album is { } al) Album = al;
        // The cover and silence segments are replaced even when the new values are empty or null.
        CoverUrl = meta.CoverUrl;
        // Null lyrics keep the current lines, which OpenCurrent has already emptied.
        if (lyrics != null) LyricLines = lyrics;
        _silenceSegments = meta.SilenceSegments;
    }
    // 元数据里的歌词在后台线程解析。
    private static Task<IReadOnlyList<LyricLine>?> ParseMetadataLyricsAsync(MusicMetadata? metadata, CancellationToken ct)
    {
        // With no lyric text this completes at once with null and does not start a worker task.
        if (metadata?.Lyric is not { } content) return Task.FromResult<IReadOnlyList<LyricLine>?>(null);
        return Task.Run<IReadOnlyList<LyricLine>?>(() => ParseLrc(content), ct);
    }
    // 没有歌词时按 1/5/15 秒补取。
    private void ScheduleLyricRefetch(string pickCode, int shareId, int generation, CancellationToken ct)
    {
        // Runs only when ApplyMetadata left the lyric list empty.
        if (LyricLines.Count > 0) return;
        LyricRefetchTaskForTests = RefetchLyricsAsync(pickCode, shareId, generation, ct);
    }
    private async Task RefetchLyricsAsync(string pickCode, int shareId, int generation, CancellationToken ct)
    {
        try
        {
            // Stops at the first non-empty result. After the three delays there are no more
            // attempts; metadata failures just return null and the loop continues.
            foreach (var delay in LyricRefetchDelays)
            {
                await _delay(delay, ct).ConfigureAwait(false);
                if (Stale(generation, ct)) return;
                var lyrics = await ParseMetadataLyricsAsync(await MetadataSafeAsync(pickCode, shareId, ct), ct).ConfigureAwait(false);
                if (Stale(generation, ct)) return;
                if (lyrics is { Count: > 0 })
                {
                    _dispatch(() =>
                    {
                        if (Stale(generation, ct)) return;
                        LyricLines = lyrics;
                        // Re-highlights at the current position, because playback has moved on
                        // while the lyrics were being fetched.
                        UpdateLyricHighlight(CurrentTime);
                    });
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    // 直链连同 cookie 头交给引擎，从 startAt 开始播放。
    private void StartPlayback(Uri url, IReadOnlyDictionary<string, string> cdnCookies, string ext, double startAt, int generation)
    {
        // Marks playback as started and clears the user-pause flag before loading, so a later
        // Paused near the end is treated as the end.
        _hasStartedOnce = true;
        _isUserPaused = false;
        var engine = _ffmpegEngine;
        // Callbacks are bound before Load, so events raised during loading already carry the new
        // generation.
        SwitchEngine(engine, generation);
        engine.DiscIso = IsDisc;
        engine.Load(url, PlaybackHeaders(cdnCookies), startAt);
        engine.Rate = Speed;
        // When muted the engine gets volume 0; Volume itself keeps the user's level.
        engine.Volume = Muted ? 0 : Volume;
        engine.Play();
        // The equalizer is applied after Play with the current enable flag and gains.
        ApplyEqToEngine();
        // Restarts the 10-second progress and stall-check loop for this load.
        StartReportTimer();
    }
    private void SwitchEngine(IAudioPlayerEngine engine, int generation)
    {
        // The previous engine is torn down only when a different one was current. Callbacks are
        // rebound every time, so they carry the new generation.
        if (!ReferenceEquals(_currentEngine, engine))
        {
            _currentEngine?.TearDown();
            _currentEngine = engine;
        }
        BindCallbacks(engine, generation);
    }

    // MARK: - 播放控制
    public void TogglePlay()
    {
        // Idle, Failed and Buffering all reload through OpenCurrent, which resets state and
        // resolves the source again.
        switch (EngineState)
        {
            // 空闲、失败或缓冲时重新加载。
            case AudioEngineState.Idle:
            case AudioEngineState.Failed:
            case AudioEngineState.Buffering:
                OpenCurrent();
                break;
            case AudioEngineState.Playing:
                Pause();
                break;
            default:
                Play();
                break;
        }
    }
    public void Play()
    {
        _isUserPaused = false;
        // Reopens on Failed, or on Idle with an error and no upgrade tip. Idle with a PlayTip
        // stays put.
        if (EngineState is AudioEngineState.Failed || (EngineState is AudioEngineState.Idle && ErrorMessage != null && PlayTip == null))
        {
            OpenCurrent();
            return;
        }
        // Ended rewinds to 0 before playing.
        if (EngineState is AudioEngineState.Ended) _currentEngine?.Seek(0);
        _currentEngine?.Play();
    }
    public void Pause()
    {
        // The flag is set before the engine pauses, so the resulting Paused callback is not taken
        // as end of track.
        _isUserPaused = true;
        _currentEngine?.Pause();
        ReportProgressNow();
    }
    // 快进/快退指定秒数并提示。
    public void Skip(double seconds)
    {
        if (Duration <= 0) return;
        // Clamped to [0, Duration]. For example, at 170 of 180, +15 gives 180; at 5, -15 gives 0.
        // The toast shows the requested seconds truncated.
        var target = Math.Max(0, Math.Min(Duration, CurrentTime + seconds));
        Seek(target);
        ShowToast(seconds > 0 ? L.F("快进 {0} 秒", (int)seconds) : L.F("快退 {0} 秒", (int)Math.Abs(seconds)));
    }
    public void Seek(double seconds)
    {
        // Updates CurrentTime and the lyric highlight at once, then arms the seek guard with a
        // 2-second deadline and reports the new position.
        _currentEngine?.Seek(seconds);
        CurrentTime = seconds;
        UpdateLyricHighlight(seconds);
        _pendingSeekTarget = seconds;
        _pendingSeekDeadline = _now().AddSeconds(2);
        ReportProgressNow();
    }
    // 拖动进度条的百分比 0...1（Seek）。
    public void SeekToFraction(double fraction)
    {
        if (Duration <= 0) return;
        // The fraction is clamped to [0, 1] and scaled; for example, 0.25 of 200 s seeks to 50.
        Seek(Math.Max(0, Math.Min(1, fraction)) * Duration);
    }

    // MARK: - 播放列表
    public void PlayNext()
    {
        if (Playlist.Count == 0) return;
        // Sequential order wraps: on a three-item list, index 2 goes to 0. Shuffle modes draw a
        // different random index.
        var next = PlayMode.IsShuffle() ? RandomIndex() : (CurrentIndex + 1 >= Playlist.Count ? 0 : CurrentIndex + 1);
        PlayItem(next);
    }
    public void PlayPrevious()
    {
        if (Playlist.Count == 0) return;
        // Wraps backwards: index 0 goes to the last item.
        var prev = PlayMode.IsShuffle() ? RandomIndex() : (CurrentIndex - 1 < 0 ? Playlist.Count - 1 : CurrentIndex - 1);
        PlayItem(prev);
    }
    public void PlayItem(int index)
    {
        // Out-of-range indexes are ignored; the same index still reloads the track.
        if (index < 0 || index >= Playlist.Count) return;
        CurrentIndex = index;
        OpenCurrent();
    }

    // 通过注入的 randomDraw 选一个不同于当前曲目的下标。
    private int RandomIndex()
    {
        // With one item or fewer the current index is returned. Otherwise the loop redraws until
        // it differs; the default draw returns 0..count-1.
        if (Playlist.Count <= 1) return CurrentIndex;
        var candidate = CurrentIndex;
        while (candidate == CurrentIndex)
            candidate = _randomDraw(Playlist.Count);
        return candidate;
    }

    private void HandleEnded()
    {
        // Reports position 0 so the next open of this track starts at the top, and zeroes
        // CurrentTime before choosing what plays next.
        _isUserPaused = false;
        ResetResume(_currentPickCode);
        CurrentTime = 0;
        switch (PlayMode)
        {
            case AudioPlayMode.SingleLoop:
                // SingleLoop rewinds and replays on the same engine without reloading the source.
                _currentEngine?.Seek(0);
                _currentEngine?.Play();
                break;
            case AudioPlayMode.ListLoop:
                PlayNext();
                break;
            case AudioPlayMode.ShuffleLoop:
            case AudioPlayMode.Shuffle:
                PlayItem(RandomIndex());
                break;
            case AudioPlayMode.Sequential:
                // Sequential stops after the last item; for example, on a three-item list index 2
                // does nothing.
                if (CurrentIndex + 1 < Playlist.Count) PlayItem(CurrentIndex + 1);
                break;
        }
    }

    // MARK: - 设置
    public void CyclePlayMode()
    {
        // The new mode is persisted by its raw string and shown in a toast.
        PlayMode = PlayMode.Next();
        _settings.SetString(PlayModeKey, PlayMode.RawValue());
        ShowToast(PlayMode.Label());
    }
    // 循环切换播放速度。
    public void CycleSpeed()
    {
        // Wraps around to the first option after the last.
        SpeedIndex = (SpeedIndex + 1) % SpeedOptions.Count;
        _currentEngine?.Rate = Speed;
        ShowToast(L.F("播放速度：{0}x", SpeedText));
    }
    // 直接把速度定到指定档。
    public void SetSpeed(int index)
    {
        // Invalid indexes are ignored without a toast.
        if (index < 0 || index >= SpeedOptions.Count) return;
        SpeedIndex = index;
        _currentEngine?.Rate = Speed;
        ShowToast(L.F("播放速度：{0}x", SpeedText));
    }
    public void ToggleMute()
    {
        // OnMutedChanged pushes the new volume to the engine.
        Muted = !Muted;
        ShowToast(Muted ? L.T("已静音") : L.T("取消静音"));
    }
    // 切换当前曲目的星标（先改界面，接口失败时回滚并提示）。
    public void ToggleStar()
    {
        if (CurrentIndex < 0 || CurrentIndex >= Playlist.Count) return;
        var item = Playlist[CurrentIndex];
        // Optimistic update: the UI flips first and the id is captured before the async call. Any
        // failure reverts the flag and shows a toast.
        var target = !IsStarred;
        IsStarred = target;
        var id = item.Id;
        _ = ToggleStarAsync(id, target);
    }
    private async Task ToggleStarAsync(string id, bool target)
    {
        try
        {
            await _fileService.SetStarAsync([id], target).ConfigureAwait(false);
            _dispatch(() => ShowToast(target ? L.T("已星标") : L.T("已取消星标")));
        }
        catch
        {
            _dispatch(() =>
            {
                IsStarred = !target; // revert
                ShowToast(L.T("星标操作失败"));
            });
        }
    }
    public void ToggleSkipSilence()
    {
        // Each toggle persists its new value immediately.
        SkipSilence = !SkipSilence;
        _settings.SetBool(SkipSilenceKey, SkipSilence);
        ShowToast(SkipSilence ? L.T("已开启跳过所有静音") : L.T("已关闭跳过所有静音"));
    }
    // 片头静音：仅跳过从文件开头起的静音段。
    public void ToggleSkipIntroSilence()
    {
        SkipIntroSilence = !SkipIntroSilence;
        _settings.SetBool(SkipIntroSilenceKey, SkipIntroSilence);
        ShowToast(SkipIntroSilence ? L.T("已开启跳过片头静音") : L.T("已关闭跳过片头静音"));
    }
    public void ToggleRememberPosition()
    {
        RememberPosition = !RememberPosition;
        _settings.SetBool(RememberPositionKey, RememberPosition);
        ShowToast(RememberPosition ? L.T("已开启记住播放位置") : L.T("已关闭记住播放位置"));
    }
    // MARK: - 均衡器
    public void ToggleEqualizer()
    {
        // Persists, then pushes the enable flag and current gains to the engine.
        EqEnabled = !EqEnabled;
        PersistEq();
        ApplyEqToEngine();
        ShowToast(EqEnabled ? L.T("已开启均衡器") : L.T("已关闭均衡器"));
    }
    public void ApplyEqPreset(string name)
    {
        EqPresetName = name;
        // "自定义" keeps the current gains. For other names the gains are replaced only when
        // AudioEqualizer.Gains returns a list; the name is stored either way.
        if (name != "自定义")
        {
            var gains = AudioEqualizer.Gains(name);
            if (gains != null) EqGains = gains;
        }
        ApplyEqToEngine();
        PersistEq();
    }
    public void SetEqBand(int index, float gain)
    {
        if (index < 0 || index >= EqGains.Count) return;
        // Clamped to ±12, so 15 becomes 12. An unchanged value returns early without persisting or
        // renaming.
        var clamped = Math.Max(-12f, Math.Min(12f, gain));
        if (EqGains[index] == clamped) return;
        // Copies to a new array so EqGains gets a new instance and raises a change notification.
        var values = EqGains.ToArray();
        values[index] = clamped;
        EqGains = values;
        EqPresetName = "自定义";
        ApplyEqToEngine();
        PersistEq();
    }
    public void ResetEq()
    {
        // Restores flat gains with preset "无", then applies and persists them.
        EqGains = AudioEqualizer.Flat;
        EqPresetName = "无";
        ApplyEqToEngine();
        PersistEq();
    }
    /// <summary>
    /// Preamp is always EqPreamp (0); nothing happens when no engine is current.
    /// </summary>
    private void ApplyEqToEngine() => _currentEngine?.SetEqualizer(EqEnabled, EqPreamp, EqGains);
    private void PersistEq()
    {
        _settings.SetBool(EqEnabledKey, EqEnabled);
        _settings.SetString(EqPresetKey, EqPresetName);
        // Gains are stored as a JSON array of doubles, which LoadEqGains reads back.
        _settings.SetString(EqGainsKey, JsonSerializer.Serialize(EqGains.Select(g => (double)g).ToArray()));
    }
    private float[]? LoadEqGains()
    {
        // A missing or null value returns null, and the constructor keeps the zero gains.
        if (!_settings.TryGetString(EqGainsKey, out var json) || json is null) return null;
        try
        {
            var values = JsonSerializer.Deserialize<double[]>(json);
            // Arrays whose length is not ten are rejected, like bad JSON.
            return values is { Length: 10 } ? Array.ConvertAll(values, d => (float)d) : null;
        }
        catch (JsonException) { return null; } // 坏 JSON 回退默认
    }

    partial void OnRateChanged(float value)
    {
        // Rate is separate from Speed; both end up setting the engine rate.
        _currentEngine?.Rate = value;
    }
    partial void OnMutedChanged(bool value)
    {
        _currentEngine?.Volume = value ? 0 : Volume;
    }
    partial void OnVolumeChanged(float value)
    {
        // Raising the volume above 0 unmutes. Every change is persisted, but the constructor's
        // direct field assignment does not trigger this.
        if (value > 0) Muted = false;
        _currentEngine?.Volume = Muted ? 0 : value;
        _settings.SetDouble(VolumeKey, value);
    }

    // MARK: - 定时关闭
    public void SetSleepTimer(int minutes)
    {
        // Any running countdown is cancelled first, so only one timer is ever active.
        _sleepCts?.Cancel();
        _sleepCts = null;
        SleepMinutes = Math.Max(0, minutes);
        // Zero or negative minutes cancel the timer.
        if (minutes <= 0) { SleepRemaining = null; ShowToast(L.T("已取消定时关闭")); return; }
        // For example, 15 minutes gives a countdown of 900 seconds.
        SleepRemaining = minutes * 60;
        ShowToast(L.F("定时关闭：{0}分钟后", minutes));
        var cts = new CancellationTokenSource();
        _sleepCts = cts;
        _ = RunSleepTimerAsync(cts.Token);
    }
    private async Task RunSleepTimerAsync(CancellationToken ct)
    {
        // Null or zero remaining ends the loop, which also happens when an asynchronous dispatcher
        // has already cleared it.
        while (SleepRemaining is > 0)
        {
            try { await _delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            if (ct.IsCancellationRequested) return;
            var stop = false;
            _dispatch(() =>
            {
                // Decrements once per second on the UI thread; when it reaches 0 it pauses (which
                // also reports progress) and clears the timer.
                var remaining = (SleepRemaining ?? 0) - 1;
                SleepRemaining = remaining;
                if (remaining <= 0)
                {
                    SleepRemaining = null;
                    SleepMinutes = 0;
                    Pause();
                    ShowToast(L.T("定时关闭，播放已停止"));
                    stop = true;
                }
            });
            if (stop) return;
        }
    }

    // 歌词高亮。
    private void UpdateLyricHighlight(double time)
    {
        // Skipped with no lyrics; CurrentLyricIndex is written only when the index actually
        // changes.
        if (LyricLines.Count == 0) return;
        var index = CurrentLrcIndex(LyricLines, time);
        if (index != CurrentLyricIndex) CurrentLyricIndex = index;
    }

    // 点歌词跳转。
    public void SeekToLyric(LyricLine line)
    {
        // Seeks, then resumes playback if it was not playing.
        Seek(line.Time);
        if (!IsPlaying) Play();
    }

    // MARK: - 静音段跳过
    // 播放进入足够长（≥ MinSilenceToSkip）的静音段时跳到段尾；只开片头静音时仅处理从开头起的段。
    private void ApplySkipSilence(double time)
    {
        // Does nothing unless one of the options is on and metadata supplied segments.
        if ((!SkipSilence && !SkipIntroSilence) || _silenceSegments.Count == 0) return;
        foreach (var seg in _silenceSegments)
        {
            if (seg.End - seg.Start < MinSilenceToSkip) continue;
            // A segment counts as intro when it starts at or before 0.05 s.
            var isIntroSilence = seg.Start <= 0.05;
            if (!(SkipSilence || (SkipIntroSilence && isIntroSilence))) continue;
            // For example, with intro skipping on and segment 0–3.0, time 1.0 jumps to 3.0. A 0.5
            // s segment is never skipped. Positions in the last 0.25 s of a segment are left
            // alone, so reports near seg.End after the jump do not seek again.
            if (time >= seg.Start && time < seg.End - 0.25)
            {
                _currentEngine?.Seek(seg.End);
                // Sets the time directly without the seek guard and returns after the first
                // matching segment.
                CurrentTime = seg.End;
                return;
            }
        }
    }

    // MARK: - 进度上报
    private void StartReportTimer()
    {
        // Cancels the previous loop so only one report timer runs per load.
        _reportCts?.Cancel();
        var cts = new CancellationTokenSource();
        _reportCts = cts;
        _ = RunReportTimerAsync(cts.Token);
    }
    private async Task RunReportTimerAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await _delay(ReportInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            if (ct.IsCancellationRequested) return;
            // The buffering-stall check runs on the UI thread each tick, before the progress
            // report.
            _dispatch(() => { if (!ct.IsCancellationRequested) CheckBufferingRecovery(); }); // 缓冲卡住时的兜底检查
            await ReportProgressAsync().ConfigureAwait(false);
        }
    }
    private void ResetResume(string pickCode)
    {
        // Skipped in share context or with no pick code.
        if (IsShareContext || pickCode.Length == 0) return;
        _ = ReportSafeAsync(pickCode, 0);
    }
    private void ReportProgressNow()
    {
        // Nothing is sent in share context, with no pick code or at position 0. Pick code and
        // truncated seconds are captured before the fire-and-forget call.
        if (IsShareContext || _currentPickCode.Length == 0 || CurrentTime <= 0) return;
        var pickCode = _currentPickCode;
        var seconds = (int)CurrentTime;
        _ = ReportSafeAsync(pickCode, seconds);
    }
    private async Task ReportProgressAsync()
    {
        if (IsShareContext || _currentPickCode.Length == 0 || CurrentTime <= 0) return;
        // The awaited form; used by the timer loop and the termination flush.
        await ReportSafeAsync(_currentPickCode, (int)CurrentTime).ConfigureAwait(false);
    }
    private async Task ReportSafeAsync(string pickCode, int seconds)
    {
        // All reporting failures are swallowed, so reports never interrupt playback.
        try { await _historyService.ReportProgressAsync(pickCode, seconds, HistoryCategory).ConfigureAwait(false); }
        catch { }
    }
    public Task FlushProgressForTerminationAsync() => ReportProgressAsync();

    public void Close()
    {
        // Reports first while pick code and time are still intact.
        ReportProgressNow();
        // Clears the global flush target only if it is still this instance.
        if (ReferenceEquals(PlaybackProgressFlush.Audio, this))
            PlaybackProgressFlush.Audio = null;
        CancelLoadTasks();
        _sleepCts?.Cancel();
        _sleepCts = null;
        _toastCts?.Cancel();
        _toastCts = null;
        // Tears down the engine directly, and the state ends as Idle even without a current
        // engine.
        _ffmpegEngine.TearDown();
        _currentEngine = null;
        EngineState = AudioEngineState.Idle.Instance;
    }

    /// <summary>
    /// Cancels every per-load task. The recovery and failure-retry sources are not nulled here;
    /// their own finally blocks clear them.
    /// </summary>
    private void CancelLoadTasks()
    {
        _openCts?.Cancel();
        _openCts = null;
        _reportCts?.Cancel();
        _reportCts = null;
        _recoveryCts?.Cancel();
        _failureRetryCts?.Cancel();
    }

    // 播放请求头：Cookie（session 加 CDN cookie）与 User-Agent。
    private Dictionary<string, string> PlaybackHeaders(IReadOnlyDictionary<string, string> cdnCookies)
    {
        // For example, session "sid=1" with CDN cookies {b=2, a=1} gives "sid=1; a=1; b=2". With
        // an empty session the first CDN cookie has no leading separator.
        var cookie = _sessionCookieHeader() ?? "";
        // CDN cookie 按键名排序追加到 session 之后
        foreach (var kv in cdnCookies.OrderBy(p => p.Key, StringComparer.Ordinal))
            cookie += cookie.Length == 0 ? kv.Key + "=" + kv.Value : "; " + kv.Key + "=" + kv.Value;
        var headers = new Dictionary<string, string>();
        // An empty cookie string sends no Cookie header; User-Agent is always set.
        if (cookie.Length > 0) headers["Cookie"] = cookie;
        headers["User-Agent"] = _userAgent();
        return headers;
    }

    // MARK: - Toast
    private void ShowToast(string message)
    {
        // Each new toast cancels the previous timer, so the latest message stays for a full 2
        // seconds.
        Toast = message;
        _toastCts?.Cancel();
        var cts = new CancellationTokenSource();
        _toastCts = cts;
        _ = RunToastAsync(cts.Token);
    }
    private async Task RunToastAsync(CancellationToken ct)
    {
        try { await _delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        if (ct.IsCancellationRequested) return;
        // Cleared only when this toast's timer was not replaced.
        _dispatch(() => Toast = null);
    }

    // MARK: - 纯函数（LRC / 时间格式）
    public static string FormatTime(double seconds)
    {
        // 非有限值或负数输出 "00:00"
        if (!double.IsFinite(seconds) || seconds < 0) return "00:00";
        // Truncates to whole seconds and does not roll minutes into hours; for example, 125.9
        // gives "02:05" and 3725 gives "62:05".
        var total = (int)seconds;
        return $"{total / 60:00}:{total % 60:00}";
    }
    /// <summary>
    /// For example, 30 of 120 gives 0.25. A zero, negative or non-finite duration or a NaN time
    /// gives 0, and results are clamped to [0, 1].
    /// </summary>
    public static double ProgressFraction(double currentTime, double duration)
        => duration <= 0 || !double.IsFinite(duration) || double.IsNaN(currentTime) ? 0 : Math.Clamp(currentTime / duration, 0, 1);

    // 简易 LRC 解析：逐行匹配 `[mm:ss(.ff)]` 时间标签，
    // 跳过标题/歌手/专辑/作者标签行。
    public static IReadOnlyList<LyricLine> ParseLrc(string content)
    {
        // Splitting on '\n' and '\r' separately leaves empty pieces for CRLF, and the empty check
        // drops them.
        var lines = new List<LyricLine>();
        var separators = new[] { '\n', '\r' };
        foreach (var raw in content.Split(separators))
        {
            var trimmed = raw.Trim();
            if (trimmed.Length == 0) continue;
            if (trimmed.StartsWith("[ti:", StringComparison.Ordinal) || trimmed.StartsWith("[ar:", StringComparison.Ordinal) ||
                trimmed.StartsWith("[al:", StringComparison.Ordinal) || trimmed.StartsWith("[by:", StringComparison.Ordinal)) continue;
            // Lines without a time tag are ignored, whatever their text.
            var matches = LrcTagRegex.Matches(trimmed);
            if (matches.Count == 0) continue;
            // The text is the line with all tags removed. Every tag on the line becomes its own
            // entry with that text.
            var text = LrcTagRegex.Replace(trimmed, "").Trim();
            foreach (Match m in matches)
            {
                var minute = double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var mm) ? mm : 0;
                var second = double.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var ss) ? ss : 0;
                double fraction = 0;
                if (m.Groups[3].Success)
                {
                    var f = m.Groups[3].Value;
                    // The fraction digits are scaled by their count: ".5" gives 0.5, ".05" gives
                    // 0.05 and ".250" gives 0.25.
                    fraction = (double.TryParse(f, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var ff) ? ff : 0) / Math.Pow(10, f.Length);
                }
                // For example, "[01:02.25]Hi" becomes 62.25 s; "[00:12.5][01:02.25]Hi" yields two
                // entries, at 12.5 and 62.25.
                lines.Add(new LyricLine(minute * 60 + second + fraction, text));
            }
        }
        // Sorted by time, so repeated tags interleave correctly; CurrentLrcIndex relies on this
        // order.
        return lines.OrderBy(l => l.Time).ToList();
    }
    // 时间不晚于 time 的最后一行非空歌词的下标，没有则为 -1。
    public static int CurrentLrcIndex(IReadOnlyList<LyricLine> lines, double time)
    {
        // Requires lines sorted by time. For example, with lines at 0 "A", 10 "" and 20 "B", time
        // 15 gives 0, because the blank line never takes the highlight.
        var index = -1;
        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].Time > time) break;
            if (!string.IsNullOrWhiteSpace(lines[i].Text)) index = i;
        }
        return index;
    }
    // MARK: - 自动恢复
    private static string StallFailureMessage { get => L.F("网络异常：缓冲连续 {0} 秒无数据", 20); }
    /// <summary>
    /// Indexed by rounds already used and capped at the last entry: round 0 waits 5 s, round 1
    /// waits 15 s, later rounds 35 s.
    /// </summary>
    private static readonly TimeSpan[] OriginRetry403Backoffs = [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(35)];
    /// <summary>
    /// Buffering must last longer than this before CheckBufferingRecovery acts.
    /// </summary>
    private static readonly TimeSpan BufferingRecoveryAfter = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Time on the failure page before an automatic retry.
    /// </summary>
    private static readonly TimeSpan FailureAutoRetryInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Classifies the engine's message and hands both to BeginRecovery; a null message becomes
    /// empty.
    /// </summary>
    private void HandleFailure(string? message, int generation) =>
        BeginRecovery(ClassifyFailure(message), message ?? "", generation);

    /// <summary>
    /// 分类本次失败。网络或未知失败且引擎近期收到 403 时，按限制处理。
    /// </summary>
    private PlaybackFailureKind ClassifyFailure(string? message)
    {
        // Network or Unknown failures count as Forbidden when the current engine saw a recent 403,
        // which gives them the longer round budget.
        var kind = PlaybackFailureClassifier.Classify(message);
        return kind is PlaybackFailureKind.Network or PlaybackFailureKind.Unknown
            && _currentEngine?.RecentNetwork403 == true
                ? PlaybackFailureKind.Forbidden
                : kind;
    }

    /// <summary>
    /// 自动恢复入口：限制类失败最多 <see cref="MaxOriginRounds"/> 轮，其余 1 轮；用尽后进入失败页。
    /// </summary>
    private void BeginRecovery(PlaybackFailureKind kind, string message, int generation)
    {
        // Ignored for a stale generation, after dispose, while a PlayTip is shown or while a round
        // is already running.
        if (generation != _loadGeneration || _disposed || PlayTip != null || _recoveryInFlight) return;
        // Forbidden allows 3 rounds, others 1. For example, a second network failure in the same
        // load goes straight to the failure page.
        var limit = kind == PlaybackFailureKind.Forbidden ? MaxOriginRounds : 1;
        if (_recoveryRoundsUsed >= limit)
        {
            EnterTerminalFailure(message, kind);
            return;
        }
        RecoveryTaskForTests = RunRecoveryCoreAsync(generation, kind, message);
    }

    /// <summary>
    /// 缓冲超过 15 秒未恢复时走受控恢复；缓冲解除后计时清零。
    /// </summary>
    internal void CheckBufferingRecovery()
    {
        // Requires a recorded buffering start, the Buffering state, no recovery running and no
        // PlayTip.
        if (_bufferingSince is not { } since || EngineState is not AudioEngineState.Buffering
            || _recoveryInFlight || PlayTip != null) return;
        // Runs on the 10-second report tick. If buffering began just as a tick fired, the tick at
        // 10 s passes (not over 15 s) and the tick at 20 s triggers recovery.
        if (_now() - since <= BufferingRecoveryAfter) return;
        BeginRecovery(ClassifyFailure(StallFailureMessage), StallFailureMessage, _loadGeneration);
    }

    private async Task RunRecoveryCoreAsync(int generation, PlaybackFailureKind kind, string message)
    {
        // Replaces any earlier recovery source and marks a round as running; the finally block
        // undoes this only for its own source.
        _recoveryCts?.Cancel();
        var cts = new CancellationTokenSource();
        _recoveryCts = cts;
        _recoveryInFlight = true;
        var ct = cts.Token;
        try
        {
            if (kind == PlaybackFailureKind.Forbidden)
            {
                // 限制类失败先退避 5/15/35 秒再重取。
                var backoff = OriginRetry403Backoffs[Math.Min(_recoveryRoundsUsed, OriginRetry403Backoffs.Length - 1)];
                await _delay(backoff, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested || generation != _loadGeneration) return;
            }
            // Re-resolves from the same origin type as the original load.
            var source = await ReResolveSourceAsync(ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested || generation != _loadGeneration) return;
            // 首轮恢复时探测直链。
            if (_recoveryRoundsUsed == 0 && _linkProbe is { } probe)
            {
                DirectLinkVerdict verdict;
                try
                {
                    var result = await probe.ProbeAsync(source.Item1, PlaybackHeaders(source.Item2), ct).ConfigureAwait(false);
                    verdict = PlaybackFailureClassifier.ReadProbe(result);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch { verdict = DirectLinkVerdict.Unknown; }
                _lastLinkVerdict = verdict;
                if (ct.IsCancellationRequested || generation != _loadGeneration) return;
                // 防盗链或网络不可达时直接进入失败页。
                if (verdict == DirectLinkVerdict.AntiLeech || verdict == DirectLinkVerdict.Network)
                {
                    // AntiLeech or Network verdicts go to the failure page without using up a
                    // round.
                    _dispatch(() => { if (generation == _loadGeneration) EnterTerminalFailure(message, kind); });
                    return;
                }
            }
            // A round is counted only when it is about to restart playback.
            _recoveryRoundsUsed++;
            _dispatch(() =>
            {
                if (generation != _loadGeneration) return;
                ErrorMessage = null;
                var item = Playlist[CurrentIndex];
                // Resumes from the current position, or from the load's start point if no time was
                // reported yet.
                var resume = CurrentTime > 0 ? CurrentTime : _resumedAt;
                StartPlayback(source.Item1, source.Item2, item.Ext, Math.Max(0, resume), generation);
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) when (!IsCancellation(ex, ct))
        {
            // Any non-cancellation error ends on the failure page classed as Network, using the
            // API's localized message when there is one.
            if (!ct.IsCancellationRequested && generation == _loadGeneration)
                _dispatch(() => { if (generation == _loadGeneration) EnterTerminalFailure(ex is ApiException a ? a.LocalizedMessage : ex.Message, PlaybackFailureKind.Network); });
        }
        finally
        {
            // 只有仍是本轮时才清理；新一轮已替换 _recoveryCts 时不动。
            if (ReferenceEquals(_recoveryCts, cts)) { _recoveryCts = null; _recoveryInFlight = false; }
        }
    }

    /// <summary>重新解析播放来源：分享、光盘或原文件。</summary>
    private async Task<(Uri Url, IReadOnlyDictionary<string, string> Cookies)> ReResolveSourceAsync(CancellationToken ct)
    {
        // Share context takes precedence over disc, and disc over the original file.
        if (IsShareContext)
        {
            var shared = await _shareService.DownloadUrlAsync(_currentPickCode, _shareId!, ct).ConfigureAwait(false);
            return (shared.Url, shared.CdnCookies);
        }
        if (IsDisc) return await ResolveDiscSourceAsync(_currentPickCode, ct).ConfigureAwait(false);
        return await OriginalFileSourceAsync(_currentPickCode, ct).ConfigureAwait(false);
    }

    // 进入失败页，必要时安排定时自动重试。
    private void EnterTerminalFailure(string message, PlaybackFailureKind kind)
    {
        // Sets only the error text and leaves EngineState as it was.
        ErrorMessage = TerminalText(kind, message);
        // 探测为防盗链时不做定时重试。
        if (_lastLinkVerdict == DirectLinkVerdict.AntiLeech) return;
        // Schedules a retry for the current generation while waves remain.
        if (_failureRetryWavesUsed < FailureAutoRetryWaves)
        {
            _failureRetryWavesUsed++;
            _ = RunFailureAutoRetryAsync(_loadGeneration);
        }
    }

    // 失败文案：先看探测结论，再看失败类别。
    private string TerminalText(PlaybackFailureKind kind, string original) => _lastLinkVerdict switch
    {
        DirectLinkVerdict.AntiLeech => PlaybackFailureText.AntiLeech,
        DirectLinkVerdict.Network => PlaybackFailureText.Network,
        DirectLinkVerdict.Throttled => PlaybackFailureText.Throttled,
        _ => kind == PlaybackFailureKind.Network ? PlaybackFailureText.Network
            : kind == PlaybackFailureKind.Forbidden ? PlaybackFailureText.Throttled
            : (string.IsNullOrEmpty(original) ? PlaybackFailureText.RetryLater : original),
    };

    /// <summary>停留失败页一分钟后重置预算，再恢复一次。</summary>
    private async Task RunFailureAutoRetryAsync(int generation)
    {
        // Replaces any pending retry, so only one is waiting at a time.
        _failureRetryCts?.Cancel();
        var cts = new CancellationTokenSource();
        _failureRetryCts = cts;
        var ct = cts.Token;
        try
        {
            await _delay(FailureAutoRetryInterval, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested || generation != _loadGeneration) return;
            _dispatch(() =>
            {
                // Acts only if the same load is still in the Failed state a minute later; it then
                // resets the budget and starts a Network-class recovery round.
                if (generation != _loadGeneration || EngineState is not AudioEngineState.Failed) return;
                ResetRecoveryBudget();
                BeginRecovery(PlaybackFailureKind.Network, "", generation);
            });
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Clears the field only if no newer retry has replaced it.
            if (ReferenceEquals(_failureRetryCts, cts)) _failureRetryCts = null;
        }
    }

    private void ResetRecoveryBudget()
    {
        // Called on every OpenCurrent and before each auto-retry, so round count, probe verdict
        // and retry waves all start fresh.
        _recoveryRoundsUsed = 0;
        _lastLinkVerdict = DirectLinkVerdict.Unknown;
        _failureRetryWavesUsed = 0;
    }
}
