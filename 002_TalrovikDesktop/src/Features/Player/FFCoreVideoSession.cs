/*
 * Wraps one native FFCore handle and turns its raw frames, subtitle cues and track lists into the
 * app's own types. Open resets the cached track lists and reads the decode preference and adapter
 * LUID at that moment, so both must be set before Open to take effect. Each track list is built
 * once per successful open and dropped again by Close or the next Open. After a teardown mute,
 * later attempts to start or unpause audio are ignored, and GPU frames carry this session as owner
 * so the sink can claim them through the handle.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Zalbelor.Net.Player.Native;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

internal sealed class FFCoreVideoSession : IFFCoreVideoSession, IGpuFrameOwner
{
    /// <summary>
    /// Guards the lazy creation of the single teardown mute task, so that concurrent mute calls
    /// share one task.
    /// </summary>
    private readonly object _teardownMuteGate = new();
    /// <summary>
    /// Created with the session and kept across Close/Open cycles; only Dispose releases it.
    /// </summary>
    private readonly FFCoreHandle _handle = FFCoreHandle.Create();
    /// <summary>
    /// Read only inside Open, so a change made while media is open applies from the next Open.
    /// </summary>
    private volatile bool _forceSwDecode;

    /// <summary>
    /// Static, so one value serves every session; each Open passes the current value to the native
    /// open.
    /// </summary>
    public static long PreferredAdapterLuid;

    /// <summary>
    /// Decides whether CacheAfterOpen may memoize a track list; it is true only after a native open
    /// that returned 0.
    /// </summary>
    private volatile bool _opened;
    private IReadOnlyList<string>? _audioTracks;
    private IReadOnlyList<EngineSubtitleTrack>? _subtitleTracks;
    private IReadOnlyList<EngineChapter>? _chapters;
    /// <summary>
    /// Nothing in this class clears this flag, so once it is set it blocks AudioOutStart and
    /// unpausing for the rest of the session's life.
    /// </summary>
    private volatile bool _teardownMuted;
    private Task? _teardownMuteTask;

    /// <summary>
    /// The sink reaches this through VideoFrameData.GpuOwner; the native side decides the result
    /// from the pool generation, slot and frame id recorded when the frame was read.
    /// </summary>
    public bool TryClaimGpuFrame(VideoFrameData frame) => _handle.TryClaimGpuFrame(
        frame.GpuPoolGen, frame.GpuSlot, frame.GpuFrameId);

    public int Open(string url, string userAgent, string cookie, string referer, double startAt, bool discIso, string cachePath, long cacheCapBytes)
    {
        // Sets up native log redirection before the first native call of an open.
        FFCoreNativeLog.EnsureRedirected();
        // Cleared before the native open so that lists from the previous media are never returned,
        // and a read made during the open is not memoized.
        _opened = false; _audioTracks = null; _subtitleTracks = null; _chapters = null;
        // Decode preference and adapter LUID come from their current field values; the other
        // arguments are fixed literals.
        int rc = _handle.Open(url, userAgent, cookie, referer, startAt, true,
            discIso, cachePath, cacheCapBytes, 0, 0, 0, _forceSwDecode, PreferredAdapterLuid, false, false, false);
        // Only rc 0 counts as opened; any other code goes back to the caller unchanged and track
        // lists stay uncached.
        _opened = rc == 0;
        return rc;
    }

    /// <summary>Software-decode escape hatch. Stored here and passed to the native open on each Open.</summary>
    public void SetDecodePreference(bool forceSoftware) => _forceSwDecode = forceSoftware;

    public bool HardwareDecodeAvailable => _handle.HwDecodeAvailable();

    /// <summary>What the open decided for the video pipeline: true = platform hardware decode;
    /// false = software decode.</summary>
    public bool VideoIsHardware => _handle.VideoIsHardware();

    /// <summary>
    /// Keeps the handle alive for a later Open and clears the caches, so the next media rebuilds
    /// its lists.
    /// </summary>
    public void Close() { _handle.CloseMedia(); _opened = false; _audioTracks = null; _subtitleTracks = null; _chapters = null; }

    public string LastError() => _handle.LastError();

    public double DurationSec => _handle.DurationSec();
    public bool HasVideo => _handle.HasVideo();
    public bool HasAudio => _handle.HasAudio();
    public double VideoFps => _handle.VideoFps();
    public int AudioSampleRate => _handle.AudioSampleRate();

    public IReadOnlyList<string> AudioTrackTitles => CacheAfterOpen(ref _audioTracks, BuildAudioTrackTitles);
    public IReadOnlyList<EngineSubtitleTrack> SubtitleTracks => CacheAfterOpen(ref _subtitleTracks, BuildSubtitleTracks);
    public IReadOnlyList<EngineChapter> Chapters => CacheAfterOpen(ref _chapters, BuildChapters);

    /// <summary>Only memoize a successful open.</summary>
    private IReadOnlyList<T> CacheAfterOpen<T>(ref IReadOnlyList<T>? slot, Func<IReadOnlyList<T>> read)
    {
        if (slot != null) return slot;
        IReadOnlyList<T> value = read();
        if (_opened) slot = value;
        return value;
    }

    public long NetworkBytesTotal => _handle.BytesReceived();

    /// <summary>Forwards the video worker's drop window (see IFFCoreVideoSession).</summary>
    public double VideoDropUntil => _handle.VideoDropUntil();

    private string[] BuildAudioTrackTitles()
    {
        AudioTrackMeta[] metas;
        // If the native library lacks the metadata entry point, this falls back to the plain title
        // list from the handle.
        try { metas = _handle.AudioTrackMetas(); }
        catch (EntryPointNotFoundException) { return _handle.AudioTrackTitles(); }
        var titles = new string[metas.Length];
        for (int i = 0; i < metas.Length; i++)
        {
            string label = AudioTrackLabel.Compose(
                metas[i].ChannelLayout, metas[i].ChannelCount, metas[i].Language, metas[i].Title);
            // An empty composed label falls back to a localized numbered name counted from 1, so
            // index 0 becomes track 1.
            titles[i] = label.Length > 0 ? label : L.F("音轨 {0}", i + 1);
        }
        return titles;
    }

    private EngineSubtitleTrack[] BuildSubtitleTracks()
    {
        (string Label, bool Clean)[] tracks = _handle.SubtitleTracks();
        var result = new EngineSubtitleTrack[tracks.Length];
        for (int i = 0; i < tracks.Length; i++)
            result[i] = new EngineSubtitleTrack(tracks[i].Label, tracks[i].Clean);
        return result;
    }

    private EngineChapter[] BuildChapters()
    {
        (double Start, double End, string Title)[] tracks = _handle.Chapters();
        var result = new EngineChapter[tracks.Length];
        for (int i = 0; i < tracks.Length; i++)
            result[i] = new EngineChapter(tracks[i].Start, tracks[i].End, tracks[i].Title);
        return result;
    }

    public VideoReadStatus TryReadNextVideoFrame(out VideoFrameData frame)
    {
        FFStatus st = _handle.TryReadNextVideoFrameRaw(out RawVideoFrame? raw);
        // Ok with a null frame is treated as Error, as is any status other than Eof or Again;
        // frame is set to null in all of these cases.
        if (st != FFStatus.Ok || raw is null)
        {
            frame = null!;
            return st switch { FFStatus.Eof => VideoReadStatus.Eof, FFStatus.Again => VideoReadStatus.Again, _ => VideoReadStatus.Error };
        }

        // A CPU frame, so IsGpu stays false and the GPU fields keep their defaults.
        frame = new VideoFrameData
        {
            PtsSec = raw.PtsSec,
            Width = raw.Width,
            Height = raw.Height,
            PixFmt = raw.PixFmt,
            ColorMode = raw.ColorMode,
            Planes = raw.Planes,
            Strides = raw.Strides,
            NativePlane0 = raw.NativePlane0,
            NativeStride0 = raw.NativeStride0,
        };
        return VideoReadStatus.Ok;
    }

    /// <summary>
    /// Returns the native result code unchanged.
    /// </summary>
    public int SetGpuOutput(byte[] deviceLuid, bool useNtHandle, int maxWidth, int maxHeight, bool enable)
        => _handle.SetGpuOutput(deviceLuid, useNtHandle, maxWidth, maxHeight, enable);

    public bool GpuOutputActive => _handle.GpuOutputActive();

    public VideoReadStatus TryReadNextVideoFrameGpu(out VideoFrameData frame)
    {
        FFStatus st = _handle.TryReadNextVideoFrameGpu(out GpuVideoFrame? gpu);
        // Maps statuses the same way as the CPU read path.
        if (st != FFStatus.Ok || gpu is null)
        {
            frame = null!;
            return st switch { FFStatus.Eof => VideoReadStatus.Eof, FFStatus.Again => VideoReadStatus.Again, _ => VideoReadStatus.Error };
        }
        // PixFmt stays 0: the GPU frame carries a shared texture, not planes.
        frame = new VideoFrameData
        {
            PtsSec = gpu.PtsSec,
            Width = gpu.Width,
            Height = gpu.Height,
            IsGpu = true,
            GpuSharedHandle = gpu.SharedHandle,
            GpuAcquireKey = gpu.AcquireKey,
            GpuReleaseKey = gpu.ReleaseKey,
            GpuSlot = gpu.Slot,
            GpuPoolGen = gpu.PoolGen,
            GpuFrameId = gpu.FrameId,
            GpuHandleIsNt = gpu.HandleIsNt,
            GpuOwner = this,
        };
        return VideoReadStatus.Ok;
    }

    public VideoReadStatus TryRenderSubtitleAt(double seconds, out SubtitleCueData cue)
    {
        cue = null!;
        // Any non-Ok status, including Eof and Again, becomes Error here, unlike the queue read
        // below; a rendered cue is always a bitmap and its Text stays empty.
        if (_handle.TryRenderAssAt(seconds, out SubtitleCueRaw? raw) != FFStatus.Ok || raw is null)
            return VideoReadStatus.Error;
        cue = new SubtitleCueData
        {
            StartSec = raw.StartSec,
            EndSec = raw.EndSec,
            IsBitmap = true,
            Bitmap = raw.Bitmap,
            BitmapWidth = raw.BitmapWidth,
            BitmapHeight = raw.BitmapHeight,
            BitmapStride = raw.BitmapStride,
        };
        return VideoReadStatus.Ok;
    }

    /// <summary>Thin pop over the native subtitle queue.</summary>
    public VideoReadStatus TryReadNextSubtitle(out SubtitleCueData cue)
    {
        FFStatus st = _handle.TryReadNextSubtitle(out SubtitleCueRaw? raw);
        // Maps Ok with a null cue to Error, and keeps Eof and Again distinct so callers can tell
        // an empty queue from the end of the stream.
        if (st != FFStatus.Ok || raw is null)
        {
            cue = null!;
            return st switch { FFStatus.Eof => VideoReadStatus.Eof, FFStatus.Again => VideoReadStatus.Again, _ => VideoReadStatus.Error };
        }
        cue = new SubtitleCueData
        {
            StartSec = raw.StartSec,
            EndSec = raw.EndSec,
            IsBitmap = raw.IsBitmap,
            Text = raw.Text,
            Bitmap = raw.Bitmap,
            BitmapWidth = raw.BitmapWidth,
            BitmapHeight = raw.BitmapHeight,
            BitmapStride = raw.BitmapStride,
        };
        return VideoReadStatus.Ok;
    }

    /// <summary>Gag before teardown. Idempotent: a repeated call reuses the same mute task.</summary>
    public void MuteForTeardown()
    {
        // The returned task is discarded, so the pause runs in the background; the flag is already
        // set when this call returns.
        MuteForTeardownAsync();
    }

    public Task MuteForTeardownAsync()
    {
        // Publish before the background work, so AudioOutStart/Pause(false) cannot resurrect audio.
        _teardownMuted = true;
        Task muteTask;
        lock (_teardownMuteGate)
        {
            // Under the lock, ??= creates the task only on the first call, and every later call
            // gets that same task. Exceptions from the native pause are swallowed, so the task
            // never faults.
            muteTask = _teardownMuteTask ??= Task.Run(() =>
            {
                try { _handle.AudioOutPause(true); }
                catch { }
            });
        }
        return muteTask;
    }

    public void DetachIo()
    {
        // Tolerates a native library without a DetachIo export by doing nothing.
        try { _handle.DetachIo(); }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>
    /// While muted for teardown, this reports 0 without starting native audio output.
    /// </summary>
    public int AudioOutStart()
        => _teardownMuted ? 0 : _handle.AudioOutStart();

    public bool AudioOutRunning => _handle.AudioOutRunning();
    public double AudioBufferedSec => _handle.AudioBufferedSec();
    public bool ReopenInFlight => _handle.ReopenInFlight();
    public double AudioRingBufferedSec => _handle.AudioRingSec();
    public bool Net403Seen => _handle.Net403Seen();

    public void AudioOutStop()
        => _handle.AudioOutStop();

    public void AudioOutPause(bool paused)
    {
        // Only unpausing is blocked after a teardown mute; pausing still reaches the native side.
        if (!paused && _teardownMuted) return;
        _handle.AudioOutPause(paused);
    }

    public void AudioOutSetVolume(float volume)
        => _handle.AudioOutSetVolume(volume);

    public double AudioClockSec => _handle.AudioClockSec();

    public int TakeAudioRateSwitches(double[] clocks, float[] rates)
        => _handle.AudioOutTakeRateSwitches(clocks, rates);

    public void AudioClockReset(double basePts)
        => _handle.AudioClockReset(basePts);

    public int Seek(double seconds)
        => _handle.Seek(seconds);

    public int SeekPrecise(double seconds)
        => _handle.SeekPrecise(seconds);

    public bool SeekResultIsRetryable(int result) => FFCoreHandle.SeekResultIsRetryable(result);

    public int SetRate(float rate)
        => _handle.SetRate(rate);

    public int SetEqualizer(bool enabled, float preamp, IReadOnlyList<float> gains)
    {
        // Passes an existing float[] through as is; any other list, such as List<float>, is turned
        // into an array first.
        var band = gains as float[] ?? gains.ToArray();
        return _handle.SetEqualizer(enabled, preamp, band);
    }

    public int SetTonemap(bool enabled)
        => _handle.SetTonemap(enabled);

    public void SetPresentFloor(double seconds) => _handle.SetPresentFloor(seconds);

    public int SetRawOutput(bool asBgra, int maxWidth, int maxHeight)
        => _handle.SetRawOutput(asBgra, maxWidth, maxHeight);

    public int SetColorEq(int brightness, int contrast, int saturation, int hue, int gamma)
        => _handle.SetColorEq(brightness, contrast, saturation, hue, gamma);

    /// <summary>
    /// Wraps the Func in the native RefreshUrlHandler delegate type, and null clears the handler.
    /// </summary>
    public void SetRefreshUrlHandler(Func<string, string?>? handler)
        => _handle.SetRefreshUrlHandler(handler == null ? null : new RefreshUrlHandler(reason => handler(reason)));

    public int SelectAudioTrack(int index)
        => _handle.SelectAudioTrack(index);

    public void SelectSubtitleTrack(int index)
        => _handle.SelectSubtitleTrack(index);

    public void SetStreamCookie(string cookie)
        => _handle.SetStreamCookie(cookie);

    /// <summary>
    /// Releases only the handle; muting, stopping audio and detaching I/O are separate calls that
    /// the caller makes.
    /// </summary>
    public void Dispose() => _handle.Dispose();
}
