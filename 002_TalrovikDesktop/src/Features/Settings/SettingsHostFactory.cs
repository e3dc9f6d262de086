/*
 * Builds the settings window's host object from the application services, wrapping each service in
 * an adapter or delegate the window calls into. Folder pickers and web-page windows are tied to
 * the owner passed to Create, or to the desktop main window when no owner is given. Platform
 * toggles that the services leave null fall back to the host's default values. File-system reveals
 * run on the thread pool, so the UI thread does not wait on them.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Zalbelor.Net.Support;
using Talrovik.Desktop.Features.Player;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Features.Update;

namespace Talrovik.Desktop.Features.Settings;

/// <summary>
/// Builds SettingsHost from the app composition root.
/// Every snapshot/delegate is wired so SettingsWindow can show live state
/// and call the real services (transfer config, download directory, log export).
/// </summary>
public static class SettingsHostFactory
{
    public const string VideoCacheDirectoryName = "streamcache";

    /// <summary>
    /// Wire Settings to the app composition root.
    /// </summary>
    public static SettingsHost Create(AppServices services, Window? owner = null)
    {
        // Checked first because almost every host member below dereferences services.
        ArgumentNullException.ThrowIfNull(services);

        // Read once, so the cache, failure-log and reveal paths all resolve against the same local
        // data root.
        string localData = AppPaths.LocalDataDir;

        // Both folder services get a picker delegate that captures owner, so their dialogs open
        // over the settings owner rather than an arbitrary window.
        var downloadDirectory = new DownloadDirectoryService(
            services.DownloadDirectory,
            start => PickFolderAsync(owner, start));

        var videoCache = new VideoCacheSettingsService(
            services.Settings,
            start => PickFolderAsync(owner, start));

        // The shutdown callback does nothing when ShutdownScheduler is null. The failure-log
        // reveal is awaitable, while the player-log delegates call RevealPlayerDiagLog, which
        // starts its own task and returns at once.
        return new SettingsHost
        {
            // Platform/app-owned toggles fall back to SettingsHost.Default values.
            LaunchAtLogin = services.LaunchAtLogin ?? SettingsHost.Default.LaunchAtLogin,
            TorrentAssociation = services.TorrentAssociation ?? SettingsHost.Default.TorrentAssociation,
            DownloadLinkAssociation = services.DownloadLinkAssociation ?? SettingsHost.Default.DownloadLinkAssociation,
            Notifications = services.SystemNotifications ?? SettingsHost.Default.Notifications,
            TransferLimits = services.Transfers.Limits,

            Cache = new DirectoryCacheMaintenance(
                AppCacheDirectories.Video(localData),
                AppCacheDirectories.Web(
                    localData,
                    AppCacheDirectories.CurrentWebViewUserDataFolder(),
                    AppCacheDirectories.CurrentWebKitGtkCacheRoots()),
                AppCacheDirectories.Temporary(localData),
                activeCachePaths: () => AppStreamCache.ActiveCachePathsSnapshot(),
                protectedCacheRoots: () => AppStreamCache.CacheDirectoriesSnapshot()),
            VideoCache = videoCache,
            DownloadDirectory = downloadDirectory,
            WebPages = new AppWebWindowPresenter(
                services,
                present: window => Show(window, owner)),
            VersionAbout = new VersionAboutLink(
                services.ApiClient,
                services.VersionInfo.ShortVersion ?? "1.0",
                services.VersionAboutClientType),
            DeveloperEnvironment = new DeveloperEnvironmentAdapter(
                services.Settings,
                services.ApiClient.Options,
                // The folder is made first, as for the player log, so the open has a target while logging is off.
                revealLogs: () => Task.Run(() => new TransferFileRevealer().OpenDirectory(
                    Directory.CreateDirectory(TransferHost.FailureLogDirectory(localData)).FullName)),
                setFailureLoggingEnabled: enabled =>
                    services.ApplyTransferFailureLogging(services.Transfers),
                readLog: RevealPlayerDiagLog,
                openLocation: RevealPlayerDiagLog),
            UpdateCheckDialog = new UpdateCheckDialogFactory(
                checker: () => services.UpdateService,
                settings: services.Settings,
                downloader: services.UpdatePackageDownloader,
                launcher: ProcessUpdatePackageLauncher.Default,
                version: services.VersionInfo),
            VersionInfo = services.VersionInfo,
            OnShutdownAfterTransferChanged = (once, always) =>
                services.ShutdownScheduler?.SetEnabled(once, always),
        };
    }

    /// <summary>
    /// Single place where the web-page presenter's windows are attached to the same owner the
    /// pickers use.
    /// </summary>
    private static void Show(Window window, Window? owner)
    {
        OwnedWindowPresenter.Present(window, owner);
    }

    /// <summary>Reveal the managed player diagnostic log, or its directory when the log is missing.</summary>
    private static void RevealPlayerDiagLog()
    {
        // The task is discarded, so callers never wait, and any exception from the reveal stays on
        // that task instead of reaching the caller.
        _ = Task.Run(() =>
        {
            var revealer = new TransferFileRevealer();
            string diag = StdErrorFileLog.ManagedLogPath;
            // When the log file does not exist, its directory is opened instead, so the user still
            // lands where the log will be written.
            if (revealer.FileExists(diag))
                revealer.RevealFile(diag);
            else
            {
                string dir = StdErrorFileLog.LogDirectory;
                // The directory is opened even if creating it failed.
                try
                {
                    Directory.CreateDirectory(dir);
                }
                catch
                {
                    // best-effort;
                }

                revealer.OpenDirectory(dir);
            }
        });
    }

    private static async Task<string?> PickFolderAsync(Window? owner, string startDirectory)
    {
        // A null owner falls back to the current main window, which may itself be null.
        // ConfigureAwait(true) resumes on the captured context, so a call from the UI thread
        // continues there.
        var picked = await FolderPickerGuard.PickDirectoryAsync(
                owner ?? CurrentMainWindow(),
                startDirectory,
                L10n.Instance["Settings_Transfer_PickerTitle"])
            .ConfigureAwait(true);
        return picked;
    }

    /// <summary>
    /// Returns null when no application is running or the lifetime is not a classic desktop one.
    /// </summary>
    private static Window? CurrentMainWindow()
        => Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
                ? d.MainWindow
                : null;
}
