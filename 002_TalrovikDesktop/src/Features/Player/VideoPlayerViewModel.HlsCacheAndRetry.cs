/*
 * Runs the player's network side: it serves a VOD HLS stream through a local segment-cache proxy,
 * polls which parts of the media are cached for the progress bar, loads and swaps engines, answers
 * engine requests for a fresh link, and recovers from failures. A load goes through LoadInto,
 * which calls SwitchEngine to bind callbacks and, for FFmpeg engines, to install RequestFreshUrl.
 * _loadGeneration is the shared guard: polls, link refreshes and auto-retries capture a generation
 * and do nothing once it no longer matches. Origin failures go from HandleOriginFailure into
 * RefreshOriginAndRetry with backoff, and HLS failures go into RunHlsRefreshAsync. Once those
 * paths are spent, StartFailedAutoRetry calls RetryPlaybackAfterFailure after a delay.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Zalbelor.Net;
using Zalbelor.Net.Video;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 视频播放器视图模型：HLS 分片缓存、已缓存区间轮询、引擎装载与换链、失败处置与自动重试。
/// </summary>
public sealed partial class VideoPlayerViewModel : ObservableObject, IDisposable, IPlaybackProgressFlushable
{
    /// <summary>
    /// Returns the proxy URI of a cached session, or null whenever caching does not apply, so the
    /// caller can still play the master directly. The path is master text, then the chosen
    /// variant's media playlist, then the parsed VOD playlist, then the cache directory and budget,
    /// then the proxy session.
    /// </summary>
    private async Task<Uri?> TryServeCachedHlsAsync(string masterText, Uri masterUri,
                                                    IReadOnlyDictionary<string, string> headers, int bitrate,
                                                    CancellationToken ct)
    {
        // Caching needs a cache, a non-empty cache key, and no per-media disable flag. If any of
        // these is missing, the method returns null before any download.
        if (_streamCache == null || string.IsNullOrEmpty(_cacheKey) || _hlsCacheDisabledForMedia) return null;

        // This starts as the requested bitrate and is replaced by the selected variant's
        // bandwidth. For example, a request of 3000000 where the selector picks 2500000 gives a
        // cache directory keyed by 2500000, which matches the segments actually stored.
        var chosenBitrate = bitrate;            // 本会话实际缓存的档位码率
        Uri mediaUri;
        string mediaText;
        if (HlsMediaPlaylist.LooksLikeMaster(masterText))
        {
            // This path rewrites a single media playlist, so a master that points to separate
            // audio or subtitle playlists bails out to direct master playback.
            if (HlsMediaPlaylist.HasSeparateRenditionUris(masterText))
            {
                FFCoreVideoPlayerEngine.PlayerDiag("HLS 分片缓存不适用：master 含独立音轨/字幕 rendition → 直连 master 路");
                return null;
            }
            // The variant is selected from the sanitized text, not the raw master, so the chosen
            // media URI comes from the cleaned playlist.
            var sanitized = HlsMasterSanitizer.Sanitize(masterText, masterUri);
            var pick = HlsVariantSelector.SelectVariant(sanitized.Text, bitrate);
            chosenBitrate = pick.SelectedBandwidth;
            // The pattern binds mu and returns null when no media playlist URI can be resolved. mu
            // stays in scope for the following lines.
            if (HlsMediaPlaylist.FirstMediaPlaylistUri(pick.Text, masterUri) is var mu && mu == null) return null;
            mediaUri = mu;
            // The media playlist is fetched with the same headers as the master and decoded as
            // UTF-8 before parsing.
            var mediaData = await _downloader.DownloadAsync(mu, headers, ct).ConfigureAwait(false);
            mediaText = System.Text.Encoding.UTF8.GetString(mediaData);
        }
        else
        {
            mediaUri = masterUri;             // 已经是 media playlist
            mediaText = masterText;
        }

        var playlist = HlsMediaPlaylist.TryParse(mediaText, mediaUri);
        // Only a parseable VOD playlist, whose segment list is fixed, is cached. Live or
        // unparseable playlists return null.
        if (playlist == null || !playlist.IsVod) return null;

        var dir = _streamCache.HlsSegmentDirFor(_cacheKey, chosenBitrate);
        // The `is not { } budget` pattern binds a non-null budget. A missing directory or a null
        // budget both skip caching.
        if (dir == null || _streamCache.SessionBudget(dir) is not { } budget) return null;

        var session = new HlsSegmentCacheSession(dir, playlist, headers, _downloader, budget, _delay,
            FFCoreVideoPlayerEngine.PlayerDiag);

        // Each segment URI is rewritten to its index plus ".ts", so the segment with index 5 is
        // requested from the proxy as 5.ts. The session that holds the real segment list is passed
        // along with the rewritten playlist.
        var servedUri = await _hlsProxy.ServeSessionAsync(playlist.RewriteSegmentUris(i => $"{i}.ts"), session, ct).ConfigureAwait(false);
        // Nothing else owns the new session yet, so it is disposed here when the proxy declines
        // it.
        if (servedUri == null) { session.Dispose(); return null; }

        _streamCache.Touch(dir);
        _streamCache.Activate(dir);

        // Interlocked.Exchange publishes the new session and takes the old one in a single step.
        // The replaced session is then disposed and its directory is marked inactive in the cache.
        var previousSession = Interlocked.Exchange(ref _hlsCacheSession, session);
        if (previousSession != null)
        {
            previousSession.Dispose();
            _streamCache.Deactivate(previousSession.CacheDir);
        }

        // Prefetch starts only after the session has been published and its directory activated.
        session.StartPrefetch();
        FFCoreVideoPlayerEngine.PlayerDiag(
            $"HLS 分片缓存会话就绪：{playlist.Segments.Count} 段/{(int)playlist.TotalDurationSec}s " +
            $"档位={chosenBitrate} 预算={budget >> 20}MB（暂停也持续预取）");
        return servedUri;
    }

    /// <summary>停当前 HLS 分片缓存会话（切文件/退出时）。</summary>
    private void DisposeHlsCacheSession()
    {
        // Swapping in null means that only the caller who gets the session back disposes and
        // deactivates it.
        var session = Interlocked.Exchange(ref _hlsCacheSession, null);
        if (session != null)
        {
            session.Dispose();
            _streamCache?.Deactivate(session.CacheDir);
            // After deactivation, the cache is asked to run its housekeeping soon, because the
            // directory is no longer in use.
            _streamCache?.RunSoon();
        }
    }

    private void StopCachedRangesPolling()
    {
        // Clearing the field is what lets StartCachedRangesPollingIfAvailable start a new poll
        // later.
        _cachedRangesCts?.Cancel();
        _cachedRangesCts = null;
        // The property is reassigned only when it holds ranges, so an already empty list is left
        // untouched.
        if (CachedRanges.Count > 0) CachedRanges = Array.Empty<CachedRange>();
    }

    private void StartCachedRangesPollingIfAvailable(int generation)
    {
        // A non-null _cachedRangesCts means a poll is running. StopCachedRangesPolling must clear
        // it before a poll for another generation can start.
        if (_cachedRangesCts != null) return;   // 已在轮询

        // Polling starts only if there is something to measure: an HLS cache session, an MCIO
        // cache map, or an origin FFmpeg engine.
        if (_hlsCacheSession == null && CurrentMcioMapPath() == null
            && _currentKind != PlaybackKind.OriginFFmpeg) return;

        var cts = new CancellationTokenSource();
        _cachedRangesCts = cts;
        // The poll runs without being awaited and ends when this token is cancelled.
        _ = RunCachedRangesPollAsync(generation, cts.Token);
    }

        private string? CurrentMcioMapPath()
        {
            // Only origin FFmpeg playback reports a cache map path. Any other kind, or the lack of
            // an engine, gives null.
            if (_currentKind != PlaybackKind.OriginFFmpeg) return null;
            return _currentEngine?.CurrentCacheMapPath;
        }

        /// <summary>
        /// 轮询循环：每隔 <c>CachedRangesPollInterval</c> 计算一次已缓存区间并推送 UI。
        /// </summary>
        private async Task RunCachedRangesPollAsync(int generation, CancellationToken ct)
        {
            // The delay comes before the first computation, so the first update arrives one
            // interval after the poll starts. Cancellation during the delay ends the loop.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await _delay(CachedRangesPollInterval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }

                // Ranges are computed wherever the delay resumed, and only the assignment is sent
                // to the dispatcher.
                var ranges = ComputeCachedRanges();
                _dispatch(() =>
                {
                    // Between computing and dispatching, the poll may have been stopped or another
                    // media loaded. Both are checked again on the dispatcher so stale ranges are
                    // not shown.
                    if (generation != _loadGeneration || ct.IsCancellationRequested) return;
                    // The property is assigned only when the ranges changed, which avoids needless
                    // change notifications every interval.
                    if (!RangesEqual(CachedRanges, ranges)) CachedRanges = ranges;
                });
            }
        }

        /// <summary>
        /// 当前播放会话的已缓存归一化区间。优先级：HLS 分片会话 > MCIO 按需引擎(cache map) > 原文件引擎的前瞻缓冲窗。
        /// 读取失败一律视为无已缓存区间，不影响当前播放，下一轮复查恢复。
        /// </summary>
        private IReadOnlyList<CachedRange> ComputeCachedRanges()
        {
            try
            {
                // An HLS session counts only while the current kind is Hls. A session that lingers
                // during origin playback is ignored.
                if (_hlsCacheSession is { } hls && _currentKind == PlaybackKind.Hls)
                    return hls.CachedRanges();
                if (CurrentMcioMapPath() is { } mapPath)
                    return McioCacheMapReader.TryReadNormalizedRanges(mapPath) ?? (IReadOnlyList<CachedRange>)Array.Empty<CachedRange>();
                if (_currentKind == PlaybackKind.OriginFFmpeg && _currentEngine is { } origin)
                    return ReadaheadWindow(CurrentTime, origin.BufferedAheadSeconds, Duration);
            }
            catch (Exception)
            {
            }
            return Array.Empty<CachedRange>();
        }

    /// <summary>把「当前位置 + 已缓冲前瞻秒数」换算为归一化区间。</summary>
    internal static IReadOnlyList<CachedRange> ReadaheadWindow(double positionSec, double aheadSec, double durationSec)
    {
        // The negated comparisons also reject NaN durations and lookahead values, because any
        // comparison with NaN is false.
        if (!(durationSec > 0d) || !(aheadSec > 0d) || double.IsNaN(positionSec))
            return Array.Empty<CachedRange>();
        // Both ends are fractions of the duration, clamped to 0..1. For example, position 30 s,
        // lookahead 15 s and duration 600 s give start 0.05 and end 0.075.
        var start = Math.Clamp(positionSec / durationSec, 0d, 1d);
        var end = Math.Clamp((positionSec + aheadSec) / durationSec, 0d, 1d);
        // Near-empty windows are dropped. At the very end, for example, both ends clamp to 1 and
        // the width is 0.
        if (end - start < 0.0001) return Array.Empty<CachedRange>();
        return [new CachedRange(start, end)];
    }

    private static bool RangesEqual(IReadOnlyList<CachedRange> a, IReadOnlyList<CachedRange> b)
    {
        // The lists are compared element by element in order, using CachedRange's != operator.
        // Lists of different length are never equal.
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// The order matters. SwitchEngine binds callbacks with this generation before Load, and rate,
    /// volume and equalizer are applied after Load but before Play.
    /// </summary>
    private void LoadInto(IVideoPlayerEngine engine, PlaybackKind kind, Uri url, double startAt, int generation)
    {
        _hasEnteredPreview = true;
        StopAutoNext();
        _awaitingRefreshReopen = false;
        _currentKind = kind;
        var isShareSession = _isShareMode;
        var isDiscSession = _isDiscMode;
        // The fresh-link counter that RequestFreshUrl limits is reset for each new origin session.
        if (kind == PlaybackKind.OriginFFmpeg)
            Interlocked.Exchange(ref _originFreshUrlRequestsInSession, 0);
        // Only origin FFmpeg playback gets the cache key. Every other kind loads with a null key.
        engine.CacheKey = kind == PlaybackKind.OriginFFmpeg ? _cacheKey : null;
        SwitchEngine(engine, kind, generation, isShareSession, isDiscSession);
        ResetNetworkSpeedSampling();
        TranscodeWaiting = false;
        TranscodeFailed = false;
        OriginFallbackNote = null;
        // A start position above 0.5 s is remembered as a pending seek together with the time it
        // was set. FailureResumePosition prefers it until it is cleared.
        _pendingSeekTarget = startAt > 0.5 ? (startAt, NowSeconds()) : null;
        _outroTriggered = false;
        ResetSeekThumbnail(kind);
        _audioTrackRestoreGeneration = -1;
        var headers = PlaybackHeaders();
        engine.Load(url, headers, startAt);
        engine.Rate = Rate;
        // Volume is scaled by the audio gain and floored at 0.
        engine.Volume = Math.Max(0f, Volume * AudioGain);
        // The equalizer is enabled when custom gains exist or the preset is not the default value.
        engine.SetEqualizer(EqCustomGains != null || EqPreset != default, 0f, EqEffectiveGains);
        engine.Play();
        StartReportTimer();
        ApplyCurrentSubtitle(generation);
    }

    /// <summary>
    /// This clears the current engine without loading another. Cue callbacks are detached, subtitle
    /// state is cleared, and the view token is bumped so the view drops the old surface.
    /// </summary>
    private void StopCurrentEngineForDefinitionSwitch()
    {
        var engine = _currentEngine;
        if (engine == null) return;
        engine.TearDown();
        engine.OnEmbeddedTextCues = null;
        _currentEngine = null;
        _currentKind = null;
        BufferProgress = null;
        CurrentCues = Array.Empty<SubtitleCue>();
        StopExternalSubtitleRenderers();
        VideoViewToken++;
        // IsFFmpegEngineActive is derived from the current engine, so it is raised by name once
        // the engine is gone.
        OnPropertyChanged("IsFFmpegEngineActive");
        RefreshHardwareDecodeAvailability();
    }

    /// <summary>
    /// The same engine instance is reused without TearDown, but its callbacks are rebound to the
    /// new generation. The view token changes only when the instance changes.
    /// </summary>
    private void SwitchEngine(IVideoPlayerEngine engine, PlaybackKind kind, int generation, bool isShareSession, bool isDiscSession)
    {
        var sameEngine = ReferenceEquals(_currentEngine, engine);
        if (!sameEngine) _currentEngine?.TearDown();
        BindCallbacks(engine, generation);
        if (engine.IsFFmpeg)
            engine.OnRequestFreshUrl = reason => RequestFreshUrl(kind, generation, reason, isShareSession, isDiscSession);
        _currentEngine = engine;
        RefreshHardwareDecodeAvailability();
        ApplyAspectMode();
        ApplyColorEQ();
        ApplyAudioDelay();
        if (!sameEngine) VideoViewToken++;
    }

    /// <summary>引擎同步换链回调：按会话形态重新取址，失败或形态不符时返回 null。</summary>
    private string? RequestFreshUrl(PlaybackKind sessionKind, int sessionGeneration, string reason, bool isShareSession, bool isDiscSession)
    {
        // Requests from a superseded load are refused, so an old engine cannot replace the current
        // session's link.
        if (sessionGeneration != _loadGeneration)
        {
            FFCoreVideoPlayerEngine.PlayerDiag($"换链请求来自已作废的会话（代际 {sessionGeneration} ≠ {_loadGeneration}）→ 拒绝");
            return null;
        }
        if (sessionKind == PlaybackKind.OriginFFmpeg)
        {
            // Share and disc sessions allow 2 in-session link swaps, and others allow 1. In a
            // normal session the first request (count 1) passes, and the second (count 2 > 1)
            // returns null to hand over to backoff retry.
            var limit = isShareSession || isDiscSession ? 2 : 1;
            var count = Interlocked.Increment(ref _originFreshUrlRequestsInSession);
            if (count > limit)
            {
                FFCoreVideoPlayerEngine.PlayerDiag($"原文件会话已同步换链 {count - 1} 次，继续失败（{reason}）→ 交给托管退避重试，避免连续 403");
                return null;
            }
        }
        try
        {
            if (_isShareMode)
            {
                var sharePickCode = _sharePickCode;
                var shareId = _shareId;
                // An empty pick code means there is nothing to refetch.
                if (sharePickCode.Length == 0) return null;
                // For shared HLS, fresh play info is fetched and the master is trimmed and served
                // locally. If that serving step throws, the raw video URL is returned instead.
                if (sessionKind == PlaybackKind.Hls)
                {
                    var shareInfo = _playService.PlayInfoAsync(sharePickCode, false, shareId, default).ConfigureAwait(false).GetAwaiter().GetResult();
                    var shareVideoUrl = shareInfo.VideoUrl;
                    if (shareVideoUrl == null) return null;
                    _currentInfo = shareInfo;
                    try
                    {
                        var served = TrimAndServeHlsAsync(shareVideoUrl, PlaybackHeaders(), _lastHlsBitrate, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
                        return GuardLinkShape(sessionKind, served.AbsoluteUri);
                    }
                    catch (Exception)
                    {
                        return GuardLinkShape(sessionKind, shareVideoUrl.AbsoluteUri);
                    }
                }
                // For shared origin playback, new CDN cookies are stored and pushed to the FFmpeg
                // engine through the Cookie header that PlaybackHeaders builds.
                var (shareUrl, shareCookies) = _familyShareService.DownloadUrlAsync(sharePickCode, shareId, default).ConfigureAwait(false).GetAwaiter().GetResult();
                _shareCdnCookies = new Dictionary<string, string>(shareCookies, StringComparer.Ordinal);
                _ffmpegEngine.UpdateStreamCookie(PlaybackHeaders().GetValueOrDefault("Cookie", ""));
                return GuardLinkShape(sessionKind, shareUrl.AbsoluteUri);
            }

            var pickCode = _currentPickCode;
            if (pickCode.Length == 0) return null;
            // Disc origin sessions prefer OriginFileUrl and fall back to DownloadUrl, and they
            // refresh the disc CDN cookies the same way.
            if (_isDiscMode && sessionKind == PlaybackKind.OriginFFmpeg)
            {
                var discInfo = _playService.PlayInfoAsync(pickCode, false, "0", default).ConfigureAwait(false).GetAwaiter().GetResult();
                var discUrl = discInfo.OriginFileUrl ?? discInfo.DownloadUrl;
                if (discUrl == null) return null;
                _discCdnCookies = new Dictionary<string, string>(discInfo.CdnCookies, StringComparer.Ordinal);
                _ffmpegEngine.UpdateStreamCookie(PlaybackHeaders().GetValueOrDefault("Cookie", ""));
                return GuardLinkShape(sessionKind, discUrl.AbsoluteUri);
            }

            // A normal session fetches play info once, then either reserves HLS or returns the
            // origin link.
            var info = _playService.PlayInfoAsync(pickCode, false, "0", default).ConfigureAwait(false).GetAwaiter().GetResult();
            if (sessionKind == PlaybackKind.Hls)
            {
                var videoUrl = info.VideoUrl;
                if (videoUrl == null) return null;
                _currentInfo = info;
                try
                {
                    var served = TrimAndServeHlsAsync(videoUrl, PlaybackHeaders(), _lastHlsBitrate, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
                    return GuardLinkShape(sessionKind, served.AbsoluteUri);
                }
                catch (Exception)
                {
                    return GuardLinkShape(sessionKind, videoUrl.AbsoluteUri);
                }
            }
            var originUrl = info.OriginFileUrl ?? info.DownloadUrl;
            if (originUrl == null) return null;
            _currentInfo = info;
            _ffmpegEngine.UpdateStreamCookie(PlaybackHeaders().GetValueOrDefault("Cookie", ""));
            return GuardLinkShape(sessionKind, originUrl.AbsoluteUri);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A link whose shape does not match the session kind is refused, so an HLS session never gets
    /// an origin link and the reverse. Only the part before '?' is logged.
    /// </summary>
    private static string? GuardLinkShape(PlaybackKind sessionKind, string url)
    {
        if (PlaybackLinkShape.Matches(sessionKind, url)) return url;
        FFCoreVideoPlayerEngine.PlayerDiag($"换链形态不符（会话={sessionKind}，链={url.Split('?')[0]}）→ 拒绝换链");
        return null;
    }

    /// <summary>HLS 失败后重新取址：网络类失败按退避表重试，取到新链则重载 master，否则落终态并转入定期自动重试。</summary>
    private async Task RunHlsRefreshAsync(string failureMessage, double resumeAt, int generation, CancellationToken ct)
    {
        VideoPlayInfo? info = null;
        Exception? fetchError = null;
        var attempt = 0;
        // Each pass clears the previous result before fetching, so info and fetchError always
        // describe the latest attempt.
        while (true)
        {
            info = null;
            fetchError = null;
            try
            {
                info = await CurrentPlayInfoAsync(false, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                fetchError = ex;
            }
            // Retries continue only after a network-classified fetch error that was not a
            // cancellation and while backoff entries remain. A table of 3 entries allows up to 4
            // fetches.
            if (fetchError == null || IsCancellation(fetchError) || attempt >= HlsRefreshRetryBackoffs.Length
                || PlaybackFailureClassifier.Classify(Localized(fetchError)) != PlaybackFailureKind.Network)
                break;
            var backoff = HlsRefreshRetryBackoffs[attempt];
            FFCoreVideoPlayerEngine.PlayerDiag($"HLS 刷新取址网络失败（第 {attempt + 1}/{HlsRefreshRetryBackoffs.Length + 1} 次：{Localized(fetchError)}）→ {(int)backoff.TotalSeconds}s 后重试");
            try
            {
                // If the wait is cancelled or fails, the method returns without reporting
                // anything.
                await _delay(backoff, ct).ConfigureAwait(false);
            }
            catch (Exception) { return; }
            if (Stale(generation, ct)) return;
            attempt++;
        }

        // The outcome is applied on the dispatcher, and the generation is checked again there.
        _dispatch(() =>
        {
            if (Stale(generation, ct)) return;
            var videoUrl = info?.VideoUrl;
            if (videoUrl == null)
            {
                var reason = fetchError != null && !IsCancellation(fetchError) ? Localized(fetchError) : failureMessage;
                FFCoreVideoPlayerEngine.PlayerDiag("HLS 刷新取址失败落终态（" + reason + "）→ 转入定期自动重试");
                // ErrorMessage is set only when there was no fetch error or the fetch was
                // cancelled. A real fetch error leaves ErrorMessage null and the reason lives in
                // the Failed state.
                ErrorMessage = fetchError == null || IsCancellation(fetchError)
                    ? ExplainFailure(reason) ?? PlaybackFailureText.RetryLater
                    : null;
                _awaitingRefreshReopen = false;
                EngineState = new EngineState.Failed(reason);
                StartFailedAutoRetry(generation);
                return;
            }
            FFCoreVideoPlayerEngine.PlayerDiag($"HLS 刷新取址成功 → 重载新 master（续播 {(int)resumeAt}s）");
            _currentInfo = info;
            // On success, the new master is loaded at the resume position under the same
            // generation.
            LoadHls(videoUrl, resumeAt, generation);
        });
    }

        /// <summary>
        /// Returns true when a link-refresh retry has been scheduled, telling the caller to
        /// suppress the raw failure message. Returns false once the failure is terminal.
        /// </summary>
        private bool HandleOriginFailure(string message, int generation)
        {
            var resumeAt = FailureResumePosition();
            _lastKnownTime = resumeAt;
            var coreSaw403 = _currentEngine?.RecentNetwork403 ?? false;
            // A 403 is assumed if either the message classifies as Forbidden or the engine saw a
            // 403 during this round.
            var was403 = Is403(message) || coreSaw403;
            if (coreSaw403 && !Is403(message))
                FFCoreVideoPlayerEngine.PlayerDiag($"失败信息是笼统网络错误但核报告本轮涉及 HTTP 403（{message}）→ 升级为限流退避阶梯");
            // A 403 allows one retry per entry in the 403 ladder, and anything else allows a
            // single retry. With a 3-entry ladder, attempts 0, 1 and 2 retry and the fourth
            // failure is terminal.
            var maxRetries = was403 ? OriginRetry403Backoffs.Length : 1;
            if (_originRetryAttempts >= maxRetries)
            {
                ErrorMessage = ExplainFailure(message, coreSaw403) ?? PlaybackFailureText.RetryLater;
                // A decode failure that is not from the untranscoded fallback does not auto-retry,
                // because reopening the same file fails the same way.
                if (PlaybackFailureClassifier.Classify(message) == PlaybackFailureKind.Decode && !_originIsTranscodeFallback)
                {
                    FFCoreVideoPlayerEngine.PlayerDiag($"原文件解码失败（{message}）→ 终态提示成因，不转定期自动重试（重开同一文件只会原样再败）");
                    return false;
                }
                FFCoreVideoPlayerEngine.PlayerDiag($"原文件失败重试轮次耗尽（{_originRetryAttempts}/{maxRetries}，403={was403}）→ 终态提示，转入定期自动重试");
                StartFailedAutoRetry(generation);
                return false;
            }
            // The count before the increment is the ladder index, so the first retry uses entry 0.
            var attempt = _originRetryAttempts;
            _originRetryAttempts++;
            RefreshOriginAndRetry(resumeAt, generation, was403,
                PlaybackFailureClassifier.Classify(message) == PlaybackFailureKind.Network,
                probeBeforeRetry: attempt == 0 && !_suppressProbeForNextOriginRetry && !coreSaw403,
                retryAttempt: attempt);
            _suppressProbeForNextOriginRetry = false;   // 一次性：本轮已应用
            return true;   // 已排定换链重试，抑制原始失败消息
        }

        /// <summary>
        /// 失败时应续播到的位置：有挂起的跳转目标则取之，否则取 <see cref="CurrentTime"/> 与
        /// <see cref="_lastKnownTime"/> 中较大者。
        /// </summary>
        private double FailureResumePosition()
        {
            if (_pendingSeekTarget is { } pending) return pending.Item1;
            return Math.Max(CurrentTime, _lastKnownTime);
        }

        /// <summary>挂起一次「终态自动重试」（额度内）：到点后在仍为失败态时静默重开。</summary>
        private void StartFailedAutoRetry(int generation)
        {
            // Automatic reopening is capped at 8 rounds. After that, only the manual retry on the
            // failure panel remains.
            if (_failedAutoRetriesUsed >= 8) { FFCoreVideoPlayerEngine.PlayerDiag("终态自动重试额度已用尽 → 仅保留失败面板手动重试"); return; }
            _failedAutoRetriesUsed++;
            _ = RunFailedAutoRetryAsync(generation, _failedAutoRetriesUsed);
        }

        private async Task RunFailedAutoRetryAsync(int generation, int round)
        {
            // ConfigureAwait(true) resumes on the captured context, so the checks and the retry
            // below run there.
            try { await _delay(FailedAutoRetryInterval, CancellationToken.None).ConfigureAwait(true); }
            catch (Exception) { return; }
            // The retry is skipped if another media has been loaded or playback has left the
            // failed state since it was scheduled.
            if (generation != _loadGeneration || (ErrorMessage == null && EngineState is not EngineState.Failed)) return;
            FFCoreVideoPlayerEngine.PlayerDiag($"终态自动重试第 {round}/8 轮（续播 {(int)FailureResumePosition()}s）");
            RetryPlaybackAfterFailure();
        }

        /// <summary>
        /// 终态「重试当前媒体」：面板失败块与自动重试的统一入口。取址失败或未转码兜底原文件失败时重新打开当前媒体；
        /// 其余情况清重试闸门后，HLS 走刷新取址，原文件走换链重试。
        /// </summary>
        public void RetryPlaybackAfterFailure()
        {
            // This does nothing unless there is an error message or a Failed engine state.
            if (ErrorMessage == null && EngineState is not EngineState.Failed) return;
            var at = FailureResumePosition();
            // Idle means no engine ever got a link, so a normal session reopens the media from
            // scratch.
            if (EngineState == Features.Player.EngineState.Idle && !_isShareMode && !_isDiscMode)
            {
                if (PlayTip != null || string.IsNullOrEmpty(_currentPickCode)) return;
                // The reopen position is the larger of the known opening progress and the
                // truncated failure position. For example, 120 and 95.7 give 120, and 0 reopens
                // with no position.
                var openedKnown = Math.Max(_openKnownProgress ?? 0, (int)at);
                FFCoreVideoPlayerEngine.PlayerDiag($"取址失败终态重试：重新打开当前媒体（已知进度 {openedKnown}s）");
                Open(_currentPickCode, FileName, openedKnown > 0 ? openedKnown : null);
                return;
            }
            if (_currentKind == PlaybackKind.OriginFFmpeg && _originIsTranscodeFallback
                && !_isShareMode && !_isDiscMode && PlayTip == null && !string.IsNullOrEmpty(_currentPickCode))
            {
                var openedKnown = Math.Max(_openKnownProgress ?? 0, (int)at);
                FFCoreVideoPlayerEngine.PlayerDiag($"未转码兜底原文件失败后重试：重新取址（转码完成则改播转码流，已知进度 {openedKnown}s）");
                Open(_currentPickCode, FileName, openedKnown > 0 ? openedKnown : null);
                return;
            }
            FFCoreVideoPlayerEngine.PlayerDiag($"失败终态重试：清重试闸门并按 {(int)at}s 重开");
            var failedMessage = ErrorMessage ?? (EngineState as EngineState.Failed)?.Message ?? PlaybackFailureText.Network;
            ErrorMessage = null;
            // Resetting these counters means the next failure starts at the beginning of the
            // backoff ladder and probe rules.
            _originRetryAttempts = 0;   // 重置退避阶梯：面板显式重试 = 新一轮
            _discRetries = 0;
            _suppressProbeForNextOriginRetry = false;
            if (_currentKind == PlaybackKind.Hls)
            {
                // HLS marks the refresh as tried, holds recovery for this generation, and runs the
                // refresh under a new token stored in _openCts.
                _hlsRefreshTried = true;
                _recoveryHoldGeneration = _loadGeneration;
                EngineState = Features.Player.EngineState.Buffering;
                var cts = new CancellationTokenSource();
                _openCts = cts;
                _ = RunHlsRefreshAsync(failedMessage, at, _loadGeneration, cts.Token);
                return;
            }
            RefreshOriginAndRetry(at, _loadGeneration);
        }

        /// <summary>
        /// 把引擎底层失败串收敛为播放器友好文案；不认识的失败返回 null。
        /// </summary>
        private string? ExplainFailure(string message, bool coreSaw403 = false)
        {
            // Specific engine failure phrases are matched before classification, so they take
            // priority over the classifier's result.
            if (message.Contains("音频供数停滞", StringComparison.Ordinal))
            {
                FFCoreVideoPlayerEngine.PlayerDiag($"引擎内部失败串（{message}）→ 收敛为供数停滞文案");
                return PlaybackFailureText.SupplyStalled;
            }
            if (message.Contains("首帧落点", StringComparison.Ordinal))
            {
                FFCoreVideoPlayerEngine.PlayerDiag($"引擎内部失败串（{message}）→ 收敛为进度跳转失败文案");
                return PlaybackFailureText.SeekLandingFailed;
            }
            if (message.Contains("播放流提前结束", StringComparison.Ordinal)
                || message.Contains("stream ends prematurely", StringComparison.OrdinalIgnoreCase))
            {
                FFCoreVideoPlayerEngine.PlayerDiag($"流提前结束终态（{message}）→ 按网络成因给友好文案");
                return PlaybackFailureText.Network;
            }

            var kind = PlaybackFailureClassifier.Classify(message);
            // 笼统网络失败但核报告本轮涉及 403 → 按 403 处理
            if (kind == PlaybackFailureKind.Network && coreSaw403)
                kind = PlaybackFailureKind.Forbidden;
            switch (kind)
            {
                case PlaybackFailureKind.DiscScanFailed:
                    FFCoreVideoPlayerEngine.PlayerDiag($"光盘结构识别失败（{message}）→ 按光盘成因提示");
                    return PlaybackFailureText.DiscScanFailed;
                case PlaybackFailureKind.Decode:
                    FFCoreVideoPlayerEngine.PlayerDiag($"视频解码失败（{message}）→ 提示本机解不了画面并给出可行出路");
                    return DecodeFailureText();
                case PlaybackFailureKind.Network:
                    FFCoreVideoPlayerEngine.PlayerDiag($"网络侧失败（{message}）→ 按网络成因提示，不提 403");
                    return PlaybackFailureText.Network;
                case PlaybackFailureKind.Forbidden:
                    // For a 403, the last direct-link probe verdict picks the text: anti-leech,
                    // network, or otherwise throttling.
                    if (_lastLinkVerdict == DirectLinkVerdict.AntiLeech)
                    {
                        FFCoreVideoPlayerEngine.PlayerDiag($"403 且探针实测凭据校验未过（{message}）→ 按防盗链成因提示");
                        return PlaybackFailureText.AntiLeech;
                    }
                    if (_lastLinkVerdict == DirectLinkVerdict.Network)
                    {
                        FFCoreVideoPlayerEngine.PlayerDiag($"403 但探针连不出去（{message}）→ 按网络成因提示");
                        return PlaybackFailureText.Network;
                    }
                    FFCoreVideoPlayerEngine.PlayerDiag($"换链重试后仍 403（{message}）→ 判定限流冷却，提示稍后再试");
                    return PlaybackFailureText.Throttled;
                default:
                    return null;
            }
        }

        /// <summary>解码失败文案（按当前媒体给出可行出路）。</summary>
        private string DecodeFailureText()
        {
            if (_currentKind == PlaybackKind.OriginFFmpeg && _originIsTranscodeFallback)
                return PlaybackFailureText.DecodeFailedAwaitTranscode;
            // An origin session that also has an HLS URL is told it can switch definition.
            if (_currentKind == PlaybackKind.OriginFFmpeg && _currentInfo?.VideoUrl != null)
                return PlaybackFailureText.DecodeFailedSwitchDefinition;
            return PlaybackFailureText.DecodeFailed;
        }

        private static bool Is403(string message) => PlaybackFailureClassifier.Classify(message) == PlaybackFailureKind.Forbidden;

        /// <summary>
        /// 原文件失败后的换链重试：进入缓冲态，按 403 退避阶梯或网络退避等待后重新取直链续播。
        /// </summary>
        private void RefreshOriginAndRetry(double startAt, int generation, bool was403 = false, bool wasNetwork = false,
                                           bool probeBeforeRetry = true, int retryAttempt = 0)
        {
            _recoveryHoldGeneration = generation;
            _awaitingRefreshReopen = true;
            EngineState = Features.Player.EngineState.Buffering;
            var cts = new CancellationTokenSource();
            _openCts = cts;
            // A 403 uses the ladder, with the index clamped so that attempt 5 on a 3-entry ladder
            // uses the last entry. A network failure uses a fixed wait, and anything else retries
            // at once.
            var backoff = was403
                ? OriginRetry403Backoffs[Math.Clamp(retryAttempt, 0, OriginRetry403Backoffs.Length - 1)]
                : wasNetwork ? OriginRetryNetworkBackoff : TimeSpan.Zero;
            if (backoff > TimeSpan.Zero)
                FFCoreVideoPlayerEngine.PlayerDiag($"原文件{(was403 ? $" 403（第 {retryAttempt + 1} 轮）" : "网络失败")} → 退避 {backoff.TotalSeconds:0.#}s 后换链重试（续播 {(int)startAt}s）");
            // Share refreshes receive only the backoff. The 403 flag and the probe choice go only
            // to the origin refresh.
            if (_isShareMode)
            {
                RunRefreshShareAsync(_sharePickCode, _shareId, startAt, generation, cts.Token, backoff);
                return;
            }
            RunRefreshOriginAsync(_currentPickCode, startAt, generation, cts.Token, was403, backoff, probeBeforeRetry);
        }
}
