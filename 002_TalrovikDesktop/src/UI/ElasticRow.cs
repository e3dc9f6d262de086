/*
 * Lays visible children out left to right in one row, with Spacing between them. Measure sorts
 * children into three kinds. Rigid children take their natural width, Flexible ones share whatever
 * width the rigid ones and spacing leave, and Filler ones are measured at zero width and absorb
 * the leftover width during arrange. Changing either attached flag invalidates the parent row's
 * measure. ArrangeOverride reuses each child's DesiredSize from that pass, so it relies on measure
 * having run with the current flags.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Talrovik.Desktop.UI
{
    /// <summary>
    /// 顶栏专用水平布局：非浮动兄弟节点先取自然宽度，浮动兄弟节点在剩余空间内等分，横向贴齐整行。
    ///
    /// 不深入兄弟节点：一旦深层子级也算浮动，行宽就会被深层子级拖垮。
    /// </summary>
    public class ElasticRow : Panel
    {
        public static readonly StyledProperty<double> SpacingProperty =
            AvaloniaProperty.Register<ElasticRow, double>(nameof(Spacing));

        /// <summary>
        /// Marks a direct child as flexible; ignored when the child is also a Filler.
        /// </summary>
        public static readonly AttachedProperty<bool> FlexibleProperty =
            AvaloniaProperty.RegisterAttached<ElasticRow, Control, bool>("Flexible");

        /// <summary>
        /// Marks a direct child as a filler; Filler wins over Flexible.
        /// </summary>
        public static readonly AttachedProperty<bool> FillerProperty =
            AvaloniaProperty.RegisterAttached<ElasticRow, Control, bool>("Filler");

        static ElasticRow()
        {
            AffectsMeasure<ElasticRow>(SpacingProperty);
            // Only an ElasticRow that is the control's direct parent is invalidated; for any other
            // parent the handler does nothing.
            FlexibleProperty.Changed.AddClassHandler<Control>(static (child, _) =>
                (child.Parent as ElasticRow)?.InvalidateMeasure());
            FillerProperty.Changed.AddClassHandler<Control>(static (child, _) =>
                (child.Parent as ElasticRow)?.InvalidateMeasure());
        }

        public ElasticRow()
        {
        }

        public double Spacing
        {
            get => GetValue(SpacingProperty);
            set => SetValue(SpacingProperty, value);
        }

        public static bool GetFlexible(Control control) => control.GetValue(FlexibleProperty);
        public static void SetFlexible(Control control, bool value) => control.SetValue(FlexibleProperty, value);

        public static bool GetFiller(Control control) => control.GetValue(FillerProperty);
        public static void SetFiller(Control control, bool value) => control.SetValue(FillerProperty, value);

        protected override Size MeasureOverride(Size availableSize)
        {
            Controls children = Children;
            int visibleCount = 0;
            for (int i = 0; i < children.Count; i++)
                if (children[i].IsVisible) visibleCount++;
            // Counts only gaps between visible children; for example, four visible children with
            // Spacing 8 use 24.
            double spacingTotal = visibleCount > 1 ? Spacing * (visibleCount - 1) : 0;

            bool widthBounded = !double.IsInfinity(availableSize.Width);
            double rigidWidth = 0;
            int flexibleCount = 0;
            double maxDesiredHeight = 0;

            for (int i = 0; i < children.Count; i++)
            {
                Control child = children[i];
                if (!child.IsVisible) continue;
                // Flexible children are only counted here, because their share depends on the
                // rigid widths summed in this loop.
                if (GetFlexible(child) && !GetFiller(child))
                {
                    flexibleCount++;
                    continue;
                }

                // 刚性子级按自然宽度测量，保留文本换行反馈。
                child.Measure(new Size(
                    GetFiller(child) ? 0 : double.PositiveInfinity,
                    availableSize.Height));
                // Fillers are measured at width 0, so they add only their minimum width here and
                // get real space in ArrangeOverride.
                rigidWidth += child.DesiredSize.Width;
                maxDesiredHeight = Math.Max(maxDesiredHeight, child.DesiredSize.Height);
            }

            double flexibleWidth = 0;
            if (flexibleCount > 0)
            {
                // 先收集真实的浮动兄弟节点，再按所有浮动子级共用一个宽度上限各自测量。
                // 无上限宽度测量会读取到完整文本宽度，因此按可用等分重测才能让长标签换行。
                var flexibleChildren = new List<Control>(flexibleCount);
                for (int i = 0; i < children.Count; i++)
                {
                    Control child = children[i];
                    if (!child.IsVisible || !GetFlexible(child) || GetFiller(child)) continue;
                    flexibleChildren.Add(child);
                }

                // With unbounded width there is nothing to divide, so flexible children simply
                // take their natural widths.
                if (!widthBounded)
                {
                    foreach (Control child in flexibleChildren)
                    {
                        child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                        flexibleWidth += child.DesiredSize.Width;
                        maxDesiredHeight = Math.Max(maxDesiredHeight, child.DesiredSize.Height);
                    }
                }
                else
                {
                    double[] naturalWidths = new double[flexibleChildren.Count];
                    for (int i = 0; i < flexibleChildren.Count; i++)
                    {
                        // This pass records natural widths, which the redistribution below
                        // compares against the equal share.
                        flexibleChildren[i].Measure(new Size(double.PositiveInfinity, availableSize.Height));
                        naturalWidths[i] = flexibleChildren[i].DesiredSize.Width;
                    }

                    double[] assignedWidths = new double[flexibleChildren.Count];
                    bool[] assigned = new bool[flexibleChildren.Count];
                    // Clamped at zero, so when rigid children already overflow, every flexible
                    // child ends up with a share of 0.
                    double remainingWidth = Math.Max(0, availableSize.Width - rigidWidth - spacingTotal);
                    int remainingCount = flexibleChildren.Count;

                    // 小于等分份额的子级保持自然宽度；剩余宽度只给真正需要溢出的子级，避免短标签换行。
                    while (remainingCount > 0)
                    {
                        // Example: 200 left for natural widths 40, 150 and 200 gives a share of
                        // 66.7, so 40 keeps its width. The next pass has 160 for two children, a
                        // share of 80; neither fits, so both get 80.
                        double share = remainingWidth / remainingCount;
                        int assignedThisPass = 0;
                        for (int i = 0; i < flexibleChildren.Count; i++)
                        {
                            if (assigned[i] || naturalWidths[i] > share) continue;
                            assignedWidths[i] = naturalWidths[i];
                            assigned[i] = true;
                            // Each fitted child shrinks the pool, so later passes divide only what
                            // it left over.
                            remainingWidth = Math.Max(0, remainingWidth - naturalWidths[i]);
                            assignedThisPass++;
                        }

                        remainingCount -= assignedThisPass;
                        // The loop ends when every child has fitted or when a pass fits none; each
                        // continuing pass assigns at least one child, so the loop terminates.
                        if (assignedThisPass == 0)
                        {
                            for (int i = 0; i < flexibleChildren.Count; i++)
                            {
                                if (assigned[i]) continue;
                                // The unfitted children split the remainder equally, below their
                                // natural width, which makes their text wrap.
                                assignedWidths[i] = share;
                                assigned[i] = true;
                            }
                            break;
                        }
                    }

                    // Only children squeezed below their natural width are measured again. Their
                    // contribution is capped at the assigned width, so content that can't shrink
                    // doesn't widen the row.
                    for (int i = 0; i < flexibleChildren.Count; i++)
                    {
                        Control child = flexibleChildren[i];
                        if (assignedWidths[i] < naturalWidths[i])
                        {
                            child.Measure(new Size(assignedWidths[i], availableSize.Height));
                        }

                        // 行宽只承认真实使用的范围，不能为整个可用宽度叠加子级桌面尺寸。
                        flexibleWidth += Math.Min(child.DesiredSize.Width, assignedWidths[i]);
                        maxDesiredHeight = Math.Max(maxDesiredHeight, child.DesiredSize.Height);
                    }
                }
            }

            // A bounded result is clamped to availableSize, so the row never reports more width
            // than it was offered.
            double width = rigidWidth + flexibleWidth + spacingTotal;
            // 限制宽度时严格贴齐顶栏；只有调用方提供无上限宽度时才让行宽自然生长。
            return new Size(widthBounded ? Math.Min(width, availableSize.Width) : width, maxDesiredHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Controls children = Children;
            double rigidWidth = 0;
            int visibleCount = 0;
            int fillerCount = 0;
            for (int i = 0; i < children.Count; i++)
            {
                Control child = children[i];
                if (!child.IsVisible) continue;
                visibleCount++;
                // Sums every visible child's DesiredSize, flexible ones included, so fillers
                // divide only what all the others leave.
                rigidWidth += child.DesiredSize.Width;
                if (GetFiller(child)) fillerCount++;
            }

            rigidWidth += visibleCount > 1 ? Spacing * (visibleCount - 1) : 0;
            // Example: desired widths 100, 200 and one filler at 0, with Spacing 10, give 300 + 20
            // = 320; a final width of 500 leaves the filler 180 extra.
            double fillerExtra = fillerCount > 0
                ? Math.Max(0, finalSize.Width - rigidWidth) / fillerCount
                : 0;
            double x = 0;

            for (int i = 0; i < children.Count; i++)
            {
                Control child = children[i];
                if (!child.IsVisible) continue;

                // Clipped to what remains from x, so a child past the right edge gets zero width
                // instead of spilling out.
                double width = Math.Min(
                    child.DesiredSize.Width + (GetFiller(child) ? fillerExtra : 0),
                    Math.Max(0, finalSize.Width - x));
                double height = child.DesiredSize.Height;
                // Center, and any value not listed, centers the child vertically in the row.
                double y = child.VerticalAlignment switch
                {
                    VerticalAlignment.Top => 0,
                    VerticalAlignment.Bottom => finalSize.Height - height,
                    VerticalAlignment.Stretch => 0,
                    _ => (finalSize.Height - height) / 2
                };
                // Stretch takes the full row height whatever the desired height is.
                if (child.VerticalAlignment == VerticalAlignment.Stretch)
                    height = finalSize.Height;

                child.Arrange(new Rect(x, y, width, height));
                // Spacing is added after the last child as well, which only moves x past the end.
                x += width + Spacing;
            }

            return finalSize;
        }
    }
}
