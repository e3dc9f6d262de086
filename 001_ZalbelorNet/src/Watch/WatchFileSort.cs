namespace Zalbelor.Net.Watch;

/// <summary>「最近播放的视频」列表排序列（WEB <c>get_watch_video_list</c> 的 <c>sort</c> 取值）。</summary>
public enum WatchFileSort
{
    UploadTime,
    FileName,
    FileSize,
    RelatedTime,
    /// <summary>WEB 列表接口接受的 <c>custom_sort</c>，并非 UI"自定义排序"；实测其顺序仍为按播放时间。</summary>
    Custom,
    /// <summary>按码率（选集播放列表）。</summary>
    BitRate,
}

/// <summary><see cref="WatchFileSort"/> 到 WEB <c>sort</c> 取值（未知值抛出 <see cref="ArgumentOutOfRangeException"/>）。</summary>
public static class WatchFileSortExtensions
{
    /// <summary>
    /// These strings go to the server's sort parameter. The names differ from the members:
    /// RelatedTime sends created_time and UploadTime sends user_ptime.
    /// </summary>
    public static string RawValue(this WatchFileSort sort) => sort switch
    {
        WatchFileSort.UploadTime => "user_ptime",
        WatchFileSort.FileName => "file_name",
        WatchFileSort.FileSize => "file_size",
        WatchFileSort.RelatedTime => "created_time",
        WatchFileSort.Custom => "custom_sort",
        WatchFileSort.BitRate => "bit_rate",
        _ => throw new ArgumentOutOfRangeException(nameof(sort), sort, null)
    };
}
