/*
 * Wraps one native FFCore handle as a seek-thumbnail session. Opening a source clears any earlier
 * abort, then opens with fixed settings and turns on tone mapping if the open succeeds. Native
 * frames and status codes are translated into VideoFrameData and VideoReadStatus. The handle lives
 * as long as the session and is released by Dispose.
 */
using Zalbelor.Net.Player.Native;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 使用 FFCore 的取帧会话（缩略图生成等）。
/// </summary>
internal sealed class FFCoreThumbnailSession : ISeekThumbnailSession
{
    private readonly FFCoreHandle _handle = FFCoreHandle.Create();

    public void AbortInFlight() => _handle.AbortInFlight();

    public int Open(string url, string userAgent, string cookie, string referer, bool discIso,
        string? playbackCachePath = null)
    {
        // Resets the abort flag so an earlier AbortInFlight call does not carry over into this
        // open.
        _handle.ClearAbort();
        // The numeric arguments are the same on every open; only the source, request headers, disc
        // flag and cache path vary.
        var rc = _handle.Open(url, userAgent, cookie, referer, 0.0, false, discIso,
            playbackCachePath, 0L, 1_500_000L, 700_000L, 8_000_000L, false, 0L);
        // Tone mapping is set only when the return code is 0; any nonzero code is returned
        // unchanged.
        if (rc == 0)
        {
            _handle.SetTonemap(true);
        }
        return rc;
    }

    public bool HasVideo => _handle.HasVideo();
    public string LastError() => _handle.LastError();
    public int SetRawOutput(bool asBgra, int maxWidth, int maxHeight) =>
        _handle.SetRawOutput(asBgra, maxWidth, maxHeight);
    public int SeekThumb(double seconds) => _handle.SeekThumb(seconds);

    public VideoReadStatus TryReadNextVideoFrame(out VideoFrameData? frame)
    {
        var st = _handle.TryReadNextVideoFrameRaw(out var raw);
        // An Ok status with a null frame also ends up as Error, since only Eof and Again have
        // their own values.
        if (st != FFStatus.Ok || raw == null)
        {
            frame = null;
            return st switch
            {
                FFStatus.Eof => VideoReadStatus.Eof,
                FFStatus.Again => VideoReadStatus.Again,
                _ => VideoReadStatus.Error,
            };
        }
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

    public void Dispose() => _handle.Dispose();
}
