using System.ComponentModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Settings;

/// <summary>
/// The Settings screen's state and actions: appearance, language, app lock, user profile and
/// saved accounts, caches, notifications, transfers, developer toggles, and about.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>Tapping the Settings logo this many times reveals the hidden environment switcher.</summary>
    public const int EnvSwitchUnlockTaps = 5;

    /// <summary>Lower bound of a speed cap in MB.</summary>
    public const int MinSpeedCapMB = 1;

    /// <summary>Upper bound of a speed cap in MB.</summary>
    public const int MaxSpeedCapMB = 200;

    /// <summary>The shipped upload filter.</summary>
    public const string DefaultUploadFilter = ".DS_Store,Thumbs.db,Desktop.ini";

    /// <summary>The app's display name.</summary>
    public static string AppDisplayName => L10n.Instance["Settings_About_AppName"];

    /// <summary>The app's fixed copyright line.</summary>
    public static string CopyrightText => L10n.Instance["Settings_About_Copyright"];

    /// <summary>The current app version, e.g. "1.0.0 (Build 7)", read from the host's
    /// <c>VersionInfo</c>.</summary>
    public string VersionText
    {
        get
        {
            // A missing short version shows as "1.0.0" rather than failing the format. A missing
            // build number becomes empty, which selects the shorter format below.
            string shortVersion = _host.VersionInfo.ShortVersion ?? "1.0.0";
            string build = _host.VersionInfo.BuildNumber ?? "";
            // Only a non-empty build picks the two-argument format. For example, "1.0.0" with
            // build "7" uses the build format, and "1.0.0" with no build uses the version-only
            // format.
            return build.Length > 0
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, L10n.Instance["Settings_About_VersionBuildFormat"], shortVersion, build)
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, L10n.Instance["Settings_About_VersionFormat"], shortVersion);
        }
    }

    /// <summary>Produces this screen's update-check dialog view-model on demand.</summary>
    public IUpdateCheckDialogFactory UpdateCheckDialogFactory => _host.UpdateCheckDialog;

    /// <summary>Whether the update-check sheet is shown.</summary>
    [ObservableProperty] private bool showUpdateCheck;

    /// <summary>Whether the acknowledgements sheet is shown.</summary>
    [ObservableProperty] private bool showAcknowledgements;

    /// <summary>Whether a release-notes resolve is in flight.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanOpenVersionAbout))]
    private bool loadingVersionAbout;

    /// <summary>The release-notes resolution error, or null.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasVersionAboutError))]
    private string? versionAboutError;

    /// <summary>How many times the Settings logo was tapped.</summary>
    [ObservableProperty] private int logoTaps;

    /// <summary>Surfaces the update-check sheet.</summary>
    [RelayCommand]
    private void OpenUpdateCheck() { ShowUpdateCheck = true; }

    /// <summary>Dismisses the update-check sheet.</summary>
    public void CloseUpdateCheck() { ShowUpdateCheck = false; }

    /// <summary>Surfaces the acknowledgements sheet.</summary>
    [RelayCommand]
    private void OpenAcknowledgements() { ShowAcknowledgements = true; }

    /// <summary>Dismisses the acknowledgements sheet.</summary>
    public void CloseAcknowledgements() { ShowAcknowledgements = false; }

    /// <summary>
    /// Whether the release-notes row can open — false while a resolve is already in flight.
    /// </summary>
    public bool CanOpenVersionAbout => !LoadingVersionAbout;

    /// <summary>Whether there is a resolution error to show.</summary>
    public bool HasVersionAboutError => VersionAboutError != null;

    /// <summary>Clears the current resolution error.</summary>
    public void DismissVersionAboutError() { VersionAboutError = null; }

    /// <summary>
    /// Resolves the release-notes url and presents it as an in-app web page; a failure's message
    /// becomes <see cref="VersionAboutError"/>, and loading is always reset afterwards.
    /// </summary>
    [RelayCommand]
    private async Task OpenVersionAboutAsync(CancellationToken ct)
    {
        // Re-entry guard. A second invocation while a resolve is in flight returns at once,
        // matching CanOpenVersionAbout.
        if (LoadingVersionAbout) return;
        LoadingVersionAbout = true;
        try
        {
            // The resolved url is presented through the dispatcher, so the web page opens on the
            // UI side even if the await resumes elsewhere.
            var url = await _host.VersionAbout.ResolveAsync(ct).ConfigureAwait(true);
            _dispatch(() => _host.WebPages.Present(L10n.Instance["Settings_About_ReleaseNotes"], url));
        }
        catch (Exception ex)
        {
            // An ApiException's localized message is preferred. Any other exception, cancellation
            // included, lands here too and shows its plain Message.
            var message = (ex as Zalbelor.Net.Networking.ApiException)?.LocalizedMessage ?? ex.Message;
            _dispatch(() => VersionAboutError = message);
        }
        finally
        {
            // Cleared in finally so the row re-enables after success and failure alike.
            _dispatch(() => LoadingVersionAbout = false);
        }
    }

    /// <summary>The About section's fixed external links — terms, privacy and help.</summary>
    public static IReadOnlyList<AboutLink> AboutLinks => new[]
    {
        new AboutLink(L10n.Instance["Settings_About_Terms"], new Uri("https://www.cloudsvc.example/agreement.html")),
        new AboutLink(L10n.Instance["Settings_About_Privacy"], new Uri("https://www.cloudsvc.example/privacy.html")),
        new AboutLink(L10n.Instance["Settings_About_Help"], new Uri("https://www.cloudsvc.example/help")),
    };

    /// <summary>Opens one About external link as an in-app web page.</summary>
    [RelayCommand]
    private void OpenAboutLink(AboutLink link)
    {
        // A null link throws before anything is presented.
        ArgumentNullException.ThrowIfNull(link);
        _host.WebPages.Present(link.Title, link.Url);
    }

    /// <summary>Tapping the Settings logo <see cref="EnvSwitchUnlockTaps"/> times reveals the hidden
    /// environment switcher (<see cref="ShowEnvSwitch"/>).</summary>
    [RelayCommand]
    public void TapLogo()
    {
        // The count keeps rising past the threshold and nothing here resets it. The fifth tap
        // reveals the switcher, and later taps leave it shown.
        LogoTaps += 1;
        if (LogoTaps >= EnvSwitchUnlockTaps)
            ShowEnvSwitch = true;
    }

    /// <summary>The persisted Gray/Release toggle.</summary>
    public bool IsGrayEnvironment
    {
        // Read through to the host on every get, so the value always reflects the persisted state.
        get { return _host.DeveloperEnvironment.IsGrayEnvironment; }
        set
        {
            // There is no equality check, so every assignment writes through and raises both the
            // toggle and its state text.
            _host.DeveloperEnvironment.SetGrayEnvironment(value);
            OnPropertyChanged(nameof(IsGrayEnvironment));
            OnPropertyChanged(nameof(GrayEnvironmentStateText));
        }
    }

    /// <summary>
    /// Derived from the toggle. It is re-raised only by the IsGrayEnvironment setter above.
    /// </summary>
    public string GrayEnvironmentStateText =>
        L10n.Instance[IsGrayEnvironment ? "Settings_About_GrayOn" : "Settings_About_GrayOff"];

    /// <summary>The persisted Ec115 toggle.</summary>
    public bool IsEc115Enabled
    {
        get { return _host.DeveloperEnvironment.IsEc115Enabled; }
        set
        {
            // Persist first, then notify. The state text below reads the value back from the host.
            _host.DeveloperEnvironment.SetEc115Enabled(value);
            OnPropertyChanged(nameof(IsEc115Enabled));
            OnPropertyChanged(nameof(Ec115StateText));
        }
    }

    public string Ec115StateText =>
        L10n.Instance[IsEc115Enabled ? "Settings_About_On" : "Settings_About_Off"];

    /// <summary>The persisted 内网环境 toggle.</summary>
    public bool IsIntranetEnvironment
    {
        get { return _host.DeveloperEnvironment.IsIntranetEnvironment; }
        set
        {
            // Same write-then-notify order as the other developer toggles.
            _host.DeveloperEnvironment.SetIntranetEnvironment(value);
            OnPropertyChanged(nameof(IsIntranetEnvironment));
            OnPropertyChanged(nameof(IntranetStateText));
        }
    }

    public string IntranetStateText =>
        L10n.Instance[IsIntranetEnvironment ? "Settings_About_IntranetOn" : "Settings_About_IntranetOff"];

    /// <summary>The persisted 本地传输失败记录 toggle.</summary>
    public bool IsTransferFailureLogEnabled
    {
        get { return _host.DeveloperEnvironment.IsTransferFailureLogEnabled; }
        set
        {
            // Same write-then-notify order as the other developer toggles.
            _host.DeveloperEnvironment.SetTransferFailureLogEnabled(value);
            OnPropertyChanged(nameof(IsTransferFailureLogEnabled));
            OnPropertyChanged(nameof(TransferFailureLogStateText));
        }
    }

    public string TransferFailureLogStateText =>
        L10n.Instance[IsTransferFailureLogEnabled ? "Settings_About_On" : "Settings_About_Off"];

    /// <summary>The "打开日志文件夹" row's action — reveals the log folder.</summary>
    [RelayCommand]
    private void RevealTransferFailureLogs() { _host.DeveloperEnvironment.RevealTransferFailureLogs(); }

    /// <summary>The persisted 视频播放器诊断日志 toggle.</summary>
    public bool IsPlayerDiagLogEnabled
    {
        get { return _host.DeveloperEnvironment.IsPlayerDiagLogEnabled; }
        set
        {
            // Same write-then-notify order as the other developer toggles.
            _host.DeveloperEnvironment.SetPlayerDiagLogEnabled(value);
            OnPropertyChanged(nameof(IsPlayerDiagLogEnabled));
            OnPropertyChanged(nameof(PlayerDiagLogStateText));
        }
    }

    public string PlayerDiagLogStateText =>
        L10n.Instance[IsPlayerDiagLogEnabled ? "Settings_About_On" : "Settings_About_Off"];

    /// <summary>The "打开日志文件" row's action.</summary>
    [RelayCommand]
    private void RevealPlayerDiagLog() { _host.DeveloperEnvironment.RevealPlayerDiagLog(); }

    /// <summary>The persisted 视频播放器原生声音调试 toggle.</summary>
    public bool IsAudioDebugLogEnabled
    {
        get { return _host.DeveloperEnvironment.IsAudioDebugLogEnabled; }
        set
        {
            // Same write-then-notify order as the other developer toggles.
            _host.DeveloperEnvironment.SetAudioDebugLogEnabled(value);
            OnPropertyChanged(nameof(IsAudioDebugLogEnabled));
            OnPropertyChanged(nameof(AudioDebugLogStateText));
        }
    }

    public string AudioDebugLogStateText =>
        L10n.Instance[IsAudioDebugLogEnabled ? "Settings_About_On" : "Settings_About_Off"];

    /// <summary>The "打开调试文件" row's action.</summary>
    [RelayCommand]
    private void RevealAudioDebugLog() { _host.DeveloperEnvironment.RevealAudioDebugLog(); }

    // ---- Multi-account switching (sliding panel) ----

    /// <summary>Whether Settings shows its environment switcher (hidden by default) — flipped to
    /// <c>true</c> by <see cref="TapLogo"/>.</summary>
    [ObservableProperty] private bool showEnvSwitch;

    /// <summary>Whether the 切换账号 sliding panel is open.</summary>
    [ObservableProperty] private bool showSwitchAccount;

    /// <summary>The row awaiting removal confirmation.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRemoveAccountConfirmationVisible))]
    private SwitchAccountRow? pendingRemoval;

    /// <summary>Whether the remove-confirmation sheet shows over the panel.</summary>
    public bool IsRemoveAccountConfirmationVisible => PendingRemoval != null;

    /// <summary>The saved-account rows for the panel with the current account first. Names
    /// degrade: the live name for the current account, else the saved name, else
    /// <c>115账号_{uid}</c>. The avatar is the live profile's, else the stored <c>AvatarUrl</c>.</summary>
    public IReadOnlyList<SwitchAccountRow> SwitchAccountRows
    {
        get
        {
            // Without a session, currentId is null, so no row is marked current and none sorts
            // first.
            var currentId = _services.SessionStore.Session?.UserId;
            var live = _services.CurrentUser;
            var accountLabel = L.T("115账号");
            return _services.SavedAccounts
                .OrderByDescending(a => a.UserId == currentId) // false < true → current first
                .Select(a =>
                {
                    var isCurrent = a.UserId == currentId;
                    // The live profile decorates a row only when its id matches that row's id. A
                    // CurrentUser belonging to another id is never shown against this account.
                    var cached = isCurrent && live?.UserId == a.UserId ? live : null;
                    // An empty live name falls through to the saved name, and an empty saved name
                    // falls through to the label plus uid.
                    var name = cached?.Name is { Length: > 0 } liveName
                        ? liveName
                        : a.Name.Length > 0 ? a.Name : $"{accountLabel}_{a.UserId}";
                    // The stored avatar is a string. A relative or malformed value parses to no
                    // avatar instead of throwing.
                    var avatar = cached?.AvatarUrl
                                 ?? (Uri.TryCreate(a.AvatarUrl, UriKind.Absolute, out var stored) ? stored : null);
                    // The current row says it is logged in. Every other row shows its last-active
                    // time converted to local time, to the minute.
                    var detail = isCurrent
                        ? L.T("当前登录")
                        : L.T("上次登录：") + LocalizedDate.DateTimeToMinute(a.LastActiveAt.LocalDateTime);
                    // The subtitle always carries the label and uid, followed by the detail. For
                    // uid 42 it reads "{label}_42 · {detail}".
                    return new SwitchAccountRow(a.UserId, name, avatar, cached?.VipDisplayName ?? a.VipName,
                        isCurrent, $"{accountLabel}_{a.UserId} · {detail}");
                })
                .ToList();
        }
    }

    /// <summary>Whether the 添加账号 row is enabled (under the 5-account limit).</summary>
    public bool CanAddAccount => _services.SavedAccounts.Count < 5;

    /// <summary>The 添加账号 row's subtitle — the limit message when full.</summary>
    public string AddAccountSubtitle =>
        CanAddAccount ? L.T("登录另一个115账号") : L.T("已达上限，请先移除不常用的账号");

    /// <summary>Opens the 切换账号 sliding panel, first remembering the current account so the
    /// panel lists it fresh.</summary>
    [RelayCommand]
    private void OpenSwitchAccount()
    {
        // The current account is remembered before the panel opens. That way the rows built for
        // the panel include it.
        _services.RememberCurrentAccount();
        ShowSwitchAccount = true;
    }

    /// <summary>Closes the panel, cancelling a pending removal confirmation.</summary>
    [RelayCommand]
    private void CloseSwitchAccount()
    {
        PendingRemoval = null;
        ShowSwitchAccount = false;
    }

    /// <summary>A tapped row: close the panel first, then switch.</summary>
    [RelayCommand]
    private void SwitchToAccount(long userId)
    {
        // Closing first also clears any pending removal, so no confirmation sheet is left behind.
        // The switch task is not awaited, so this command returns as soon as the switch starts.
        CloseSwitchAccount();
        _ = _services.SwitchAccountAsync(userId);
    }

    /// <summary>The 添加账号 row: under-limit only — close the panel and begin an add-account
    /// login.</summary>
    [RelayCommand]
    private void AddAccount()
    {
        // The guard keeps the command from adding past the limit even if the row's disabled state
        // is bypassed.
        if (!CanAddAccount) return;
        CloseSwitchAccount();
        _services.BeginAddAccount();
    }

    /// <summary>A row's remove button: open the inline remove confirmation.</summary>
    [RelayCommand]
    private void RequestRemoveAccount(SwitchAccountRow row)
    {
        // Any non-null row shows the confirmation sheet, because visibility is just PendingRemoval
        // != null.
        PendingRemoval = row;
    }

    /// <summary>The confirmation's 删除 button: removes the pending saved account and dismisses
    /// the confirmation.</summary>
    [RelayCommand]
    private void ConfirmRemoveAccount()
    {
        // The row is snapshotted so the removal uses the row that was confirmed. It is cleared
        // afterwards either way.
        var pending = PendingRemoval;
        if (pending != null)
            _services.RemoveSavedAccount(pending.UserId);
        // Cleared even when nothing was pending, so the sheet always closes.
        PendingRemoval = null;
    }

    /// <summary>The confirmation's 取消 button. The user stays in the panel.</summary>
    [RelayCommand]
    private void CancelRemoveAccount()
    {
        PendingRemoval = null;
    }

    /// <summary>Re-derives the collection-backed panel bindings after the account inventory
    /// changes.</summary>
    private void NotifySwitchAccountChanged()
    {
        // All three bindings derive from the saved-account list and the current user, so they are
        // raised together.
        OnPropertyChanged(nameof(SwitchAccountRows));
        OnPropertyChanged(nameof(CanAddAccount));
        OnPropertyChanged(nameof(AddAccountSubtitle));
    }

    /// <summary>Whether logging out should also forget the saved login.</summary>
    [ObservableProperty] private bool forgetSavedLogin;

    /// <summary>Whether the forget-saved-login confirmation sheet shows.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsForgetSavedLoginConfirmationVisible))]
    private bool showForgetSavedLoginConfirmation;

    /// <summary>Whether the footer logout row shows its confirmation sheet.</summary>
    public bool IsForgetSavedLoginConfirmationVisible => ShowForgetSavedLoginConfirmation;

    /// <summary>The settings category currently selected.</summary>
    [ObservableProperty] private SettingsCategory selectedCategory;

    private readonly ThemeManager _theme;
    private readonly LocalizationManager _localization;
    private readonly AppLockManager _appLock;
    private readonly AppServices _services;
    private readonly SettingsStore _settings;
    private readonly SettingsHost _host;
    /// <summary>
    /// Marshals UI-bound updates. The default runs the action inline on whichever thread raised the
    /// event.
    /// </summary>
    private readonly Action<Action> _dispatch;

    public SettingsViewModel(
        ThemeManager theme,
        LocalizationManager localization,
        AppLockManager appLock,
        AppServices services,
        SettingsStore settings,
        SettingsHost? host = null,
        Action<Action>? dispatch = null)
    {
        // Only host and dispatch are optional. Every other dependency must be supplied.
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(appLock);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(settings);
        _theme = theme;
        _localization = localization;
        _appLock = appLock;
        _services = services;
        _settings = settings;
        // Without a host, the shared default host is used.
        _host = host ?? SettingsHost.Default;
        _dispatch = dispatch ?? (action => action());
        // These subscriptions keep this view-model referenced by the services, the store and the
        // static AppFontScale event until Dispose runs.
        _services.PropertyChanged += OnServicesPropertyChanged;
        _settings.SettingChanged += OnSettingChanged;
        // A static event holds the subscriber alive for the process lifetime unless it is removed.
        AppFontScale.LevelChanged += OnFontScaleChanged;
    }

    public void Dispose()
    {
        // Must mirror the constructor's three subscriptions exactly, or the instance stays
        // reachable and keeps reacting.
        _services.PropertyChanged -= OnServicesPropertyChanged;
        _settings.SettingChanged -= OnSettingChanged;
        AppFontScale.LevelChanged -= OnFontScaleChanged;
    }

    private void OnSettingChanged(object? sender, string key)
    {
        // The flag suppresses the echo of this view-model's own write. The setter already raises
        // FloatingUploadBallMode itself.
        if (key == "floatingUploadBallMode" && !_settingFloatingUploadBallFromViewModel)
            _dispatch(() => OnPropertyChanged(nameof(FloatingUploadBallMode)));
        // Any key the target helper recognizes refreshes both target bindings, whichever user it
        // belongs to.
        if (FloatingUploadTarget.IsTargetKey(key))
            _dispatch(NotifyFloatingUploadTargetChanged);
        // Writes made by the shutdown setters are skipped here because they notify on their own.
        // Changes from elsewhere re-raise both toggles together.
        if ((key is "shutdownAfterTransferOnce" or "shutdownAfterTransferAlways") && !_settingShutdownTogglesFromViewModel)
        {
            _dispatch(() =>
            {
                OnPropertyChanged(nameof(ShutdownAfterTransferOnce));
                OnPropertyChanged(nameof(ShutdownAfterTransferAlways));
            });
        }
    }

    private void OnServicesPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null PropertyName means "everything changed" under the INotifyPropertyChanged
        // convention, so it refreshes the user, the forget flag and the account panel.
        if (e.PropertyName is null or nameof(AppServices.CurrentUser))
        {
            _dispatch(() =>
            {
                OnPropertyChanged(nameof(CurrentUser));
                OnPropertyChanged(nameof(CanForgetSavedLogin));
                NotifySwitchAccountChanged();
            });
        }
        // Only an explicit SavedAccounts change lands here. A null name already refreshed the
        // panel above.
        if (e.PropertyName == nameof(AppServices.SavedAccounts))
            _dispatch(NotifySwitchAccountChanged);
        // A null name also refreshes the space readout.
        if (e.PropertyName is null or nameof(AppServices.Space))
            _dispatch(() => OnPropertyChanged(nameof(Space)));
    }

    /// <summary>The app appearance.</summary>
    public AppearanceMode Appearance
    {
        get { return _theme.Current; }
        set
        {
            // There is no equality check, so re-selecting the current appearance still applies and
            // notifies.
            _theme.SetAppearance(value);
            OnPropertyChanged(nameof(Appearance));
        }
    }

    /// <summary>The UI language; changing it re-pulls every localized getter.</summary>
    public string Language
    {
        get { return _localization.Current; }
        set
        {
            // The language is applied before the refresh, so every localized getter reads the new
            // language.
            _localization.SetLanguage(value);
            OnPropertyChanged(nameof(Language));
            // Raises every property, so the language row's own change above is raised twice.
            RefreshLocalizedText();
        }
    }

    /// <summary>Raises a change for every property so localized text is re-read.</summary>
    public void RefreshLocalizedText()
    {
        // An empty property name tells bindings that all properties changed.
        OnPropertyChanged(string.Empty);
    }

    public IReadOnlyList<string> Languages => LocalizationManager.Supported;

    public bool AppLockEnabled => _appLock.IsEnabled;

    public void EnableAppLock(string password)
    {
        // The password is set before the flag is persisted. The idle monitor is refreshed only
        // after both are in place.
        _appLock.SetPassword(password);
        _settings.SetBool("appLock", true);
        _appLock.RefreshIdleMonitor();
        OnPropertyChanged(nameof(AppLockEnabled));
    }

    public void DisableAppLock()
    {
        // Mirror of enabling: the password is cleared and the flag written false before the idle
        // monitor is refreshed.
        _appLock.ClearPassword();
        _settings.SetBool("appLock", false);
        _appLock.RefreshIdleMonitor();
        OnPropertyChanged(nameof(AppLockEnabled));
    }

    public AppLockManager AppLockManager => _appLock;

    /// <summary>
    /// A new verifier is built on every read.
    /// </summary>
    public IAppLockIdentityVerifier AppLockIdentityVerifier => new AppServicesIdentityVerifier(_services);

    /// <summary>Records an app lock that was enabled outside this view-model.</summary>
    public void ConfirmAppLockEnabledExternally()
    {
        // The password was set elsewhere, so only the persisted flag and the idle monitor are
        // updated here.
        _settings.SetBool("appLock", true);
        _appLock.RefreshIdleMonitor();
        OnPropertyChanged(nameof(AppLockEnabled));
    }

    /// <summary>The idle auto-lock choice (raw key <c>autoLock</c>, default <c>never</c>).</summary>
    public string AutoLock
    {
        // An unset key reads as "never".
        get { return _settings.GetString("autoLock", "never"); }
        set
        {
            _settings.SetString("autoLock", value);
            // The idle monitor is refreshed after each write, even when the value is unchanged,
            // because there is no equality check.
            _appLock.RefreshIdleMonitor();
            OnPropertyChanged(nameof(AutoLock));
        }
    }

    public UserInfo? CurrentUser => _services.CurrentUser;

    public SpaceInfo? Space => _services.Space;

    public bool CanForgetSavedLogin => _services.HasForgettableSavedLogin;

    /// <summary>Logs out; with <see cref="ForgetSavedLogin"/> set and a forgettable saved login,
    /// shows the confirmation sheet first.</summary>
    [RelayCommand]
    private void Logout()
    {
        // The confirmation appears only when both the checkbox is set and a forgettable login
        // exists. Otherwise this is a plain logout even with the checkbox on.
        if (ForgetSavedLogin && CanForgetSavedLogin)
        {
            ShowForgetSavedLoginConfirmation = true;
            return;
        }
        _services.Logout();
    }

    /// <summary>The confirmation's confirm button — logs out and forgets the saved login.</summary>
    [RelayCommand]
    private void ConfirmForgetSavedLogin()
    {
        // The sheet is hidden before logging out.
        ShowForgetSavedLoginConfirmation = false;
        // true asks the logout to forget the saved login as well.
        _services.Logout(true);
    }

    /// <summary>The confirmation's 取消 button — keep the session.</summary>
    [RelayCommand]
    private void CancelForgetSavedLogin()
    {
        ShowForgetSavedLoginConfirmation = false;
    }

    // ---- Settings screen lifecycle ----

    /// <summary>A <see cref="LaunchAtLogin"/> change's in-flight asynchronous platform
    /// registration, set only when the host's service is an <see cref="IAsyncLaunchAtLoginService"/>.</summary>
    internal Task? LastLaunchAtLoginTask { get; private set; }

    /// <summary>Monotonic generation of the asynchronous launch-at-login reconciliation.</summary>
    private int _launchAtLoginGeneration;

    public void OnAppear()
    {
        // Each appearance first pushes the stored transfer preferences to the live transfer
        // limits.
        TransferLimitPreferences.Apply(_settings, _host.TransferLimits);
        if (_host.LaunchAtLogin is IAsyncLaunchAtLoginService asyncService)
        {
            // Bumping the generation makes any earlier sync or apply still in flight stale, so its
            // late result is dropped.
            int generation = Interlocked.Increment(ref _launchAtLoginGeneration);
            LastLaunchAtLoginTask = SyncLaunchAtLoginAsync(asyncService, generation);
            return;
        }
        // Adopting the OS state through the setter stores it. When it differs from the stored
        // flag, the platform is registered or unregistered to that same state.
        LaunchAtLogin = _host.LaunchAtLogin.IsEnabled;
    }

    /// <summary>开机启动 (launchAtLogin) — registers/unregisters with the platform on change.</summary>
    public bool LaunchAtLogin
    {
        get { return _settings.GetBool("launchAtLogin", false); }
        set
        {
            // An unchanged value returns early, so no redundant platform registration happens.
            if (value == LaunchAtLogin) { return; }
            // The flag is stored and announced before the platform call. A failing call is
            // reconciled afterwards.
            _settings.SetBool("launchAtLogin", value);
            OnPropertyChanged(nameof(LaunchAtLogin));
            ApplyLaunchAtLogin(value);
        }
    }

    private void ApplyLaunchAtLogin(bool on)
    {
        if (_host.LaunchAtLogin is IAsyncLaunchAtLoginService asyncService)
        {
            // Each apply takes a fresh generation. Only the newest request may later overwrite the
            // toggle.
            int generation = Interlocked.Increment(ref _launchAtLoginGeneration);
            LastLaunchAtLoginTask = ApplyLaunchAtLoginAsync(asyncService, on, generation);
            return;
        }
        try
        {
            if (on) { _host.LaunchAtLogin.Register(); }
            else { _host.LaunchAtLogin.Unregister(); }
        }
        catch (Exception)
        {
            // Revert the toggle to whatever the OS actually reports.
            LaunchAtLogin = _host.LaunchAtLogin.IsEnabled;
        }
    }

    /// <summary>
    /// The OS state is read on a background continuation. Any failure is swallowed and the stored
    /// flag stays as is.
    /// </summary>
    private async Task SyncLaunchAtLoginAsync(IAsyncLaunchAtLoginService service, int generation)
    {
        try
        {
            bool actual = await service.GetIsEnabledAsync().ConfigureAwait(false);
            // The generation is checked on the dispatched side. For example, if the user toggles
            // (generation 2) while the sync for generation 1 is pending, the generation-1 result
            // is ignored.
            _dispatch(() => { if (generation == Volatile.Read(ref _launchAtLoginGeneration)) LaunchAtLogin = actual; });
        }
        catch (Exception) { }
    }

    private async Task ApplyLaunchAtLoginAsync(IAsyncLaunchAtLoginService service, bool on, int generation)
    {
        try
        {
            // On success the toggle already matches the request, so nothing more is done.
            await service.ApplyAsync(on).ConfigureAwait(false);
        }
        catch (Exception)
        {
            try
            {
                // After a failed apply the actual OS state is re-read. A second failure leaves the
                // toggle showing the requested value.
                bool actual = await service.GetIsEnabledAsync().ConfigureAwait(false);
                _dispatch(() => { if (generation == Volatile.Read(ref _launchAtLoginGeneration)) LaunchAtLogin = actual; });
            }
            catch (Exception) { }
        }
    }

    /// <summary>自动检查更新 (autoCheckUpdate) — raw key <c>autoCheckUpdate</c>, default true.</summary>
    public bool AutoCheckUpdate
    {
        get { return _settings.GetBool("autoCheckUpdate", true); }
        set
        {
            if (value == AutoCheckUpdate) { return; }
            _settings.SetBool("autoCheckUpdate", value);
            OnPropertyChanged(nameof(AutoCheckUpdate));
        }
    }

    /// <summary>The app-wide font scale level (<see cref="AppFontScale.Level"/>), clamped on set.</summary>
    public int FontScaleLevel
    {
        get { return AppFontScale.Level; }
        set
        {
            // The value is clamped before the comparison, so an out-of-range value that clamps to
            // the current level changes nothing.
            int clamped = FontScale.Clamp(value);
            if (clamped == AppFontScale.Level) { return; }
            AppFontScale.SetLevel(clamped);
            OnPropertyChanged(nameof(FontScaleLevel));
        }
    }

    /// <summary>Whether the system's own text-size setting is boosting the app.</summary>
    public bool IsSystemTextScaleActive => AppFontScale.SystemTextScale > 1.0;

    /// <summary>The note under the font-scale slider naming the system text scale percentage.</summary>
    public string SystemTextScaleNote =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture,
            L10n.Instance["已叠加系统文本大小 {0}%"],
            Math.Round(AppFontScale.SystemTextScale * 100));

    /// <summary>
    /// The static event may fire off the UI thread, so the notifications are dispatched.
    /// </summary>
    private void OnFontScaleChanged(object? sender, EventArgs e)
    {
        _dispatch(() =>
        {
            OnPropertyChanged(nameof(SystemTextScaleNote));
            OnPropertyChanged(nameof(IsSystemTextScaleActive));
        });
    }

    /// <summary>关闭行为 (closeAction) — <c>"tray"</c> vs <c>"exit"</c>. Raw key <c>closeAction</c>.</summary>
    public string CloseAction
    {
        get { return _settings.GetString("closeAction", "tray"); }
        set
        {
            // Null throws before the comparison, so it is never stored.
            ArgumentNullException.ThrowIfNull(value);
            if (value == CloseAction) { return; }
            _settings.SetString("closeAction", value);
            OnPropertyChanged(nameof(CloseAction));
        }
    }

    /// <summary>
    /// 磁链识别 (autoDetectMagnet) — raw key <c>autoDetectMagnet</c>; default true.
    /// </summary>
    public bool AutoDetectMagnet
    {
        get { return _settings.GetBool("autoDetectMagnet", true); }
        set
        {
            if (value == AutoDetectMagnet) { return; }
            _settings.SetBool("autoDetectMagnet", value);
            OnPropertyChanged(nameof(AutoDetectMagnet));
        }
    }

    /// <summary>
    /// 分享识别 (autoDetectShareLink) — raw key <c>autoDetectShareLink</c>; default true.
    /// </summary>
    public bool AutoDetectShareLink
    {
        get { return _settings.GetBool("autoDetectShareLink", true); }
        set
        {
            if (value == AutoDetectShareLink) { return; }
            _settings.SetBool("autoDetectShareLink", value);
            OnPropertyChanged(nameof(AutoDetectShareLink));
        }
    }

    /// <summary>
    /// 文件关联 (associateTorrentFiles) — registers or relinquishes the <c>.torrent</c> file type on
    /// change. Raw key <c>associateTorrentFiles</c>; default false.
    /// </summary>
    public bool AssociateTorrentFiles
    {
        get { return _settings.GetBool("associateTorrentFiles", false); }
        set
        {
            if (value == AssociateTorrentFiles) { return; }
            _settings.SetBool("associateTorrentFiles", value);
            OnPropertyChanged(nameof(AssociateTorrentFiles));
            if (value) { _host.TorrentAssociation.Register(); }
            else { _host.TorrentAssociation.Relinquish(); }
        }
    }

    /// <summary>
    /// 文件关联 (associateDownloadLinks) — registers or relinquishes the download-link URL schemes
    /// on change. Raw key <c>associateDownloadLinks</c>; default true.
    /// </summary>
    public bool AssociateDownloadLinks
    {
        get { return _settings.GetBool("associateDownloadLinks", true); }
        set
        {
            if (value == AssociateDownloadLinks) { return; }
            _settings.SetBool("associateDownloadLinks", value);
            OnPropertyChanged(nameof(AssociateDownloadLinks));
            if (value) { _host.DownloadLinkAssociation.RegisterDownloadLinks(); }
            else { _host.DownloadLinkAssociation.RelinquishDownloadLinks(); }
        }
    }

    /// <summary>显示列表复选框 (showListCheckboxes) — whether the lists show selection checkboxes.
    /// Default <c>false</c>.</summary>
    public bool ShowListCheckboxes
    {
        get { return _settings.GetBool("showListCheckboxes", false); }
        set
        {
            if (value == ShowListCheckboxes) { return; }
            _settings.SetBool("showListCheckboxes", value);
            OnPropertyChanged(nameof(ShowListCheckboxes));
        }
    }

    /// <summary>点击文件夹名 (folderNameClickAction) — <c>open</c> (default) vs <c>select</c>;
    /// invalid values read and write as the default.</summary>
    public string FolderNameClickAction
    {
        get
        {
            // Any stored value other than "select" or "open" reads as "open".
            string value = _settings.GetString("folderNameClickAction", "open");
            return value is "select" or "open"
                ? value
                : "open";
        }
        set
        {
            // Writes are normalized the same way. Setting "foo" while "open" is stored is a no-op,
            // and otherwise "foo" stores "open".
            string normalized = value is "select" or "open"
                ? value
                : "open";
            if (normalized == FolderNameClickAction) { return; }
            _settings.SetString("folderNameClickAction", normalized);
            OnPropertyChanged(nameof(FolderNameClickAction));
        }
    }

    public IReadOnlyList<string> FolderNameClickActions { get; } = new[]
    {
        "select",
        "open",
    };

    /// <summary>Lazy-loading paging mode — invalid or unset values are scroll.</summary>
    public string FilesPagingMode
    {
        // Only the paged flag decides the mode, so any other stored state reads as "scroll".
        get => FilesPagingSettings.IsPaged(_settings) ? "paged" : "scroll";
        set
        {
            if (value == FilesPagingMode) { return; }
            // Any value other than "paged" stores scroll mode.
            FilesPagingSettings.SetMode(_settings, value == "paged");
            OnPropertyChanged(nameof(FilesPagingMode));
        }
    }

    /// <summary>The fixed pager's two choices.</summary>
    public IReadOnlyList<string> FilesPagingModes { get; } = new[]
    {
        "scroll",
        "paged",
    };

    /// <summary>The paged mode's chunk size.</summary>
    public int FilesPageSize
    {
        get => FilesPagingSettings.PageSize(_settings);
        set
        {
            if (value == FilesPageSize) { return; }
            FilesPagingSettings.SetPageSize(_settings, value);
            OnPropertyChanged(nameof(FilesPageSize));
        }
    }

    /// <summary>Fixed chunk-size menu.</summary>
    public IReadOnlyList<int> FilesPageSizeOptions { get; } =
        [200, .. FilesPagingSettings.SizeOptions.Where(size => size != 200)];

    /// <summary>Video cache cap choices (GB); 0 = never prune.</summary>
    public IReadOnlyList<int> VideoCacheLimitOptions { get; } = VideoCachePreferences.AllowedLimitGB;

    /// <summary>The video-cache directory's display path.</summary>
    public string VideoCacheDirectoryDisplayPath => _host.VideoCache.DisplayPath;

    /// <summary>Whether a user-picked video-cache directory is set.</summary>
    public bool IsCustomVideoCacheDirectory => _host.VideoCache.IsCustom;

    /// <summary>Whether the configured video-cache directory can't be opened right now.</summary>
    public bool IsVideoCacheDirectoryUnavailable => _host.VideoCache.IsUnavailable;

    /// <summary>The directory the cache falls back to while the configured one is
    /// unavailable.</summary>
    public string VideoCacheDirectoryEffectivePath => _host.VideoCache.EffectivePath;

    /// <summary>The unavailable-directory warning, filled with
    /// <see cref="VideoCacheDirectoryEffectivePath"/>.</summary>
    public string VideoCacheDirectoryUnavailableText =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture,
            L10n.Instance["Settings_General_VideoCacheDirectoryUnavailable"],
            VideoCacheDirectoryEffectivePath);

    /// <summary>The cache cap in GB (0 = never prune) — an unlisted value is stored as 0.</summary>
    public int VideoCacheLimitGB
    {
        get => _host.VideoCache.LimitGB;
        set
        {
            // An unlisted value becomes 0 (never prune). For example, if 7 is not an option,
            // setting 7 stores 0.
            int constrained = VideoCacheLimitOptions.Contains(value) ? value : 0;
            if (constrained == VideoCacheLimitGB) { return; }
            _host.VideoCache.SetLimitGB(constrained);
            OnPropertyChanged(nameof(VideoCacheLimitGB));
        }
    }

    /// <summary>选择目录… — folder picker; on confirm the directory readouts and sizes
    /// refresh. No-ops on cancel.</summary>
    [RelayCommand]
    private async Task ChooseVideoCacheDirectoryAsync(CancellationToken ct)
    {
        // Only a confirmed pick refreshes the readouts. A cancelled picker returns false and
        // nothing changes.
        if (await _host.VideoCache.ChooseDirectoryAsync(ct).ConfigureAwait(true))
            _dispatch(NotifyVideoCacheDirectoryChanged);
    }

    /// <summary>重置 — moves the cache back to the built-in location.</summary>
    [RelayCommand]
    private void ResetVideoCacheDirectory()
    {
        // The reset is synchronous and runs from a UI command, so the notifications are raised
        // inline.
        _host.VideoCache.ResetDirectory();
        NotifyVideoCacheDirectoryChanged();
    }

    private void NotifyVideoCacheDirectoryChanged()
    {
        NotifyVideoCacheDirectoryState();
        // Sizes depend on the directory, so they are re-measured without awaiting.
        _ = RefreshCacheSizesAsync();
    }

    private void NotifyVideoCacheDirectoryState()
    {
        OnPropertyChanged(nameof(VideoCacheDirectoryDisplayPath));
        OnPropertyChanged(nameof(IsCustomVideoCacheDirectory));
        OnPropertyChanged(nameof(IsVideoCacheDirectoryUnavailable));
        OnPropertyChanged(nameof(VideoCacheDirectoryEffectivePath));
        OnPropertyChanged(nameof(VideoCacheDirectoryUnavailableText));
    }

    // ---- Cache / notifications ----

    /// <summary>The video cache size, or null while calculating.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(VideoCacheText)),
     NotifyPropertyChangedFor(nameof(TotalCacheBytes)), NotifyPropertyChangedFor(nameof(TotalCacheText))]
    private long? videoCacheBytes;

    /// <summary>The web cache size, or null while calculating.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WebCacheText)),
     NotifyPropertyChangedFor(nameof(TotalCacheBytes)), NotifyPropertyChangedFor(nameof(TotalCacheText))]
    private long? webCacheBytes;

    /// <summary>The temporary files size, or null while calculating.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TmpCacheText)),
     NotifyPropertyChangedFor(nameof(TotalCacheBytes)), NotifyPropertyChangedFor(nameof(TotalCacheText))]
    private long? tmpCacheBytes;

    /// <summary>The three sizes' sum, or null while any part is still calculating.</summary>
    public long? TotalCacheBytes
    {
        get
        {
            // Any size still being calculated makes the total null. Sizes of 1, 2 and 3 give 6,
            // while 1, 2 and null give null.
            if (VideoCacheBytes is not long video || WebCacheBytes is not long web || TmpCacheBytes is not long tmp)
                return null;
            return video + web + tmp;
        }
    }

    /// <summary>视频缓存 row readout — 计算中 while null.</summary>
    public string VideoCacheText => CacheSizeText(VideoCacheBytes);

    /// <summary>网页缓存 row readout (<see cref="WebCacheBytes"/>).</summary>
    public string WebCacheText => CacheSizeText(WebCacheBytes);

    /// <summary>临时文件 row readout (<see cref="TmpCacheBytes"/>).</summary>
    public string TmpCacheText => CacheSizeText(TmpCacheBytes);

    /// <summary>合计 row readout (<see cref="TotalCacheBytes"/>).</summary>
    public string TotalCacheText => CacheSizeText(TotalCacheBytes);

    /// <summary>The scope being cleared, or null while no clear runs.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsClearingCache))] private CacheClearScope? clearingScope;

    /// <summary>Whether a clear runs.</summary>
    public bool IsClearingCache => ClearingScope != null;

    /// <summary>The freed-bytes note.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCacheClearedMessage))] private string? cacheClearedMessage;

    /// <summary>Whether the freed-bytes note is shown.</summary>
    public bool HasCacheClearedMessage => CacheClearedMessage != null;

    /// <summary>The staged scope's confirmation sheet title (empty while none is staged).</summary>
    public string PendingClearTitle => (PendingClearScope is { } scope ? CacheClearScopeText.ConfirmTitle(scope) : null) ?? "";

    /// <summary>The staged scope's confirmation sheet message (empty while none is staged).</summary>
    public string PendingClearMessage => (PendingClearScope is { } scope ? CacheClearScopeText.ConfirmMessage(scope) : null) ?? "";

    /// <summary>Staged scope while the confirmation sheet shows; confirm fires
    /// <see cref="ClearCachesAsync"/>, 取消 drops it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPendingClearScope)),
     NotifyPropertyChangedFor(nameof(PendingClearTitle)), NotifyPropertyChangedFor(nameof(PendingClearMessage))]
    private CacheClearScope? pendingClearScope;

    /// <summary>Whether the confirmation sheet shows.</summary>
    public bool HasPendingClearScope => PendingClearScope != null;

    private static string CacheSizeText(long? bytes)
    {
        if (bytes is not long value)
            return L10n.Instance["Settings_Cache_Calculating"];
        // Zero and negative sizes both display as "0B".
        return value <= 0 ? "0B" : Formatters.FormatBytes(value);
    }

    /// <summary>One re-read of the three directory sizes.</summary>
    public async Task RefreshCacheSizesAsync(CancellationToken ct = default)
    {
        // Directory availability is re-raised first, since the measurement that follows may
        // reflect a directory that changed.
        NotifyVideoCacheDirectoryState();
        var sizes = await _host.Cache.ComputeSizesAsync(ct).ConfigureAwait(true);
        ApplyCacheSizes(sizes);
    }

    /// <summary>Window reactivation refresh — skipped while a clear runs.</summary>
    public void RefreshCacheSizesOnReactivate()
    {
        // Skipped during a clear. The clear applies its own fresh sizes when it finishes.
        if (IsClearingCache) return;
        _ = RefreshCacheSizesAsync();
    }

    /// <summary>The scope 清除 button — stages the confirmation sheet (ignored while a clear
    /// runs).</summary>
    public void RequestClearCache(CacheClearScope scope)
    {
        // Requests arriving while a clear runs are ignored, so no second sheet is staged.
        if (ClearingScope != null) return;
        PendingClearScope = scope;
    }

    /// <summary>The confirmation sheet's 确定清除 button.</summary>
    public Task ConfirmClearCacheAsync(CancellationToken ct = default)
    {
        // The staging is cleared before the clear starts, so the sheet closes immediately.
        var scope = PendingClearScope;
        PendingClearScope = null;
        // With nothing staged, the returned task is already complete.
        return scope is { } s ? ClearCachesAsync(s, ct) : Task.CompletedTask;
    }

    /// <summary>The confirmation sheet's 取消 button.</summary>
    public void CancelClearCache() => PendingClearScope = null;

    /// <summary>The freed-bytes note's own dismiss button.</summary>
    public void DismissCacheClearedMessage() => CacheClearedMessage = null;

    /// <summary>One scope's clear + re-size: snapshot the scoped sizes (null counts as 0), clear,
    /// re-measure, then apply the new sizes and the freed-bytes note.
    /// </summary>
    public async Task ClearCachesAsync(CacheClearScope scope, CancellationToken ct = default)
    {
        // Only one clear runs at a time. A second call returns immediately without clearing.
        if (ClearingScope != null) return;
        ClearingScope = scope;
        bool clearVideo = scope is CacheClearScope.Video or CacheClearScope.All;
        bool clearWeb = scope is CacheClearScope.Web or CacheClearScope.All;
        bool clearTmp = scope is CacheClearScope.Tmp or CacheClearScope.All;
        // Unmeasured sizes count as 0. For example, with an All scope, video 300, tmp 50 and web
        // unmeasured give before = 350. If the re-measure totals 20, then freed = 330.
        long before = (clearVideo ? VideoCacheBytes ?? 0 : 0)
                    + (clearWeb ? WebCacheBytes ?? 0 : 0)
                    + (clearTmp ? TmpCacheBytes ?? 0 : 0);
        // The scopes are cleared in the order video, temporary files, web, each one awaited before
        // the next.
        CacheSizes sizes;
        try
        {
            if (clearVideo) await _host.Cache.ClearVideoCacheAsync(ct).ConfigureAwait(true);
            if (clearTmp) await _host.Cache.ClearTemporaryFilesAsync(ct).ConfigureAwait(true);
            if (clearWeb) await _host.Cache.ClearWebCacheAsync(ct).ConfigureAwait(true);
            sizes = await _host.Cache.ComputeSizesAsync(ct).ConfigureAwait(true);
        }
        catch
        {
            // A failed clear or re-measure still ends the clearing state.
            _dispatch(() => ClearingScope = null);
            throw;
        }
        // Only the cleared scopes count toward the after total, matching how before was built.
        long after = (clearVideo ? sizes.Video : 0) + (clearWeb ? sizes.Web : 0) + (clearTmp ? sizes.Tmp : 0);
        // Clamped so a cache that grew during the clear reports zero freed bytes, never a negative
        // amount.
        long freed = Math.Max(0, before - after);
        // All three sizes, the end of the clearing state and the note are applied in one
        // dispatched step.
        _dispatch(() =>
        {
            VideoCacheBytes = sizes.Video;
            WebCacheBytes = sizes.Web;
            TmpCacheBytes = sizes.Tmp;
            ClearingScope = null;
            // Zero freed bytes shows the nothing-to-clear text instead of a byte count.
            CacheClearedMessage = freed > 0
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    L10n.Instance["Settings_Cache_ReleasedFormat"], Formatters.FormatBytes(freed))
                : L10n.Instance["Settings_Cache_Nothing"];
        });
    }

    /// <summary>Applies the three size results together.</summary>
    private void ApplyCacheSizes(CacheSizes sizes)
    {
        // The three sizes are set in one dispatched action, so the total can be computed from them
        // together.
        _dispatch(() =>
        {
            VideoCacheBytes = sizes.Video;
            WebCacheBytes = sizes.Web;
            TmpCacheBytes = sizes.Tmp;
        });
    }

    /// <summary>
    /// The command wrapper passes no token, so a refresh started here cannot be cancelled.
    /// </summary>
    [RelayCommand]
    private Task RefreshCacheSizes() => RefreshCacheSizesAsync();

    /// <summary>
    /// These are re-read on every access, so a language change affects the next guide shown.
    /// </summary>
    private static string NotGrantedGuide => L10n.Instance["Settings_Notify_NotGranted"];
    private static string DeniedGuide => L10n.Instance["Settings_Notify_Denied"];
    private static string AlertDisabledGuide => L10n.Instance["Settings_Notify_AlertDisabled"];
    private static string SoundDisabledGuide => L10n.Instance["Settings_Notify_SoundDisabled"];

    /// <summary>Whether the notification settings notice is shown.</summary>
    [ObservableProperty] private bool showNotificationSettingsGuide;

    /// <summary>The notification settings notice's text.</summary>
    [ObservableProperty] private string notificationSettingsGuideMessage = "";

    /// <summary>任务通知 (notifyDone) — raw key <c>notifyDone</c>, default true. Turning it on
    /// runs the system notification check.</summary>
    public bool NotifyDone
    {
        get { return _settings.GetBool("notifyDone", true); }
        set
        {
            if (value == NotifyDone) { return; }
            _settings.SetBool("notifyDone", value);
            OnPropertyChanged(nameof(NotifyDone));
            // Turning this on checks sound only if the sound toggle is already on.
            if (value) { LastNotificationCheckTask = EnsureSystemNotificationEnabledAsync(NotifySound); }
        }
    }

    /// <summary>任务完成提示音 (notifySound) — raw key <c>notifySound</c>, default false. Turning it
    /// on runs the system notification check including sound.</summary>
    public bool NotifySound
    {
        get { return _settings.GetBool("notifySound", false); }
        set
        {
            if (value == NotifySound) { return; }
            _settings.SetBool("notifySound", value);
            OnPropertyChanged(nameof(NotifySound));
            // Turning sound on always includes the sound check, whether task notifications are on
            // or not.
            if (value) { LastNotificationCheckTask = EnsureSystemNotificationEnabledAsync(checkSound: true); }
        }
    }

    /// <summary>The last toggle-on notification check, so its completion can be observed.</summary>
    internal Task? LastNotificationCheckTask { get; private set; }

    /// <summary>Reads the system notification settings and shows the matching guide: requests
    /// authorization when undetermined, and reports denial or disabled alerts/sound.</summary>
    public async Task EnsureSystemNotificationEnabledAsync(bool checkSound, CancellationToken ct = default)
    {
        // The system settings are read once. Only the branches below can show a guide.
        var settings = await _host.Notifications.GetSettingsAsync(ct).ConfigureAwait(true);
        switch (settings.Authorization)
        {
            case SystemNotificationAuthorization.NotDetermined:
                // Authorization is requested only while undetermined. A granted request shows no
                // guide.
                if (!await _host.Notifications.RequestAuthorizationAsync(ct).ConfigureAwait(true))
                    _dispatch(() => ShowNotificationGuide(NotGrantedGuide));
                break;
            case SystemNotificationAuthorization.Denied:
                _dispatch(() => ShowNotificationGuide(DeniedGuide));
                break;
            case SystemNotificationAuthorization.Authorized:
                // Alerts are checked before sound, so at most one guide shows. Any other
                // authorization value shows nothing.
                if (!settings.AlertEnabled)
                    _dispatch(() => ShowNotificationGuide(AlertDisabledGuide));
                else if (checkSound && !settings.SoundEnabled)
                    _dispatch(() => ShowNotificationGuide(SoundDisabledGuide));
                break;
        }
    }

    private void ShowNotificationGuide(string message)
    {
        // The message is set before the notice is shown, so it never appears with stale text.
        NotificationSettingsGuideMessage = message;
        ShowNotificationSettingsGuide = true;
    }

    /// <summary>"打开系统通知设置" — opens the system notification settings, closing the
    /// notice.</summary>
    [RelayCommand]
    private void OpenSystemNotificationSettings()
    {
        _host.Notifications.OpenSystemNotificationSettings();
        // The notice closes once the system settings have been opened.
        ShowNotificationSettingsGuide = false;
    }

    /// <summary>"知道了" — dismisses the notice.</summary>
    [RelayCommand]
    private void DismissNotificationSettingsGuide()
    {
        ShowNotificationSettingsGuide = false;
    }

    /// <summary>The download directory as a display path.</summary>
    public string DownloadDirectoryDisplayPath => _host.DownloadDirectory.DisplayPath;

    /// <summary>Whether a user-picked download directory is set.</summary>
    public bool IsCustomDownloadDirectory => _host.DownloadDirectory.IsCustom;

    /// <summary>选择目录… — folder picker; persists the choice on confirm.</summary>
    [RelayCommand]
    private async Task ChooseDownloadDirectoryAsync(CancellationToken ct)
    {
        // Only a confirmed pick refreshes the path readouts.
        if (await _host.DownloadDirectory.ChooseAsync(ct).ConfigureAwait(true))
            _dispatch(NotifyDownloadDirectoryChanged);
    }

    /// <summary>重置 — back to the default downloads directory.</summary>
    [RelayCommand]
    private void ResetDownloadDirectory()
    {
        // The reset is synchronous, so the readouts are refreshed inline.
        _host.DownloadDirectory.ResetToDefault();
        NotifyDownloadDirectoryChanged();
    }

    // ---- Floating upload ball target ----

    /// <summary>The floating ball's current target for the signed-in user, with the root
    /// fallback.</summary>
    private FloatingUploadTarget.Value CurrentFloatingUploadTarget =>
        FloatingUploadTarget.Load(_settings, _services.SessionStore.Session?.UserId);

    /// <summary>The current target's display path.</summary>
    public string FloatingUploadTargetDisplayPath => FloatingUploadTarget.DisplayPath(CurrentFloatingUploadTarget);

    /// <summary>Whether the target was explicitly picked (not the root fallback).</summary>
    public bool IsCustomFloatingUploadTarget => CurrentFloatingUploadTarget.Id != FloatingUploadTarget.Root.Id;

    /// <summary>变更 — requests the target picker via the messenger.</summary>
    [RelayCommand]
    private void ChangeFloatingUploadTarget()
    {
        // The picker is handled by whoever receives this message. This view-model only sends the
        // request.
        _services.Messenger.Send(new FloatingUploadTargetPickRequestedMessage());
    }

    /// <summary>重置 — back to the root fallback.</summary>
    [RelayCommand]
    private void ResetFloatingUploadTarget()
    {
        // Nothing is raised here. The displayed target updates through the SettingChanged handler
        // when a target key changes.
        FloatingUploadTarget.Save(
            _settings, _services.SessionStore.Session?.UserId, FloatingUploadTarget.Root);
    }

    /// <summary>Resolves the stored target's name for the signed-in user.</summary>
    public Task RefreshFloatingUploadTargetAsync(CancellationToken ct = default) =>
        FloatingUploadTarget.ResolveAsync(
            _settings,
            _services.SessionStore.Session?.UserId,
            new FileService(_services.ApiClient),
            ct);

    /// <summary>Raises both <see cref="FloatingUploadTargetDisplayPath"/> and
    /// <see cref="IsCustomFloatingUploadTarget"/> together — called on any floating-upload-target
    /// key change.</summary>
    private void NotifyFloatingUploadTargetChanged()
    {
        OnPropertyChanged(nameof(FloatingUploadTargetDisplayPath));
        OnPropertyChanged(nameof(IsCustomFloatingUploadTarget));
    }

    /// <summary>Raises both <see cref="DownloadDirectoryDisplayPath"/> and
    /// <see cref="IsCustomDownloadDirectory"/> together.</summary>
    private void NotifyDownloadDirectoryChanged()
    {
        OnPropertyChanged(nameof(DownloadDirectoryDisplayPath));
        OnPropertyChanged(nameof(IsCustomDownloadDirectory));
    }

    /// <summary>每次下载前询问位置 (askDownloadPath) — raw key <c>askDownloadPath</c>.</summary>
    public bool AskDownloadPath
    {
        get { return _settings.GetBool("askDownloadPath", false); }
        set
        {
            if (value == AskDownloadPath) { return; }
            _settings.SetBool("askDownloadPath", value);
            OnPropertyChanged(nameof(AskDownloadPath));
        }
    }

    /// <summary>The fixed concurrency menu.</summary>
    public static IReadOnlyList<int> ConcurrentTaskOptions { get; } = [1, 2, 3, 4, 5];

    /// <summary>The speed cap unit choices.</summary>
    public static IReadOnlyList<SpeedCapUnit> SpeedCapUnitOptions { get; } = new[] { SpeedCapUnit.MB, SpeedCapUnit.KB };

    /// <summary>下载任务并发数 (maxConcurrentDownloads) — default 3; applied to the transfer
    /// limits on change.</summary>
    public int MaxConcurrentDownloads
    {
        get { return _settings.GetInt("maxConcurrentDownloads", 3); }
        set
        {
            if (value == MaxConcurrentDownloads) { return; }
            _settings.SetInt("maxConcurrentDownloads", value);
            OnPropertyChanged(nameof(MaxConcurrentDownloads));
            // The value is persisted first, then pushed to the live transfer limits.
            _host.TransferLimits.SetMaxConcurrentDownloads(value);
        }
    }

    /// <summary>下载速度限制 (downloadSpeedLimited) — raw key <c>downloadSpeedLimited</c>.</summary>
    public bool DownloadSpeedLimited
    {
        get { return _settings.GetBool("downloadSpeedLimited", false); }
        set
        {
            if (value == DownloadSpeedLimited) { return; }
            _settings.SetBool("downloadSpeedLimited", value);
            OnPropertyChanged(nameof(DownloadSpeedLimited));
            // All four speed settings feed a single apply, so any one change re-applies both
            // limits.
            ApplySpeedLimit();
        }
    }

    /// <summary>下载速度限制值 (downloadSpeedCapMB; key name legacy, value unit follows
    /// <see cref="DownloadSpeedCapUnit"/>), clamped to the unit's range on read and write.</summary>
    public int DownloadSpeedCapMB
    {
        // The value is clamped on read as well, so a stored value outside the current unit's range
        // displays within it.
        get { return TransferLimitPreferences.ClampSpeedCap(_settings.GetInt("downloadSpeedCapMB", 10), DownloadSpeedCapUnit); }
        set
        {
            // The comparison uses the clamped value. If the unit's range tops out at 200, entering
            // 500 stores 200, and it changes nothing when 200 is already stored.
            int constrained = TransferLimitPreferences.ClampSpeedCap(value, DownloadSpeedCapUnit);
            if (constrained == DownloadSpeedCapMB) { return; }
            _settings.SetInt("downloadSpeedCapMB", constrained);
            OnPropertyChanged(nameof(DownloadSpeedCapMB));
            ApplySpeedLimit();
        }
    }

    /// <summary>The download cap's unit (raw key <c>downloadSpeedCapUnit</c>, default MB).
    /// Switching re-clamps the stored value to the new unit.</summary>
    public SpeedCapUnit DownloadSpeedCapUnit
    {
        get { return TransferLimitPreferences.ParseUnit(_settings.GetString("downloadSpeedCapUnit", "MB")); }
        set
        {
            if (value == DownloadSpeedCapUnit)
            {
                return;
            }
            // The new unit is stored, then the raw stored cap (default 10) is re-clamped to it, so
            // the stored cap never stays outside the new unit's range.
            _settings.SetString("downloadSpeedCapUnit", TransferLimitPreferences.UnitToStored(value));
            _settings.SetInt("downloadSpeedCapMB", TransferLimitPreferences.ClampSpeedCap(
                _settings.GetInt("downloadSpeedCapMB", 10), value));
            OnPropertyChanged(nameof(DownloadSpeedCapUnit));
            // The stepper bounds are raised before the value, so the new range is announced ahead
            // of the re-clamped cap.
            OnPropertyChanged(nameof(DownloadSpeedCapMin));
            OnPropertyChanged(nameof(DownloadSpeedCapMax));
            OnPropertyChanged(nameof(DownloadSpeedCapMB));
            // The limits are applied once, after both the unit and the cap are written.
            ApplySpeedLimit();
        }
    }

    /// <summary>Stepper lower bound for the current <see cref="DownloadSpeedCapUnit"/>.</summary>
    public int DownloadSpeedCapMin => TransferLimitPreferences.MinSpeedCap(DownloadSpeedCapUnit);

    /// <summary>Stepper upper bound for the current <see cref="DownloadSpeedCapUnit"/>.</summary>
    public int DownloadSpeedCapMax => TransferLimitPreferences.MaxSpeedCap(DownloadSpeedCapUnit);

    /// <summary>The user-facing download integrity check setting; applied to the transfer limits
    /// on change.</summary>
    public bool DownloadIntegrityCheckEnabled
    {
        get { return _settings.GetBool("downloadIntegrityCheckEnabled", true); }
        set
        {
            if (value == DownloadIntegrityCheckEnabled) { return; }
            _settings.SetBool("downloadIntegrityCheckEnabled", value);
            OnPropertyChanged(nameof(DownloadIntegrityCheckEnabled));
            // The value is persisted, then applied to the live transfer limits.
            _host.TransferLimits.SetDownloadIntegrityCheckEnabled(value);
        }
    }

    /// <summary>下载成功后自动打开文件 (autoOpenAfterDownload) — raw key
    /// <c>autoOpenAfterDownload</c>.</summary>
    public bool AutoOpenAfterDownload
    {
        get { return _settings.GetBool("autoOpenAfterDownload", false); }
        set
        {
            if (value == AutoOpenAfterDownload) { return; }
            _settings.SetBool("autoOpenAfterDownload", value);
            OnPropertyChanged(nameof(AutoOpenAfterDownload));
        }
    }

    /// <summary>上传任务并发数 (maxConcurrentUploads) — default 3; applied to the transfer limits
    /// on change.</summary>
    public int MaxConcurrentUploads
    {
        get { return _settings.GetInt("maxConcurrentUploads", 3); }
        set
        {
            if (value == MaxConcurrentUploads) { return; }
            _settings.SetInt("maxConcurrentUploads", value);
            OnPropertyChanged(nameof(MaxConcurrentUploads));
            _host.TransferLimits.SetMaxConcurrentUploads(value);
        }
    }

    /// <summary>上传速度限制 (uploadSpeedLimited) — raw key <c>uploadSpeedLimited</c>.</summary>
    public bool UploadSpeedLimited
    {
        get { return _settings.GetBool("uploadSpeedLimited", false); }
        set
        {
            if (value == UploadSpeedLimited) { return; }
            _settings.SetBool("uploadSpeedLimited", value);
            OnPropertyChanged(nameof(UploadSpeedLimited));
            // Same single apply as the download toggle.
            ApplySpeedLimit();
        }
    }

    /// <summary>上传速度限制值 (uploadSpeedCapMB; key name legacy, value unit follows
    /// <see cref="UploadSpeedCapUnit"/>) — same clamp contract as the download cap.</summary>
    public int UploadSpeedCapMB
    {
        get { return TransferLimitPreferences.ClampSpeedCap(_settings.GetInt("uploadSpeedCapMB", 10), UploadSpeedCapUnit); }
        set
        {
            // Same clamped compare-and-store as the download cap.
            int constrained = TransferLimitPreferences.ClampSpeedCap(value, UploadSpeedCapUnit);
            if (constrained == UploadSpeedCapMB) { return; }
            _settings.SetInt("uploadSpeedCapMB", constrained);
            OnPropertyChanged(nameof(UploadSpeedCapMB));
            ApplySpeedLimit();
        }
    }

    /// <summary>The upload cap's unit (raw key <c>uploadSpeedCapUnit</c>, default MB; same
    /// re-clamp contract as <see cref="DownloadSpeedCapUnit"/>).</summary>
    public SpeedCapUnit UploadSpeedCapUnit
    {
        get { return TransferLimitPreferences.ParseUnit(_settings.GetString("uploadSpeedCapUnit", "MB")); }
        set
        {
            if (value == UploadSpeedCapUnit)
            {
                return;
            }
            // Same unit-then-re-clamp order as the download unit.
            _settings.SetString("uploadSpeedCapUnit", TransferLimitPreferences.UnitToStored(value));
            _settings.SetInt("uploadSpeedCapMB", TransferLimitPreferences.ClampSpeedCap(
                _settings.GetInt("uploadSpeedCapMB", 10), value));
            OnPropertyChanged(nameof(UploadSpeedCapUnit));
            OnPropertyChanged(nameof(UploadSpeedCapMin));
            OnPropertyChanged(nameof(UploadSpeedCapMax));
            OnPropertyChanged(nameof(UploadSpeedCapMB));
            ApplySpeedLimit();
        }
    }

    /// <summary>Stepper lower bound for the current upload unit.</summary>
    public int UploadSpeedCapMin => TransferLimitPreferences.MinSpeedCap(UploadSpeedCapUnit);

    /// <summary>Stepper upper bound for the current upload unit.</summary>
    public int UploadSpeedCapMax => TransferLimitPreferences.MaxSpeedCap(UploadSpeedCapUnit);

    /// <summary>The comma-delimited upload filter (raw key <c>uploadFilter</c>, default
    /// <see cref="DefaultUploadFilter"/>).</summary>
    public string UploadFilter
    {
        get { return _settings.GetString("uploadFilter", DefaultUploadFilter); }
        set
        {
            // Null throws, but an empty filter is stored as given.
            ArgumentNullException.ThrowIfNull(value);
            if (value == UploadFilter) { return; }
            _settings.SetString("uploadFilter", value);
            OnPropertyChanged(nameof(UploadFilter));
        }
    }

    /// <summary>The floating upload ball's display mode choices.</summary>
    public static IReadOnlyList<FloatingBallDisplayMode> FloatingUploadBallModes => FloatingBallDisplayModes.Available;

    /// <summary>The floating upload ball's display mode (raw key <c>floatingUploadBallMode</c>).</summary>
    public FloatingBallDisplayMode FloatingUploadBallMode
    {
        get { return FloatingBallDisplayModes.Current(_settings); }
        set
        {
            if (value == FloatingUploadBallMode) { return; }
            // The flag marks this write as the view-model's own, so OnSettingChanged skips its
            // echo. finally resets the flag even if the write throws.
            _settingFloatingUploadBallFromViewModel = true;
            try
            {
                _settings.SetString("floatingUploadBallMode", FloatingBallDisplayModes.ToStorage(value));
            }
            finally
            {
                _settingFloatingUploadBallFromViewModel = false;
            }
            // The view-model's own notification follows the write.
            OnPropertyChanged(nameof(FloatingUploadBallMode));
        }
    }

    private bool _settingFloatingUploadBallFromViewModel;

    /// <summary>Whether the upload-filter editor is open.</summary>
    [ObservableProperty] private bool showUploadFilterEditor;

    /// <summary>The upload-filter editor's draft text.</summary>
    [ObservableProperty] private string uploadFilterDraft = "";

    /// <summary>Opens the upload-filter rule editor, seeding the draft from the current saved
    /// value. Committed only by <see cref="SaveUploadFilterCommand"/>.</summary>
    [RelayCommand]
    private void BeginEditUploadFilter()
    {
        // The draft starts from the saved value, so cancelling loses nothing.
        UploadFilterDraft = UploadFilter;
        ShowUploadFilterEditor = true;
    }

    /// <summary>Replaces only the draft with the shipped defaults.</summary>
    [RelayCommand]
    private void ResetUploadFilterDraft()
    {
        // Only the draft changes. The saved filter stays until the draft is saved.
        UploadFilterDraft = DefaultUploadFilter;
    }

    /// <summary>Commits the draft as the saved value and closes the editor.</summary>
    [RelayCommand]
    private void SaveUploadFilter()
    {
        // The commit goes through the UploadFilter setter, so an unchanged draft writes nothing.
        UploadFilter = UploadFilterDraft;
        ShowUploadFilterEditor = false;
    }

    /// <summary>Closes the editor without changing the saved value.</summary>
    [RelayCommand]
    private void CancelUploadFilterEdit()
    {
        ShowUploadFilterEditor = false;
    }

    /// <summary>启动时恢复未完成的任务 (resumeUnfinishedTransfersOnLaunch) — raw key
    /// <c>resumeUnfinishedTransfersOnLaunch</c>.</summary>
    public bool ResumeUnfinishedTransfersOnLaunch
    {
        get { return _settings.GetBool("resumeUnfinishedTransfersOnLaunch", false); }
        set
        {
            if (value == ResumeUnfinishedTransfersOnLaunch) { return; }
            _settings.SetBool("resumeUnfinishedTransfersOnLaunch", value);
            OnPropertyChanged(nameof(ResumeUnfinishedTransfersOnLaunch));
        }
    }

    private bool _settingShutdownTogglesFromViewModel;

    /// <summary>任务后关机 — 本次任务后 (shutdownAfterTransferOnce). Setting this on clears
    /// <see cref="ShutdownAfterTransferAlways"/>, so the two are never both true; a real change
    /// notifies the host.</summary>
    public bool ShutdownAfterTransferOnce
    {
        get { return _settings.GetBool("shutdownAfterTransferOnce", false); }
        set
        {
            if (value == ShutdownAfterTransferOnce) { return; }
            // The flag covers both key writes, so SettingChanged echoes for either key are
            // skipped.
            _settingShutdownTogglesFromViewModel = true;
            try
            {
                _settings.SetBool("shutdownAfterTransferOnce", value);
                // Turning Once on while Always is on clears Always. For example, with Always on,
                // setting Once true leaves Once on and Always off. Turning Once off never touches
                // Always.
                if (value && ShutdownAfterTransferAlways)
                {
                    _settings.SetBool("shutdownAfterTransferAlways", false);
                    OnPropertyChanged(nameof(ShutdownAfterTransferAlways));
                }
            }
            finally
            {
                _settingShutdownTogglesFromViewModel = false;
            }
            OnPropertyChanged(nameof(ShutdownAfterTransferOnce));
            // The host gets the final pair once, after both keys are settled.
            NotifyShutdownToggles();
        }
    }

    /// <summary>任务后关机 — always (shutdownAfterTransferAlways); same mutual-exclusion contract as
    /// <see cref="ShutdownAfterTransferOnce"/>.</summary>
    public bool ShutdownAfterTransferAlways
    {
        get { return _settings.GetBool("shutdownAfterTransferAlways", false); }
        set
        {
            if (value == ShutdownAfterTransferAlways) { return; }
            _settingShutdownTogglesFromViewModel = true;
            try
            {
                _settings.SetBool("shutdownAfterTransferAlways", value);
                // Mirror of the rule in ShutdownAfterTransferOnce: turning Always on clears Once.
                if (value && ShutdownAfterTransferOnce)
                {
                    _settings.SetBool("shutdownAfterTransferOnce", false);
                    OnPropertyChanged(nameof(ShutdownAfterTransferOnce));
                }
            }
            finally
            {
                _settingShutdownTogglesFromViewModel = false;
            }
            OnPropertyChanged(nameof(ShutdownAfterTransferAlways));
            // The host gets the final pair once, after both keys are settled.
            NotifyShutdownToggles();
        }
    }

    private void NotifyShutdownToggles()
    {
        // Without a host callback, nothing is notified.
        _host.OnShutdownAfterTransferChanged?.Invoke(ShutdownAfterTransferOnce, ShutdownAfterTransferAlways);
    }

    /// <summary>
    /// Applies the stored speed limits to the transfer limits.
    /// </summary>
    private void ApplySpeedLimit()
    {
        // The limits are recomputed from storage, so this applies whatever the toggles, caps and
        // units currently hold.
        TransferLimitPreferences.ApplySpeedLimits(_settings, _host.TransferLimits);
    }
}
