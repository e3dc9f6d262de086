using Avalonia;
using System;

namespace Talrovik.Desktop.Features.Watch
{
    /// <summary>
    /// Column and card sizing for the watch grid.
    /// </summary>
    internal static class WatchGridLayout
    {
        /// <summary>Padding on each side of the grid.</summary>
        public const double Pad = 20;
        /// <summary>Spacing between cards.</summary>
        public const double Spacing = 16;
        /// <summary>Minimum card width used to count the columns.</summary>
        public const double MinCard = 150;
        /// <summary>Minimum number of columns, even when the window is small.</summary>
        public const int MinColumns = 5;
        /// <summary>Column count for the given width, never below <see cref="MinColumns"/>.</summary>
        public static int Columns(double width)
        {
            // Before layout the width can be 0; this case falls back to MinColumns.
            if (width <= 0) return MinColumns;
            // n cards fit when n*150 + (n-1)*16 <= width - 40, hence this division. For example,
            // 1200 gives 1176/166 = 7 columns, and 700 gives 4, which is raised to 5.
            var byWidth = (int)((width - 2 * Pad + Spacing) / (MinCard + Spacing));
            return Math.Max(MinColumns, Math.Max(1, byWidth));
        }

        /// <summary>The exact card width (at least 80, not rounded; see <see cref="SnapCardWidth"/>).</summary>
        public static double CardWidth(double width, int columns)
        {
            // At width 700 with 5 columns, free = 660 - 64 = 596, so cards are 119.2. The floor of
            // 80 can make a row wider than the window.
            double free = width - 2 * Pad - (columns - 1) * Spacing;
            return Math.Max(80, free / Math.Max(1, columns));
        }

        /// <summary>
        /// Rounding down keeps the row inside the free width. For example, 5*119 + 64 = 659 &lt;=
        /// 660.
        /// </summary>
        public static double SnapCardWidth(double width, int columns) =>
            Math.Floor(CardWidth(width, columns));

        /// <summary>
        /// Negative right margin of <see cref="Spacing"/> for the nested grid.
        /// </summary>
        public static Thickness NestedGridMargin => new(0, 0, -Spacing, 0);
    }
}
