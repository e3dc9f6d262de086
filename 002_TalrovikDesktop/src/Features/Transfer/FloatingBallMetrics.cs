using System;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>Single source for floating-ball geometry shared by XAML, window sizing, and tests.</summary>
internal static class FloatingBallMetrics
{
    /// <summary>
    /// The card is inset by this amount on every side of the window, leaving room for the shadow.
    /// </summary>
    internal const double ShadowPadding = 3.6;
    internal const double CardWidth = 164.4;
    internal const double CardOneLineHeight = 38.7;
    internal const double CardTwoLineHeight = 54.1;
    /// <summary>
    /// 38.7 / 2 = 19.35, so both heights keep the one-line pill ends.
    /// </summary>
    internal const double MaxCornerRadius = CardOneLineHeight / 2;
    /// <summary>
    /// 164.4 + 2 * 3.6 = 171.6.
    /// </summary>
    internal const double WindowWidth = CardWidth + ShadowPadding * 2;
    internal const double WindowOneLineHeight = CardOneLineHeight + ShadowPadding * 2;

    /// <summary>
    /// Zero or negative counts get the one-line height.
    /// </summary>
    internal static double CardHeightFor(int lines) => lines >= 2 ? CardTwoLineHeight : CardOneLineHeight;

    /// <summary>Pill ends only; matches XAML <c>MinHeight/2</c> up to <c>MaxCornerRadius</c>.</summary>
    internal static double CornerRadiusFor(int lines) => Math.Min(CardHeightFor(lines) / 2, MaxCornerRadius);

    internal static double WindowHeightFor(int lines) => CardHeightFor(lines) + ShadowPadding * 2;
}
