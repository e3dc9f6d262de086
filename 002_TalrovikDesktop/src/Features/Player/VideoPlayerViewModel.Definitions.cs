/*
 * Handles the video player's link refreshing, switching between original and transcoded quality,
 * reloads after a decode preference change, composition of playback request headers, subtitle
 * style and sync calibration, and the hover-preview thumbnail provider for the seek bar. Network
 * work runs off the UI thread, and every result is applied inside `_dispatch`. Each load bumps
 * `_loadGeneration` and captures the new value, so callbacks from older loads are dropped by
 * `Stale` or by a direct generation comparison. Cancellation sources for background opens are kept
 * in `_openCts`, so the next switch can cancel them through `CancelTasks`. The thumbnail provider
 * is built lazily on the first hover and is torn down whenever the item changes or decode pressure
 * appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Talrovik.Desktop.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Video;

namespace Talrovik.Desktop.Features.Player;

public sealed partial class VideoPlayerViewModel : ObservableObject, IDisposable, IPlaybackProgressFlushable
{
    /// <summary>分享电影播放：朝 115 现取 <paramref name="pc"/> 的新 download 链接并重挂。
    /// <paramref name="backoff"/> 为重取前的等待时长，过期检查用的仍是入队时的代次（<see cref="Stale"/>）。</summary>
    private async Task RunRefreshShareAsync(string pc, string sid, double startAt, int generation,
        CancellationToken ct, TimeSpan backoff = default)
    {
        // A default backoff of zero skips the wait. If the wait is cancelled, the method returns
        // without dispatching anything, so no state changes.
        if (backoff > TimeSpan.Zero)
        {
            try { await _delay(backoff, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }

        // An empty pick code fails before any network call. The failure is still dispatched and
        // checked with `Stale`, so it cannot overwrite a newer load.
        if (pc.Length == 0)
        {
            _dispatch(() =>
            {
                if (Stale(generation, ct)) return;
                EngineState = new EngineState.Failed(L.T("缺少提取码"));
            });
            return;
        }

        try
        {
            // Exceptions from this fetch, including cancellation, reach the catch below, and the
            // `Stale` check there decides whether they are shown.
            var (url, cdnCookies) = await _familyShareService.DownloadUrlAsync(pc, sid, ct).ConfigureAwait(false);
            _dispatch(() =>
            {
                if (Stale(generation, ct)) return;
                // The cookies are copied into an ordinal dictionary. In share mode with original
                // quality, `PlaybackHeaders` reads them from this field.
                _shareCdnCookies = new Dictionary<string, string>(cdnCookies, StringComparer.Ordinal);
                // A refreshed share link is always opened in the FFmpeg engine as origin playback,
                // at the position that was saved.
                LoadInto(_ffmpegEngine, PlaybackKind.OriginFFmpeg, url, startAt, generation);
            });
        }
        catch (Exception ex)
        {
            _dispatch(() =>
            {
                if (Stale(generation, ct)) return;
                _awaitingRefreshReopen = false;
                EngineState = new EngineState.Failed(Localized(ex));
            });
        }
    }

    /// <summary>源站直链重打。<paramref name="probeBeforeRetry"/> 默认开：
    /// <paramref name="was403"/> 时重试前先打一次直链探针，探针判定失败就不再挂接，直接报原因。</summary>
    private async Task RunRefreshOriginAsync(string pickCode, double startAt, int generation, CancellationToken ct,
        bool was403 = false, TimeSpan backoff = default, bool probeBeforeRetry = true)
    {
        // Unlike the share variant, a cancelled backoff here throws into the catch below, where
        // `Stale` filters it out.
        try
        {
            if (backoff > TimeSpan.Zero)
                await _delay(backoff, ct).ConfigureAwait(false);
            // This may cost two play-info requests; see `OriginPlayInfoAsync`.
            var info = await OriginPlayInfoAsync(pickCode, ct).ConfigureAwait(false);
            // The probe runs only after a 403, and only when the caller has not turned probing
            // off. A non-null result is a failure text, and in that case the new link is not
            // attached.
            if (was403 && probeBeforeRetry &&
                await ProbeFreshLinkAsync(info, ct).ConfigureAwait(false) is { } probeFailure)
            {
                _dispatch(() => FailFresh(probeFailure));
                return;
            }
            // The position and generation are passed on, so the new link resumes where playback
            // stopped.
            _dispatch(() => ApplyOriginInfo(info, generation, startAt));
        }
        catch (Exception ex)
        {
            _dispatch(() =>
            {
                if (Stale(generation, ct)) return;
                // A quality tip carried by the exception is presented instead of the failed state.
                if (TryAcceptQualityTip(ex)) return;
                _awaitingRefreshReopen = false;
                EngineState = new EngineState.Failed(Localized(ex));
            });
        }
    }

    /// <summary>直链探针：没接探针、没有可探的 URL、或探针自身出错都返回 null，调用处照常重试；
    /// 判定为防盗链拒绝或网络不可达时返回对应的失败说明。</summary>
    private async Task<string?> ProbeFreshLinkAsync(VideoPlayInfo info, CancellationToken ct)
    {
        // The probe prefers the original file URL and falls back to the download URL. When both
        // are null, nothing is probed.
        if (_linkProbe == null || (info.OriginFileUrl ?? info.DownloadUrl) is not { } url) return null;
        DirectLinkProbeResult result;
        // The headers come from the CDN cookies of the fresh play info, not from the current
        // session.
        try { result = await _linkProbe.ProbeAsync(url, PlaybackHeadersFor(info), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            FFCoreVideoPlayerEngine.PlayerDiag($"直链探针自身出错（{ex.GetType().Name}）→ 不影响换链重试");
            return null;
        }
        // The verdict is stored in the field even when it maps to null below.
        _lastLinkVerdict = PlaybackFailureClassifier.ReadProbe(result);
        FFCoreVideoPlayerEngine.PlayerDiag($"直链探针：status={result.StatusCode} → {_lastLinkVerdict}");
        // Any verdict other than anti-leech or network gives null, and the caller goes on with the
        // retry.
        return _lastLinkVerdict switch
        {
            DirectLinkVerdict.AntiLeech => PlaybackFailureText.AntiLeech,
            DirectLinkVerdict.Network => PlaybackFailureText.Network,
            _ => null,
        };
    }

    /// <summary>原份优先：先 tryLocal=false 拿原份直链，拿不到再 tryLocal=true。</summary>
    private async Task<VideoPlayInfo> OriginPlayInfoAsync(string pickCode, CancellationToken ct)
    {
        // If the first request has no original URL, the result of the second request is returned
        // as it is, even when it also lacks one.
        var info = await _playService.PlayInfoAsync(pickCode, tryLocal: false, ct: ct).ConfigureAwait(false);
        if (info.OriginFileUrl != null) return info;
        return await _playService.PlayInfoAsync(pickCode, tryLocal: true, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Share mode queries with the share pick code and share id. Otherwise the current pick code is
    /// used without an id.
    /// </summary>
    private Task<VideoPlayInfo> CurrentPlayInfoAsync(bool tryLocal, CancellationToken ct = default) =>
        _isShareMode
            ? _playService.PlayInfoAsync(_sharePickCode!, tryLocal, _shareId, ct)
            : _playService.PlayInfoAsync(_currentPickCode, tryLocal, ct: ct);

    // MARK: Definition (quality) selection

    /// <summary>切清晰度：切换前先记住播放位置，在全新会话中从该位置恢复；
    /// 目标清晰度被门控拦下时只展示提示，不动当前会话。</summary>
    public void SwitchDefinition(DefinitionChoice choice)
    {
        // Choosing the current definition again does nothing and does not reload.
        if (choice  == CurrentDefinition)
            return;

        // A transcoded bitrate that is not among `Definitions` gives a null target. A null target
        // is not gated, so the switch goes ahead.
        var target = choice switch
        {
            DefinitionChoice.Origin => OriginQualityAccess,
            DefinitionChoice.Transcoded(var bitrate) when Definitions.Any(d => d.Bitrate == bitrate) =>
                QualityAccessFor(Definitions.First(d => d.Bitrate == bitrate)),
            _ => null
        };
        // 门控拦下：只展示提示
        if (target is { Allowed: false } gated) { PresentQualityTip(gated.Tip); return; }

        // These two values are read before the state reset below. `wasFailed` later decides
        // whether an origin error is shown as a fallback note or as an error.
        var wasFailed = TranscodeFailed;
        var position = CurrentTime;
        CurrentDefinition = choice;
        _originIsTranscodeFallback = false;
        // The task is fire-and-forget. A transcoded choice stores its bitrate, and the original
        // stores 0.
        _ = RememberDefinitionAsync(choice is DefinitionChoice.Transcoded(var clickedBitrate) ? clickedBitrate : 0);
        // Cancelling pending work and then bumping the generation makes every callback from an
        // earlier load fail its staleness check.
        CancelTasks();
        _loadGeneration++;
        var generation = _loadGeneration;
        EngineState = EngineState.Loading;
        _originRetryAttempts = 0;
        _hlsRefreshTried = false;
        _hlsCacheDisabledForMedia = false;
        // All probe suppression is reset first. Only the original branch below sets it again.
        _suppressProbeForNextOriginRetry = false;
        StopCurrentEngineForDefinitionSwitch();
        switch (choice)
        {
            case DefinitionChoice.Origin:
                // The next origin retry skips the direct-link probe.
                _suppressProbeForNextOriginRetry = true;
                // The source is kept in `_openCts`, so a later switch can cancel this open.
                var cts = new CancellationTokenSource();
                _openCts = cts;
                // In share mode the original quality is reached through the share refresh path,
                // with no backoff.
                if (_isShareMode)
                    _ = RunRefreshShareAsync(_sharePickCode!, _shareId, position, generation, cts.Token);
                else
                    _ = RunSwitchToOriginAsync(position, generation, wasFailed, cts.Token);
                break;
            case DefinitionChoice.Transcoded:
                // 转码直链为空：重新取
                if (_currentInfo?.VideoUrl is { } source) LoadHls(source, position, generation);
                else
                {
                    var initialCts = new CancellationTokenSource();
                    _openCts = initialCts;
                    _ = RunSwitchToTranscodedAsync(position, generation, initialCts.Token);
                }
                break;
        }
    }

    /// <summary>解码偏好变更：保位置整体重载当前清晰度。</summary>
    private void ReloadForDecodePreference()
    {
        // The same reset sequence as `SwitchDefinition`, but with no gating, no stored preference,
        // no engine stop and no change to `_suppressProbeForNextOriginRetry`.
        var position = CurrentTime;
        CancelTasks();
        _loadGeneration++;
        var generation = _loadGeneration;
        EngineState = EngineState.Loading;
        _originRetryAttempts = 0;
        _hlsRefreshTried = false;
        _hlsCacheDisabledForMedia = false;
        switch (CurrentDefinition)
        {
            case DefinitionChoice.Origin:
                var originCts = new CancellationTokenSource();
                _openCts = originCts;
                if (_isShareMode)
                    _ = RunRefreshShareAsync(_sharePickCode!, _shareId, position, generation, originCts.Token);
                else
                    _ = RunSwitchToOriginAsync(position, generation, cameFromTranscodeFailure: false, originCts.Token);
                break;
            case DefinitionChoice.Transcoded:
                if (_currentInfo?.VideoUrl is { } source)
                {
                    LoadHls(source, position, generation);
                    break;
                }
                var transcodedCts = new CancellationTokenSource();
                _openCts = transcodedCts;
                _ = RunSwitchToTranscodedAsync(position, generation, transcodedCts.Token);
                break;
        }
    }

    /// <summary>
    /// Callers discard this task, so failures are only logged and never rethrown.
    /// </summary>
    private async Task RememberDefinitionAsync(int bitrate)
    {
        try { await _subtitleService.RememberDefinitionAsync(bitrate).ConfigureAwait(false); }
        catch (Exception exception)
        {
            FFCoreVideoPlayerEngine.PlayerDiag($"清晰度记忆写入失败 definition={bitrate}：{exception.Message}");
        }
    }

    /// <summary>切回原画：先兑现原画直链，再从 <paramref name="resumeAt"/> 起播；
    /// 被拒时交给入口拒绝处理，其余失败报错（来自转码失败时记为原画回退说明）。</summary>
    private async Task RunSwitchToOriginAsync(double resumeAt, int generation, bool cameFromTranscodeFailure,
        CancellationToken ct)
    {
        VideoPlayInfo info;
        try
        {
            // 原份优先
            info = await OriginPlayInfoAsync(_currentPickCode, ct).ConfigureAwait(false);
            // Every field update happens on the dispatcher, after the staleness check.
            _dispatch(() =>
            {
                if (Stale(generation, ct)) return;
                _currentInfo = info;
                QualityAccess = info.QualityAccess;
                SupportsOriginFile = info.OriginFileUrl != null;
                // Disc mode stores the CDN cookies for `PlaybackHeaders` and starts disc loading
                // before playback starts.
                if (_isDiscMode)
                {
                    _discCdnCookies = new Dictionary<string, string>(info.CdnCookies, StringComparer.Ordinal);
                    StartDiscLoading();
                }
                StartPlayback(info, wantOrigin: true, startAt: resumeAt, generation);
            });
        }
        catch (Exception ex)
        {
            _dispatch(() =>
            {
                if (Stale(generation, ct)) return;
                // An entry denial that carries a play tip goes to its own handler and is not shown
                // as an error.
                if (ex is ApiException { PlayTip: { } tip }) { HandleEntryDenied(tip); return; }
                EngineState = EngineState.Idle;
                var message = Localized(ex);
                // When the switch came from a transcode failure, the message is shown as the
                // fallback note, and the transcode panel stays visible through `TranscodeFailed`.
                if (cameFromTranscodeFailure)
                {
                    TranscodeFailed = true; OriginFallbackNote = message;
                }
                else
                {
                    ErrorMessage = message;
                }
            });
        }
    }

    /// <summary>切转码：重取当前条目的播放信息，从 <paramref name="resumeAt"/> 起播。</summary>
    private async Task RunSwitchToTranscodedAsync(double resumeAt, int generation, CancellationToken ct)
    {
        VideoPlayInfo info;
        try
        {
            // `CurrentPlayInfoAsync` chooses between share and normal queries, so this works in
            // both modes.
            info = await CurrentPlayInfoAsync(tryLocal: false, ct).ConfigureAwait(false);
            _dispatch(() =>
            {
                if (Stale(generation, ct)) return;
                _currentInfo = info;
                QualityAccess = info.QualityAccess;
                StartPlayback(info, wantOrigin: false, startAt: resumeAt, generation);
            });
        }
        catch (Exception ex)
        {
            _dispatch(() =>
            {
                if (Stale(generation, ct)) return;
                if (ex is ApiException { PlayTip: { } tip }) { HandleEntryDenied(tip); return; }
                EngineState = EngineState.Idle;
                ErrorMessage = Localized(ex);
            });
        }
    }

    /// <summary>播放请求头：账号 Cookie 加 CDN Cookie，并带 User-Agent。家庭分享模式取
    /// <see cref="_shareCdnCookies"/>，光盘模式取 <see cref="_discCdnCookies"/>；这两种模式下选了转码
    /// 清晰度时改用当前播放信息的 <see cref="VideoPlayInfo.CdnCookies"/>。</summary>
    private Dictionary<string, string> PlaybackHeaders()
    {
        // Share with original quality uses `_shareCdnCookies`, and disc with original uses
        // `_discCdnCookies`. Share or disc with transcoded quality, and every normal playback, use
        // the cookies of the current play info.
        IEnumerable<KeyValuePair<string, string>> cdn = (_isShareMode || _isDiscMode) && CurrentDefinition is DefinitionChoice.Transcoded
            ? CdnCookiesOf(_currentInfo)
            : _isShareMode
                ? _shareCdnCookies
                : _isDiscMode
                    ? _discCdnCookies
                    : CdnCookiesOf(_currentInfo);
        return BuildPlaybackHeaders(cdn);
    }

    /// <summary>
    /// A null info gives an empty set, so only the account cookie is sent.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> CdnCookiesOf(VideoPlayInfo? info) =>
        info?.CdnCookies ?? new Dictionary<string, string>();

    /// <summary>指定换链结果的播放头（同 BuildPlaybackHeaders 合成：账号 Cookie + CDN Cookie + UA）。</summary>
    private Dictionary<string, string> PlaybackHeadersFor(VideoPlayInfo info) =>
        BuildPlaybackHeaders(info.CdnCookies);

    /// <summary>账号 Cookie 在前，CDN Cookie 追加其后；User-Agent 必带。</summary>
    private Dictionary<string, string> BuildPlaybackHeaders(IEnumerable<KeyValuePair<string, string>> cdn)
    {
        // The account cookie comes first, and CDN cookies are appended after it.
        var cookie = _cookieHeader();
        // CDN Cookie 按名升序，以分号加空格拼接
        foreach (var (name, value) in cdn.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // Example: account cookie "a=1" and CDN {z:2, b:3} give "a=1; b=3; z=2". With an empty
            // account cookie, the first CDN pair has no leading separator.
            cookie += cookie.Length == 0 ? $"{name}={value}" : $"; {name}={value}";
        }
        var headers = new Dictionary<string, string>(StringComparer.Ordinal);
        // The Cookie header is left out when both sources are empty, but User-Agent is always set.
        if (cookie.Length != 0) headers["Cookie"] = cookie;
        headers["User-Agent"] = _userAgent();
        return headers;
    }

    // MARK: Helpers

    /// <summary>扩展名：取最后一个点号之后的部分；点号在最后一个路径分隔符之前时视为无扩展名。</summary>
    private static string PathExtension(string fileName)
    {
        // Examples: "movie.mkv" gives "mkv"; "name." gives ""; "dir.v/clip" gives "" because the
        // dot (3) comes before the slash (5).
        var last = fileName.LastIndexOf('.');
        if (last < 0 || last == fileName.Length - 1) return "";
        var lastSlash = fileName.LastIndexOfAny(['/', '\\']);
        return last < lastSlash ? "" : fileName[(last + 1)..];
    }

    /// <summary>
    /// Returns the index of the first match, or null when there is none.
    /// </summary>
    private static int? IndexOfPickCode(IReadOnlyList<MediaListItem> list, string pickCode)
    {
        for (var i = 0; i < list.Count; i++)
            if (list[i].PickCode == pickCode) return i;
        return null;
    }

    /// <summary>Unix 秒（浮点）= 与 DateTime.UnixEpoch 的差值。</summary>
    private double NowSeconds() => (_now() - DateTime.UnixEpoch).TotalSeconds;

    // MARK: Subtitle style

    public bool IsSubtitleStyleDirty =>
        SubtitleFontSizePt != SubtitleStyle.DefaultFontSize || SubtitlePositionIndex != SubtitleStyle.DefaultPosition
        || Math.Abs(SubtitleSyncOffset) > 0.001 || SubtitleColorHex != SubtitleStyle.DefaultColor
        || SubtitleEffectIndex != SubtitleStyle.DefaultEffect || !string.Equals(SubtitleEncoding, SubtitleStyle.DefaultEncoding, StringComparison.Ordinal);

    /// <summary>
    /// Five style fields are persisted here. The subtitle encoding is not part of this record.
    /// </summary>
    private void PersistSubtitleStyle() => _prefs.SetSubtitleStyle(new SubtitleStyleSettings(
        SubtitleFontSizePt,
        SubtitlePositionIndex,
        SubtitleSyncOffset,
        SubtitleColorHex,
        SubtitleEffectIndex));

    /// <summary>样式复位（22pt/位置 0/同步 0/白色/效果 1），字幕编码回到 auto。</summary>
    public void ResetSubtitleStyle()
    {
        SubtitleFontSizePt = SubtitleStyle.DefaultFontSize;
        SubtitlePositionIndex = SubtitleStyle.DefaultPosition;
        SubtitleSyncOffset = 0;
        SubtitleColorHex = SubtitleStyle.DefaultColor;
        SubtitleEffectIndex = SubtitleStyle.DefaultEffect;
        if (!string.Equals(SubtitleEncoding, SubtitleStyle.DefaultEncoding, StringComparison.Ordinal))
            SubtitleEncoding = SubtitleStyle.DefaultEncoding;
    }

    /// <summary>
    /// Rounding to one decimal removes float drift. For example, 0.2 + 0.1 becomes 0.3 instead of
    /// 0.30000000000000004.
    /// </summary>
    public void StepSubtitleSync(double delta) =>
        SubtitleSyncOffset = Math.Round(SubtitleSyncOffset + delta, 1, MidpointRounding.AwayFromZero);

    /// <summary>同步校准「听觉锚点」（会话级、不落盘）。</summary>
    public double? SubtitleSyncHeardAt { get; private set; }

    /// <summary>同步校准「视觉锚点」（会话级、不落盘）。</summary>
    public double? SubtitleSyncSeenAt { get; private set; }

    /// <summary>标记「台词响起」；已标过「字幕出现」时即按差值推进偏移。</summary>
    public void MarkSubtitleSyncHeard()
    {
        // Whichever mark is set second triggers the alignment, so the marks can be set in either
        // order.
        if (SubtitleSyncSeenAt is { } seen) AlignSubtitleSync(heardAt: CurrentTime, seenAt: seen);
        else SubtitleSyncHeardAt = CurrentTime;
    }

    /// <summary>标记「字幕出现」；已标过「台词响起」时即按差值推进偏移。</summary>
    public void MarkSubtitleSyncSeen()
    {
        if (SubtitleSyncHeardAt is { } heard) AlignSubtitleSync(heardAt: heard, seenAt: CurrentTime);
        else SubtitleSyncSeenAt = CurrentTime;
    }

    /// <summary>
    /// Both anchors are cleared, so the next calibration needs a new pair.
    /// </summary>
    public void ClearSubtitleSyncMarks()
    {
        SubtitleSyncHeardAt = null;
        SubtitleSyncSeenAt = null;
    }

    /// <summary>按听/视差值推进偏移，取一位小数，口径与手动 ±0.1 一致。</summary>
    private void AlignSubtitleSync(double heardAt, double seenAt)
    {
        // The marks are cleared first, so each adjustment uses exactly one pair.
        ClearSubtitleSyncMarks();
        // Example: heard at 12.0, seen at 13.5 and offset 0 give a new offset of -1.5.
        SubtitleSyncOffset = Math.Round(
            SubtitleSyncOffset + heardAt - seenAt, 1, MidpointRounding.AwayFromZero);
    }

    // MARK: Decode preference

    public bool HardwareDecodeAvailable => (_currentEngine ?? _ffmpegEngine).HardwareDecodeAvailable;

    /// <summary>
    /// Without an active engine, the FFmpeg engine answers.
    /// </summary>
    public bool HardwareDecodeAvailabilityKnown => (_currentEngine ?? _ffmpegEngine).HardwareDecodeAvailabilityKnown;

    /// <summary>解码偏好可见性：活动引擎不是 FFmpeg 时隐藏；硬解自检已知不可用时隐藏，
    /// 但一旦确认过可用则本场恒显。</summary>
    public bool DecodePreferenceVisible
    {
        get
        {
            var engine = _currentEngine ?? _ffmpegEngine;
            if (!engine.IsFFmpeg)
                return false;
            // This latch is never cleared in this code, so once hardware decoding is confirmed
            // available the option stays visible.
            if (engine.HardwareDecodeAvailabilityKnown && engine.HardwareDecodeAvailable)
                _hardwareDecodeEverConfirmed = true;
            // Example: known and unavailable with no earlier confirmation gives false. An unknown
            // state gives true.
            return _hardwareDecodeEverConfirmed
                   || !engine.HardwareDecodeAvailabilityKnown
                   || engine.HardwareDecodeAvailable;
        }
    }

    /// <summary>可见性重算：值变才通知。</summary>
    internal void RefreshHardwareDecodeAvailability()
    {
        // Reading `DecodePreferenceVisible` can set the latch, so visibility is computed here
        // together with the other two values.
        var available = HardwareDecodeAvailable;
        var known = HardwareDecodeAvailabilityKnown;
        var visible = DecodePreferenceVisible;
        // Each property has its own "seen" field, so only the values that changed raise a
        // notification.
        if (available != _hardwareDecodeAvailableSeen)
        {
            _hardwareDecodeAvailableSeen = available;
            OnPropertyChanged(nameof(HardwareDecodeAvailable));
        }
        if (known != _hardwareDecodeAvailabilityKnownSeen)
        {
            _hardwareDecodeAvailabilityKnownSeen = known;
            OnPropertyChanged(nameof(HardwareDecodeAvailabilityKnown));
        }
        if (visible != _decodePreferenceVisibleSeen)
        {
            _decodePreferenceVisibleSeen = visible;
            OnPropertyChanged(nameof(DecodePreferenceVisible));
        }
    }

    /// <summary>解码偏好：两个引擎同时更新（偏好是全局的），随后保位置重载。</summary>
    public void SetDecodePreference(bool preferSoftware)
    {
        // Setting the same value again is a no-op and does not reload.
        if (PreferSoftwareDecode == preferSoftware) return;
        PreferSoftwareDecode = preferSoftware;
        _avEngine.PreferSoftwareDecode = preferSoftware;
        _ffmpegEngine.PreferSoftwareDecode = preferSoftware;
        ReloadForDecodePreference();
    }

    /// <summary>从偏好读回播放模式；值无法识别时保持不变。</summary>
    public void SyncPlayModeFromPreferences()
    {
        // `FromRawValue` returns null for unrecognized raw values, which leaves `PlayMode` as it
        // is.
        if (PlayModeExtensions.FromRawValue(_prefs.GetPlayModeRaw()) is { } mode) PlayMode = mode;
    }

    // MARK: Transcode panel / seek thumbnail

    public bool ShouldShowTranscodePanel =>
        TranscodeFailed || (TranscodeWaiting && EngineState == EngineState.Idle && ErrorMessage == null);

    /// <summary>悬停预览可用：有可取源的条目，未因解码压力停用，也未降级。</summary>
    public bool SeekThumbnailAvailable =>
        _seekThumbnailPickCode != null && !_seekThumbnailSuppressedForDecodePressure && !_seekThumbnailDegraded;

    /// <summary>
    /// Teardown comes first, and the suppression and degraded flags are then reset for the new
    /// item.
    /// </summary>
    private void ResetSeekThumbnail(PlaybackKind kind)
    {
        TearDownSeekThumbnail();
        _seekThumbnailSuppressedForDecodePressure = false;
        _seekThumbnailDegraded = false;
        // 只有非分享、非光盘的源站直链播放才提供悬停预览
        if (kind == PlaybackKind.OriginFFmpeg && !_isShareMode && !_isDiscMode && _currentPickCode.Length != 0)
            _seekThumbnailPickCode = _currentPickCode;
        // The notification is raised on every reset, because availability may change in either
        // direction.
        OnPropertyChanged(nameof(SeekThumbnailAvailable));
    }

    /// <summary>进度条悬停：把目标秒数转交提供器。</summary>
    public void RequestSeekThumbnail(double seconds)
    {
        // A non-positive duration or decode-pressure suppression ignores the hover.
        if (_seekThumbnailPickCode == null || _seekThumbnailSuppressedForDecodePressure || Duration <= 0) return;
        if (_seekThumbnailProvider != null) { _seekThumbnailProvider.Request(seconds); return; }
        // 提供器还没建好：先记下目标秒数，建好后补发
        _seekThumbnailPendingSeconds = seconds;
        BuildSeekThumbnailProvider();
    }

    /// <summary>为悬停预览另取一份源站直链与身份头，再建提供器。</summary>
    private void BuildSeekThumbnailProvider()
    {
        // Only one preparation can run at a time, and none runs while previews are suppressed.
        if (_seekThumbnailProvider != null || _seekThumbnailPreparing || _seekThumbnailSuppressedForDecodePressure ||
            _seekThumbnailPickCode is not { } requestedPickCode) return;
        _seekThumbnailPreparing = true;
        // The generation is captured, so a result that arrives after a new load is discarded.
        _ = PrepareSeekThumbnailAsync(requestedPickCode, _loadGeneration);
    }

    private async Task PrepareSeekThumbnailAsync(string pickCode, int generation)
    {
        FFCoreVideoPlayerEngine.PlayerDiag("thumb source fetch begin");
        var fetchTimer = System.Diagnostics.Stopwatch.StartNew();
        var source = await FetchSeekThumbnailSourceAsync(pickCode).ConfigureAwait(false);
        FFCoreVideoPlayerEngine.PlayerDiag($"thumb source fetch {(source is null ? "failed" : "ok")} {fetchTimer.ElapsedMilliseconds}ms");
        _dispatch(() =>
        {
            // The in-flight flag is cleared before the guards, so a later hover can try again even
            // when this result is dropped.
            _seekThumbnailPreparing = false;

            // The result is dropped if the load or the item changed, if previews were suppressed,
            // or if a provider already exists.
            if (generation != _loadGeneration || _seekThumbnailPickCode != pickCode ||
                _seekThumbnailSuppressedForDecodePressure || _seekThumbnailProvider != null) return;

            if (source is not { } request)
            {
                // A failed source fetch turns previews off for this item.
                _seekThumbnailPickCode = null;
                OnPropertyChanged(nameof(SeekThumbnailAvailable));
                return;
            }

            // A map path ending in ".map" has the suffix removed, so "a/b.map" becomes "a/b". Any
            // other path gives null.
            var mapPath = CurrentMcioMapPath();
            var mcioPath = mapPath is not null && mapPath.EndsWith(".map", StringComparison.Ordinal)
                ? mapPath[..^".map".Length]
                : null;
            var provider = new SeekThumbnailProvider(
                new SeekThumbnailProvider.Config(request.MediaUrl, request.UserAgent, request.Cookie,
                    null, Duration, _isDiscMode, mcioPath),
                sessionFactory: null, _dispatch, _now);
            provider.OnThumbnail = (bucket, image) => SeekThumbnail = new SeekThumbnailFrame(bucket, image);
            provider.RefreshUrl = () =>
            {
                // No renewal in share mode or without an item. Otherwise the source is fetched
                // again synchronously, and only the URL and cookie are returned, while the
                // User-Agent stays the same.
                if (_isShareMode || _seekThumbnailPickCode is not { } currentPickCode) return null;
                var refreshed = FetchSeekThumbnailSourceAsync(currentPickCode).GetAwaiter().GetResult();   // fresh redemption for renewal
                if (refreshed is not { } info) return null;
                return (info.MediaUrl, info.Cookie);
            };
            // An unhealthy provider clears the shown frame and marks previews as degraded.
            // Recovery clears the flag.
            provider.OnHealthChanged = healthy =>
            {
                _seekThumbnailDegraded = !healthy;
                if (!healthy) SeekThumbnail = null;
                OnPropertyChanged(nameof(SeekThumbnailAvailable));
            };
            // Clearing the pick code makes `SeekThumbnailAvailable` false until the next reset.
            provider.OnDisabled = () =>
            {
                _seekThumbnailPickCode = null;
                SeekThumbnail = null;
                OnPropertyChanged(nameof(SeekThumbnailAvailable));
            };
            _seekThumbnailProvider = provider;
            // A hover that arrived while the source was being fetched is sent now.
            FlushSeekThumbnailPending();
        });
    }

    /// <summary>提供器建好后补发先前记下的悬停秒数。</summary>
    private void FlushSeekThumbnailPending()
    {
        // Nothing is sent unless both a pending position and a provider exist.
        if (_seekThumbnailPendingSeconds is not { } seconds || _seekThumbnailProvider is not { } provider) return;
        _seekThumbnailPendingSeconds = null;
        provider.Request(seconds);
    }

    private async Task<(string MediaUrl, string UserAgent, string Cookie)?> FetchSeekThumbnailSourceAsync(string pickCode)
    {
        try
        {
            // The thumbnail source comes from the download service, apart from the playback link.
            var downloadInfo = await _downloadService.FetchDownloadInfoAsync(pickCode).ConfigureAwait(false);
            var request = _downloadService.AuthorizedRequest(downloadInfo.Url, downloadInfo.CdnCookies);
            try
            {
                // User-Agent and Cookie are read from the authorized request, and the request is
                // disposed afterwards.
                return (downloadInfo.Url.AbsoluteUri,
                    HeaderValue(request, "User-Agent"),
                    HeaderValue(request, "Cookie"));
            }
            finally { request.Dispose(); }
        }
        catch (Exception)
        {
            // Any failure gives null, which the caller logs as "failed" and handles as "no
            // previews".
            return null;
        }
    }

    /// <summary>该秒所在桶已就绪的缩略图。</summary>
    public Bitmap? CachedSeekThumbnail(double seconds) => _seekThumbnailProvider?.CachedImage(seconds);

    /// <summary>该秒附近最近的已就绪缩略图；无任何就绪帧时返回 null。</summary>
    public Bitmap? NearestCachedSeekThumbnail(double seconds) =>
        _seekThumbnailProvider?.NearestCachedImage(seconds, 8);

    /// <summary>离开当前条目：拆掉提供器并清空悬停预览状态。</summary>
    private void TearDownSeekThumbnail()
    {
        // The provider is torn down before its reference is dropped.
        _seekThumbnailProvider?.TearDown();
        _seekThumbnailProvider = null;
        _seekThumbnailPickCode = null;
        _seekThumbnailPendingSeconds = null;
        _seekThumbnailDegraded = false;
        SeekThumbnail = null;
    }

    private void SuppressSeekThumbnailForDecodePressure()
    {
        // This is idempotent. Suppression lasts until `ResetSeekThumbnail`, and
        // `BuildSeekThumbnailProvider` will not start a new preparation while it holds.
        if (_seekThumbnailSuppressedForDecodePressure) return;
        _seekThumbnailSuppressedForDecodePressure = true;
        // Unlike `TearDownSeekThumbnail`, the pick code is kept. Availability is still false
        // because of the suppression flag.
        _seekThumbnailProvider?.TearDown();
        _seekThumbnailProvider = null;
        _seekThumbnailPendingSeconds = null;
        SeekThumbnail = null;
        OnPropertyChanged(nameof(SeekThumbnailAvailable));
        FFCoreVideoPlayerEngine.PlayerDiag("解码超载：已停用本场悬停缩略图，避免第二路视频解码争抢 CPU");
    }
}
