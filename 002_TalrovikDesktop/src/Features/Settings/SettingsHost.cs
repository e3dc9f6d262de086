/*
 * Settings pages get all of their platform capabilities through one host object. Each capability
 * property defaults to a shared do-nothing implementation, so a host built with an object
 * initializer replaces only the services it sets. The do-nothing implementation answers every
 * query with a fixed value and ignores every command, which lets pages run without real system
 * integration.
 */
using Avalonia.Controls;
using Talrovik.Desktop.Features.Update;

namespace Talrovik.Desktop.Features.Settings;

public sealed record SystemNotificationSettings(
    SystemNotificationAuthorization Authorization,
    bool AlertEnabled,
    bool SoundEnabled);

public sealed record CacheSizes(long Video, long Web, long Tmp);

/// <summary>所有设置页交互能力的唯一宿主抽象。</summary>
public sealed class SettingsHost
{
    /// <summary>
    /// All of its capability properties hold their defaults and the shutdown callback is null.
    /// </summary>
    public static SettingsHost Default { get; } = new();

    /// <summary>
    /// Each of these properties points at the same single null instance until an initializer
    /// overrides it.
    /// </summary>
    public ILaunchAtLoginService LaunchAtLogin { get; init; } = NullSettingsHost.Instance;
    public ITransferLimits TransferLimits { get; init; } = NullSettingsHost.Instance;
    public ITorrentFileAssociation TorrentAssociation { get; init; } = NullSettingsHost.Instance;
    public IDownloadLinkAssociation DownloadLinkAssociation { get; init; } = NullSettingsHost.Instance;
    public ISystemNotificationAuthority Notifications { get; init; } = NullSettingsHost.Instance;
    public ICacheMaintenance Cache { get; init; } = NullSettingsHost.Instance;
    public IVideoCacheSettings VideoCache { get; init; } = NullSettingsHost.Instance;
    public IDownloadDirectoryService DownloadDirectory { get; init; } = NullSettingsHost.Instance;
    public IWebPagePresenter WebPages { get; init; } = NullSettingsHost.Instance;
    public IVersionAboutLink VersionAbout { get; init; } = NullSettingsHost.Instance;
    public IDeveloperEnvironment DeveloperEnvironment { get; init; } = NullSettingsHost.Instance;
    /// <summary>
    /// This has no default, unlike the services, so callers must check it for null before invoking
    /// it.
    /// </summary>
    public Action<bool, bool>? OnShutdownAfterTransferChanged { get; init; }

    /// <summary>版本更新弹窗工厂；默认保证测试/示例不会弹窗。</summary>
    public IUpdateCheckDialogFactory UpdateCheckDialog { get; init; } = NullSettingsHost.Instance;
    /// <summary>
    /// Version info falls back to a separate unknown-version object rather than the null host.
    /// </summary>
    public IAppVersionInfo VersionInfo { get; init; } = UnknownAppVersionInfo.Instance;
}

/// <summary>
/// One object implements every interface, so a single instance can fill all of the host's slots.
/// </summary>
internal sealed class NullSettingsHost :
    ILaunchAtLoginService, ITransferLimits, ITorrentFileAssociation, IDownloadLinkAssociation,
    ISystemNotificationAuthority,
    ICacheMaintenance, IVideoCacheSettings,
    IDownloadDirectoryService, IWebPagePresenter, IVersionAboutLink, IDeveloperEnvironment,
    IUpdateCheckDialogFactory
{
    /// <summary>
    /// Shared across every default slot, which works because the object holds no state and never
    /// changes.
    /// </summary>
    internal static readonly NullSettingsHost Instance = new();
    public bool IsEnabled => false;
    public void Register() { }
    public void Unregister() { }
    public void SetDownloadIntegrityCheckEnabled(bool value) { }
    public void SetMaxConcurrentDownloads(int value) { }
    public void SetMaxConcurrentUploads(int value) { }
    public void SetDownloadSpeedLimit(long bytesPerSecond) { }
    public void SetUploadSpeedLimit(long bytesPerSecond) { }
    /// <summary>
    /// The explicit implementation keeps torrent registration apart from the public Register, which
    /// serves any other interface that declares the same method.
    /// </summary>
    void ITorrentFileAssociation.Register() { }
    public void Relinquish() { }
    public void RegisterDownloadLinks() { }
    public void RelinquishDownloadLinks() { }
    /// <summary>
    /// It reports notifications as authorized with alert and sound on, so pages show the enabled
    /// state and do not prompt.
    /// </summary>
    public Task<SystemNotificationSettings> GetSettingsAsync(CancellationToken ct = default)
        => Task.FromResult(new SystemNotificationSettings(SystemNotificationAuthorization.Authorized, true, true));
    public Task<bool> RequestAuthorizationAsync(CancellationToken ct = default)
        => Task.FromResult(true);
    public void OpenSystemNotificationSettings()
    {
    }
    /// <summary>
    /// All three sizes are zero, and the clear methods below finish at once without touching
    /// anything.
    /// </summary>
    public Task<CacheSizes> ComputeSizesAsync(CancellationToken ct = default)
        => Task.FromResult(new CacheSizes(0, 0, 0));
    public Task ClearVideoCacheAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task ClearWebCacheAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task ClearTemporaryFilesAsync(CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// The video cache explicitly gets the default directory for both the shown and the effective
    /// path, instead of the shared public DisplayPath.
    /// </summary>
    string IVideoCacheSettings.DisplayPath => VideoCachePreferences.DefaultDirectory;
    string IVideoCacheSettings.EffectivePath => VideoCachePreferences.DefaultDirectory;
    bool IVideoCacheSettings.IsCustom => false;
    bool IVideoCacheSettings.IsUnavailable => false;
    int IVideoCacheSettings.LimitGB => 0;
    public Task<bool> ChooseDirectoryAsync(CancellationToken ct = default)
        => Task.FromResult(false);
    public void ResetDirectory() { }
    public void SetLimitGB(int value) { }
    public string DisplayPath => "";
    public bool IsCustom => false;
    /// <summary>
    /// Returning false tells the caller that nothing was chosen, so there is no path to apply.
    /// </summary>
    public Task<bool> ChooseAsync(CancellationToken ct = default)
        => Task.FromResult(false);
    public void ResetToDefault() { }
    public void Present(string title, Uri url)
    {
    }
    /// <summary>
    /// The expression body throws as soon as the method is called, before any Task exists, so
    /// callers must catch around the call itself and not only around an await.
    /// </summary>
    public Task<Uri> ResolveAsync(CancellationToken ct = default)
        => throw new NotSupportedException(Talrovik.Desktop.Localization.L10n.Instance["Settings_About_Unavailable"]);
    public bool IsGrayEnvironment => false;
    public void SetGrayEnvironment(bool enabled) { }
    /// <summary>
    /// This flag alone reports true, while the other environment and log flags report false.
    /// </summary>
    public bool IsEc115Enabled => true;
    public void SetEc115Enabled(bool enabled) { }
    public bool IsIntranetEnvironment => false;
    public void SetIntranetEnvironment(bool enabled) { }
    public bool IsTransferFailureLogEnabled => false;
    public void SetTransferFailureLogEnabled(bool enabled) { }
    public bool IsPlayerDiagLogEnabled => false;
    public void SetPlayerDiagLogEnabled(bool enabled) { }
    public bool IsAudioDebugLogEnabled => false;
    public void SetAudioDebugLogEnabled(bool enabled) { }
    public void RevealTransferFailureLogs() { }
    public void RevealPlayerDiagLog() { }
    public void RevealAudioDebugLog() { }
    /// <summary>
    /// A null result tells callers that no update window exists, so no dialog is shown.
    /// </summary>
    public Window? CreateUpdateCheckWindow() => null;
}
