/*
 * Turns a pointer drag into a marquee selection and works out auto-scroll speed while dragging.
 * Rect turns the drag start and current points into a rectangle with non-negative size. List maps
 * that rectangle onto fixed-height rows by index, and Grid tests it against each item's frame.
 * Both add their hits to a new ordinal copy of the base selection.
 */
using System;
using System.Collections.Generic;

namespace Talrovik.Desktop.Features.Files.Virtualization;

public readonly record struct MarqueeRect(double X, double Y, double Width, double Height)
{
    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;

    public bool Intersects(MarqueeRect other)
    {
        // A zero-size rectangle, such as a click with no drag, never intersects anything, so it
        // adds no hits in Grid.
        if (Width <= 0 || Height <= 0 || other.Width <= 0 || other.Height <= 0)
            return false;
        // Strict comparisons mean frames that only share an edge, like X 0–10 and 10–20, do not
        // intersect.
        return MinX < other.MaxX && other.MinX < MaxX &&
               MinY < other.MaxY && other.MinY < MaxY;
    }

    /// <summary>
    /// The bounds are half-open: a point on the min edge is inside and a point on the max edge is
    /// not.
    /// </summary>
    public bool Contains(double x, double y) =>
        x >= MinX && x < MaxX && y >= MinY && y < MaxY;
}

public readonly record struct MarqueeListResult(
    IReadOnlySet<string> Selection,
    int HitFirst,
    int HitLast)
{
    /// <summary>
    /// This is false for the -1/-1 pair that List returns when no row is hit.
    /// </summary>
    public bool HasHit => HitFirst >= 0 && HitLast >= HitFirst;
}

public readonly record struct MarqueeGridResult(
    IReadOnlySet<string> Selection,
    IReadOnlySet<string> HitIds);

public static class MarqueeSelection
{
    public const double AutoScrollEdgeZone = 30d;
    public const double AutoScrollMaxStep = 28d;
    public const double AutoScrollFactor = 0.35d;
    public const double AutoScrollBase = 4d;

    /// <summary>
    /// Example: start (50, 80) and current (20, 100) give X 20, Y 80, Width 30, Height 20.
    /// </summary>
    public static MarqueeRect Rect(double startX, double startY, double currentX, double currentY)
    {
        return new MarqueeRect(
            Math.Min(startX, currentX),
            Math.Min(startY, currentY),
            Math.Abs(currentX - startX),
            Math.Abs(currentY - startY));
    }

    public static MarqueeListResult List(
        IReadOnlyList<string> ids,
        double rowHeight,
        MarqueeRect rect,
        IReadOnlySet<string> baseSelection)
    {
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(baseSelection);
        // If the rectangle lies wholly above row 0, nothing is hit and the base selection instance
        // is returned as it is.
        if (ids.Count == 0 || rowHeight <= 0 || rect.MaxY <= 0)
            return new MarqueeListResult(baseSelection, -1, -1);

        // Row i covers [i·rowHeight, (i+1)·rowHeight). With rowHeight 20, MinY 35 and MaxY 60,
        // first = floor(1.75) = 1 and last = floor(59.99/20) = 2. The 0.01 keeps a MaxY on the
        // boundary at 60 from pulling in row 3.
        var firstIdx = Math.Max(0, (int)Math.Floor(rect.MinY / rowHeight));
        var lastIdx = Math.Min(ids.Count - 1, (int)Math.Floor((rect.MaxY - 0.01) / rowHeight));
        // This happens when the rectangle starts below the last row.
        if (firstIdx > lastIdx)
            return new MarqueeListResult(baseSelection, -1, -1);

        var merged = new HashSet<string>(baseSelection, StringComparer.Ordinal);
        for (var i = firstIdx; i <= lastIdx; i++)
            merged.Add(ids[i]);

        return new MarqueeListResult(merged, firstIdx, lastIdx);
    }

    public static MarqueeGridResult Grid(
        IReadOnlyDictionary<string, MarqueeRect> frames,
        IReadOnlySet<string> validIds,
        MarqueeRect rect,
        IReadOnlySet<string> baseSelection)
    {
        ArgumentNullException.ThrowIfNull(frames);
        ArgumentNullException.ThrowIfNull(validIds);
        ArgumentNullException.ThrowIfNull(baseSelection);

        var hits = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (id, frame) in frames)
        {
            // A frame whose id is not in validIds is skipped even if it overlaps the rectangle.
            if (!validIds.Contains(id))
                continue;
            if (frame.Intersects(rect))
                hits.Add(id);
        }

        var merged = new HashSet<string>(baseSelection, StringComparer.Ordinal);
        merged.UnionWith(hits);
        // HitIds holds only this drag's hits, apart from the merged selection.
        return new MarqueeGridResult(merged, hits);
    }

    /// <summary>
    /// The result is positive near the bottom edge, negative near the top, and 0 elsewhere. With
    /// height 400 and pointer 390: (390−370)·0.35+4 = 11. With pointer 0: −(30·0.35+4) = −14.5.
    /// Values are capped at 28. In a viewport under 60 high, the two zones overlap and the bottom
    /// check wins.
    /// </summary>
    public static double AutoScrollSpeed(double pointerInViewport, double viewportHeight)
    {
        if (pointerInViewport > viewportHeight - AutoScrollEdgeZone)
            return Math.Min(AutoScrollMaxStep, (pointerInViewport - (viewportHeight - AutoScrollEdgeZone)) * AutoScrollFactor + AutoScrollBase);
        if (pointerInViewport < AutoScrollEdgeZone)
            return -Math.Min(AutoScrollMaxStep, (AutoScrollEdgeZone - pointerInViewport) * AutoScrollFactor + AutoScrollBase);
        return 0d;
    }
}
