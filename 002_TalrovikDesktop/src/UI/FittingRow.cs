/*
 * Lays out visible children left to right, separated by Spacing, and shows only the leading
 * children that fit completely. The rest are arranged at the panel's right edge, where
 * ClipToBounds hides them. Measure and arrange both use FittedWidth, and FittedCount reports the
 * result of the last arrange.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Talrovik.Desktop.UI;

public sealed class FittingRow : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<FittingRow, double>(nameof(Spacing));

    static FittingRow()
    {
        AffectsMeasure<FittingRow>(SpacingProperty);
    }

    public FittingRow()
    {
        ClipToBounds = true;
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    /// <summary>
    /// Set only during arrange, so it is 0 until the first arrange and reflects the final width.
    /// </summary>
    public int FittedCount { get; private set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        double desiredHeight = 0;
        foreach (var child in Children)
        {
            if (!child.IsVisible)
            {
                continue;
            }

            // An infinite width lets each child report its natural width, which FittedWidth needs
            // to decide what fits.
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            desiredHeight = Math.Max(desiredHeight, child.DesiredSize.Height);
        }

        return new Size(FittedWidth(availableSize.Width, out _), desiredHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The fit is recomputed because the final width can differ from the width offered during
        // measure.
        _ = FittedWidth(finalSize.Width, out var fittedCount);
        FittedCount = fittedCount;
        var x = 0d;
        var fitted = 0;
        foreach (var child in Children)
        {
            if (!child.IsVisible)
            {
                continue;
            }

            if (fitted >= fittedCount)
            {
                // Overflowing children are still arranged, but at x = finalSize.Width, just
                // outside the clip.
                child.Arrange(new Rect(finalSize.Width, 0, child.DesiredSize.Width, child.DesiredSize.Height));
                fitted++;
                continue;
            }

            if (fitted > 0)
            {
                x += Spacing;
            }

            var height = child.VerticalAlignment == VerticalAlignment.Stretch
                ? finalSize.Height
                : child.DesiredSize.Height;
            // Center and any other value are centred: with a height of 40 and a child of 20, y is
            // 10.
            var y = child.VerticalAlignment switch
            {
                VerticalAlignment.Top => 0,
                VerticalAlignment.Bottom => finalSize.Height - height,
                VerticalAlignment.Stretch => 0,
                _ => (finalSize.Height - height) / 2,
            };
            child.Arrange(new Rect(x, y, child.DesiredSize.Width, height));
            x += child.DesiredSize.Width;
            fitted++;
        }

        return finalSize;
    }

    /// <summary>
    /// A greedy prefix that stops at the first child that does not fit. Example: width 100, spacing
    /// 8, children 40, 60 and 10. After the second child the total is 108, so only one child fits,
    /// the 10 is dropped too, and the result is 40. An infinite width fits every child.
    /// </summary>
    private double FittedWidth(double availableWidth, out int fittedCount)
    {
        fittedCount = 0;
        double width = 0;
        var fits = !double.IsInfinity(availableWidth);
        foreach (var child in Children)
        {
            if (!child.IsVisible)
            {
                continue;
            }

            var nextWidth = width + (fittedCount > 0 ? Spacing : 0) + child.DesiredSize.Width;
            if (fits && nextWidth > availableWidth)
            {
                break;
            }

            width = nextWidth;
            fittedCount++;
        }

        return width;
    }
}
