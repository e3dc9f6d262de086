/*
 * Builds the application's object graph at startup and derives the client version string from the
 * assembly. CreateProduction creates the data directories and file-backed stores, migrates
 * settings, and hands everything to Create. It then applies the update platform identity,
 * publishes AppServices.Instance, and starts the stream cache. Create is the shared composition
 * point. It builds AppServices first, derives the detail factory from it, then the main view model
 * and the pieces that reach the view model through lambdas. BuildClientInfo combines the version
 * with a device identity that is persisted through the settings store.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Reflection;
using CommunityToolkit.Mvvm.Messaging;
using Zalbelor.Net;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Push;
using Zalbelor.Net.Support;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Upload;
using Zalbelor.Net.Update;
using Talrovik.Desktop.Features.Main;
using Talrovik.Desktop.Features.Settings;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Features.Update;
using static Talrovik.Desktop.Localization.L;

namespace Talrovik.Desktop;

public static class AppBootstrap
{
    /// <summary>
    /// Returned whenever the assembly has no informational version, or that version is blank or
    /// reduces to nothing.
    /// </summary>
    internal const string FallbackClientVersion = "1.0.0.1";

    /// <summary>
    /// Resolved once during static initialization and then shared by BuildClientInfo and by upload
    /// services that get no explicit version.
    /// </summary>
    public static string ClientVersion { get; } = ResolveClientVersion();

    private static string ResolveClientVersion()
    {
        var informational = typeof(AppBootstrap).Assembly
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit: false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(informational))
        {
            return FallbackClientVersion;
        }
        // Build metadata after the first '+' is dropped and the rest trimmed: "2.3.1+abc" gives
        // "2.3.1", while "+abc" trims to an empty string and falls back.
        var separator = informational.IndexOf('+');
        var cleaned = (separator >= 0 ? informational[..separator] : informational).Trim();
        return cleaned.Length > 0 ? cleaned : FallbackClientVersion;
    }

    /// <summary>生产：AppPaths + 真实 ClientInfo + 全文件系统持久化 —— 会话跨重启。</summary>
    public static AppGraph CreateProduction()
    {
        // The directories must exist before the stores below open their files.
        AppPaths.EnsureDirectories();
        var settings = new SettingsStore(AppPaths.SettingsFile);
        // Runs on the freshly loaded settings before client info, services or the stream cache
        // read them.
        FloatingBallModeMigration.RunIfNeeded(settings);
        var store = new SessionStore(SessionStorageFactory.CreateDefault(AppPaths.SessionFile));
        var client = BuildClientInfo(settings);
        // Both folders live under the local data directory. The transfer directory goes to
        // AppServices and to the detail factory, so they share one location. The file cache is
        // captured only by the detail factory closure.
        var fileCacheDir = Path.Combine(AppPaths.LocalDataDir, "filecache");
        var transferStateDir = Path.Combine(AppPaths.LocalDataDir, "transfer");
        var savedAccounts = new SavedAccountStore(SessionStorageFactory.CreateDefault(AppPaths.SavedAccountsFile));
        var loginHistory = new LoginHistoryStore(SessionStorageFactory.CreateDefault(AppPaths.LoginHistoryFile));
        // detailFactoryProvider is invoked inside Create only after AppServices exists, which is
        // why it takes the services as its argument.
        var graph = Create(
            settings,
            store,
            client,
            transferStateDirectory: transferStateDir,
            savedAccountStore: savedAccounts,
            loginHistoryStore: loginHistory,
            detailFactoryProvider: s => MainDetailFactory.Create(
                s,
                fileCacheDirectory: fileCacheDir,
                transferStateDirectory: transferStateDir),
            sessionMaintenanceFactory: BuildSessionMaintenance);
        // Applied before AppServices.Instance is published.
        UpdatePlatformIdentity.Apply(graph.Services);
        // Published only after the graph is complete and the identity is applied, so code reading
        // Instance sees the finished services.
        AppServices.Instance = graph.Services;
        // Settings are applied before Start so the cache starts with the configured values.
        Talrovik.Desktop.Features.Player.AppStreamCache.ApplySettings(settings);
        Talrovik.Desktop.Features.Player.AppStreamCache.Start();
        return graph;
    }

    /// <summary>
    /// Wires a startup update check to these services. The update service is read through a lambda
    /// on each call rather than captured once. Dialogs are presented as owned by owner, which may
    /// be null. Without a dispatch delegate, work is posted to the Avalonia UI thread.
    /// </summary>
    public static StartupUpdateCoordinator CreateStartupUpdateCoordinator(
        AppServices services,
        Avalonia.Controls.Window? owner = null,
        Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        return new StartupUpdateCoordinator(
            () => services.UpdateService,
            services.Settings,
            _ => services.SettingsHost.UpdateCheckDialog.CreateUpdateCheckWindow(),
            window => OwnedWindowPresenter.Present(window, owner),
            dispatch: dispatch ?? (action => Avalonia.Threading.Dispatcher.UIThread.Post(action)));
    }

    /// <summary>生产会话维护：构造 SessionMaintenance（push 长连 + 购买二维码事件转发 + 用户资料刷新）。</summary>
    private static SessionMaintenance BuildSessionMaintenance(AppServices services)
    {
        // The cookie lambda is evaluated when the connection needs it, so it reflects the current
        // session and yields null when none exists. Purchase QR events look up
        // services.OnPurchaseQrCodeEvent at event time, so a handler assigned later still receives
        // them, and a null handler drops them.
        var pushConn = new PushConnection(
            services.PushService,
            services.ClientInfo,
            () => services.SessionStore.Session?.CookieHeader,
            socketFactory: () => new ClientWebSocketAdapter())
        {
            OnPurchaseQrCodeEvent = e => services.OnPurchaseQrCodeEvent?.Invoke(e),
        };
        // Login state is passed as a delegate and evaluated on demand. The profile refresh is
        // started fire-and-forget, with its task discarded.
        return new SessionMaintenance(
            services.AuthService,
            services.PushService,
            pushConn,
            () => services.IsLoggedIn,
            () => _ = services.RefreshUserProfileAsync());
    }

    /// <summary>组合根：域状态（AppServices）→ MainViewModel（导航壳）→ 详情工厂。宿主只接收
    /// 引擎与当前详情，不持域逻辑。dispatch 注入 UI 调度器。</summary>
    public static AppGraph Create(
        SettingsStore settings,
        SessionStore sessionStore,
        ClientInfo clientInfo,
        HttpMessageHandler? handler = null,
        IMessenger? messenger = null,
        Action<Action>? dispatch = null,
        Func<SidebarRoute, object>? detailFactory = null,
        Func<AppServices, Func<SidebarRoute, object>>? detailFactoryProvider = null,
        Func<AppServices, SessionMaintenance>? sessionMaintenanceFactory = null,
        string? transferStateDirectory = null,
        SavedAccountStore? savedAccountStore = null,
        LoginHistoryStore? loginHistoryStore = null)
    {
        // Only these three dependencies are required. Every other argument may be null and is
        // passed through as given.
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(sessionStore);
        ArgumentNullException.ThrowIfNull(clientInfo);
        var services = new AppServices(
            settings,
            sessionStore,
            clientInfo,
            handler,
            messenger,
            dispatch,
            sessionMaintenanceFactory: sessionMaintenanceFactory,
            transferStateDirectory: transferStateDirectory,
            savedAccountStore: savedAccountStore,
            loginHistoryStore: loginHistoryStore);
        // An explicit detailFactory wins, and the provider is called only when none is given. With
        // both null, MainViewModel receives null.
        var effectiveDetailFactory = detailFactory
            ?? detailFactoryProvider?.Invoke(services);
        var mainVm = new MainViewModel(services, dispatch, effectiveDetailFactory);
        var appLock = new AppLockManager(settings);
        // The router reads CurrentDetail through a lambda, so each menu action targets whatever
        // detail is showing at that moment.
        var menuFilesRouter = new AppMenuFilesActionRouter(
            services.Messenger,
            () => mainVm.CurrentDetail,
            dispatch);
        return new AppGraph(services, mainVm, appLock, menuFilesRouter);
    }

    public sealed record AppGraph(AppServices Services, MainViewModel MainViewModel, AppLockManager AppLock, AppMenuFilesActionRouter MenuFilesRouter);

    /// <summary>组装真实 <see cref="ClientInfo"/>：客户端版本 + 设备标识 + 设备名。</summary>
    public static ClientInfo BuildClientInfo(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Lets DeviceIdentity read and persist its device id through the app's settings store.
        var adapter = new SettingsStoreAdapter(settings);
        return new ClientInfo(
            version: ClientVersion,
            deviceId: DeviceIdentity.GetDeviceId(adapter),
            deviceName: DeviceIdentity.GetDeviceName());
    }

    /// <summary>
    /// Maps a TryGetString miss to null so callers can test for an absent key.
    /// </summary>
    private sealed class SettingsStoreAdapter : ISettingsStore
    {
        private readonly SettingsStore _store;
        public SettingsStoreAdapter(SettingsStore store) { _store = store; }
        public string? GetString(string key) => _store.TryGetString(key, out var v) ? v : null;
        public void SetString(string key, string value) => _store.SetString(key, value);
    }
}
