/*
 * Maps the six listed rating platforms to their Chinese display names. Any other value, such as an
 * integer cast to the enum, throws ArgumentOutOfRangeException.
 */
namespace Zalbelor.Net.Watch;

/// <summary>评分平台的显示名称。</summary>
public static class WatchRatingPlatformExtensions
{
    public static string Name(this WatchRatingPlatform platform) => platform switch
    {
        WatchRatingPlatform.Douban => "豆瓣",
        WatchRatingPlatform.Maoyan => "猫眼",
        WatchRatingPlatform.RottenTomatoes => "烂番茄",
        WatchRatingPlatform.Youku => "优酷",
        WatchRatingPlatform.P115 => "115生活",
        WatchRatingPlatform.Imdb => "IMDB",
        _ => throw new ArgumentOutOfRangeException(nameof(platform), platform, null),
    };
}
