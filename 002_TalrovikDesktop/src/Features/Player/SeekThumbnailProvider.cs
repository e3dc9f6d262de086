/*
 * Produces seek-bar hover thumbnails from a second decode session that runs on a low-priority
 * background worker. Request coalesces calls into a single latest bucket and wakes the worker
 * through a semaphore. The worker opens a session if needed, seeks to the bucket's time, reads
 * frames until one converts to a bitmap, caches it in a bounded first-in-first-out cache and posts
 * it to the UI through the dispatch delegate. Failures are counted; every third one starts the
 * next step of the cooldown ladder, and once the ladder is used up the provider disables itself.
 * Fields shared with callers are guarded by _gate, while the session and refresh fields are
 * touched only by the worker.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Zalbelor.Net.Video;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 悬停进度条的缩略图：独立于主播放器的第二个解码会话，主播放句柄不受悬停干扰。<br/>
/// 线程约定：除 <see cref="TearDown"/> / <see cref="Dispose"/> 与 Request 外，其余全部活在 worker 线程上。<br/>
/// 连续失败后按冷却梯退避（3-6-10-15s），梯走完则停用。
/// </summary>
public sealed class SeekThumbnailProvider : IDisposable
{
    /// <summary>
    /// Duration maps seconds to buckets and decides whether an EOF is near the tail; Cookie is
    /// replaced by the refreshed cookie once a URL refresh has succeeded.
    /// </summary>
    public record Config(
        string Url, string UserAgent, string Cookie, string? Referer,
        double Duration, bool IsIso, string? PlaybackCachePath = null);

    /// <summary>
    /// Also passed as both size arguments to SetRawOutput when a session opens.
    /// </summary>
    public const int TargetPixelWidth = 320;
    /// <summary>
    /// Eviction follows insertion order, so the first bucket cached is the first removed once 301
    /// entries exist.
    /// </summary>
    private const int CacheCapacity = 300;
    private const int FailureLimit = 3;
    /// <summary>
    /// With Duration 600, a bucket time of 597 that hits EOF counts as EofSkip, while a time of 300
    /// counts as Failure.
    /// </summary>
    private const double EofTailGraceSeconds = 4;
    private const int NearestCacheDistance = 8;
    /// <summary>
    /// Only the reads that return neither a usable frame, Eof nor Error use up this budget, and
    /// each of them adds a 10 ms sleep.
    /// </summary>
    private const int MaxFrameAttempts = 512;
    // 冷却梯：三连失败 → 梯上取下一档冷却 → 梯走完则停用。
    private static readonly double[] CooldownLadderSeconds = { 3, 6, 10, 15 };

    /// <summary>
    /// Success and EofSkip end the decode quietly, BadFrame counts a failure without trying a
    /// refresh, and Failure goes through the single-refresh retry path.
    /// </summary>
    private enum DecodeOutcome { Success, EofSkip, Failure, BadFrame }

    private readonly Config _config;
    private readonly Func<ISeekThumbnailSession> _sessionFactory;
    /// <summary>
    /// Every callback except the synchronous cache hit in Request goes through this delegate, which
    /// by default posts to the Avalonia UI thread.
    /// </summary>
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Clock used for the 0.3 s stale-decode check and for cooldown expiry, so both follow whatever
    /// time source is injected.
    /// </summary>
    private readonly Func<DateTime> _now;
    private ISeekThumbnailSession? _session;   // worker 线程专属
    /// <summary>
    /// 正在解码的桶（null = 空闲）。Request 发现解码卡在别的桶上超过 0.3s 时据此即时 abort。
    /// </summary>
    private int? _decodingBucket;
    private DateTime? _decodingSince;
    private bool _didTryRefresh;             // 每条 URL 仅刷新一次
    private string? _refreshedCookie;        // 刷新后的新 cookie：之后开会话都用它
    /// <summary>
    /// Holds only the newest wanted bucket; a Request made while another is still pending
    /// overwrites it, so intermediate hover positions are never decoded.
    /// </summary>
    private int? _latestBucket;
    /// <summary>
    /// Keeps the semaphore count at most one ahead of the worker: Request releases only when this
    /// was false, and the worker clears it before draining.
    /// </summary>
    private bool _signalPending;
    private bool _closed;
    private bool _disabled;
    /// <summary>
    /// Counts failures since the last success or the last cooldown trigger; it drops to zero in
    /// both cases.
    /// </summary>
    private int _failCount;
    private Task? _worker;

    private readonly Lock _gate = new();

    // 梯的运行时态（守 _gate）
    private DateTime? _retryAtUtc;        // 非 null=冷却中（Request 在其前直接 return）
    private int _cooldownsUsed;           // 已走过的档数；达梯长=彻底停用
    private bool _refreshRearmed;         // 冷却结束后补回一次刷新机会（见 DecodeCore 开头）

    // 健康状态：起步乐观。
    private bool _healthy = true;

    /// <summary>健康状态翻转时派发到 UI 线程。</summary>
    public Action<bool>? OnHealthChanged { get; set; }

    /// <summary>冷却梯耗尽、本场停用时派发到 UI 线程。</summary>
    public Action? OnDisabled { get; set; }

    public bool IsDisabled { get { lock (_gate) return _disabled; } }

    private readonly SemaphoreSlim _signal = new(0);
    /// <summary>
    /// Concurrent because CachedImage, NearestCachedImage and Request read it from caller threads
    /// while the worker writes; _cacheOrder is touched only inside StoreInCache on the worker.
    /// </summary>
    private readonly ConcurrentDictionary<int, Bitmap> _cache = new();
    private readonly Queue<int> _cacheOrder = new();

    /// <summary>成功解码或命中缓存时回调：(桶号, 位图)。</summary>
    public Action<int, Bitmap?>? OnThumbnail { get; set; }

    /// <summary>
    /// 刷新预签名 URL。返回 (url, cookie) 或 null；缓存的图不受影响。
    /// </summary>
    public Func<(string Url, string Cookie)?>? RefreshUrl { get; set; }

    public SeekThumbnailProvider(Config config, Func<ISeekThumbnailSession>? sessionFactory = null,
                            Action<Action>? dispatch = null, Func<DateTime>? now = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        _config = config;
        _sessionFactory = sessionFactory ?? (() => new FFCoreThumbnailSession());
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _now = now ?? (() => DateTime.UtcNow);
    }

    // ---------------- 读线程 ----------------

    /// <summary>同步取缓存图：命中则返回，未命中返回 null。</summary>
    public Bitmap? CachedImage(double seconds)
    {
        // When BucketIndex yields no bucket there is nothing to look up, so null is returned.
        if (SeekThumbnailGeometry.BucketIndex(seconds, _config.Duration) is not { } bucket) return null;
        return _cache.GetValueOrDefault(bucket);
    }

    /// <summary>
    /// 精确桶没中时的兜底：在 maxDistance 个桶内找最近的缓存图，先后再前。
    /// </summary>
    public Bitmap? NearestCachedImage(double seconds, int maxDistance = NearestCacheDistance)
    {
        if (SeekThumbnailGeometry.BucketIndex(seconds, _config.Duration) is not { } bucket) return null;
        if (_cache.TryGetValue(bucket, out var exact)) return exact;
        // Checks outward in pairs, plus before minus: for bucket 10 the order is 11, 9, 12, 8 and
        // so on, up to 18 and 2 with the default distance.
        for (var d = 1; d <= maxDistance; d++)
        {
            if (_cache.TryGetValue(bucket + d, out var back)) return back;
            if (_cache.TryGetValue(bucket - d, out var forward)) return forward;
        }
        return null;
    }

    /// <summary>同步发起请求：合并为"最新意图"。正在解码别的桶且已超过 0.3s 的会话会被即时 abort。</summary>
    public void Request(double seconds)
    {
        if (SeekThumbnailGeometry.BucketIndex(seconds, _config.Duration) is not { } bucket) return;
        // A hit calls OnThumbnail directly on the caller's thread, unlike worker results, which
        // are dispatched.
        if (_cache.TryGetValue(bucket, out var hit)) { OnThumbnail?.Invoke(bucket, hit); return; }
        ISeekThumbnailSession? staleSession = null;
        bool wasPending;
        lock (_gate)
        {
            if (_closed || _disabled) return;
            // 冷却期内直接挡掉；到期后清除冷却并补回一次刷新机会。
            if (_retryAtUtc is { } retryAt)
            {
                // While the cooldown is running the request is dropped without recording it; the
                // first request after expiry clears the cooldown and re-arms one URL refresh.
                if (_now() < retryAt) return;
                _retryAtUtc = null;
                _refreshRearmed = true;
            }
            // If bucket 5 has been decoding for 0.5 s, a request for bucket 7 aborts it, while a
            // request for bucket 5 or any request within 0.3 s leaves it running.
            if (_decodingBucket is { } inFlight && inFlight != bucket
                && _decodingSince is { } since
                && (_now() - since).TotalSeconds > 0.3)
            {
                staleSession = _session;
            }
            _latestBucket = bucket;
            wasPending = _signalPending;
            _signalPending = true;
            // 首条意图时启动后台解码线程。
            _worker ??= Task.Factory.StartNew(WorkerLoop, CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        // Abort is called after the lock is released, on the session reference captured under it.
        staleSession?.AbortInFlight();
        // Skipping the release when a signal is already pending stops repeated hovers from piling
        // up semaphore counts.
        if (!wasPending) _signal.Release();
    }

    /// <summary>卸载：停 worker、清空缓存。不等 worker 退出。</summary>
    public void TearDown()
    {
        Task? worker;
        lock (_gate)
        {
            // Repeated calls return here, so Dispose after TearDown does nothing.
            if (_closed) return;
            _closed = true;
            _latestBucket = null;
            worker = _worker;
        }
        // Wakes the worker so it sees _closed, leaves its loop and cleans up on its own thread.
        _signal.Release();
        // 有 worker 时由 worker 自己在退出前清缓存。
        if (worker is null) _cache.Clear();
    }

    public void Dispose() => TearDown();

    // ---------------- worker 线程 ----------------

    private void WorkerLoop()
    {
        Thread.CurrentThread.Priority = ThreadPriority.Lowest;
        while (true)
        {
            _signal.Wait();
            lock (_gate)
            {
                // Cleared before draining, so a Request that arrives during a decode releases the
                // semaphore again and the next Wait does not block.
                _signalPending = false;
                if (_closed) break;
            }
            while (true)
            {
                int bucket;
                lock (_gate)
                {
                    if (_closed || _disabled) break;     // 冷却中或已停用：别起新解码
                    if (_latestBucket is not { } b) break;
                    bucket = b;
                    _latestBucket = null;   // 取走意图；解码期间新请求会重置它
                }
                Decode(bucket);
            }
        }
        // Runs on the worker because the session is used only there; TearDown clears the cache
        // itself only when no worker was ever started.
        CloseSession();
        _cache.Clear();
    }

    private void Decode(int bucket)
    {
        // The bucket may have been cached after Request checked, so the cached bitmap is published
        // without decoding.
        if (_cache.TryGetValue(bucket, out var cached)) { Publish(bucket, cached); return; }
        // Marks the in-flight bucket for Request's stale check; the finally block clears it even
        // if DecodeCore throws.
        lock (_gate) { _decodingBucket = bucket; _decodingSince = _now(); }
        try { DecodeCore(bucket); }
        finally { lock (_gate) { _decodingBucket = null; _decodingSince = null; } }
    }

    private void DecodeCore(int bucket)
    {
        bool rearm;
        // The re-arm flag is consumed once, so each cooldown expiry allows exactly one more
        // refresh attempt.
        lock (_gate) { rearm = _refreshRearmed; _refreshRearmed = false; }
        if (rearm) _didTryRefresh = false;
        if (!OpenIfNeeded()) return;

        var sw = Stopwatch.StartNew();
        var result = AttemptDecode(bucket);
        FFCoreVideoPlayerEngine.PlayerDiag($"thumb decode bucket={bucket} → {OutcomeLabel(result)} {sw.ElapsedMilliseconds}ms");
        if (result is DecodeOutcome.Success or DecodeOutcome.EofSkip) return;
        if (result == DecodeOutcome.BadFrame) { RegisterFailure(); return; }

        // SEEK / READ 失败：刷新 URL + 关闭旧会话 + 重开 + 重试。每条 URL 仅一次。
        if (_didTryRefresh) { CloseSession(); RegisterFailure(); return; }
        // A null result or an empty URL ends the attempt as a failure.
        if (RefreshUrl?.Invoke() is not { Url.Length: > 0 } refreshed) { CloseSession(); RegisterFailure(); return; }
        _didTryRefresh = true;
        _refreshedCookie = refreshed.Cookie;
        CloseSession();
        // This opens with the cookie stored just above, since OpenSession prefers
        // _refreshedCookie.
        var session = OpenSession(refreshed.Url);
        if (session is null) { RegisterFailure(); return; }
        _session = session;
        var second = AttemptDecode(bucket);
        // A second Success or EofSkip needs no further action; any other result discards the new
        // session as well.
        if (second is DecodeOutcome.Failure or DecodeOutcome.BadFrame)
        {
            CloseSession();
            RegisterFailure();
        }
    }

    private static string OutcomeLabel(DecodeOutcome o) => o switch
    {
        DecodeOutcome.Success => "ok",
        DecodeOutcome.EofSkip => "eof",
        DecodeOutcome.BadFrame => "badFrame",
        _ => "fail"
    };

    private DecodeOutcome AttemptDecode(int bucket)
    {
        var session = _session;
        if (session is null) return DecodeOutcome.Failure;
        var t = SeekThumbnailGeometry.BucketTime(bucket, _config.Duration);
        var swSeek = Stopwatch.StartNew();
        var seekRc = session.SeekThumb(t);
        if (swSeek.ElapsedMilliseconds > 1000 || seekRc != 0)
            FFCoreVideoPlayerEngine.PlayerDiag($"thumb seek bucket={bucket} rc={seekRc} {swSeek.ElapsedMilliseconds}ms");
        if (seekRc != 0) return DecodeOutcome.Failure;
        for (var attempt = 0; attempt < MaxFrameAttempts; attempt++)
        {
            var status = session.TryReadNextVideoFrame(out var frame);
            // Ok with a null frame falls through to the sleep and another read.
            if (status == VideoReadStatus.Ok && frame is not null)
            {
                var image = MakeThumbnail(frame);
                if (image is null)
                {
                    FFCoreVideoPlayerEngine.PlayerDiag($"thumb badFrame bucket={bucket}");
                    return DecodeOutcome.BadFrame;
                }
                bool healthOn;
                // Success resets the failure count, the cooldown ladder and health; healthOn is
                // true only when health flips from unhealthy, so the callback fires once per
                // recovery.
                lock (_gate) { _failCount = 0; healthOn = !_healthy; _healthy = true; _cooldownsUsed = 0; }
                _didTryRefresh = false;   // 成功即解除刷新限制
                StoreInCache(bucket, image);
                Publish(bucket, image);
                if (healthOn) NotifyHealth(true);
                return DecodeOutcome.Success;
            }
            if (status == VideoReadStatus.Eof)
            {
                // Reaching the end close to the real end is expected for late buckets and is
                // neither published nor counted.
                if (t >= _config.Duration - EofTailGraceSeconds) return DecodeOutcome.EofSkip;   // 末尾附近：正常
                FFCoreVideoPlayerEngine.PlayerDiag($"thumb 中段EOF bucket={bucket} target={t:F1}s/{_config.Duration:F1}s（链路已死，按失败处理）");
                return DecodeOutcome.Failure;   // 中段 EOF = 链路已死，走刷新路径
            }
            if (status == VideoReadStatus.Error) { FFCoreVideoPlayerEngine.PlayerDiag($"thumb FF_ERR bucket={bucket}"); return DecodeOutcome.Failure; }
            // Any other status waits 10 ms and reads again, up to MaxFrameAttempts times.
            Thread.Sleep(10);
        }
        return DecodeOutcome.Failure;   // 撞限：同失败路径
    }

    /// <summary>
    /// Reuses the open session; otherwise it opens from the configured URL and, if that fails and
    /// no refresh has been used, refreshes the URL once and retries.
    /// </summary>
    private bool OpenIfNeeded()
    {
        if (_session is not null) return true;
        var session = OpenSession(_config.Url);
        if (session is not null) { _session = session; return true; }
        // URL 可能已过期：刷新后再开一次。
        if (!_didTryRefresh && RefreshUrl?.Invoke() is { Url.Length: > 0 } fresh)
        {
            _didTryRefresh = true;
            _refreshedCookie = fresh.Cookie;
            var retry = OpenSession(fresh.Url);
            if (retry is not null) { _session = retry; return true; }
        }
        // Counts one failure whether the first open failed alone or the refreshed open failed too.
        RegisterFailure();
        return false;
    }

    private ISeekThumbnailSession? OpenSession(string url)
    {
        var session = _sessionFactory();
        var rc = session.Open(url, _config.UserAgent, _refreshedCookie ?? _config.Cookie, _config.Referer,
                              _config.IsIso, _config.PlaybackCachePath);
        // An open counts only with return code 0 and a video stream; otherwise the session is
        // disposed here.
        var ok = rc == 0 && session.HasVideo;
        // 诊断只记主机，绝不写签名 URL（含 token）。
        var host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "-";
        FFCoreVideoPlayerEngine.PlayerDiag($"thumb open rc={rc} hasVideo={ok} host={host} err={(rc == 0 ? "-" : (session.LastError() ?? "-"))}");
        if (!ok) { session.Dispose(); return null; }
        session.SetRawOutput(true, TargetPixelWidth, TargetPixelWidth);
        return session;
    }

    /// <summary>
    /// Every third failure uses the next rung of the ladder: cooldowns of 3, 6, 10 and then 15 s,
    /// and the third failure after all four rungs disables the provider. A success resets the
    /// ladder to its start.
    /// </summary>
    private void RegisterFailure()
    {
        var killed = false;
        var exhausted = false;
        double stopSeconds = 0;
        lock (_gate)
        {
            _failCount++;
            FFCoreVideoPlayerEngine.PlayerDiag($"thumb failure #{_failCount}");
            if (_failCount < FailureLimit) return;
            _failCount = 0;
            // Drops the pending intent so the worker's drain loop does not start a new decode
            // right after the session is closed.
            _latestBucket = null;
            _healthy = false;
            // 冷却梯：停这一轮并记下重开时刻；梯走完再彻底停用。
            if (_cooldownsUsed < CooldownLadderSeconds.Length)
            {
                var stop = CooldownLadderSeconds[_cooldownsUsed++];
                _retryAtUtc = _now().AddSeconds(stop);
                killed = true;
                stopSeconds = stop;
            }
            else
            {
                _disabled = true;
                exhausted = true;
            }
        }
        // The session is closed outside the lock, after the state change is decided.
        CloseSession();
        FFCoreVideoPlayerEngine.PlayerDiag(killed
            ? $"thumb 会话判死，冷却 {stopSeconds:F0}s 后由下次悬停重开（CDN 让位期）"
            : "thumb 冷却梯已耗尽，本场停用悬停缩略图");
        if (killed) { NotifyHealth(false); return; }
        if (!exhausted) return;
        // Disabling raises OnHealthChanged(false) and then OnDisabled on the UI thread, but only
        // if the provider has not been torn down by then.
        _dispatch(() =>
        {
            bool open;
            lock (_gate) open = !_closed;
            if (!open) return;
            OnHealthChanged?.Invoke(false);
            OnDisabled?.Invoke();
        });
    }

    private void NotifyHealth(bool healthy)
        => _dispatch(() => { bool open; lock (_gate) open = !_closed; if (open) OnHealthChanged?.Invoke(healthy); });

    private void CloseSession() { _session?.Dispose(); _session = null; }

    /// <summary>
    /// _closed is checked when the posted action runs, so thumbnails decoded before TearDown are
    /// not delivered after it.
    /// </summary>
    private void Publish(int bucket, Bitmap image)
        => _dispatch(() => { bool open; lock (_gate) open = !_closed; if (open) OnThumbnail?.Invoke(bucket, image); });

    private void StoreInCache(int bucket, Bitmap image)
    {
        // A bucket that is already cached is not queued again, so each bucket appears at most once
        // in _cacheOrder.
        if (!_cache.TryAdd(bucket, image)) return;
        _cacheOrder.Enqueue(bucket);
        while (_cacheOrder.Count > CacheCapacity)
            _cache.TryRemove(_cacheOrder.Dequeue(), out _);   // 淘汰时不 Dispose：位图可能仍在显示
    }

    /// <summary>BGRA 帧 → WriteableBitmap；失败返回 null。</summary>
    private static WriteableBitmap? MakeThumbnail(VideoFrameData frame)
    {
        // A frame with no width or height gives null, which AttemptDecode reports as BadFrame.
        if (frame.Width <= 0 || frame.Height <= 0) return null;
        try
        {
            // The bitmap matches the frame size at 96 DPI in premultiplied BGRA, and the converter
            // writes rows using the locked buffer's stride.
            var bitmap = new WriteableBitmap(new Avalonia.PixelSize(frame.Width, frame.Height),
                               new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            using (var locked = bitmap.Lock())
                RawFrameConverter.WriteFrameInto(frame, locked.Address, locked.RowBytes);
            return bitmap;
        }
        catch (Exception) { return null; }
    }
}
