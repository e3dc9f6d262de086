/*
 * Property-change hooks of the player view model, run by the CommunityToolkit source generator
 * after each observable property is set, push new values to the playback engine, re-apply audio,
 * subtitle and color settings, and persist them through the preferences store. Several hooks
 * normalize their value by clamping or rounding and assign it back to the property. That
 * assignment re-enters the same hook with the corrected value, and the outer call then returns, so
 * only the normalized value is applied. The engine-state hook coordinates sleep inhibition, the
 * loading timer and the buffering overlay. The class also holds polling and retry intervals, a
 * request-header reader, and closed result and request records.
 */
using System.Buffers;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia.Threading;
using Zalbelor.Net;
using Zalbelor.Net.Files;
using Zalbelor.Net.Video;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Talrovik.Desktop.Features.Player;

public sealed partial class VideoPlayerViewModel : ObservableObject, IDisposable, IPlaybackProgressFlushable
{
    /// <summary>进度上报最小间隔（播放中）。</summary>
    private static readonly TimeSpan ReportInterval = TimeSpan.FromSeconds(30);

    /// <summary>转码进度轮询间隔。</summary>
    private static readonly TimeSpan TranscodePollInterval = TimeSpan.FromSeconds(10);

    /// <summary>转码缓存区间轮询间隔。</summary>
    internal static readonly TimeSpan CachedRangesPollInterval = TimeSpan.FromSeconds(2);

    /// <summary>转码源刷新的重试退避。</summary>
    internal static readonly TimeSpan[] HlsRefreshRetryBackoffs = [TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(7)];

    /// <summary>自动重试失败后的冷却间隔。</summary>
    internal static readonly TimeSpan FailedAutoRetryInterval = TimeSpan.FromSeconds(60);

    /// <summary>原文件直链 403 时的首档重试退避。</summary>
    internal static readonly TimeSpan OriginRetry403Backoff = TimeSpan.FromSeconds(5);

    /// <summary>原文件直链 403 时的三档重试退避（5、15、35 秒）。</summary>
    internal static readonly TimeSpan[] OriginRetry403Backoffs =
        [OriginRetry403Backoff, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(35)];

    /// <summary>原文件直链网络错误后的补救退避。</summary>
    internal static readonly TimeSpan OriginRetryNetworkBackoff = TimeSpan.FromSeconds(3);

    /// <summary>取请求头的值（多个值以 "; " 连接）；不存在则 null。</summary>
    internal static string? GetHeaderValue(HttpRequestMessage request, string name) =>
        request.Headers.TryGetValues(name, out var values)
        ? string.Join("; ", values)
        : null;

    /// <summary>删除当前媒体的尝试结果。</summary>
    public abstract record DeleteOutcome
    {
        /// <summary>
        /// The private constructor lets only the nested records derive from DeleteOutcome, which
        /// limits outcomes to Success, NeedsConfirm and Failure.
        /// </summary>
        private DeleteOutcome()
        {
        }

        /// <summary>删除成功。</summary>
        public sealed record Success : DeleteOutcome;

        /// <summary>需要用户确认。</summary>
        public sealed record NeedsConfirm(string Message) : DeleteOutcome;

        /// <summary>删除失败。</summary>
        public sealed record Failure : DeleteOutcome;
    }

    /// <summary>
    /// Immutable bundle of one open request; PresetPlaylist and PlaylistProvider are both nullable,
    /// and CommitSelection is carried along as a callback.
    /// </summary>
    private sealed record OpenRequest(
        string PickCode,
        string FileName,
        int? KnownProgress,
        IReadOnlyList<MediaListItem>? PresetPlaylist,
        Func<Task<IReadOnlyList<MediaListItem>>>? PlaylistProvider,
        FileSort ListSort,
        string ListCid,
        Action CommitSelection);

    partial void OnEngineStateChanged(EngineState value)
    {
        // The system is kept awake in the three states where media is being fetched or played; any
        // other state releases the inhibition.
        var keepAwake = value == EngineState.Loading || value == EngineState.Buffering || value == EngineState.Playing;
        UpdateSleepInhibition(keepAwake);

        var loading = value == EngineState.Loading;
        // The loading timer runs only outside disc mode; a non-null token source means one is
        // already running, so repeated Loading notifications don't start a second.
        if (loading && !_isDiscMode)
        {
            if (_loadingTimerCts == null)
                StartLoadingTimer();
        }
        else
        {
            // Any state other than Loading, or Loading in disc mode, stops the timer.
            StopLoadingTimer();
        }

        // 缓冲时延迟显示遮罩，加载时立即显示。
        if (value == EngineState.Buffering)
        {
            // A delayed reveal starts only if none is pending and the overlay is hidden; keeping
            // the token source in the field lets a later state change cancel it.
            if (_bufferOverlayCts == null && !BufferOverlayVisible)
            {
                var cts = new CancellationTokenSource();
                _bufferOverlayCts = cts;
                RunBufferOverlayDelayAsync(cts);
            }
            // Returning here leaves a pending delay running, unlike the cancellation below.
            return;
        }

        // Leaving Buffering signals any pending reveal to stop and clears the field so the next
        // Buffering state can start a fresh one.
        _bufferOverlayCts?.Cancel();
        _bufferOverlayCts = null;
        if (loading)
        {
            // Loading shows the overlay at once, with no delay.
            BufferOverlayVisible = true;
            return;
        }
        // Every other state, such as Playing, hides it.
        if (BufferOverlayVisible)
            BufferOverlayVisible = false;
    }

    partial void OnRateChanged(float oldValue, float newValue)
    {
        if (newValue == oldValue)
            return;
        // With no engine yet, the rate is only kept on the property.
        if (_currentEngine != null)
            _currentEngine.Rate = newValue;
        // The external subtitle clock is pushed again so subtitle timing follows the new rate.
        PushExternalSubtitleClock();
    }

    partial void OnVolumeChanged(float oldValue, float newValue)
    {
        if (newValue == oldValue)
            return;
        // Volume and gain both go through ApplyVolume, so a change to either one re-applies the
        // output level.
        ApplyVolume();
        _prefs.SetVolume(newValue);
    }

    partial void OnAudioGainChanged(float oldValue, float newValue)
    {
        if (newValue == oldValue)
            return;
        ApplyVolume();
        _prefs.SetAudioGain(newValue);
    }

    /// <summary>音画同步调整限制在 ±5 秒。</summary>
    partial void OnAudioDelayChanged(double oldValue, double newValue)
    {
        // Example: setting 7.0 clamps to 5.0 and assigns it back; the nested hook sees old 7.0 and
        // new 5.0 and applies 5.0, while this outer call returns without applying 7.0.
        var clamped = Math.Min(5.0, Math.Max(-5.0, newValue));
        if (clamped != newValue)
        {
            AudioDelay = clamped;
            return;
        }
        if (newValue == oldValue)
            return;
        ApplyAudioDelay();
    }

    partial void OnEqPresetChanged(AudioEQPreset oldValue, AudioEQPreset newValue)
    {
        if (newValue == oldValue)
            return;
        ApplyEqualizer();
        _prefs.SetEqPresetRaw(AudioEQPresetExtensions.ToRawValue(newValue));
    }

    partial void OnPlayModeChanged(PlayMode value)
    {
        // Play mode is saved as its raw value, with no unchanged-value check.
        _prefs.SetPlayModeRaw(PlayModeExtensions.ToRawValue(value));
    }

    partial void OnColorEQChanged(ColorEQ oldValue, ColorEQ newValue)
    {
        if (newValue == oldValue)
            return;
        _prefs.SetColorEq(newValue);
        ApplyColorEQ();
    }

    partial void OnSkipIntroSecondsChanged(int value)
    {
        PersistSkipIntro(value);
    }

    partial void OnSkipOutroSecondsChanged(int value)
    {
        PersistSkipOutro(value);
    }

    partial void OnActivePanelChanged(PlayerSidePanel? value)
    {
        // Only opening the playlist panel triggers a progress sync; closing it or switching to
        // another panel does nothing.
        if (value == PlayerSidePanel.Playlist)
            SyncCurrentPlaylistProgress(true, false);
    }

    partial void OnSubtitleFontSizePtChanged(int value)
    {
        // An out-of-range size is replaced by the clamped value; the re-entered hook then persists
        // it, so only clamped sizes reach the preferences.
        var clamped = SubtitleStyle.ClampFontSize(value);
        if (clamped != value)
        {
            SubtitleFontSizePt = clamped;
            return;
        }
        PersistSubtitleStyle();
    }

    partial void OnSubtitlePositionIndexChanged(int value)
    {
        PersistSubtitleStyle();
    }

    /// <summary>字幕同步偏移取一位小数。</summary>
    partial void OnSubtitleSyncOffsetChanged(double value)
    {
        // Example: 1.25 rounds away from zero to 1.3, and -1.25 to -1.3; the rounded value is
        // assigned back, and the nested hook persists and pushes it while this call returns.
        var rounded = Math.Round(value, 1, MidpointRounding.AwayFromZero);
        if (Math.Abs(rounded - value) > double.Epsilon)
        {
            SubtitleSyncOffset = rounded;
            return;
        }
        // The offset is saved with the subtitle style and also pushed to the external subtitle
        // clock.
        PersistSubtitleStyle();
        PushExternalSubtitleClock();
    }

    partial void OnSubtitleColorHexChanged(int value)
    {
        PersistSubtitleStyle();
    }

    partial void OnSubtitleEffectIndexChanged(int value)
    {
        PersistSubtitleStyle();
    }

    partial void OnSubtitleEncodingChanged(string value)
    {
        _prefs.SetSubtitleEncoding(value);
        ReapplySubtitleEncoding();
    }

    partial void OnBottomProgressEnabledChanged(bool value)
    {
        _prefs.SetBottomProgress(value);
    }

    /// <summary>
    /// These last two hooks only persist the setting; nothing is applied to the running engine
    /// here.
    /// </summary>
    partial void OnPreferSoftwareDecodeChanged(bool value)
    {
        _prefs.SetSoftwareDecode(value);
    }
}
