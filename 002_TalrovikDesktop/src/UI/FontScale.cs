/*
 * Turns a font-size level and the system text scale into a multiplier and a size rounded to half a
 * pixel. Levels index FactorTable after clamping.
 */
using System;
using System.Collections.Generic;

namespace Talrovik.Desktop.UI;

/// <summary>字体大小等级的缩放系数表与缩放公式:文字按等级、基线倍数与系统文字缩放共同放大
/// (上限 <see cref="MaxFactor"/>),图标走 <see cref="ScaledIcon"/> 只按等级放大。</summary>
public static class FontScale
{
    public const int DefaultLevel = 1;
    /// <summary>文字缩放的基线倍数。</summary>
    public const double BaselineFactor = 1.0769230769230769;
    public const double MaxFactor = 1.5;
    public const double MinSystemScale = 1d;
    public const double MaxSystemScale = 2.25d;

    /// <summary>等级 → 倍数表。</summary>
    public static IReadOnlyList<double> Factors => FactorTable;

    public static int LevelCount => FactorTable.Length;

    /// <summary>
    /// 0.8 is raised to 1, 3 is lowered to 2.25, and NaN or infinity becomes 1.
    /// </summary>
    public static double SanitizeSystemScale(double raw)
        => double.IsFinite(raw) ? Math.Min(Math.Max(raw, MinSystemScale), MaxSystemScale) : MinSystemScale;

    /// <summary>
    /// Level 1 at system scale 1 gives about 1.077, so 12 becomes 12.92, which rounds to 13. Level
    /// 4 at scale 2 gives about 2.67, which is capped to 1.5.
    /// </summary>
    public static double EffectiveFactor(int level, double systemTextScale)
        => Math.Min(BaselineFactor * Factor(level) * SanitizeSystemScale(systemTextScale), MaxFactor);

    /// <summary>把文字的固定设计像素按等级与系统文字缩放放大,四舍五入到半像素。</summary>
    public static double Scaled(double size, int level, double systemTextScale)
        => !double.IsFinite(size) || size <= 0
            ? size
            : Math.Round(size * EffectiveFactor(level, systemTextScale) * 2, MidpointRounding.AwayFromZero) / 2;

    /// <summary>图标用的缩放:只乘等级倍数,四舍五入到半像素。</summary>
    public static double ScaledIcon(double size, int level)
        => !double.IsFinite(size) || size <= 0
            ? size
            : Math.Round(size * Factor(level) * 2, MidpointRounding.AwayFromZero) / 2;

    /// <summary>把任意输入钳进定义域 [0, LevelCount - 1]。</summary>
    public static int Clamp(int level) => Math.Min(Math.Max(level, 0), FactorTable.Length - 1);

    /// <summary>等级对应的倍数;越界等级按钳位处理。</summary>
    public static double Factor(int level) => FactorTable[Clamp(level)];

    /// <summary>
    /// Indexed directly by level, so the default level 1 maps to 1.0.
    /// </summary>
    private static readonly double[] FactorTable = { 0.9, 1.0, 1.08, 1.16, 1.24 };
}
