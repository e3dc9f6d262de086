namespace Talrovik.Desktop.Features.Player;

public interface IFFCoreVideoSession : IDisposable
{
    /// <summary>
    /// The implementation shown treats only 0 as a successful open.
    /// </summary>
    int Open(string url, string userAgent, string cookie, string referer, double startAt, bool discIso, string cachePath, long cacheCapBytes);
    /// <summary>Close the current media but keep the session/handle alive, so the user can pick
    /// a different file (drag-and-drop onto the open window) and Open again.</summary>
    void Close();
    string LastError();
    double DurationSec { get; }
    bool HasVideo { get; }
    bool HasAudio { get; }
    double VideoFps { get; }
    int AudioSampleRate { get; }
    IReadOnlyList<string> AudioTrackTitles { get; }
    IReadOnlyList<EngineSubtitleTrack> SubtitleTracks { get; }

    /// <summary>容器级 chapters。格式 <c>(start_sec, end_sec, title)</c>。</summary>
    IReadOnlyList<EngineChapter> Chapters { get; }

    long NetworkBytesTotal { get; }
    VideoReadStatus TryReadNextVideoFrame(out VideoFrameData frame);
    int AudioOutStart();
    void AudioOutStop();
    void AudioOutPause(bool paused);
    void AudioOutSetVolume(float volume);
    double AudioClockSec { get; }
    /// <summary>Re-anchor the audio clock to the current playback position. Must be called after
    /// swapping the audio output backend, as the lib only seeds it on seek while running.</summary>
    void AudioClockReset(double basePts);
    int Seek(double seconds);
    /// <summary>Seek with a to-the-frame decode forward to the target, so video resumes at the exact
    /// target instead of the preceding keyframe. Used by the frame-step (comma/period) path.</summary>
    int SeekPrecise(double seconds);
    int SetRate(float rate);
    int SetEqualizer(bool enabled, float preamp, IReadOnlyList<float> gains);
    int SetTonemap(bool enabled);
    int SetRawOutput(bool asBgra, int maxWidth, int maxHeight);
    int SelectAudioTrack(int index);
    void SelectSubtitleTrack(int index);
    void SetStreamCookie(string cookie);
    void SetRefreshUrlHandler(Func<string, string?>? handler);

    /// <summary>Decode backend preference: true = software only; default (false) = try
    /// platform hardware decode. Implementations without a hardware path ignore it.</summary>
    void SetDecodePreference(bool forceSoftware) { }
    /// <summary>
    /// These default members let a session without hardware or GPU paths satisfy the interface, and
    /// each default reports that path as absent.
    /// </summary>
    bool HardwareDecodeAvailable => false;

    /// <summary>True when the open chose a platform hardware decoder for video.</summary>
    bool VideoIsHardware => false;

    /// <summary>The video worker's drop horizon. NaN when there is no drop window.</summary>
    double VideoDropUntil => double.NaN;

    /// <summary>Switch the GPU output mode. 0=ok; -1=error. Implementations without a GPU path
    /// return -1.</summary>
    int SetGpuOutput(byte[] deviceLuid, bool useNtHandle, int maxWidth, int maxHeight, bool enable) => -1;

    bool GpuOutputActive => false;

    /// <summary>GPU frames are identity only: no planes/strides/bytes are filled.</summary>
    VideoReadStatus TryReadNextVideoFrameGpu(out VideoFrameData frame)
    {
        // Error rather than Again, so a caller is not told to retry for a GPU frame that cannot
        // come.
        frame = null!;
        return VideoReadStatus.Error;
    }

    /// <summary>Pops one demuxed subtitle cue.</summary>
    VideoReadStatus TryReadNextSubtitle(out SubtitleCueData cue)
    {
        // Again with a null cue, so a session without subtitle demuxing looks like an empty queue
        // rather than a failure.
        cue = null!;
        return VideoReadStatus.Again;
    }

    /// <summary>Renders the subtitle bitmap at the given time.</summary>
    VideoReadStatus TryRenderSubtitleAt(double seconds, out SubtitleCueData cue)
    {
        // Default rendering always fails, with a null cue.
        cue = null!;
        return VideoReadStatus.Error;
    }

    /// <summary>Teardown: gag every audio path before disposal so the drain thread cannot
    /// play audio again. Must precede AudioOutStop.</summary>
    void MuteForTeardown() { }

    /// <summary>Background-mute variant: publishes the mute and returns the mute task.</summary>
    Task MuteForTeardownAsync()
    {
        // The default mutes inline and returns an already completed task, so awaiting it adds no
        // wait.
        MuteForTeardown();
        return Task.CompletedTask;
    }

    /// <summary>Teardown: sever native I/O callbacks.</summary>
    void DetachIo() { }

    /// <summary>
    /// Defaults: output is reported running and nothing is buffered, so a session without these
    /// queries never looks stalled.
    /// </summary>
    bool AudioOutRunning => true;
    double AudioBufferedSec => 0;
    bool ReopenInFlight => false;
    /// <summary>
    /// Defaults to the general buffered figure when there is no separate ring measure.
    /// </summary>
    double AudioRingBufferedSec => AudioBufferedSec;
    bool Net403Seen => false;
    /// <summary>
    /// Returns how many rate switches were written into the two arrays; the default reports none.
    /// </summary>
    int TakeAudioRateSwitches(double[] clocks, float[] rates) => 0;
    /// <summary>
    /// By default no seek failure is treated as retryable.
    /// </summary>
    bool SeekResultIsRetryable(int result) => false;
    void SetPresentFloor(double seconds) { }

    /// <summary>Picture adjustment has its own native path; it must not reopen or trigger buffering.</summary>
    int SetColorEq(int brightness, int contrast, int saturation, int hue, int gamma) => 0;
}
