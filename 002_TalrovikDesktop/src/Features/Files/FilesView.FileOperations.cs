/*
 * Builds and opens the file page's modal sheets for background extraction progress, cloud archive
 * preview, target-folder picking, sharing, labels, covers, properties, duplicate lookup and
 * deletion, renaming, batch renaming and rating. Each Show method checks what it needs first,
 * usually the logged-in API client. It then builds either a hand-assembled control tree or a
 * dedicated view with its view model, and wires the view's callbacks to CloseSheet and
 * FilesViewModel operations before handing it to ShowSheet with a width and height. Sheets chain
 * into one another: properties leads to rename, labels, cover and duplicates, rename to batch
 * rename, and archive preview to the folder picker. Async work is mostly started fire-and-forget,
 * and results or errors surface through vm.ShowToast.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Zalbelor.Net.Extract;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using L = Talrovik.Desktop.Localization.L;
using LocBindings = Talrovik.Desktop.Localization.LocBindings;
using Msg = CommunityToolkit.Mvvm.Messaging.IMessengerExtensions;
using Talrovik.Desktop.UI;
using Talrovik.Desktop.Features.Main;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 文件页视图 —— 工具栏 + 面包屑 + 内容（列表/网格）+ 弹窗层（heic/pdf 预览、添加任务、
/// 标签、文本输入框、通用对话框、相机上传面板）。
/// 绑定 <see cref="FilesViewModel"/>（静态 XAML 绑定）。下载 / 复制直链 / 打开目录 / 本地文件
/// 直传 通过事件转交给主壳处理。
/// </summary>
public partial class FilesView : UserControl
{
    /// <summary>
    /// 后台解压进度面板。进度、取消与转后台均委托 <see cref="BackgroundExtractCoordinator"/>；
    /// 面板离开视觉树时解除进度订阅。
    /// </summary>
    private void ShowBackgroundExtractPanel(FilesViewModel vm)
    {
        // The coordinator is copied to a local so the button handlers and the progress
        // subscription below all capture the same instance. Nothing is shown when it has no
        // current extraction.
        var coordinator = _backgroundExtract;
        if (coordinator?.Current is not { } w) return;

        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(20, 16, 20, 14) };
        var titleText = new TextBlock { Text = w.FileName, FontSize = 15, FontWeight = FontWeight.SemiBold,
            Foreground = Brush("X115.TextMain"), TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center };
        var xBtn = PlainButton(new TextBlock { Text = "✕", FontSize = 12, Foreground = Brush("X115.TextSub") });
        xBtn.Click += (_, _) => CloseSheet();
        titleRow.Children.Add(titleText);
        Grid.SetColumn(xBtn, 1);
        titleRow.Children.Add(xBtn);   // ✕ 直接关面板；解压任务不受影响

        // Progress of 0 or below shows the preparing text; a Progress of 37 shows the percentage
        // form with 37.
        var progressText = new TextBlock { Text = w.Progress > 0
            ? L.F("正在解压…{0}%", w.Progress)
            : L.T("正在准备解压…"), FontSize = CrumbFontSize,
            Foreground = Brush("X115.TextSub"), HorizontalAlignment = HorizontalAlignment.Center };
        var cancelBtn = PlainButton(LocBindings.Loc(Text("取消", 12, "X115.TextSub", FontWeight.Normal)));
        // Both buttons tell the coordinator first and then close the sheet, so the coordinator
        // sees the choice before the panel goes away.
        cancelBtn.Click += (_, _) => { coordinator.Cancel(); CloseSheet(); }; // 停止整包解压
        var detachBtn = PlainButton(LocBindings.Loc(Text("后台解压", 12, "X115.Brand", FontWeight.Normal)));
        detachBtn.Click += (_, _) => { coordinator.Detach(); CloseSheet(); };
        var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
        actionRow.Children.Add(cancelBtn);
        actionRow.Children.Add(detachBtn);
        var panel = new StackPanel { Spacing = 16, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new LoadingSpinner { HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(progressText);
        panel.Children.Add(actionRow);
        panel.Children.Add(LocBindings.LocText(new TextBlock { FontSize = 11, Foreground = Brush("X115.TextMuted"),
            HorizontalAlignment = HorizontalAlignment.Center }, "点「后台解压」将整个压缩包解压到当前文件夹，完成后通知你"));

        var root = new DockPanel();
        DockPanel.SetDock(titleRow, Dock.Top);
        root.Children.Add(titleRow);
        root.Children.Add(panel);

        // This is a named local function rather than an inline lambda so that the same delegate
        // instance can be removed again on detach. Only Progress notifications rewrite the text,
        // and it reads the state object captured when the panel opened.
        void onChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BackgroundExtractState.Progress))
            {
                progressText.Text = w.Progress > 0 ? L.F("正在解压…{0}%", w.Progress) : L.T("正在准备解压…");
            }
        }
        coordinator.PropertyChanged += onChanged;
        // Without this unsubscribe the coordinator's event would keep the closed panel's TextBlock
        // alive and keep updating it.
        root.DetachedFromVisualTree += (_, __) => coordinator.PropertyChanged -= onChanged;

        ShowSheet(root, 640, 560);
    }

    /// <summary>
    /// 云解压预览（ArchivePreviewView）。需要登录，且需月度会员及以上，否则弹出会员引导。
    /// </summary>
    private void ShowArchivePreview(FilesViewModel vm, FileItem item)
    {
        var services = AppServices.Instance;
        var api = services?.ApiClient;
        // A missing ApiClient is treated as not logged in, so the user gets a toast instead of a
        // preview.
        if (api is null)
        {
            vm.ShowToast(L.T("云解压需要登录后使用"), true);
            return;
        }
        // `!= true` also treats a null CurrentUser as not qualifying, so the membership guide
        // opens instead of the preview.
        if (services!.CurrentUser?.IsMonthlyVIPOrAbove != true)
        {
            services.ShowMembershipGuide(MembershipGuideConfig.CloudArchive);
            return;
        }
        var view = new ArchivePreviewView
        {
            DataContext = new ArchivePreviewViewModel(new ExtractService(api), item),
            OnClose = CloseSheet,
            // 「解压到…」打开文件夹选择器；选好目标 ID 回填 VM
            OnRequestExtractTarget = callback =>
            {
                // keepCurrentSheet is true so the preview can come back after the picker closes.
                // The chosen folder id is passed straight to the preview's own callback.
                ShowFolderPicker(vm, FolderPickerView.Mode.BatchExtractTarget, [item],
                    targetId => callback(targetId), keepCurrentSheet: true);
            },
            OnBackgroundFullExtract = (archive, secret) =>
            {
                services.BackgroundExtract.RunFullExtract(archive, secret);
                vm.ShowToast(L.F("「{0}」正在后台解压", archive.Name), false);
            },
            OnDetachExtract = (extractId, fileName, toPid) =>
            {
                services.BackgroundExtract.RunDetached(extractId, fileName, toPid);
                vm.ShowToast(L.F("「{0}」解压已转后台", fileName));
            },
            OnVipRequired = ShowCloudArchiveGuide,
            OnSpaceInsufficient = () =>
            {
                // The services instance is read again when the callback fires. IsLongTermVIP only
                // selects which insufficient-space guide variant is shown.
                var services = AppServices.Instance;
                if (services is not null)
                    services.ShowMembershipGuide(MembershipGuideConfig.SpaceInsufficient(services.CurrentUser?.IsLongTermVIP == true));
            }
        };
        ShowSheet(view, 640, 560);
    }

    /// <summary>
    /// 选择目标文件夹。
    /// 复制 / 移动模式带"最近使用的目标文件夹"（按当前用户记录）；其它模式（如解压到…）不带。
    ///
    /// keepCurrentSheet=true：记下当前打开的 Sheet，选择器关闭后恢复它
    /// （用于从解压预览面板打开的「解压到…」）。
    /// </summary>
    private void ShowFolderPicker(FilesViewModel vm, FolderPickerView.Mode mode, List<FileItem> targets,
        Action<string> onPick, bool keepCurrentSheet = false)
    {
        var services = AppServices.Instance;
        var api = services?.ApiClient;
        if (api is null)
        {
            vm.ShowToast(L.T("需要登录后才能选择目标文件夹"), true);
            return;
        }

        // The currently hosted sheet is captured before ShowSheet adds the picker; it stays null
        // when the caller does not ask to keep it.
        Control? previous = keepCurrentSheet ? SheetHost.Children.FirstOrDefault() : null;
        // Only the ids of selected folders go to the view model; selected files contribute nothing
        // to this set.
        var folderTargets = targets.Where(t => t.IsFolder).Select(t => t.Id).ToHashSet();
        // Declared before construction so the OnDismiss and OnPick lambdas inside the initializer
        // can refer to the picker itself.
        FolderPickerView? picker = null;
        // The preferences object is created lazily on first use and reused by later pickers.
        // OnPick closes the picker first and only then reports the id to the caller.
        picker = new FolderPickerView
        {
            DataContext = new FolderPickerViewModel(new Zalbelor.Net.Files.FileService(api), folderTargets, null, null,
                _folderPickerPreferences ??= new FolderPickerPreferences(new SettingsRecentTargetStorage(services!.Settings)),
                services.SessionStore.Session?.UserId),
            PickerMode = mode,
            SelectedItemCount = targets.Count,
            OnDismiss = () => CloseHostedSheet(picker!, previous),
            OnPick = id => { CloseHostedSheet(picker!, previous); onPick(id); }
        };
        // Copy and Move share Scope.MoveCopy, so a folder recorded during a copy also appears as a
        // recent target for a move. All three recent-target calls use the same possibly null
        // userId.
        if (mode is FolderPickerView.Mode.Copy or FolderPickerView.Mode.Move)
        {
            // 最近目标只对当前用户有效
            var recent = _recentTargetFolders ??= new RecentTargetFolders(new SettingsRecentTargetStorage(services.Settings));
            var userId = services.SessionStore.Session?.UserId;
            picker.RecentTargets = recent.Load(RecentTargetFolders.Scope.MoveCopy, userId);
            picker.OnRecordRecent = (id, name) => recent.Record(id, name, RecentTargetFolders.Scope.MoveCopy, userId);
            picker.OnRemoveRecent = id => recent.Remove(id, RecentTargetFolders.Scope.MoveCopy, userId);
        }
        ShowSheet(picker, 560, 540);
    }

    // MARK: - 分享
    /// <summary>
    /// 分享弹窗（ShareDialogView）。需要登录；"管理"入口跳到「我的分享」。
    /// </summary>
    private void ShowShareDialog(FilesViewModel vm, List<FileItem> items)
    {
        var services = AppServices.Instance;
        // Only the services instance is checked here; the share service receives
        // services.ApiClient as it is.
        if (services is null)
        {
            vm.ShowToast(L.T("分享需要登录后使用"), true);
            return;
        }

        var view = new Talrovik.Desktop.Features.Share.ShareDialogView
        {
            DataContext = new Talrovik.Desktop.Features.Share.ShareDialogViewModel(
                services,
                new Zalbelor.Net.Sharing.ShareService(services.ApiClient),
                items,
                null, null, null, null, null, null,
                services.CopyText),
            OnClose = CloseSheet,
            OnOpenManage = () =>
            {
                // 导到管理页：先关闭本弹窗，再发页面切换消息
                CloseSheet();
                // The sheet is closed before the navigation message is sent, so the share-list
                // page is not opened underneath the dialog.
                Msg.Send(services.Messenger, new NavigateToShareListMessage());
            }
        };
        // NaN for both sizes, as in the rating sheet, leaves the dialog's size to its content.
        ShowSheet(view, double.NaN, double.NaN);
    }

    // MARK: - 标签
    /// <summary>
    /// 标签弹窗（LabelDialogView）。
    /// </summary>
    private void ShowLabelDialog(FilesViewModel vm, List<FileItem> targets)
    {
        // The dialog can close itself two ways: through the CloseSheet delegate given to its view
        // model, or through the view's CloseRequested event.
        var dialogVm = new LabelDialogViewModel(vm, targets, CloseSheet, null);
        var view = new LabelDialogView { DataContext = dialogVm };
        view.CloseRequested += (_, _) => CloseSheet();
        ShowSheet(view, 420, 480);
    }

    /// <summary>
    /// 设置封面（CoverPickerView）。需要登录；选中后关闭面板并写入封面。
    /// </summary>
    private void ShowCoverPicker(FilesViewModel vm, FileItem target)
    {
        var api = AppServices.Instance?.ApiClient;
        if (api is null)
        {
            vm.ShowToast(L.T("设置封面需要登录后使用"), true);
            return;
        }

        var view = new CoverPickerView
        {
            DataContext = new CoverPickerViewModel(new Zalbelor.Net.Files.FileService(api)),
            Target = target,
            OnPick = coverFileId => { CloseSheet(); _ = vm.SetCoverAsync(target, coverFileId); },
            OnDismiss = CloseSheet,
        };
        ShowSheet(view, 560, 560);
    }

    /// <summary>
    /// 属性面板（FilePropertiesView）—— 可从中重命名、编辑标签、设置封面、打开所在位置与查找重复文件。
    /// </summary>
    private void ShowProperties(FilesViewModel vm, FileItem item)
    {
        // The properties view binds to the FilesViewModel itself. Rename, tags and cover open
        // their sheets without closing this panel first, while opening a location closes it before
        // navigating.
        var view = new FilePropertiesView
        {
            DataContext = vm,
            Item = item,
            OnRename = () => ShowRenameDialog(vm, item),
            OnEditTags = () => ShowLabelDialog(vm, [item]),
            OnEditCover = () => ShowCoverPicker(vm, item),
            OnOpenLocation = id => { CloseSheet(); vm.OpenDirectoryAsync(id); },
            OnFindDuplicatesAsync = target => FindDuplicateFilesAsync(vm, target),
            OnDismiss = CloseSheet
        };
        ShowSheet(view, 460, 600);
    }

    /// <summary>
    /// 查找同内容重复文件 —— 加载重复文件列表后显示 DuplicateFilesView。
    /// </summary>
    private async Task FindDuplicateFilesAsync(FilesViewModel vm, FileItem item)
    {
        // Folders, and view models that disallow lookup, return quietly without opening any panel.
        if (!vm.AllowsDuplicateLookup || item.IsFolder) return;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so ShowDuplicateFiles builds
            // its view back on the UI thread.
            var files = await vm.LoadDuplicateFilesAsync(item).ConfigureAwait(true);
            ShowDuplicateFiles(vm, item, files);
        }
        catch (OperationCanceledException)
        {
            // 取消时静默
        }
        catch (ApiException ex) when (ex.IsSessionExpired)
        {
            // An expired session goes to the environment's handler instead of a toast. Other
            // failures fall through to the general catch, which prefers the API's localized
            // message.
            vm.Environment.OnSessionExpired();
        }
        catch (Exception ex)
        {
            var msg = ex is ApiException apiEx ? apiEx.LocalizedMessage : ex.Message;
            vm.ShowToast(L.T("查找重复文件失败：") + msg, true);
        }
    }

    /// <summary>
    /// 重复文件列表面板；可打开所在位置、查看属性，或确认后把所选重复文件移入回收站。
    /// </summary>
    private void ShowDuplicateFiles(FilesViewModel vm, FileItem source, IReadOnlyList<DuplicateFile> files)
    {
        var view = new DuplicateFilesView
        {
            SourceItem = source,
            Files = files,
            OnDismiss = CloseSheet,
            OnOpenLocation = id => { CloseSheet(); vm.OpenDirectoryAsync(id); },
            OnShowProperties = file => ShowProperties(vm, DuplicateFilesView.ToFileItem(file)),
        };
        // This is assigned after the initializer because the lambda needs the `view` variable
        // itself.
        view.OnRequestDelete = targets =>
        {
            // An empty selection does nothing. One target gets the singular title, and N targets
            // get the counted title with N.
            if (targets.Count == 0) return;
            ShowConfirm(
                targets.Count == 1 ? L.T("删除重复文件？") : L.F("删除所选 {0} 个重复文件？", targets.Count),
                L.T("文件将移入回收站，当前文件会保留。"),
                new (string, bool, Action)[]
                {
                    (L.T("移入回收站"), true, () => _ = DeleteDuplicateFilesAsync(vm, view, targets))
                });
        };
        ShowSheet(view, 980, 560);
    }

    /// <summary>
    /// 重复文件删除。成功后从列表移除已删除的记录并显示 Toast；取消或失败时恢复面板状态。
    /// </summary>
    private static async Task DeleteDuplicateFilesAsync(
        FilesViewModel vm, DuplicateFilesView view, IReadOnlyList<DuplicateFile> targets)
    {
        // The view enters its deleting state before the request. Every failure branch below clears
        // it so the panel becomes usable again.
        view.SetDeleting(true);
        try
        {
            await vm.DeleteDuplicateFilesAsync(targets).ConfigureAwait(true);
            // Only the ids that were sent for deletion are removed from the list, and the toast
            // reports that same count.
            view.RemoveDeleted(targets.Select(file => file.Id).ToList());
            vm.ShowToast(L.F("已将 {0} 个重复文件移入回收站", targets.Count));
        }
        catch (OperationCanceledException)
        {
            view.SetDeleting(false);
        }
        catch (ApiException ex) when (ex.IsSessionExpired)
        {
            view.SetDeleting(false);
            vm.Environment.OnSessionExpired();
        }
        catch (Exception ex)
        {
            view.SetDeleting(false);
            var msg = ex is ApiException apiEx ? apiEx.LocalizedMessage : ex.Message;
            vm.ShowToast(L.T("删除重复文件失败：") + msg, true);
        }
    }

    /// <summary>重命名弹窗。输入框只编辑主名，后缀只读；也可转入批量重命名。</summary>
    private void ShowRenameDialog(FilesViewModel vm, FileItem item)
    {
        // For a name like "report.final.pdf" the input starts with "report.final" and shows ".pdf"
        // as the fixed suffix.
        var (baseName, suffix) = SplitRenameName(item);

        ShowTextInput(
            title: L.T("重命名"),
            initial: baseName,
            placeholder: L.T("请输入新名称"),
            confirmTitle: L.T("确定"),
            suffix: suffix,
            onConfirm: entered =>
            {
                var full = entered + suffix;
                // Entering "summary" gives "summary.pdf". The rename request is skipped when the
                // rebuilt name equals the current name.
                if (full != item.Name) _ = vm.RenameAsync(item, full);
            },
            onAdvanced: () => { CloseSheet(); ShowBatchRename(vm, [item]); });
    }

    /// <summary>
    /// 文件名 base/suffix 拆分（输入框只编辑 base，suffix 是只读后缀）。
    /// 目录保留完整名（无 suffix）。以最后一个 "." 切分；首字符是 "." 的点文件（例如 ".gitignore"）
    /// 或没有 "." 的文件名整个作为 base。
    /// </summary>
    internal static (string Base, string Suffix) SplitRenameName(FileItem item)
    {
        var name = item.Name;
        if (item.IsFolder) return (name, string.Empty);
        var dot = name.LastIndexOf('.');
        // A dot index of -1 means there is no dot, and 0 means a leading dot; both keep the whole
        // name as the base. "archive." splits into "archive" and ".".
        if (dot <= 0) return (name, string.Empty);
        return (name[..dot], name[dot..]);
    }

    // MARK: - 批量重命名
    /// <summary>
    /// 批量重命名窗口（BatchRenameView）。完成或恢复后清空选择、刷新列表并提示。
    /// </summary>
    private void ShowBatchRename(FilesViewModel vm, List<FileItem> items)
    {
        // 批量重命名单次最多 1150 个文件
        if (items.Count > BatchRenameMaxItems)
        {
            // The size limit is checked before login, so an oversized selection gets this toast
            // even when logged out.
            vm.ShowToast(L.F("批量重命名单次最多 {0} 个文件", BatchRenameMaxItems), true);
            return;
        }
        var api = AppServices.Instance?.ApiClient;
        if (api is null)
        {
            vm.ShowToast(L.T("批量重命名需要登录后使用"), true);
            return;
        }

        var view = new BatchRenameView
        {
            DataContext = new BatchRenameViewModel(
                new Zalbelor.Net.Files.FileService(api),
                AppCrypto.NewUploadService(api, null),
                items)
        };
        // Finishing and restoring both close the sheet, replace the selection with an empty set
        // and refresh the list. The count in the toast comes from the view.
        view.OnFinished += count =>
        {
            CloseSheet();
            vm.Selection = new HashSet<string>();
            _ = vm.RefreshAfterOperationAsync();
            vm.ShowToast(L.F("已成功重命名 {0} 个文件", count));
        };
        view.OnRestored += count =>
        {
            CloseSheet();
            vm.Selection = new HashSet<string>();
            _ = vm.RefreshAfterOperationAsync();
            vm.ShowToast(L.F("已恢复 {0} 个文件的名称", count));
        };
        view.OnCancel += () => CloseSheet();

        ShowSheet(view, 960, 640);
    }

    /// <summary>五星评分 Sheet —— 多选各自同分写值。</summary>
    private void ShowRatingSheet(FilesViewModel vm, List<FileItem> targets)
    {
        // An empty target list opens no sheet, so targets[0] below always exists.
        if (targets.Count == 0) return;

        // The rows are: header, file info, a 1-pixel divider, the stars, a second 1-pixel divider,
        // and the done button.
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,1,Auto,1,Auto")
        };

        // Header
        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(20, 16, 20, 8) };
        titleRow.Children.Add(Text(targets.Count > 1 ? L.F("评分（已选 {0} 项）", targets.Count) : L.T("评分"), 15, "X115.TextMain", FontWeight.SemiBold));
        var xBtn = PlainButton(BuildXMark(12, "X115.TextSub"), Talrovik.Desktop.Localization.L.T("关闭"));
        xBtn.Click += (_, _) => CloseSheet();
        Grid.SetColumn(xBtn, 1);
        titleRow.Children.Add(xBtn);
        Grid.SetRow(titleRow, 0);
        content.Children.Add(titleRow);

        // File info
        var infoRow = new ElasticRow { Spacing = 8, Margin = new Thickness(20, 0, 20, 14) };
        // With several targets the thumbnail and name come from the first item, and the text adds
        // the total count.
        infoRow.Children.Add(FileTypeThumb.For(targets[0], 22));
        var nameText = new MiddleEllipsisTextBlock { FullText = targets.Count > 1 ? L.F("{0} 等 {1} 项", targets[0].Name, targets.Count) : targets[0].Name, FontSize = 12, Foreground = Brush("X115.TextSub"), VerticalAlignment = VerticalAlignment.Center };
        ElasticRow.SetFlexible(nameText, true);
        infoRow.Children.Add(nameText);
        Grid.SetRow(infoRow, 1);
        content.Children.Add(infoRow);

        // Divider
        var divider = new Border { Background = Brush("X115.Divider") };
        Grid.SetRow(divider, 2);
        content.Children.Add(divider);

        // StarRating
        var rating = new StarRatingControl
        {
            Score = InitialRatingScore(targets),
            StarSize = 28,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 28)
        };
        // The control's Score is updated immediately. One SetScoreAsync call is then started per
        // target without awaiting, and the sheet stays open until the user presses done.
        rating.Rated += score =>
        {
            rating.Score = score;
            foreach (var t in targets) _ = vm.SetScoreAsync(t, score);
        };
        Grid.SetRow(rating, 3);
        content.Children.Add(rating);

        // Divider
        var divider2 = new Border { Background = Brush("X115.Divider") };
        Grid.SetRow(divider2, 4);
        content.Children.Add(divider2);

        // 完成
        var doneBtn = BuildDialogButton(Talrovik.Desktop.Localization.L.T("完成"), "X115.Brand");
        doneBtn.HorizontalAlignment = HorizontalAlignment.Right;
        doneBtn.MinWidth = 88;
        doneBtn.Padding = new Thickness(20, 0);
        doneBtn.Click += (_, _) => CloseSheet();
        var bottom = new Panel { Margin = new Thickness(20, 12) };
        bottom.Children.Add(doneBtn);
        Grid.SetRow(bottom, 5);
        content.Children.Add(bottom);

        // 宽 360，高度自适应
        ShowSheet(content, 360, double.NaN);
    }

    /// <summary>
    /// 多选星级面板的初始分。<para/>
    /// - 空集：0。
    /// - 全同：显示共同值（全部未打分 → 0）。
    /// - 有异：0。
    /// </summary>
    internal static int InitialRatingScore(IReadOnlyList<FileItem> targets)
    {
        // A null list throws. Scores [3,3,3] start at 3, while [3,0] and [0,0] both start at 0.
        ArgumentNullException.ThrowIfNull(targets);
        if (targets.Count == 0) return 0;
        var first = targets[0].Score;
        return targets.All(target => target.Score == first) ? first : 0;
    }
}
