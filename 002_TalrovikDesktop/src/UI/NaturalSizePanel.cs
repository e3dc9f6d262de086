/*
 * Measures every child with no constraint, then places each one at its desired size, centered in
 * the final bounds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Talrovik.Desktop.UI;

/// <summary>
/// 按子元素各自的期望尺寸在面板中心排布，不把子元素拉伸到铺满整个面板。
/// </summary>
public sealed class NaturalSizePanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        // 不约束子元素，让它们以自身期望尺寸参与度量
        foreach (var child in Children)
        {
            child.Measure(Size.Infinity);
        }

        // The panel asks for no space itself, so its size comes entirely from the parent's layout.
        return default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var child in Children)
        {
            var desired = child.DesiredSize;
            // A child larger than the panel gets a negative offset and overflows equally on both
            // sides; for example, a child 140 wide in a panel 100 wide starts at -20.
            child.Arrange(new Rect(
                (finalSize.Width - desired.Width) / 2,
                (finalSize.Height - desired.Height) / 2,
                desired.Width,
                desired.Height));
        }

        return finalSize;
    }
}
