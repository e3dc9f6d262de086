namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// Virtual-scrolling window computation for the files list & grid panes.
/// Kept pure so the viewport/offset/lineHeight math can be unit-tested without
/// rendering a single ListBoxItem.
/// </summary>
internal readonly record struct VirtualWindow(int First, int Last)
{
    /// <summary>
    /// Last is exclusive.
    /// </summary>
    public int Count => Math.Max(0, Last - First);

    public static VirtualWindow Empty => new(0, 0);
}

internal static class FilesVirtualWindow
{
    /// <summary>
    /// Extra lines kept around the visible lines.
    /// </summary>
    internal const int Buffer = 12;

    /// <summary>
    /// Height of one file row in logical px.
    /// </summary>
    private const double ListRowHeight = 48d;

    /// <summary>
    /// Items per line.
    /// </summary>
    internal const int Step = 1;

    /// <summary>
    /// Number of buffer lines that covers 576 px (12 lines of the standard 48-px row).
    /// </summary>
    public static int BufferLinesFor(double lineHeight)
        => lineHeight <= 0 ? Buffer : Math.Max(1, (int)Math.Ceiling(576 / lineHeight));

    /// <summary>
    /// Compute the rendered window for a scrollable pane.
    /// </summary>
    /// <param name="lineCount">Total number of lines in the pane (items / Step, rounded up).</param>
    /// <param name="offset">Current scroll offset in logical px (DIPs), measured from the top of the content.</param>
    /// <param name="viewport">Scroll viewport height in logical px.</param>
    /// <param name="lineHeight">Height of one line in logical px (all Life 115 file rows are 48px).</param>
    /// <param name="buffer">Extra lines kept above the first in-view line. <c>null</c> = <see cref="Buffer"/>.</param>
    public static VirtualWindow Compute(int lineCount, double offset, double viewport, double lineHeight, int? buffer = null)
    {
        if (lineCount <= 0 || lineHeight <= 0) return VirtualWindow.Empty;
        var buf = Math.Max(0, buffer ?? Buffer);
        // An unmeasured viewport (zero or less) is taken as Buffer lines tall, so a pane drawn
        // before layout still gets rows.
        var vp = viewport > 0 ? viewport : lineHeight * Buffer;
        var maxOffset = Math.Max(0, lineCount * lineHeight - vp);
        // The offset is clamped to 0..contentHeight−viewport, so an overscrolled offset still ends
        // at lineCount. Example: 100 lines × 48 px with a 480 px viewport gives maxOffset 4320.
        var clamped = Math.Min(Math.Max(0, offset), maxOffset);
        var firstIdx = Math.Max(0, (int)(clamped / lineHeight) - buf);
        var snappedFirst = firstIdx - (firstIdx % Step);
        // The +1 covers a partly visible bottom line. Example: offset 0, viewport 500, lineHeight
        // 48 gives 10 + 1 + 12 = 23.
        var lastIdx = (int)((clamped + vp) / lineHeight) + 1 + buf;
        var last = Math.Min(lineCount, (lastIdx + Step - 1) / Step);
        return new VirtualWindow(snappedFirst, Math.Max(snappedFirst, last));
    }

    /// <summary>
    /// True once the rendered window has reached close enough to the end of the
    /// loaded items that the next server page should be pulled.
    /// </summary>
    public static bool ShouldLoadMore(VirtualWindow window, int itemCount, int itemsPerLine = 1)
    {
        if (itemCount <= 0) return false;
        var perLine = Math.Max(1, itemsPerLine);
        // Fires once the drawn items come within Buffer items of the end. Example: 100 items and
        // Last 88 return true.
        return (window.Last * perLine) >= itemCount - Buffer;
    }
}
