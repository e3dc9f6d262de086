/*
 * Builds the grid (thumbnail card) layout of the file list and its rubber-band selection.
 * BuildGrid wraps one panel in a ScrollViewer, and that panel holds both the row lines and the
 * marquee rectangle. Viewport, offset and extent changes update shared fields such as
 * `_gridColumns`, `_contentViewport` and `_contentOffset` and then call UpdateContentWindow. Each
 * cell built here registers itself in `_rowVisuals` and `_thumbVisuals`, so UpdateSelectionVisuals
 * can restyle selection and cut state without rebuilding cards. AttachMarquee turns a left-button
 * press that moves past a threshold into a drag selection that ends on release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.Styling;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Features.Files.Virtualization;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

public partial class FilesView
{
    // 网格视图：虚拟化后仅挂载可视区域内的行（内容窗口），滚动只重建两侧窗口而不重建全部单元格。
    private ScrollViewer BuildGrid(FilesViewModel vm)
    {
        // The same `space` panel is stored as both the marquee surface and the content space, so
        // marquee rectangles and published row bounds are measured from one origin.
        _contentLines = new Panel();
        _contentPadding = new Thickness(16, 8, 16, 16);
        // A transparent (non-null) background makes empty areas of the panel hit-testable, which
        // the marquee press and the blank-area tap and context menu depend on.
        var space = new Panel
        {
            Background = Brushes.Transparent,
            Children = { _contentLines },
        };
        // The marquee rectangle is added after `_contentLines`, so it draws above the cards.
        _marqueeVisual = BuildMarqueeVisual();
        space.Children.Add(_marqueeVisual);
        _marqueeSpace = space;
        _contentSpace = space;
        var scroll = new ScrollViewer { Content = space };
        _contentScroll = scroll;
        RegisterDirectoryScroll(scroll, vm);
        scroll.PropertyChanged += (_, args) =>
        {
            if (args.Property == ScrollViewer.ViewportProperty && args.NewValue is Size vp)
            {
                // Stretching the panel to at least the viewport height keeps blank space clickable
                // below a short list, so marquee, blank tap and the blank-area menu still work
                // there.
                space.MinHeight = vp.Height;
                _contentViewport = vp.Height;
                var columns = GridColumnsFor(vp.Width);
                // A change in column count moves items between lines, so it forces a full window
                // rebuild; a plain scroll passes false instead.
                var columnsChanged = columns != _gridColumns;
                _gridColumns = columns;
                UpdateContentWindow(vm, columnsChanged);
                // A pending scroll restore is retried here and again on extent changes, because
                // the saved offset can only be applied once the viewport and content are large
                // enough.
                TryRestoreDirectoryScrollIfPending();
            }
            else if (args.Property == ScrollViewer.OffsetProperty && args.NewValue is Vector vector)
            {
                _contentOffset = vector.Y;
                RecordDirectoryScrollOffset(vector.Y);
                // Only the mounted window of lines is refreshed on scroll; the column layout is
                // unchanged.
                UpdateContentWindow(vm, false);
            }
            else if (args.Property == ScrollViewer.ExtentProperty)
            {
                TryRestoreDirectoryScrollIfPending();
            }
        };
        AttachMarquee(space, vm);
        UpdateContentWindow(vm, true);
        return scroll;
    }

    private UniformGrid BuildGridLine(FilesViewModel vm, int line, int columns)
    {
        var grid = new UniformGrid { Columns = columns, Height = GridCellHeight };
        var start = line * columns;
        for (var index = start; index < Math.Min(start + columns, vm.Items.Count); index++)
            grid.Children.Add(BuildGridCell(vm, vm.Items[index]));
        return grid;
    }

    internal static int GridColumnsFor(double viewportWidth)
    {
        const double padding = 32;
        const double gap = 8;
        // Each card needs its minimum width plus 4 on each side for its margin.
        var cell = GridCellMinWidth + 2 * 4; // 行卡片最小宽度（含外边距）
        var content = viewportWidth - padding;
        if (content <= 0)
            return 1;
        // Adding one gap lets the last column fit without a trailing gap; for example if the cell
        // were 128 wide, a 700 wide viewport gives content 668 and (668 + 8) / 128 = 5.28, so 5
        // columns.
        var columns = (int)((content + gap) / cell);
        // The result is at least one column even when the content is narrower than one card.
        return Math.Max(1, columns);
    }

    private Border BuildGridCell(FilesViewModel vm, FileItem item)
    {
        // Selection is read once at build time; later changes are applied by
        // UpdateSelectionVisuals through `_rowVisuals`.
        var selected = vm.Selection.Contains(item.Id);
        var cellBody = new Panel();
        const double thumbSize = 76;
        var content = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
        };
        var thumbHost = new Panel { Width = thumbSize, Height = thumbSize, HorizontalAlignment = HorizontalAlignment.Center };
        var thumb = BuildThumb(vm, item, thumbSize);
        // Keyed by id, so rebuilding a card replaces the earlier thumbnail entry for the same
        // item.
        _thumbVisuals[item.Id] = thumb;
        thumbHost.Children.Add(thumb);
        // The duration badge appears only for folders that report a positive duration.
        if (item.IsFolder && DurationSecondsOf(vm, item) is { } seconds && seconds > 0)
            thumbHost.Children.Add(new Border
            {
                Padding = new Thickness(5, 1), CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(Colors.Black, 0.62),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 2),
                Child = new TextBlock { Text = Formatters.VideoDurationShort(seconds), FontSize = 9, FontWeight = FontWeight.Medium, Foreground = Brushes.White },
            });
        // BuildScoreStars can return null, and then no score overlay is added.
        var stars = BuildScoreStars(item.Score, 7);
        if (stars != null)
        {
            stars.HorizontalAlignment = HorizontalAlignment.Right;
            stars.VerticalAlignment = VerticalAlignment.Top;
            stars.Margin = new Thickness(0, 6, 2, 0);
            thumbHost.Children.Add(stars);
        }
        content.Children.Add(thumbHost);

        var nameLine = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch, Spacing = 2 };
        var watch = WatchPercentOf(item);
        var review = ReviewStatusLabel(item);
        var decorations = new List<Control>();
        if (item.IsStarred)
            decorations.Add(BuildStar(12, "X115.Star"));
        // At most three label dots are shown; an empty, white or unparseable color falls back to
        // the meta brush.
        foreach (var label in item.Labels.Take(3))
            decorations.Add(new Ellipse
            {
                Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(1, 0),
                Fill = string.IsNullOrWhiteSpace(label.Color) || string.Equals(label.Color, "#FFFFFF", StringComparison.OrdinalIgnoreCase)
                    ? Brush("X115.Meta")
                    : Color.TryParse(label.Color, out var color) ? new SolidColorBrush(color) : Brush("X115.Meta"),
            });
        if (item.HasRemark)
            decorations.Add(Icon(ClientIconAsset.Remarks, 10, "X115.Meta"));
        if (item.IsHidden)
            decorations.Add(Icon(ClientIconAsset.Lock, 10, "X115.Meta"));
        // The name may wrap to two lines only when neither a watch line nor a review line follows,
        // so the extra lines still fit the fixed 152 card height.
        var name = new TextBlock
        {
            FontSize = 12, Foreground = Brush("X115.TextMain"), TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = watch == null && review == null ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MaxLines = watch == null && review == null ? 2 : 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        NameHighlight.Apply(name, item.Name, SearchHighlightKeyword(vm), Brush("X115.Brand"), decorations);
        ToolTip.SetTip(name, item.Name);
        AttachFileNameInteractions(name, vm, item);
        nameLine.Children.Add(name);
        // The label is passed with a delegate that recomputes it from the item, falling back to an
        // empty string when there is no review status.
        if (review != null)
            nameLine.Children.Add(Localization.LocBindings.LocText(new TextBlock
            {
                Text = review,
                FontSize = 10,
                Foreground = Brush(ReviewStatusColorKey(item)),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            }, () => ReviewStatusLabel(item) ?? string.Empty));
        // Folders show their modified time, falling back to update time; files show their size.
        var secondary = item.IsFolder
            ? Formatters.GridTime(item.ModifiedTime ?? item.UpdateTime, DateTime.Now)
            : Formatters.FormatBytes(item.Size);
        nameLine.Children.Add(new TextBlock { Text = secondary, FontSize = 10, Foreground = Brush("X115.TextMuted"), HorizontalAlignment = HorizontalAlignment.Center });
        if (watch is int watchValue)
            nameLine.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { BuildPlayTriangle(7, "X115.Brand"), new TextBlock { Text = L.F("观看至{0}%", watchValue), FontSize = 10, Foreground = Brush("X115.Brand"), VerticalAlignment = VerticalAlignment.Center } },
            });
        content.Children.Add(nameLine);

        content.Margin = new Thickness(6, 12, 6, 10);
        cellBody.Children.Add(content);

        Border? cell = null;
        // Opacity 0.45 marks items waiting in a pending cut, matching UpdateSelectionVisuals.
        cell = new Border
        {
            MinWidth = GridCellMinWidth,
            MaxWidth = GridCellMaxWidth,
            Height = 152,
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(4),
            Background = selected ? Brush("X115.ActiveBg") : Brushes.Transparent,
            Opacity = Clipboard.CutPendingIds.Contains(item.Id) ? 0.45 : 1,
            Child = cellBody,
        };
        _rowVisuals[item.Id] = cell;
        // Bounds are republished on every layout pass so position-based logic such as the marquee
        // preview sees current geometry.
        cell.LayoutUpdated += (_, _) => PublishRowBounds(item.Id, cell);
        // The hover bar is built on the first hover and only shown or hidden after that.
        Border? hoverActions = null;
        cell.PointerEntered += (_, _) =>
        {
            HoverRow(item.Id);
            if (hoverActions is null) cellBody.Children.Add(hoverActions = BuildGridHoverActions(vm, item));
            hoverActions.IsVisible = true;
        };
        cell.PointerExited += (_, _) =>
        {
            UnhoverRow(item.Id);
            // Leaving the card also clears the selection-hover state, not only the row hover.
            SetSelectionHovered(false);
            if (hoverActions is not null) hoverActions.IsVisible = false;
        };
        // The callback selects all visible items when it receives the full item count, and
        // otherwise applies a modifier toggle through ApplyGridTap.
        cell.Tapped += (_, e) => HandleRowTap(vm, items => { if (items.Count == vm.Items.Count) SelectAllVisible(vm); else ApplyGridTap(vm, item, e); }, HasToggleSelectModifier(e.KeyModifiers));
        cell.DoubleTapped += (_, _) => OpenItem(vm, item);
        AttachRowContextMenu(cell, vm, item);
        // Drags can start from the thumbnail or the name as well as the card itself.
        AttachRowDrag(cell, vm, item, new Control[] { thumbHost, name });
        return cell;
    }

    private static void ApplyGridTap(FilesViewModel vm, FileItem item, TappedEventArgs e)
    {
        // Without the toggle modifier this method leaves the selection alone.
        if (!HasToggleSelectModifier(e.KeyModifiers))
            return;
        // Ids are collected in display order so SelectionPolicy.Toggle gets the tapped item's
        // position in that order.
        var ids = new List<string>(vm.Items.Count);
        for (var i = 0; i < vm.Items.Count; i++)
            ids.Add(vm.Items[i].Id);
        vm.ApplyMarqueeSelection(SelectionPolicy.Toggle(vm.Selection, ids, ids.IndexOf(item.Id)));
    }

    /// <summary>网格单元格的悬停操作条，锚定在单元格底部居中。</summary>
    private Border BuildGridHoverActions(FilesViewModel vm, FileItem item)
    {
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        actions.Children.Add(BuildRowActionButton(ClientIconAsset.Download, L.T("下载"), accent: false, () => Download(vm, [item])));
        actions.Children.Add(BuildRowActionButton(ClientIconAsset.Share, L.T("分享"), accent: false, () => ShowShareDialog(vm, [item])));
        actions.Children.Add(BuildRowActionButton(ClientIconAsset.Rename, L.T("重命名"), accent: false, () => ShowRenameDialog(vm, item)));
        // The "more" button's own action is empty; its flyout carries the operation menu.
        var more = BuildRowActionButton(ClientIconAsset.More, L.T("更多"), accent: false, () => { });
        var menu = new MenuFlyout();
        // The menu entries are built once, when the bar is first created on hover, for the targets
        // TargetsFor returns at that moment.
        foreach (var entry in BuildOperationEntries(vm, TargetsFor(vm, item), includeOpen: true, item))
            menu.Items.Add(entry);
        more.Flyout = menu;
        actions.Children.Add(more);

        var backdrop = new Border
        {
            Padding = new Thickness(3, 2),
            CornerRadius = new CornerRadius(8),
            Background = Brush("X115.SurfaceElevated"),
            BoxShadow = new BoxShadows(new BoxShadow { OffsetX = 0, OffsetY = 1, Blur = 4, Color = Color.FromArgb(0x1A, 0, 0, 0) }),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 3),
            IsVisible = false,
            Child = actions,
        };
        return backdrop;
    }

    private void UpdateSelectionVisuals()
    {
        // Without a view model there is no selection to show, so nothing is restyled.
        if (Vm is not { } vm)
            return;
        var accent = Brush("X115.ActiveBg");
        // Only cards currently registered in these maps are updated, so off-screen items pick up
        // their state when they are rebuilt.
        foreach (var (id, border) in _rowVisuals)
        {
            border.Background = vm.Selection.Contains(id) ? accent : Brushes.Transparent;
            border.Opacity = Clipboard.CutPendingIds.Contains(id) ? 0.45 : 1;
        }
        foreach (var (id, backdrop) in _rowActionBackdrops)
            ApplyRowActionBackdrop(backdrop, vm.Selection.Contains(id));
        foreach (var (id, chip) in _checkboxVisuals)
            ApplyCheckboxState(chip, vm.Selection.Contains(id));
    }

    private Rectangle BuildMarqueeVisual()
    {
        // IsHitTestVisible false keeps the rectangle from catching pointer events meant for the
        // cards underneath.
        var visual = new Rectangle
        {
            Fill = new SolidColorBrush(BrushColor("X115.Brand"), 0.12),
            Stroke = new SolidColorBrush(BrushColor("X115.Brand"), 0.55),
            StrokeThickness = 1,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            IsVisible = false,
        };
        return visual;
    }
    private void AttachMarquee(Panel space, FilesViewModel vm)
    {
        // The press is recorded in the tunnel phase, before cards can handle it, but the marquee
        // stays inactive until the pointer moves.
        space.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(space).Properties.IsLeftButtonPressed)
                return;
            _marqueeStart = e.GetPosition(space);
            _marqueePressed = true;
            _marqueeActive = false;
        }, RoutingStrategies.Tunnel);
        // handledEventsToo keeps the drag tracking even when a child has handled the move.
        space.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            if (!_marqueePressed)
                return;
            // If the left button is no longer held, the release was missed, so the marquee is
            // finished here.
            if (!e.GetCurrentPoint(space).Properties.IsLeftButtonPressed)
            {
                FinishMarquee(vm);
                return;
            }
            var point = e.GetPosition(space);
            if (!_marqueeActive)
            {
                // Movement below the threshold on both axes is treated as a click, not a drag.
                if (Math.Abs(point.X - _marqueeStart.X) < MarqueeThreshold
                    && Math.Abs(point.Y - _marqueeStart.Y) < MarqueeThreshold)
                    return;
                // With the command modifier the current selection becomes the base the marquee
                // adds to; otherwise the base starts empty and the existing selection is cleared.
                _marqueeBase = HasCommand(e.KeyModifiers)
                    ? new HashSet<string>(vm.Selection, StringComparer.Ordinal)
                    : new HashSet<string>(StringComparer.Ordinal);
                _marqueeActive = true;
                // Capturing the pointer keeps move and release events coming while the drag leaves
                // the panel, which auto-scroll relies on.
                e.Pointer.Capture(space);
                StartMarqueeAutoScroll(vm);
                if (!HasCommand(e.KeyModifiers) && vm.Selection.Count > 0)
                    vm.ClearSelection();
            }

            _marqueePointer = point;
            // The rectangle is normalised from the start point and the current point, so dragging
            // up or left also works.
            var rect = MarqueeSelection.Rect(_marqueeStart.X, _marqueeStart.Y, point.X, point.Y);
            PreviewMarquee(vm, rect);
            ShowMarqueeVisual(rect);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        space.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (!_marqueePressed)
                return;
            // Capture is released only if this panel holds it.
            if (ReferenceEquals(e.Pointer.Captured, space))
                e.Pointer.Capture(null);
            FinishMarquee(vm);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        space.Tapped += (_, e) =>
        {
            // Only taps directly on the blank panel clear the selection; taps that bubble from
            // cards are ignored.
            if (!ReferenceEquals(e.Source, space))
                return;
            vm.ClearSelection();
            Focus();
        };
        space.ContextMenu = BuildBlankAreaMenu(vm);
    }

    /// <summary>右键空白区域：上传与新建文件夹。</summary>
    private ContextMenu BuildBlankAreaMenu(FilesViewModel vm)
    {
        var menu = new ContextMenu();
        // The upload task is started and not awaited.
        menu.Items.Add(MenuEntry(L.T("上传"), ClientIconAsset.UploadCloud, () => _ = PickAndUploadAsync(vm, _uploadButton)));
        // The new folder name comes from the text input dialog and is handed to CreateFolderAsync,
        // whose task is not awaited.
        menu.Items.Add(MenuEntry(L.T("新建文件夹"), ClientIconAsset.Folder, () =>
            ShowTextInput(L.T("新建文件夹"), string.Empty, L.T("请输入文件夹名称"), L.T("创建"), string.Empty,
                name => _ = vm.CreateFolderAsync(name, default), null)));
        return menu;
    }
}
