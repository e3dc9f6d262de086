/*
 * Virtualizes a list of equal-height lines. A Space panel as tall as all lines plus padding and
 * footer holds a Lines panel, and only the lines inside the visible window are built, each placed
 * by its top margin. Viewport height and offset come from its own ScrollViewer, from SetViewport,
 * or from an outer ScrollViewer via TrackOuterScroll. Each Update computes the window with
 * FilesVirtualWindow.Compute. Lines shared with the old window are kept, only the edges are built
 * or removed, and every removed line is reported to removeLine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Talrovik.Desktop.Features.Files;

namespace Talrovik.Desktop.UI;

/// <summary>固定行高列表共用的虚拟化壳:只物化视口窗口内的行。</summary>
internal sealed class FixedLineVirtualizer
{
    private readonly int _lineCount;
    private readonly double _lineHeight;
    private readonly double _topPadding;
    private readonly Func<int, Control> _buildLine;
    private readonly Action<int>? _removeLine;
    private double _viewport;
    private double _offset;
    /// <summary>
    /// Holds the line index of each child in Lines.Children, in the same order. The two lists must
    /// stay parallel so that removals report the right line.
    /// </summary>
    private readonly List<int> _lineOrder = [];
    /// <summary>
    /// The last window applied. The loops treat First as inclusive and Last as exclusive.
    /// </summary>
    private VirtualWindow _window = VirtualWindow.Empty;

    public FixedLineVirtualizer(
        int lineCount,
        double lineHeight,
        Func<int, Control> buildLine,
        Action<int>? removeLine = null,
        double topPadding = 0,
        double bottomPadding = 0,
        Control? footer = null,
        double footerHeight = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(lineCount);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(lineHeight);
        ArgumentNullException.ThrowIfNull(buildLine);
        _lineCount = lineCount;
        _lineHeight = lineHeight;
        _topPadding = Math.Max(0, topPadding);
        _buildLine = buildLine;
        _removeLine = removeLine;
        Lines = new Panel();
        // Example: top padding 8, 100 lines of 32, bottom padding 16 and a footer of 40 give 8 +
        // 3200 + 16 + 40 = 3264. Negative paddings and footer heights count as 0.
        Space = new Panel { Height = _topPadding + lineCount * lineHeight + Math.Max(0, bottomPadding) + Math.Max(0, footerHeight) };
        Space.Children.Add(Lines);
        if (footer is not null)
        {
            footer.VerticalAlignment = VerticalAlignment.Top;
            // The footer sits directly below the last line, above the bottom padding.
            footer.Margin = new Thickness(0, _topPadding + lineCount * lineHeight, 0, 0);
            if (footerHeight > 0)
            {
                footer.Height = footerHeight;
            }
            Space.Children.Add(footer);
        }
        Scroll = new ScrollViewer { Content = Space, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Scroll.PropertyChanged += (_, args) =>
        {
            if (args.Property == ScrollViewer.ViewportProperty && args.NewValue is Size viewport)
            {
                _viewport = viewport.Height;
                // MinHeight makes the content fill the viewport even when the lines are too few to
                // do so.
                Space.MinHeight = viewport.Height;
                Update();
            }
            else if (args.Property == ScrollViewer.OffsetProperty && args.NewValue is Vector offset)
            {
                _offset = offset.Y;
                Update();
            }
        };
        Update(force: true);
    }

    public Panel Lines { get; }
    public Panel Space { get; }
    public ScrollViewer Scroll { get; }

    /// <summary>当前物化的行数。</summary>
    internal int MaterializedLineCount => _lineOrder.Count;

    /// <summary>直接放进固定行的滚动区会参与行虚化；浮层需独立放进内容空间。</summary>
    public void AddOverlay(Control overlay)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        Space.Children.Add(overlay);
    }

    /// <summary>
    /// Rebuilds every visible line even when the window is unchanged, for example after line
    /// contents change.
    /// </summary>
    public void Refresh() => Update(force: true);

    public void SetViewport(double relativeOffset, double viewport)
    {
        _offset = Math.Max(0, relativeOffset);
        _viewport = Math.Max(0, viewport);
        Update();
    }

    /// <summary>把内容空间从自身滚动区取出,交给外层页面承载。</summary>
    public Panel TakeEmbeddedContent()
    {
        // After this, the viewport must come from TrackOuterScroll or SetViewport instead of this
        // ScrollViewer.
        Scroll.Content = null;
        return Space;
    }

    /// <summary>让嵌入滚动页以自己为内容空间跟随外层 ScrollViewer,不再创建二级视口。</summary>
    public void TrackOuterScroll(ScrollViewer outerScroll, Control? anchor = null)
    {
        ArgumentNullException.ThrowIfNull(outerScroll);
        var contentAnchor = anchor ?? Space;
        void SyncViewport()
        {
            // y is the anchor's top in the outer viewport's coordinates and turns negative once
            // the anchor scrolls above it, so -y is the offset into the content. y = -250 gives
            // offset 250 and y = 120 gives 0. A null result counts as 0.
            var y = contentAnchor.TranslatePoint(default, outerScroll)?.Y ?? 0;
            SetViewport(Math.Max(0, -y), outerScroll.Viewport.Height);
        }
        outerScroll.ScrollChanged += (_, _) => SyncViewport();
        outerScroll.SizeChanged += (_, _) => SyncViewport();
        // Syncing on attach catches the first real position, since the translation needs the
        // anchor to be in the visual tree.
        contentAnchor.AttachedToVisualTree += (_, _) => SyncViewport();
        SyncViewport();
    }

    private void Update(bool force = false)
    {
        var workingOffset = Math.Max(0, _offset - _topPadding);
        var next = FilesVirtualWindow.Compute(_lineCount, workingOffset, _viewport, _lineHeight);
        if (!force && next == _window)
        {
            return;
        }
        var old = _window;
        _window = next;
        var overlapFirst = Math.Max(old.First, next.First);
        var overlapLast = Math.Min(old.Last, next.Last);
        // If Lines or the order list no longer match the old window's count, positions cannot be
        // trusted, so the whole window is rebuilt.
        var shiftable = Lines.Children.Count == old.Count && _lineOrder.Count == old.Count;
        if (force || !shiftable || overlapFirst >= overlapLast)
        {
            for (var i = _lineOrder.Count - 1; i >= 0; i--)
            {
                _removeLine?.Invoke(_lineOrder[i]);
            }
            Lines.Children.Clear();
            _lineOrder.Clear();
            for (var line = next.First; line < next.Last; line++)
            {
                Append(line);
            }
            return;
        }

        for (var i = overlapFirst - old.First; i > 0; i--)
        {
            RemoveAt(0);
        }
        for (var i = old.Last - overlapLast; i > 0; i--)
        {
            RemoveAt(Lines.Children.Count - 1);
        }
        for (var line = overlapFirst - 1; line >= next.First; line--)
        {
            Insert(0, line);
        }
        for (var line = overlapLast; line < next.Last; line++)
        {
            Append(line);
        }
    }

    private void Append(int line)
    {
        var control = Build(line);
        Lines.Children.Add(control);
        _lineOrder.Add(line);
    }

    private void Insert(int index, int line)
    {
        var control = Build(line);
        Lines.Children.Insert(index, control);
        _lineOrder.Insert(index, line);
    }

    private Control Build(int line)
    {
        // All lines share one Panel and are offset by their margins, so each height must equal the
        // line height for the rows to line up.
        var control = _buildLine(line);
        control.VerticalAlignment = VerticalAlignment.Top;
        control.Margin = new Thickness(0, _topPadding + line * _lineHeight, 0, 0);
        control.Height = _lineHeight;
        return control;
    }

    private void RemoveAt(int index)
    {
        if (index < 0 || index >= _lineOrder.Count || index >= Lines.Children.Count)
        {
            return;
        }

        // The callback runs before removal, while the index still maps to its line.
        _removeLine?.Invoke(_lineOrder[index]);
        _lineOrder.RemoveAt(index);
        Lines.Children.RemoveAt(index);
    }
}
