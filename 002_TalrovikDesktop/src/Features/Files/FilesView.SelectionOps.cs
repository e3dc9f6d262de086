/*
 * Builds the overflow menu for the current file selection, the sheets for exporting a directory
 * tree, and the guarded entry points for the ebook reader and family sharing. BuildSelectionOps
 * turns the selection into an ordered list of SelectionOp values whose toggle labels reflect
 * whether every selected item already has a given state. BuildSelectionMoreEntries turns that list
 * into menu controls: non-info operations first, then a separator, then info operations and extra
 * entries that depend on the shape of the selection. Tree export runs through the view model:
 * ShowTreeExport only passes the group on, the options sheet collects a depth and calls
 * ExportDirectoryTreeAsync, and the result sheet shows the produced text with a copy button. The
 * reader and family share entries check AppServices.Instance, login and VIP status before opening
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Features.Ebook;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 文件管理主视图。
/// </summary>
public partial class FilesView : UserControl
{
    /// <summary>
    /// Each "all" flag is false for an empty selection, so every toggle then shows its "set" form.
    /// For a mixed selection, such as two starred items and one unstarred, allStarred is false, so
    /// the entry reads as star and passes true to SetStarAsync.
    /// </summary>
    private List<SelectionOp> BuildSelectionOps(FilesViewModel vm, List<FileItem> selected)
    {
        var single = selected.Count == 1;
        var allFolders = selected.Count > 0 && selected.All(item => item.IsFolder);
        var allStarred = selected.Count > 0 && selected.All(item => item.IsStarred);
        var allTop = selected.Count > 0 && selected.All(item => item.IsTop);
        var allHidden = selected.Count > 0 && selected.All(item => item.IsHidden);
        // Only checked when every item is a folder, so any file in the selection makes allShortcut
        // false; each folder Id must be in _shortcuts for it to be true.
        var allShortcut = allFolders && selected.All(item => _shortcuts.Contains(item.Id));
        // Share, download and move come first for every selection. The move picker hands back the
        // chosen target id, which is passed with the same selected list to MoveAsync.
        var overflow = new List<SelectionOp>
        {
            new(L.T("分享"), ClientIconAsset.Share, false, () => ShowShareDialog(vm, selected)),
            new(L.T("下载"), ClientIconAsset.Download, false, () => Download(vm, selected)),
            new(L.T("移动"), ClientIconAsset.Move, false,
                () => ShowFolderPicker(vm, FolderPickerView.Mode.Move, selected,
                    targetId => _ = vm.MoveAsync(selected, targetId))),
        };

        // Rename has two forms: exactly one item opens the single rename dialog, more than one
        // opens batch rename, and an empty selection gets no rename entry at all.
        if (single)
        {
            overflow.Add(new SelectionOp(L.T("重命名"), ClientIconAsset.Rename, false,
                () => ShowRenameDialog(vm, selected[0])));
        }
        else if (selected.Count > 0)
        {
            overflow.Add(new SelectionOp(L.T("重命名"), ClientIconAsset.Rename, false,
                () => ShowBatchRename(vm, selected)));
        }

        // The lambda captures allStarred when the menu is built, so the direction of the toggle is
        // fixed at build time and does not re-read item state when clicked.
        overflow.Add(new SelectionOp(allStarred ? L.T("取消星标") : L.T("星标"),
            allStarred ? ClientIconAsset.StarSolid : ClientIconAsset.StarOutline,
            false, () => _ = vm.SetStarAsync(selected, !allStarred)));
        // Hiding goes through ConfirmHide instead of calling the view model directly, with the
        // target state being the opposite of allHidden.
        overflow.Add(new SelectionOp(allHidden ? L.T("取消加密") : L.T("加密隐藏"), ClientIconAsset.Lock,
            false, () => ConfirmHide(vm, selected, !allHidden)));
        // Family sharing is offered only for a selection of exactly one folder.
        if (single && selected[0].IsFolder)
        {
            overflow.Add(new SelectionOp(L.T("设置共享"), ClientIconAsset.FamilyShare,
                false, () => SetFamilyShare(vm, selected[0])));
        }

        overflow.Add(new SelectionOp(L.T("复制到"), ClientIconAsset.MoveTo, false,
            () => ShowFolderPicker(vm, FolderPickerView.Mode.Copy, selected,
                targetId => _ = vm.CopyAsync(selected, targetId))));
        // When every item is already pinned, the entry reads as unpin and uses the outline icon;
        // otherwise it reads as pin with the solid icon.
        overflow.Add(new SelectionOp(allTop ? L.T("取消置顶") : L.T("置顶"),
            allTop ? ClientIconAsset.PinOutline : ClientIconAsset.PinSolid,
            false, () => _ = vm.SetTopAsync(selected, !allTop)));

        // The shortcut toggle appears only when every selected item is a folder, and its label
        // flips on allShortcut.
        if (allFolders)
        {
            overflow.Add(new SelectionOp(allShortcut ? L.T("取消快捷入口") : L.T("设为快捷入口"),
                allShortcut ? ClientIconAsset.BookmarkSolid : ClientIconAsset.Bookmark,
                false, () => ToggleShortcutPin(selected)));
        }

        // The true Info flag puts labels and remarks in the second group that
        // BuildSelectionMoreEntries places after the separator.
        overflow.Add(new SelectionOp(L.T("标签"), ClientIconAsset.Label, true,
            () => ShowLabelDialog(vm, selected)));

        if (single)
        {
            overflow.Add(new SelectionOp(L.T("备注"), ClientIconAsset.Edit, true,
                () => ShowRemarkEditor(vm, selected[0])));
        }

        return overflow;
    }

    /// <summary>
    /// Fills the "more" menu from the operations list, then appends rating, cover, tree export,
    /// duplicate lookup and properties entries according to the selection.
    /// </summary>
    private List<Control> BuildSelectionMoreEntries(FilesViewModel vm, List<FileItem> selected, List<SelectionOp> overflow)
    {
        var entries = new List<Control>();
        var single = selected.Count == 1;
        // Any multi-selection counts as having a folder, even two plain files, so the tree export
        // entry appears; a single item counts only when it is a folder.
        var hasFolder = selected.Count > 1 || (selected.Count == 1 && selected[0].IsFolder);
        // Where keeps the source order, so each group lists its operations in the order
        // BuildSelectionOps added them.
        var actions = overflow.Where(op => !op.Info).ToList();
        var infos = overflow.Where(op => op.Info).ToList();
        foreach (var op in actions)
        {
            entries.Add(MenuEntry(op.Title, op.Icon, op.Action));
        }
        // The separator is added only after at least one action, so the menu never starts with a
        // divider.
        if (actions.Count > 0)
        {
            entries.Add(new Separator());
        }

        foreach (var op in infos)
        {
            entries.Add(MenuEntry(op.Title, op.Icon, op.Action));
        }
        // Rating is added for every selection, including an empty one.
        entries.Add(MenuEntry(L.T("评分"), ClientIconAsset.FileRating,
            () => ShowRatingSheet(vm, selected)));
        // Cover generation needs a non-empty selection where every item passes
        // SupportsCoverDisplay, and it opens its own separated section.
        if (selected.Count > 0 && selected.All(SupportsCoverDisplay))
        {
            entries.Add(new Separator());
            entries.Add(MenuEntry(L.T("生成封面"), ClientIconAsset.CoverGeneration,
                () => _ = vm.SetCoverDisplayAsync(selected, true)));
        }
        if (single && SupportsCoverDisplay(selected[0]))
        {
            // The label depends on ThumbUrl: a null value means no cover exists yet, so the entry
            // reads as set cover instead of change cover.
            entries.Add(MenuEntry(selected[0].ThumbUrl is null ? L.T("设置封面") : L.T("修改封面"), ClientIconAsset.Cover,
                () => ShowCoverPicker(vm, selected[0])));
        }
        // The last section and its separator are added only when it will hold at least one entry:
        // tree export when hasFolder holds, properties when exactly one item is selected.
        if (hasFolder || single)
        {
            entries.Add(new Separator());
            if (hasFolder)
            {
                entries.Add(MenuEntry(L.T("导出目录树"), ClientIconAsset.FileTree,
                    () => ShowTreeExport(vm, selected)));
            }
            if (single)
            {
                // Duplicate lookup needs the view model to allow it and a single item that is not
                // a folder.
                if (vm.AllowsDuplicateLookup && !selected[0].IsFolder)
                {
                    entries.Add(MenuEntry(L.T("查找重复文件"), ClientIconAsset.Search,
                        () => _ = FindDuplicateFilesAsync(vm, selected[0])));
                }
                entries.Add(MenuEntry(L.T("属性"), ClientIconAsset.Info,
                    () => ShowProperties(vm, selected[0])));
            }
        }
        return entries;
    }

    // ── 导出目录树 ──

    private static void ShowTreeExport(FilesViewModel vm, List<FileItem> group)
    {
        // No UI is built here; the group is handed to the view model, which decides what comes
        // next.
        vm.RequestDirectoryTreeExport(group);
    }

    private void ShowTreeExportOptions(FilesViewModel vm, FilesViewModel.TreeExportRequest request)
    {
        // Five rows: title bar, notice, centred content, a one-pixel divider and the button bar.
        var panel = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,1,Auto") };
        var titleRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(22, 15)
        };
        var icon = Icon(ClientIconAsset.FileTree, 18, "X115.Brand");
        icon.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(icon, 0);
        titleRow.Children.Add(icon);
        var title = LocBindings.Loc(Text("导出目录树", 15, "X115.TextMain", FontWeight.SemiBold));
        title.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(title, 1);
        titleRow.Children.Add(title);
        // The pill badge shows how many items the request holds, formatted with the invariant
        // culture; the 999 corner radius rounds it fully at any width.
        var badge = new Border
        {
            Margin = new Thickness(10, 0, 0, 0),
            Padding = new Thickness(7, 2),
            CornerRadius = new CornerRadius(999),
            Background = Brush("X115.ActiveBg"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = Text(request.Items.Count.ToString(CultureInfo.InvariantCulture), 11, "X115.Brand", FontWeight.SemiBold)
        };
        Grid.SetColumn(badge, 2);
        titleRow.Children.Add(badge);
        var closeButton = PlainButton(
            BuildXMark(12, "X115.TextSub"),
            L.T("关闭"));
        closeButton.HorizontalAlignment = HorizontalAlignment.Right;
        closeButton.Click += (_, _) => CloseSheet();
        Grid.SetColumn(closeButton, 4);
        titleRow.Children.Add(closeButton);
        Grid.SetRow(titleRow, 0);
        panel.Children.Add(titleRow);

        var notice = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(18, 13) };
        notice.Children.Add(new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(999), Background = Brush("X115F.NoticeIcon"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0) });
        var noticeText = Text(L.T("可选择导出层级：若文件夹实际层数少于所选层级，将完整导出；“导出全部”不限制层级。"), 12, "X115F.NoticeText", FontWeight.Normal);
        noticeText.TextWrapping = TextWrapping.Wrap;
        notice.Children.Add(noticeText);
        var noticeFrame = new Border { Background = Brush("X115F.NoticeBg"), Child = notice };
        Grid.SetRow(noticeFrame, 1);
        panel.Children.Add(noticeFrame);

        var content = new StackPanel { Spacing = 20, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        line.Children.Add(LocBindings.Loc(Text("你可选择导出 1–", 14, "X115.TextMain", FontWeight.Normal)));
        var depthPicker = new ComboBox { Width = 88, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        // The picker holds depths 1 to 25 as strings, so index i stands for depth i + 1.
        for (var i = 1; i <= 25; i++)
        {
            depthPicker.Items.Add(i.ToString(CultureInfo.InvariantCulture));
        }

        // Index 24 is depth 25, so the deepest offered level is selected by default.
        depthPicker.SelectedIndex = 24;
        line.Children.Add(depthPicker);
        line.Children.Add(LocBindings.Loc(Text("层的目录", 14, "X115.TextMain", FontWeight.Normal)));
        content.Children.Add(line);
        // One item is named in the text; several items are shown only as a count.
        var target = request.Items.Count == 1 ? L.F("将导出「{0}」", request.Items[0].Name) : L.F("将导出 {0} 个项目", request.Items.Count);
        var destination = Text(L.F("{0}，导出文件保存到「{1}」", target, request.DestinationName), 11, "X115.TextSub", FontWeight.Normal);
        destination.TextTrimming = TextTrimming.CharacterEllipsis;
        destination.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(destination);
        Grid.SetRow(content, 2);
        panel.Children.Add(content);

        var separator = new Border { Background = Brush("X115.Divider") };
        Grid.SetRow(separator, 3);
        panel.Children.Add(separator);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(22, 16)
        };
        var exportAll = BuildDialogButton(L.T("导出全部"), "X115.SearchBg", "X115.TextMain");
        exportAll.Width = 96;
        exportAll.HorizontalAlignment = HorizontalAlignment.Right;
        // Export all closes the sheet first and passes false with no depth, so the export is not
        // limited by level; the returned value is discarded.
        exportAll.Click += async (_, _) =>
        {
            CloseSheet();
            _ = await vm.ExportDirectoryTreeAsync(request, false);
        };
        buttons.Children.Add(exportAll);
        var export = BuildDialogButton(L.T("确定"), "X115.Brand", null);
        export.Width = 96;
        export.HorizontalAlignment = HorizontalAlignment.Right;
        export.Click += async (_, _) =>
        {
            // The depth is 1-based: SelectedIndex 0 maps to depth 1 and index 24 to depth 25. It
            // is read before CloseSheet so the value comes from the picker still on screen.
            var depth = depthPicker.SelectedIndex + 1;
            CloseSheet();
            // Passing true makes the export use the chosen depth.
            _ = await vm.ExportDirectoryTreeAsync(request, true, depth);
        };
        buttons.Children.Add(export);
        Grid.SetRow(buttons, 4);
        panel.Children.Add(buttons);
        ShowSheet(panel, 640, 330);
    }

    private void ShowTreeExportResult(FilesViewModel vm, FilesViewModel.TreeExportResult result)
    {
        // Same layout idea as the options sheet, with the middle row holding the scrollable tree
        // text between two dividers.
        var panel = new Grid { RowDefinitions = new RowDefinitions("Auto,1,*,1,Auto") };
        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(20, 16) };
        var title = LocBindings.Loc(Text("导出目录树", 15, "X115.TextMain", FontWeight.SemiBold));
        Grid.SetColumn(title, 0);
        titleRow.Children.Add(title);
        var close = PlainButton(
            BuildXMark(12, "X115.TextSub"),
            L.T("关闭"));
        close.Click += (_, _) => CloseSheet();
        Grid.SetColumn(close, 1);
        titleRow.Children.Add(close);
        Grid.SetRow(titleRow, 0);
        panel.Children.Add(titleRow);

        var separator = new Border { Background = Brush("X115.Divider") };
        Grid.SetRow(separator, 1);
        panel.Children.Add(separator);
        // An empty result shows a placeholder instead of a blank area; the monospace font list
        // keeps tree characters aligned, and the block allows selecting text.
        var text = new SelectableTextBlock
        {
            Text = result.Text.Length == 0 ? L.T("（目录树为空）") : result.Text,
            FontSize = 12,
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
            Foreground = Brush("X115.TextMain"),
            Margin = new Thickness(16)
        };
        var scroll = new ScrollViewer
        {
            Background = Brush("X115.SearchBg"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = text
        };
        Grid.SetRow(scroll, 2);
        panel.Children.Add(scroll);

        var footerSeparator = new Border { Background = Brush("X115.Divider") };
        Grid.SetRow(footerSeparator, 3);
        panel.Children.Add(footerSeparator);

        // The first column takes the remaining width and the save note trims with an ellipsis, so
        // long names never push the two buttons out.
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(20, 14) };
        footer.ColumnSpacing = 12;
        var saveInfo = Text(L.F("已保存到「{0}」：{1}", result.DestinationName, result.FileName), 11, "X115.TextSub", FontWeight.Normal);
        saveInfo.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(saveInfo, 0);
        footer.Children.Add(saveInfo);
        var closeButton = BuildDialogButton(L.T("关闭"), "X115.SearchBg", "X115.TextMain");
        closeButton.Width = 96;
        closeButton.Click += (_, _) => CloseSheet();
        Grid.SetColumn(closeButton, 1);
        footer.Children.Add(closeButton);
        var copyButton = BuildDialogButton(L.T("复制"), "X115.Brand", null);
        copyButton.Width = 96;
        copyButton.Click += (_, _) =>
        {
            // Copying uses result.Text rather than the displayed placeholder; on failure a toast
            // is shown and the sheet stays open.
            if (!FolderCopyFeature.CopyText(result.Text))
            {
                vm.ShowToast("复制失败，请重试", true);
            }
        };
        Grid.SetColumn(copyButton, 2);
        footer.Children.Add(copyButton);
        Grid.SetRow(footer, 4);
        panel.Children.Add(footer);
        ShowSheet(panel, 560, 520);
    }

    // ── 电子书阅读器 ──

    private static void OpenEbookReader(FilesViewModel vm, FileItem item)
    {
        // Three guards run in order: with no app instance a toast is shown; when EnsureVip returns
        // false, with the membership guide callback passed in, the method returns; with no window
        // service the same toast is shown. Only after all three is the reader opened.
        var app = AppServices.Instance;
        if (app is null)
        {
            vm.ShowToast("阅读器窗口尚未接入（窗口编排层未接线）", true);
            return;
        }
        if (!EbookVipGate.EnsureVip(app.IsVip,
            () => app.ShowMembershipGuide(MembershipGuideConfig.Ebook)))
        {
            return;
        }
        var windows = app.Windows;
        if (windows is null)
        {
            vm.ShowToast("阅读器窗口尚未接入（窗口编排层未接线）", true);
            return;
        }
        windows.OpenEbookReader(item);
    }

    private void SetFamilyShare(FilesViewModel vm, FileItem folder)
    {
        var app = AppServices.Instance;
        // A null app and a null ApiClient both lead to the login toast, since the null-conditional
        // access makes api null in either case.
        var api = app?.ApiClient;
        if (api is null)
        {
            vm.ShowToast(L.T("家庭共享需要登录后使用"), true);
            return;
        }
        // app cannot be null here because a non-null api was read from it, which is what the
        // null-forgiving operator relies on.
        if (!app!.IsVip)
        {
            app.ShowMembershipGuide(MembershipGuideConfig.FamilyShare);
            return;
        }
        // Only a logged-in VIP user reaches the core routine, which is handed the view model, app,
        // client and folder.
        SetFamilyShareCoreAsync(vm, app, api, folder, false, null, 0);
    }
}
