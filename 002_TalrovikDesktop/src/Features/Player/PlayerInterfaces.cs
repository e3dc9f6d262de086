/*
 * Declares the contracts the player code depends on for subtitle rendering, GPU frame hand-off,
 * seek-preview decoding, loopback HLS serving, window hosting and media download, along with
 * subtitle renderer factory delegates and the audio play modes.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zalbelor.Net;
using Microsoft.Extensions.Logging;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Renders an external subtitle track as images.
/// </summary>
public interface IExternalSubtitleRenderer
{
    /// <summary>
    /// OnImage is a settable callback typed as object?, so the image payload type is left to each
    /// renderer.
    /// </summary>
    Action<object?>? OnImage { get; set; }
    /// <summary>
    /// UpdateClock takes both the media time and the playback rate.
    /// </summary>
    void UpdateClock(double mediaTime, double rate);
    void StopRendering();
}

public interface IExternalSubtitleSession : IDisposable
{
    /// <summary>
    /// TryRender follows the Try pattern: the bool tells whether frame was filled for the given
    /// millisecond time nowMs.
    /// </summary>
    bool TryRender(long nowMs, out ExternalSubtitleFrame frame);
}

public interface IGpuFrameOwner
{
    bool TryClaimGpuFrame(VideoFrameData frame);
}

public interface ISeekThumbnailSession : IDisposable
{
    /// <summary>
    /// Open returns an int status, and playbackCachePath may be left out, in which case it defaults
    /// to null.
    /// </summary>
    int Open(string url, string userAgent, string cookie, string referer, bool discIso,
             string? playbackCachePath = null);
    void AbortInFlight();
    bool HasVideo { get; }
    string LastError();
    int SetRawOutput(bool asBgra, int maxWidth, int maxHeight);
    int SeekThumb(double seconds);
    /// <summary>
    /// Reads report through VideoReadStatus rather than a bool, so callers can tell end of stream
    /// and a try-again case apart from an error.
    /// </summary>
    VideoReadStatus TryReadNextVideoFrame(out VideoFrameData frame);
}

/// <summary>
/// The explicit values 0 to 3 pin each status's number, so reordering the members does not change
/// them.
/// </summary>
public enum VideoReadStatus
{
    Ok = 0,
    Eof = 1,
    Again = 2,
    Error = 3,
}

public interface IHlsLoopbackServer
{
    Task<int> EnsureListeningAsync(CancellationToken ct);
    /// <summary>
    /// Both publish calls register a playlist under a token with a maxRetained bound, and
    /// PublishSession also attaches content that answers sub-path requests.
    /// </summary>
    void Publish(string token, string playlist, int maxRetained);
    void PublishSession(string token, string playlist, IHlsLoopbackContent content, int maxRetained);
}

public interface IHlsLoopbackContent
{
    /// <summary>
    /// Resolves one sub-path to a response; the nullable result allows a request that has no
    /// content.
    /// </summary>
    Task<HlsLoopbackResponse?> GetAsync(string subPath, CancellationToken ct);
}

public interface IHlsMasterProxy
{
    /// <summary>
    /// Serves a complete HLS playlist from a loopback URL.
    /// </summary>
    Task<Uri> ServeAsync(string playlist, CancellationToken ct = default);

    /// <summary>
    /// Serves <paramref name="mediaPlaylist"/> from a loopback URL, with its
    /// segments delivered through <paramref name="segments"/>.
    /// </summary>
    Task<Uri> ServeSessionAsync(string mediaPlaylist,
                                IHlsLoopbackContent segments,
                                CancellationToken ct = default);
}

public interface IVideoPlayerHost
{
    void PresentWindow(VideoPlayerViewModel model, string title);
    void CloseWindow();
    void ShowMembershipGuide(Zalbelor.Net.Video.PlayTip tip);
}

public interface IMiniPlayerWindow
{
    void Show(AudioPlayerViewModel model, Action onRestore, Action onClose);
    void Hide();
    void Close();
}

public interface IMediaDownloader
{
    Task<byte[]> DownloadAsync(Uri url,
                               IReadOnlyDictionary<string, string>? headers,
                               CancellationToken ct = default);
}

/// <summary>
/// One factory per external subtitle format: ASS takes text content, a type string and the video
/// size, PGS takes raw bytes, and VobSub needs both the sub and idx byte arrays.
/// </summary>
public delegate IExternalSubtitleRenderer ExternalAssRendererFactory(string content, string type, PixelSize videoSize);
public delegate IExternalSubtitleRenderer ExternalPgsRendererFactory(byte[] data);
public delegate IExternalSubtitleRenderer ExternalVobSubRendererFactory(byte[] sub, byte[] idx);

/// <summary>
/// Playback order of the audio player.
/// </summary>
public enum AudioPlayMode
{
    /// <summary>
    /// Declared order gives the underlying values, from ListLoop 0 to Single 5.
    /// </summary>
    ListLoop,
    ShuffleLoop,
    SingleLoop,
    Sequential,
    Shuffle,
    Single,
}

internal enum DbSliderStyle { Compact, Full }
