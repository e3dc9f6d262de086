/*
 * Runs the desktop shell. It picks the login or main root from the session's logged-in flag, maps
 * sidebar routes to groups, and keeps one lazily built detail object per route so pages keep their
 * state across switches. SelectRoute and the two open methods apply their changes through the
 * injected dispatch delegate, which posts to the UI thread unless a caller passes its own. When
 * the login flag flips, cached details are disposed and rebuilt, the badges are primed again and
 * account startup runs. The two navigation badges copy counts from the transfer and cloud download
 * details by listening to their property changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Talrovik.Desktop.Features.Cloud;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Features.FamilyShare;
using Talrovik.Desktop.Features.Listen;
using Talrovik.Desktop.Features.RecycleBin;
using Talrovik.Desktop.Features.Share;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Features.Watch;

namespace Talrovik.Desktop.Features.Main;

// 根视图：登录页 / 主视图
public enum RootView { Login, Main }

public sealed partial class MainViewModel : ObservableObject
{
    private readonly AppServices _services;
    // UI 线程调度闭包：生产走 Dispatcher.UIThread.Post；测试传直通 lambda 同步激发转发处理器
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Builds the detail for a route. When it is null, ResolveDetail returns null for every route,
    /// so no page is shown and no badge is primed.
    /// </summary>
    private readonly Func<SidebarRoute, object> _detailFactory;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDetail))] private object? _currentDetail;
    public bool HasDetail => CurrentDetail is not null;
    [ObservableProperty] private SidebarRoute _selectedRoute = SidebarRoute.AllFiles;
    // 主导航传输徽标：跟随 TransferViewModel.ActiveTotal
    [ObservableProperty] private int _transferBadge;
    // 主导航中转徽标：跟随 CloudDownloadViewModel.Counts.Downloading
    [ObservableProperty] private int _cloudDownloadBadge;
    /// <summary>
    /// Remembers which instance is already subscribed, so priming again does not attach a second
    /// handler. A new instance built after an account change gets its own handler.
    /// </summary>
    private TransferViewModel? _transferBadgeSource;
    private CloudDownloadViewModel? _cloudBadgeSource;
    /// <summary>
    /// Holds the most recent task started by a fire-and-forget message handler, so callers can
    /// await it. Each new message replaces it.
    /// </summary>
    internal Task? LastLocalizedContentRefreshTask { get; private set; }
    internal Task? LastFolderNavigationTask { get; private set; }
    public Action<string>? OnOpenVipPurchase { get; set; }
    // 详情按路由缓存：跨页保活（进度/选中/滚动在切换壳页后保留）
    private readonly Dictionary<SidebarRoute, object> _detailCache = new();
    /// <summary>
    /// A null dispatch falls back to posting on the Avalonia UI thread.
    /// </summary>
    public MainViewModel(AppServices services, Action<Action>? dispatch = null, Func<SidebarRoute, object>? detailFactory = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _detailFactory = detailFactory;
        // 初始详情按当前路由解析
        _currentDetail = ResolveDetail(_selectedRoute);
        // 会话翻转：重建详情并通知 CurrentRoot（计算属性）；登录后跑账户启动流程
        _services.PropertyChanged += (_, e) =>
        {
            // A null property name means every property may have changed, so it is treated as a
            // possible login change. Details are reset before CurrentRoot is raised, so the view
            // already sees the rebuilt detail (or null) when the root switches.
            if (e.PropertyName is null or nameof(AppServices.IsLoggedIn))
            {
                ResetDetailsForAccountChange();
                OnPropertyChanged(nameof(CurrentRoot));
                // Startup runs only on login. On logout the reset above has already cleared the
                // page and the badges.
                if (_services.IsLoggedIn) LastLoginStartupTask = RunAccountStartupAsync();
            }
        };
        // 多语言广播：已缓存的详情页重新加载内容（异步，不阻塞）
        _services.Messenger.Register<MainViewModel, AppLanguageChangedMessage>(this, (r, _) => r.LastLocalizedContentRefreshTask = r.RefreshLocalizedContentAsync());
        // 分享列表 → 切到分享主导航，并重载列表（刚建的分享随即列出）
        _services.Messenger.Register<MainViewModel, NavigateToShareListMessage>(this, (r, m) =>
        {
            // Builds the share page if it is not cached yet. The reload is started without
            // waiting, before the route switch is dispatched.
            if (r.ResolveDetail(SidebarRoute.Share) is ShareListViewModel share) _ = share.ReloadAsync();
            r.SelectRoute(SidebarRoute.Share);
        });
        // 打开所在目录 → 文件页：导航至目标目录并切主导航
        _services.Messenger.Register<MainViewModel, NavigateToFolderMessage>(this, (r, m) =>
        {
            // The AllFiles detail can be a workspace, which navigates through its primary model,
            // or a plain files page. For any other type the route still switches, but
            // LastFolderNavigationTask is left unchanged.
            object? detail = r.ResolveDetail(SidebarRoute.AllFiles);
            if (detail is FilesWorkspaceViewModel workspace) r.LastFolderNavigationTask = workspace.PrimaryModel.OpenDirectoryAsync(m.DirectoryId);
            else if (detail is FilesViewModel files) r.LastFolderNavigationTask = files.OpenDirectoryAsync(m.DirectoryId);
            r.SelectRoute(SidebarRoute.AllFiles);
        });
        // 会员购买 → VIP 购买弹窗（未设置时回落 AppServices 的注入）
        _services.Messenger.Register<MainViewModel, OpenVipPurchaseMessage>(this, (r, m) => (r.OnOpenVipPurchase ?? r._services.OnOpenVipPurchase)?.Invoke(m.Anchor));
        // 外部 .torrent 打开 → 中转页 BT 流程
        _services.Messenger.Register<MainViewModel, OpenTorrentFileMessage>(this, (r, m) => r.OpenTorrentFile(m.Path));
        // 切到中转主导航
        _services.Messenger.Register<MainViewModel, NavigateToCloudDownloadMessage>(this, (r, _) => r.SelectRoute(SidebarRoute.CloudDownload));
    }
    /// <summary>
    /// Computed from the session and has no backing field, so it must be raised by hand whenever
    /// IsLoggedIn changes.
    /// </summary>
    public RootView CurrentRoot => _services.IsLoggedIn ? RootView.Main : RootView.Login;
    /// <summary>
    /// For example, CloudDownload maps to the Transfer group. A route missing from this switch
    /// throws ArgumentOutOfRangeException, so every new SidebarRoute value must be added here.
    /// </summary>
    public static SidebarGroup GroupOf(SidebarRoute route) => route switch
    {
        SidebarRoute.AllFiles or SidebarRoute.RecentUpload or SidebarRoute.RecentReceive or
        SidebarRoute.RecentOperation or SidebarRoute.Listen or SidebarRoute.Watch or
        SidebarRoute.Starred or SidebarRoute.Tags or SidebarRoute.RecycleBin => SidebarGroup.Drive,
        SidebarRoute.Transfer or SidebarRoute.CloudDownload => SidebarGroup.Transfer,
        SidebarRoute.Share or SidebarRoute.FamilyShare => SidebarGroup.Share,
        SidebarRoute.UploadTest or SidebarRoute.Settings => SidebarGroup.Settings,
        _ => throw new ArgumentOutOfRangeException(nameof(route), route, null),
    };
    /// <summary>
    /// The whole switch runs inside dispatch. Selecting the route that is already current still
    /// starts a stale check on its page.
    /// </summary>
    public void SelectRoute(SidebarRoute route) => _dispatch(() =>
    {
        SelectedRoute = route;
        // 详情按路由缓存：已打开的页保活（进度条/选中/滚动跨壳页保留）
        CurrentDetail = ResolveDetail(route);
        LastActiveCoversRefreshTask = RefreshActiveCoversAsync();
    });
    // 唤起中转页并预填离线任务地址
    public void OpenCloudDownloadWithPrefill(string link)
    {
        // Throws on the caller's thread before anything is dispatched.
        ArgumentException.ThrowIfNullOrEmpty(link);
        _dispatch(() =>
        {
            object? detail = ResolveDetail(SidebarRoute.CloudDownload);
            // The prefill is set before the page becomes current, so the page already has the link
            // when shown. If the detail is not a cloud download page, the link is dropped. Unlike
            // SelectRoute, this starts no stale refresh.
            if (detail is CloudDownloadViewModel cloud) cloud.AutoAddPrefill = link;
            SelectedRoute = SidebarRoute.CloudDownload;
            CurrentDetail = detail;
        });
    }
    // 外部 .torrent 打开 → 中转页 BT 种子流程
    public void OpenTorrentFile(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        _dispatch(() =>
        {
            object? detail = ResolveDetail(SidebarRoute.CloudDownload);
            SelectedRoute = SidebarRoute.CloudDownload;
            CurrentDetail = detail;
            // The BT flow starts only after the page has become the current detail.
            if (detail is CloudDownloadViewModel cloud) cloud.StartBtFlow(path);
        });
    }
    // 语言切换后重新加载已缓存的各详情页与用户资料
    public async Task RefreshLocalizedContentAsync(CancellationToken ct = default)
    {
        // Pages reload one after another in this fixed order, and the profile refresh comes last.
        // An exception stops every step after it. ResolveDetail builds any page not yet cached, so
        // this reaches every route's detail, not only the ones already opened.
        // ConfigureAwait(true) keeps continuations on the captured context.
        if (ResolveDetail(SidebarRoute.AllFiles) is FilesWorkspaceViewModel workspace) await workspace.ReloadAllAsync(ct).ConfigureAwait(true);
        else if (ResolveDetail(SidebarRoute.AllFiles) is FilesViewModel allFiles) await allFiles.ReloadAsync(ct).ConfigureAwait(true);
        if (ResolveDetail(SidebarRoute.Starred) is FilesViewModel starred) await starred.ReloadAsync(ct).ConfigureAwait(true);
        if (ResolveDetail(SidebarRoute.RecentUpload) is FilesViewModel recentUpload) await recentUpload.ReloadAsync(ct).ConfigureAwait(true);
        if (ResolveDetail(SidebarRoute.RecentReceive) is FilesViewModel recentReceive) await recentReceive.ReloadAsync(ct).ConfigureAwait(true);
        if (ResolveDetail(SidebarRoute.RecentOperation) is RecentOperationsViewModel recentOperations) await recentOperations.ReloadAsync(ct).ConfigureAwait(true);
        // The tag list loads before the files for the tags.
        if (ResolveDetail(SidebarRoute.Tags) is TagsPageViewModel tags) { await tags.Tags.LoadAsync(ct).ConfigureAwait(true); await tags.TagFiles.ReloadAsync(ct).ConfigureAwait(true); }
        if (ResolveDetail(SidebarRoute.Listen) is ListenShelfViewModel listen) await listen.LoadAsync(force: true, ct).ConfigureAwait(true);
        if (ResolveDetail(SidebarRoute.Watch) is WatchShelfViewModel watch) await watch.LoadAsync(force: true, ct).ConfigureAwait(true);
        if (ResolveDetail(SidebarRoute.RecycleBin) is RecycleBinViewModel recycleBin) await recycleBin.ReloadAsync(ct).ConfigureAwait(true);
        if (ResolveDetail(SidebarRoute.Share) is ShareListViewModel share) await share.ReloadAsync(ct).ConfigureAwait(true);
        if (ResolveDetail(SidebarRoute.FamilyShare) is FamilyShareViewModel family) await family.ReloadAsync(ct).ConfigureAwait(true);
        if (ResolveDetail(SidebarRoute.CloudDownload) is CloudDownloadViewModel cloudDownload) await cloudDownload.ReloadAsync(ct).ConfigureAwait(true);
        await _services.RefreshUserProfileAsync(ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Each IDisposable detail is disposed before the cache is emptied, so the old account's pages
    /// are released. After a logout the view is blank and both badges show 0.
    /// </summary>
    private void ResetDetailsForAccountChange()
    {
        foreach (object detail in _detailCache.Values) (detail as IDisposable)?.Dispose();
        _detailCache.Clear();
        if (!_services.IsLoggedIn) { CurrentDetail = null; TransferBadge = 0; CloudDownloadBadge = 0; return; }
        // After a login, only the selected route's page is rebuilt now. Priming the badges then
        // builds fresh transfer and cloud download pages and subscribes to them.
        CurrentDetail = ResolveDetail(SelectedRoute);
        PrimeTransferBadge();
        PrimeCloudDownloadBadge();
    }

    /// <summary>
    /// The factory runs at most once per route until an account change clears the cache. Every
    /// later call returns the same instance.
    /// </summary>
    private object? ResolveDetail(SidebarRoute route)
    {
        if (_detailFactory is null) return null;
        if (_detailCache.TryGetValue(route, out object? detail)) return detail;
        detail = _detailFactory(route);
        _detailCache[route] = detail;
        return detail;
    }
    // 文件页浮动上传所用模型：全部文件工作区的首个模型；无工作区详情时返 null
    internal FilesViewModel? ResolveFloatingUploadModel()
        => ResolveDetail(SidebarRoute.AllFiles) is FilesWorkspaceViewModel workspace ? workspace.Models[0] : null;
    /// <summary>
    /// The session is verified before account startup runs, and the badges are primed only after
    /// the profile has been refreshed.
    /// </summary>
    public async Task StartupAsync(CancellationToken ct = default)
    {
        await _services.VerifySessionAsync(ct).ConfigureAwait(true);
        await RunAccountStartupAsync(ct).ConfigureAwait(true);
        PrimeTransferBadge();
        PrimeCloudDownloadBadge();
    }

    /// <summary>
    /// Session maintenance starts first and the profile refresh is awaited. EnsureSpaceLoaded is
    /// then called without awaiting.
    /// </summary>
    private async Task RunAccountStartupAsync(CancellationToken ct = default)
    {
        _services.StartSessionMaintenance();
        await _services.RefreshUserProfileAsync(ct).ConfigureAwait(true);
        _services.EnsureSpaceLoaded(ct);
    }

    internal Task? LastLoginStartupTask { get; private set; }

    internal Task? LastActiveCoversRefreshTask { get; private set; }

    /// <summary>
    /// Does nothing when logged out. Only the page types listed below refresh, and the first
    /// matching case wins. Any other current detail is left as it is.
    /// </summary>
    public async Task RefreshActiveCoversAsync(CancellationToken ct = default)
    {
        if (!_services.IsLoggedIn) return;
        switch (CurrentDetail)
        {
            case FilesWorkspaceViewModel workspace: await workspace.RefreshIfStaleAsync(ct).ConfigureAwait(true); break;
            case FilesViewModel files: await files.RefreshIfStaleAsync(ct).ConfigureAwait(true); break;
            case TagsPageViewModel tags: await tags.TagFiles.RefreshIfStaleAsync(ct).ConfigureAwait(true); break;
            case RecentOperationsViewModel recentOperations: await recentOperations.RefreshIfStaleAsync(ct).ConfigureAwait(true); break;
            case ListenShelfViewModel listen: await listen.RefreshIfStaleAsync(ct).ConfigureAwait(true); break;
            case WatchShelfViewModel watch: await watch.RefreshIfStaleAsync(ct).ConfigureAwait(true); break;
        }
    }

    /// <summary>
    /// Returns early when the Transfer detail is not a TransferViewModel, for example when there is
    /// no factory. After subscribing, the current value is pushed once, so an ActiveTotal of 3
    /// shows as 3 right away instead of waiting for the next change.
    /// </summary>
    internal void PrimeTransferBadge()
    {
        if (ResolveDetail(SidebarRoute.Transfer) is not TransferViewModel transfer) return;
        if (!ReferenceEquals(_transferBadgeSource, transfer))
        {
            _transferBadgeSource = transfer;
            transfer.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is null or nameof(TransferViewModel.ActiveTotal))
                    _dispatch(() => TransferBadge = transfer.ActiveTotal);
            };
        }
        _dispatch(() => TransferBadge = transfer.ActiveTotal);
    }

    /// <summary>
    /// Works like PrimeTransferBadge, but uses the Downloading count from Counts. StartBadgePolling
    /// is called on every prime, even when the instance is already subscribed.
    /// </summary>
    internal void PrimeCloudDownloadBadge()
    {
        if (ResolveDetail(SidebarRoute.CloudDownload) is not CloudDownloadViewModel cloud) return;
        if (!ReferenceEquals(_cloudBadgeSource, cloud))
        {
            _cloudBadgeSource = cloud;
            cloud.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is null or nameof(CloudDownloadViewModel.Counts))
                    _dispatch(() => CloudDownloadBadge = cloud.Counts.Downloading);
            };
        }
        cloud.StartBadgePolling();
        _dispatch(() => CloudDownloadBadge = cloud.Counts.Downloading);
    }
}
