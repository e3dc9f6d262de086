/*
 * Plays one audio item at a time through a native session and reports time, duration and state
 * back through the dispatch delegate. Load bumps a generation counter, stops the poll pump and
 * takes down the old session, then builds, opens and starts a new session on the session runner.
 * The new session is published only if its generation is still current. Rate, volume, play, pause,
 * seek and equalizer calls read the current session under _sessionGate and queue native work on a
 * FIFO task chain, which drops any step whose session has been replaced. A poll pump maps the
 * native audio clock through the rate clock to media time and drives the Playing, Buffering, Ended
 * and Failed transitions. Old sessions are muted and detached at once, then closed in the
 * background after their queued controls finish.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Player.Native;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 基于 FFCore 会话的 <see cref="IAudioPlayerEngine"/> 实现：承担音频输出、均衡器、音量与播放速率，
/// 并以音频播放时钟推进时间轴与播放状态。
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item>播放时钟 = 音频时钟：Seek 成功后以目标时间重置音频时钟（AudioClockReset）。</item>
///   <item>事件契约：OnTimeChanged 仅 Playing/Buffering 态由泵投递；Ended 后泵不再投递；
///   OnDurationChanged 每会话仅在 duration &gt; 0 时发一次。</item>
///   <item>断流判定：当前态 Playing &amp;&amp; 原生剩余缓冲 &lt;= 0 &amp;&amp; 音频输出端欠载（starved）→ 进入 Buffering，
///   泵保留；缓冲回到 <see cref="ResumeBankedSeconds"/> 即恢复 Playing；时钟连续
///   <see cref="StallFailTicks"/> 拍不前进则落终态 Failed。</item>
/// </list>
/// </remarks>
internal sealed class FFCoreAudioPlayerEngine : IAudioPlayerEngine
{
    /// <summary>轮询间隔；泵线程每拍取一次音频播放时钟。</summary>
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>媒体末尾判定容差（秒）：clock ≥ duration - 容差 即视作自然播完。</summary>
    private const double EndEpsilonSeconds = 0.05;

    /// <summary>
    /// 输入无数据（<c>audio_out_starved</c>）放行结束的时长容差（秒）：audio clock 停在末尾前此距离，
    /// 且音频输出端确认欠载（<c>audio_out_starved</c>）时，仍视作播完（本地文件尾常差十几毫秒）。
    /// </summary>
    private const double StarveEpsilonSeconds = 1.0;

    /// <summary>
    /// 缓冲恢复的门限（native 缓冲 ≥ 此值即视作恢复播放）。
    /// </summary>
    private const double ResumeBankedSeconds = 2.5;

    /// <summary>
    /// 时钟停滞判据的容差（秒）：时钟较基线前进 ≤ 此值视作「几乎没动」，进入停滞计数。
    /// </summary>
    private const double StallClockEpsilon = 0.1;

    /// <summary>
    /// 连续多少拍满足停滞判据即落终态。
    /// 轮询间隔 500 ms：计 40 拍 ≈ 20 s——安全网量级，正常路径上恒为 no-op。
    /// </summary>
    internal const int StallFailTicks = 40;

    /// <summary>建会话工厂（生产入口以 <see cref="FFCoreAudioSession.Create"/> 注入）。</summary>
    private readonly Func<IFFCoreAudioSession> _sessionFactory;

    /// <summary>推进轮询节奏的延迟工厂（测试注入以控制泵拍）。</summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>把状态/事件切回 Avalonia UI 线程的派发委托（测试注入以绕开 Dispatcher）。</summary>
    private readonly Action<Action> _dispatch;

    /// <summary>轮询间隔（可注入以便测试加速）。</summary>
    private readonly TimeSpan _pollInterval;

    /// <summary>
    /// Runs every native session job: RunLoad, each queued control and the final close. The default
    /// runs the action inline on the calling thread and returns a completed task.
    /// </summary>
    private readonly Func<Action, Task> _sessionRunner;

    /// <summary>当前会话（受 <c>_sessionGate</c> 保护）。</summary>
    private IFFCoreAudioSession? _session;

    /// <summary>控核互斥：保护 <c>_session</c> 的读写。</summary>
    private readonly Lock _sessionGate = new();

    /// <summary>
    /// 会话内控核操作的 FIFO tail。Load/TearDown 不等待旧 tail：先发布新的 _loadGeneration 并摘下
    /// _session，再清空 tail，旧操作在后台收尾后关闭旧会话。不得在持 _sessionGate 时等待可能长时间阻塞的 native 调用。
    /// </summary>
    private readonly Lock _controlTailGate = new();
    /// <summary>
    /// Last task in the control chain; QueueSessionControl links each new task after it, so
    /// controls run one at a time in call order.
    /// </summary>
    private Task _controlTail = Task.CompletedTask;

    /// <summary>当前泵（会话级）。</summary>
    private CancellationTokenSource? _pollCts;

    /// <summary>
    /// Number of seek-like controls queued or running. Seek and SetSlowerRateAtPlayhead raise it
    /// and lower it in finally; while it is above zero the pump skips its tick, so a clock read
    /// taken before the seek lands is not reported.
    /// </summary>
    private int _inflightSeeks;
    /// <summary>
    /// Raised by every Load and TearDown; background results carrying an older value are dropped by
    /// IsCurrent.
    /// </summary>
    private long _loadGeneration;
    /// <summary>
    /// Duration of the current session in seconds; it stays 0 from Load or TearDown until RunLoad
    /// publishes a new session.
    /// </summary>
    private double _duration;
    /// <summary>
    /// Latest Play/Pause intent. It is read when a load finishes, when seeking out of Ended, and
    /// when a slower-rate restart decides whether to resume.
    /// </summary>
    private bool _playRequested;
    private bool _eqEnabled;
    private float _eqPreamp;
    /// <summary>
    /// Ten band gains, replaced only when SetEqualizer gets exactly ten values; RunLoad applies
    /// them to a new session when the equalizer is enabled.
    /// </summary>
    private float[] _eqGains = new float[10];
    /// <summary>
    /// Maps the native audio clock to media time across rate changes; reset with the current rate
    /// wherever the clock base is re-established.
    /// </summary>
    private readonly AudioRateClock _audioRateClock = new();
    /// <summary>
    /// Eight-entry scratch arrays for draining rate switches on the pump; SetSlowerRateAtPlayhead
    /// allocates its own arrays instead of using these.
    /// </summary>
    private readonly double[] _rateSwitchClocks = new double[8];
    private readonly float[] _rateSwitchRates = new float[8];

    private Task _pollLoop = Task.CompletedTask;
    private Task _loadTask = Task.CompletedTask;
    /// <summary>
    /// Written only inside dispatched callbacks (SetState, SetStateIfCurrent and the pump tick),
    /// but read directly by Play and Seek on the caller's thread.
    /// </summary>
    private AudioEngineState _state = AudioEngineState.Idle.Instance;
    private float _rate = 1f;
    private float _volume = 1f;
    /// <summary>
    /// Volatile because the pump writes it inside dispatch and RecentNetwork403 may read it from
    /// another thread.
    /// </summary>
    private volatile bool _recentNetwork403;

    /// <summary>
    /// 缓冲态的时钟停滞检测基线：记录进入/续期时的音频播放时钟（<c>NaN</c> 表「尚无基线」）。
    /// </summary>
    private double _stallClock = double.NaN;

    /// <summary>连续「时钟较基线前进不足容差」计数（达 <see cref="StallFailTicks"/> 即落终态）。</summary>
    private int _stallTicks;

    /// <inheritdoc />
    public Action<double>? OnTimeChanged { get; set; }

    /// <inheritdoc />
    public Action<double>? OnDurationChanged { get; set; }

    /// <inheritdoc />
    public Action<AudioEngineState>? OnStateChanged { get; set; }

    /// <summary>创建引擎：注入建会话工厂，派发默认直派发，轮询间隔默认 500 ms。</summary>
    /// <param name="sessionFactory">建会话工厂；生产入口注入 <see cref="FFCoreAudioSession.Create"/>，单测注入测试替身。</param>
    /// <param name="delay">推进轮询节奏的延迟工厂；<c>null</c> 时回落 <see cref="Task.Delay(TimeSpan, CancellationToken)"/>；测试注入以控制泵拍触发。</param>
    /// <param name="dispatch">把状态/事件切回 UI 线程的派发委托；<c>null</c> 时直派发。</param>
    /// <param name="pollInterval">轮询间隔；<c>null</c> 时回落 <c>500 ms</c>。</param>
    /// <param name="sessionRunner">执行会话操作的委托；<c>null</c> 时就地同步执行。</param>
    public FFCoreAudioPlayerEngine(
        Func<IFFCoreAudioSession> sessionFactory,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Action<Action>? dispatch = null,
        TimeSpan? pollInterval = null,
        Func<Action, Task>? sessionRunner = null)
    {
        _sessionFactory = sessionFactory ?? throw new ArgumentNullException(nameof(sessionFactory));
        _delay = delay ?? Task.Delay;
        _dispatch = dispatch ?? (a => a());
        _pollInterval = pollInterval ?? DefaultPollInterval;
        // The default runner executes the action synchronously, so RunLoad finishes before Load
        // returns and LoadTask is already complete.
        _sessionRunner = sessionRunner ?? (action => { action(); return Task.CompletedTask; });
    }

    /// <summary>原生报告最近碰到 403；进入缓冲后记录，缓冲恢复或换段时清零。</summary>
    public bool RecentNetwork403 => _recentNetwork403;

    /// <summary>测试接缝：暴露轮询泵 Task。</summary>
    internal Task PollLoopTask => _pollLoop;

    /// <summary>测试接缝：暴露首开的后台 task。</summary>
    internal Task LoadTask => _loadTask;

    /// <summary>播放速率；直应用到音频输出播放速度。无会话时记档待下次开段沿用。</summary>
    public float Rate
    {
        get => _rate;
        set
        {
            // The value is clamped before comparison, so a request outside the allowed range that
            // clamps to the current rate counts as no change.
            float next = PlayerRate.Clamp(value);
            float old = _rate;
            _rate = next;

            IFFCoreAudioSession? session;
            // The session is snapshotted under the lock and used outside it, so queuing never
            // happens while _sessionGate is held.
            lock (_sessionGate) session = _session;
            if (session is not null)
            {
                // The rate is captured now, so a queued lambda applies this call's value even if
                // Rate is set again before the lambda runs.
                float s = _rate;
                // 降速时在当前播放位置重开输出；其余直接调速。
                if (s < old) QueueSessionControl(session, () => SetSlowerRateAtPlayhead(session, s));
                else QueueSessionControl(session, () => session.SetRate(s));
            }
            else if (_rate != old)
            {
                // With no session, only the rate clock is rebased; RunLoad resets it again and
                // pushes _rate to the next session.
                _audioRateClock.Reset(_rate);
            }
        }
    }

    /// <summary>音量（0.0–1.0）；直应用到音频输出音量。无会话时记档待下次开段沿用。</summary>
    public float Volume
    {
        get => _volume;
        set
        {
            // Clamped before storing; for example, 1.4 becomes 1.0 and -0.2 becomes 0.0.
            _volume = Math.Clamp(value, 0f, 1f);
            IFFCoreAudioSession? session;
            lock (_sessionGate) session = _session;
            if (session is not null)
            {
                // Captured per call, so queued volume changes apply in call order with their own
                // values.
                float v = _volume;
                QueueSessionControl(session, () => session.AudioOutSetVolume(v));
            }
        }
    }

    /// <inheritdoc />
    public bool DiscIso { get; set; }

    /// <summary>开段：丢弃上一会话 → 建会话、打开、启动音频输出、状态机推进。</summary>
    /// <remarks>
    /// 后台只准备会话与泵；成功后经派发发布状态，过期或失败时丢弃会话。
    /// </remarks>
    public void Load(Uri url, IReadOnlyDictionary<string, string> headers, double startAt)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(headers);

        // The generation is bumped first, so an older RunLoad or a pending dispatched callback now
        // fails IsCurrent and discards its result.
        long generation = Interlocked.Increment(ref _loadGeneration);
        // The pump is cancelled before the session is taken down, so later dispatched ticks see a
        // cancelled token and return.
        StopPolling();
        CloseCurrentSession();
        // 新会话就绪前 duration 清零，防止开段过渡期以旧时长判末尾。
        Interlocked.Exchange(ref _inflightSeeks, 0);
        _duration = 0;
        _recentNetwork403 = false; // 换段清零
        _playRequested = true;
        // Loading is published before background work starts, so Play and Pause during the load
        // only record intent.
        SetState(AudioEngineState.Loading.Instance);

        // DiscIso is read at call time; changing it later does not affect this load.
        bool discIso = DiscIso;
        // Kept so LoadTask can expose the background load.
        _loadTask = _sessionRunner(() => RunLoad(url, headers, startAt, generation, discIso));
    }

    /// <summary>
    /// Creates, opens and starts a session on the session runner. Each failure path closes the
    /// session it built and reports Failed only when the generation is still current.
    /// </summary>
    private void RunLoad(
        Uri url,
        IReadOnlyDictionary<string, string> headers,
        double startAt,
        long generation,
        bool discIso)
    {
        IFFCoreAudioSession session;
        try
        {
            session = _sessionFactory();
        }
        catch (Exception ex)
        {
            SetStateIfCurrent(
                generation,
                new AudioEngineState.Failed(
                    NativeLoadFailure.Matches(ex) ? NativeLoadFailure.Message(ex) : ex.Message));
            return;
        }

        try
        {
            session.DiscIso = discIso;
            // Headers are looked up case-insensitively; a missing header is passed as null.
            int rc = session.Open(
                url.AbsoluteUri,
                Header(headers, "User-Agent"),
                Header(headers, "Cookie"),
                Header(headers, "Referer"),
                startAt);

            // Any nonzero return is a failure; LastError text is preferred over the generic rc
            // message.
            if (rc != 0)
            {
                string message = ErrorText(session) ?? $"open failed rc={rc}";
                CloseSession(session);
                SetStateIfCurrent(generation, new AudioEngineState.Failed(message));
                return;
            }

            double duration = session.DurationSec();
            int startRc;
            bool shouldStart;
            bool prepared;
            // The generation check and the publishing of _session happen under the same lock that
            // CloseCurrentSession uses to take the session. If this runs before a newer Load takes
            // the lock, that Load closes the session; if it runs after the generation bump, the
            // session is discarded below.
            lock (_sessionGate)
            {
                prepared = IsCurrent(generation);
                if (!prepared)
                {
                    startRc = -1;
                    shouldStart = false;
                }
                else
                {
                    _session = session;
                    _duration = duration;
                    _audioRateClock.Reset(_rate);
                    // Rate and equalizer are applied before AudioOutStart, so output begins with
                    // them in effect.
                    session.SetRate(_rate);
                    if (_eqEnabled)
                        session.SetEqualizer(_eqEnabled, _eqPreamp, _eqGains);
                    startRc = session.AudioOutStart();
                    shouldStart = _playRequested;
                    if (startRc == 0)
                    {
                        session.AudioOutSetVolume(_volume);
                        // Pauses immediately if Pause was called while loading.
                        if (!shouldStart)
                            session.AudioOutPause(true);
                        // Started under _sessionGate, which is also the lock StopPolling uses when
                        // it cancels _pollCts.
                        StartPolling(session, duration);
                    }
                    else
                    {
                        // If output fails to start, the session is unpublished so no control can
                        // be queued against it.
                        _session = null;
                    }
                }
            }

            if (!prepared)
            {
                CloseSession(session);
                return;
            }

            if (startRc != 0)
            {
                string message = ErrorText(session) ?? $"audio_out_start failed rc={startRc}";
                CloseSession(session);
                SetStateIfCurrent(generation, new AudioEngineState.Failed(message));
                return;
            }

            // The duration event is sent only for a positive value; 0 or NaN sends nothing for
            // this session.
            if (duration > 0)
                _dispatch(() =>
                {
                    if (IsCurrent(generation))
                        OnDurationChanged?.Invoke(duration);
                });

            // Playing or Paused follows the _playRequested value read under the lock.
            SetStateIfCurrent(
                generation,
                shouldStart ? AudioEngineState.Playing.Instance : AudioEngineState.Paused.Instance);
        }
        catch (Exception ex)
        {
            // The exception may come after publishing, so _session is cleared only if it still
            // holds this session.
            lock (_sessionGate)
            {
                if (ReferenceEquals(_session, session))
                    _session = null;
            }

            CloseSession(session);
            SetStateIfCurrent(
                generation,
                new AudioEngineState.Failed(
                    NativeLoadFailure.Matches(ex) ? NativeLoadFailure.Message(ex) : ex.Message));
        }
    }

    /// <inheritdoc />
    public void Play()
    {
        _playRequested = true;
        // From Ended, Play only records intent; output resumes on the next Seek, which reads
        // _playRequested.
        if (_state is AudioEngineState.Ended)
            return;

        IFFCoreAudioSession? session;
        lock (_sessionGate) session = _session;
        if (session is null) return;

        QueueSessionControl(session, () => session.AudioOutPause(false));
        // The state is set without waiting; the queued unpause is skipped if the session has been
        // replaced by then.
        SetState(AudioEngineState.Playing.Instance);
    }

    /// <inheritdoc />
    public void Pause()
    {
        _playRequested = false;
        IFFCoreAudioSession? session;
        lock (_sessionGate) session = _session;
        if (session is null) return;

        QueueSessionControl(session, () => session.AudioOutPause(true));
        SetState(AudioEngineState.Paused.Instance);
    }

    /// <inheritdoc />
    public void Seek(double seconds)
    {
        IFFCoreAudioSession? session;
        lock (_sessionGate) session = _session;
        if (session is null) return;

        // The target time is reported at once, so the timeline jumps before the native seek
        // completes.
        _dispatch(() => OnTimeChanged?.Invoke(seconds));

        // 新基线前，后台任务未 seek 时剩余音频可能继续被当前 audio clock 淘汰。
        _audioRateClock.Reset(_rate);
        // These are captured now because _state and _playRequested may change before the queued
        // work runs.
        bool resumeFromEnded = _state is AudioEngineState.Ended;
        bool pauseAfterSeek = !_playRequested;
        // Incremented before queuing, so pump ticks are skipped from this moment until the seek
        // finishes.
        Interlocked.Increment(ref _inflightSeeks);
        QueueSessionControl(session, () =>
        {
            try
            {
                // The audio clock is rebased to the target only when the native seek returns 0.
                if (session.Seek(seconds) == 0)
                    session.AudioClockReset(seconds);
                // When leaving Ended, output is unpaused or kept paused according to the intent at
                // call time.
                if (resumeFromEnded)
                    session.AudioOutPause(pauseAfterSeek);
            }
            finally
            {
                Interlocked.Decrement(ref _inflightSeeks);
            }
        });
        if (resumeFromEnded)
            SetState(_playRequested ? AudioEngineState.Playing.Instance : AudioEngineState.Paused.Instance);
    }

    /// <inheritdoc />
    public void SetEqualizer(bool enabled, float preamp, IReadOnlyList<float> gains)
    {
        ArgumentNullException.ThrowIfNull(gains);
        _eqEnabled = enabled;
        _eqPreamp = preamp;
        // A gains list of any length other than ten keeps the previous gains, but enabled and
        // preamp still update.
        if (gains.Count == 10)
            _eqGains = gains.ToArray();

        IFFCoreAudioSession? session;
        lock (_sessionGate) session = _session;
        if (session is not null)
        {
            // The queued work gets its own copy of the gains array.
            float[] copiedGains = (float[])_eqGains.Clone();
            QueueSessionControl(session, () => session.SetEqualizer(enabled, preamp, copiedGains));
        }
    }

    /// <inheritdoc />
    public void TearDown()
    {
        Interlocked.Increment(ref _loadGeneration);
        StopPolling();
        CloseCurrentSession();
        // 清空 seek 计数（与 CloseCurrentSession 配对）：残留计数会让后续会话的泵一直跳过。
        Interlocked.Exchange(ref _inflightSeeks, 0);
        _duration = 0;
        _playRequested = false;
        // Idle is dispatched after the session is detached; a Load still in flight fails IsCurrent
        // and closes its own session.
        SetState(AudioEngineState.Idle.Instance);
    }

    /// <summary>起泵：建新取消源与轮询泵。</summary>
    private void StartPolling(IFFCoreAudioSession session, double duration)
    {
        var cts = new CancellationTokenSource();
        // Called from RunLoad under _sessionGate.
        _pollCts = cts;
        _pollLoop = PollLoopAsync(session, duration, cts.Token);
    }

    /// <summary>停泵：取消并释放当前取消源。</summary>
    private void StopPolling()
    {
        lock (_sessionGate)
        {
            CancellationTokenSource? cts = _pollCts;
            if (cts is null) return;
            // Cancelling ends the pump's delay, and any tick already dispatched sees the cancelled
            // token and returns.
            cts.Cancel();
            cts.Dispose();
            _pollCts = null;
        }
    }

    private void DrainAudioRateSwitches(IFFCoreAudioSession session)
    {
        DrainAudioRateSwitches(session, _rateSwitchClocks, _rateSwitchRates);
    }

    private void DrainAudioRateSwitches(IFFCoreAudioSession session, double[] clocks, float[] rates)
    {
        // The native call fills the arrays with pending clock/rate switch points and returns how
        // many it wrote; each point is scheduled relative to the current audio clock.
        int count = session.TakeAudioRateSwitches(clocks, rates);
        for (int i = 0; i < count; i++)
            _audioRateClock.ScheduleRateChangeAt(session.AudioClockSec(), clocks[i], rates[i]);
    }

    /// <summary>
    /// Lowers the rate by restarting output at the current media position. It pauses output, drains
    /// pending switches into the rate clock, converts the native clock to media time, stops output,
    /// sets the rate, seeks and restarts output. For example, at 1.5x with the media position at
    /// 42.0 s, output restarts at 42.0 s at the new rate, and the clock is rebased to 42.0 only if
    /// both SetRate and Seek returned 0.
    /// </summary>
    private void SetSlowerRateAtPlayhead(IFFCoreAudioSession session, float rate)
    {
        // Counted as a seek, so the pump reports nothing while output is being restarted.
        Interlocked.Increment(ref _inflightSeeks);
        bool shouldPlay = _playRequested;
        bool restarted = false;
        try
        {
            session.AudioOutPause(true);
            double[] appliedClocks = new double[8];
            float[] appliedRates = new float[8];
            DrainAudioRateSwitches(session, appliedClocks, appliedRates);
            double outputTimelineSeconds = _audioRateClock.ToMedia(session.AudioClockSec());
            // If the position is not finite, only the rate is set; finally unpauses output if
            // playback was requested.
            if (!double.IsFinite(outputTimelineSeconds))
            {
                session.SetRate(rate);
                return;
            }

            session.AudioOutStop();
            int rateResult = session.SetRate(rate);
            int seekResult = session.Seek(outputTimelineSeconds);
            if (session.AudioOutStart() != 0)
                return;  // 输出重开失败时由 finally 恢复播放请求。
            restarted = true;
            session.AudioOutSetVolume(_volume);
            if (rateResult == 0 && seekResult == 0)
            {
                session.AudioClockReset(outputTimelineSeconds);
                _audioRateClock.Reset(rate);
            }
            // The restarted output starts playing, so it is paused again when playback was not
            // requested.
            if (!shouldPlay)
                session.AudioOutPause(true);
        }
        finally
        {
            // Undoes the pause from the start of the method when output was not restarted.
            if (shouldPlay && !restarted)
                session.AudioOutPause(false);
            Interlocked.Decrement(ref _inflightSeeks);
        }
    }

    /// <summary>轮询泵：每 <see cref="_pollInterval"/> 取一次音频播放时钟；Playing/Buffering 态下投递时间、
    /// 判末尾收敛 Ended，并推进缓冲态（时钟在 UI 投递时读取）。</summary>
    private async Task PollLoopAsync(
        IFFCoreAudioSession session,
        double duration,
        CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // If cancellation happens during the delay, the delay throws
                // OperationCanceledException, which ends the loop below.
                await _delay(_pollInterval, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) break;

                // The whole tick runs through dispatch, so state reads and writes happen where
                // SetState applies them.
                _dispatch(() =>
                {
                    if (ct.IsCancellationRequested || _state is not (AudioEngineState.Playing or AudioEngineState.Buffering))
                        return; // 保留状态断言：状态切换时丢弃

                    // Skipped while a seek or a rate restart is pending, so the pre-seek clock is
                    // not reported.
                    if (Volatile.Read(ref _inflightSeeks) > 0)
                        return;

                    DrainAudioRateSwitches(session);
                    double clock = _audioRateClock.ToMedia(session.AudioClockSec());
                    // A non-finite clock skips the time and end checks but still goes to
                    // UpdateBuffering.
                    if (double.IsFinite(clock))
                    {
                        OnTimeChanged?.Invoke(clock);
                        if (ReachedEnd(session, clock, duration))
                        {
                            ResetStall();
                            // Ended is set directly; after this, the state check above makes every
                            // later tick return, while the loop itself runs until cancelled.
                            _state = AudioEngineState.Ended.Instance;
                            OnStateChanged?.Invoke(_state);
                            return;
                        }
                    }

                    // 缓冲/卡顿状态切换（读值取投递瞬间）
                    UpdateBuffering(session, clock, duration);
                });
            }
        }
        catch (OperationCanceledException)
        {
            // 泵被取消——TearDown / 开新段
        }
    }

    private void ResetStall()
    {
        _stallTicks = 0;
        _stallClock = double.NaN;
    }

    /// <summary>
    /// Steps the buffering state once per tick. Playing moves to Buffering when starved. Buffering
    /// moves back to Playing once enough audio is buffered, or to Failed after StallFailTicks ticks
    /// in a row without real clock progress.
    /// </summary>
    private void UpdateBuffering(IFFCoreAudioSession session, double clock, double duration)
    {
        if (!(duration > 0))
        {
            // duration 未知，无基准判停滞/末尾
            ResetStall();
            return;
        }

        // Both conditions are required: no native buffered audio and the output reporting
        // starvation.
        bool networkStarved = session.AudioBufferedSec() <= 0 && session.AudioOutStarved();

        if (_state is AudioEngineState.Playing)
        {
            if (!networkStarved)
            {
                ResetStall();
                return;
            }
            // Entering Buffering sets the baseline to the current clock, which may be NaN; the
            // next finite clock then becomes the baseline.
            _stallTicks = 0;
            _stallClock = clock;
            _state = AudioEngineState.Buffering.Instance;
            FFCoreVideoPlayerEngine.PlayerDiag(
                $"[audio] 进入缓冲态：clock={Fmt(clock)} buffered={session.AudioBufferedSec():F2}s " +
                $"starved={session.AudioOutStarved()} duration={duration:F2}s 起表 {StallFailTicks} 拍");
            OnStateChanged?.Invoke(_state);
            return;
        }

        // 缓冲态：记录 403
        if (session.Net403Seen())
            _recentNetwork403 = true;

        // For example, 2.4 s buffered keeps Buffering, while 2.5 s resumes Playing.
        if (session.AudioBufferedSec() >= ResumeBankedSeconds)
        {
            // 缓冲回到门限 → 恢复播放
            ResetStall();
            _recentNetwork403 = false;
            _state = AudioEngineState.Playing.Instance;
            FFCoreVideoPlayerEngine.PlayerDiag(
                $"[audio] 缓冲恢复：clock={Fmt(clock)} buffered={session.AudioBufferedSec():F2}s " +
                $"（阈值 {ResumeBankedSeconds:F1}s）停表");
            OnStateChanged?.Invoke(_state);
            return;
        }

        // A non-finite clock skips this block and falls through to count as a stalled tick.
        if (double.IsFinite(clock))
        {
            if (!double.IsFinite(_stallClock))
            {
                _stallClock = clock;
                _stallTicks = 0;
                return;
            }
            // With a baseline of 10.00, a clock of 10.05 counts as stalled, while 10.20 renews the
            // baseline and clears the count.
            if (clock - _stallClock > StallClockEpsilon)
            {
                // 时钟有前进 → 续期等待
                _stallClock = clock;
                _stallTicks = 0;
                return;
            }
        }

        // 时钟停在基线附近 → 维持停滞
        if (++_stallTicks < StallFailTicks) return;

        // 停滞 40 拍 → 落终态
        double stallClock = _stallClock;
        ResetStall();
        // The seconds figure is ticks times the interval: 40 × 0.5 s = 20.
        int versionRepairSeconds = (int)(StallFailTicks * _pollInterval.TotalSeconds);
        FFCoreVideoPlayerEngine.PlayerDiag(
            $"[audio] 缓冲停滞 {versionRepairSeconds}s 落终态：clock={Fmt(clock)} 基线={Fmt(stallClock)} " +
            $"buffered={session.AudioBufferedSec():F2}s starved={session.AudioOutStarved()} " +
            $"duration={duration:F2}s net403={_recentNetwork403}");
        _state = new AudioEngineState.Failed(
            L.F("网络异常：缓冲连续 {0} 秒无数据", versionRepairSeconds));
        OnStateChanged?.Invoke(_state);
    }

    /// <summary>
    /// Finite clocks are formatted with two decimals in invariant culture; anything else prints a
    /// fixed placeholder.
    /// </summary>
    private static string Fmt(double clock) =>
        double.IsFinite(clock) ? clock.ToString("F2", CultureInfo.InvariantCulture) : "不可用";

    /// <summary>是否到达媒体末尾：时钟已贴近 duration；或音频输出端确认欠载且贴近末尾（本地文件尾常差十几毫秒）。</summary>
    private static bool ReachedEnd(IFFCoreAudioSession session, double clock, double duration)
    {
        // An unknown or non-positive duration never counts as the end.
        if (!(duration > 0)) return false;
        // With a duration of 180: a clock of 179.96 ends here. A clock of 179.30 ends below only
        // if output is starved (179.30 ≥ 179.0); 178.90 does not end.
        if (clock >= duration - EndEpsilonSeconds) return true;
        // 输入无数据 + 时钟停在末尾前 StarveEpsilonSeconds 内 → 视作播完，走终态（Ended）而非缓冲态
        return session.AudioOutStarved() && clock >= duration - StarveEpsilonSeconds;
    }

    /// <summary>推状态变化（去重），经派发投递。</summary>
    private void SetState(AudioEngineState next)
    {
        _dispatch(() =>
        {
            // No event is raised when the new state equals the current one.
            if (_state == next) return;
            _state = next;
            OnStateChanged?.Invoke(next);
        });
    }

    private bool IsCurrent(long generation) =>
        Volatile.Read(ref _loadGeneration) == generation;

    private void SetStateIfCurrent(long generation, AudioEngineState next)
    {
        _dispatch(() =>
        {
            // Stale generations and repeated states are dropped inside the dispatched callback,
            // checked at the moment it runs.
            if (!IsCurrent(generation) || _state == next) return;
            _state = next;
            OnStateChanged?.Invoke(next);
        });
    }

    /// <summary>
    /// Takes the session and control tail out of the engine, mutes and detaches IO synchronously,
    /// then closes the session in the background.
    /// </summary>
    private void CloseCurrentSession()
    {
        IFFCoreAudioSession? session;
        Task controls;
        lock (_sessionGate)
        {
            session = _session;
            _session = null;
        }
        lock (_controlTailGate)
        {
            // 这里**不**等待旧控核操作。
            controls = _controlTail;
            // The next session's controls start on a fresh chain and do not wait for the old ones.
            _controlTail = Task.CompletedTask;
        }

        if (session is not null)
        {
            // 先静音并分离 IO，再在后台等旧控核操作完成后关闭会话。
            Task teardownMuted = BeginMuteForTeardown(session);
            try
            {
                session.DetachIo();
            }
            catch
            {
                // 分离失败时仍继续后台关闭。
            }

            // Not awaited; CloseAfterControlsAsync handles its own exceptions.
            _ = CloseAfterControlsAsync(session, controls, teardownMuted);
        }
    }

    private static Task BeginMuteForTeardown(IFFCoreAudioSession session)
    {
        try
        {
            Task muteTask = session.MuteForTeardownAsync();
            // A mute that has already completed returns a completed task; otherwise the task is
            // wrapped so that a failure does not fault the WhenAll in CloseAfterControlsAsync.
            return muteTask.IsCompletedSuccessfully
                ? Task.CompletedTask
                : ObserveTeardownMuteAsync(muteTask);
        }
        catch
        {
            return Task.CompletedTask;
        }
    }

    private static async Task ObserveTeardownMuteAsync(Task task)
    {
        try { await task.ConfigureAwait(false); } catch { }
    }

    private void QueueSessionControl(IFFCoreAudioSession session, Action action)
    {
        lock (_controlTailGate)
        {
            // The chain is extended under a lock, so execution order matches call order across
            // threads.
            _controlTail = RunSessionControlAfterAsync(_controlTail, session, action);
        }
    }

    private async Task RunSessionControlAfterAsync(Task previous, IFFCoreAudioSession session, Action action)
    {
        try
        {
            await previous.ConfigureAwait(false);
            lock (_sessionGate)
            {
                // Checked after the previous step completes, so controls queued for a replaced
                // session are dropped.
                if (!ReferenceEquals(_session, session)) return;
            }
            await _sessionRunner(action).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // 控核操作失败不影响队列中的后续操作。
        }
    }

    private async Task CloseAfterControlsAsync(
        IFFCoreAudioSession session,
        Task controls,
        Task teardownMuted)
    {
        try
        {
            Task[] waits = [controls, teardownMuted];
            // Closing waits for both the old queued controls and the teardown mute.
            await Task.WhenAll(waits).ConfigureAwait(false);
            await _sessionRunner(() => CloseSession(session)).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // If waiting or the runner throws, the session is at least disposed.
            SafeDispose(session);
        }
    }

    private static void CloseSession(IFFCoreAudioSession session)
    {
        // Each step is guarded separately, so Dispose always runs.
        try { session.AudioOutStop(); } catch (Exception) { /* 会话可能已失效 */ }
        try { session.CloseMedia(); } catch (Exception) { /* 仍继续释放资源 */ }
        SafeDispose(session);
    }

    private static void SafeDispose(IFFCoreAudioSession session)
    {
        try { session.Dispose(); }
        catch (ObjectDisposedException) { /* 已释放，允许 */ }
        catch (Exception) { /* 非可预期；可能已释放 */ }
    }

    private static string? Header(IReadOnlyDictionary<string, string> headers, string name)
    {
        // The first case-insensitive match wins; for example, a key "user-agent" matches
        // "User-Agent".
        foreach (KeyValuePair<string, string> kvp in headers)
            if (string.Equals(kvp.Key, name, StringComparison.OrdinalIgnoreCase))
                return kvp.Value;
        return null;
    }

    private static string? ErrorText(IFFCoreAudioSession session)
    {
        string error = session.LastError();
        // Blank text becomes null, so callers fall back to the rc-based message.
        return string.IsNullOrWhiteSpace(error) ? null : error;
    }
}
