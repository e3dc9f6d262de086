/*
 * Adds family-share, shortcut-pin and selection helpers to the files view. Turning a share on runs
 * SetFamilyShareCoreAsync. On a warning errno it shows an inline confirm card, which either calls
 * the core again with ignoreWarn set or, for the key-password errno, opens a verification sheet
 * whose Verify callback calls the core with the typed key. Each retry carries the round count,
 * which caps the loop. Cancelling and managing a share each build their own FamilyShareService
 * over the ApiClient, and the manage sheet adds a contact-picker overlay to SheetHost that follows
 * the share view model's property changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Zalbelor.Net.Contacts;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Sharing;
using Talrovik.Desktop.Features.Preview;
using Talrovik.Desktop.Features.Share;
using Talrovik.Desktop.Features.Player;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

public partial class FilesView : UserControl
{
    /// <summary>
    /// Entries are lower case and carry no leading dot.
    /// </summary>
    private static readonly string[] ArchiveExtensions =
        ["zip", "rar", "7z", "tar", "gz", "tgz", "bz2", "xz", "iso", "cab", "z"];

    // 开启家庭共享：按后端 errno 前置确认 → 设密（4500026 无密弹出安全密钥密码）→
    // 每轮成功后仍有效的 errno 再确认复用刚输入的密钥。明文 safe_pwd 仅存本地变量，绝不进模型/日志。
    private async Task SetFamilyShareCoreAsync(
        FilesViewModel vm, AppServices services, ApiClient api, FileItem folder,
        bool ignoreWarn = false, string? safePwd = null, int round = 0)
    {
        // The result starts as a success with code 0 and changes only when a server-kind
        // ApiException is caught; any other exception leaves this method and reaches the caller.
        var service = new FamilyShareService(api);
        // Share option 1 sets the share (2 cancels it), as FamilyShareViewModel sends it; a refusal
        // arrives as a server ApiException carrying the errno.
        (bool Ok, int Code, string? Message) result = (true, 0, null);
        try { await service.SetShareAsync(folder.Id, 1, ignoreWarn, safePwd).ConfigureAwait(true); }
        catch (ApiException ex) when (ex.Kind == ApiErrorKind.Server) { result = (false, ex.Code ?? 0, ex.LocalizedMessage); }
        if (!result.Ok)
        {
            if (result.Code == 4100023)
            {
                // 文件夹已被共享 → 该拒绝不可设共享；详情区自动刷新已拿到正确状态。
                vm.ShowToast(result.Message ?? L.T("文件夹已被共享"), true);
                // The toast is shown first and the refresh is started without being awaited, so
                // the method returns at once.
                _ = vm.RefreshAfterOperationAsync();
            }
            else if (round < 8 &&
                     result.Code is FamilyShareService.ShareWarnHasSharedSubFolder or FamilyShareService.ShareWarnHasEncryptedFile)
            {
                // The count passed on is round + 1. Because the check is round < 8, at most eight
                // warning cards appear in one chain; the next warning then falls through to the
                // plain failure toast.
                ShowFamilyShareWarnConfirm(vm, services, api, folder, result.Code, result.Message!,
                    round + 1);
            }
            else
            {
                // Reached for any other errno, and for a warning errno once the round limit is
                // hit.
                vm.ShowToast(result.Message ?? L.T("开启失败"), true);
            }
            return;
        }

        // 成功：破损恢复提示 → Toast。不清其他共享（目标接口不支持）。
        if (result.Code == 4500029)
        {
            vm.ShowToast($"{L.T("已开启家庭共享")}，{L.T("请至家庭共享页面重置安全密钥密码")}", false);
        }
        else
        {
            vm.ShowToast(L.T("已开启家庭共享"), false);
        }
        // ConfigureAwait(true) keeps the reload on the UI context, which the toast and view-model
        // updates need.
        await vm.ReloadAsync().ConfigureAwait(true);
    }

    private void ShowFamilyShareWarnConfirm(FilesViewModel vm, AppServices services, ApiClient api,
        FileItem folder, int errno, string message, int round)
    {
        // 设置家庭共享输入错误码说明宽屏确认卡（不复用模糊「设置家庭共享」标题）。
        ShowInlineConfirm(
            L.T("确定开启共享此文件夹？"),
            message,
            (L.T("确定"), false, () =>
            {
                // Only the key-password errno asks for the key. Every other warning retries with
                // ignoreWarn set, no key and the same round count.
                if (errno == 4500026)
                {
                    ShowFamilyShareSafePwdSheet(vm, services, api, folder, round);
                }
                else
                {
                    // 第二轮勾选忽略提示，明文仅内存。
                    _ = SetFamilyShareCoreAsync(vm, services, api, folder,
                        ignoreWarn: true, safePwd: null, round: round);
                }
            }),
            WideConfirmCardWidth);
    }

    private void ShowFamilyShareSafePwdSheet(FilesViewModel vm, AppServices services,
        ApiClient api, FileItem folder, int round)
    {
        // The sheet closes before the retry, so a further warning card or toast shows over the
        // files view rather than inside the sheet. Verify returns null only after the share call
        // has finished.
        var verifyView = new SecurityVerifyView
        {
            SafetyNotes = FamilyShareSafetyNotes,
            // The key is checked by sending it with the share call, as FamilyShareViewModel does.
            Verify = async pwd =>
            {
                CloseSheet();
                await SetFamilyShareCoreAsync(vm, services, api, folder, ignoreWarn: true, safePwd: pwd, round: round);
                return null;
            },
            // Resetting the key is done on the web, as FamilyShareViewModel.ForgotSharePwd tells.
            OnForgot = () => vm.ShowToast(L.T(FamilyShare.FamilyShareViewModel.ForgotSharePwdHint), false),
            OnClose = CloseSheet,
        };
        ShowSheet(verifyView, 420);
    }

    /// <summary>
    /// A new array is built on each read, so the strings follow the current language given by L.T.
    /// </summary>
    private static string[] FamilyShareSafetyNotes => new[]
    {
        L.T("验证通过后才会开启共享，成员将可查看文件夹内的加密文件"),
        L.T("密钥仅本地加密后用于校验，不会明文上传"),
    };

    // --- 快捷方式 ---
    private void ToggleShortcutPin(List<FileItem> targets)
    {
        // The call does nothing for an empty list or for any list that contains a non-folder.
        if (targets.Count == 0 || !targets.All(item => item.IsFolder)) return;
        // Pins are removed only when every target is already pinned. Example: two folders with one
        // pinned sends both through Add.
        var shouldRemove = targets.All(item => _shortcuts.Contains(item.Id));
        foreach (var item in targets)
        {
            if (shouldRemove) _shortcuts.Remove(item.Id); else _shortcuts.Add(item.Id, item.Name);
        }
    }

    // --- 家庭共享 ---

    private void ConfirmCancelFamilyShare(FilesViewModel vm, FileItem folder)
    {
        // The action discards the task, so the confirm closes without waiting for the cancel
        // request.
        ShowConfirm(L.F("取消家庭共享「{0}」？", folder.Name),
            L.T("取消后该文件夹将从家庭共享中移除，成员不再可见；文件本身保留在你的网盘。"),
            (L.T("取消家庭共享"), true, () => _ = CancelFamilyShareCoreAsync(vm, folder)));
    }

    private static async Task CancelFamilyShareCoreAsync(FilesViewModel vm, FileItem folder)
    {
        // The static method reads the shared AppServices instance; a null ApiClient is reported as
        // not logged in.
        var api = AppServices.Instance?.ApiClient;
        if (api is null)
        {
            vm.ShowToast(L.T("家庭共享需要登录后使用"), true);
            return;
        }
        try
        {
            var service = new FamilyShareService(api);
            // Option 2 cancels the share and is sent with ignoreWarn true and no key. Every
            // exception is caught and turned into a toast through FriendlyMessage.
            await service.SetShareAsync(folder.Id, 2, true, null).ConfigureAwait(true);
            vm.ShowToast(L.F("已取消「{0}」的家庭共享", folder.Name), false);
            await vm.ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            vm.ShowToast(FriendlyMessage(ex, L.T("取消家庭共享失败")), true);
        }
    }

    // 管理：以 Sheet 打开 ShareManageView，含成员列表与搜索添加，OnDismiss 关闭 Sheet。
    private void OpenShareManage(FilesViewModel vm, AppServices services, ApiClient api, string? shareId, FileItem folder)
    {
        var service = new FamilyShareService(api);
        var shareVm = new Talrovik.Desktop.Features.FamilyShare.FamilyShareViewModel(
            services, service, new FileService(api), new ContactService(api),
            clipboard: new CopyTextClipboardAccess(services));
        // The manage view model is pointed at the share id and folder before the view binds to it.
        shareVm.OpenManageById(shareId, folder.Name, folder.Id);
        var manage = new Talrovik.Desktop.Features.FamilyShare.ShareManageView { DataContext = shareVm, OnDismiss = CloseSheet };
        ShowSheet(manage, 540, 620);
        // The overlay handler is attached after the sheet is shown, and the list reload is not
        // awaited.
        AttachFellowPickerOverlay(shareVm);
        _ = vm.ReloadAsync();
    }

    // 「邀请老乡」选择器经 Sheet 外覆盖层呈现：宿主 SheetHost 内容为
    // Panel，故在 SheetHost.Children 加/移浮层；ShareManageView 留在 Sheet 内保持搜索框焦点。
    private void AttachFellowPickerOverlay(Talrovik.Desktop.Features.FamilyShare.FamilyShareViewModel shareVm)
    {
        // The closure keeps a single overlay reference for this view model, so each manage sheet
        // handles its own overlay.
        Avalonia.Controls.Border? overlay = null;
        shareVm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is not (nameof(Talrovik.Desktop.Features.FamilyShare.FamilyShareViewModel.ShowFellowPicker)
                or nameof(Talrovik.Desktop.Features.FamilyShare.FamilyShareViewModel.PermissionTarget)))
            {
                return;
            }
            // The picker is wanted only while ShowFellowPicker is true and no PermissionTarget is
            // set. Picking a permission target therefore removes the overlay.
            var want = shareVm is { ShowFellowPicker: true, PermissionTarget: null };
            if (!want)
            {
                if (overlay is not null)
                {
                    SheetHost.Children.Remove(overlay);
                    overlay = null;
                }
                return;
            }
            // The guard stops a second overlay from being added when the property changes again
            // while the picker is open.
            if (overlay is not null)
            {
                return;
            }
            // OnCancel clears ShowFellowPicker, and that change runs this handler again, which
            // removes the overlay.
            overlay = new Avalonia.Controls.Border
            {
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(0x66, 0, 0, 0)),
                Child = new Talrovik.Desktop.Features.Share.ContactPickerSheetView
                {
                    Service = shareVm.ContactService,
                    Title = L.T("邀请 115 老乡"),
                    ConfirmTitle = L.T("发送邀请"),
                    Initial = Array.Empty<Zalbelor.Net.Contacts.Contact>(),
                    OnCancel = () => shareVm.ShowFellowPicker = false,
                    OnConfirm = shareVm.InviteFellows,
                },
            };
            SheetHost.Children.Add(overlay);
        };
    }

    /// <summary>
    /// A non-blank ApiException message is used. Any other exception, or a blank message, gives the
    /// fallback text.
    /// </summary>
    private static string FriendlyMessage(Exception error, string fallback) =>
        error is ApiException api && !string.IsNullOrWhiteSpace(api.Message) ? api.Message : fallback;

    private static bool SupportsCoverDisplay(FileItem item)
    {
        // Folders always qualify; files qualify only when classified as video or audio.
        var kind = PreviewKindClassifier.Of(item);
        return item.IsFolder || kind == PreviewKind.Video || kind == PreviewKind.Audio;
    }

    private static List<FileItem> SelectedItems(FilesViewModel vm)
    {
        // The order follows vm.Items, not the order in which items were selected.
        return vm.Items.Where(item => vm.Selection.Contains(item.Id)).ToList();
    }

    private static List<FileItem> TargetsFor(FilesViewModel vm, FileItem item)
    {
        // Example: with A and B selected, acting on C returns [C], and acting on A returns A and B
        // in list order. A single selected item always returns just itself.
        if (!vm.Selection.Contains(item.Id) || vm.Selection.Count <= 1)
        {
            return new List<FileItem> { item };
        }
        return SelectedItems(vm);
    }
}
