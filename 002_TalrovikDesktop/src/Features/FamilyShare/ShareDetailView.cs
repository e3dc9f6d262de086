/*
 * Builds the per-file and footer pieces of the share detail view in code: a context menu and a
 * grid tile for each shared file, with its hover action strip and thumbnail, then the pager row
 * and the toast banner. File actions go either into the view model (Download, ToggleSelect,
 * SetPage) or into the view's own dialogs (transfer picker, delete confirm, report), and the menu
 * and the hover strip use the same permission checks. Grid tiles register themselves in
 * _rowVisuals and keep _gridCellFrames current on each layout pass, which marquee selection reads.
 * RebuildPager and RebuildToast replace their host's content with controls built from the view
 * model's state at the time of the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zalbelor.Net.Files;
using Zalbelor.Net.Sharing;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Features.Files.Virtualization;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.FamilyShare;

public partial class ShareDetailView : UserControl
{
    /// <summary>
    /// Folders get an open entry in place of download. Download and transfer are left out for files
    /// flagged IsViolation, delete depends on vm.CanDelete, and report is always added. The
    /// separator is added unconditionally, so it becomes the first item when no open, download or
    /// transfer entry comes before it.
    /// </summary>
    private ContextMenu BuildFileContextMenu(FamilyShareDetailViewModel vm, ShareDetailFile file)
    {
        var menu = new ContextMenu();
        if (file.IsFolder)
        {
            var open = new MenuItem { Icon = Icon(ClientIconAsset.Folder, 14, "X115.TextSub") }.LocBind(HeaderedSelectingItemsControl.HeaderProperty, "打开");
            open.Click += (_, _) => OpenFile(vm, file);
            menu.Items.Add(open);
        }
        else if (vm.CanDownload && !file.IsViolation)
        {
            var download = new MenuItem { Icon = Icon(ClientIconAsset.Download, 14, "X115.TextSub") }.LocBind(HeaderedSelectingItemsControl.HeaderProperty, "下载");
            download.Click += (_, _) => vm.Download(file);
            menu.Items.Add(download);
        }
        if (vm.CanCopy && !file.IsViolation)
        {
            var copy = new MenuItem { Icon = Icon(ClientIconAsset.MoveTo, 14, "X115.TextSub") }.LocBind(HeaderedSelectingItemsControl.HeaderProperty, "转存");
            copy.Click += (_, _) => ShowTransferPicker(vm, new[] { file.Fid });
            menu.Items.Add(copy);
        }
        menu.Items.Add(new Separator());
        if (vm.CanDelete(file))
        {
            var delete = new MenuItem { Icon = Icon(ClientIconAsset.Delete, 14, "X115FS.DangerAction") }.LocBind(HeaderedSelectingItemsControl.HeaderProperty, "删除");
            delete.Click += (_, _) => ShowDeleteConfirm(vm, new[] { file.Fid });
            menu.Items.Add(delete);
        }
        var report = new MenuItem { Icon = Icon(ClientIconAsset.Police, 14, "X115.TextSub") }.LocBind(HeaderedSelectingItemsControl.HeaderProperty, "举报");
        report.Click += (_, _) => ShowReportDialog(vm, new[] { file });
        menu.Items.Add(report);
        return menu;
    }

    /// <summary>
    /// Builds a fixed 124x160 tile. The selection background is set once here, but the pointer
    /// handlers check vm.Selected again on every event, so leaving the tile restores the right
    /// background even after selection changed since the tile was built.
    /// </summary>
    private Border BuildFileGridCell(FamilyShareDetailViewModel vm, ShareDetailFile file)
    {
        var isSelected = vm.Selected.Contains(file.Fid);
        var layout = new StackPanel { Spacing = 8, Margin = new Thickness(6, 12) };
        layout.Children.Add(BuildThumbIcon(file, 76));
        layout.Children.Add(new TextBlock
        {
            Text = file.Name,
            FontSize = 12,
            Foreground = Brush("X115.TextMain"),
            MaxLines = 2,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
            MinHeight = 32
        });
        var reviewStatus = ReviewStatusLabel(file);
        if (reviewStatus is not null)
            layout.Children.Add(new TextBlock
            {
                Text = reviewStatus,
                FontSize = 10,
                Foreground = Brush(ReviewStatusColorKey(file)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        meta.Children.Add(new TextBlock
        {
            FontSize = 10,
            Foreground = Brush("X115.TextMuted"),
            VerticalAlignment = VerticalAlignment.Center
        }.LocText(() => file.IsFolder ? L.T("文件夹") : UI.Formatters.FormatBytes(file.Size)));
        // Puts the watch-progress indicator on the same row as the size or folder label.
        meta.Children.Add(BuildWatchProgress(vm, file, 7, 10));
        layout.Children.Add(meta);
        // 悬浮操作按钮：叠加显示，不占用文件名/元信息的纵向空间
        var hover = BuildGridHoverActions(vm, file);
        hover.HorizontalAlignment = HorizontalAlignment.Center;
        hover.VerticalAlignment = VerticalAlignment.Bottom;
        hover.Margin = new Thickness(0, 0, 0, 3);
        // The layout and the hover strip sit in the same Grid cell, so the strip is drawn over the
        // bottom of the tile instead of taking extra height. It stays hidden until the pointer
        // enters.
        hover.IsVisible = false;
        var inner = new Grid();
        inner.Children.Add(layout);
        inner.Children.Add(hover);
        var cell = new Border
        {
            Width = 124,
            Height = 160,
            Margin = new Thickness(4),
            CornerRadius = new CornerRadius(10),
            Background = isSelected ? Brush("X115.ActiveBg") : Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = inner
        };
        cell.PointerEntered += (_, _) =>
        {
            if (!vm.Selected.Contains(file.Fid))
                cell.Background = Brush("X115.RowHoverBg");
            hover.IsVisible = true;
        };
        cell.PointerExited += (_, _) =>
        {
            cell.Background = vm.Selected.Contains(file.Fid) ? Brush("X115.ActiveBg") : Brushes.Transparent;
            hover.IsVisible = false;
        };
        cell.DoubleTapped += (_, _) => OpenFile(vm, file);
        // Tapped bubbles up from the hover buttons. Without this check, a click on download,
        // delete and so on would also toggle the file's selection.
        cell.Tapped += (_, args) =>
        {
            if (TapFromChildButton(args.Source, cell)) return;   // 点到按钮上 -> 交给按钮自己处理
            vm.ToggleSelect(file.Fid);
        };
        cell.ContextMenu = BuildFileContextMenu(vm, file);
        // 记录框选用的几何参照与视图区坐标
        _rowVisuals[file.Fid] = cell;
        cell.LayoutUpdated += (_, _) =>
        {
            // A frame is only stored once a marquee space exists and the tile has a non-zero
            // width. It is refreshed on each layout pass, so reflow or scrolling keeps hit-testing
            // aligned. For example, a tile whose origin maps to (260, 40) in that space is stored
            // as MarqueeRect(260, 40, 124, 160).
            if (_marqueeSpace is { } space && cell.Bounds.Width > 0 &&
                cell.TranslatePoint(default, space) is { } origin)
                _gridCellFrames[file.Fid] = new MarqueeRect(origin.X, origin.Y, cell.Bounds.Width, cell.Bounds.Height);
        };
        return cell;
    }

    private Border BuildGridHoverActions(FamilyShareDetailViewModel vm, ShareDetailFile file)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // Download is also hidden for folders here. Unlike the context menu, the strip has no open
        // button, and folders are opened by double-tap instead.
        if (vm.CanDownload && !file.IsFolder && !file.IsViolation)
            actions.Children.Add(LocTip(BuildGridActionButton(ClientIconAsset.Download, "X115.TextSub", () => vm.Download(file)), "下载"));
        if (vm.CanCopy && !file.IsViolation)
            actions.Children.Add(LocTip(BuildGridActionButton(ClientIconAsset.MoveTo, "X115.TextSub", () => ShowTransferPicker(vm, new[] { file.Fid })), "转存"));
        if (vm.CanDelete(file))
            actions.Children.Add(LocTip(BuildGridActionButton(ClientIconAsset.Delete, "X115FS.DangerAction", () => ShowDeleteConfirm(vm, new[] { file.Fid })), "删除"));
        actions.Children.Add(LocTip(BuildGridActionButton(ClientIconAsset.Police, "X115.TextSub", () => ShowReportDialog(vm, new[] { file })), "举报"));
        return new Border
        {
            Padding = new Thickness(3, 2),
            CornerRadius = new CornerRadius(8),
            Background = Brush("X115.SurfaceElevated"),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush("X115.CardBorder"),
            BoxShadow = BoxShadows.Parse("0 1 4 0 #1A000000"),
            Child = actions
        };
    }

    private Button BuildGridActionButton(ClientIconAsset asset, string tintKey, Action action)
    {
        var button = PlainButton(Icon(asset, 14, tintKey));
        button.Width = 28;
        // The height reuses the CrumbEllipsisWidth constant, which also sets the minimum size of
        // the page-number buttons, so both stay the same size.
        button.Height = CrumbEllipsisWidth;
        button.CornerRadius = new CornerRadius(6);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        AttachHoverBackground(button, "X115.ActionHoverBg");
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Folders, and files without a ThumbUrl, show the file-type icon. Other files show a clipped
    /// CachedThumbImage that uses the same icon as its placeholder. The corner radius scales with
    /// size: 76 gives 12.16.
    /// </summary>
    private static Panel BuildThumbIcon(ShareDetailFile file, double size)
    {
        var holder = new Panel { Width = size, Height = size };
        var fallback = new FileTypeIconView
        {
            IconName = FileTypeIcon.IconNameForItem(false, file.IsFolder, false, null, file.VideoDefinition, file.Ext ?? string.Empty),
            Size = size,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        Control view = fallback;
        if (!file.IsFolder && file.ThumbUrl is { } thumbUrl)
        {
            view = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size * 0.16),
                ClipToBounds = true,
                Child = new CachedThumbImage { Source = thumbUrl, Placeholder = fallback }
            };
        }
        holder.Children.Add(view);
        // The duration badge only appears for videos with a positive PlayLong. Its font is
        // size*0.2 clamped to 6..9, so a 76 thumbnail gets 9, and its vertical padding is max(0.5,
        // 1.52) = 1.52.
        if (file.IsVideo && file.PlayLong > 0)
        {
            holder.Children.Add(new Border
            {
                Background = new SolidColorBrush(Colors.Black, 0.6),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                Padding = new Thickness(0, Math.Max(0.5, size * 0.02)),
                Child = new TextBlock
                {
                    Text = Formatters.VideoDurationShort(file.PlayLong),
                    FontSize = Math.Max(6, Math.Min(9, size * 0.2)),
                    FontWeight = FontWeight.Medium,
                    Foreground = Brushes.White,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                }
            });
        }
        return holder;
    }

    private void RebuildPager()
    {
        var vm = Vm;
        if (vm is null)
        {
            PagerHost.Child = null;
            return;
        }

        var pager = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        // Text colour and enabled state are fixed when the control is built. The pager must be
        // rebuilt after SetPage for the previous and next states to follow the current page.
        var previous = PlainButton(Loc(Text("上一页", 12, vm.CurrentPage <= 1 ? "X115.Placeholder" : "X115.TextSub")));
        previous.IsEnabled = vm.CurrentPage > 1;
        previous.Click += (_, _) => vm.SetPage(vm.CurrentPage - 1);
        pager.Children.Add(previous);
        // Page numbers are only listed when there is more than one page. Otherwise only previous,
        // next and the stats are shown.
        if (vm.TotalPages > 1)
        {
            foreach (var page in PageNumbers(vm.CurrentPage, vm.TotalPages))
            {
                if (page is { } number)
                    pager.Children.Add(BuildPageNumber(vm, number, number == vm.CurrentPage));
                else
                    pager.Children.Add(Text("…", 12, "X115.TextMuted"));
            }
        }
        // With TotalPages at 0 or 1, CurrentPage >= TotalPages holds from page 1, so next is
        // disabled.
        var next = PlainButton(Loc(Text("下一页", 12, vm.CurrentPage >= vm.TotalPages ? "X115.Placeholder" : "X115.TextSub")));
        next.IsEnabled = vm.CurrentPage < vm.TotalPages;
        next.Click += (_, _) => vm.SetPage(vm.CurrentPage + 1);
        pager.Children.Add(next);
        // Both labels are bound through LocText, so page size and footer stats re-read the view
        // model when the text is evaluated, unlike the buttons above.
        pager.Children.Add(Text(string.Empty, 12, "X115.TextSub").LocText(() => L.F("每页{0}个", vm.PageSize.ToString(CultureInfo.InvariantCulture))));
        pager.Children.Add(Text(string.Empty, 12, "X115.TextMuted").LocText(() => vm.FooterStat));
        PagerHost.Child = new Grid
        {
            Children =
            {
                new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top, Background = Brush("X115.Hairline") },
                pager
            }
        };
    }

    /// <summary>
    /// A null entry stands for an ellipsis. With at most 7 pages, all pages are listed, and total 0
    /// still yields [1]. For total 20: current 2 gives 1,2,3,4,…,20; current 19 gives
    /// 1,…,17,18,19,20; current 10 gives 1,…,9,10,11,…,20.
    /// </summary>
    private static List<int?> PageNumbers(int current, int total)
    {
        if (total <= 7)
            return Enumerable.Range(1, Math.Max(1, total)).Select(i => (int?)i).ToList();
        if (current <= 3)
            return [1, 2, 3, 4, null, total];
        if (current >= total - 2)
            return [1, null, total - 3, total - 2, total - 1, total];
        return [1, null, current - 1, current, current + 1, null, total];
    }

    private Button BuildPageNumber(FamilyShareDetailViewModel vm, int page, bool active)
    {
        var label = new Border
        {
            MinWidth = CrumbEllipsisWidth,
            MinHeight = CrumbEllipsisWidth,
            CornerRadius = new CornerRadius(5),
            Background = active ? Brush("X115.ActiveBg") : Brushes.Transparent,
            Child = new TextBlock
            {
                Text = page.ToString(CultureInfo.InvariantCulture),
                FontSize = 12,
                FontWeight = active ? FontWeight.SemiBold : FontWeight.Normal,
                Foreground = active ? Brush("X115.Brand") : Brush("X115.TextSub"),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        var button = PlainButton(label);
        // The page number is captured per button, so each button jumps to its own page and not to
        // one computed later.
        button.Click += (_, _) => vm.SetPage(page);
        return button;
    }

    private void RebuildToast()
    {
        var vm = Vm;
        // With no view model or no toast text, the host is hidden and emptied, so stale text does
        // not return when it is shown again.
        if (vm?.Toast is not { } text)
        {
            ToastHost.IsVisible = false;
            ToastHost.Child = null;
            return;
        }
        // Error toasts use an opaque red background. Other toasts use black at 0.78 opacity, and
        // the text is white in both cases.
        ToastHost.Background = vm.ToastIsError
            ? new SolidColorBrush(Color.FromRgb(255, 59, 48))
            : new SolidColorBrush(Colors.Black, 0.78);
        ToastHost.CornerRadius = new CornerRadius(CrumbRootIconWidth);
        ToastHost.Padding = new Thickness(14, 9);
        ToastHost.Child = new TextBlock { Text = text, FontSize = 12, Foreground = Brushes.White };
        ToastHost.IsVisible = true;
    }

    /// <summary>
    /// Copies the share file's fields onto a FileItem, renaming PlayLong to PlayDuration and
    /// ModTime to ModifiedTime. ParentId and IsFolder are fixed values and are not taken from the
    /// file.
    /// </summary>
    private static FileItem ToFileItem(ShareDetailFile file)
    {
        return new FileItem
        {
            Id = file.Fid,
            ParentId = "",
            Name = file.Name,
            IsFolder = false,
            Size = file.Size,
            ModifiedTime = file.ModTime,
            Ext = file.Ext,
            Sha1 = file.Sha1,
            PickCode = file.PickCode,
            ThumbUrl = file.ThumbUrl,
            PlayDuration = file.PlayLong,
            VideoDefinition = file.VideoDefinition
        };
    }

}
