/*
 * Turns resolved keyboard shortcuts into view-model calls and sizes the video and
 * external-subtitle panels to the chosen aspect ratio. It also shows modal sheets (subtitle
 * picker, folder picker, share, labels, contact picker) in one overlay. Every sheet goes through
 * PresentSheet, which replaces whatever the overlay holds. CloseSheet clears the cached picker
 * fields, hides the overlay and moves focus back to this view. Actions that need app services go
 * through RequireServices, which shows a toast and returns null when AppServices.Instance is
 * absent. Downloads, remark loading and detail sharing run fire-and-forget, and failures become
 * toasts.
 */
using Talrovik.Desktop;
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Zalbelor.Net.Contacts;
using Zalbelor.Net.Files;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Video;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Features.Listen;
using Talrovik.Desktop.Features.Main;
using Talrovik.Desktop.Features.Share;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.Messaging;

using Path = System.IO.Path;

namespace Talrovik.Desktop.Features.Player;

public partial class VideoPlayerView : UserControl, IWindowChromeHost
{
    /// <summary>
    /// True while any sheet is shown: PresentSheet sets SheetHost visible and CloseSheet hides it.
    /// </summary>
    internal bool IsSheetPresented => SheetHost.IsVisible;

    /// <summary>
    /// Maps one resolved shortcut to a view-model call and does nothing when no view model is
    /// attached. Seeks are clamped to [0, Duration], so at 3s SeekBackward5 lands on 0, not -2.
    /// </summary>
    void Execute(VideoKeyResolution resolution)
    {
        if (_vm is not { } vm) return;
        switch (resolution.Action)
        {
            case VideoShortcutAction.TogglePlay:
                vm.TogglePlay();
                break;
            case VideoShortcutAction.SeekBackward5:
                vm.Seek(Math.Max(0, vm.CurrentTime - 5));
                break;
            case VideoShortcutAction.SeekForward5:
                vm.Seek(Math.Min(vm.Duration, vm.CurrentTime + 5));
                break;
            case VideoShortcutAction.SeekBackward10:
                vm.Seek(Math.Max(0, vm.CurrentTime - 10));
                break;
            case VideoShortcutAction.SeekForward10:
                vm.Seek(Math.Min(vm.Duration, vm.CurrentTime + 10));
                break;
            case VideoShortcutAction.VolumeUp:
                // Volume moves in 0.1 steps clamped to [0, 1]; from 0.95, VolumeUp gives 1.0.
                vm.Volume = Math.Min(1f, vm.Volume + 0.1f);
                break;
            case VideoShortcutAction.VolumeDown:
                vm.Volume = Math.Max(0f, vm.Volume - 0.1f);
                break;
            case VideoShortcutAction.ToggleMute:
                ToggleMute(vm);
                break;
            case VideoShortcutAction.ToggleFullScreen:
                ToggleFullScreen();
                break;
            case VideoShortcutAction.PlayNext:
                // Playlist actions are ignored on an empty playlist; with 4 items, PlayLast plays
                // index 3.
                if (vm.Playlist.Count > 0) vm.PlayNext();
                break;
            case VideoShortcutAction.PlayPrevious:
                if (vm.Playlist.Count > 0) vm.PlayPrevious();
                break;
            case VideoShortcutAction.PlayFirst:
                if (vm.Playlist.Count > 0) vm.PlayItem(0);
                break;
            case VideoShortcutAction.PlayLast:
                if (vm.Playlist.Count > 0) vm.PlayItem(vm.Playlist.Count - 1);
                break;
            case VideoShortcutAction.StepFramePrevious:
                vm.StepFrame(false);
                break;
            case VideoShortcutAction.StepFrameNext:
                vm.StepFrame(true);
                break;
            case VideoShortcutAction.RateDown:
                // StepRate gets the RateOptions list, the current rate and a direction of -1 or
                // +1.
                vm.Rate = VideoPlayerKeyBindings.StepRate(RateOptions, vm.Rate, -1);
                break;
            case VideoShortcutAction.RateUp:
                vm.Rate = VideoPlayerKeyBindings.StepRate(RateOptions, vm.Rate, 1);
                break;
            case VideoShortcutAction.SeekToPercent:
                vm.SeekToPercent(resolution.Digit);
                break;
            case VideoShortcutAction.ToggleSubtitle:
                vm.ToggleSubtitle();
                break;
            case VideoShortcutAction.ToggleShortcutHelp:
                // In mini-player mode, MiniPlayerRequested is raised before the help visibility is
                // flipped.
                if (vm.IsMiniPlayer) MiniPlayerRequested?.Invoke();
                vm.ShowShortcutHelp = !vm.ShowShortcutHelp;
                break;
            case VideoShortcutAction.EscapeStep:
                EscapeStep(vm);
                break;
        }
    }

    /// <summary>
    /// Mute stores the current volume in _volumeBeforeMute; unmute restores it, or uses full volume
    /// 1 when the stored value is 0. For example, 0.6 mutes to 0 and then comes back as 0.6.
    /// </summary>
    void ToggleMute(VideoPlayerViewModel vm)
    {
        if (vm.Volume > 0)
        {
            _volumeBeforeMute = vm.Volume;
            vm.Volume = 0;
        }
        else
        {
            vm.Volume = _volumeBeforeMute > 0 ? _volumeBeforeMute : 1;
        }
    }

    /// <summary>
    /// Each Escape press undoes exactly one layer, in this priority: definition menu, shortcut
    /// help, active panel, fullscreen, mini player, and finally a close-window request. So in
    /// fullscreen with help open, the first press only hides help.
    /// </summary>
    void EscapeStep(VideoPlayerViewModel vm)
    {
        if (_definitionMenuPresented)
        {
            _definitionMenuPresented = false;
            UpdateDefinitionMenu();
        }
        else if (vm.ShowShortcutHelp)
        {
            vm.ShowShortcutHelp = false;
        }
        else if (vm.ActivePanel is not null)
        {
            vm.ActivePanel = null;
        }
        else if (IsFullScreen)
        {
            ToggleFullScreen();
        }
        else if (vm.IsMiniPlayer)
        {
            MiniPlayerRequested?.Invoke();
        }
        else
        {
            CloseWindowRequested?.Invoke();
        }
    }

    /// <summary>
    /// Returns the largest box with width/height equal to r that fits the container. A null or
    /// non-positive ratio, or an empty container, returns the container unchanged. For 1920x800 at
    /// r≈1.778, 2.4 &gt; r gives about 1422x800; for 800x800 the result is 800x450.
    /// </summary>
    internal static Size ClampedVideoSize(Size container, double? ratio)
    {
        if (ratio is not { } r || r <= 0 || container.Width <= 0 || container.Height <= 0)
            return container;
        return container.Width / container.Height > r
            ? new Size(container.Height * r, container.Height)
            : new Size(container.Width, container.Width / r);
    }

    void UpdateVideoGeometry()
    {
        // With no view model the Fit mode is used; a null ratio makes both panels stretch instead
        // of being sized.
        double? ratio = (_vm?.AspectMode ?? AspectMode.Fit).Ratio();
        Size container = RootPanel.Bounds.Size;
        Size size = ClampedVideoSize(container, ratio);
        // VideoHost and ExternalSubtitleHost get identical geometry, so the subtitle image covers
        // exactly the video area.
        foreach (var panel in new[] { VideoHost, ExternalSubtitleHost })
        {
            if (ratio is null || container.Width <= 0 || container.Height <= 0)
            {
                // NaN removes any explicit size so the panel fills its parent. This branch also
                // runs before layout, while the bounds are still zero.
                panel.Width = double.NaN;
                panel.Height = double.NaN;
                panel.HorizontalAlignment = HorizontalAlignment.Stretch;
                panel.VerticalAlignment = VerticalAlignment.Stretch;
            }
            else
            {
                panel.Width = size.Width;
                panel.Height = size.Height;
                panel.HorizontalAlignment = HorizontalAlignment.Center;
                panel.VerticalAlignment = VerticalAlignment.Center;
            }
        }
        // When the panels are sized to a ratio, the subtitle bitmap is stretched to fill that box;
        // otherwise it scales uniformly.
        ExternalSubtitleImage.Stretch = ratio is null ? Stretch.Uniform : Stretch.Fill;
        // Rotation is recomputed after every geometry change.
        UpdateVideoRotation();
    }

    void UpdateExternalSubtitleImage()
    {
        // The cast yields null when the view-model image is not a Bitmap, which clears the
        // displayed subtitle.
        ExternalSubtitleImage.Source = _vm?.ExternalSubtitleImage as Bitmap;
    }

    /// <summary>
    /// Wraps content in a rounded, clipped card centred in the overlay. When both width and height
    /// are NaN, the content sizes itself and gets no surface background. Otherwise the background
    /// is bound to a dynamic resource so it follows theme changes.
    /// </summary>
    void ShowSheet(Control content, double width, double height)
    {
        var card = new Border
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = content,
        };
        if (!double.IsNaN(width) || !double.IsNaN(height))
            card.Bind(Border.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("DORVIDOR.Surface"));
        PresentSheet(card);
        // Runs after presenting so a fixed 560x540 card cannot exceed a smaller overlay.
        ClampSheetToHost();
    }

    void PresentSheet(Control content)
    {
        // Only one sheet exists at a time; the previous content is removed without its cancel or
        // dismiss callbacks running.
        SheetContentHost.Children.Clear();
        SheetContentHost.Children.Add(content);
        SheetHost.Background = PlayerColors.Black(0.5);
        SheetHost.IsVisible = true;
    }

    void ClampSheetToHost()
    {
        // Acts only on the first child, and only when it is Layoutable. Zero host bounds (not yet
        // laid out) leave the size unlimited.
        if (SheetContentHost.Children.Count == 0 || SheetContentHost.Children[0] is not Layoutable card) return;
        var host = SheetHost.Bounds;
        card.MaxWidth = host.Width > 0 ? host.Width : double.PositiveInfinity;
        card.MaxHeight = host.Height > 0 ? host.Height : double.PositiveInfinity;
    }

    void CloseSheet()
    {
        // Clearing these caches lets UpdateAddSubtitlePicker treat its picker as closed, and makes
        // ShowFellowPicker build a fresh contact picker next time.
        _fellowPickerSheet = null;
        _subtitlePickerSheet = null;
        SheetContentHost.Children.Clear();
        SheetHost.IsVisible = false;
        SheetHost.Background = null;
        Focus();
    }

    /// <summary>
    /// Uses the caller-supplied handler when there is one, otherwise the built-in action.
    /// </summary>
    static void Route(Action<FileItem>? external, FileItem item, Action<FileItem> builtIn)
        => (external ?? builtIn)(item);

    static void NotifyMoreFileDeleted(FileItem item)
    {
        // Items without a parent id send no message, and nothing is sent when app services are
        // absent.
        if (item.ParentId.Length == 0) return;
        AppServices.Instance?.Messenger.Send(new FileDeletedMessage(item.ParentId));
    }

    /// <summary>
    /// Returns the shared services, or null after showing a toast whose localized text is built
    /// from the action name.
    /// </summary>
    AppServices? RequireServices(string action)
    {
        var services = AppServices.Instance;
        if (services is null)
            _vm?.ShowToast(L.F("{0}需要登录后使用", new object[] { action }));
        return services;
    }

    /// <summary>
    /// Keeps the subtitle picker sheet in step with vm.ShowAddSubtitlePicker. When the flag is
    /// false, the sheet closes only if this picker is the one showing. When the flag is true and
    /// the picker is already open, the method returns early so repeated calls do not stack sheets.
    /// </summary>
    void UpdateAddSubtitlePicker()
    {
        if (_vm is not { } vm) return;
        if (!vm.ShowAddSubtitlePicker)
        {
            if (_subtitlePickerSheet is not null) CloseSheet();
            return;
        }
        if (_subtitlePickerSheet is not null) return;
        var services = RequireServices(L.T("添加字幕"));
        if (services is null)
        {
            // With no services the flag is reset, so the view model does not stay marked as
            // showing a picker.
            vm.ShowAddSubtitlePicker = false;
            return;
        }
        var view = new ListenFilePickerView
        {
            DataContext = new ListenFilePickerViewModel(
                new FileService(services.ApiClient), ListenFilePickerViewModel.PickerMode.SubtitleSingle),
            Title = "添加字幕",
            ApiClient = services.ApiClient,
            OnCancel = () => vm.ShowAddSubtitlePicker = false,
        };
        // Single-selection mode uses only the first file. An empty confirmation just clears the
        // flag, and the sheet closes when this method next sees the flag false.
        view.OnConfirm = files =>
        {
            if (files.Count > 0) vm.AddExternalSubtitle(files[0]);
            else vm.ShowAddSubtitlePicker = false;
        };
        _subtitlePickerSheet = view;
        ShowSheet(view, double.NaN, double.NaN);
    }

    async Task PickLocalSubtitleAsync()
    {
        // Needs both a view model and a storage provider from the hosting TopLevel; without
        // either, no picker opens.
        if (_vm is not { } vm || TopLevel.GetTopLevel(this) is not { StorageProvider: { } provider })
            return;
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(L.T("字幕文件"))
            {
                Patterns = ["*.srt", "*.ass", "*.ssa", "*.vtt", "*.sub", "*.sup", "*.pgs"],
            }],
        });
        // A cancelled picker returns an empty list.
        if (files.Count == 0) return;
        try
        {
            // The whole file is read into memory before it is handed to the view model.
            // TryGetLocalPath may be null for non-local storage. Any read error becomes a toast.
            await using Stream stream = await files[0].OpenReadAsync();
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            if (buffer.Length == 0)
            {
                vm.ShowToast(L.T("字幕文件为空"));
                return;
            }
            vm.AddLocalSubtitle(files[0].Name, buffer.ToArray(), files[0].TryGetLocalPath());
        }
        catch (Exception)
        {
            vm.ShowToast(L.T("字幕读取失败"));
        }
    }

    void ShowMoreFolderPicker(FileItem item, FolderPickerView.Mode mode)
    {
        if (_vm is not { } vm || RequireServices(L.T(mode == FolderPickerView.Mode.Move ? "移动" : "复制")) is not { } services)
            return;
        // When moving or copying a folder, the folder itself cannot be chosen as the target.
        var excluded = new HashSet<string>(StringComparer.Ordinal);
        if (item.IsFolder)
            excluded.Add(item.Id);
        var picker = new FolderPickerView
        {
            DataContext = new FolderPickerViewModel(
                new FileService(services.ApiClient),
                excluded,
                preferences: new FolderPickerPreferences(new SettingsRecentTargetStorage(services.Settings)),
                userId: services.SessionStore.Session?.UserId),
            PickerMode = mode,
            SelectedItemCount = 1,
            OnDismiss = CloseSheet,
            OnPick = targetId =>
            {
                // The sheet closes before the move or copy starts.
                CloseSheet();
                if (mode == FolderPickerView.Mode.Move) vm.MoveCurrent(targetId);
                else vm.CopyCurrent(targetId);
            },
        };
        // The recent-target store is created lazily once and reused. Entries are scoped to
        // MoveCopy and the current user id.
        var recent = _recentTargetFolders ??= new RecentTargetFolders(
            new SettingsRecentTargetStorage(services.Settings));
        long? userId = services.SessionStore.Session?.UserId;
        picker.RecentTargets = recent.Load(RecentTargetFolders.Scope.MoveCopy, userId);
        picker.OnRecordRecent = (folderId, name) => recent.Record(
            folderId, name, RecentTargetFolders.Scope.MoveCopy, userId);
        // After a removal, the list is reloaded so the picker shows the change at once.
        picker.OnRemoveRecent = folderId =>
        {
            recent.Remove(folderId, RecentTargetFolders.Scope.MoveCopy, userId);
            picker.RecentTargets = recent.Load(RecentTargetFolders.Scope.MoveCopy, userId);
        };
        ShowSheet(picker, 560, 540);
    }

    void ShowMoreShareDialog(FileItem item)
    {
        if (RequireServices(L.T("分享")) is not { } services) return;
        var dialog = new ShareDialogView
        {
            DataContext = new ShareDialogViewModel(services, new ShareService(services.ApiClient), [item],
                copyText: services.CopyText),
            OnClose = CloseSheet,
            OnOpenManage = () =>
            {
                // Opening share management closes the sheet, then asks for the window to close,
                // then navigates the main UI to the share list.
                CloseSheet();
                CloseWindowRequested?.Invoke();
                services.Messenger.Send(new NavigateToShareListMessage());
            },
        };
        ShowSheet(dialog, double.NaN, double.NaN);
    }

    /// <summary>
    /// This is a two-step flow. The confirm sheet records whether related files are shared, and
    /// then the contact picker replaces it through PresentSheet. The flag is reset to false on
    /// every start.
    /// </summary>
    void ShowMoreDetailShare()
    {
        _detailShareRelated = false;
        var confirm = new PlayerDetailShareConfirmView
        {
            OnCancel = CloseSheet,
            OnConfirm = shareRelated =>
            {
                _detailShareRelated = shareRelated;
                ShowFellowPicker();
            },
        };
        ShowSheet(confirm, double.NaN, double.NaN);
    }

    void ShowFellowPicker()
    {
        if (_vm is not { } vm || RequireServices(L.T("分享")) is not { } services) return;
        // An existing picker is reused while it is still cached; CloseSheet nulls the cache.
        _fellowPickerSheet ??= new ContactPickerSheetView
        {
            Service = new ContactService(services.ApiClient),
            Title = "选择分享的老乡",
            ConfirmTitle = "分享",
            Initial = [],
            OnCancel = CloseSheet,
            OnConfirm = contacts =>
            {
                // The flag is copied before the sheet closes. The send is started without awaiting
                // its result.
                bool shareRelated = _detailShareRelated;
                CloseSheet();
                _ = vm.SendDetailToFellowsAsync(contacts, shareRelated);
            },
        };
        // Unlike ShowSheet, the picker is presented without a card wrapper or size clamp.
        PresentSheet(_fellowPickerSheet);
    }

    void ShowMoreLabelDialog(FileItem item)
    {
        if (_vm is not { } vm || RequireServices(L.T("标签")) is not { } services) return;
        // The label host gets a callback that posts work to the UI thread.
        var host = new PlayerLabelHost(new FileService(services.ApiClient), vm,
            action => Dispatcher.UIThread.Post(action));
        var dialog = new LabelDialogView
        {
            DataContext = new LabelDialogViewModel(host, [item], CloseSheet),
        };
        dialog.CloseRequested += (_, _) => CloseSheet();
        ShowSheet(dialog, 420, 480);
    }

    void ShowMoreRemarkEditor(FileItem item)
    {
        if (_vm is not { } vm) return;
        // The editor window opens at once. Loaded file properties fill it synchronously; otherwise
        // the properties are refreshed and the remark is fetched in the background.
        var window = RemarkEditorWindow.Present(TopLevel.GetTopLevel(this) as Window, new RemarkEditorOptions
        {
            OnSave = html =>
            {
                vm.SaveRemark(html);
                return true;
            },
        });
        if (vm.FileProps is { } props)
        {
            window.SetContent(props.Desc);
            return;
        }
        vm.RefreshFileProps();
        _ = LoadRemarkIntoAsync(item, window);
    }

    /// <summary>
    /// A missing service or a failed fetch both produce an empty remark. ConfigureAwait(true)
    /// resumes on the captured context before SetContent. A window closed in the meantime is not
    /// updated.
    /// </summary>
    static async Task LoadRemarkIntoAsync(FileItem item, RemarkEditorWindow window)
    {
        var services = AppServices.Instance;
        if (services is null)
        {
            window.SetContent("");
            return;
        }
        string remark;
        try
        {
            remark = (await new FileService(services.ApiClient).FileInfoAsync(item.Id).ConfigureAwait(true)).Desc;
        }
        catch (Exception)
        {
            remark = "";
        }
        if (window.IsVisible) window.SetContent(remark);
    }

    async Task StartSubtitleDownloadAsync(SubtitleTrack track)
    {
        if (_vm is not { } vm || !track.CanDownload)
            return;
        var services = RequireServices(L.T("下载字幕"));
        if (services is null)
            return;
        // The pick code is captured before the destination prompt, so the subtitle stays tied to
        // the video that was playing when the request started.
        string videoPickCode = vm.CurrentPickCode;
        try
        {
            var picker = new DownloadDestinationPicker(services.Settings, services.DownloadDirectory,
                () => TopLevel.GetTopLevel(this));
            string? destination = await picker.ChooseAsync(track.DownloadFileName);
            // A null or empty destination means the prompt was cancelled.
            if (string.IsNullOrEmpty(destination))
                return;
            services.Transfers.Downloads.EnqueueSubtitle(track, videoPickCode, destination);
            // The extension is passed without its dot, so "movie.srt" gives "srt".
            services.FlyToTransfers(false, Path.GetExtension(track.DownloadFileName).TrimStart('.'));
            vm.ShowToast(L.T("已加入传输管理"));
        }
        catch (Exception)
        {
            vm.ShowToast(L.T("加入下载列表失败"));
        }
    }

    void StartMoreDownload(FileItem item)
    {
        // When no download delegate exists, a toast is posted to the UI thread; otherwise the
        // download is started without awaiting it.
        var download = AppServices.Instance?.DownloadFile;
        if (download is null)
        {
            Dispatcher.UIThread.Post(() => _vm?.ShowToast(L.T("下载队列尚未就绪")));
            return;
        }
        _ = DownloadAsync(download, item);
    }

    /// <summary>Queues the file through the app's download entry; a failure shows a toast, a cancel shows nothing.</summary>
    async Task DownloadAsync(Func<FileItem, Task<bool>> download, FileItem item)
    {
        try
        {
            await download(item);
        }
        catch (Exception)
        {
            _vm?.ShowToast(L.T("加入下载列表失败"));
        }
    }

    void NavigateToFolder(string parentId)
    {
        // An empty parent id is ignored. Otherwise a navigation message is sent and
        // MainWindowActivator.Raise is called.
        if (parentId.Length == 0) return;
        AppServices.Instance?.Messenger.Send(new NavigateToFolderMessage(parentId));
        MainWindowActivator.Raise();
    }
}
