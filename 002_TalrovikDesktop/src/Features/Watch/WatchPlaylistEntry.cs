namespace Talrovik.Desktop.Features.Watch;

/// <summary>
/// 视频详情页选集列表中的一条可播放/可下载目标。
/// </summary>
public sealed record WatchPlaylistEntry(
    string FileId,
    string Name,
    string PickCode,
    long Size,
    long PlayDuration,
    Uri? CoverUrl,
    int? Definition);

/// <summary>
/// 视频详情页的分享上下文。
/// </summary>
public sealed record WatchDetailShareContext(
    int MultimediaId,
    int ChannelId,
    string Title,
    Uri? CoverUrl,
    long TotalFilesSize);
