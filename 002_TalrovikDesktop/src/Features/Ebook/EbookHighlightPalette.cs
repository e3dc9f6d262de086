/*
 * Turns the highlight colour and style enums into Avalonia colours, localised menu labels and
 * painter decoration styles, with Pickable fixing the menu order. Each switch sends unlisted
 * values to red or to Background, so labels, colours and drawn styles fall back together.
 */
using Avalonia.Media;
using Zalbelor.Net.Ebook.Reader;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>划线右键菜单的色板，以及几何模型与绘制层约定的渲染解析</summary>
public static class EbookHighlightPalette
{
    /// <summary>菜单显示顺序：红橙黄绿蓝紫</summary>
    public static IReadOnlyList<HighlightColor> Pickable { get; } =
    [
        HighlightColor.Red,
        HighlightColor.Orange,
        HighlightColor.Yellow,
        HighlightColor.Green,
        HighlightColor.Blue,
        HighlightColor.Purple,
    ];

    /// <summary>
    /// 绘制层的渲染约定：Ebook 几何模型只带颜色枚举，具体的 Avalonia 颜色值在这里解析。
    /// </summary>
    public static Color Resolve(HighlightColor color) => color switch
    {
        HighlightColor.Red => Color.FromRgb(240, 68, 56),
        HighlightColor.Orange => Color.FromRgb(255, 152, 0),
        HighlightColor.Yellow => Color.FromRgb(255, 193, 7),
        HighlightColor.Green => Color.FromRgb(76, 175, 80),
        HighlightColor.Blue => Color.FromRgb(39, 119, 248),
        HighlightColor.Purple => Color.FromRgb(171, 71, 188),
        _ => Color.FromRgb(240, 68, 56),
    };

    /// <summary>批注（想法）使用的统一颜色</summary>
    public static Color NoteColor => Color.FromRgb(142, 142, 147);

    /// <summary>
    /// Labels are looked up through L.T with the Chinese text as the key; an unlisted colour is
    /// labelled red, the same colour Resolve draws for it.
    /// </summary>
    public static string DisplayName(HighlightColor color)
    {
        return color switch
        {
            HighlightColor.Red => Talrovik.Desktop.Localization.L.T("红色"),
            HighlightColor.Orange => Talrovik.Desktop.Localization.L.T("橙色"),
            HighlightColor.Yellow => Talrovik.Desktop.Localization.L.T("黄色"),
            HighlightColor.Green => Talrovik.Desktop.Localization.L.T("绿色"),
            HighlightColor.Blue => Talrovik.Desktop.Localization.L.T("蓝色"),
            HighlightColor.Purple => Talrovik.Desktop.Localization.L.T("紫色"),
            _ => Talrovik.Desktop.Localization.L.T("红色"),
        };
    }

    /// <summary>
    /// An unlisted style is labelled Background, matching ToDecorationStyle, so the label shown
    /// agrees with what the painter draws.
    /// </summary>
    public static string DisplayName(HighlightStyle style)
    {
        return style switch
        {
            HighlightStyle.Background => Talrovik.Desktop.Localization.L.T("背景"),
            HighlightStyle.Underline => Talrovik.Desktop.Localization.L.T("下划线"),
            HighlightStyle.Wavy => Talrovik.Desktop.Localization.L.T("波浪线"),
            _ => Talrovik.Desktop.Localization.L.T("背景"),
        };
    }

    /// <summary>划线样式到装饰样式的映射</summary>
    public static EbookDecorationStyle ToDecorationStyle(HighlightStyle style) => style switch
    {
        HighlightStyle.Background => EbookDecorationStyle.Background,
        HighlightStyle.Underline => EbookDecorationStyle.Underline,
        HighlightStyle.Wavy => EbookDecorationStyle.Wavy,
        _ => EbookDecorationStyle.Background,
    };
}
