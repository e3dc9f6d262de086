namespace Zalbelor.Net.Watch;

/// <summary>影视 channel（why=watch）。</summary>
public static class WatchChannel
{
    /// <summary>
    /// Channel 5 is sent as the channel for watch requests; listen uses 1.
    /// </summary>
    public const int Watch = 5; // 影视
}

/// <summary>影视保存目录分区（watch/index 的 section 参数）。</summary>
public enum WatchSection
{
    /// <summary>
    /// The section numbers match ListenSection, but they belong to the watch/index endpoint.
    /// </summary>
    Recent = 0,      // 最近播放
    Collection = 1,  // 我的收藏
    Added = 2,       // 近期添加
    Unlistened = 3   // 未看
}

/// <summary>平台评分行平台 ID（obj.json[i].id）。</summary>
public enum WatchRatingPlatform
{
    /// <summary>
    /// The IDs start at 1 and mirror ListenRatingPlatform; changes must be made in both.
    /// </summary>
    Douban = 1,
    Maoyan = 2,            // 猫眼
    RottenTomatoes = 3,    // 烂番茄
    Youku = 4,             // 优酷
    P115 = 5,              // 115
    Imdb = 6,
}
