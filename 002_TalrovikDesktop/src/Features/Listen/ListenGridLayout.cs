/*
 * Computes the listen page's card grid. Columns turns the available width into a column count.
 * CardWidth divides the remaining width among those columns, and SnapCardWidth floors that width
 * to whole pixels.
 */
using Avalonia;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// 听歌页卡片网格布局参数。
/// </summary>
internal static class ListenGridLayout
{
    /// <summary>网格外侧边距。</summary>
    public const double Pad = 20;

    public const double Spacing = 16;

    /// <summary>期望卡片最小宽度；列数由窗口可用宽度推导。</summary>
    public const double MinCard = 150;

    /// <summary>列数下限。</summary>
    public const int MinColumns = 5;

    /// <summary>
    /// 每列约占 166px（MinCard + Spacing），列数由可用宽度推导，且不少于
    /// <see cref="MinColumns"/>。
    /// </summary>
    public static int Columns(double width)
    {
        if (width <= 0)
        {
            return MinColumns;
        }

        // 166 = MinCard + Spacing，窗口可用宽度基本不少于一列视作可挤一列。
        var raw = (int)Math.Floor((width - Pad * 2 + Spacing) / (MinCard + Spacing));

        // For width 1200, raw is floor(1176 / 166) = 7. For width 600, raw is 3, which is then
        // raised to MinColumns, 5.
        return Math.Max(MinColumns, Math.Max(1, raw));
    }

    public static double CardWidth(double width, int columns)
    {
        var w = width - Pad * 2 - (columns - 1) * Spacing;

        // For width 600 with 5 columns, w is 560 - 64 = 496, so each card is 99.2; results below
        // 80 are clamped to 80.
        return Math.Max(80, w / Math.Max(1, columns));
    }

    /// <summary>整像素宽度消除卡片间亚像素空隙。</summary>
    public static double SnapCardWidth(double width, int columns)
    {
        return Math.Floor(CardWidth(width, columns));
    }

    public static Thickness GridMargin => new(Pad, Pad, 4, Pad);
}
