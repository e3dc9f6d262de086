using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Platform.Accessibility;

/// <summary>
/// 文字大小百分比与缩放系数的单一换算点。
/// 默认 <b>100 = 无缩放</b>（<see cref="Default"/>）。
/// </summary>
public static class TextScalePercent
{
    /// <summary>无缩放 —— 文字原样。</summary>
    public const int Default = 100;

    /// <summary>
    /// 系统百分比 → 缩放系数，经 <see cref="FontScale.SanitizeSystemScale" /> 校正。
    /// </summary>
    public static double ToFactor(int percent) =>
        FontScale.SanitizeSystemScale(percent / 100.0);
}
