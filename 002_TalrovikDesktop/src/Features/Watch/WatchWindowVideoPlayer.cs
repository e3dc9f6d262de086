/*
 * Opens a chosen video in the shell's player window, rebuilding the watch playlist as player list
 * items; the shell is looked up only when a video is opened, so the player can be created before
 * the shell exists.
 */
using Zalbelor.Net.Files;
using Zalbelor.Net.Video;

namespace Talrovik.Desktop.Features.Watch;

/// <summary>
/// <see cref="IWatchVideoPlayer"/> 的宿主实现：把选集交给壳层的 <see cref="WindowOrchestrator.OpenVideoPlayer"/> 播放
/// （与 <c>ListenWindowAudioPlayer</c> 同样在调用时才解析壳层）。
/// </summary>
public sealed class WatchWindowVideoPlayer(Func<WindowOrchestrator?> windows) : IWatchVideoPlayer
{
    /// <summary>
    /// Defaults to the shell held by the app-wide services, resolved anew on every call.
    /// </summary>
    public WatchWindowVideoPlayer()
        : this(() => AppServices.Instance?.Windows)
    {
    }

    public void Open(FileItem item, IReadOnlyList<WatchPlaylistEntry> playlist, WatchDetailShareContext detailShare)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(playlist);
        // Copies each entry field by field; PlayDuration is cast to int.
        var preset = playlist.Select(e => new MediaListItem
        {
            FileId = e.FileId, Name = e.Name, PickCode = e.PickCode, Size = e.Size,
            PlayDuration = (int)e.PlayDuration, CoverUrl = e.CoverUrl, Definition = e.Definition,
        }).ToList();
        // Passes the single item at index 0 and the preset list; if no shell is available yet, the
        // call does nothing.
        windows()?.OpenVideoPlayer([item], 0, detailShare: detailShare, presetPlaylist: preset);
    }
}
