/*
 * Plays a video through a native session. Load bumps a generation counter, closes the previous
 * session and hands RunLoad to the session runner. RunLoad opens the session, replays the stored
 * settings and starts audio output, and only then publishes the session and starts the pump. A
 * background thread reads frames and hands each one to the sink once the audio-derived media clock
 * reaches its timestamp. A poll loop reports time every 250 ms and moves state between Playing,
 * Buffering and Ended. Calls that reach a published session are chained on one task tail, and
 * every deferred callback checks the generation so a superseded load cannot change state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Video;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 基于 FFCore 会话的 <see cref="IVideoPlayerEngine"/> 实现（模板：<see cref="FFCoreAudioPlayerEngine"/>）：
/// 音频时钟为主时钟；取帧线程按时钟把 BGRA 帧推给 <see cref="IVideoFrameSink"/>，轮询泵推进时间轴与状态。
/// </summary>
internal sealed class FFCoreVideoPlayerEngine : IVideoPlayerEngine
{
    /// <summary>
    /// Delay between poll-loop ticks, so the loop reports time and checks state about four times a
    /// second.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// End detection: the poll loop ends playback once the clock is within 0.05 s of the duration.
    /// For example, with a duration of 120 s, a clock of 119.96 ends it.
    /// </summary>
    private const double EndEpsilonSeconds = 0.05;
    /// <summary>
    /// With the audio buffer empty, being within 1.0 s of the end is enough to end. For example,
    /// with a duration of 120 s, a clock of 119.2 and a starved buffer gives Ended rather than
    /// Buffering.
    /// </summary>
    private const double StarveEpsilonSeconds = 1.0;
    /// <summary>
    /// Buffering returns to Playing once banked audio reaches the smaller of this value and the
    /// time left. For example, with 0.4 s remaining, 0.4 s of buffered audio suffices.
    /// </summary>
    private const double ResumeBankedSeconds = 1.0;
    /// <summary>
    /// A frame whose timestamp trails the media clock by more than this is skipped, unless it is
    /// the first frame after a load or seek, or a paused seek is pending.
    /// </summary>
    private const double LateDropSeconds = 0.25;
    /// <summary>
    /// Width and height limits passed to SetRawOutput when a session is published.
    /// </summary>
    private const int MaxOutputWidth = 3840;
    private const int MaxOutputHeight = 2160;

    private readonly Func<IFFCoreVideoSession> _sessionFactory;
    private readonly IVideoFrameSink _sink;
    private readonly Func<IVideoFrameSink> _viewFactory;
    /// <summary>
    /// Runs callbacks and state changes on the caller's chosen context; the default runs them
    /// inline.
    /// </summary>
    private readonly Action<Action> _dispatch;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Starts the poll loop; the default is Task.Run.
    /// </summary>
    private readonly Func<Func<Task>, Task> _work;
    private readonly StreamCacheMaintenance? _cache;
    /// <summary>
    /// Every call that touches a session (open, queued controls, close) goes through this; the
    /// default runs the action inline and returns a completed task.
    /// </summary>
    private readonly Func<Action, Task> _sessionRunner;

    /// <summary>
    /// Guards _session, and makes publishing a session and replaying the stored settings onto it
    /// one step as seen by Current().
    /// </summary>
    private readonly Lock _sessionGate = new();
    /// <summary>
    /// Guards _controlTail, the last task in the chain of queued session controls.
    /// </summary>
    private readonly Lock _controlTailGate = new();
    private Task _controlTail = Task.CompletedTask;
    private IFFCoreVideoSession? _session;
    private CancellationTokenSource? _pumpCts;
    /// <summary>
    /// Incremented by Load and TearDown; work captured with an older value sees IsCurrent false and
    /// does nothing.
    /// </summary>
    private long _loadGeneration;
    /// <summary>
    /// Count of queued seeks that have not finished; while it is above zero, the frame pump and
    /// poll loop hold off.
    /// </summary>
    private int _inflightSeeks;
    private double _duration;
    /// <summary>
    /// Desired play state. Load sets it to true, so a Pause issued before the session is published
    /// makes RunLoad start audio output paused.
    /// </summary>
    private volatile bool _playRequested;
    /// <summary>
    /// Set by a seek made while paused, so the next frame is pushed without waiting or
    /// late-dropping and a paused seek or step still shows a picture.
    /// </summary>
    private volatile bool _stepPending;
    /// <summary>
    /// The equalizer, color, rate, volume and audio-track fields are stored settings that RunLoad
    /// replays onto each new session.
    /// </summary>
    private bool _eqEnabled;
    private float _eqPreamp;
    private float[] _eqGains = new float[10];
    private ColorEQ? _colorEq;
    private PlayerVideoGravity _gravity;
    private float _rate = 1f;
    private float _volume = 1f;
    private string? _cookie;
    /// <summary>
    /// -1 means no explicit track; RunLoad selects a track only when this is 0 or more.
    /// </summary>
    private int _audioTrack = -1;
    /// <summary>
    /// When 0 or more, the frame pump drains subtitle cues on every iteration.
    /// </summary>
    private int _subtitleTrack = -1;
    /// <summary>
    /// Converts the raw audio clock into media time across playback-rate changes.
    /// </summary>
    private readonly AudioRateClock _rateClock = new();
    /// <summary>
    /// Scratch buffers of eight entries that receive the pending rate switches taken from the
    /// session in MediaClock.
    /// </summary>
    private readonly double[] _switchClocks = new double[8];
    private readonly float[] _switchRates = new float[8];
    private EngineState _state = EngineState.Idle;
    private volatile bool _recentNetwork403;
    private PixelSize _videoSize = PixelSize.Zero;
    private IReadOnlyList<string> _audioTracks = [];
    private IReadOnlyList<EngineChapter> _chapters = [];
    private IReadOnlyList<EngineSubtitleTrack> _subtitleTracks = [];
    private readonly List<SubtitleCue> _embeddedCues = [];
    /// <summary>
    /// NaN means no frame has been pushed since the last load or seek; the pump then treats its
    /// next frame as the first.
    /// </summary>
    private double _lastPts = double.NaN;

    public Action<double>? OnTimeChanged { get; set; }
    public Action<double>? OnDurationChanged { get; set; }
    public Action<EngineState>? OnStateChanged { get; set; }
    public Action<IReadOnlyList<SubtitleCue>>? OnEmbeddedTextCues { get; set; }
    /// <summary>
    /// Asked for a replacement URL when the native side requests one; a null or empty answer keeps
    /// the current URL.
    /// </summary>
    public Func<string, string>? OnRequestFreshUrl { get; set; }
    public Action? OnDecodeOverloaded { get; set; }

    public FFCoreVideoPlayerEngine(
        Func<IFFCoreVideoSession> sessionFactory,
        IVideoFrameSink sink,
        Func<IVideoFrameSink> viewFactory,
        Action<Action>? dispatch = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<Func<Task>, Task>? work = null,
        StreamCacheMaintenance? cache = null,
        Func<Action, Task>? sessionRunner = null)
    {
        _sessionFactory = sessionFactory ?? throw new ArgumentNullException(nameof(sessionFactory));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        // Without a view factory, CreateVideoView returns the same sink the engine pushes frames
        // to.
        _viewFactory = viewFactory ?? (() => sink);
        _dispatch = dispatch ?? (a => a());
        _delay = delay ?? Task.Delay;
        _work = work ?? (f => Task.Run(f));
        _cache = cache;
        // The default runner executes synchronously, so RunLoad then completes inside Load before
        // LoadTask is assigned.
        _sessionRunner = sessionRunner ?? (action => { action(); return Task.CompletedTask; });
    }

    /// <summary>播放器诊断日志（写 stderr，由 <c>StdErrorFileLog</c> 落盘）。</summary>
    public static void PlayerDiag(string message)
    {
        // Writes a local-time timestamp plus the message; any failure writing to stderr is
        // swallowed.
        try
        {
            Console.Error.WriteLine(
                DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [player] " + message);
        }
        catch
        {
            // 诊断失败不影响播放。
        }
    }

    /// <summary>
    /// Task of the most recent RunLoad; each Load replaces it.
    /// </summary>
    internal Task LoadTask { get; private set; } = Task.CompletedTask;

    public bool IsFFmpeg => true;
    public bool DiscIso { get; set; }
    public double AudioDelay { get; set; }
    public string? CacheKey { get; set; }
    public bool PreferSoftwareDecode { get; set; }
    public bool RecentNetwork403 => _recentNetwork403;
    public PixelSize VideoPixelSize => _videoSize;
    public IReadOnlyList<string> AudioTrackTitles => _audioTracks;
    public IReadOnlyList<EngineChapter> Chapters => _chapters;
    public IReadOnlyList<EngineSubtitleTrack> EmbeddedSubtitleTracks => _subtitleTracks;
    public bool HardwareDecodeAvailable => Current()?.HardwareDecodeAvailable ?? false;
    public bool VideoIsHardwareDecoding => Current()?.VideoIsHardware ?? false;
    public long NetworkBytesTotal => Current()?.NetworkBytesTotal ?? 0;
    public double BufferedAheadSeconds => Current()?.AudioBufferedSec ?? 0;

    /// <summary>
    /// Computed as (media clock + buffered audio) / duration, clamped to 0..1. For example, a clock
    /// of 30 s with 6 s buffered and a duration of 120 s gives 0.3. The ratio is 0 with no session
    /// or an unknown duration.
    /// </summary>
    public double BufferFillRatio =>
        Current() is { } s && _duration > 0 ? Math.Clamp((MediaClock(s) + s.AudioBufferedSec) / _duration, 0, 1) : 0;

    /// <summary>当前媒体时间（秒）；无会话时 NaN。</summary>
    public double Position => Current() is { } s ? MediaClock(s) : double.NaN;

    /// <summary>最近推送给画面的帧时间戳。</summary>
    public double LastFramePts => _lastPts;

    /// <summary>
    /// The value is clamped by PlayerRate.Clamp. With a session, the new rate is queued to it;
    /// without one, only the rate clock is reset, and RunLoad applies _rate to the next session.
    /// </summary>
    public float Rate
    {
        get => _rate;
        set
        {
            _rate = PlayerRate.Clamp(value);
            // Copied to a local so the queued action applies this call's value, not one stored by
            // a later setter.
            float r = _rate;
            if (Current() is { } s) QueueSessionControl(s, () => s.SetRate(r));
            else _rateClock.Reset(r);
        }
    }

    public float Volume
    {
        get => _volume;
        set
        {
            // Volume is kept within 0..2.
            _volume = Math.Clamp(value, 0f, 2f);
            float v = _volume;
            if (Current() is { } s) QueueSessionControl(s, () => s.AudioOutSetVolume(v));
        }
    }

    public object CreateVideoView() => _viewFactory();

    /// <summary>
    /// Order matters here. The generation is bumped first so callbacks from the previous load stop,
    /// and the pump is stopped before its session is closed. Pending seeks, cues and the sink are
    /// also reset before the new load starts.
    /// </summary>
    public void Load(Uri url, IReadOnlyDictionary<string, string>? headers, double startAt)
    {
        ArgumentNullException.ThrowIfNull(url);
        long generation = Interlocked.Increment(ref _loadGeneration);
        StopPump();
        CloseCurrentSession();
        Interlocked.Exchange(ref _inflightSeeks, 0);
        _duration = 0;
        _recentNetwork403 = false;
        _playRequested = true;
        _lastPts = double.NaN;
        lock (_embeddedCues) _embeddedCues.Clear();
        _sink.Clear();
        SetState(EngineState.Loading);
        var hdrs = headers ?? new Dictionary<string, string>();
        // Captured now so a later change to DiscIso does not affect this load.
        bool discIso = DiscIso;
        LoadTask = _sessionRunner(() => RunLoad(url, hdrs, startAt, generation, discIso));
    }

    /// <summary>
    /// Runs through the session runner. A failure at any step ends in a Failed state, but only if
    /// this generation is still current.
    /// </summary>
    private void RunLoad(Uri url, IReadOnlyDictionary<string, string> headers, double startAt, long generation, bool discIso)
    {
        IFFCoreVideoSession session;
        try
        {
            session = _sessionFactory();
        }
        catch (Exception ex)
        {
            SetStateIfCurrent(generation, new EngineState.Failed(
                NativeLoadFailure.Matches(ex) ? NativeLoadFailure.Message(ex) : ex.Message));
            return;
        }

        try
        {
            session.SetDecodePreference(PreferSoftwareDecode);
            // On a refresh request, the 403 flag is set and the UI callback is asked for a new
            // link; returning null keeps the current URL.
            session.SetRefreshUrlHandler(reason =>
            {
                _recentNetwork403 = true;
                string? fresh = OnRequestFreshUrl?.Invoke(reason);
                PlayerDiag($"[video] 原生请求新链接（{reason}）→ {(string.IsNullOrEmpty(fresh) ? "沿用" : "已换新")}");
                return string.IsNullOrEmpty(fresh) ? null : fresh;
            });
            // The Cookie header is kept so UpdateStreamCookie and later loads share it. Header
            // lookup ignores case.
            _cookie = Header(headers, "Cookie");
            // Missing headers are passed as empty strings; a nonzero return code is treated as a
            // failed open.
            int rc = session.Open(url.AbsoluteUri, Header(headers, "User-Agent") ?? "", _cookie ?? "",
                Header(headers, "Referer") ?? "", startAt, discIso, "", 0);
            if (rc != 0)
            {
                string message = ErrorText(session) ?? $"open failed rc={rc}";
                PlayerDiag($"[video] 打开失败：{message}");
                CloseSession(session);
                SetStateIfCurrent(generation, new EngineState.Failed(message));
                return;
            }

            double duration = session.DurationSec;
            int startRc = -1;
            bool published = false;
            // Settings are applied and the session assigned under the same lock. A setter that
            // reads Current() either sees null and stores its value for replay here, or waits and
            // then finds the published session.
            lock (_sessionGate)
            {
                // If a newer Load or TearDown happened meanwhile, nothing is published and the
                // session is closed below without a Failed state.
                if (IsCurrent(generation))
                {
                    session.SetRawOutput(true, MaxOutputWidth, MaxOutputHeight);
                    session.SetRate(_rate);
                    _rateClock.Reset(_rate);
                    if (_eqEnabled) session.SetEqualizer(true, _eqPreamp, _eqGains);
                    if (_colorEq is { } eq) session.SetColorEq(eq.Brightness, eq.Contrast, eq.Saturation, eq.Hue, eq.Gamma);
                    if (_audioTrack >= 0) session.SelectAudioTrack(_audioTrack);
                    // Audio output starts only when the session reports audio or video; otherwise
                    // startRc stays -1.
                    startRc = session.HasAudio || session.HasVideo ? session.AudioOutStart() : -1;
                    if (startRc == 0)
                    {
                        session.AudioOutSetVolume(_volume);
                        if (!_playRequested) session.AudioOutPause(true);
                        _session = session;
                        _duration = duration;
                        _audioTracks = session.AudioTrackTitles;
                        _chapters = session.Chapters;
                        _subtitleTracks = session.SubtitleTracks;
                        published = true;
                        // The pump starts inside the lock, right after publishing, with the same
                        // generation.
                        StartPump(session, generation);
                    }
                }
            }

            if (!published)
            {
                // Only a -1 start result from a still-current load produces an error message and a
                // Failed state. A superseded load is closed silently.
                string? message = startRc == -1 && IsCurrent(generation) ? ErrorText(session) ?? "audio_out_start failed" : null;
                CloseSession(session);
                if (message != null) SetStateIfCurrent(generation, new EngineState.Failed(message));
                return;
            }

            // A duration is reported only when it is positive; the callback rechecks the
            // generation on the dispatch side.
            if (duration > 0)
                _dispatch(() => { if (IsCurrent(generation)) OnDurationChanged?.Invoke(duration); });
            SetStateIfCurrent(generation, _playRequested ? EngineState.Playing : EngineState.Paused);
        }
        catch (Exception ex)
        {
            // If an exception hits after publishing, the session is unpublished before being
            // closed, so Current() no longer returns it.
            lock (_sessionGate)
            {
                if (ReferenceEquals(_session, session)) _session = null;
            }
            CloseSession(session);
            SetStateIfCurrent(generation, new EngineState.Failed(
                NativeLoadFailure.Matches(ex) ? NativeLoadFailure.Message(ex) : ex.Message));
        }
    }

    /// <summary>
    /// From Ended, Play restarts with Seek(0); Seek then resumes because _playRequested is already
    /// true.
    /// </summary>
    public void Play()
    {
        _playRequested = true;
        if (_state == EngineState.Ended) { Seek(0); return; }
        if (Current() is not { } s) return;
        QueueSessionControl(s, () => s.AudioOutPause(false));
        SetState(EngineState.Playing);
    }

    public void Pause()
    {
        _playRequested = false;
        if (Current() is not { } s) return;
        QueueSessionControl(s, () => s.AudioOutPause(true));
        SetState(EngineState.Paused);
    }

    /// <summary>
    /// The target is clamped to the known duration; for example, Seek(130) with a duration of 100
    /// goes to 100. The new time is reported at once, the rate clock is reset, and the last
    /// timestamp, pending frame and cues are cleared before the seek is queued.
    /// </summary>
    public void Seek(double seconds)
    {
        if (Current() is not { } s) return;
        if (_duration > 0) seconds = Math.Clamp(seconds, 0, _duration);
        _dispatch(() => OnTimeChanged?.Invoke(seconds));
        _rateClock.Reset(_rate);
        bool fromEnded = _state == EngineState.Ended;
        bool pause = !_playRequested;
        _lastPts = double.NaN;
        _sink.DropPendingFrames();
        lock (_embeddedCues) _embeddedCues.Clear();
        // Incremented before queuing so the frame pump stops waiting on the old clock right away;
        // the finally block balances it even if the seek throws.
        Interlocked.Increment(ref _inflightSeeks);
        QueueSessionControl(s, () =>
        {
            try
            {
                // The audio clock is reset to the target only when SeekPrecise returns 0.
                if (s.SeekPrecise(seconds) == 0) s.AudioClockReset(seconds);
                // Audio output is paused or resumed after the seek only when it comes from Ended.
                if (fromEnded) s.AudioOutPause(pause);
                _stepPending = pause;
            }
            finally
            {
                Interlocked.Decrement(ref _inflightSeeks);
            }
        });
        if (fromEnded) SetState(pause ? EngineState.Paused : EngineState.Playing);
    }

    /// <summary>
    /// Pauses first, then seeks one frame period from the last pushed timestamp, or from the clock
    /// if none. With 25 fps (also the fallback) and a last timestamp of 10.0, forward goes to
    /// 10.04. Backward from 0.02 is clamped to 0.
    /// </summary>
    public void StepFrame(bool forward)
    {
        if (Current() is not { } s) return;
        if (_playRequested) Pause();
        double fps = s.VideoFps > 0 ? s.VideoFps : 25;
        double from = double.IsFinite(_lastPts) ? _lastPts : MediaClock(s);
        Seek(Math.Max(0, from + (forward ? 1 : -1) / fps));
    }

    public void SelectAudioTrack(int index)
    {
        _audioTrack = index;
        if (Current() is { } s) QueueSessionControl(s, () => s.SelectAudioTrack(index));
    }

    public void SelectEmbeddedSubtitle(int index)
    {
        _subtitleTrack = index;
        // Old cues are cleared locally and an empty list is sent to the UI before the new track is
        // selected.
        lock (_embeddedCues) _embeddedCues.Clear();
        _dispatch(() => OnEmbeddedTextCues?.Invoke([]));
        if (Current() is { } s) QueueSessionControl(s, () => s.SelectSubtitleTrack(index));
    }

    public void SetEqualizer(bool enabled, float preamp, IReadOnlyList<float> gains)
    {
        ArgumentNullException.ThrowIfNull(gains);
        _eqEnabled = enabled;
        _eqPreamp = preamp;
        // Gains are replaced only when exactly 10 are given; otherwise the previous gains are
        // reused with the new enabled flag and preamp.
        if (gains.Count == 10) _eqGains = gains.ToArray();
        // The copy gives the queued action a snapshot that later calls cannot change.
        float[] copy = (float[])_eqGains.Clone();
        if (Current() is { } s) QueueSessionControl(s, () => s.SetEqualizer(enabled, preamp, copy));
    }

    public void SetVideoGravity(PlayerVideoGravity gravity)
    {
        _gravity = gravity;
        _dispatch(() => _sink.SetVideoGravity(gravity));
    }

    public void SetColorFilters(ColorEQ? filters)
    {
        _colorEq = filters;
        _dispatch(() => _sink.SetColorFilters(filters));
        // A null filter reaches the sink as null but reaches the session as ColorEQ.Zero.
        var eq = filters ?? ColorEQ.Zero;
        if (Current() is { } s)
            QueueSessionControl(s, () => s.SetColorEq(eq.Brightness, eq.Contrast, eq.Saturation, eq.Hue, eq.Gamma));
    }

    public void UpdateStreamCookie(string? cookie)
    {
        _cookie = cookie;
        // The cookie is always stored, but only a non-empty cookie is sent to a live session.
        if (Current() is { } s && !string.IsNullOrEmpty(cookie)) QueueSessionControl(s, () => s.SetStreamCookie(cookie));
    }

    /// <summary>
    /// Invalidates the current generation and releases the session like Load does, then returns to
    /// Idle without starting anything.
    /// </summary>
    public void TearDown()
    {
        Interlocked.Increment(ref _loadGeneration);
        StopPump();
        CloseCurrentSession();
        Interlocked.Exchange(ref _inflightSeeks, 0);
        _duration = 0;
        _playRequested = false;
        _dispatch(() => _sink.Clear());
        SetState(EngineState.Idle);
    }

    private IFFCoreVideoSession? Current()
    {
        lock (_sessionGate) return _session;
    }

    /// <summary>
    /// Takes any rate switches the session has recorded, schedules each on the rate clock at the
    /// current raw audio time, then converts that raw time to media time. Both the pump thread and
    /// the poll loop call this.
    /// </summary>
    private double MediaClock(IFFCoreVideoSession s)
    {
        int n = s.TakeAudioRateSwitches(_switchClocks, _switchRates);
        double raw = s.AudioClockSec;
        for (int i = 0; i < n; i++) _rateClock.ScheduleRateChangeAt(raw, _switchClocks[i], _switchRates[i]);
        return _rateClock.ToMedia(raw);
    }

    /// <summary>
    /// Frames run on a dedicated background thread, while the poll loop runs through _work; both
    /// stop on the same token.
    /// </summary>
    private void StartPump(IFFCoreVideoSession session, long generation)
    {
        var cts = new CancellationTokenSource();
        _pumpCts = cts;
        var thread = new Thread(() => FramePump(session, generation, cts.Token))
        {
            IsBackground = true,
            Name = "ffcore-video-pump",
        };
        thread.Start();
        _ = _work(() => PollLoopAsync(session, generation, cts.Token));
    }

    private void StopPump()
    {
        // The exchange means a second StopPump finds null and does nothing.
        var cts = Interlocked.Exchange(ref _pumpCts, null);
        if (cts is null) return;
        cts.Cancel();
    }

    /// <summary>取帧线程：读帧、按音频时钟等到呈现时刻再推送；迟到过多的帧丢弃（seek 后首帧除外）。</summary>
    private void FramePump(IFFCoreVideoSession session, long generation, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && IsCurrent(generation))
            {
                // Pending subtitle cues are drained before each frame read while a subtitle track
                // is selected.
                if (_subtitleTrack >= 0) DrainSubtitles(session);
                VideoReadStatus st = session.TryReadNextVideoFrame(out VideoFrameData frame);
                // At end of stream the thread keeps polling every 20 ms, so frames read after a
                // later seek are still picked up. Other non-Ok results retry after 5 ms.
                if (st == VideoReadStatus.Eof) { Thread.Sleep(20); continue; }
                if (st != VideoReadStatus.Ok) { Thread.Sleep(5); continue; }

                _videoSize = new PixelSize(frame.Width, frame.Height);
                bool first = !double.IsFinite(_lastPts);
                while (!ct.IsCancellationRequested)
                {
                    if (Volatile.Read(ref _inflightSeeks) > 0) break;
                    double clock = MediaClock(session);
                    // Wait = frame timestamp - sink lead - clock; sleeps in slices of at most 20
                    // ms so a seek or cancel is noticed quickly. For example, a timestamp of
                    // 10.30, a lead of 0.05 and a clock of 10.10 give 0.15 s of waiting.
                    double wait = frame.PtsSec - _sink.PresentationLeadSeconds - clock;
                    if (wait <= 0 || first || _stepPending) break;
                    Thread.Sleep(TimeSpan.FromSeconds(Math.Min(wait, 0.02)));
                }
                if (ct.IsCancellationRequested || !IsCurrent(generation)) break;
                // A seek started during the wait makes this frame stale, so it is discarded.
                if (Volatile.Read(ref _inflightSeeks) > 0) continue;
                // Late-drop check: a clock of 10.60 against a timestamp of 10.30 is 0.30 s behind,
                // which exceeds 0.25, so the frame is skipped.
                if (!first && !_stepPending && MediaClock(session) - frame.PtsSec > LateDropSeconds) continue;
                _stepPending = false;
                _lastPts = frame.PtsSec;
                _sink.PushFrame(frame);
            }
        }
        catch (Exception ex)
        {
            PlayerDiag("[video] 取帧线程异常：" + ex.Message);
        }
    }

    /// <summary>
    /// Bitmap cues go straight to the sink. Text cues are added to the list, and one snapshot of
    /// the whole list is dispatched when any were added.
    /// </summary>
    private void DrainSubtitles(IFFCoreVideoSession session)
    {
        bool changed = false;
        while (session.TryReadNextSubtitle(out SubtitleCueData cue) == VideoReadStatus.Ok && cue != null)
        {
            if (cue.IsBitmap) { _sink.PushSubtitleBitmap(cue); continue; }
            lock (_embeddedCues) _embeddedCues.Add(new SubtitleCue(cue.StartSec, cue.EndSec, cue.Text));
            changed = true;
        }
        if (!changed) return;
        SubtitleCue[] snapshot;
        lock (_embeddedCues) snapshot = [.. _embeddedCues];
        _dispatch(() => OnEmbeddedTextCues?.Invoke(snapshot));
    }

    /// <summary>
    /// Each tick runs on the dispatch context and does nothing unless the generation is current,
    /// the state is Playing or Buffering, and no seek is pending.
    /// </summary>
    private async Task PollLoopAsync(IFFCoreVideoSession session, long generation, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await _delay(PollInterval, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) break;
                _dispatch(() =>
                {
                    if (ct.IsCancellationRequested || !IsCurrent(generation)) return;
                    if (_state != EngineState.Playing && _state != EngineState.Buffering) return;
                    if (Volatile.Read(ref _inflightSeeks) > 0) return;
                    double clock = MediaClock(session);
                    if (!double.IsFinite(clock)) return;
                    // The reported time is capped at the duration when the duration is known.
                    OnTimeChanged?.Invoke(_duration > 0 ? Math.Min(clock, _duration) : clock);
                    bool starved = session.AudioBufferedSec <= 0;
                    // Ended takes priority over Buffering, so running out of audio near the end
                    // finishes playback instead of stalling.
                    if (_duration > 0 && (clock >= _duration - EndEpsilonSeconds || starved && clock >= _duration - StarveEpsilonSeconds))
                    {
                        ChangeState(EngineState.Ended);
                        return;
                    }
                    if (session.Net403Seen) _recentNetwork403 = true;
                    // Playing moves to Buffering when the audio buffer is empty, and Buffering
                    // returns to Playing once ResumeBankedSeconds or the time left is buffered.
                    if (_state == EngineState.Playing && starved) ChangeState(EngineState.Buffering);
                    else if (_state == EngineState.Buffering && session.AudioBufferedSec >= Math.Min(ResumeBankedSeconds, _duration - clock))
                        ChangeState(EngineState.Playing);
                });
            }
        }
        catch (OperationCanceledException)
        {
            // 泵被取消——TearDown / 开新段
        }
    }

    /// <summary>
    /// A repeated state is ignored, so OnStateChanged fires only on real transitions.
    /// </summary>
    private void ChangeState(EngineState next)
    {
        if (_state == next) return;
        _state = next;
        OnStateChanged?.Invoke(next);
    }

    private void SetState(EngineState next) => _dispatch(() => ChangeState(next));

    private void SetStateIfCurrent(long generation, EngineState next) =>
        _dispatch(() => { if (IsCurrent(generation)) ChangeState(next); });

    private bool IsCurrent(long generation) => Volatile.Read(ref _loadGeneration) == generation;

    /// <summary>
    /// Unpublishes the session and takes over the control tail, so the next session's controls do
    /// not wait on old ones. The refresh handler and I/O are detached at once, while the close
    /// itself waits in CloseAfterAsync.
    /// </summary>
    private void CloseCurrentSession()
    {
        IFFCoreVideoSession? session;
        Task controls;
        lock (_sessionGate)
        {
            session = _session;
            _session = null;
        }
        lock (_controlTailGate)
        {
            controls = _controlTail;
            _controlTail = Task.CompletedTask;
        }
        if (session is null) return;
        try { session.SetRefreshUrlHandler(null); } catch { }
        try { session.DetachIo(); } catch { }
        _ = CloseAfterAsync(session, controls);
    }

    /// <summary>
    /// Waits for the old session's queued controls to finish, which skip because it is no longer
    /// current, then mutes and closes through the session runner. If any step throws, the session
    /// is still disposed.
    /// </summary>
    private async Task CloseAfterAsync(IFFCoreVideoSession session, Task controls)
    {
        try
        {
            await controls.ConfigureAwait(false);
            await session.MuteForTeardownAsync().ConfigureAwait(false);
            await _sessionRunner(() => CloseSession(session)).ConfigureAwait(false);
        }
        catch (Exception)
        {
            try { session.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Each step is tried on its own, so a failing stop or close does not prevent disposal.
    /// </summary>
    private static void CloseSession(IFFCoreVideoSession session)
    {
        try { session.AudioOutStop(); } catch { }
        try { session.Close(); } catch { }
        try { session.Dispose(); } catch { }
    }

    /// <summary>
    /// Appends the action to the tail under the lock, so controls reach the session in the order
    /// they were called.
    /// </summary>
    private void QueueSessionControl(IFFCoreVideoSession session, Action action)
    {
        lock (_controlTailGate)
            _controlTail = RunAfterAsync(_controlTail, session, action);
    }

    /// <summary>
    /// The action is skipped if the session was replaced meanwhile. Exceptions are swallowed, so
    /// the tail never faults and later controls still run.
    /// </summary>
    private async Task RunAfterAsync(Task previous, IFFCoreVideoSession session, Action action)
    {
        try
        {
            await previous.ConfigureAwait(false);
            if (!ReferenceEquals(Current(), session)) return;
            await _sessionRunner(action).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // 控核操作失败不影响队列中的后续操作。
        }
    }

    /// <summary>
    /// Case-insensitive linear search that returns the first matching key.
    /// </summary>
    private static string? Header(IReadOnlyDictionary<string, string> headers, string name)
    {
        foreach (var kvp in headers)
            if (string.Equals(kvp.Key, name, StringComparison.OrdinalIgnoreCase))
                return kvp.Value;
        return null;
    }

    private static string? ErrorText(IFFCoreVideoSession session)
    {
        string error = session.LastError();
        return string.IsNullOrWhiteSpace(error) ? null : error;
    }
}
