/*
 * Builds the file list's column header row and the helpers that pick review-status text and colour
 * for a file. BuildListHeader lays out a fixed grid and fills it with cells chosen from the view
 * model's mode: history lists get plain text titles, while normal lists and search results get
 * clickable sort cells. The time column has its own composite cell. That cell pairs a flyout menu
 * for choosing which timestamp to show with a separate button that flips the sort direction.
 * Clicks hand off to the view model's async commands without awaiting them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zalbelor.Net.Files;
using Zalbelor.Net.Sharing;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

public partial class FilesView
{
    /// <summary>
    /// Builds a fresh header from the current view-model state, so mode changes need a rebuild to
    /// show up.
    /// </summary>
    private Border BuildListHeader(FilesViewModel vm)
    {
        // Seven columns: name, size and time sit at fixed slots 0 to 2, optional columns fill the
        // Auto slots 3 to 5, and column 6 is kept for the detail button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,110,170,Auto,Auto,Auto,Auto"),
            Height = 34,
            Margin = new Thickness(16, 0)
        };
        var name = BuildHeaderCell(vm, L.T("名称"), FileSort.Field.Name);
        Grid.SetColumn(name, 0);
        grid.Children.Add(name);
        var size = BuildHeaderCell(vm, L.T("大小"), FileSort.Field.Size);
        Grid.SetColumn(size, 1);
        grid.Children.Add(size);
        // In a history list that is not a search result, the time slot is a static title for that
        // history kind, with no sort or column menu.
        Control time = vm.HistoryKindValue is { } historyKind && !vm.IsSearchResult
            ? Text(HistoryTimeColumnTitle(historyKind), 12, "X115.Meta")
            : BuildTimeHeaderCell(vm);
        Grid.SetColumn(time, 2);
        grid.Children.Add(time);
        // Optional columns pack leftwards from column 3. When StarredOnly is set with a Receive
        // history, star time takes 3, location 4 and status 5. Without StarredOnly, location takes
        // 3 and status 4.
        var nextCol = 3;
        if (vm.StarredOnly)
        {
            var starTimeHeader = BuildHeaderCell(vm, L.T("星标时间"), FileSort.Field.StarTime);
            starTimeHeader.Width = CrumbMaxNameWidth;
            starTimeHeader.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(starTimeHeader, nextCol++);
            grid.Children.Add(starTimeHeader);
        }
        if (vm.HistoryKindValue is not null)
        {
            var locationHeader = LocBindings.Loc(Text("位置", 12, "X115.Meta"));
            locationHeader.Width = CrumbMaxNameWidth;
            Grid.SetColumn(locationHeader, nextCol++);
            grid.Children.Add(locationHeader);
        }
        // Status is the last optional column, so nextCol is not advanced after it.
        if (vm.HistoryKindValue == FilesViewModel.HistoryKind.Receive)
        {
            var statusHeader = LocBindings.Loc(Text("状态", 12, "X115.Meta"));
            statusHeader.Width = 90;
            Grid.SetColumn(statusHeader, nextCol);
            grid.Children.Add(statusHeader);
        }
        // The button is added only when the view is hosted in a workspace pane. Its visibility is
        // fixed from ShowsDetailExpandEntry at build time, and the field keeps this instance.
        if (Workspace is not null && PaneIndex >= 0)
        {
            var detailButton = BuildDetailExpandButton();
            detailButton.IsVisible = ShowsDetailExpandEntry;
            Grid.SetColumn(detailButton, 6);
            grid.Children.Add(detailButton);
            _headerDetailExpandButton = detailButton;
        }

        // The bottom-only 1px border draws the divider between the header and the rows.
        return new Border
        {
            Child = grid,
            BorderBrush = Brush("X115.Divider"),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
    }

    /// <summary>
    /// Returns plain text when sorting is not offered, otherwise a button that selects this field
    /// for sorting.
    /// </summary>
    private Control BuildHeaderCell(FilesViewModel vm, string title, FileSort.Field field)
    {
        if (vm.IsHistoryList && !vm.IsSearchResult)
            return Text(title, 12, "X115.Meta");

        // The active field's title switches to the brand brush, and its indicator shows the
        // current direction.
        var active = vm.Sort.SortField == field;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        var titleBlock = new TextBlock
        {
            Text = title,
            FontSize = 12,
            Foreground = Brush(active ? "X115.Brand" : "X115.Meta"),
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Children.Add(titleBlock);
        row.Children.Add(BuildSortIndicator(active, vm.Sort.Ascending));
        var btn = PlainButton(row);
        btn.HorizontalAlignment = HorizontalAlignment.Left;
        // The returned task is discarded, so the click returns at once and the view model handles
        // the sort change.
        btn.Click += (_, _) => _ = vm.SelectSortFieldAsync(field);
        return btn;
    }

    /// <summary>
    /// The fixed 170 width matches grid column 2.
    /// </summary>
    private StackPanel BuildTimeHeaderCell(FilesViewModel vm)
    {
        // Uses IsTimeColumnSorted rather than a single FileSort.Field because the active state
        // depends on whichever time column is chosen.
        var active = vm.IsTimeColumnSorted;
        var outer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center, Width = 170 };
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        var titleBlock = new TextBlock
        {
            Text = TimeColumnTitle(vm.TimeColumn),
            FontSize = 12,
            Foreground = Brush(active ? "X115.Brand" : "X115.Meta"),
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Children.Add(titleBlock);
        label.Children.Add(Icon(ClientIconAsset.ArrowDown, 10, active ? "X115.Brand" : "X115.Meta"));
        var labelButton = PlainButton(label);
        labelButton.Flyout = BuildTimeColumnMenu(vm);
        outer.Children.Add(labelButton);
        // The tooltip names the current direction and what a click changes it to, so it follows
        // Sort.Ascending at build time.
        var sortBtn = PlainButton(
            BuildSortIndicator(active, vm.Sort.Ascending),
            vm.Sort.Ascending ? L.T("升序（点击改降序）") : L.T("降序（点击改升序）"));
        sortBtn.Click += (_, _) => _ = vm.ToggleTimeSortDirectionAsync();
        outer.Children.Add(sortBtn);
        return outer;
    }

    /// <summary>
    /// Each call overwrites menuButtonFlyoutHost, so item clicks always hide the most recently
    /// built menu.
    /// </summary>
    private X115Flyout BuildTimeColumnMenu(FilesViewModel vm)
    {
        var stack = new StackPanel { Margin = new Thickness(4), MinWidth = CrumbMaxNameWidth, Spacing = 2 };
        var columns = new[]
        {
            FilesViewModel.FileTimeColumn.Modified,
            FilesViewModel.FileTimeColumn.Created,
            FilesViewModel.FileTimeColumn.Opened
        };
        foreach (var col in columns)
        {
            // The Opened column is not offered for search results, leaving two entries there.
            if (vm.IsSearchResult && col == FilesViewModel.FileTimeColumn.Opened) continue;
            var active = vm.TimeColumn == col;
            var leading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
            // Unchecked rows get an empty 11×11 box of the same size as the check mark, so all
            // titles line up.
            if (active)
                leading.Children.Add(BuildCheckMark(11, "X115.Brand"));
            else
                leading.Children.Add(new Border { Width = 11, Height = 11 });
            leading.Children.Add(Text(TimeColumnTitle(col), CrumbFontSize, active ? "X115.Brand" : "X115.TextMain"));
            var item = PlainButton(leading);
            item.Height = 32;
            item.Padding = new Thickness(10, 0);
            item.CornerRadius = new CornerRadius(5);
            item.HorizontalAlignment = HorizontalAlignment.Stretch;
            item.HorizontalContentAlignment = HorizontalAlignment.Left;
            // Hover highlight is done by hand with pointer events, resetting to transparent on
            // exit.
            item.PointerEntered += (_, _) => item.Background = Brush("X115.BtnHoverBg");
            item.PointerExited += (_, _) => item.Background = Brushes.Transparent;
            var captured = col;
            item.Click += (_, _) =>
            {
                // The menu closes before the column change is requested, so it does not stay open
                // while the list reloads.
                menuButtonFlyoutHost?.Hide();
                _ = vm.SelectTimeColumnAsync(captured);
            };
            stack.Children.Add(item);
        }
        var flyout = new X115Flyout
        {
            Content = stack,
            Placement = PlacementMode.BottomEdgeAlignedLeft
        };
        menuButtonFlyoutHost = flyout;
        return flyout;
    }

    private static string TimeColumnTitle(FilesViewModel.FileTimeColumn col)
    {
        // Any unlisted value falls back to the Modified title.
        return col switch
        {
            FilesViewModel.FileTimeColumn.Modified => L.T("修改时间"),
            FilesViewModel.FileTimeColumn.Created => L.T("创建时间"),
            FilesViewModel.FileTimeColumn.Opened => L.T("上一次打开时间"),
            _ => L.T("修改时间")
        };
    }

    /// <summary>
    /// Statuses not listed return null, meaning no status label for that file.
    /// </summary>
    private static string? ReviewStatusLabel(FileItem item) => item.ReviewStatus switch
    {
        ShareFileReviewStatus.Processing => L.T("系统处理中，处理完成后即可共享"),
        ShareFileReviewStatus.Reviewing => L.T("人工审核中"),
        ShareFileReviewStatus.Violation => L.T("文件内含违规内容"),
        _ => null
    };

    /// <summary>
    /// Only Violation gets the danger colour. Every other status, including those with no label,
    /// maps to the warning key.
    /// </summary>
    private static string ReviewStatusColorKey(FileItem item) =>
        item.ReviewStatus == ShareFileReviewStatus.Violation ? "X115F.DangerAction" : "X115F.Warning";
}
