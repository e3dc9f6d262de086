using System.Collections.Generic;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Watch;

/// <summary>
/// Presents the video player.
/// </summary>
public interface IWatchVideoPlayer
{
    /// <summary>
    /// Opens the player on the given item, along with a playlist and a share context.
    /// </summary>
    void Open(FileItem item, IReadOnlyList<WatchPlaylistEntry> playlist, WatchDetailShareContext detailShare);
}
