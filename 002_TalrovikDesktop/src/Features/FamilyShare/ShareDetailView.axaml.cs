/*
 * Builds the share detail view's sort and filter panel, its breadcrumb helpers, the list table
 * header and the file content area, all from the current FamilyShareDetailViewModel. Each
 * view-mode segment and pill adds a closure to _sortFilterRefreshers, so RefreshSortFilterVisuals
 * can restyle every button from the view model's current state without rebuilding the panel. The
 * breadcrumb helpers turn node Ids into PathStack indices, measure crumb widths, and attach
 * flyouts that jump to a collapsed level or fetch a folder's subfolders off the UI thread.
 * RebuildContent clears the row, checkbox, grid-cell and marquee caches before it renders the
 * current page as a list or a grid inside a scroller that also hosts the marquee rectangle.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Talrovik.Desktop.UI;
using Talrovik.Desktop.Features.Files.Virtualization;
using System.Collections.Generic;
using Zalbelor.Net.Files;
using Zalbelor.Net.Sharing;
using Avalonia.Media;
using Avalonia.Input;
using Zalbelor.Net.Transfer;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.FamilyShare;

public partial class ShareDetailView : UserControl
{
    /// <summary>
    /// The panel stacks three sections split by dividers: view mode, sort and filter. 392 is the
    /// 360-wide wrap panels plus 16 of margin on each side, and 360 holds exactly three 112-wide
    /// pills with an 8 right margin (3 × 120).
    /// </summary>
    private StackPanel BuildSortFilterPanel(FamilyShareDetailViewModel vm)
    {
        var panel = new StackPanel { Margin = new Thickness(16), Width = 392 };

        panel.Children.Add(Text("视图模式", 12, "X115.TextSub", FontWeight.Medium).Loc());
        var modeBar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        modeBar.Children.Add(BuildViewSegment(vm, Talrovik.Desktop.UI.ClientIconAsset.ListMode, ShareViewMode.List));
        modeBar.Children.Add(new Border { Width = 1, Height = 26, Background = Brush("X115.Divider") });
        modeBar.Children.Add(BuildViewSegment(vm, Talrovik.Desktop.UI.ClientIconAsset.ThumbnailMode, ShareViewMode.Grid));
        panel.Children.Add(new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = Brush("X115.InputBorder"),
            CornerRadius = new CornerRadius(7),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, MarqueeThreshold, 0, 0),
            Child = modeBar
        });

        panel.Children.Add(new Border { Height = 1, Background = Brush("X115.Divider"), Margin = new Thickness(0, MarqueeThreshold) });
        panel.Children.Add(Text("文件排序", 12, "X115.TextSub", FontWeight.Medium).Loc());
        var sortWrap = new WrapPanel { Margin = new Thickness(0, MarqueeThreshold, 0, 0), Width = 360 };
        // Each tuple becomes one pill, and it counts as active only when both field and direction
        // match, so ascending and descending of the same field are separate pills. Each
        // iteration's field and asc are captured on their own, so every pill keeps its own values.
        foreach (var (label, icon, field, asc) in SortOptions)
            sortWrap.Children.Add(BuildPill(label, icon, () => vm.SortField == field && vm.SortAsc == asc, () => vm.SetSort(field, asc)));
        panel.Children.Add(sortWrap);

        panel.Children.Add(new Border { Height = 1, Background = Brush("X115.Divider"), Margin = new Thickness(0, MarqueeThreshold) });
        panel.Children.Add(Text("文件筛选", 12, "X115.TextSub", FontWeight.Medium).Loc());
        var filterWrap = new WrapPanel { Margin = new Thickness(0, MarqueeThreshold, 0, 0), Width = 360 };
        // A filter pill is active while vm.TypeFilter equals its type, so one type is selected at
        // a time.
        foreach (var (label, icon, type) in FilterOptions)
            filterWrap.Children.Add(BuildPill(label, icon, () => vm.TypeFilter == type, () => vm.SetTypeFilter(type)));
        panel.Children.Add(filterWrap);
        return panel;
    }

    /// <summary>36×26 列表/网格 切换键。</summary>
    private Button BuildViewSegment(FamilyShareDetailViewModel vm, Talrovik.Desktop.UI.ClientIconAsset asset, ShareViewMode mode)
    {
        // The starting colours come from the current ViewMode; the refresher registered below
        // recomputes them later.
        var active = vm.ViewMode == mode;
        var icon = new Talrovik.Desktop.UI.ClientIcon
        {
            Asset = asset,
            Size = 12,
            Foreground = active ? Brushes.White : Brush("X115.IconBtn")
        };
        var button = new Button
        {
            Width = 36,
            Height = 26,
            Padding = default,
            BorderThickness = default,
            CornerRadius = default,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = active ? Brush("X115.Brand") : Brush("X115.SurfaceElevated"),
            Content = icon,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The click only sets the view mode. Both segments are restyled by their refreshers when
        // RefreshSortFilterVisuals runs, not by this handler.
        button.Click += (_, _) => vm.ViewMode = mode;
        _sortFilterRefreshers.Add(() =>
        {
            var a = vm.ViewMode == mode;
            icon.Foreground = a ? Brushes.White : Brush("X115.IconBtn");
            button.Background = a ? Brush("X115.Brand") : Brush("X115.SurfaceElevated");
        });
        return button;
    }

    /// <summary>
    /// 药丸按钮:选中态由 isActive 现算,并注册到刷新列表,排序/筛选变化时重绘。
    /// </summary>
    private Button BuildPill(Func<string> label, string iconPath, Func<bool> isActive, Action action)
    {
        // The icon and text are built outside Refresh so that Refresh can recolour the same
        // instances in place.
        var icon = new Talrovik.Desktop.UI.ClientIcon { AssetPath = iconPath, Size = 16 };
        var text = new TextBlock { FontSize = 12 }.LocText(label);
        text.VerticalAlignment = VerticalAlignment.Center;
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { icon, text }
        };
        var button = new Button
        {
            Width = 112,
            Height = 32,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = default,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = content,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Active state is read through isActive on every call instead of being stored, so a pill
        // never holds a stale selection.
        void Refresh()
        {
            var active = isActive();
            icon.Foreground = active ? Brush("X115.Brand") : Brush("X115.TextSub");
            text.Foreground = active ? Brush("X115.Brand") : Brush("X115.TextSub");
            button.Background = active ? Brush("X115.BlueLight10") : Brush("X115.PillBg");
        }
        // Calling Refresh once here gives the pill its correct colours before any sort or filter
        // change fires the refreshers.
        Refresh();
        _sortFilterRefreshers.Add(Refresh);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Refreshers are added in this file; RebuildHeader clears them before it builds a new panel,
    /// so only the shown panel's controls are refreshed.
    /// </summary>
    private void RefreshSortFilterVisuals()
    {
        // Every registered closure is run in the order it was added; each one only sets brushes,
        // so running all of them is cheap.
        foreach (var refresh in _sortFilterRefreshers)
            refresh();
    }

    /// <summary>
    /// 面包屑节点宽度:min(文本宽, UploaderW) 取整 + (根节点图标 | 分隔符)。
    /// </summary>
    private static double CrumbWidth(string name, bool isRoot)
    {
        // The name is measured at 13 in the default typeface. For example, a measured width of
        // 87.3 that is below UploaderW becomes Math.Ceiling(87.3) = 88, plus the root icon width
        // or the separator width.
        var width = new FormattedText(name, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, Typeface.Default, 13, Brushes.Black).Width;
        return Math.Ceiling(Math.Min(width, UploaderW)) + (isRoot ? CrumbRootIconWidth : CrumbSeparatorWidth);
    }

    /// <summary>
    /// path 中节点的下标:Id 是 path 下标的十进制串,解析失败返回 -1。
    /// </summary>
    private static int PathIndexOf(Talrovik.Desktop.Features.Files.Virtualization.BreadcrumbNode node) =>
        int.TryParse(node.Id, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var index) ? index : -1;

    /// <summary>显示项对应节点的 Cid,非节点或下标越界时返回空串。</summary>
    private static string HighlightIdOf(FamilyShareDetailViewModel vm, CrumbDisplay display)
    {
        // Any display that is not a node, such as a collapsed marker, gives an empty id, so it
        // highlights nothing.
        if (display is not CrumbDisplay.Node node)
            return string.Empty;
        // The bounds check covers an Id that no longer fits the path. For example, Id "2" with a
        // PathStack.Count of 2 yields an empty string instead of throwing.
        var index = PathIndexOf(node.Value);
        return index < 0 || index >= vm.PathStack.Count ? string.Empty : vm.PathStack[index].Cid;
    }

    /// <summary>
    /// 不可点击的纯图标分隔符,区别于可弹出子文件夹的 ">" 按钮。
    /// </summary>
    private ClientIcon PlainCrumbArrow()
    {
        // A plain icon is used here, with no button, so this arrow cannot be clicked and has no
        // hover state.
        var arrow = Icon(ClientIconAsset.ArrowRight, 11, "X115.CrumbSep");
        arrow.VerticalAlignment = VerticalAlignment.Center;
        arrow.Margin = new Thickness(4, 0);
        return arrow;
    }

    /// <summary>...:列出被折叠的层级,点选即跳转。</summary>
    private Button BuildEllipsisCrumb(FamilyShareDetailViewModel vm, IReadOnlyList<BreadcrumbNode> collapsed)
    {
        var content = new TextBlock
        {
            Text = "...",
            FontSize = 13,
            Foreground = Brush("X115.TextSub"),
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 3)
        };
        var button = PlainButton(content).LocTip("显示被折叠的层级");
        var flyout = new MenuFlyout();
        // Each collapsed level becomes one menu item that navigates to the index parsed from its
        // Id; the index is captured per iteration.
        foreach (var node in collapsed)
        {
            var index = PathIndexOf(node);
            var item = new MenuItem { Header = new TextBlock { Text = node.Name } };
            item.Click += (_, _) => vm.Navigate(index);
            flyout.Items.Add(item);
        }
        button.Flyout = flyout;
        return button;
    }

    /// <summary>
    /// ">" 分隔符:展开时异步加载 parent 的子文件夹列表。
    /// </summary>
    private Button BuildCrumbSeparator(FamilyShareDetailViewModel vm, int parentIndex, ShareCrumb parent, string highlightId)
    {
        // The separator belongs to parent, so its tooltip and its flyout both refer to that
        // folder's children.
        var arrow = Icon(ClientIconAsset.ArrowRight, 11, "X115.CrumbSep");
        var button = PlainButton(arrow).LocTip(() => Localization.L.F("查看「{0}」的子文件夹", parent.Name));
        button.Width = 19;
        button.Height = 19;
        button.Margin = new Thickness(4, 0);
        button.CornerRadius = new CornerRadius(4);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        button.VerticalAlignment = VerticalAlignment.Center;
        // The hover handlers swap the arrow and background brushes by hand, and PointerExited puts
        // back the same resting brushes.
        button.PointerEntered += (_, _) =>
        {
            arrow.Foreground = Brush("X115.Brand");
            button.Background = Brush("X115.BtnHoverBg");
        };
        button.PointerExited += (_, _) =>
        {
            arrow.Foreground = Brush("X115.CrumbSep");
            button.Background = Brushes.Transparent;
        };
        // The minimum size gives the spinner and the short status messages room before any results
        // arrive.
        var host = new Panel { MinWidth = 220, MinHeight = 60 };
        var flyout = new Flyout { Content = host, Placement = PlacementMode.BottomEdgeAlignedLeft };
        button.Flyout = flyout;
        // Every opening starts a new load, so the list is fetched fresh each time and is never
        // cached.
        flyout.Opened += (_, _) => LoadSubfoldersAsync(vm, host, flyout, parentIndex, parent.Cid, highlightId);
        return button;
    }

    private async Task LoadSubfoldersAsync(
        FamilyShareDetailViewModel vm,
        Panel host,
        Flyout flyout,
        int parentIndex,
        string parentCid,
        string highlightId)
    {
        // Clearing first removes the previous opening's rows, so only the spinner shows while the
        // request runs.
        host.Children.Clear();
        host.Children.Add(ShareClientUi.BuildLoadingSpinner(suppressed: false));
        // SubfoldersOf runs on the thread pool to keep the UI responsive; the await returns to the
        // UI thread that raised Opened.
        var result = await Task.Run(() => vm.Breadcrumb.SubfoldersOf(parentCid));
        // After the await the view model may be gone, so the method returns without touching any
        // controls.
        if (!vm.IsAlive)
            return;
        host.Children.Clear();
        // A null result and a result with an error both show the same server error text.
        if (result == null || result.Error.HasValue)
            host.Children.Add(new TextBlock
            {
                Text = "服务器错误",
                FontSize = 12,
                Foreground = Brush("X115.TextMuted"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(10, 24)
            }.Loc());
        else if (result.Folders.Count == 0)
            host.Children.Add(new TextBlock
            {
                Text = "暂无子文件夹",
                FontSize = 12,
                Foreground = Brush("X115.TextMuted"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(10, 24)
            }.Loc());
        else
        {
            var list = new StackPanel { Margin = new Thickness(0, 4) };
            // A folder row is highlighted when its Cid matches the crumb that is currently open
            // below this parent.
            foreach (var folder in result.Folders)
                list.Children.Add(BuildSubfolderRow(vm, flyout, folder, parentIndex, folder.Cid == highlightId, false));
            // A final row is added with no folder and its last flag set to true.
            list.Children.Add(BuildSubfolderRow(vm, flyout, null, parentIndex, false, true));
            host.Children.Add(list);
        }
        // The flyout's content changed size after it opened, so it is measured again and shown
        // again to fit; if there is no Target, host is used as the anchor.
        host.InvalidateMeasure();
        flyout.ShowAt(flyout.Target ?? host);
    }

    /// <summary>
    /// 列表视图才显示表头(文件名 / 上传者),其它情况清空并隐藏。
    /// </summary>
    private void RebuildTableHead()
    {
        // With no view model, or in grid mode, the header is removed and hidden rather than left
        // stale.
        var vm = Vm;
        if (vm is null || vm.ViewMode != ShareViewMode.List)
        {
            TableHeadHost.Child = null;
            TableHeadHost.IsVisible = false;
            return;
        }

        TableHeadHost.IsVisible = true;

        // UploaderW is formatted with the invariant culture so the column string always uses '.',
        // for example "*,120.5", whatever the user's locale.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions($"*,{UploaderW.ToString(System.Globalization.CultureInfo.InvariantCulture)}")
        };
        var left = Text("文件名", 12, "X115.TextMuted", FontWeight.Normal).Loc();
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);
        var right = Text("上传者", 12, "X115.TextMuted", FontWeight.Normal).Loc();
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        // 底部 1px Hairline。
        TableHeadHost.Child = new Grid
        {
            Children =
            {
                grid,
                new Border
                {
                    Height = 1,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Background = Brush("X115.Hairline")
                }
            }
        };
    }

    private void RebuildContent()
    {
        // Every visual cache is cleared before rebuilding, so no marquee or selection code keeps
        // references to controls from the previous render.
        ContentHost.Children.Clear();
        ResetMarquee();
        _rowVisuals.Clear();
        _checkboxVisuals.Clear();
        _watchVisuals.Clear();
        _gridCellFrames.Clear();
        _marqueeSpace = null;
        _marqueeVisual = null;
        var vm = Vm;
        if (vm is null)
            return;

        Control content;
        // The spinner shows only on a load with nothing yet to display; a reload over existing
        // files keeps those files visible.
        if (vm.IsLoading && vm.Files.Count == 0)
            content = BuildLoadingView();
        else if (vm.Files.Count == 0)
            content = BuildEmptyState()
                .LocBind(EmptyStateView.TitleProperty, "暂无文件")
                .LocBind(EmptyStateView.DescProperty, "点击上传按钮添加文件到共享文件夹");
        else if (vm.ViewMode == ShareViewMode.List)
        {
            var list = new StackPanel();
            // Only the current page's files are turned into rows, not the whole Files collection.
            foreach (var file in vm.PageFiles)
                list.Children.Add(BuildFileRow(vm, file));
            content = BuildMarqueeHost(vm, list);
        }
        else
        {
            // The grid view wraps its cells in a WrapPanel with a 12 margin and uses the same
            // marquee host as the list.
            var grid = new WrapPanel { Margin = new Thickness(12) };
            foreach (var file in vm.PageFiles)
                grid.Children.Add(BuildFileGridCell(vm, file));
            content = BuildMarqueeHost(vm, grid);
        }
        ContentHost.Children.Add(content);
    }

    /// <summary>
    /// 内容外包一层透明面板承载框选矩形,面板最小高度跟随视口,空白处也能框选。
    /// </summary>
    private ScrollViewer BuildMarqueeHost(FamilyShareDetailViewModel vm, Control lines)
    {
        // The transparent background makes the empty parts of the panel hit-testable, so a drag
        // can start outside any row.
        var space = new Panel { Background = Brushes.Transparent };
        space.Children.Add(lines);
        _marqueeVisual = BuildMarqueeVisual();
        // The rectangle is added after the content, so it draws on top of the rows.
        space.Children.Add(_marqueeVisual);
        _marqueeSpace = space;
        var scroller = new ScrollViewer { Content = space };
        // The panel's MinHeight follows the viewport height each time the viewport changes.
        scroller.PropertyChanged += (_, args) =>
        {
            if (args.Property == ScrollViewer.ViewportProperty && args.NewValue is Size viewport)
                space.MinHeight = viewport.Height;
        };
        AttachMarquee(space, vm);
        return scroller;
    }

    private Rectangle BuildMarqueeVisual()
    {
        // The fill is the brand colour at 0.12 opacity and the stroke is the same colour at 0.55.
        // IsHitTestVisible is false so the rectangle never takes pointer events from the content
        // under it, and it stays hidden until a drag shows it.
        return new Rectangle
        {
            Fill = new SolidColorBrush(BrushColor("X115.Brand"), 0.12),
            Stroke = new SolidColorBrush(BrushColor("X115.Brand"), 0.55),
            StrokeThickness = 1,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            IsVisible = false
        };
    }
}
