/*
 * Builds the breadcrumb bar of the files view and rebuilds it from the view model's current state.
 * RebuildBreadcrumb places a scope area in the left column of a grid: a search-results title, a
 * history title, a label-filter title, or the folder path. The right column holds the search-scope
 * menu or a clear-history button. For the folder path, each name is measured with CrumbWidth and
 * BreadcrumbFold decides which nodes stay visible and which collapse into an ellipsis; the visible
 * entries are then laid out with separators between them. Non-current path crumbs accept dropped
 * files and ask the view model to move them there, and separators that follow a node open a flyout
 * listing that node's subfolders.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Features.Files.Virtualization;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

public partial class FilesView : UserControl
{
    // MARK: 面包屑

    void RebuildBreadcrumb()
    {
        var vm = Vm;
        // With no view model the host is emptied, so a stale path from an earlier model is not
        // left on screen.
        if (vm is null) { BreadcrumbHost.Child = null; return; }

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };

        Control scopeArea;
        if (!vm.IsSearchResult)
        {
            // The select-all box is checked only when the list is non-empty and every item is
            // selected, so an empty folder always shows it unchecked. Search results get no
            // checkbox.
            var allSelected = vm.Items.Count > 0 && vm.Selection.Count == vm.Items.Count;
            var toggle = BuildCheckbox(allSelected, () => vm.ToggleSelectAll());
            toggle.Margin = new Thickness(0, 0, 8, 0);
            content.Children.Add(toggle);
        }

        if (vm.IsSearchResult)
        {
            // The arrow and title together form the exit-search button; the star column lets the
            // title take the remaining width and trim with an ellipsis instead of pushing the
            // arrow out.
            var back = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
            back.Children.Add(Icon(ClientIconAsset.ArrowLeft, 16, "X115.Brand"));
            var label = Text(string.Empty, 15, "X115.Brand", FontWeight.Normal)
                .LocText(() => L.F("“{0}” 搜索结果，共{1}项", vm.ActiveSearchKeyword, vm.SearchReportedCount));
            label.Name = "SearchResultsTitle";
            label.FontWeight = FontWeight.SemiBold;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(label, 1);
            back.Children.Add(label);
            var exit = PlainButton(back, L.T("退出搜索"));
            exit.Name = "ExitSearchButton";
            exit.HorizontalAlignment = HorizontalAlignment.Stretch;
            exit.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // The returned task is discarded, so the click handler returns at once and any failure
            // is not observed here.
            exit.Click += (_, _) => _ = vm.ClearSearchAsync();
            scopeArea = exit;
        }
        else if (vm.IsHistoryList && vm.HistoryKindValue is { } historyKind)
        {
            // This branch needs both flags; a history list with no HistoryKindValue falls through
            // to the label or path branches.
            var title = Text(HistoryTitle(historyKind), CrumbFontSize)
                .LocText(() => HistoryTitle(historyKind));
            title.Margin = new Thickness(6, 0);
            content.Children.Add(title);
            scopeArea = content;
        }
        else if (vm.ActiveLabelFilter is { } labelRef)
        {
            var title = Text(string.Empty, CrumbFontSize)
                .LocText(() => L.F("标签：{0}", labelRef.Name));
            title.Margin = new Thickness(6, 0);
            content.Children.Add(title);
            scopeArea = content;
        }
        else
        {
            // The default branch shows the folded folder path.
            content.Children.Add(BuildPathNodes(vm));
            scopeArea = content;
        }

        // The star column gives the scope area all remaining width while the Auto column keeps the
        // trailing button at its natural size.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(scopeArea, 0);
        grid.Children.Add(scopeArea);
        // Clipping keeps a long path or title inside its column so it cannot draw over the
        // right-hand button.
        content.ClipToBounds = true;

        if (vm.IsSearchResult)
        {
            var scopeContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            scopeContent.Children.Add(
                Text(L.T(vm.SearchScope == FileSearchScope.AllFiles ? "范围：全盘" : "范围：当前目录"), 12));
            scopeContent.Children.Add(Icon(ClientIconAsset.ArrowDown, 10, "X115.Meta"));
            var scopeButton = PlainButton(scopeContent);
            scopeButton.Name = "SearchScopeButton";

            var menu = new StackPanel { Margin = new Thickness(4), Spacing = 2 };
            var flyout = new X115Flyout { Content = menu };
            // The two scope choices are listed in a fixed order, and the active one is drawn in
            // the brand colour.
            foreach (var scope in new[] { FileSearchScope.AllFiles, FileSearchScope.CurrentDirectory })
            {
                var text = scope == FileSearchScope.AllFiles
                    ? L.T("全盘搜索")
                    : L.F("当前目录：{0}", vm.CurrentFolderName);
                var item = PlainButton(Text(text, CrumbFontSize, scope == vm.SearchScope ? "X115.Brand" : "X115.TextMain"));
                item.Height = 32;
                item.Padding = new Thickness(10, 0);
                item.HorizontalAlignment = HorizontalAlignment.Stretch;
                item.Click += (_, _) =>
                {
                    // The flyout is hidden before the scope change starts, so the menu does not
                    // stay open while the new search runs.
                    flyout.Hide();
                    _ = vm.SetSearchScopeAsync(scope);
                };
                menu.Children.Add(item);
            }
            scopeButton.Flyout = flyout;
            Grid.SetColumn(scopeButton, 1);
            grid.Children.Add(scopeButton);
        }
        else if (vm.IsHistoryList && vm.HistoryKindValue is { } histKind)
        {
            var clear = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                VerticalAlignment = VerticalAlignment.Center
            };
            clear.Children.Add(Icon(ClientIconAsset.Delete, 14, "X115F.Danger"));
            clear.Children.Add(Text("清空全部", 12, "X115F.Danger").Loc());
            var button = PlainButton(clear, L.F("清空全部{0}记录", HistoryTitle(histKind)));
            // ConfirmClearHistory runs on click; this button only starts it.
            button.Click += (_, _) => ConfirmClearHistory(vm);
            Grid.SetColumn(button, 1);
            grid.Children.Add(button);
        }

        BreadcrumbHost.Child = grid;
    }

    /// <summary>
    /// Returns the width a crumb takes up: the measured name is capped at CrumbMaxNameWidth and
    /// rounded up, then 12 for the text's horizontal padding, the separator width and 4 more are
    /// added. For example, a name measuring 40.3 below the cap gives 41 + 12 + CrumbSeparatorWidth
    /// + 4.
    /// </summary>
    static double CrumbWidth(string name)
    {
        var formatted = new FormattedText(name,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            Typeface.Default, CrumbFontSize, Brushes.Black);
        return Math.Ceiling(Math.Min(formatted.Width, CrumbMaxNameWidth)) + 12 + CrumbSeparatorWidth + 4;
    }

    StackPanel BuildPathNodes(FilesViewModel vm)
    {
        var host = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The root is always the first node, with id "0" and a localized name; Path[0] is
        // therefore skipped and the loop starts at index 1.
        var nodes = new List<BreadcrumbNode>
        {
            new("0", L.T("根目录"), CrumbWidth(L.T("根目录")))
        };
        for (var i = 1; i < vm.Path.Count; i++)
        {
            nodes.Add(new(vm.Path[i].Id, vm.Path[i].Name, CrumbWidth(vm.Path[i].Name)));
        }

        // Before the host has been laid out its width is 0, so double.MaxValue is used and nothing
        // folds; otherwise 32 is reserved from the host width.
        var available = BreadcrumbHost.Bounds.Width > 0 ? BreadcrumbHost.Bounds.Width - 32 : double.MaxValue;
        // Records the width this path was folded against.
        _lastCrumbAvailableWidth = available;
        var displays = BreadcrumbFold.Calculate(nodes, available, 51);

        for (var index = 0; index < displays.Count; index++)
        {
            // A separator goes between each adjacent pair. Its parent is the previous entry only
            // when that entry is a node (null after an ellipsis), and the highlighted id is the
            // next entry's id when that entry is a node.
            if (index > 0)
            {
                host.Children.Add(BuildCrumbSeparator(vm,
                    (displays[index - 1] as CrumbDisplay.Node)?.Value,
                    (displays[index] as CrumbDisplay.Node)?.Value.Id));
            }

            switch (displays[index])
            {
                case CrumbDisplay.Node node:
                    host.Children.Add(BuildCrumbItem(vm, node.Value, node.IsCurrent));
                    break;
                case CrumbDisplay.Ellipsis ellipsis:
                    host.Children.Add(BuildEllipsisCrumb(vm, ellipsis.CollapsedNodes));
                    break;
            }
        }

        return host;
    }

    /// <summary>
    /// Builds one clickable path crumb. Every crumb navigates on click, but only non-current crumbs
    /// get hover styling and act as drop targets for files.
    /// </summary>
    Control BuildCrumbItem(FilesViewModel vm, BreadcrumbNode node, bool isCurrent)
    {
        var text = new TextBlock
        {
            Text = node.Name,
            FontSize = CrumbFontSize,
            FontWeight = isCurrent ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = isCurrent ? Brush("X115.Brand") : Brush("X115.TextSub"),
            MaxWidth = CrumbMaxNameWidth,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 3)
        };
        ToolTip.SetTip(text, node.Name);

        var button = PlainButton(text);
        button.CornerRadius = new CornerRadius(6);
        // Id and name are copied into locals so the click and drop handlers keep this node's
        // values.
        var targetId = node.Id;
        var targetName = node.Name;
        button.Click += (_, _) => _ = vm.OpenDirectoryAsync(targetId);

        if (isCurrent)
        {
            // The current folder returns just the button: it has no hover change and no drop
            // handling.
            return button;
        }

        button.PointerEntered += (_, _) =>
        {
            button.Background = Brush("X115.BtnHoverBg");
            text.Foreground = Brush("X115.Brand");
        };
        button.PointerExited += (_, _) =>
        {
            button.Background = Brushes.Transparent;
            text.Foreground = Brush("X115.TextSub");
        };

        // The wrapper carries the drop highlight. The hint pill sits above it through a negative
        // top margin and is not hit-testable, so it cannot catch the drag itself.
        var wrapper = new Border { Child = button, CornerRadius = new CornerRadius(4) };
        var hintText = new TextBlock { FontSize = 11, Foreground = Brushes.White };
        var hint = new Border
        {
            Child = hintText,
            Background = Brush("X115F.ToastBg"),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(8, 3),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -26, 0, 0),
            IsHitTestVisible = false,
            IsVisible = false
        };

        var container = new Panel();
        container.Children.Add(wrapper);
        container.Children.Add(hint);

        DragDrop.SetAllowDrop(wrapper, true);
        wrapper.AddHandler(Avalonia.Input.DragDrop.DragOverEvent, (_, args) =>
        {
            // Only text that DecodeCrumbDrag can parse counts as a file drag. Anything else gets
            // no drop effect and is left unhandled for other handlers.
            var isFile = DecodeCrumbDrag(args.DataTransfer.TryGetText()) is not null;
            args.DragEffects = isFile ? DragDropEffects.Move : DragDropEffects.None;
            if (isFile)
            {
                args.Handled = true;
                wrapper.Background = Brush("X115.ActionHoverBg");
                wrapper.BorderBrush = Brush("X115.Brand");
                wrapper.BorderThickness = new Thickness(1);
                // The move hint is shown only when the view model reports dragged ids, because the
                // count is read from it rather than from the drag data.
                var count = vm.DraggingIds.Count;
                if (count > 0)
                {
                    hintText.Text = L.F("移动{0}个文件到 {1}", count, targetName);
                    hint.IsVisible = true;
                }
            }
        }, RoutingStrategies.Bubble | RoutingStrategies.Direct);

        wrapper.AddHandler(Avalonia.Input.DragDrop.DragLeaveEvent, (_, _) =>
        {
            // Leaving the crumb undoes the highlight and hides the hint.
            wrapper.Background = Brushes.Transparent;
            wrapper.BorderThickness = new Thickness();
            hint.IsVisible = false;
        }, RoutingStrategies.Bubble | RoutingStrategies.Direct);

        wrapper.AddHandler(Avalonia.Input.DragDrop.DropEvent, (_, args) =>
        {
            // Visuals are reset before decoding, so a drop that fails to decode still clears the
            // highlight.
            wrapper.Background = Brushes.Transparent;
            wrapper.BorderThickness = new Thickness();
            hint.IsVisible = false;
            if (DecodeCrumbDrag(args.DataTransfer.TryGetText()) is { } drag)
            {
                // The move request carries the dragged ids, the target folder and the source
                // folders taken from the drag data.
                vm.RequestMoveToPath(drag.Ids, targetId, targetName, drag.SourceDirectoryIds);
                args.Handled = true;
            }
        }, RoutingStrategies.Bubble | RoutingStrategies.Direct);

        return container;
    }

    Control BuildCrumbSeparator(FilesViewModel vm, BreadcrumbNode? parent, string? highlightId)
    {
        var icon = new ClientIcon
        {
            Asset = ClientIconAsset.ArrowRight,
            Size = 11,
            Foreground = Brush("X115.CrumbSep"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // After an ellipsis there is no parent to list, so a plain 19×19 box with the same margin
        // is returned to keep spacing the same as clickable separators.
        if (parent is null)
        {
            return new Border
            {
                Width = 19,
                Height = 19,
                Margin = new Thickness(4, 0),
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center,
                Child = icon
            };
        }

        // The parent is known to be non-null at this point, so it is read as a node for the
        // tooltip and the subfolder load.
        var parentNode = (BreadcrumbNode)parent;
        Border? hit = null;
        hit = new Border
        {
            Width = 19,
            Height = 19,
            CornerRadius = new CornerRadius(4),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            Child = icon
        };
        var button = PlainButton(hit, L.F("查看「{0}」的子文件夹", parentNode.Name));
        button.Margin = new Thickness(4, 0);

        var flyout = new X115Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        var isFlyoutOpen = false;

        button.PointerEntered += (_, _) =>
        {
            hit.Background = Brush("X115.BtnHoverBg");
            icon.Foreground = Brush("X115.Brand");
        };
        button.PointerExited += (_, _) =>
        {
            hit.Background = Brushes.Transparent;
            icon.Foreground = Brush("X115.CrumbSep");
        };

        // Opening keeps the hover look while the flyout is shown; closing restores the separator
        // colour.
        flyout.Opened += (_, _) =>
        {
            isFlyoutOpen = true;
            hit.Background = Brush("X115.BtnHoverBg");
            icon.Foreground = Brush("X115.Brand");
            // The list is rebuilt on every open, so it shows the folder's current subfolders.
            flyout.Content = BuildSubfolderList(vm, parentNode.Id, highlightId, () => flyout.Hide());
        };
        flyout.Closed += (_, _) =>
        {
            isFlyoutOpen = false;
            hit.Background = Brushes.Transparent;
            icon.Foreground = Brush("X115.CrumbSep");
        };

        button.Flyout = flyout;

        return button;
    }

    /// <summary>
    /// Returns the card at once with an empty host; LoadSubfolders fills the host later and its
    /// task is not awaited.
    /// </summary>
    Border BuildSubfolderList(FilesViewModel vm, string parentId, string? highlightId, Action dismiss)
    {
        var host = new Panel { MinWidth = 220 };
        var task = LoadSubfolders(vm, parentId, highlightId, host, dismiss);
        _ = task;
        var card = new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = host };
        return card;
    }

    /// <summary>
    /// Builds one row of the subfolder flyout. The row for the current folder keeps the active
    /// background and ignores hover.
    /// </summary>
    Border BuildSubfolderRow(FilesViewModel vm, FileItem folder, bool isCurrent, Action dismiss)
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(FileTypeThumb.Folder(16, folder.Name));
        var name = Text(folder.Name, CrumbFontSize);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.MaxWidth = 172;
        content.Children.Add(name);
        // A tooltip is added only when the name is wider than the 172 limit set on the text above,
        // so names that fit show no tooltip.
        if (SubfolderNameOverflows(folder.Name))
        {
            ToolTip.SetTip(content, folder.Name);
        }

        var container = new Border
        {
            Height = 36,
            Padding = new Thickness(12, 0),
            Background = isCurrent ? Brush("X115.ActiveBg") : Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = content
        };

        container.PointerEntered += (_, _) =>
        {
            if (!isCurrent) container.Background = Brush("X115.BtnHoverBg");
        };
        container.PointerExited += (_, _) =>
        {
            if (!isCurrent) container.Background = Brushes.Transparent;
        };
        container.PointerPressed += (_, args) =>
        {
            // The press is marked handled and the flyout is dismissed before navigation starts.
            args.Handled = true;
            dismiss();
            _ = vm.OpenDirectoryAsync(folder.Id);
        };

        return container;
    }

    /// <summary>
    /// Measures the name with the same typeface and size as the crumbs. The 172 threshold matches
    /// the MaxWidth of the row's name text.
    /// </summary>
    static bool SubfolderNameOverflows(string name)
    {
        var formatted = new FormattedText(name,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            Typeface.Default, CrumbFontSize, Brushes.Black);
        return formatted.Width > 172;
    }
}
