/*
 * Maps the main window's sidebar routes to their page view models. Create builds the shared pieces
 * once: a file service, a list cache and a preview text loader. It returns a function that makes
 * the page for a route on each call. File pages get a fresh FilesEnvironment from Env(), which
 * reuses one lazily made events adapter. The cloud download model is reused while the signed-in
 * user stays the same. UploadFolderAsync sends a local folder through a FolderUploadCoordinator
 * and can be called on its own.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Talrovik.Desktop.Features.Cloud;
using Talrovik.Desktop.Features.FamilyShare;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Features.Listen;
using Talrovik.Desktop.Features.RecycleBin;
using Talrovik.Desktop.Features.Settings;
using Talrovik.Desktop.Features.Share;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Features.Upload;
using Talrovik.Desktop.Features.Watch;
using Zalbelor.Net.CloudDownload;
using Zalbelor.Net.Contacts;
using Zalbelor.Net.Files;
using Zalbelor.Net.Listen;
using Zalbelor.Net.Recycle;
using Zalbelor.Net.RecentOps;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Watch;

namespace Talrovik.Desktop.Features.Main;

/// <summary>主导航详情工厂：每个侧栏路由建其页面的视图模型（视图由 ViewLocator 按名找到）。</summary>
public static class MainDetailFactory
{
    /// <summary>
    /// fileCacheDirectory backs the list cache, and transferStateDirectory goes to EnsureTransfers
    /// whenever the transfer host is needed. The locals below are captured by the returned
    /// function, so every page it makes shares them for as long as the function lives.
    /// </summary>
    public static Func<SidebarRoute, object> Create(AppServices services, string fileCacheDirectory, string transferStateDirectory)
    {
        ArgumentNullException.ThrowIfNull(services);
        var api = services.ApiClient;
        var fileService = new FileService(api);
        var cache = new FileListCache(fileCacheDirectory);
        // cloud and cloudUserId are cached together, and Cloud() compares the user id to decide
        // whether to reuse the model.
        CloudDownloadViewModel? cloud = null;
        long? cloudUserId = null;
        FileBrowserEventsAdapter? events = null;
        var textLoader = new Preview.PreviewContentLoader(api, AppCrypto.NewDownloadService(api), new HttpClient());
        // 每次登录一个云下载模型（退出登录、切号时旧页面已被释放）；文件页的 CloudModel 与云下载页共用它
        CloudDownloadViewModel Cloud()
        {
            // A new model is made when none exists, when the old one is disposed, or when the
            // session's user id differs from the one it was made for. For example, after switching
            // accounts the next call builds a fresh model. Its web-page callback opens a window
            // owned by the desktop lifetime's main window, if there is one.
            if (cloud is null || cloud.IsDisposed || cloudUserId != services.SessionStore.Session?.UserId)
                (cloud, cloudUserId) = (new CloudDownloadViewModel(services, new CloudDownloadService(api), new CloudTorrentFileAccess(AppCrypto.NewUploadService(api)),
                    copyToClipboard: services.CopyText, openWebPage: page => AppWebWindow.Present(page.Title, new Uri(page.Url), services,
                        (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow)),
                    services.SessionStore.Session?.UserId);
            return cloud;
        }
        // Each call makes a new environment, but the services, cache, events adapter and cloud
        // model inside it are shared.
        FilesEnvironment Env() => new()
        {
            FileService = fileService,
            FileListCache = cache,
            Settings = services.Settings,
            Messenger = services.Messenger,
            Events = events ??= new FileBrowserEventsAdapter(services.EnsureTransfers(transferStateDirectory).UploadEvents, services.Messenger),
            WriteNotifications = events,
            CurrentUserId = () => services.SessionStore.Session?.UserId,
            SortMemory = new FolderSortMemory(services.Settings),
            // A queued transfer's fly starts at the pinned row or upload button; null drops the pin.
            PinTransferFlyOrigin = (visual, point) => { if (!services.TransferFlyAnchors.PinAt(visual, point)) services.TransferFlyAnchors.ClearPin(); },
            Download = item => _ = services.DownloadFile?.Invoke(item),
            DownloadAsync = async (item, _) =>
            {
                // A queued download flies to 传输管理 from the pinned origin (the row's thumbnail).
                if (services.DownloadFile is not { } download || !await download(item)) return false;
                // This is reached only when the download was queued. The extension is passed
                // without its dot, so "a.mp4" gives "mp4".
                services.FlyToTransfers(item.IsFolder, Path.GetExtension(item.Name).TrimStart('.'));
                return true;
            },
            UploadFiles = (paths, target, toast) =>
            {
                // One fly starts per path, with its folder flag and dot-less extension, before
                // anything is queued.
                services.FlyToTransfers(paths.Select(p => (Directory.Exists(p), Path.GetExtension(p).TrimStart('.'))).ToList());
                // Picked or dropped folders go through the folder upload (tree made on the drive), files to the queue.
                if (paths.Where(p => !Directory.Exists(p)).ToList() is { Count: > 0 } files) services.Transfers.Uploads.Enqueue(files, target, null);
                // Each folder starts its own UploadFolderAsync, not awaited, sharing the caller's
                // toast callback.
                foreach (var folder in paths.Where(Directory.Exists)) _ = UploadFolderAsync(services, services.Transfers, toast, folder, target);
            },
            CloudModel = Cloud(),
            OpenCloudDownloadPage = () => services.Messenger.Send(new NavigateToCloudDownloadMessage()),
            FetchTextFile = async (pickCode, ct) => System.Text.Encoding.UTF8.GetString(
                await textLoader.FetchBytesAsync(await textLoader.ResolveSourceAsync(pickCode, "", ct), ct)),
            OnSessionExpired = () => services.Logout(),
            PresentSpaceGuideIfNeeded = services.PresentSpaceGuideIfNeeded,
        };
        // 云下载「查看」：文件夹任务打开该文件夹，文件任务打开其所在文件夹（文件页的目录导航）
        async Task ViewCloudTaskFileAsync(CloudDownloadViewModel page, string fileId)
        {
            try
            {
                // ConfigureAwait(true) resumes on the caller's context, so the navigation message
                // and the ErrorMessage update happen there.
                var info = await fileService.FileInfoAsync(fileId).ConfigureAwait(true);
                // A folder task navigates to itself. A file navigates to the last node of its
                // path, which is its parent. If that id is missing or empty, it navigates to "0".
                services.Messenger.Send(new NavigateToFolderMessage(info.IsFolder ? fileId : info.PathNodes.LastOrDefault()?.Id is { Length: > 0 } parent ? parent : "0"));
            }
            catch (Exception ex) { page.ErrorMessage = (ex as Zalbelor.Net.Networking.ApiException)?.LocalizedMessage ?? ex.Message; }
        }
        // Most routes build a new view model on each call. CloudDownload returns the shared model
        // and sets its OnViewFile again each time. Unknown routes throw.
        return route => route switch
        {
            SidebarRoute.AllFiles => new FilesWorkspaceViewModel(Env()),
            SidebarRoute.Starred => new FilesViewModel(Env(), starredOnly: true),
            SidebarRoute.RecentUpload => new FilesViewModel(Env(), historyKind: FilesViewModel.HistoryKind.Upload),
            SidebarRoute.RecentReceive => new FilesViewModel(Env(), historyKind: FilesViewModel.HistoryKind.Receive),
            SidebarRoute.RecentOperation => new RecentOperationsViewModel(new RecentOperationsService(api), filesModel: new FilesViewModel(Env())),
            SidebarRoute.Tags => new TagsPageViewModel(new TagsViewModel(fileService), new FilesViewModel(Env())),
            SidebarRoute.RecycleBin => new RecycleBinViewModel(new RecycleBinService(api), services.Messenger),
            SidebarRoute.Listen => new ListenShelfViewModel(new ListenService(api)),
            SidebarRoute.Watch => new WatchShelfViewModel(new WatchService(api)),
            SidebarRoute.Transfer => new TransferViewModel(
                new DeferredDownloadEngineFacade(services.EnsureTransfers(transferStateDirectory)),
                new DeferredUploadEngineFacade(services.Transfers), folders: services.TransferFolders),
            SidebarRoute.CloudDownload => Cloud().Also(page => page.OnViewFile = id => _ = ViewCloudTaskFileAsync(page, id)),
            SidebarRoute.Share => new ShareListViewModel(services, new ShareService(api), copyToClipboard: services.CopyText),
            SidebarRoute.FamilyShare => new FamilyShareViewModel(services, new FamilyShareService(api), fileService, new ContactService(api),
                uploadQueue: services.Transfers.Uploads, downloadQueue: services.Transfers.Downloads, uploadEvents: services.Transfers.UploadEvents),
            SidebarRoute.Settings => services.CreateSettingsViewModel!.Invoke(),
            SidebarRoute.UploadTest => new UploadTestViewModel(AppCrypto.NewUploadService(api)),
            _ => throw new ArgumentOutOfRangeException(nameof(route), route, null),
        };
    }

    /// <summary>上传一个本地文件夹到网盘目录（托盘/外部"上传"与悬浮球共用）。</summary>
    public static Task<bool> UploadFolderAsync(AppServices services, TransferHost transfers, Action<string, bool> toast, string folder, string targetDirId)
    {
        // A separate FileService over the same API client supplies the coordinator's listing,
        // lookup and folder-creation calls.
        var files = new FileService(services.ApiClient);
        async Task<(IReadOnlyList<(string Name, string Cid)>, int)> ListFolders(string cid, int offset, int limit, CancellationToken ct)
        {
            // Returns only the page's subfolders as name and id pairs, together with the folder's
            // total item count for paging.
            var page = await files.ListAsync(cid, offset, limit, ct: ct).ConfigureAwait(false);
            return (page.Items.Where(i => i.IsFolder).Select(i => (i.Name, i.Id)).ToList(), page.TotalCount);
        }
        async Task<string?> FindFolder(string parent, string name, CancellationToken ct)
        {
            // Scans the parent 1000 entries at a time until a folder with exactly that name
            // appears. It stops on an empty page or once the entries read reach TotalCount. With
            // 2500 entries it reads offsets 0, 1000 and 2000, then returns null.
            for (int offset = 0; ; offset += 1000)
            {
                var page = await files.ListAsync(parent, offset, 1000, ct: ct).ConfigureAwait(false);
                if (page.Items.FirstOrDefault(i => i.IsFolder && i.Name == name) is { } hit) return hit.Id;
                if (page.Items.Count == 0 || offset + page.Items.Count >= page.TotalCount) return null;
            }
        }
        // Filter patterns are read from settings once per upload call and reused for every file in
        // that folder.
        var rules = UploadFilterRule.PatternsFrom(services.Settings);
        var coordinator = new FolderUploadCoordinator(new FolderUploadEnvironment
        {
            Engine = new UploadEngineGroupSink(transfers.UploadEngine),
            CreateFolder = files.CreateFolderReturningIdAsync,
            ListChildFolders = ListFolders,
            FindChildFolder = FindFolder,
            UploadSizeGuide = services.UploadSizeGuide,
            EnsureSpace = services.EnsureSpaceAsync,
            PresentGuide = services.ShowMembershipGuide,
            ShowToast = (text, isError) => Dispatcher.UIThread.Post(() => toast(text, isError)),
            IsFileFiltered = path => UploadFilterRule.IsPathFiltered(path, rules),
            Delay = Task.Delay,
            NewGroupId = () => Guid.NewGuid().ToString("N"),
        });
        // Returns the coordinator's task; the caller in Create discards it.
        return coordinator.UploadAsync(folder, targetDirId);
    }
}
