/*
 * Holds the desktop client's session-scoped services and the state shared across pages: login
 * status, the saved-account index, the current user's profile, space usage and the membership
 * guide. Login, account switching and logout all run through CompleteLogin, TearDownCurrentAccount
 * and Logout, which save or forget the session, rebind the lazily created transfer host to an
 * account key, and reset observable state on the UI thread through _dispatch. Space usage is
 * refreshed from several sources: messenger messages, successful space-changing POSTs, settled
 * directory uploads, a two-second debounce and a backoff retry loop. Every async result is tagged
 * with the user id captured before the await and is dropped if the account has changed by then.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Extract;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Push;
using Zalbelor.Net.Support;
using Zalbelor.Net.Update;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Features.Settings;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Features.Update;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop;

/// <summary>
/// 桌面端服务容器。
/// <para>
/// 持有 <see cref="ApiClient"/> / 鉴权 / 用户 / 会话维护等会话内服务，并跨页面持有「用户信息」与「空间容量」：
/// 启动后读取 VIP 等级（驱动会员权益卡片的续费按钮）与容量（驱动侧边栏容量指示条与上传前的空间自检）。
/// 可观察属性变更统一在 UI 线程发出通知。
/// </para>
/// </summary>
public sealed partial class AppServices : ObservableObject, IDisposable
{
    public static AppServices? Instance { get; set; }

    public SettingsStore Settings { get; }
    public SessionStore SessionStore { get; }
    public ClientInfo ClientInfo { get; }
    public ApiClient ApiClient { get; }
    public AuthService AuthService { get; }
    public QrLoginService QrLoginService { get; }
    public PushService PushService { get; }
    public UserService UserService { get; }
    public SavedAccountStore SavedAccountStore { get; }
    /// <summary>
    /// The constructor fills this from SavedAccountStore.Accounts. After each Upsert or Remove it
    /// is reassigned through the property, so bindings receive a change notification.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<SavedAccount> _savedAccounts = Array.Empty<SavedAccount>();
    /// <summary>
    /// Set by BeginAddAccount to the account being left and cleared by CompleteLogin or
    /// CancelAddAccount. While it is non-null, logout keeps that account in the index and a new
    /// login does not clear the index.
    /// </summary>
    [ObservableProperty]
    private long? _addAccountReturnUserId;
    /// <summary>
    /// Set to the session-expired text by VerifySessionAsync just before it logs out, and cleared
    /// when switching accounts.
    /// </summary>
    [ObservableProperty]
    private string? _loginNotice;
    public SavedLoginStore SavedLoginStore { get; }
    public LoginHistoryStore LoginHistoryStore { get; }

    private readonly string _transferStateDirectory;
    private TransferHost? _transfers;
    /// <summary>
    /// Set on the first call that has a live session and never reset in this class, so resuming
    /// unfinished transfers happens at most once per instance, even across account switches.
    /// </summary>
    private bool _hasHandledLaunchTransfers;
    private DownloadDestination? _downloadDirectory;
    private Features.Settings.SettingsHost? _settingsHost;
    private Zalbelor.Net.Update.UpdateService? _updateService;
    private Features.Update.HttpUpdatePackageDownloader? _updateDownloader;
    /// <summary>
    /// Defaults to posting on the Avalonia UI thread. A caller can inject a synchronous delegate,
    /// which makes every dispatched state change happen inline.
    /// </summary>
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Injectable wait used by the space-change debounce and the space retry backoff.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Replaced on every space-change notification. Cancelling the previous source is what makes
    /// the refresh fire only once per burst.
    /// </summary>
    private CancellationTokenSource? _spaceChangeDebounceCts;
    /// <summary>
    /// Set by CommitSpace and cleared on logout or teardown. While it is true, EnsureSpaceLoaded
    /// and RetrySpaceAsync do nothing.
    /// </summary>
    private bool _spaceLoadedOnce;
    private Features.Files.BackgroundExtractCoordinator? _backgroundExtract;
    /// <summary>
    /// Starts at MinValue so the first throttled space guide always passes the three-second gap
    /// check.
    /// </summary>
    private DateTime _lastSpaceGuideAt = DateTime.MinValue;

    /// <summary>
    /// Only settings, sessionStore and clientInfo are required. Every other argument falls back to
    /// a default built here, and the service objects all share the single ApiClient created below.
    /// </summary>
    public AppServices(
        SettingsStore settings,
        SessionStore sessionStore,
        ClientInfo clientInfo,
        HttpMessageHandler? handler = null,
        IMessenger? messenger = null,
        Action<Action>? dispatch = null,
        SessionMaintenance? sessionMaintenance = null,
        Func<AppServices, SessionMaintenance>? sessionMaintenanceFactory = null,
        string? transferStateDirectory = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        SavedLoginStore? savedLoginStore = null,
        SavedAccountStore? savedAccountStore = null,
        LoginHistoryStore? loginHistoryStore = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(sessionStore);
        ArgumentNullException.ThrowIfNull(clientInfo);
        // A null or empty directory both fall back to the "transfer" folder under the local data
        // directory.
        _transferStateDirectory = string.IsNullOrEmpty(transferStateDirectory)
            ? Path.Combine(AppPaths.LocalDataDir, "transfer")
            : transferStateDirectory;
        Settings = settings;
        SessionStore = sessionStore;
        ClientInfo = clientInfo;
        // Whether the session is persisted follows the auto-login setting, which is on when the
        // key is absent.
        sessionStore.PersistenceEnabled = settings.GetBool("autoLoginEnabled", true);
        ApiClient = new ApiClient(sessionStore, clientInfo, handler);
        // The developer section's environment switches are kept in the settings (DeveloperEnvironmentAdapter).
        ApiClient.Options.GrayEnvironment = settings.GetBool("grayEnvironment", false);
        // Unlike the other two environment switches, this one is on when the key is absent.
        ApiClient.Options.Ec115Enabled = settings.GetBool("ec115Enabled", true);
        ApiClient.Options.IntranetEnvironment = settings.GetBool("intranetEnvironment", false);
        AuthService = new AuthService(ApiClient);
        QrLoginService = new QrLoginService(ApiClient);
        PushService = new PushService(ApiClient);
        UserService = new UserService(ApiClient);
        // Only the saved-login credential defaults to a file-backed store. Saved accounts and
        // login history default to InMemorySessionStorage unless a store is injected.
        SavedLoginStore = savedLoginStore
            ?? new SavedLoginStore(SessionStorageFactory.CreateDefault(AppPaths.SavedLoginFile));
        SavedAccountStore = savedAccountStore ?? new SavedAccountStore(new InMemorySessionStorage());
        LoginHistoryStore = loginHistoryStore ?? new LoginHistoryStore(new InMemorySessionStorage());
        // Assigned to the field rather than the property, so no change notification is raised
        // during construction.
        _savedAccounts = SavedAccountStore.Accounts;
        Messenger = messenger ?? WeakReferenceMessenger.Default;
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _delay = delay ?? ((span, token) => Task.Delay(span, token));
        // A restored session counts as logged in right away. VerifySessionAsync later decides
        // whether that session is still accepted.
        _isLoggedIn = sessionStore.Session != null;

        // Space changes, finished extract tasks and completed share receives all lead to the same
        // debounced space refresh.
        Messenger.Register<AppServices, SpaceDidChangeMessage>(this, (r, _) => r.NotifySpaceUsageChanged());
        Messenger.Register<AppServices, ExtractTaskCompletedMessage>(this, (r, _) => r.NotifySpaceUsageChanged());
        Messenger.Register<AppServices, ShareReceiveDidCompleteMessage>(this, (r, _) => r.NotifySpaceUsageChanged());
        // Runs after every successful request. Only POSTs to the paths in SpaceMutatingPaths
        // trigger a space refresh.
        ApiClient.Options.OnRequestSucceeded = request =>
        {
            if (IsSpaceMutatingRequest(request))
                NotifySpaceUsageChanged();
        };

        // An explicit instance takes precedence over the factory. The factory receives this object
        // after the API services above already exist.
        var maintenance = sessionMaintenance ?? sessionMaintenanceFactory?.Invoke(this);
        _sessionMaintenance = maintenance;
        if (maintenance is not null)
            maintenance.Kicked += (_, _) => OnSessionKicked(maintenance.SessionKickedMessage);
    }

    /// <summary>设置页应显示「忘记此账号的登录信息」：只属于当前账号的本机凭据。</summary>
    public bool HasForgettableSavedLogin
    {
        get
        {
            // Falls back to the loaded profile's id when there is no session, so a logged-out page
            // can still match the credential.
            long? userId = SessionStore.Session?.UserId ?? CurrentUser?.UserId;
            SavedLoginCredential? credential = SavedLoginStore.Credential;
            return userId is { } id && credential is not null && credential.BelongsTo(id);
        }
    }

    public IMessenger Messenger { get; }

    /// <summary>
    /// The session is saved first so that RememberCurrentAccount below indexes it under the new
    /// user.
    /// </summary>
    public void CompleteLogin(Session session)
    {
        SessionStore.Save(session);
        // A normal login of an account that is not in the index replaces the whole index. Example:
        // the index holds A and B. Logging in C normally leaves only C, while logging in C through
        // the add-account flow keeps A, B and C.
        if (AddAccountReturnUserId is null
            && SavedAccountStore.Account(session.UserId) is null)
        {
            SavedAccountStore.Clear();
        }
        AddAccountReturnUserId = null;
        RememberCurrentAccount();
        // During an account switch IsLoggedIn is already true, and setting it again would not
        // notify. The notification is therefore raised explicitly so views reload for the new
        // account.
        if (IsLoggedIn)
        {
            OnPropertyChanged(nameof(IsLoggedIn));
        }
        else
        {
            IsLoggedIn = true;
        }
        // Resumes unfinished transfers only the first time it is reached.
        ResumeLaunchTransfersIfNeeded();
    }

    /// <summary>把当前会话和已载入的本地资料写入多账号索引（资料稍后到达时也会自动补全）。</summary>
    public void RememberCurrentAccount()
    {
        var session = SessionStore.Session;
        if (session is null) return;
        // Profile fields are written only when the loaded profile belongs to the session user.
        // Otherwise they are null, and OnCurrentUserChanged upserts again once the matching
        // profile arrives.
        var user = CurrentUser?.UserId == session.UserId ? CurrentUser : null;
        SavedAccountStore.Upsert(
            session.UserId,
            session,
            user?.Name,
            user?.AvatarUrl?.AbsoluteUri,
            user?.VipDisplayName);
        SavedAccounts = SavedAccountStore.Accounts;
    }

    /// <summary>切换到已存储账号。</summary>
    public async Task SwitchAccountAsync(long userId)
    {
        // Does nothing when the target is already the current account or is not in the saved
        // index.
        if (SessionStore.Session?.UserId == userId || SavedAccountStore.Account(userId) is not { } target)
            return;
        // The outgoing account is re-saved before teardown so the latest session and profile stay
        // switchable. Teardown does not clear IsLoggedIn, which is why CompleteLogin raises the
        // change itself.
        if (IsLoggedIn)
        {
            RememberCurrentAccount();
            await StopSessionMaintenanceAsync().ConfigureAwait(true);
            TearDownCurrentAccount();
        }
        // The login and the background verification run on the UI thread. VerifySessionAsync logs
        // out if the stored session has expired on the server.
        _dispatch(() =>
        {
            AddAccountReturnUserId = null;
            LoginNotice = null;
            CompleteLogin(target.Session);
            _ = VerifySessionAsync();
        });
    }

    public void BeginAddAccount()
    {
        // Only acts while logged in. The return id is recorded before Logout, so
        // ForgetCurrentAccountOnLogout keeps this account in the index.
        if (!IsLoggedIn || SessionStore.Session is not { } session) return;
        RememberCurrentAccount();
        AddAccountReturnUserId = session.UserId;
        Logout();
    }

    /// <summary>从已登出的「添加账号」态切回原账号；原账号已被移除时只清除返回目标，停留在登录页。</summary>
    public void CancelAddAccount()
    {
        if (AddAccountReturnUserId is not { } userId) return;
        if (SavedAccountStore.Account(userId) is null)
        {
            AddAccountReturnUserId = null;
            return;
        }
        // The app is already logged out here, so SwitchAccountAsync skips teardown and goes
        // straight to CompleteLogin.
        _ = SwitchAccountAsync(userId);
    }

    public void RemoveSavedAccount(long userId)
    {
        // 当前账号只能通过退出登录清除。
        if (SessionStore.Session?.UserId == userId) return;
        // The observable list is republished after removal so the account menu updates.
        SavedAccountStore.Remove(userId);
        SavedAccounts = SavedAccountStore.Accounts;
    }

    /// <summary>切号前拆除当前账号：解绑传输队列、清空资料与挤掉态。</summary>
    private void TearDownCurrentAccount()
    {
        // Unlike Logout, teardown keeps IsLoggedIn, the auth state and the saved index. It only
        // unbinds transfers, clears per-account data and announces the logout.
        _transfers?.SwitchAccount(null);
        CurrentUser = null;
        Space = null;
        _spaceLoadedOnce = false;
        SessionKicked = false;
        SessionKickedMessage = "";
        Messenger.Send(new UserDidLogoutMessage());
    }

    /// <summary>真正退出登录时忘记当前账号。添加账号时（AddAccountReturnUserId 是当前账号）
    /// 必须保留，否则返回键没有可切回的账号。</summary>
    private void ForgetCurrentAccountOnLogout()
    {
        // Does nothing without a session. The user id is read from the session before
        // AuthService.Logout runs in Logout.
        if (SessionStore.Session?.UserId is not { } userId) return;
        if (userId == AddAccountReturnUserId) return;
        SavedAccountStore.Remove(userId);
        SavedAccounts = SavedAccountStore.Accounts;
    }

    /// <summary>传输层（与账号绑定，懒建）。</summary>
    public TransferHost Transfers => _transfers ?? CreateTransfers(_transferStateDirectory);

    /// <summary>已创建的传输宿主；未创建时为 <c>null</c>。</summary>
    internal TransferHost? TransfersIfCreated => _transfers;

    private TransferHost CreateTransfers(string stateDirectory)
    {
        // The field is set before wiring. The host is bound to the loaded profile's id, or to no
        // account when the profile has not arrived yet; OnCurrentUserChanged rebinds it later.
        var host = _transfers = new TransferHost(
            ApiClient,
            stateDirectory);
        host.SwitchAccount(CurrentUser?.UserId.ToString(CultureInfo.InvariantCulture));
        ApplyTransferFailureLogging(host);
        ApplyTransferLimits(host);
        AttachUploadSpaceGuide(host);
        // After a directory upload settles, space usage is refreshed through the debounce.
        host.UploadEvents.UploadDirectorySettled += _ => NotifySpaceUsageChanged();
        return host;
    }

    /// <summary>把「调试传输日志」开关与应用数据目录接到传输宿主的失败日志上。</summary>
    internal void ApplyTransferFailureLogging(TransferHost host) =>
        host.SetFailureLogging(
            Settings.GetBool("transferFailureLogEnabled", false),
            TransferHost.FailureLogDirectory(Zalbelor.Net.Support.AppPaths.LocalDataDir),
            VersionInfo.ShortVersion ?? AppBootstrap.ClientVersion);

    /// <summary>设置页保存限制后立即作用到当前和后续传输。</summary>
    internal void ApplyTransferLimits(TransferHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        TransferLimitPreferences.Apply(Settings, host.Limits);
    }

    /// <summary>下载落盘目录（手动指定优先，没有则回退系统默认下载目录）。</summary>
    public DownloadDestination DownloadDirectory =>
        _downloadDirectory ??= new DownloadDestination(Settings);

    /// <summary>广播单个「开始传输」飞行。</summary>
    public void FlyToTransfers(bool isFolder, string ext) =>
        FlyToTransfers([(IsFolder: isFolder, Extension: ext)]);

    /// <summary>
    /// 把一批「任务已被接住」的飞行交给传输中心；无法取得锚点时退化为 bounce。
    /// 只消费一个缓存的入队行锚点。
    /// </summary>
    public void FlyToTransfers(IReadOnlyList<(bool IsFolder, string Extension)> items)
    {
        // An empty batch does nothing.
        ArgumentNullException.ThrowIfNull(items);
        if (items.Count == 0) return;
        // An anchor is consumed only when the fly center has a target. Without a target, or
        // without an anchor, the batch takes the bounce path below.
        var origin = TransferFly.HasTarget ? TransferFlyAnchors.Take() : null;
        if (TransferFlyDiagnostics.IsEnabled)
            TransferFlyDiagnostics.Log(
                $"FlyToTransfers items={items.Count} hasTarget={TransferFly.HasTarget} " +
                $"target={TransferFly.TargetRect} origin={origin?.ToString() ?? "<null>"} " +
                $"ref={(TransferFlyAnchors.Reference is null ? "<null>" : "set")}");
        if (origin is { } first)
        {
            // At most eight flights exist at once. Example: six already running and five requested
            // gives rest = 2, so only the first two items fly, both from the same origin.
            var rest = Math.Max(0, 8 - TransferFly.Flights.Count);
            for (var i = 0; i < Math.Min(items.Count, rest); i++)
            {
                var (isFolder, ext) = items[i];
                var accepted = TransferFly.Fly(isFolder, ext, first);
                if (TransferFlyDiagnostics.IsEnabled)
                    TransferFlyDiagnostics.Log($"  Fly(isFolder={isFolder}, ext={ext}) -> {accepted}");
            }
        }
        else
        {
            // With no origin, the pinned anchor is cleared and a bounce replaces the flights.
            TransferFlyAnchors.ClearPin();
            TransferFly.Bounce();
        }
    }

    /// <summary>应用于「检查 App 更新」接口的 <c>app_os</c>，由启动装配按平台/架构设置。</summary>
    public string? UpdateAppOs { get; set; }

    /// <summary>应用于「最新动态 / 帮助中心」的 <c>client_type</c>。</summary>
    public string? VersionAboutClientType { get; set; }

    /// <summary>版本更新服务（未配置 <see cref="UpdateAppOs"/> 时为 <c>null</c>）。</summary>
    public Zalbelor.Net.Update.UpdateService? UpdateService
    {
        get
        {
            // While the app OS is null or empty, nothing is cached, so setting it later still
            // produces a service. Once created, the service keeps the app OS it was built with.
            if (UpdateAppOs is not { Length: > 0 } appOs) return null;
            return _updateService ??= new Zalbelor.Net.Update.UpdateService(
                ApiClient,
                new AppVersion(VersionInfo.ShortVersion ?? AppBootstrap.ClientVersion),
                appOs,
                Zalbelor.Net.Support.PlatformOsLabel.Current(),
                "pc");
        }
    }

    /// <summary>更新包下载器（落到系统默认下载目录）。</summary>
    public Features.Update.IUpdatePackageDownloader UpdatePackageDownloader =>
        _updateDownloader ??= new Features.Update.HttpUpdatePackageDownloader(
            SharedHttp,
            DownloadDestination.SystemDownloadsDirectory());

    public Features.Settings.ILaunchAtLoginService? LaunchAtLogin { get; set; }
    public Features.Settings.ITorrentFileAssociation? TorrentAssociation { get; set; }
    public Features.Settings.IDownloadLinkAssociation? DownloadLinkAssociation { get; set; }
    public Features.Settings.ISystemNotificationAuthority? SystemNotifications { get; set; }

    /// <summary>设置页宿主，懒建仅一次。</summary>
    public Features.Settings.SettingsHost SettingsHost =>
        _settingsHost ??= Features.Settings.SettingsHostFactory.Create(this, SettingsOwnerWindow);

    /// <summary>由装配按平台注入的设置页视图模型工厂。</summary>
    public Func<Features.Settings.SettingsViewModel>? CreateSettingsViewModel { get; set; }

    /// <summary>偏好设置窗口的归属窗口（由打开它的窗口装配，用于模态显示）。</summary>
    public Avalonia.Controls.Window? SettingsOwnerWindow { get; set; }

    /// <summary>把一批 115 WEB 下载项交给传输队列（由装配注入）。</summary>
    public Func<IReadOnlyList<WebDownloadScheme.FileEntry>, IReadOnlyList<WebDownloadScheme.FolderEntry>,
        Task<int>>? DownloadFromWeb { get; set; }

    /// <summary>传输页停续、取消文件夹展开所经的调度（由装配注入）。</summary>
    public ITransferFolderOrchestrator? TransferFolders { get; set; }

    public ShutdownScheduler? ShutdownScheduler { get; set; }

    public WindowOrchestrator? Windows { get; set; }

    public TransferFlyCenter TransferFly { get; } = new TransferFlyCenter(null);

    public TransferFlyAnchors TransferFlyAnchors { get; } = new TransferFlyAnchors();

    public IAppVersionInfo VersionInfo { get; set; } = AssemblyAppVersionInfo.Default;

    /// <summary>
    /// Injectable clock used only by the space-guide throttle.
    /// </summary>
    internal Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>平台剪贴板（由装配注入；为 <c>null</c> 时 [CopyText] 仅吞掉）。</summary>
    public AppClipboard? Clipboard { get; set; }

    /// <summary>把 <paramref name="text"/> 写入系统剪贴板。</summary>
    public void CopyText(string text)
    {
        // Null or empty text is ignored, and without a clipboard the call does nothing.
        if (string.IsNullOrEmpty(text)) return;
        Clipboard?.WriteText(text);
    }

    /// <summary>确保传输宿主已按指定状态目录创建（已创建则直接返回）。</summary>
    public TransferHost EnsureTransfers(string stateDirectory)
    {
        // If the host already exists, the given directory is ignored and the existing host is
        // returned.
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        return _transfers ?? CreateTransfers(stateDirectory);
    }

    /// <summary>启动后加载用户信息与空间容量。失败不报错，沿用现有缓存。</summary>
    public async Task RefreshUserProfileAsync(CancellationToken ct = default)
    {
        if (!IsLoggedIn) return;

        // Both requests start before either is awaited, so they run in parallel. Each failure
        // turns into null, so one failing request does not discard the other's result.
        // The user id is captured before awaiting, so results for an account that is no longer
        // current are dropped.
        var userId = SessionStore.Session?.UserId;
        var userTask = TryAsync(UserService.UserInfoAsync(ct));
        var spaceTask = TryAsync(UserService.SpaceInfoAsync(ct));
        var user = await userTask.ConfigureAwait(true);
        var space = await spaceTask.ConfigureAwait(true);

        // The profile is applied on the UI thread after checking again that the same user is still
        // logged in. The space check runs on the awaiting thread and CommitSpace then dispatches
        // the update.
        if (user is not null) _dispatch(() =>
        {
            if (IsLoggedIn && SessionStore.Session?.UserId == userId) CurrentUser = user;
        });
        if (space is not null && SessionStore.Session?.UserId == userId) CommitSpace(space);
    }

    /// <summary>单独刷新空间容量。</summary>
    public async Task RefreshSpaceAsync(CancellationToken ct = default)
    {
        if (!IsLoggedIn) return;
        // The id is captured before the request so a result for a previous account is discarded.
        var userId = SessionStore.Session?.UserId;
        var space = await TryAsync(UserService.SpaceInfoAsync(ct)).ConfigureAwait(true);
        if (space is not null && SessionStore.Session?.UserId == userId) CommitSpace(space);
    }

    /// <summary>最近一次空间变更触发的防抖刷新任务。</summary>
    internal Task? LastSpaceDidChangeRefreshTask { get; private set; }

    /// <summary>
    /// Static, so it is shared by every instance and is not released by Dispose.
    /// </summary>
    private static readonly HttpClient SharedHttp = new();
    private static readonly TimeSpan SpaceChangeDebounce = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Matched ordinally against AbsolutePath, so query strings and hosts are ignored.
    /// </summary>
    private static readonly HashSet<string> SpaceMutatingPaths = new(StringComparer.Ordinal)
    {
        "/rb/clean",
        "/multimedia/relate_file",
        "/multimedia/listen",
        "/multimedia/watch"
    };
    /// <summary>
    /// Four attempts at 2, 5, 15 and 30 seconds, about 52 seconds in total. If all four fail, the
    /// loop stops.
    /// </summary>
    private static readonly TimeSpan[] SpaceRetryBackoff =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30)
    ];

    /// <summary>成功的 POST 请求是否可能改变空间占用。</summary>
    internal static bool IsSpaceMutatingRequest(HttpRequestMessage request) =>
        request.Method == HttpMethod.Post
        && request.RequestUri is { } uri
        && SpaceMutatingPaths.Contains(uri.AbsolutePath);

    /// <summary>空间可能变化：回到 UI 线程重置防抖，稍后刷新一次空间容量。</summary>
    public void NotifySpaceUsageChanged() =>
        _dispatch(RestartSpaceChangeDebounce);

    private void RestartSpaceChangeDebounce()
    {
        // The pending wait is cancelled before a new one starts. Example: three notifications 0.5
        // s apart lead to a single refresh 2 s after the last one.
        _spaceChangeDebounceCts?.Cancel();
        _spaceChangeDebounceCts?.Dispose();
        var cts = new CancellationTokenSource();
        _spaceChangeDebounceCts = cts;
        // Exposed so callers can await the pending debounced refresh.
        LastSpaceDidChangeRefreshTask = DebounceThenRefreshSpaceAsync(cts.Token);
    }

    private async Task DebounceThenRefreshSpaceAsync(CancellationToken ct)
    {
        try
        {
            // A cancelled wait means a newer notification took over, so this run ends quietly.
            await _delay(SpaceChangeDebounce, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Covers an injected delay that completes without throwing after cancellation.
        if (ct.IsCancellationRequested) return;
        // No token is passed, so once started the refresh is not cancelled by later notifications.
        await RefreshSpaceAsync().ConfigureAwait(true);
    }

    /// <summary>显示「会员续费 / 立即获取空间」引导页。</summary>
    public void ShowMembershipGuide(MembershipGuideConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // The guide is set on the UI thread. A new config replaces any guide already showing.
        _dispatch(() => MembershipGuide = config);
    }

    /// <summary>关闭引导页。</summary>
    public void DismissMembershipGuide() =>
        _dispatch(() => MembershipGuide = null);

    /// <summary>
    /// 启动时校验会话。<b>仅</b>在收到会话失效响应时作废当前登录并提示重新登录；
    /// 网络 / 5xx / 解析错误沿用缓存会话，绝不登出；取消时直接返回。
    /// 校验结束后若账号未变，恢复启动时未完成的传输。
    /// </summary>
    public async Task VerifySessionAsync(CancellationToken ct = default)
    {
        // The id captured here guards every dispatched branch against an account change during the
        // request.
        var userId = SessionStore.Session?.UserId;
        if (!IsLoggedIn || userId is null) return;
        try
        {
            var userInfo = await UserService.UserInfoAsync(ct).ConfigureAwait(true);
            _dispatch(() =>
            {
                if (!IsLoggedIn) return;   // 启动校验挂起期间用户若已退出登录，绝不能把头像/资料写回去复活登录态
                var current = SessionStore.Session;
                if (current is null || current.UserId != userId.Value) return;   // 账号已变化，绝不能让旧校验改写资料
                CurrentUser = userInfo;
            });
        }
        catch (ApiException invalid) when (invalid.IsSessionExpired)
        {
            // Logs out only if the same user is still logged in. The notice is set before Logout
            // so the login page can show it.
            _dispatch(() =>
            {
                if (!IsLoggedIn || SessionStore.Session?.UserId != userId)
                    return;

                LoginNotice = "该账号登录已失效，请重新登录";
                Logout();
            });
            return;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;                             // 应用退出等取消：保持未知态，不伪装登录成功
        }
        catch { /* 网络 / 5xx / 解析：沿用缓存会话，绝不登出 */ }
        // Reached after success or after a non-expiry failure. Expiry and cancellation return
        // earlier and never resume transfers.
        _dispatch(() =>
        {
            if (!IsLoggedIn || SessionStore.Session?.UserId != userId)
                return;
            ResumeLaunchTransfersIfNeeded();
        });
    }

    internal void ResumeLaunchTransfersIfNeeded()
    {
        if (!IsLoggedIn || SessionStore.Session is not { } session) return;
        if (_hasHandledLaunchTransfers) return;

        // The flag is set before the setting is checked. When resuming is turned off, this one
        // chance is still used up.
        _hasHandledLaunchTransfers = true;
        if (!Settings.GetBool("resumeUnfinishedTransfersOnLaunch", false)) return;

        // The host is bound to the invariant-culture user id and then resumes that account's
        // unfinished tasks.
        var accountKey = session.UserId.ToString(CultureInfo.InvariantCulture);
        var host = Transfers;
        host.SwitchAccount(accountKey);
        host.ResumeUnfinishedTasks(accountKey);
    }

    /// <summary>会话已被服务端作废：记下提示语并在 UI 线程设挤掉态（被 Logout 清空）。</summary>
    internal void OnSessionKicked(string message) =>
        _dispatch(() =>
        {
            SessionKickedMessage = message;
            SessionKicked = true;
        });

    /// <summary>
    /// Set only by the constructor. When it is null, the start, stop and renew methods do nothing.
    /// </summary>
    private readonly SessionMaintenance? _sessionMaintenance;

    /// <summary>用户是否已登录（供界面状态绑定）。</summary>
    [ObservableProperty]
    private bool _isLoggedIn;

    /// <summary>用户是否为付费 VIP（会员权益卡片的续费按钮展示依据）。</summary>
    public bool IsVip => CurrentUser?.IsPaidVIP ?? false;

    /// <summary>用户是否为年费及以上 VIP。</summary>
    public bool IsAnnualVip => CurrentUser?.IsAnnualVIPOrAbove ?? false;

    /// <summary>由装配注入的「续费升级」入口。</summary>
    public Action<string>? OnOpenVipPurchase { get; set; }

    /// <summary>会话是否已被挤下线。</summary>
    [ObservableProperty]
    private bool _sessionKicked;

    /// <summary>挤掉态给 UI 的下线提示语。</summary>
    [ObservableProperty]
    private string _sessionKickedMessage = "";

    /// <summary>购买流程动态二维码事件（由推送透传）。</summary>
    public Action<PushPurchaseQrEvent>? OnPurchaseQrCodeEvent { get; set; }

    /// <summary>由装配注入的「下载」入口（经传输宿主入队 + 切换到传输页）。</summary>
    public Func<FileItem, Task<bool>>? DownloadFile { get; set; }

    /// <summary>由装配按平台注入：启动全部暂停任务。</summary>
    public Action? StartAllTransfers { get; set; }

    /// <summary>由装配按平台注入：暂停全部纳管任务。</summary>
    public Action? PauseAllTransfers { get; set; }

    /// <summary>已登录时启动会话维护。</summary>
    public void StartSessionMaintenance()
    {
        // Does nothing while logged out.
        if (!IsLoggedIn)
            return;
        _sessionMaintenance?.Start();
    }

    /// <summary>停止维护。</summary>
    public async Task StopSessionMaintenanceAsync()
    {
        if (_sessionMaintenance is not null)
            await _sessionMaintenance.StopAsync().ConfigureAwait(true);
    }

    /// <summary>已登录时立即续期会话。</summary>
    public async Task RenewSessionAsync()
    {
        // Does nothing while logged out or when no maintenance was supplied.
        if (!IsLoggedIn || _sessionMaintenance is null)
            return;
        await _sessionMaintenance.RenewSessionAsync().ConfigureAwait(true);
    }

    /// <summary>退出登录（保留本机保存的登录信息）。</summary>
    public void Logout() => Logout(false);

    /// <summary>退出登录；<paramref name="forgetSavedLogin"/> 为 <c>true</c>（用户明确选择
    /// 「退出并忘记」）时一并删除本机保存的账号与密码。普通退出会保留登录信息，
    /// 以便下次打开仍可自动登录。</summary>
    public void Logout(bool forgetSavedLogin)
    {
        // The id is captured before ForgetCurrentAccountOnLogout and AuthService.Logout run.
        // Stopping maintenance is started but not awaited.
        var loggedOutUserId = SessionStore.Session?.UserId;
        _ = StopSessionMaintenanceAsync();
        _transfers?.SwitchAccount(null);
        ForgetCurrentAccountOnLogout();
        AuthService.Logout();
        if (forgetSavedLogin)
        {
            // Clears the saved credential and that user's login-history entry. The trace line
            // reports whether the credential is really gone afterwards.
            SavedLoginStore.Clear();
            if (loggedOutUserId is { } savedCredentialUserId)
                LoginHistoryStore.Remove(savedCredentialUserId);
            System.Diagnostics.Trace.WriteLine(
                SavedLoginStore.Credential is null
                    ? "退出登录：本机保存的登录信息已删除"
                    : "退出登录：删除本机保存的登录信息失败，凭据仍存在");
        }
        // The UI state resets later on the UI thread, so IsLoggedIn can still read true right
        // after Logout returns. AddAccountReturnUserId is left untouched so CancelAddAccount can
        // still return.
        _dispatch(() =>
        {
            IsLoggedIn = false;
            CurrentUser = null;
            Space = null;
            _spaceLoadedOnce = false;
            SessionKicked = false;             // 主动退出清除挤掉态；被挤时 OnSessionKicked 再次置位
            SessionKickedMessage = "";
            Messenger.Send(new UserDidLogoutMessage());
        });
    }

    /// <summary>用户确认自己看到了被挤下线提示后清空它。</summary>
    public void DismissSessionKicked() =>
        _dispatch(() =>
        {
            SessionKicked = false;
            SessionKickedMessage = "";
        });

    // MARK: - 加载（失败兜底为 null，永不抛异常）

    private static async Task<T?> TryAsync<T>(Task<T> task) where T : class
    {
        // Every exception, cancellation included, becomes null. The class constraint keeps null
        // distinct from any real result.
        try
        {
            return await task.ConfigureAwait(true);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>最近一次后台补载空间容量的任务。</summary>
    internal Task? LastEnsureSpaceLoadedTask { get; private set; }

    private void CommitSpace(SpaceInfo space)
    {
        // The flag is set right away so retry loops stop, while Space itself changes on the UI
        // thread.
        _spaceLoadedOnce = true;                 // 容量拿到了：后续 EnsureSpaceLoaded 不必重试
        _dispatch(() => Space = space);
    }

    /// <summary>空间容量尚未取得时在后台按退避重试加载。</summary>
    public void EnsureSpaceLoaded(System.Threading.CancellationToken ct = default)
    {
        // Does nothing once space has loaded, while logged out, or when no request is made.
        if (_spaceLoadedOnce || !IsLoggedIn) return;
        LastEnsureSpaceLoadedTask = RetrySpaceAsync(ct);
    }

    /// <summary>逐次退避重试，直到取得容量或被取消 / 登出。</summary>
    private async Task RetrySpaceAsync(System.Threading.CancellationToken ct)
    {
        // Each attempt waits before requesting. Example: a failure at 2 s and a success at 7 s
        // commit the space and stop the loop.
        foreach (var wait in SpaceRetryBackoff)
        {
            try { await _delay(wait, ct).ConfigureAwait(true); }
            catch (OperationCanceledException) { break; }            // 登出/取消：放弃
            if (_spaceLoadedOnce || !IsLoggedIn) return;             // 已由其它刷新取得 / 已登出：停止
            // The id is captured per attempt so a result that arrives after an account switch is
            // dropped.
            var userId = SessionStore.Session?.UserId;
            var space = await TryAsync(UserService.SpaceInfoAsync(ct)).ConfigureAwait(true);
            if (space is not null && SessionStore.Session?.UserId == userId) { CommitSpace(space); return; }
        }
    }

    /// <summary>仅加载用户信息。</summary>
    public async Task LoadUserInfoAsync(CancellationToken ct = default)
    {
        if (!IsLoggedIn) return;
        await LoadUserInfoCoreAsync(ct).ConfigureAwait(true);
    }

    /// <summary>加载用户信息并尽量返回；空/失败返回 null。</summary>
    private async Task<UserInfo?> LoadUserInfoCoreAsync(CancellationToken ct)
    {
        // The user is returned even when it is not applied because the account changed, so
        // EnsureSpaceAsync can still read its VIP flag.
        var userId = SessionStore.Session?.UserId;
        var user = await TryAsync(UserService.UserInfoAsync(ct)).ConfigureAwait(true);
        if (user is not null) _dispatch(() =>
        {
            if (IsLoggedIn && SessionStore.Session?.UserId == userId) CurrentUser = user;
        });
        return user;
    }

    /// <summary>
    /// 上传体积可能超出用户容量时，刷新空间并选择引导样式。
    /// 已知够用或无法判定时返回 null；新请求失败时回退本地快照。
    /// </summary>
    public async Task<MembershipGuideConfig?> EnsureSpaceAsync(long bytes, CancellationToken ct = default)
    {
        // Zero or negative sizes never need a check.
        if (bytes <= 0) return null;
        // Example: 10 GB cached free space and a 3 GB upload returns null with no request. A 12 GB
        // upload goes on to fetch fresh numbers.
        if (Space is { } cached && bytes <= cached.RemainBytes) return null;   // 明显装得下：无需网络

        var userId = SessionStore.Session?.UserId;
        var fresh = await TryAsync(UserService.SpaceInfoAsync(ct)).ConfigureAwait(true);
        if (fresh is not null && SessionStore.Session?.UserId == userId) CommitSpace(fresh);
        // If the fetch failed, the last known snapshot is used. With no data at all the answer is
        // "can't tell", which returns null.
        var info = fresh ?? Space;
        if (info is null || bytes <= info.RemainBytes) return null;            // 无法判定或实时判定够用

        // The loaded profile is preferred, and the profile is fetched only when none is loaded. A
        // failed fetch falls back to the non-long-term guide style.
        var user = CurrentUser ?? await LoadUserInfoCoreAsync(ct).ConfigureAwait(true);
        return MembershipGuideConfig.SpaceInsufficient(user?.IsLongTermVIP ?? false);
    }

    /// <summary>
    /// 按会员等级检查单文件上传上限：普通用户 5G、月费用户 15G，超出时返回对应引导。
    /// </summary>
    public MembershipGuideConfig? UploadSizeGuide(long bytes) =>
        CurrentUser?.Level switch
        {
            VIPLevel.Normal when bytes > 5368709120L => MembershipGuideConfig.BigUpload5G,
            VIPLevel.Monthly when bytes > 16106127360L => MembershipGuideConfig.BigUpload15G,
            _ => null
        };

    /// <summary>空间不足的判定源是服务端返回的业务错误文案，不是本地按大小猜。</summary>
    public static bool IsSpaceInsufficientError(Exception ex) =>
        ex is ApiException
        {
            Kind: ApiErrorKind.Server
        } apiError
        && Talrovik.Desktop.Localization.ServerMessageKeywords.MentionsSpace(apiError.LocalizedMessage);

    /// <summary>空间不足时展示引导后返回 true；非空间错误返回 false。</summary>
    public bool PresentSpaceGuideIfNeeded(Exception ex)
    {
        // Any error that is not a space error is left for the caller to handle.
        if (!IsSpaceInsufficientError(ex)) return false;
        ShowMembershipGuide(MembershipGuideConfig.SpaceInsufficient(CurrentUser?.IsLongTermVIP ?? false));
        return true;
    }

    /// <summary>上传失败里的空间不足：节流后触发引导。</summary>
    private void AttachUploadSpaceGuide(TransferHost host)
    {
        // Attached once for each host creation. The throttled guide is shown on the UI thread.
        host.UploadFailed += (_, error) =>
        {
            if (IsSpaceInsufficientError(error))
                _dispatch(PresentSpaceInsufficientGuideThrottled);
        };
    }

    /// <summary>
    /// Created on first access. It shares the messenger and dispatcher and reports extract errors
    /// through the space-guide check.
    /// </summary>
    public Features.Files.BackgroundExtractCoordinator BackgroundExtract =>
        _backgroundExtract ??= new Features.Files.BackgroundExtractCoordinator(
            new ExtractService(ApiClient),
            Messenger,
            _dispatch,
            null,
            ex => PresentSpaceGuideIfNeeded(ex));

    /// <summary>3 秒内不叠开：目录上传会逐文件连续失败。</summary>
    private void PresentSpaceInsufficientGuideThrottled()
    {
        // Skipped while a guide is showing or within 3 s of the last one. Example: failures at 0
        // s, 1 s and 2.5 s produce one guide; a failure at 3.5 s shows another only if the first
        // was dismissed.
        if (MembershipGuide is not null || Now() - _lastSpaceGuideAt <= TimeSpan.FromSeconds(3))
            return;
        _lastSpaceGuideAt = Now();
        ShowMembershipGuide(MembershipGuideConfig.SpaceInsufficient(CurrentUser?.IsLongTermVIP ?? false));
    }

    public void Dispose()
    {
        // Disposes the transfer host only if it was created.
        _transfers?.Dispose();
        ApiClient.Dispose();
    }

    // MARK: - 可观察属性

    /// <summary>当前登录用户的基础资料（可观察，刷新后通知界面）；未登录为 <c>null</c>。</summary>
    [ObservableProperty]
    private UserInfo? _currentUser;

    /// <summary>当前账号的空间容量；未取得为 <c>null</c>。</summary>
    [ObservableProperty]
    private SpaceInfo? _space;

    /// <summary>正在显示的会员引导页；未显示为 <c>null</c>。</summary>
    [ObservableProperty]
    private MembershipGuideConfig? _membershipGuide;

    /// <summary>
    /// Every profile change rebinds transfers to that user's key, or to none when the profile is
    /// cleared. A profile that matches the session is written to the saved index so the name and
    /// avatar are filled in.
    /// </summary>
    partial void OnCurrentUserChanged(UserInfo? value)
    {
        _transfers?.SwitchAccount(value?.UserId.ToString(CultureInfo.InvariantCulture));
        if (value is not null && SessionStore.Session?.UserId == value.UserId)
            RememberCurrentAccount();
    }
}
