/*
 * Drives a video player screen: it sends play, pause, seek and frame-step commands to the current
 * engine and restarts the media from zero when a finished or HLS stream has to go back to the
 * start. It also filters position updates while a seek settles, and it manages which subtitle
 * track is active and how the merged subtitle list is built. ReplayFromStart raises the load
 * generation and hands the new value to StartPlayback. SelectSubtitle hands the same counter to
 * ApplyCurrentSubtitle. Subtitle choices are saved to the subtitle service in the background, and
 * errors from that save are ignored so playback carries on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zalbelor.Net.Files;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Video;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform.Power;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 视频播放器 ViewModel：播放控制、跳转与字幕选择。
/// </summary>
public sealed partial class VideoPlayerViewModel : ObservableObject, IDisposable, IPlaybackProgressFlushable
{
    private const double ResumeThreshold = 5.0;
    private const double PrematureEndedGraceSeconds = 5.0;
    private const double PrematureEndedMinimumObservedSeconds = 1.0;
    /// <summary>
    /// Subtitle ids of embedded tracks look like "embedded:2". SelectSubtitle strips this prefix
    /// and parses the rest as the stream index, which gives 2 in that example.
    /// </summary>
    private const string EmbeddedSidPrefix = "embedded:";

    private volatile int _lastHlsBitrate;

    private bool _hasEnteredPreview;
    private readonly System.Func<Uri, IReadOnlyDictionary<string, string>, CancellationToken, Task<Zalbelor.Net.Video.DiscImageKind>> _identifyDisc;

    private readonly Zalbelor.Net.Video.VideoPlayService _playService;
    private readonly Zalbelor.Net.Video.MediaListService _mediaListService;
    private readonly Zalbelor.Net.Video.PlayHistoryService _historyService;
    private readonly Zalbelor.Net.Video.VideoSubtitleService _subtitleService;
    private readonly Zalbelor.Net.Files.FileService _fileService;
    private readonly Zalbelor.Net.Sharing.FamilyShareService _familyShareService;
    private readonly Zalbelor.Net.Contacts.ContactService _contactService;
    private readonly Zalbelor.Net.Transfer.DownloadService _downloadService;
    private readonly IVideoPlayerEngine _avEngine;
    private readonly IVideoPlayerEngine _ffmpegEngine;
    private readonly IMediaDownloader _downloader;
    private readonly IHlsMasterProxy _hlsProxy;
    private readonly ExternalAssRendererFactory _assRendererFactory;
    private readonly ExternalPgsRendererFactory _pgsRendererFactory;
    private readonly ExternalVobSubRendererFactory _vobSubRendererFactory;
    private readonly IPlayerPreferences _prefs;
    private readonly IDirectLinkProbe _linkProbe;
    private readonly ISystemSleepInhibitor _sleepInhibitor;
    private bool _sleepInhibitionActive;
    private DirectLinkVerdict? _lastLinkVerdict;
    private bool _suppressProbeForNextOriginRetry;
    private int _originFreshUrlRequestsInSession;
    private readonly System.Func<string> _cookieHeader;
    private readonly System.Func<string> _userAgent;
    private readonly System.Func<bool> _isAnnualVip;
    /// <summary>
    /// SelectSubtitle uses this to route the FFmpeg engine's embedded cue callback, so CurrentCues
    /// is set through the injected dispatcher and not on the engine's calling thread.
    /// </summary>
    private readonly System.Action<System.Action> _dispatch;
    private readonly System.Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly System.Func<DateTime> _now;

    private IVideoPlayerEngine? _currentEngine;
    private bool _isDiscMode;
    private bool _isShareMode;
    private int _discRetries;
    private string? _cacheKey;
    private VideoPlayInfo? _currentInfo;
    /// <summary>
    /// ReplayFromStart increments this counter and passes it to StartPlayback, and SelectSubtitle
    /// passes it to ApplyCurrentSubtitle, so each load carries its own number.
    /// </summary>
    private int _loadGeneration;
    private PlaybackKind? _currentKind;
    private int _originRetryAttempts;
    private bool _hlsRefreshTried;
    private bool _awaitingRefreshReopen;
    private double _lastKnownTime;
    private (byte[] Data, string Format)? _currentSubtitleRaw;
    private IReadOnlyList<MediaListItem>? _presetPlaylist;
    private System.Func<Task<IReadOnlyList<MediaListItem>>>? _playlistProvider;
    private FileSort _listSort;
    private string? _listCid;
    private bool _userPickedSubtitle;
    private string? _subtitleFolderId;
    private int? _preferredAudioTrackIndex;
    private string? _preferredAudioTrackTitle;
    /// <summary>
    /// Set by ToggleSubtitle when subtitles are turned off, so turning them back on can bring back
    /// the same track, matched by RowId.
    /// </summary>
    private SubtitleTrack? _lastSubtitleBeforeOff;
    private IExternalSubtitleRenderer? _externalAss;
    private IExternalSubtitleRenderer? _externalPgs;
    private bool _pendingIntroSkip;
    private bool _outroTriggered;
    /// <summary>
    /// Holds the seek target and the time it was issued, both in seconds. AcceptTimeUpdate reads it
    /// and clears it once a position near the target arrives or 3 s have passed.
    /// </summary>
    private (double Target, double At)? _pendingSeekTarget;
    private long _speedSampleBytes;
    private double _speedSampleAt;
    private CancellationTokenSource? _openCts;
    private CancellationTokenSource? _transcodeCts;
    private CancellationTokenSource? _reportCts;
    private CancellationTokenSource? _subtitleCts;
    private CancellationTokenSource? _autoNextCts;
    private CancellationTokenSource? _bufferPollCts;
    private CancellationTokenSource? _bufferOverlayCts;
    private CancellationTokenSource? _loadingTimerCts;
    private CancellationTokenSource? _discTimerCts;
    private CancellationTokenSource? _toastCts;
    private CancellationTokenSource? _resumeToastCts;
    private readonly StreamCacheMaintenance _streamCache;
    private HlsSegmentCacheSession? _hlsCacheSession;
    private CancellationTokenSource? _cachedRangesCts;

    [ObservableProperty]
    private int _loadingElapsed;

    [ObservableProperty]
    private bool _bufferOverlayVisible;

    /// <summary>播放位置秒。</summary>
    [ObservableProperty]
    private double _currentTime;

    /// <summary>总时长秒。</summary>
    [ObservableProperty]
    private double _duration;

    [ObservableProperty]
    private double _audioDelay;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EqEffectiveGains))]
    private AudioEQPreset _eqPreset;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EqEffectiveGains))]
    private IReadOnlyList<float>? _eqCustomGains;

    [ObservableProperty]
    private bool _supportsOriginFile;

    /// <summary>当前生效字幕轨（null=无字幕）。</summary>
    [ObservableProperty]
    private SubtitleTrack? _currentSubtitle;

    [ObservableProperty]
    private object? _externalSubtitleImage;

    [ObservableProperty]
    private int _playlistIndex;

    [ObservableProperty]
    private PlayMode _playMode;

    [ObservableProperty]
    private double? _bufferProgress;

    [ObservableProperty]
    private TranscodeStatus? _transcodeStatus;

    /// <summary>播放提示（非终止）。</summary>
    [ObservableProperty]
    private PlayTip? _playTip;

    [ObservableProperty]
    private bool _showShortcutHelp;

    /// <summary>错误文案。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShouldShowTranscodePanel))]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _resumeToast;

    /// <summary>顶部轻提示。</summary>
    [ObservableProperty]
    private string? _toast;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFFmpegEngineActive))]
    private int _videoViewToken;

    [ObservableProperty]
    private AspectMode _aspectMode;

    [ObservableProperty]
    private ColorEQ _colorEQ;

    [ObservableProperty]
    private int _rotationDegrees;

    [ObservableProperty]
    private int _skipIntroSeconds;

    [ObservableProperty]
    private int _skipOutroSeconds;

    [ObservableProperty]
    private bool _isStarred;

    [ObservableProperty]
    private FileItem? _currentItem;

    [ObservableProperty]
    private FileProperties? _fileProps;

    [ObservableProperty]
    private PlayerSidePanel? _activePanel;

    [ObservableProperty]
    private bool _isMiniPlayer;

    [ObservableProperty]
    private bool _showAddSubtitlePicker;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShouldShowTranscodePanel))]
    private bool _transcodeWaiting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShouldShowTranscodePanel))]
    private bool _transcodeFailed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShouldShowTranscodePanel))]
    private string? _originFallbackNote;

    [ObservableProperty]
    private int _selectedAudioTrackIndex;

    /// <summary>结束后自动播下一个的倒数秒。</summary>
    [ObservableProperty]
    private int? _autoNextCountdown;

    [ObservableProperty]
    private bool _isDiscLoading;

    [ObservableProperty]
    private int _discElapsed;

    [ObservableProperty]
    private double _discProgress;

    internal const int BufferStallFailTicks = 40;
    private int _bufferStallTicks;
    private long _bufferStallBytes;
    private readonly LocalSubtitleStore _localSubtitleStore;
    private readonly System.Func<long?> _currentUserId;
    private string? _rememberedLocalSubtitlePath;
    private int _openRequestId;
    private bool _hlsCacheDisabledForMedia;
    internal const int FailedAutoRetryRounds = 8;
    private int _failedAutoRetriesUsed;
    private bool _originIsTranscodeFallback;
    private int? _openKnownProgress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSubtitleStyleDirty))]
    private int _subtitlePositionIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSubtitleStyleDirty))]
    private double _subtitleSyncOffset;

    [ObservableProperty]
    private bool _preferSoftwareDecode;

    private bool _decodeAutoSwitchUsed;
    private bool _hardwareDecodeEverConfirmed;
    private bool _hardwareDecodeAvailableSeen;
    private bool _hardwareDecodeAvailabilityKnownSeen;
    private bool _decodePreferenceVisibleSeen;
    private string? _seekThumbnailPickCode;
    private SeekThumbnailProvider? _seekThumbnailProvider;
    private bool _seekThumbnailSuppressedForDecodePressure;
    private bool _seekThumbnailPreparing;
    private bool _seekThumbnailDegraded;
    private double? _seekThumbnailPendingSeconds;

    [ObservableProperty]
    private SeekThumbnailFrame? _seekThumbnail;

    /// <summary>播放/继续播放。</summary>
    public void Play() {
        // 失败终态下"继续播放"语义就是重试一次，与错误块的"重试"按钮等价。
        if (IsFailureTerminal) {
            // A failed or errored idle state never reaches the engine's own Play; a retry takes
            // its place.
            RetryPlaybackAfterFailure();
            return;
        }
        // 播完(Ended)后优先从 0 重载；不可重载时回到开头再播。
        if (EngineState == EngineState.Ended && ReplayFromStart()) {
            return;
        }
        if (EngineState == EngineState.Ended) {
            _currentEngine?.Seek(0);
        }
        // Covers every non-failure state other than a successful replay, such as Paused,
        // Buffering, or Ended after the seek above.
        _currentEngine?.Play();
    }

    /// <summary>播完后重放：从 0 重载当前媒体（分享/光盘模式或无播放信息时不处理）。</summary>
    private bool ReplayFromStart() {
        if (_isShareMode || _isDiscMode) {
            return false;
        }
        var info = _currentInfo;
        if (info == null) {
            return false;
        }
        FFCoreVideoPlayerEngine.PlayerDiag("播完后重放：从 0 重载（EOF 后 seek(0) 在核里可能恒 EPERM）");
        // Pending work is cancelled before the generation is raised, so the fresh load starts from
        // a clean state.
        CancelTasks(null);
        // The new generation is captured in a local variable so StartPlayback gets exactly this
        // load's number even if the field changes again later.
        _loadGeneration++;
        var gen = _loadGeneration;
        // Retry and HLS-cache flags are cleared because the reload counts as a fresh attempt for
        // the same media.
        _originRetryAttempts = 0;
        _hlsRefreshTried = false;
        _hlsCacheDisabledForMedia = false;
        _lastKnownTime = 0;
        EngineState = EngineState.Loading;
        CurrentTime = 0;
        SyncCurrentPlaylistProgress(true, false);
        ErrorMessage = null;
        AutoNextCountdown = null;
        // The origin flag follows the current definition choice, and the start offset is 0. The
        // method then returns true so callers skip their own fallback.
        StartPlayback(info, CurrentDefinition is DefinitionChoice.Origin, 0, gen);
        return true;
    }

    /// <summary>失败终态：引擎失败，或空闲且有错误文案、无播放提示。</summary>
    private bool IsFailureTerminal =>
        EngineState is EngineState.Failed
        || (EngineState == EngineState.Idle && ErrorMessage != null && PlayTip == null);

    /// <summary>暂停。</summary>
    public void Pause() {
        _currentEngine?.Pause();
        // Progress is reported straight after pausing, so the saved position matches where the
        // user stopped.
        ReportProgressNow();
    }

    /// <summary>播放态按播放暂停、其余按继续播放。</summary>
    public void TogglePlay() {
        // Only the Playing state pauses. Buffering, Ended, Failed and the other states all go
        // through Play, which may retry or replay from the start.
        if (EngineState == EngineState.Playing) {
            Pause();
        } else {
            Play();
        }
    }

    /// <summary>绝对秒跳转。HLS 跳到开头时改走从 0 重载。</summary>
    public void Seek(double seconds) {
        // Only a seek to 0 s or earlier on HLS takes the reload path. If ReplayFromStart declines,
        // for example in share mode, a normal seek follows.
        if (seconds <= 0 && _currentKind is PlaybackKind.Hls && ReplayFromStart()) {
            return;
        }
        // Recording the target lets AcceptTimeUpdate ignore positions the engine still reports
        // from before the jump.
        _pendingSeekTarget = (seconds, NowSeconds());
        // FFmpeg 引擎播放中跳转时先进入缓冲态，直到新位置出帧。
        if (_currentEngine?.IsFFmpeg == true && EngineState == EngineState.Playing) {
            // Entering Buffering here keeps the UI in a waiting state until the FFmpeg engine
            // shows a frame at the new spot.
            EngineState = EngineState.Buffering;
        }
        _currentEngine?.Seek(seconds);
        // CurrentTime is set at once, before the engine confirms, so the slider and the external
        // subtitle clock jump together.
        CurrentTime = seconds;
        PushExternalSubtitleClock();
        // 拖动进度条跳转后立即回写进度
        SyncCurrentPlaylistProgress(true, false);
        ReportProgressNow();
    }

    /// <summary>暂停态下逐帧步进。</summary>
    public void StepFrame(bool forward) {
        // Any state other than Paused is ignored, so frame stepping never interrupts normal
        // playback.
        if (EngineState != EngineState.Paused) { return; }
        _currentEngine?.StepFrame(forward);
    }

    /// <summary>按总时长的 10% 档位跳转（0=开头…9=90%）。</summary>
    public void SeekToPercent(int tenth) {
        // Guards against an unknown duration and out-of-range keys. For example, tenth = 3 with a
        // 600 s duration seeks to 180 s, and tenth = 10 does nothing.
        if (Duration <= 0 || tenth < 0 || tenth > 9) { return; }
        Seek(Duration * tenth / 10.0);
    }

    /// <summary>
    /// seek 过渡守卫：有待定目标时，收到的位置须落在目标 ±1.5s 内才采纳；超过 3s 仍未到位也放行。
    /// </summary>
    private bool AcceptTimeUpdate(double time) {
        if (_pendingSeekTarget is not { } pending) {
            return true;
        }
        // Example: target 120 set at t = 10. An update of 119 at t = 10.5 is accepted because it
        // is within 1.5 s. An update of 30 at t = 11 is dropped. Any update after t = 13 is
        // accepted.
        if (Math.Abs(time - pending.Target) < 1.5 || NowSeconds() - pending.At > 3.0) {
            // Clearing the target ends the guard, so all later updates pass until the next seek.
            _pendingSeekTarget = null;
            return true;
        }
        return false;
    }

    /// <summary>选择字幕轨（null=关闭）。内嵌字幕交给 FFmpeg 引擎解出文本 cue。</summary>
    public void SelectSubtitle(SubtitleTrack? track, bool userInitiated = true) {
        // Only user picks set this flag. Automatic selections pass false and leave an earlier user
        // pick in place.
        if (userInitiated) {
            _userPickedSubtitle = true;
        }
        CurrentSubtitle = track;
        RememberLocalSubtitleSelection(track, userInitiated);
        var ffmpegEngine = _currentEngine is { IsFFmpeg: true } engine ? engine : null;
        // A track counts as embedded only when its Sid has the prefix and the rest parses as an
        // int. "embedded:x" falls through to the external path below.
        if (track != null
            && track.Sid.StartsWith(EmbeddedSidPrefix, StringComparison.Ordinal)
            && int.TryParse(track.Sid.AsSpan(EmbeddedSidPrefix.Length), out var embeddedIndex)) {
            // External subtitle state is cleared first, so an earlier text or bitmap track stops
            // drawing while embedded cues take over.
            _subtitleCts?.Cancel();
            _subtitleCts = null;
            CurrentCues = Array.Empty<SubtitleCue>();
            _currentSubtitleRaw = null;
            StopExternalSubtitleRenderers();
            if (ffmpegEngine != null) {
                // The callback is installed before the stream is selected, so the first cues
                // decoded go through the dispatcher into CurrentCues.
                ffmpegEngine.OnEmbeddedTextCues = cues => _dispatch(() => CurrentCues = cues);
                ffmpegEngine.SelectEmbeddedSubtitle(embeddedIndex);
            }
            return;
        }
        // Passing -1 turns off embedded decoding when the user switches to an external track or
        // turns subtitles off.
        ffmpegEngine?.SelectEmbeddedSubtitle(-1);
        var pickCode = _currentPickCode;
        if (track != null && track.IsLocalFile) {
            // For local-file tracks the server choice is cleared only on a user pick with a
            // non-empty pick code outside share mode, because a local path cannot be stored as a
            // server sid.
            if (userInitiated && pickCode.Length > 0 && !_isShareMode) {
                _ = RememberSubtitleChoiceAsync(pickCode, null);
            }
        } else {
            // This also runs when track is null, which clears the stored server choice.
            _ = RememberSubtitleChoiceAsync(pickCode, track);
        }
        ApplyCurrentSubtitle(_loadGeneration);
    }

    /// <summary>把字幕选择记到服务端（null=清除）；失败不影响播放。</summary>
    private async Task RememberSubtitleChoiceAsync(string pickCode, SubtitleTrack? track) {
        // All exceptions are swallowed because callers fire this without awaiting, and a failed
        // save must not disturb playback.
        try {
            if (track != null) {
                await _subtitleService.RememberSubtitleAsync(pickCode, track.RememberSid, default).ConfigureAwait(false);
                return;
            }
            await _subtitleService.ClearSubtitleChoiceAsync(pickCode, default).ConfigureAwait(false);
        } catch (Exception) {
        }
    }

    /// <summary>开/关字幕：关闭时记住当前轨；开启时优先恢复上次的轨，否则按语言评分挑选，再退到第一条。</summary>
    public void ToggleSubtitle() {
        var current = CurrentSubtitle;
        if (current != null) {
            // The active track is remembered before it is cleared, so the next toggle can bring it
            // back.
            _lastSubtitleBeforeOff = current;
            SelectSubtitle(null, true);
            Toast = L.T("字幕已关闭");
            return;
        }
        if (Subtitles.Count == 0) {
            Toast = L.T("暂无可用字幕");
            return;
        }
        var last = _lastSubtitleBeforeOff;
        // Choice order: first the previous track if its RowId is still listed, then the track with
        // the highest positive language score, then the first track. OrderByDescending is stable,
        // so among equal scores the one listed earlier wins.
        var target = (last != null ? Subtitles.FirstOrDefault(s => s.RowId == last.RowId) : null)
            ?? Subtitles
                .Select(s => (Track: s, Score: SubtitleLanguageScore(s.Title)))
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .Select(x => x.Track)
                .FirstOrDefault()
            ?? Subtitles[0];
        // Passes userInitiated true, so a track turned back on by toggling counts as a user pick.
        SelectSubtitle(target, true);
        Toast = L.F("字幕：{0}", SubtitleTrackLabel.DisplayName(target.Title, target.Language));
    }

    /// <summary>合并本地、网盘添加、服务端、派生外挂与内嵌字幕为字幕列表。</summary>
    private void RebuildSubtitleList() {
        // When embedded tracks are present, server entries that copy them are dropped so the same
        // stream is not listed twice.
        IEnumerable<SubtitleTrack> serverTracks = _embeddedSubtitles.Count <= 0
            ? _serverSubtitles
            : _serverSubtitles.Where(track => !IsEmbeddedSubtitleCopy(track));
        // List order is: local files, drive-added, server, derived external, then embedded.
        var list = new List<SubtitleTrack>(_localSubtitles);
        list.AddRange(_driveAddedSubtitles);
        // Sids are compared without regard to case, so a server track whose RememberSid equals a
        // drive-added one in any casing is skipped.
        var driveSids = _driveAddedSubtitles
            .Select(track => track.RememberSid)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        list.AddRange(serverTracks.Where(track => !driveSids.Contains(track.RememberSid)));
        var existing = list
            .Select(track => track.RememberSid)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // HashSet.Add returns false for a sid already present, so derived tracks that are already
        // listed, or repeated among themselves, are dropped. Embedded tracks are appended without
        // this check.
        list.AddRange(_derivedExternalSubtitles.Where(track => existing.Add(track.RememberSid)));
        list.AddRange(_embeddedSubtitles);
        Subtitles = list;
        // The current track is swapped for its rebuilt entry only when the same RowId now carries
        // a different Language, so a label refresh reaches the UI without a reselect.
        var current = CurrentSubtitle;
        if (current != null) {
            var refreshed = Subtitles.FirstOrDefault(track => track.RowId == current.RowId);
            if (refreshed != null && refreshed.Language != current.Language) {
                CurrentSubtitle = refreshed;
            }
        }
    }

    /// <summary>收下从网盘添加的字幕；列表中已有同一字幕时返回已有项。</summary>
    internal SubtitleTrack AdoptDriveAddedSubtitle(SubtitleTrack track) {
        var sid = track.RememberSid;
        // A duplicate is found by a case-insensitive RememberSid match across the whole current
        // list, not only among drive-added tracks.
        var existing = Subtitles.FirstOrDefault(t => string.Equals(t.RememberSid, sid, StringComparison.OrdinalIgnoreCase));
        if (existing != null) {
            return existing;
        }
        // Inserting at index 0 puts the newest drive-added track first within the drive-added
        // group.
        _driveAddedSubtitles.Insert(0, track);
        RebuildSubtitleList();
        return track;
    }

    /// <summary>
    /// Matches by RowId, so a returned existing track counts only if it came from the drive-added
    /// list itself.
    /// </summary>
    public bool IsDriveAddedSubtitle(SubtitleTrack track) {
        return _driveAddedSubtitles.Any(t => t.RowId == track.RowId);
    }

    /// <summary>
    /// Any one of the three checks marks the track as a server copy of an embedded stream: a
    /// builtin source, the builtin title prefix, or a Sid ending in "builtin" in any casing.
    /// </summary>
    private static bool IsEmbeddedSubtitleCopy(SubtitleTrack track) {
        return track.Source == SubtitleSource.Builtin
            || track.Title.StartsWith("[内置字幕]", StringComparison.Ordinal)
            || track.Sid.EndsWith("builtin", StringComparison.OrdinalIgnoreCase);
    }
}
