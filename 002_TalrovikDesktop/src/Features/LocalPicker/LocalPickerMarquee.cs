/*
 * Turns a rubber-band rectangle into the indices of the entries it overlaps. MarqueeBox.FromPoints
 * normalises any two drag corners. The hit methods divide the box edges by the row or cell size to
 * find the first and last row (and column) touched, clamp them to the list's range and return
 * every index in between.
 */
namespace Talrovik.Desktop.Features.LocalPicker;

/// <summary>A rubber band in the list's content coordinates, normalised so Min is the top-left corner.</summary>
public readonly record struct MarqueeBox(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;

    /// <summary>
    /// Either corner order gives the same box: dragging from (50, 80) back to (10, 20) yields Min
    /// (10, 20) and Max (50, 80).
    /// </summary>
    public static MarqueeBox FromPoints(double x1, double y1, double x2, double y2) =>
        new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
}

/// <summary>Which entries a rubber band touches, in list rows or grid cells.</summary>
public static class LocalPickerMarquee
{
    /// <summary>
    /// Rows count from zero at content y 0, so with rowHeight 20 a box from y 35 to y 61 touches
    /// rows 1 to 3. An edge exactly on a boundary counts the row below it. A count of 0 makes last
    /// -1, so the result is empty.
    /// </summary>
    public static List<int> HitList(MarqueeBox box, double rowHeight, int count)
    {
        var hits = new List<int>();
        var first = Math.Max(0, (int)Math.Floor(box.MinY / rowHeight));
        var last = Math.Min(count - 1, (int)Math.Floor(box.MaxY / rowHeight));
        for (var i = first; i <= last; i++) hits.Add(i);
        return hits;
    }

    /// <summary>
    /// Indices are row-major, row * columns + col. The column clamp stops a box that runs past the
    /// right edge from wrapping into the next row. lastRow is not clamped, because the index &lt;
    /// count test drops cells past the end, including the empty part of a partial last row.
    /// </summary>
    public static List<int> HitGrid(MarqueeBox box, double cellWidth, double cellHeight, int columns, int count)
    {
        var hits = new List<int>();
        var firstRow = Math.Max(0, (int)Math.Floor(box.MinY / cellHeight));
        var lastRow = (int)Math.Floor(box.MaxY / cellHeight);
        var firstCol = Math.Max(0, (int)Math.Floor(box.MinX / cellWidth));
        var lastCol = Math.Min(columns - 1, (int)Math.Floor(box.MaxX / cellWidth));
        for (var row = firstRow; row <= lastRow; row++)
            for (var col = firstCol; col <= lastCol; col++)
                if (row * columns + col is var index && index < count) hits.Add(index);
        return hits;
    }
}
