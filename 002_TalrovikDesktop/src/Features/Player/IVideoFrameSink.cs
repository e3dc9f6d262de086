using Avalonia;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Receives decoded frames and subtitle bitmaps. Most members have defaults, so a plain sink only
/// needs the four core methods.
/// </summary>
public interface IVideoFrameSink
{
    void PushFrame(VideoFrameData frame);
    void SetVideoGravity(PlayerVideoGravity gravity);
    void SetColorFilters(ColorEQ? filters);
    void Clear();
    /// <summary>Zero-delay-switch support: before a soft audio-engine swap (audio device / sync
    /// mode), discard the picture staged for the OLD timeline — the swap re-anchors the avsync
    /// clock, and the render thread must not draw one stale frame in between.</summary>
    void DropPendingFrames() { }
    /// <summary>Teardown barrier: await any already-queued render work before the session closes.
    /// The default drops pending frames and completes at once.</summary>
    Task QuiescePendingFramesAsync() { DropPendingFrames(); return Task.CompletedTask; }

    /// <summary>Physical pixel size of the present target. Zero until resolved.</summary>
    PixelSize TargetPixelSize => PixelSize.Zero;

    /// <summary>The present point's applied lead in seconds. Sinks without a measured lead keep
    /// the 1/120 s default.</summary>
    double PresentationLeadSeconds => 0.0083;

    /// <summary>Count of presented frames, or -1 before the first one.</summary>
    long PresentedFrameCount => -1;

    /// <summary>Measured display interval shared with the engine's drop horizon; NaN until measured.</summary>
    double DisplayIntervalSeconds => double.NaN;

    /// <summary>
    /// Default NaN: no presented timestamp is known.
    /// </summary>
    double LastPresentedPtsSeconds => double.NaN;

    /// <summary>GPU pull request of the sink. Null keeps the planar byte[] path.</summary>
    GpuPresentRequest? GpuPresentRequest => null;

    /// <summary>GPU present readiness barrier - a completed task unless the sink is mid
    /// (re)init. The pull thread waits on it before each TryReadNextVideoFrameGpu.</summary>
    Task GpuPresentationReady => Task.CompletedTask;

    /// <summary>
    /// Sinks that do not override this silently drop bitmap subtitles.
    /// </summary>
    void PushSubtitleBitmap(SubtitleCueData cue) { }
}
