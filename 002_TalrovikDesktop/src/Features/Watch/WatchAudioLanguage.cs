/*
 * Exposes two static read-only lists of language labels, built once; every label in Common also
 * appears in All, so choices from either list match.
 */
using System.Collections.Generic;

namespace Talrovik.Desktop.Features.Watch;

/// <summary>歌曲语种选项：常用项与完整列表。</summary>
internal static class WatchAudioLanguage
{
    public static IReadOnlyList<string> Common { get; } =
        ["国语", "粤语", "英语", "日语", "韩语", "纯音乐"];

    /// <summary>
    /// Common's labels are repeated here rather than spread in, so edit both lists together.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        "国语", "普通话", "粤语", "闽南语", "客家话", "中文", "英语", "日语", "韩语", "法语",
        "德语", "西班牙语", "意大利语", "葡萄牙语", "俄语", "阿拉伯语", "泰语", "越南语", "印地语", "印尼语",
        "马来语", "土耳其语", "荷兰语", "瑞典语", "挪威语", "丹麦语", "芬兰语", "希腊语", "波兰语", "捷克语",
        "匈牙利语", "希伯来语", "乌克兰语", "蒙古语", "藏语", "维吾尔语", "拉丁语", "世界语", "纯音乐", "其他",
    ];
}
