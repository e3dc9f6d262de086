/*
 * Maps the numeric rating_type codes to named platforms and gives each one a display name. The
 * codes are sparse, so casting an unlisted number produces an enum value with no name.
 */
using System;

namespace Zalbelor.Net.Listen;

/// <summary>评分平台（<c>extra.ratings[].rating_type</c>）。</summary>
public enum ListenRatingPlatform
{
    /// <summary>IMDB，外链 https://www.imdb.com/title/{imdb_id}（tt 前缀）。</summary>
    Imdb = 0,

    /// <summary>豆瓣，外链 https://movie.douban.com/subject/{value}。</summary>
    Douban = 2,

    /// <summary>猫眼，外链 https://m.maoyan.com/movie/{value}。</summary>
    Maoyan = 4,

    /// <summary>烂番茄，外链 https://www.rottentomatoes.com/m/{value}。</summary>
    RottenTomatoes = 5,

    /// <summary>优酷，外链 https://v.youku.com/v_show/id_{value}。</summary>
    Youku = 11,

    /// <summary>115 生活（原生评分），无外链。</summary>
    P115 = 13
}

/// <summary>评分平台展示名（豆瓣/猫眼/烂番茄/优酷/115生活/IMDB）。</summary>
public static class ListenRatingPlatformExtensions
{
    /// <summary>
    /// Returns the Chinese label for each declared member; any other value, such as one cast from
    /// the unlisted code 3, throws ArgumentOutOfRangeException.
    /// </summary>
    public static string Name(this ListenRatingPlatform platform) => platform switch
    {
        ListenRatingPlatform.Douban => "豆瓣",
        ListenRatingPlatform.Maoyan => "猫眼",
        ListenRatingPlatform.RottenTomatoes => "烂番茄",
        ListenRatingPlatform.Youku => "优酷",
        ListenRatingPlatform.P115 => "115生活",
        ListenRatingPlatform.Imdb => "IMDB",
        _ => throw new ArgumentOutOfRangeException(nameof(platform), platform, null)
    };
}
