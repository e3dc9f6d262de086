using System;
using System.Collections.Generic;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// Geometry of the page curl. The fold travels across the turning page's own interval, and the
/// paper between the fold and the far edge wraps around a cylinder of <see cref="CurlRadius"/>.
/// Every helper is static (no framework dependency) so the whole thing is covered by a plain
/// test run.
/// </summary>
public static class EbookPageCurlGeometry
{
    /// <summary>Length of a full page turn, in seconds.</summary>
    public const double Duration = 0.45;

    /// <summary>
    /// Radius of the cylinder the bent paper wraps around, in the same units as the page interval.
    /// </summary>
    public const double CurlRadius = 110;

    /// <summary>Largest tilt, reached when the page is grabbed at its top or bottom edge.</summary>
    public const double MaxTilt = 0.62;

    public const double ShadowSize = 32;
    public const double ShadowAmount = 0.165;

    /// <summary>Darkest a rolled section gets.</summary>
    public const double MaxShade = 0.165;

    public const double MinSettleDuration = 0.14;

    public const double SwipeDistance = 260;

    /// <summary>Past .32 the paper is taken.</summary>
    public const double CommitThreshold = 0.32d;

    /// <summary>Below this the drag is still a scrub.</summary>
    public const double DragThreshold = 6;

    public const double FlickDelta = 8;

    /// <summary>
    /// Half the cylinder's circumference, so the paper wraps through a half turn. With radius 110
    /// this is about 345.6.
    /// </summary>
    public static double RollArc => Math.PI * CurlRadius;

    /// <summary>
    /// Start the motion faster than it finishes so small corner flicks still feel attached.
    /// </summary>
    public static double Ease(double t)
    {
        // Out-of-range input is clamped, so callers may pass raw elapsed-time ratios.
        var clamped = Math.Clamp(t, 0d, 1d);
        // Ease-out curve: t = 0.5 gives about 0.646, so more than half the motion is done at half
        // time.
        return 1d - Math.Pow(1d - clamped, 1.5d);
    }

    /// <summary>Signed, clamped tilt in [-0.62, +0.62].</summary>
    public static double Tilt(double grabRatio) => (0.5 - Math.Clamp(grabRatio, 0d, 1d)) * 2 * MaxTilt;

    /// <summary>
    /// Width the fold travels for a page of this width: the page plus half the roll arc.
    /// </summary>
    public static double Travel(double width) => Math.Max(0, width) + RollArc / 2;

    /// <summary>
    /// The fold's screen x for a page interval at this progress. Forward turns off the RIGHT
    /// edge; backward turns off the LEFT.
    /// </summary>
    public static double FoldX(double left, double right, double progress, bool forward)
    {
        // Travel exceeds the page width so the roll fully clears the far edge at progress 1. For a
        // 600-wide page, travel is about 772.8.
        var travel = Travel(right - left);
        var p = Math.Clamp(progress, 0d, 1d);
        // Forward turns move the fold leftward from the right edge; backward turns move it
        // rightward from the left edge.
        return forward ? right - p * travel : left + p * travel;
    }

    /// <summary>
    /// Where, on the page itself, a strip at screen x is drawn from: the reflection of x about
    /// the middle of the page interval.
    /// </summary>
    public static double MirrorSource(double left, double right, double x) => left + right - x;

    /// <summary>
    /// Where a strip at distance <paramref name="s"/> from the fold, along the surface, is drawn
    /// in 2D. Inside the roll arc it wraps the cylinder (sin of the angle); past the arc it runs
    /// flat again, back toward the fold.
    /// </summary>
    public static double Projection(double s) =>
        s <= RollArc ? CurlRadius * Math.Sin(s / CurlRadius) : -(s - RollArc);

    /// <summary>
    /// Shade at this distance from the fold. Along the arc it follows the cylinder up to
    /// <c>MaxShade</c>; past the arc the paper is flat and unshaded.
    /// </summary>
    public static double ShadeAt(double s)
    {
        if (s >= RollArc)
        {
            return 0d;
        }

        // Zero at the fold and at the arc end (|cos| = 1), and darkest where s is half the arc.
        // This keeps the shade continuous with the unshaded flat run.
        return MaxShade * (1 - Math.Abs(Math.Cos(s / CurlRadius)));
    }

    /// <summary>
    /// Strip list for one frame of the curl. Empty when there are no strips to draw, the page
    /// has no width, or no part of the page lies past the fold.
    /// </summary>
    public static IReadOnlyList<EbookCurlStrip> Strips(
        double left,
        double right,
        double progress,
        bool forward,
        int rollStrips = 96,
        int peelStrips = 24)
    {
        // A page with no width and a non-positive roll count both yield nothing, which also keeps
        // the division in Emit off zero.
        if (rollStrips <= 0 || right - left <= 0)
        {
            return Array.Empty<EbookCurlStrip>();
        }

        // D is the distance from the fold, measured in the direction of the turn.
        var fold = FoldX(left, right, progress, forward);
        var sign = forward ? 1 : -1;
        var grabEdge = forward ? left : right;
        var far = forward ? right : left;

        double D(double x) => sign * (x - fold);

        // Paper behind the fold has a negative distance and is not curled, so the start is clamped
        // to the fold.
        var from = Math.Max(0, D(grabEdge));
        var to = D(far);
        // The fold has passed the far edge, so no part of the page lies past it.
        if (to <= from)
        {
            return Array.Empty<EbookCurlStrip>();
        }

        var strips = new List<EbookCurlStrip>(capacity: rollStrips + peelStrips);

        // The roll: positions follow the sine of the angle, the shade its cosine.
        var wrapTo = Math.Min(to, RollArc);
        if (wrapTo > from)
        {
            Emit(strips, fold, sign, from, wrapTo, rollStrips);
        }

        // Past the arc the paper runs flat and unshaded.
        var flatFrom = Math.Max(from, RollArc);
        // The flat run starts only after the arc, so the roll and flat sections never overlap.
        if (peelStrips > 0 && to > flatFrom)
        {
            Emit(strips, fold, sign, flatFrom, to, peelStrips);
        }

        return strips;
    }

    static void Emit(
        List<EbookCurlStrip> into,
        double fold,
        int sign,
        double from,
        double to,
        int count)
    {
        // The caller guarantees that count is positive and to is greater than from.
        var step = (to - from) / count;
        for (var i = 0; i < count; i++)
        {
            var d0 = from + i * step;
            var d1 = d0 + step;
            var dMid = (d0 + d1) / 2;
            into.Add(new EbookCurlStrip(
                fold + sign * d0,
                fold + sign * d1,
                fold + sign * Projection(d0),
                fold + sign * Projection(d1),
                ShadeAt(dMid),
                Backside: dMid > RollArc / 2));
        }
    }
}
