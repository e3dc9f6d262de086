/*
 * Routes an opened share entry to the right viewer, or back to the view model for folders and
 * unsupported types, and builds this view's dialogs for upload, new subfolder, delete confirmation
 * and errors. Viewers get a list of same-kind sibling files from the current listing and the index
 * of the opened one, so they can move between neighbours. Dialogs are shown with ShowDialogCard
 * and closed with HideDialog before the view model action runs. The error overlay lives apart in
 * _errorHost and is rebuilt from the view model's ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Talrovik.Desktop.Features.Docs;
using Avalonia.VisualTree;
using Zalbelor.Net.Files;
using Zalbelor.Net.Sharing;
using Talrovik.Desktop.Features.LocalPicker;
using Talrovik.Desktop.Features.Share;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.FamilyShare;

/// <summary>
/// 共享详情内容区：文件打开/预览、上传、新建文件夹、删除确认与错误 overlay。
/// 所有业务操作委托 FamilyShareDetailViewModel。
/// </summary>
public partial class ShareDetailView : UserControl
{
    /// <summary>
    /// Folders and flagged files are handled before the window service is read, so they work even
    /// when Env.Windows is null. Audio is tested before the IsVideo flag, and video before images,
    /// documents and Office types, so a file that fits several goes to the first match.
    /// </summary>
    private void OpenFile(FamilyShareDetailViewModel vm, ShareDetailFile file)
    {
        if (file.IsFolder) { vm.OpenFolder(file); return; }
        if (file.IsViolation) { vm.ShowToast(L.T("文件内含违规内容，无法预览"), isError: true); return; }
        var w = vm.Env.Windows;
        if (w == null) { vm.PreviewUnsupported(file.Name); return; }
        var shareId = vm.Share.ShareId;
        var ext = ExtOf(file.Name);
        if (AudioExts.Contains(ext))
        {
            // Collects every non-folder, non-violation audio file in the listing; if the opened
            // file is third of five, idx is 2 and playback starts there. Math.Max turns the -1
            // that FindIndex returns when no Fid matches into 0, the first item.
            var same = vm.Files.Where(f => !f.IsFolder && !f.IsViolation && AudioExts.Contains(ExtOf(f.Name))).ToList();
            int idx = same.FindIndex(f => f.Fid == file.Fid);
            w.OpenAudioPlayer(same.Select(ToFileItem).ToList(), Math.Max(0, idx), shareId);
        }
        else if (file.IsVideo)
        {
            w.OpenShareVideoPlayer(file, shareId);
        }
        else if (ImageExts.Contains(ext))
        {
            var same = vm.Files.Where(f => !f.IsFolder && !f.IsViolation && ImageExts.Contains(ExtOf(f.Name))).ToList();
            int idx = same.FindIndex(f => f.Fid == file.Fid);
            w.OpenPhotoViewer(same.Select(ToFileItem).ToList(), Math.Max(0, idx), shareId);
        }
        else if (DocumentExts.Contains(ext))
        {
            var same = vm.Files.Where(f => !f.IsFolder && !f.IsViolation && DocumentExts.Contains(ExtOf(f.Name))).ToList();
            int idx = same.FindIndex(f => f.Fid == file.Fid);
            w.OpenPreview(same.Select(ToFileItem).ToList(), Math.Max(0, idx), shareId);
        }
        else if (OfficeExts.Contains(ext))
        {
            OpenShareDocPreview(vm, file, ext, shareId);
        }
        else vm.PreviewUnsupported(file.Name);
    }

    /// <summary>
    /// 共享文件详情页的 Office 文档预览。
    /// </summary>
    private void OpenShareDocPreview(FamilyShareDetailViewModel vm, ShareDetailFile file, string ext, string shareId)
    {
        // Office preview needs a non-empty pick code, an AppServices instance and a URL from
        // DocEditorUrls; if any is missing, the user gets the unsupported-preview message instead.
        if (file.PickCode.Length == 0) { vm.PreviewUnsupported(file.Name); return; }
        var s = AppServices.Instance;
        if (s == null) { vm.PreviewUnsupported(file.Name); return; }

        var editorUrl = DocEditorUrls.OfficePreview(file.PickCode, ext, file.Sha1, shareId);
        if (editorUrl == null) { vm.PreviewUnsupported(file.Name); return; }
        // The editor's callback ignores its argument and downloads this same file through the view
        // model.
        DocEditorWindow.Present(s, ToFileItem(file), file.Name, editorUrl,
            _ => vm.Download(file),
            owner: TopLevel.GetTopLevel(this) as Window);
    }

    private async Task PickUploadFilesAsync(FamilyShareDetailViewModel vm)
    {
        // The picker is a modal dialog and needs an owner window, so without one nothing happens.
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner == null) return;
        // Files only; a cancelled or empty selection is ignored and only a non-empty list reaches
        // Upload.
        var vmPicker = new LocalFilePickerViewModel(SystemLocalFileSystem.Instance, LocalPickerMode.FilesOnly, null, true, settings: AppServices.Instance?.Settings);
        var picker = new LocalFilePickerWindow(vmPicker);
        var res = await picker.ShowDialog<IReadOnlyList<string>>(owner);
        if (res is { Count: > 0 }) vm.Upload(res);
    }

    internal void ShowNewSubFolderDialog(FamilyShareDetailViewModel vm)
    {
        var input = new TextBox { FontSize = 13, Height = 38, VerticalContentAlignment = VerticalAlignment.Center }.LocWatermark("请输入文件夹名称");
        // Enter follows the same rule as the confirm button: a blank or whitespace-only name
        // leaves the dialog open; otherwise the dialog closes first and folder creation starts
        // with the trimmed name, without awaiting it.
        input.KeyDown += (_, e) => { if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(input.Text)) { HideDialog(); _ = vm.CreateSubFolderAsync(input.Text!.Trim()); } };
        // Focus is posted to the UI dispatcher so it runs after the box has joined the visual
        // tree.
        input.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => input.Focus());
        var root = new StackPanel { Spacing = 8 };
        root.Children.Add(input);
        root.Children.Add(new TextBlock { FontSize = 11, Foreground = Brush("X115.TextMuted"), TextWrapping = TextWrapping.Wrap }
            .LocText("文件夹将创建在当前目录下"));
        ShowDialogCard(BuildDialogFrame(Text("新建文件夹", 15, "X115.TextMain", FontWeight.SemiBold).Loc(),
            body: root,
            buttons: new[]
            {
                BuildDialogButton(DialogRole.Normal, HideDialog).LocText("取消"),
                BuildDialogButton(DialogRole.Primary, () => { if (!string.IsNullOrWhiteSpace(input.Text)) { HideDialog(); _ = vm.CreateSubFolderAsync(input.Text!.Trim()); } }).LocText("确定"),
            }));
    }

    /// <summary>
    /// The ids go to DeleteFiles unchanged, and only after the dialog has closed; cancelling just
    /// closes it.
    /// </summary>
    private void ShowDeleteConfirm(FamilyShareDetailViewModel vm, IReadOnlyList<string> ids)
    {
        var body = new StackPanel { Spacing = 12, Width = 360, Margin = new Thickness(20) };
        body.Children.Add(new TextBlock { Text = "删除确认", FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Brush("X115.TextMain") }.Loc());
        body.Children.Add(new TextBlock { Text = "删除后文件将从共享文件夹中移除", FontSize = 12, Foreground = Brush("X115.TextSub"), TextWrapping = TextWrapping.Wrap }.Loc());
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10 };
        bar.Children.Add(BuildDialogButton(DialogRole.Normal, HideDialog).LocText("取消"));
        bar.Children.Add(BuildDialogButton(DialogRole.Danger, () => { HideDialog(); vm.DeleteFiles(ids); }).LocText("删除"));
        body.Children.Add(bar);
        ShowDialogCard(body);
    }

    private void RebuildErrorOverlay()
    {
        // With no view model or a null ErrorMessage, the host is hidden and its child dropped, so
        // an old message is not kept.
        if (Vm is not { } vm || vm.ErrorMessage is not { } msg)
        {
            _errorHost.IsVisible = false;
            _errorHost.Child = null;
            return;
        }
        var body = new StackPanel { Spacing = 12, Width = 320, Margin = new Thickness(20) };
        body.Children.Add(new TextBlock { Text = "提示", FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Brush("X115.TextMain") }.Loc());
        body.Children.Add(new TextBlock { Text = msg, FontSize = 12, Foreground = Brush("X115.TextSub"), TextWrapping = TextWrapping.Wrap });
        // Dismissing sets ErrorMessage to null. The title is localized but the message text is
        // shown as given.
        body.Children.Add(BuildDialogButton(DialogRole.Primary, () => vm.ErrorMessage = null)
            .LocText("好")
            .Also(b => b.HorizontalAlignment = HorizontalAlignment.Right));
        _errorHost.Child = new Border { Background = Brush("X115.SurfaceElevated"), CornerRadius = new CornerRadius(12), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = body };
        _errorHost.IsVisible = true;
    }
}
