/*
 * A panel that splits its width into equal columns, as many as fit, and stacks children row by
 * row, each row as tall as its tallest child. Columns gives the count for a width and both measure
 * and arrange use it, so the two passes agree for the same width.
 */
using Avalonia;
using Avalonia.Controls;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>Lays its children out in equal columns, as many as fit at MinItemWidth (at most MaxColumns), each row as tall as its tallest child.</summary>
public sealed class AdaptiveGrid : Panel
{
    public double MinItemWidth { get; set; } = 200;
    public int MaxColumns { get; set; } = 4;
    public double Spacing { get; set; } = 16;

    /// <summary>
    /// Columns is floor((width + Spacing) / (MinItemWidth + Spacing)) clamped to 1..min(MaxColumns,
    /// child count); 700 wide with defaults gives 716 / 216 = 3. An unbounded width takes the cap
    /// directly.
    /// </summary>
    private int Columns(double width) => double.IsFinite(width)
        ? Math.Clamp((int)((width + Spacing) / (MinItemWidth + Spacing)), 1, Math.Max(1, Math.Min(MaxColumns, Children.Count)))
        : Math.Max(1, Math.Min(MaxColumns, Children.Count));

    protected override Size MeasureOverride(Size availableSize)
    {
        var columns = Columns(availableSize.Width);
        // Gaps are taken out before dividing: 700 wide, 3 columns gives (700 − 32) / 3 ≈ 222.67
        // per child.
        var itemWidth = double.IsFinite(availableSize.Width) ? (availableSize.Width - Spacing * (columns - 1)) / columns : MinItemWidth;
        double height = 0, rowHeight = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            Children[i].Measure(new Size(itemWidth, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, Children[i].DesiredSize.Height);
            // A row closes at its last column or at the last child; Spacing is added before a row
            // only once the running height is above zero.
            if (i % columns == columns - 1 || i == Children.Count - 1)
            {
                height += rowHeight + (height > 0 ? Spacing : 0);
                rowHeight = 0;
            }
        }
        return new Size(double.IsFinite(availableSize.Width) ? availableSize.Width : itemWidth * columns + Spacing * (columns - 1), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = Columns(finalSize.Width);
        var itemWidth = (finalSize.Width - Spacing * (columns - 1)) / columns;
        double y = 0;
        for (var row = 0; row * columns < Children.Count; row++)
        {
            var items = Children.Skip(row * columns).Take(columns).ToList();
            var rowHeight = items.Max(c => c.DesiredSize.Height);
            for (var i = 0; i < items.Count; i++)
                items[i].Arrange(new Rect(i * (itemWidth + Spacing), y, itemWidth, rowHeight));
            y += rowHeight + Spacing;
        }
        return finalSize;
    }
}
