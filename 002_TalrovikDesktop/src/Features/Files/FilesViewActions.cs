// 行首「///」= 用户决策依据（审美联合验证）；行首「//」= 流程/陷阱注释。
// 文件／导航复用视图的动作/弹层/菜单 partial（组合根分发注入的账号动作，对齐 Life_WPF 行为）：
// 【危险确认弹层】删除确认（预判阻拦 + 回收站告知）/ 路径移动确认 / 清空记录 / 加密隐藏；
// 【浏览动作】下载入队 / 预览打开 / 文档编辑；
// 【原地/右键菜单】更多操作菜单 / 菜单辅助（菜单项 ×3）。
using Zalbelor.Net.Files;
using Talrovik.Desktop.Features.Docs;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

public partial class FilesView
{
    // ── 危险确认弹层（复用抽取自设置壳层抽屉风「应用内确认弹层」，对齐 Life_WPF ──

    /// <summary>删除确认（存在文件夹时反馈「同时删除」告知文案，对齐 Life_WPF DeleteSelected）。</summary>
    private void ConfirmDelete(FilesViewModel vm, List<FileItem> targets)
    {
        // An empty selection returns before any card is built, so every entry point (close button,
        // Delete key, context menu) can call this without checking the selection first.
        if (targets.Count == 0)
        {
            return;
        }
        // 浏览记录：仅删除记录，不影响网盘中的源文件
        // — 入口 ×/Delete/右键等全部走本方法，统一生效
        if (vm.IsHistoryList)
        {
            // In a history list the confirm only removes records through
            // DeleteHistoryRecordsAsync. The task is discarded, so the card closes without waiting
            // for the delete.
            ShowConfirm(
                L.F("删除 {0} 条上传记录？", targets.Count),
                L.T("仅删除记录，不影响网盘中的源文件。"),
                (L.T("删除记录"), true, () => _ = vm.DeleteHistoryRecordsAsync(targets, default)));
            // Returning here keeps history records off the recycle-bin path below, which would
            // otherwise call DeleteAsync on them.
            return;
        }
        // 含文件夹：确认标题为「删除选中的项目」，否则为「删除选中的文件」；
        // 摘要文案见 DeleteSelectionSummary
        var hasFolder = targets.Any(target => target.IsFolder);
        // Any single folder switches the title to the "items" wording. For example, two files and
        // one folder give the "items" title.
        var confirmTitle = hasFolder
            ? L.T("确认要删除选中的项目到回收站？")
            : L.T("确认要删除选中的文件到回收站？");
        // ShowConfirmCore is called directly, not ShowConfirm, so it can pass inlineButtons false,
        // the wide card width and a recycle-bin detail line. The one action starts DeleteAsync
        // without the confirmed flag, so any share pre-check is left to that method.
        ShowConfirmCore(
            confirmTitle,
            DeleteSelectionSummary(targets),
            inlineButtons: false,
            new (string, bool, Action)[] { (L.T("删除"), true, () => _ = vm.DeleteAsync(targets, default)) },
            cardWidth: WideConfirmCardWidth,
            detail: L.T("删除的文件可在30天内从回收站还原，回收站仍占用网盘的空间容量哦，请及时清理。"));
    }

    /// <summary>删除确认摘要。只含文件时保留调研文案，含文件夹时言明净子文件。</summary>
    internal static string DeleteSelectionSummary(IReadOnlyList<FileItem> targets)
    {
        // A null list throws at once. An empty list reaches the all-folder branch below and yields
        // a zero count.
        ArgumentNullException.ThrowIfNull(targets);
        // Only non-folder items are kept for the size total, since folder sizes are not summed
        // here.
        var files = targets.Where(target => !target.IsFolder).ToList();
        // containsFolder comes from the count mismatch. For example, 3 targets with 1 folder give
        // 2 files, so containsFolder is true.
        var containsFolder = files.Count != targets.Count;
        // If every target is a folder there are no file sizes to add, so only the item count is
        // shown.
        if (files.Count == 0)
        {
            return L.F("已选中{0}个项目", targets.Count);
        }
        // The total covers files only. For 2 files of 1 KB and 3 KB plus one folder, the sum is 4
        // KB, not including the folder.
        var size = Formatters.FormatBytesAllowZero(files.Sum(file => file.Size));
        // The count always uses targets.Count, folders included. With the example above the text
        // reads 3 items with a size of 4 KB, using the "items" wording because a folder is
        // present.
        return containsFolder
            ? L.F("已选中{0}个项目，大小：{1}", targets.Count, size)
            : L.F("已选中{0}个文件，大小：{1}", targets.Count, size);
    }

    /// <summary>分享预判阻拦命中后的继续确认（固定项⑤ 只加严不放宽：触发才弹；支持规则）。</summary>
    private void ConfirmShareDelete(FilesViewModel vm, ShareDeleteWarning warning)
    {
        // PendingShareDelete is cleared before the card opens, so the warning is taken once.
        // Continuing calls DeleteAsync again with confirmed: true, the only call in this file that
        // passes that flag.
        vm.PendingShareDelete = null;
        ShowConfirm(
            warning.Message,
            null,
            (L.T("继续删除"), true, () => _ = vm.DeleteAsync(warning.Targets, confirmed: true, default)));
    }

    /// <summary>路径移动确认（移动数量较多时于 inline 预览卡片上本地确认，而即时提示，固定项⑦ 项 1）。</summary>
    private void ConfirmPathMove(FilesViewModel vm, PathMoveRequest request)
    {
        // PendingPathMove is cleared first, so the same request is not shown twice. The confirm
        // action passes the request's ids, target and source directories to PerformPathMoveAsync
        // unchanged.
        vm.PendingPathMove = null;
        // Unlike the delete cards, this one's action tuple carries false as its second element.
        ShowConfirm(
            L.F("移动 {0} 个项目到「{1}」？", request.Ids.Count, request.TargetName),
            L.T("数量较多，移动可能需要一些时间。"),
            (L.T("继续移动"), false, () => _ = vm.PerformPathMoveAsync(
                request.Ids, request.TargetId, request.TargetName, request.SourceDirectoryIds, default)));
    }

    /// <summary>清空记录确认（附「清空并删除源文件」二次确认，固定项⑤ 删除加确认）。</summary>
    private void ConfirmClearHistory(FilesViewModel vm)
    {
        // When HistoryKindValue is null, kind is an empty string and the title reads without a
        // kind word.
        var kind = vm.HistoryKindValue is { } k ? HistoryTitle(k) : "";
        // Two separate actions are offered. ClearHistoryAsync(false) clears records only, while
        // ClearHistoryAsync(true) also removes the source files, as the warning text states.
        ShowConfirm(
            L.F("清空全部{0}记录？", kind),
            L.T("「清空并删除源文件」会把网盘中的原始文件移入回收站，请谨慎操作。"),
            (L.T("仅清空记录"), true, () => _ = vm.ClearHistoryAsync(false, default)),
            (L.T("清空并删除源文件"), true, () => _ = vm.ClearHistoryAsync(true, default)));
    }

    /// <summary>加密隐藏确认（固定项⑤：批量/加密隐藏加确认）；
    /// 加密隐藏使用卡片内确认 ShowInlineConfirm</summary>
    private void ConfirmHide(FilesViewModel vm, List<FileItem> targets, bool toHidden)
    {
        // 加密隐藏需要大卡片，取消加密用普通卡片
        ShowInlineConfirm(
            toHidden ? L.F("加密隐藏 {0} 个项目？", targets.Count) : L.F("取消加密 {0} 个项目？", targets.Count),
            toHidden ? L.T("加密后将从文件列表隐藏，需在「更多」中开启隐藏模式才能查看。") : null,
            (toHidden ? L.T("加密隐藏") : L.T("取消加密"), true,
                () => _ = vm.SetHiddenAsync(targets, toHidden, default)),
            cardWidth: toHidden ? WideConfirmCardWidth : ConfirmCardWidth);
    }

    /// <summary>退隐藏模式确认（退出后恢复正常屏蔽加密文件）</summary>
    private void ConfirmExitHiddenMode(FilesViewModel vm)
    {
        // Leaving hidden mode uses the normal card width, the same as the unhide confirm in
        // ConfirmHide.
        ShowInlineConfirm(
            L.T("隐藏模式"),
            L.T("当前处于隐藏模式，已隐藏的文件将显示在列表中。是否退出隐藏模式？"),
            (L.T("退出隐藏模式"), false, () => _ = vm.ExitHiddenModeAsync(default)),
            cardWidth: ConfirmCardWidth);
    }

    // ── 批量下载（底部栏「打包下载」/右键菜单）：入队交 Host ── 返回数为真实入队数（取消/含文件夹=0）

    private async void Download(FilesViewModel vm, List<FileItem> items)
    {
        // 批量委托有效且批量项 > 1 时整批一次入队；单文件仍走单文件委托。
        var batch = vm.Environment.DownloadBatchAsync;
        // Three optional delegates come from the environment. Any of them may be null, and which
        // ones are present decides the path taken below.
        var downloadAsync = vm.Environment.DownloadAsync;
        var download = vm.Environment.Download;
        // If none of the three is injected, an error toast is shown and nothing is queued.
        if (batch is null && downloadAsync is null && download is null)
        {
            vm.ShowToast("下载引擎尚未接入（由组合根注入 FilesEnvironment.Download）", isError: true);
            return;
        }
        // queued counts only items actually accepted, so cancelled or rejected items never reach
        // the success toast.
        var queued = 0;
        var failed = false;
        try
        {
            // The batch delegate is used only for more than one item. A single item goes through
            // the per-item path even when a batch delegate exists.
            if (batch is not null && items.Count > 1)
            {
                // 批量下载一次入队——飞入起点 = 首项缩略图
                PinFlyOriginFor(vm, items[0]);
                // The batch delegate returns its own accepted count, which can be 0 if the user
                // cancels or the batch holds only folders.
                queued = await batch(items, default);
            }
            else
            {
                // Each item uses downloadAsync when present, otherwise the synchronous download
                // delegate.
                foreach (var item in items)
                {
                    // The fly origin is re-pinned for every item, so each queued item animates
                    // from its own thumbnail.
                    PinFlyOriginFor(vm, item);
                    if (downloadAsync is not null)
                    {
                        // 返回 false = 未入队，不计数
                        if (await downloadAsync(item, default))
                        {
                            queued++;
                        }
                    }
                    else
                    {
                        // The synchronous delegate has no result, so every call counts as queued.
                        download!(item);
                        queued++;
                    }
                }
            }
        }
        // 异常出口主动收口：只弹不抛，入口不断链
        catch (Exception ex)
        {
            // Because this method is async void, the exception is logged and flagged here instead
            // of escaping to the UI event that started it.
            CrashLog.Record("文件页下载入队", ex);
            failed = true;
        }
        finally
        {
            // 无论成功/失败都拆除动画起点
            vm.Environment.PinTransferFlyOrigin?.Invoke(null, default);
        }
        // A failure wins over a partial count. If the second of three items throws after the first
        // was queued, only the failure toast appears.
        if (failed)
        {
            vm.ShowToast(L.T("加入下载列表失败"), isError: true);
        }
        else if (queued > 0)
        {
            // For example, 3 items where downloadAsync returns false once give a toast for 2
            // items.
            vm.ShowToast(L.F("已加入下载队列（{0} 项）", queued));
        }
        // queued = 0（取消整批/仅含文件夹）不提示
    }

    /// <summary>取缩略图视觉中心为队列动画起点（无委托 / 未注册 / 不可见时忽略）。</summary>
    private void PinFlyOriginFor(FilesViewModel vm, FileItem item)
    {
        // Without the pin delegate there is nothing to animate, so the method returns early.
        var pin = vm.Environment.PinTransferFlyOrigin;
        // The item must have a registered thumbnail visual that is effectively visible. Otherwise
        // no origin is pinned, and the environment keeps whatever it had until the finally block
        // clears it.
        if (pin is null || !_thumbVisuals.TryGetValue(item.Id, out var visual) || !visual.IsEffectivelyVisible)
        {
            return;
        }
        // 对齐 Life_WPF MediaFlyStartOrigin：起点 = 封面视觉「中心」
        pin(visual, new Point(visual.Bounds.Width / 2, visual.Bounds.Height / 2));
    }

    // ── 预览弹窗打开 ──

    /// <summary>支持云解压预览的压缩包文件（对齐 Life_WPF IsArchiveFileExtension 后缀集）。</summary>
    private static bool IsArchive(FileItem item)
    {
        // Folders are excluded first. The extension is lowercased before lookup, so "ZIP" and
        // "zip" match alike.
        return !item.IsFolder && ArchiveExtensions.Contains(item.Ext.ToLowerInvariant());
    }

    /// <summary>支持「文档编辑」直达的办公文件：
    /// doc/xls/ppt/txt 及 docx/xlsx/pptx。</summary>
    // EXT-DOCS
    private static bool IsEditableDoc(FileItem item)
    {
        // The match is case-insensitive through lowercasing. There is no folder check here, so
        // callers test IsFolder themselves.
        return item.Ext.ToLowerInvariant() switch
        {
            "doc" or "xls" or "ppt" or "txt"
                or "docx" or "xlsx" or "pptx" => true,
            _ => false
        };
    }

    /// <summary>打开文档编辑弹窗（行为复刻 Life_WPF DocService）：
    /// 无服务或无编辑地址时不打开；弹窗内的下载走 FilesEnvironment.Download。</summary>
    // EXT-DOCS
    private void OpenDocEditor(FilesViewModel vm, FileItem item)
    {
        // Without the app service container the editor cannot be built, so the call does nothing.
        var services = AppServices.Instance;
        if (services is null)
        {
            return;
        }
        // A null editor address means the pick code and extension have no editor, and the call
        // ends silently.
        var url = DocEditorUrls.Editor(item.PickCode, item.Ext);
        if (url is null)
        {
            return;
        }
        // The owner is the hosting Window, or null if the top level is not a Window. In-editor
        // downloads go only through the synchronous Download delegate, so the callback does
        // nothing when that delegate is null.
        DocEditorWindow.Present(
            services,
            item,
            L.T("文档编辑"),
            url,
            file => vm.Environment.Download?.Invoke(file),
            file => ShowShareDialog(vm, [file]),
            owner: TopLevel.GetTopLevel(this) as Window);
    }

    /// <summary>种子文件（后缀 torrent，不区分大小写）。</summary>
    private static bool IsTorrent(FileItem item)
    {
        // The comparison is ordinal and ignores case, so "TORRENT" counts as a torrent file.
        return !item.IsFolder && string.Equals(item.Ext, "torrent", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>电子书预览菜单仅开放 PDF/TXT。</summary>
    private static bool IsEbookPreviewable(FileItem item)
    {
        // Only pdf and txt after lowercasing. Folder exclusion is done by the caller.
        return item.Ext.ToLowerInvariant() switch
        {
            "pdf" or "txt" => true,
            _ => false
        };
    }

    // ── 菜单辅助 ──

    /// <summary>图标菜单项：图标 14px，颜色跟随 TextMain（单色图标跟随主题，勿纯黑）。</summary>
    private MenuItem MenuEntry(string title, ClientIconAsset asset, Action run)
    {
        // Each call builds a fresh MenuItem with a 14px icon tinted by the theme's main text
        // brush.
        var entry = new MenuItem { Header = title };
        entry.Icon = new ClientIcon
        {
            Asset = asset,
            Size = 14,
            Foreground = Brush("X115.TextMain") // 主文字色：单色图标取 Foreground，随主题
        };
        // run fires on Click, using whatever values its lambda captured when the menu was built.
        entry.Click += (_, _) => run();
        return entry;
    }

    // 文件类型图标菜单项。

    private static MenuItem MenuEntryFileType(string title, string ext, Action run)
    {
        // The icon comes from the file-type table with isFolder false, so folder icons never
        // appear through this helper.
        var entry = new MenuItem { Header = title };
        entry.Icon = new FileTypeIconView
        {
            IconName = FileTypeIcon.IconName(isFolder: false, ext),
            Size = 14
        };
        entry.Click += (_, _) => run();
        return entry;
    }

    /// <summary>图标菜单项危险样式版：文字与图标均用 Danger 色。</summary>
    private MenuItem MenuEntryDanger(string title, ClientIconAsset asset, Action run)
    {
        var entry = new MenuItem { Header = title };
        // Both the header text and the icon get the danger brush, so the whole entry reads as
        // destructive.
        entry.Foreground = Brush("X115F.Danger");
        entry.Icon = new ClientIcon
        {
            Asset = asset,
            Size = 14,
            Foreground = Brush("X115F.Danger")
        };
        entry.Click += (_, _) => run();
        return entry;
    }

    /// <summary>构造更多菜单项（原地「更多操作」与右键菜单同款）；includeOpen = 右键菜单额外的
    /// 打开/云下载/打开预览、电子书预览、云解压、打开所在文件夹。</summary>
    private List<Control> BuildOperationEntries(FilesViewModel vm, List<FileItem> group, bool includeOpen, FileItem? anchor)
    {
        // The operation list is built fresh for each menu opening. Separators split it into
        // open/transfer, edit/organise, annotate and folder/misc groups.
        var ops = new List<Control>();
        var single = group.Count == 1;
        // All() is true on an empty list, so the Count > 0 guards make an empty group show the
        // "set" labels instead of "unset".
        var allStarred = group.Count > 0 && group.All(a => a.IsStarred);
        var allTop = group.Count > 0 && group.All(d => d.IsTop);
        var allHidden = group.Count > 0 && group.All(e => e.IsHidden);

        // 打开：文件夹 = 进入；种子文件（云下载可用时）= 云下载；其他 = 打开预览
        if (includeOpen && anchor is not null)
        {
            // target is a local copy of anchor, which the lambdas below capture.
            var target = anchor;
            if (target.IsFolder)
            {
                ops.Add(MenuEntry(L.T("打开"), ClientIconAsset.OpenFile, () => _ = vm.OpenAsync(target, default)));
            }
            else if (vm.Environment.CloudModel is not null
                && IsTorrent(target))
            {
                // A torrent becomes cloud download only when CloudModel is present. Otherwise it
                // falls through to the normal preview entry.
                ops.Add(MenuEntry(L.T("云下载"), ClientIconAsset.CloudDownload, () => OpenFileByKind(vm, target)));
            }
            else
            {
                ops.Add(MenuEntry(L.T("打开预览"), ClientIconAsset.OpenFile, () => OpenFileByKind(vm, target)));
            }
            // 「电子书预览」：仅单选 PDF/TXT 文件
            if (single && !target.IsFolder && IsEbookPreviewable(target))
            {
                // The ebook entry needs a single selected non-folder pdf or txt.
                ops.Add(MenuEntry(L.T("电子书预览"), ClientIconAsset.Book, () => OpenEbookReader(vm, target)));
            }
            // 云解压：仅单选压缩包文件 + 支持后缀
            if (single && IsArchive(target))
            {
                // IsArchive already excludes folders, so only the single-selection check is added.
                ops.Add(MenuEntry(L.T("云解压"), ClientIconAsset.OpenFile, () => ShowArchivePreview(vm, target)));
            }
            // 浏览记录：多一个「打开所在文件夹」跳转入口；无 parent_id 时不显示
            if (vm.IsHistoryList && single && !target.IsFolder && target.ParentId.Length > 0)
            {
                // An empty ParentId hides this entry, since there is no folder to open.
                ops.Add(MenuEntry(L.T("打开所在文件夹"), ClientIconAsset.OpenFile, () => _ = vm.OpenDirectoryAsync(target.ParentId, default)));
            }
        }

        // Share and download are added for every group regardless of type or count.
        ops.Add(MenuEntry(L.T("分享"), ClientIconAsset.Share, () => ShowShareDialog(vm, group)));
        ops.Add(MenuEntry(L.T("下载"), ClientIconAsset.Download, () => Download(vm, group)));
        ops.Add(new Separator());
        // The toggle flips the whole group. If all are starred it unstars them all; a mixed group,
        // for example 2 of 3 starred, stars all three.
        ops.Add(MenuEntry(allStarred ? L.T("取消星标") : L.T("星标"),
            allStarred ? ClientIconAsset.StarOff : ClientIconAsset.StarFilled,
            () => _ = vm.SetStarAsync(group, !allStarred, default)));
        ops.Add(MenuEntry(allTop ? L.T("取消置顶") : L.T("置顶"),
            allTop ? ClientIconAsset.PinOff : ClientIconAsset.PinFilled,
            () => _ = vm.SetTopAsync(group, !allTop, default)));
        // 加密隐藏 / 取消加密切换（对齐 Life_WPF SetHiddenFlag 翻转文案）
        ops.Add(MenuEntry(allHidden ? L.T("取消加密") : L.T("加密隐藏"), ClientIconAsset.Lock,
            () => ConfirmHide(vm, group, !allHidden)));

        // 家庭共享 / 取消家庭共享（仅文件夹单选）
        if (single && group[0].IsFolder)
        {
            // Family sharing is offered only for a single selected folder.
            ops.Add(MenuEntry(L.T("设置共享"), ClientIconAsset.FamilyShare, () => SetFamilyShare(vm, group[0])));
            // 以服务端共享状态为真源
            if (group[0].IsShared)
            {
                // The cancel entry depends on the item's IsShared flag at build time.
                ops.Add(MenuEntry(L.T("取消家庭共享"), ClientIconAsset.FamilyShareCancel, () => ConfirmCancelFamilyShare(vm, group[0])));
            }
        }

        // 重命名：单选走重命名弹窗，多选走批量重命名。
        ops.Add(single
            ? MenuEntry(L.T("重命名"), ClientIconAsset.Rename, () => ShowRenameDialog(vm, group[0]))
            : MenuEntry(L.T("重命名"), ClientIconAsset.Rename, () => ShowBatchRename(vm, group)));
        // 文档编辑（云文档）：仅单选办公文件
        // EXT-DOCS
        if (single && !group[0].IsFolder && IsEditableDoc(group[0]))
        {
            // Edit appears only for a single non-folder that IsEditableDoc accepts.
            ops.Add(MenuEntry(L.T("编辑"), ClientIconAsset.Edit, () => OpenDocEditor(vm, group[0])));
        }

        // 移动到… / 复制到…（委托 FolderPickerView 选目标）
        ops.Add(MenuEntry(L.T("移动到…"), ClientIconAsset.Move,
            () => ShowFolderPicker(vm, FolderPickerView.Mode.Move, group,
                targetId => _ = vm.MoveAsync(group, targetId, default))));
        // The picker returns a target id, and the copy lambda passes the same group to CopyAsync.
        ops.Add(MenuEntry(L.T("复制到…"), ClientIconAsset.MoveTo,
            () => ShowFolderPicker(vm, FolderPickerView.Mode.Copy, group,
                targetId => _ = vm.CopyAsync(group, targetId, default))));
        ops.Add(new Separator());
        // 评分 / 标签；评分入口用文件评分图标 FileRating
        ops.Add(MenuEntry(L.T("评分"), ClientIconAsset.FileRating, () => ShowRatingSheet(vm, group)));
        // Rating and labels work on the whole group, with no single-selection check.
        ops.Add(MenuEntry(L.T("标签"), ClientIconAsset.Label, () => ShowLabelDialog(vm, group)));
        // 备注编辑（仅单选）
        if (single)
        {
            // Remarks are edited one item at a time, so this entry needs a single selection.
            ops.Add(MenuEntry(L.T("备注…"), ClientIconAsset.Edit, () => ShowRemarkEditor(vm, group[0])));
        }

        // 快捷入口（仅单文件夹）；已固定 → 取消
        ops.Add(new Separator());
        // The separator above is added even when no shortcut entry follows.
        if (single && group[0].IsFolder)
        {
            // pinned is read when the menu is built. The click removes or adds based on that
            // snapshot, not on a fresh lookup.
            var pinned = _shortcuts.Contains(group[0].Id);
            ops.Add(MenuEntry(pinned ? L.T("取消快捷入口") : L.T("设为快捷入口"),
                pinned ? ClientIconAsset.Fastlink : ClientIconAsset.HomeShortcut,
                () =>
                {
                    if (pinned)
                    {
                        _shortcuts.Remove(group[0].Id);
                    }
                    else
                    {
                        _shortcuts.Add(group[0].Id, group[0].Name);
                    }
                }));
        }

        // 导出目录树（多选或单选文件夹）
        if (group.Count > 1 || (group.Count == 1 && group[0].IsFolder))
        {
            // Tree export appears for any multi-selection, or for a single folder but not a single
            // file.
            ops.Add(MenuEntry(L.T("导出目录树"), ClientIconAsset.FileTree, () => ShowTreeExport(vm, group)));
        }

        // 生成封面
        if (group.Count > 0 && group.All(SupportsCoverDisplay))
        {
            // Cover generation needs every item to support cover display. The Count > 0 guard
            // stops an empty group from passing the All() check.
            ops.Add(MenuEntry(L.T("生成封面"), ClientIconAsset.CoverGeneration,
                () => _ = vm.SetCoverDisplayAsync(group, true, default)));
        }

        // 设置封面
        if (single && SupportsCoverDisplay(group[0]))
        {
            // A non-null ThumbUrl switches the label to "modify" instead of "set".
            ops.Add(MenuEntry(group[0].ThumbUrl != null ? L.T("修改封面") : L.T("设置封面"), ClientIconAsset.Cover, () => ShowCoverPicker(vm, group[0])));
        }

        // 显示视频时长（仅单选文件夹）
        if (single && group[0].IsFolder)
        {
            // showing is read at build time, and the action writes its opposite.
            var showing = group[0].ShowsPlayDuration;
            ops.Add(MenuEntry(showing ? L.T("取消显示时长") : L.T("显示视频时长"), ClientIconAsset.Time,
                () => _ = vm.SetShowPlayDurationAsync(group[0], !showing, default)));
        }

        // 查找重复／属性（仅单选；查找重复仅文件且列表允许时）。
        if (single)
        {
            // Duplicate lookup also needs the list to allow it and the item to be a file.
            if (vm.AllowsDuplicateLookup && !group[0].IsFolder)
            {
                ops.Add(MenuEntry(L.T("查找重复文件"), ClientIconAsset.Search,
                    () => { _ = FindDuplicateFilesAsync(vm, group[0]); }));
            }
            // Properties shows for any single item, folder or file.
            ops.Add(MenuEntry(L.T("属性"), ClientIconAsset.Info, () => ShowProperties(vm, group[0])));
        }

        // 删除（危险色）— 浏览记录入口走同一确认，回落为「删除记录」语义。
        ops.Add(MenuEntryDanger(vm.IsHistoryList ? L.T("删除记录") : L.T("删除"), ClientIconAsset.Delete,
            () => ConfirmDelete(vm, group)));

        // The caller receives the controls list and places it in either the inline "more" menu or
        // the context menu.
        return ops;
    }
}
