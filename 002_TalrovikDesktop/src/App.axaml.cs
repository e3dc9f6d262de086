/*
 * Builds and wires the whole desktop application once Avalonia finishes initializing. It creates
 * the service graph, then applies the persisted font scale, theme and language before building the
 * main window. Purchase, tray and close handling, clipboard listeners, shell registrations,
 * transfer notifications, web download and web login, shutdown scheduling, IPC from other
 * instances and the menu bar are then attached to the shared AppServices object through delegates,
 * PropertyChanged handlers and messenger registrations. The order matters: lambdas created early
 * read `rootWindows`, `webDownloadFolders` and `services.DownloadFromWeb` at call time, because
 * these are only assigned further down. The first shutdown request that finds pending transfer or
 * playback work is cancelled so that work can be flushed, and the Exit handler disposes the
 * long-lived components.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Zalbelor.Net.Purchase;
using Talrovik.Desktop.Features.Login;
using Talrovik.Desktop.Features.Main;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Features.Purchase;
using Talrovik.Desktop.Features.Settings;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Features.Player;
using Talrovik.Desktop.Features.Share;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Platform;
using Talrovik.Desktop.Platform.Tray;
using Talrovik.Desktop.Platform.Association;
using Talrovik.Desktop.Platform.Notifications;
using Talrovik.Desktop.Platform.Power;
using Talrovik.Desktop.Platform.ShellIntegration;
using Talrovik.Desktop.Platform.SingleInstance;
using Talrovik.Desktop.Platform.Startup;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Auth;

namespace Talrovik.Desktop;

/// <summary>
/// The Avalonia application root. Apart from the termination flag, all state lives in locals inside
/// OnFrameworkInitializationCompleted, kept alive by the handlers and delegates that capture them.
/// </summary>
public class App : Application
{
    // A shutdown that needs transfers or playback progress flushed first is
    // deferred (the shutdown request is cancelled) and replayed once the flush finishes.
    bool _terminationFlushStarted;

    public override void Initialize()
    {
        // Loads the App's companion XAML (styles and resources) into this instance; this has to
        // happen before any window that uses those resources is built.
        AvaloniaXamlLoader.Load(this);
        // Process-wide: right-click on a text box focuses it before its context menu opens.
        TextBoxRightClickFocus.Install();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime is wired. Under any other lifetime the body is skipped
        // and only the base call runs, so none of the services below exist.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing the last window is not a shutdown path: an explicit Shutdown
            // only happens on Quit or after the termination flush.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Runs ahead of the two SystemNotifierFactory.CreateForCurrentPlatform calls below
            // that build notifiers.
            SystemNotifierFactory.EnsureToastAppIdentity();

            // The production graph supplies three things shared by most components below: the
            // services container, the main view model and the app lock.
            var graph = AppBootstrap.CreateProduction();
            var services = graph.Services;

            // Font scaling is driven by the same settings store as everything else, and is
            // installed before any window is created.
            AppFontScale.Install(services.Settings);

            // Theme is applied before MainWindow is constructed.
            var theme = new ThemeManager(
                services.Settings,
                v => RequestedThemeVariant = v);
            // The callback writes RequestedThemeVariant on this Application, so the persisted
            // variant applies to every window. The same ThemeManager instance is handed to the
            // settings view model factory later.
            theme.ApplyPersisted();

            // Language is reapplied before any UI is built.
            var localization = new LocalizationManager(services.Settings, services.ApiClient.SetLanguage, services.Messenger);
            // Receives the API client's SetLanguage so the client's language is set from here,
            // plus the shared messenger. The instance is reused by the settings view model
            // factory.
            localization.ApplyPersistedAtStartup();

            // Assigned before the main window is constructed with the same services object.
            services.Windows = new WindowOrchestrator(services, graph.AppLock);
            // Process-wide static slots on ListenViewKit, set before any listen or watch view can
            // use them.
            Features.Listen.ListenViewKit.AudioPlayer = new Features.Listen.ListenWindowAudioPlayer();
            Features.Listen.ListenViewKit.VideoPlayer = new Features.Watch.WatchWindowVideoPlayer();

            // The main window shares the graph's view model and the same AppLock instance as the
            // lock concealer and the menu visibility bindings.
            var mainWindow = new Features.Main.MainWindow(graph.MainViewModel, services, graph.AppLock);
            StartupDiag.Line($"mainWindow.ctor done IsLoggedIn={services.IsLoggedIn} CurrentRoot={graph.MainViewModel.CurrentRoot} " +
                $"MainHost.IsVisible={mainWindow.MainHostIsVisibleForDiag} LoginHost.IsVisible={mainWindow.LoginHostIsVisibleForDiag} " +
                $"IsVisible={mainWindow.IsVisible}");

            // App lock: disposed explicitly in the Exit handler.
            var lockConcealer = new AppLockWindowConcealer(
                graph.AppLock,
                mainWindow,
                () => desktop.Windows);

            // An empty or null anchor becomes null, so both purchase paths receive the same "no
            // anchor". The `purchaseUseWeb` setting (default false) chooses the embedded web page;
            // otherwise the native purchase center opens.
            services.OnOpenVipPurchase = anchor =>
            {
                var a = string.IsNullOrEmpty(anchor) ? null : anchor;
                if (services.Settings.GetBool("purchaseUseWeb", false))
                    AppWebWindow.Present("115会员", AppWebWindow.VipPurchaseUrl(a), services, mainWindow);
                else
                    PurchaseCenterWindow.Present(a.FromAnchor(), services);
            };

            // Marshalled onto the UI thread with Post, so the event source returns without waiting
            // for the window to handle the push.
            services.OnPurchaseQrCodeEvent = e =>
                Dispatcher.UIThread.Post(() => PurchaseCenterWindow.HandlePushEvent(e));

            // Re-verify and renew the session whenever the main window is activated.
            mainWindow.Activated += (_, _) =>
            {
                // Both calls are fire-and-forget: they start together on each activation and their
                // tasks are discarded, so activation never waits on the network.
                _ = services.VerifySessionAsync();
                _ = services.RenewSessionAsync();
            };

            // The tray is shown later, after a background shell probe; `rootWindows`
            // doesn't exist yet, so the shell host resolves it lazily.
            var tray = new AvaloniaTrayController();
            // Declared typed null here and assigned near the end. Lambdas capture the variable,
            // not its value, so the `?.` turns calls made before assignment into no-ops.
            var rootWindows = (RootWindowOrchestrator?)null;
            // The close coordinator decides what closing, hiding and quitting do. Its
            // QuitApplication, HideMainWindowToTray and RestoreMainWindow are reused by the
            // floating ball, menu, IPC and restore paths below.
            var closeCoordinator = new CloseActionCoordinator(
                services.Settings,
                tray,
                new AvaloniaShellHost(mainWindow, desktop, () => rootWindows?.EnsureCurrentPresented()),
                services.Messenger);

            // Shared "bring the app forward" action used by most external triggers (clipboard,
            // IPC, web download, web login, shutdown rejection). It binds the lifetime's
            // MainWindow if nothing is bound yet, then delegates the actual restore to the close
            // coordinator.
            void RestoreMainWindow()
            {
                StartupDiag.Line($"RestoreMainWindow enter desktop.MainWindow={desktop.MainWindow?.GetType().Name ?? "null"} " +
                    $"main.IsVisible={mainWindow.IsVisible} MainHost={mainWindow.MainHostIsVisibleForDiag} rootApplied={rootWindows?.AppliedRoot}");
                // Covers the deferred-start case, where the first Apply has not run and no window
                // is bound to the lifetime yet.
                if (desktop.MainWindow == null)
                    desktop.MainWindow = mainWindow;
                closeCoordinator.RestoreMainWindow();
                StartupDiag.Line($"RestoreMainWindow done main.IsVisible={mainWindow.IsVisible} " +
                    $"MainHost={mainWindow.MainHostIsVisibleForDiag} desktop.MainWindow={desktop.MainWindow?.GetType().Name ?? "null"}");
            }

            // The session kind is read now, before any web window can change the environment.
            _ = FileDragWatchers.SupportsCurrentPlatform;
            // The floating upload ball resolves its model through the main view model and can quit
            // the app through the close coordinator.
            var floatingUploadBall = new FloatingUploadBallController(services, services.Transfers,
                graph.MainViewModel.ResolveFloatingUploadModel, closeCoordinator.QuitApplication);
            // Kept in a named variable so the Exit handler can unsubscribe exactly this delegate.
            // It reacts only to IsLoggedIn changes.
            PropertyChangedEventHandler floatingUploadBallAvailability = (_, e) =>
            {
                if (e.PropertyName == nameof(AppServices.IsLoggedIn))
                    floatingUploadBall.SetAvailable(services.IsLoggedIn);
            };
            services.PropertyChanged += floatingUploadBallAvailability;
            // Initial sync, because PropertyChanged reports only later changes.
            floatingUploadBall.SetAvailable(services.IsLoggedIn);

            // Every close path of the main window goes through the close coordinator.
            mainWindow.Closing += (_, e) => e.Cancel = closeCoordinator.HandleCloseRequested();

            // One launch-at-login instance is shared by the shell integration installer and the
            // background launch-at-login service.
            var launchAtLogin = LaunchAtLoginServices.CreateForCurrentPlatform();

            // OS registrations kept in step with their toggles.
            bool associateTorrentFiles = services.Settings.GetBool("associateTorrentFiles", false);
            // Defaults differ: torrent association is off unless enabled, download-link
            // association is on unless disabled.
            bool associateDownloadLinks = services.Settings.GetBool("associateDownloadLinks", true);
            // The executable path is passed as a resolver and the two association toggles as
            // delegates, so the installer reads them when it runs.
            var shellIntegration = new AppShellIntegrationInstaller(
                SystemIntegration.CreateProtocolRegistrar(),
                SystemIntegration.CreateTorrentAssociationRegistrar(),
                launchAtLogin,
                ShellContextMenuIntegrations.CreateForCurrentPlatform(),
                AppExecutablePath.Resolve,
                () => associateTorrentFiles,
                SystemIntegration.CreateDownloadLinkRegistrars(),
                () => associateDownloadLinks);

            // Localized registration names go stale on a language change, so the
            // installer runs again then.
            shellIntegration.InstallAsync();
            // Registered with this App as recipient. The returned task from the re-run is
            // discarded, as it is for the first install.
            services.Messenger.Register<App, AppLanguageChangedMessage>(this, (_, _) =>
                shellIntegration.InstallAsync());

            // Completion notifications, and the cloud extraction's.
            var completionNotifier = new TransferCompletionNotifier(
                SystemNotifierFactory.CreateForCurrentPlatform(),
                new SettingsNotificationPreferences(services.Settings));
            // Completion notifications follow the transfer host's events; user preferences come
            // from settings through SettingsNotificationPreferences.
            TransferNotificationWiring.Attach(completionNotifier, services.Transfers);
            // The notifier is the recipient, so the handler receives it as its first argument
            // instead of capturing it; only the message's FileName is forwarded.
            services.Messenger.Register<TransferCompletionNotifier, ExtractTaskCompletedMessage>(
                completionNotifier, (notifier, message) => notifier.HandleExtractCompleted(message.FileName));

            // Download-complete auto-open, separate from the notification pipeline above.
            DownloadAutoOpenWiring.Attach(
                new DownloadCompletionAutoOpener(services.Settings, new ProcessDownloadCompletionShell()),
                services.Transfers);

            // Seeded with the persisted `launchAtLogin` value (default false); disposed in the
            // Exit handler.
            var backgroundLaunchAtLogin = new BackgroundLaunchAtLoginService(
                launchAtLogin,
                services.Settings.GetBool("launchAtLogin", false));
            services.LaunchAtLogin = backgroundLaunchAtLogin;

            // Settings action adapters.
            services.TorrentAssociation = new TorrentFileAssociationAdapter(
                SystemIntegration.CreateTorrentAssociationRegistrar());
            // These adapters create their own registrar instances, separate from those given to
            // the shell integration installer.
            services.DownloadLinkAssociation = new DownloadLinkAssociationAdapter(
                SystemIntegration.CreateDownloadLinkRegistrars());
            // A separate notifier instance from the one inside the completion notifier, exposed to
            // settings.
            services.SystemNotifications = SystemNotifierFactory.CreateForCurrentPlatform();
            services.SettingsOwnerWindow = mainWindow;
            // A factory, not an instance: each call builds a fresh settings view model over the
            // same theme, localization and lock objects.
            services.CreateSettingsViewModel = () => SettingsViewModelFactory.Create(theme, localization, graph.AppLock, services);

            // System clipboard: one app-level owner, polled from the main window.
            var clipboardAccess = new AvaloniaClipboardAccess(mainWindow);
            // The sequence is derived from the same access object; listeners are registered on
            // this AppClipboard further down before polling starts.
            var appClipboard = new AppClipboard(clipboardAccess, AppClipboard.CreateSequence(clipboardAccess));
            services.Clipboard = appClipboard;

            // Reads both association settings on every call, with the same defaults as the
            // installer's startup reads.
            var pendingOpenInbox = new PendingOpenInbox(
                () => services.Settings.GetBool("associateTorrentFiles", false),
                () => services.Settings.GetBool("associateDownloadLinks", true));
            // Accepted paths restore the main window and play the transfer animation; the second
            // delegate filters paths and the third uploads folders, reporting through main-window
            // toasts.
            var quickUpload = new QuickUploadInbox(new QuickUploadSink(
                services.Transfers.Uploads,
                () => services.IsLoggedIn,
                "0",
                paths =>
                {
                    // Posted to the UI thread so the window restore and animation run there
                    // whatever thread reports the accepted paths.
                    Dispatcher.UIThread.Post(() =>
                    {
                        RestoreMainWindow();
                        services.TransferFly.Bounce();
                    });
                },
                paths =>
                {
                    // Exact-path filter rules (Settings → 过滤规则): drop paths the
                    // user never wants to cloud-upload.
                    var rules = UploadFilterRule.PatternsFrom(services.Settings);
                    // Rules are re-read on each call, so settings edits apply to the next drop.
                    // Example: paths [A, B] where only B matches a rule yields [A]; if all match,
                    // the result is empty.
                    var kept = new List<string>();
                    kept.AddRange(paths.Where(p => !UploadFilterRule.IsPathFiltered(p, rules)));
                    return kept;
                },
                (folder, targetDirectoryId) =>
                    MainDetailFactory.UploadFolderAsync(
                        services, services.Transfers, (text, isError) => mainWindow.ShowToast(text, isError), folder, targetDirectoryId)));
            var shareReceiveWindows = new ShareReceiveWindowCoordinator(services, () => mainWindow);
            // The main window counts as on screen only when it is visible and not minimized; both
            // hidden-to-tray and minimized count as off screen.
            floatingUploadBall.IsMainWindowOnScreen = () =>
                mainWindow.IsVisible && mainWindow.WindowState != WindowState.Minimized;
            floatingUploadBall.OpenMainWindow = RestoreMainWindow;
            floatingUploadBall.HideMainWindow = closeCoordinator.HideMainWindowToTray;
            var floatingUploadTargetPicker = new FloatingUploadTargetPicker(services, () => mainWindow);
            // The picker itself is the recipient; the Exit handler unregisters it before disposing
            // it.
            services.Messenger.Register<FloatingUploadTargetPicker, FloatingUploadTargetPickRequestedMessage>(
                floatingUploadTargetPicker,
                (picker, _) =>
                {
                    RestoreMainWindow();
                    // The window is restored first so the picker opens over a visible main window.
                    picker.Open();
                });
            // A copied magnet link restores the main window and opens the 离线下载
            // page with the link prefilled.
            appClipboard.Register(new MagnetClipboardListener(
                () => services.IsLoggedIn,
                services.Settings,
                magnet =>
                {
                    RestoreMainWindow();
                    // Opens the cloud download page in the main view model with the magnet text
                    // prefilled.
                    graph.MainViewModel.OpenCloudDownloadWithPrefill(magnet);
                }));
            // A copied share link restores the main window first, then opens the
            // share receive window unless one is already open.
            appClipboard.Register(new ShareClipboardListener(
                () => services.IsLoggedIn,
                () => shareReceiveWindows.IsOpen,
                services.Settings,
                parsed =>
                {
                    RestoreMainWindow();
                    // The TryOpen result is returned to the listener, which uses it to know
                    // whether the link was taken.
                    return shareReceiveWindows.TryOpen(parsed);
                }));
            // Polls the clipboard through the main window and feeds both listeners above; disposed
            // on Exit.
            var clipboardPoller = new AppClipboardPoller(appClipboard);
            clipboardPoller.Start(mainWindow);

            // Web download scheme: validates the link and hands it to the download queue.
            var webDownload = new WebDownloadCoordinator(
                () => services.IsLoggedIn,
                () =>
                {
                    // Prefers the stored session's user id and falls back to the current user's.
                    // With neither available, the coordinator gets null.
                    var session = services.SessionStore.Session;
                    return session?.UserId ?? services.CurrentUser?.UserId;
                },
                (files, folders) =>
                {
                    // Reads DownloadFromWeb at call time because it is assigned just below. While
                    // it is null, the call completes with 0.
                    var download = services.DownloadFromWeb;
                    return download == null ? Task.FromResult(0) : download(files, folders);
                },
                RestoreMainWindow);
            // The overlay is attached to the main window so the coordinator's prompts show there.
            mainWindow.AttachWebDownloadOverlay(webDownload);
            // A single folder orchestrator is created lazily on first need and shared through
            // `??=` by web downloads, TransferFolders and DownloadFile.
            TransferFolderOrchestrator? webDownloadFolders = null;
            // Each web download builds a new starter and destination picker. The picker's label is
            // the localized item count, for example "3 项" for three items.
            services.DownloadFromWeb = (files, folders) => new WebDownloadStarter(
                () => services.Transfers.DownloadEngine,
                () => webDownloadFolders ??= new TransferFolderOrchestrator(services.ApiClient, services.Transfers.DownloadEngine),
                (count, _) => new DownloadDestinationPicker(services.Settings, services.DownloadDirectory, () => mainWindow)
                    .ChooseAsync(L.F("{0} 项", count))).DownloadAsync(files, folders);
            // Deferred wrapper over the same lazily created orchestrator; its action runner
            // invokes each action synchronously on the calling thread.
            services.TransferFolders = new DeferredTransferFolderOrchestrator(
                () => webDownloadFolders ??= new TransferFolderOrchestrator(services.ApiClient, services.Transfers.DownloadEngine), action => action());
            // Returns false when the destination picker yields no directory, or when a non-folder
            // item has no pick code; otherwise it enqueues the item and returns true.
            services.DownloadFile = async item =>
            {
                var dir = await new DownloadDestinationPicker(services.Settings, services.DownloadDirectory, () => mainWindow).ChooseAsync(item.Name);
                // `&&` binds tighter than `||`. A folder with a null pick code passes, a file with
                // a null pick code is rejected, and an empty directory rejects either.
                if (string.IsNullOrEmpty(dir) || !item.IsFolder && string.IsNullOrEmpty(item.PickCode)) return false;
                // Files go straight to the download engine with their size and expected SHA-1.
                if (!item.IsFolder) services.Transfers.DownloadEngine.Enqueue(item.PickCode!, item.Name, item.Size, dir, expectedSha1: item.Sha1);
                else
                {
                    // Folders first get a preparing placeholder in the engine. Enumeration then
                    // fills it in, targeting `dir/name`; a missing pick code is passed as an empty
                    // string.
                    services.Transfers.DownloadEngine.EnqueuePreparingFolder(item.Id, item.Name, dir);
                    (webDownloadFolders ??= new TransferFolderOrchestrator(services.ApiClient, services.Transfers.DownloadEngine))
                        .StartFolderEnumeration(item.Id, item.Name, item.Id, item.PickCode ?? "", System.IO.Path.Combine(dir, item.Name));
                }
                return true;
            };

            // Heal a leftover "shut down after transfers" schedule.
            ShutdownScheduler.ResetOnceIfNeeded(services.Settings);

            // Shutdown orchestration is owned by the app, not the settings window.
            var shutdownScheduler = new ShutdownScheduler(
                services.Settings,
                () => services.Transfers.DownloadEngine.ActiveWorkTotal
                      + services.Transfers.UploadEngine.ActiveWorkTotal,
                () => services.Transfers.DownloadEngine.TaskCount
                      + services.Transfers.UploadEngine.TaskCount,
                () => services.Transfers.DownloadEngine.IdleLeftoverTotal
                      + services.Transfers.UploadEngine.IdleLeftoverTotal,
                new ShutdownCountdownWindowPresenter(),
                // `L115_SHUTDOWN_DRY_RUN=1` swaps in a no-op shutdown;
                // `L115_SHUTDOWN_COUNTDOWN_SECONDS=N` overrides the countdown length.
                System.Environment.GetEnvironmentVariable("L115_SHUTDOWN_DRY_RUN") == "1"
                    ? DryRunSystemShutdown.Instance
                    : SystemShutdownServices.Create(),
                countdownSeconds: int.TryParse(
                        System.Environment.GetEnvironmentVariable("L115_SHUTDOWN_COUNTDOWN_SECONDS"),
                        out var testCountdown) && testCountdown > 0
                    ? testCountdown
                    : null);
            // When the scheduler asks for observation, both engines' PropertyChanged events are
            // forwarded to NotifyEnginesChanged, so any engine change prompts it to re-evaluate.
            shutdownScheduler.EnsureObservation = () =>
            {
                services.Transfers.DownloadEngine.PropertyChanged += (_, _) => shutdownScheduler.NotifyEnginesChanged();
                services.Transfers.UploadEngine.PropertyChanged += (_, _) => shutdownScheduler.NotifyEnginesChanged();
            };
            // A rejected OS shutdown brings the window forward and shows an error toast saying the
            // shutdown-after-transfers option was turned off.
            shutdownScheduler.OnShutdownRejected = () =>
            {
                RestoreMainWindow();
                var msg = L.T("无法执行自动关机，已关闭「传输完成后关机」");
                mainWindow.ShowToast(msg, isError: true);
            };
            services.ShutdownScheduler = shutdownScheduler;
            // Assigned to services first, then synced with the stored preference.
            shutdownScheduler.SyncWithStoredPreference();

            // 帐户与安全 → Web端安全登录.
            var webAuthService = new WebAuthService(services.ApiClient);
            // The coordinator receives the login check, the scan, confirm and cancel calls keyed
            // by user id, and the shared restore action.
            var webLoginCoordinator = new WebLoginAuthCoordinator(
                () => services.IsLoggedIn,
                uid => webAuthService.ScanAsync(uid),
                uid => webAuthService.ConfirmAsync(uid),
                uid => webAuthService.CancelAsync(uid),
                null,
                RestoreMainWindow);
            mainWindow.AttachWebLoginOverlay(webLoginCoordinator);

            // The web login bridge runs only while a session is logged in.
            var webLoginBridge = new WebLoginAuthBridge();
            // Returns null when there is no session. Otherwise it reports the client version, the
            // user id, the user's name (or the id in invariant culture when no user is loaded),
            // the avatar URL, and "Linux" or "Windows" as the platform.
            webLoginBridge.StatusProvider = () =>
            {
                var session = services.SessionStore.Session;
                if (session is null)
                    return null;
                var user = services.CurrentUser;
                return new WebLoginBridge.StatusPayload(
                    services.ClientInfo.ClientVersion,
                    new WebLoginBridge.StatusPayload.UserInfo(
                        session.UserId,
                        user?.Name ?? session.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        user?.AvatarUrl?.ToString()),
                    OperatingSystem.IsLinux() ? "Linux" : "Windows");
            };
            webLoginBridge.OnAuthorize = (uid, time, sign, origin) =>
                webLoginCoordinator.ReceiveAuthorize(uid, time, sign, origin);
            webLoginBridge.OnCancel = webLoginCoordinator.CancelFromWeb;

            // Starts the bridge while logged in; on logout it stops the bridge and clears any
            // pending web-login state in the coordinator.
            void ReconcileBridgeWithAuth()
            {
                if (services.IsLoggedIn)
                {
                    webLoginBridge.Start();
                }
                else
                {
                    webLoginBridge.Stop();
                    webLoginCoordinator.ClearOnLogout();
                }
            }
            // A null PropertyName means "all properties changed", so it also triggers a reconcile.
            // The work is posted to the UI thread.
            services.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is null or nameof(AppServices.IsLoggedIn))
                    Dispatcher.UIThread.Post(ReconcileBridgeWithAuth);
            };
            // Initial reconcile for the login state at startup, since the handler above only sees
            // later changes.
            ReconcileBridgeWithAuth();

            // Security verification prompts are owned by the settings owner window,
            // falling back to the main window.
            var securityVerification = new SecurityVerificationWindowPresenter(
                () => services.SettingsOwnerWindow ?? mainWindow);
            // Hooked into the API client's options so any request that needs verification opens
            // the presenter; the second callback argument is ignored.
            services.ApiClient.Options.OnSecurityVerificationRequired =
                (url, _) => securityVerification.PresentAsync(url);

            // Routes external opens (IPC messages and the cold-start launch) to the inbox, quick
            // upload, URL, torrent and link handlers. Each handler returns false when it did not
            // take the item.
            var externalOpen = new ExternalOpenCoordinator(
                pendingOpenInbox,
                quickUpload,
                RestoreMainWindow,
                url =>
                {
                    // `l115://download?…` is claimed by the web download coordinator
                    // before the deep link router.
                    if (TalrovikUri.Classify(url) == TalrovikUriRoute.Download)
                        return webDownload.TryHandle(url);
                    // With no deep-link subscriber attached, the URL is reported as not handled.
                    if (DeepLinkRouter.OnDeepLinkReceived == null)
                        return false;
                    DeepLinkRouter.OnDeepLinkReceived(url);
                    return true;
                },
                path =>
                {
                    // Torrent files are refused while logged out; otherwise they are handed off
                    // through the messenger.
                    if (!services.IsLoggedIn)
                        return false;
                    services.Messenger.Send(new OpenTorrentFileMessage(path));
                    return true;
                },
                // Routed into the 离线下载 page with the link prefilled, like the
                // clipboard-magnet listener above.
                link =>
                {
                    // Same refusal rule as for torrent files when logged out.
                    if (!services.IsLoggedIn)
                        return false;
                    graph.MainViewModel.OpenCloudDownloadWithPrefill(link);
                    return true;
                });

            // When Program.InstanceGuard is null, no IPC listener is set up and only the
            // cold-start path feeds external opens.
            var guard = Program.InstanceGuard;
            if (guard != null)
            {
                // Every IPC message is handled on the UI thread. Quit goes straight to the close
                // coordinator; every other kind goes to the external open coordinator.
                guard.MessageReceived += (_, message) => Dispatcher.UIThread.Post(() =>
                {
                    StartupDiag.Line("IPC received kind=" + message.Kind);
                    if (message.Kind == IpcMessageKind.Quit)
                    {
                        closeCoordinator.QuitApplication();
                        return;
                    }
                    externalOpen.Handle(message);
                    StartupDiag.Line("IPC handled kind=" + message.Kind
                        + " main.IsVisible=" + mainWindow.IsVisible
                        + " MainHost=" + mainWindow.MainHostIsVisibleForDiag);
                });
                // Listening starts only after the handler is attached, so no message arrives
                // before there is a subscriber.
                guard.StartListening();
                StartupDiag.Line("IPC StartListening done");
            }

            StartupDiag.Line("menu: before AppMenuViewModel");
            // The same logged-in-and-unlocked rule gates the menu's file actions and the menu
            // bar's visibility.
            var appMenuVm = new AppMenuViewModel(
                services.Messenger,
                // File actions are account-scoped: only while logged in and unlocked.
                () => services.IsLoggedIn && !graph.AppLock.IsLocked,
                services);
            StartupDiag.Line("menu: before AppMenuBar.Attach");
            var appMenuBar = new AppMenuBar();
            appMenuBar.Attach(appMenuVm);
            StartupDiag.Line("menu: before WireOutlets");
            // Connects the menu's commands to the close coordinator, the settings route, adding an
            // account, the in-app web window and the sidebar toggle.
            AppMenuBarInstaller.WireOutlets(
                appMenuVm,
                closeCoordinator,
                () => graph.MainViewModel.SelectRoute(SidebarRoute.Settings),
                services.BeginAddAccount,
                target => AppWebWindow.Present(target.Title, target.Url, services, mainWindow),
                null,
                mainWindow.ToggleSidebar);
            StartupDiag.Line("menu: before Install");
            AppMenuBarInstaller.Install(mainWindow, appMenuBar);
            // Starts hidden; the bindings below show it once the predicate holds.
            appMenuBar.IsVisible = false;
            StartupDiag.Line("menu: after Install");
            // Shown while signed in and the app lock is not showing.
            bool MenuBarVisible() => services.IsLoggedIn && !graph.AppLock.IsLocked;
            // Two bindings over one predicate: one re-evaluates on IsLoggedIn, the other on the
            // lock's IsLocked. Both are disposed on Exit.
            var menuVisibility = AppMenuBarInstaller.BindVisibility(appMenuBar, services, MenuBarVisible, nameof(AppServices.IsLoggedIn));
            var menuLockVisibility = AppMenuBarInstaller.BindVisibility(appMenuBar, graph.AppLock, MenuBarVisible, nameof(AppLockManager.IsLocked));
            StartupDiag.Line("before HandleColdStart");
            // Processes the launch message and parsed command-line arguments, and returns whether
            // the window should be presented now. A false result defers the first presentation to
            // the tray step below.
            var showMainWindow = externalOpen.HandleColdStart(
                Program.LaunchMessage,
                CommandLineParser.ParseProcessArguments());
            StartupDiag.Line($"after HandleColdStart show={showMainWindow}");

            // With the default of true, auto-login is pending at startup only when not already
            // logged in and a saved credential exists.
            var autoLoginEnabled = services.Settings.GetBool("autoLoginEnabled", true);
            // Consumed once, on the first login presentation only.
            var pendingAutoLogin = !services.IsLoggedIn &&
                                   autoLoginEnabled &&
                                   services.SavedLoginStore.Credential != null;

            StartupDiag.Line("before RootWindowOrchestrator ctor");
            // From here on, the lambdas that captured `rootWindows` see this instance. The factory
            // builds a new LoginWindow each time the login root is needed, and the last callback
            // keeps the lifetime's MainWindow bound to whichever shell is current.
            rootWindows = new RootWindowOrchestrator(
                graph.MainViewModel,
                mainWindow,
                () =>
                {
                    var environment = new LoginEnvironment
                    {
                        QrLoginService = services.QrLoginService,
                        SavedLoginStore = services.SavedLoginStore,
                        LoginHistoryStore = services.LoginHistoryStore,
                        AuthService = services.AuthService,
                        ClientType = services.ClientInfo.ClientType,
                        OnLoggedIn = services.CompleteLogin,
                        AddAccountReturnUserId = () => services.AddAccountReturnUserId,
                        CancelAddAccount = services.CancelAddAccount,
                        // Consumed once: the notice surfaces on the next login presentation only.
                        ConsumeLoginNotice = () =>
                        {
                            // Read then cleared, so a notice shows at most once.
                            var notice = services.LoginNotice;
                            services.LoginNotice = null;
                            return notice;
                        },
                        ConsumePendingAutoLogin = () =>
                        {
                            // Also read then cleared, through the captured local: the first call
                            // returns the value computed at startup, and every later call returns
                            // false.
                            var pending = pendingAutoLogin;
                            pendingAutoLogin = false;
                            return pending;
                        },
                        GetAutoLoginEnabled = () => services.Settings.GetBool("autoLoginEnabled", true),
                        SetAutoLoginEnabled = enabled =>
                        {
                            // Turning auto-login off also turns off session persistence in the API
                            // client's session store, and turning it on enables it again.
                            services.Settings.SetBool("autoLoginEnabled", enabled);
                            services.ApiClient.SessionStore.PersistenceEnabled = enabled;
                        },
                        DeveloperEnvironment = services.SettingsHost.DeveloperEnvironment,
                        Settings = services.Settings
                    };

                    return new LoginWindow(new LoginViewModel(environment));
                },
                // Always bind `MainWindow` to match the current shell.
                window => desktop.MainWindow = window);

            StartupDiag.Line(
                $"present decision showMainWindow={showMainWindow} IsLoggedIn={services.IsLoggedIn} CurrentRoot={graph.MainViewModel.CurrentRoot} LaunchKind={Program.LaunchMessage.Kind}");
            if (showMainWindow)
            {
                // Presents the root for the current state (login or main) right away.
                rootWindows.Apply();
                StartupDiag.Line(
                    $"after first Apply main.IsVisible={mainWindow.IsVisible} MainHost={mainWindow.MainHostIsVisibleForDiag} LoginHost={mainWindow.LoginHostIsVisibleForDiag} AppliedRoot={rootWindows.AppliedRoot} desktop.MainWindow={desktop.MainWindow?.GetType().Name ?? "null"}");
            }
            else
            {
                StartupDiag.Line("deferred first Apply (autostart; tray pending)");
            }

            // The lock is bootstrapped after the first presentation decision, then its inactivity
            // monitor starts.
            graph.AppLock.Bootstrap();
            // Background inactivity auto-lock timer.
            graph.AppLock.StartActivityMonitor();

            // Marked ready before draining, so items queued during startup are processed now and
            // later ones are handled immediately.
            externalOpen.IsReady = true;
            externalOpen.Drain();

            // Referrals that arrived before login are flushed once login finishes.
            services.PropertyChanged += (_, e) =>
            {
                // Acts only on transitions into the logged-in state. It flushes deferred quick
                // uploads, drains external opens refused while logged out, and polls the clipboard
                // so content copied earlier is examined.
                if (e.PropertyName == nameof(AppServices.IsLoggedIn) && services.IsLoggedIn)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        quickUpload.TryFlush();
                        externalOpen.Drain();
                        _ = appClipboard.PollCurrentAsync();
                    });
                }
            };

            // The startup task is not awaited.
            graph.MainViewModel.StartupAsync();

            // Tray: the Windows shell probe runs in the background, then the tray
            // is shown on the UI thread. An autostart launch that cannot show the
            // tray falls back to presenting its window.
            _ = Task.Run(() =>
            {
                // Non-Windows platforms skip the probe and treat the shell as available.
                var shellOk = true;
                if (OperatingSystem.IsWindows())
                {
                    StartupDiag.Line("tray: background shell probe start");
                    // The probe is bounded to 1500 ms and runs on a pool thread so it cannot stall
                    // the UI.
                    shellOk = Win32TrayShellProbe.TryProbe(TimeSpan.FromMilliseconds(1500));
                    StartupDiag.Line($"tray: background shell probe done ok={shellOk}");
                }
                // The tray work runs back on the UI thread at Background priority, after
                // higher-priority startup work.
                Dispatcher.UIThread.Post(() =>
                {
                    tray.ApplyShellProbeResult(shellOk);
                    var trayTryShow = false;
                    if (shellOk)
                    {
                        StartupDiag.Line("before tray.TryShow (deferred, shell ok)");
                        // An exception from TryShow is logged and treated the same as the tray
                        // being unavailable.
                        try
                        {
                            trayTryShow = tray.TryShow();
                        }
                        catch (Exception ex)
                        {
                            StartupDiag.Line($"tray.TryShow threw {ex.GetType().Name}: {ex.Message}");
                            trayTryShow = false;
                        }
                        StartupDiag.Line($"after tray.TryShow available={trayTryShow}");
                    }
                    else
                    {
                        StartupDiag.Line("tray skipped (shell probe failed) — close will minimize");
                    }

                    // If the window was already presented, nothing more is needed. On a deferred
                    // start with the tray up, the app stays hidden; with no tray, the window is
                    // presented so the app is never left with neither a window nor a tray.
                    if (!showMainWindow && !trayTryShow)
                    {
                        // `rootWindows` was assigned before this background task started, so it is
                        // non-null here.
                        rootWindows!.Apply();
                        StartupDiag.Line(
                            $"autostart fallback Apply after tray miss; main.IsVisible={mainWindow.IsVisible} AppliedRoot={rootWindows.AppliedRoot}");
                    }
                    else if (!showMainWindow)
                    {
                        StartupDiag.Line("autostart kept hidden (tray up)");
                    }
                }, DispatcherPriority.Background);
            });

            // The startup update check is fire-and-forget.
            _ = AppBootstrap.CreateStartupUpdateCoordinator(services, mainWindow).RunAsync();

            desktop.ShutdownRequested += (_, e) =>
            {
                // Second pass (after we already deferred for the flush) — let
                // the shutdown proceed so the app quits.
                if (_terminationFlushStarted)
                    return;

                // A null transfer host counts as "no transfer flush needed" through the `== true`
                // comparison below.
                var transfers = services.TransfersIfCreated;
                var needsTransferFlush = transfers?.HasPendingTerminationFlush == true;
                var needsPlaybackFlush = PlaybackProgressFlush.HasPendingSession;
                if (!needsTransferFlush && !needsPlaybackFlush)
                    return; // Normal quit path (after flush, or nothing pending).

                // The flag is set before cancelling and is never reset, so every later shutdown
                // request goes straight through.
                _terminationFlushStarted = true;
                e.Cancel = true; // Give time to finish pausing + final flushes.
                // The transfer host is passed only when it has pending work, and the task is
                // discarded; FlushThenShutdownAsync ends with Shutdown itself.
                _ = FlushThenShutdownAsync(desktop, needsTransferFlush ? transfers : null, needsPlaybackFlush);
            };

            desktop.Exit += (_, _) =>
            {
                // Unsubscribed before disposal so an IsLoggedIn change cannot reach a disposed
                // ball.
                services.PropertyChanged -= floatingUploadBallAvailability;
                floatingUploadBall.Dispose();

                menuVisibility?.Dispose();
                menuLockVisibility?.Dispose();
                clipboardPoller.Dispose();
                shareReceiveWindows.Dispose();
                // All registrations for the picker are removed before it is disposed, so a late
                // message cannot reach it.
                services.Messenger.UnregisterAll(floatingUploadTargetPicker);
                floatingUploadTargetPicker.Dispose();
                rootWindows.Dispose();
                lockConcealer.Dispose();
                appMenuVm.Dispose();
                closeCoordinator.Dispose();
                tray.Dispose();
                backgroundLaunchAtLogin.Dispose();
            };
        }

        // Runs for every lifetime, wired or not.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Pauses and flushes active transfers and pending playback progress, then
    /// shuts the application down. Failures and a slow playback flush never keep
    /// the app open.
    /// </summary>
    static async Task FlushThenShutdownAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        TransferHost? transfers,
        bool needsPlaybackFlush)
    {
        // A null host means no transfer work is pending, and this step is skipped.
        if (transfers != null)
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured UI context, so the playback flush
                // and Shutdown continue there.
                await transfers.PrepareForTerminationAsync().ConfigureAwait(true);
            }
            catch (Exception)
            {
                // Best-effort only: a stall must never trap the app open forever.
            }
        }

        if (needsPlaybackFlush)
        {
            // Task.WhenAny completes when either the flush or the 2-second delay finishes, and
            // does not rethrow a faulted flush. A flush slower than 2 seconds is left running
            // unawaited.
            try
            {
                // Watchdog: a slow flush must not block app shutdown.
                await Task.WhenAny(
                    PlaybackProgressFlush.FlushAllAsync(),
                    Task.Delay(TimeSpan.FromSeconds(2))).ConfigureAwait(true);
            }
            catch (Exception)
            {
            }
        }

        // Reached on every path, whether the flushes succeeded, failed or timed out.
        desktop.Shutdown();
    }
}
