/*
 * Maps each ListenSection value to its fixed Chinese display title; any value outside the four
 * handled cases throws ArgumentOutOfRangeException.
 */
using System;

namespace Zalbelor.Net.Listen;

public static class ListenSectionExtensions
{
    /// <summary>
    /// 视图栏目标题。
    /// </summary>
    public static string Title(this ListenSection section) => section switch
    {
        ListenSection.Recent => "最近在听",
        ListenSection.Collection => "自建听单",
        ListenSection.Added => "最近添加",
        ListenSection.Unlistened => "还未听过",
        _ => throw new ArgumentOutOfRangeException(nameof(section), section, null),
    };
}
