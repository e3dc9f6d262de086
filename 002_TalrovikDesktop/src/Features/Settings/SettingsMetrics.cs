/*
 * Declares the settings feature's enums, its service interfaces and the SettingsMetrics layout
 * constants. The interfaces cover launch at login, cache sizes and clearing, the download and
 * video-cache folders, notification permission, file and link associations, transfer limits,
 * diagnostics switches and identity checks. They hold no state or logic; all behaviour sits with
 * their implementations. Every Task-returning member takes an optional CancellationToken that
 * defaults to none. Window, from Avalonia.Controls, is returned only by IUpdateCheckDialogFactory.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace Talrovik.Desktop.Features.Settings;

/// <summary>
/// ICacheMaintenance has one clear method each for video, web and temporary files, and none for
/// All.
/// </summary>
public enum CacheClearScope { Video, Web, Tmp, All }

/// <summary>
/// ITransferLimits takes speed limits as a long count of bytes per second, so an amount entered in
/// MB or KB has to be scaled to bytes before it reaches that interface.
/// </summary>
public enum SpeedCapUnit { MB, KB }

public enum SettingsCategory
{
    General,
    Transfer,
    Notify,
    Security,
    About,
}

/// <summary>
/// The OS notification-permission state behind the "Allow Notifications" badges.
/// </summary>
public enum SystemNotificationAuthorization
{
    /// <summary>The user has not been asked yet.</summary>
    NotDetermined,

    /// <summary>
    /// Follows NotDetermined, the zero value that an unset field of this type holds.
    /// </summary>
    Denied,

    Authorized,
}

public enum AppLockForgotPurpose { Reset, Disable }

/// <summary>What the app-lock password dialog is opened for.</summary>
public enum AppLockDialogMode
{
    /// <summary>The user picks the password.</summary>
    SetPassword,

    Disable,

    ForgotPassword,
}

public interface IAppLockIdentityVerifier
{
    bool CanVerify { get; }
    string DisplayAccount { get; }
    string DisplayNickname { get; }
    /// <summary>
    /// Returns a plain Task with no result, so the outcome of a check can only show as the Task
    /// completing or faulting.
    /// </summary>
    Task VerifyAsync(string password, CancellationToken ct = default);
}

public interface ILaunchAtLoginService
{
    bool IsEnabled { get; }
    void Register();
    void Unregister();
}

/// <summary>
/// Extends ILaunchAtLoginService, so an implementer supplies both the synchronous IsEnabled,
/// Register and Unregister and the two async members.
/// </summary>
public interface IAsyncLaunchAtLoginService : ILaunchAtLoginService
{
    Task<bool> GetIsEnabledAsync(CancellationToken ct = default);
    Task ApplyAsync(bool enabled, CancellationToken ct = default);
}

public interface ICacheMaintenance
{
    Task<CacheSizes> ComputeSizesAsync(CancellationToken ct = default);
    Task ClearVideoCacheAsync(CancellationToken ct = default);
    Task ClearWebCacheAsync(CancellationToken ct = default);
    Task ClearTemporaryFilesAsync(CancellationToken ct = default);
}

public interface IDeveloperEnvironment
{
    /// <summary>
    /// Each switch comes as a bool getter paired with a setter method rather than a settable
    /// property. There are six in all: gray, Ec115, intranet, transfer-failure log, player
    /// diagnostic log and audio debug log.
    /// </summary>
    bool IsGrayEnvironment { get; }
    void SetGrayEnvironment(bool enabled);
    bool IsEc115Enabled { get; }
    void SetEc115Enabled(bool enabled);
    bool IsIntranetEnvironment { get; }
    void SetIntranetEnvironment(bool enabled);
    bool IsTransferFailureLogEnabled { get; }
    void SetTransferFailureLogEnabled(bool enabled);
    bool IsPlayerDiagLogEnabled { get; }
    void SetPlayerDiagLogEnabled(bool enabled);
    bool IsAudioDebugLogEnabled { get; }
    void SetAudioDebugLogEnabled(bool enabled);
    /// <summary>
    /// Only the three log switches have a matching Reveal method; the three environment switches
    /// have none.
    /// </summary>
    void RevealTransferFailureLogs();
    void RevealPlayerDiagLog();
    void RevealAudioDebugLog();
}

public interface IDownloadDirectoryService
{
    string DisplayPath { get; }
    bool IsCustom { get; }
    Task<bool> ChooseAsync(CancellationToken ct = default);
    void ResetToDefault();
}

public interface IDownloadLinkAssociation
{
    void RegisterDownloadLinks();
    void RelinquishDownloadLinks();
}

public interface ISystemNotificationAuthority
{
    Task<SystemNotificationSettings> GetSettingsAsync(CancellationToken ct = default);
    Task<bool> RequestAuthorizationAsync(CancellationToken ct = default);
    void OpenSystemNotificationSettings();
}

public interface ITorrentFileAssociation
{
    void Register();
    void Relinquish();
}

public interface ITransferLimits
{
    void SetDownloadIntegrityCheckEnabled(bool value);
    void SetMaxConcurrentDownloads(int value);
    void SetMaxConcurrentUploads(int value);
    void SetDownloadSpeedLimit(long bytesPerSecond);
    void SetUploadSpeedLimit(long bytesPerSecond);
}

public interface IUpdateCheckDialogFactory
{
    Window CreateUpdateCheckWindow();
}

public interface IVersionAboutLink
{
    Task<Uri> ResolveAsync(CancellationToken ct = default);
}

public interface IVideoCacheSettings
{
    /// <summary>
    /// DisplayPath and EffectivePath are separate strings, so the path shown need not be the path
    /// in use.
    /// </summary>
    string DisplayPath { get; }
    string EffectivePath { get; }
    bool IsCustom { get; }
    bool IsUnavailable { get; }
    /// <summary>
    /// An int count of whole gigabytes; SetLimitGB takes the same unit.
    /// </summary>
    int LimitGB { get; }
    Task<bool> ChooseDirectoryAsync(CancellationToken ct = default);
    void ResetDirectory();
    void SetLimitGB(int value);
}

public interface IWebPagePresenter
{
    void Present(string title, Uri url);
}

/// <summary>Geometry for the Settings window — a left nav plus a detail panel.</summary>
public static class SettingsMetrics
{
    // Sidebar nav
    public const double NavWidth = 168d;
    public const double NavDividerWidth = 1d;
    /// <summary>
    /// The detail panel is capped at 680 wide. If PanelHorizontalPadding applies on both sides,
    /// that leaves 624 for content, beside the 168-wide nav and its 1-unit divider.
    /// </summary>
    public const double PanelMaxWidth = 680d;
    public const double PanelHorizontalPadding = 28d;
    public const double PanelTopPadding = 20d;
    public const double PanelBottomPadding = 32d;

    public const double NavItemSpacing = 2d;
    public const double NavItemHeight = 36d;
    public const double NavItemHorizontalPadding = 12d;
    public const double NavItemCornerRadius = 8d;
    public const double NavItemFontSize = 13d;
    public const double NavItemIconSize = 16d;
    public const double NavItemContentSpacing = 10d;
    public const double NavHorizontalPadding = 10d;
    public const double NavVerticalPadding = 16d;

    // Panel & grouped sections
    public const double PanelTitleFontSize = 17d;
    public const double PanelTitleBottomPadding = 16d;
    public const double SectionLabelFontSize = 12d;
    public const double SectionLabelTopPadding = 18d;
    public const double SectionLabelBottomPadding = 8d;
    public const double SectionLabelLeadingPadding = 2d;
    public const double CardCornerRadius = 10d;
    public const double CardBorderThickness = 1d;
    public const double RowHorizontalPadding = 16d;
    public const double RowVerticalPadding = 13d;
    public const double RowContentSpacing = 16d;
    public const double RowTextSpacing = 3d;
    public const double RowTitleFontSize = 13d;
    public const double RowDescFontSize = 12d;
    public const double SeparatorHeight = 1d;

    public const double LinkButtonFontSize = 12d;
    public const double LinkButtonHeight = 28d;
    public const double LinkButtonHorizontalPadding = 14d;
    /// <summary>
    /// Half of LinkButtonHeight (28), giving the link button fully rounded ends.
    /// </summary>
    public const double LinkButtonCornerRadius = 14d;

    /// <summary>The download-directory path row in the General section.</summary>
    public const double PathLabelFontSize = 12d;
    public const double PathLabelMaxWidth = 280d;
    public const double PathLabelHorizontalPadding = 8d;
    public const double PathLabelVerticalPadding = 4d;
    public const double PathLabelCornerRadius = 5d;

    // Segmented selection (radio dot row)
    public const double RadioOuterSize = 15d;
    public const double RadioBorderThickness = 1.5d;
    /// <summary>
    /// A 1.5 border inside the 15-unit outer ring leaves 12, so a centred 7-unit dot sits 2.5 from
    /// the border on each side.
    /// </summary>
    public const double RadioDotSize = 7d;
    public const double RadioContentSpacing = 6d;
    public const double RadioFontSize = 13d;

    // Transfer limits (rate-limit text inputs)
    public const double SpeedLimitGroupSpacing = 14d;
    public const double SpeedLimitInnerSpacing = 6d;
    public const double SpeedCapInputWidth = 64d;
    public const double SpeedCapUnitPickerWidth = 78d;
    /// <summary>
    /// Bounds of 1 and 200 for the speed-cap value. They are doubles like the other metrics, even
    /// though they are not lengths.
    /// </summary>
    public const double SpeedCapMinimum = 1d;
    public const double SpeedCapMaximum = 200d;
    public const double ConcurrencyPickerWidth = 70d;

    // General pickers
    public const double LanguagePickerWidth = 120d;
    public const double AutoLockPickerWidth = 130d;
    /// <summary>
    /// A 0–1 opacity factor for disabled pickers, not a size.
    /// </summary>
    public const double DisabledPickerOpacity = 0.5d;

    // Account card
    public const double AccountAvatarSize = 44d;
    public const double AccountRowSpacing = 12d;
    public const double AccountNameFontSize = 14d;
    public const double AccountIdFontSize = 11d;
    public const double AccountBadgeSpacing = 6d;

    // Appearance theme cards
    public const double AppearanceCardSpacing = 12d;
    public const double AppearancePreviewWidth = 62d;
    public const double AppearancePreviewHeight = 40d;
    public const double AppearancePreviewCornerRadius = 6d;
    public const double AppearanceSelectionBorderThickness = 2d;
    public const double AppearanceLabelSpacing = 5d;
    public const double AppearanceLabelFontSize = 11d;
    public const double AppearanceTrafficLightSize = 3.5d;
    public const double AppearanceBarHorizontalPadding = 4d;
    public const double AppearanceBarVerticalPadding = 2.5d;
    public const double AppearanceBodyPadding = 4d;
    public const double AppearanceBodyBarSpacing = 2.5d;
    public const double AppearanceAccentBarWidth = 26d;
    public const double AppearanceAccentBarHeight = 4d;
    public const double AppearanceBlockBarWideWidth = 36d;
    public const double AppearanceBlockBarNarrowWidth = 30d;
    public const double AppearanceBlockBarHeight = 2.5d;
    public const double AppearanceBlockBarCornerRadius = 1.5d;

    // About view
    public const double AboutStackSpacing = 12d;
    public const double AboutVerticalPadding = 28d;
    public const double AboutHorizontalPadding = 16d;
    public const double AboutLogoSize = 72d;
    public const double AboutAppNameFontSize = 15d;
    public const double AboutVersionFontSize = 12d;
    public const double AboutButtonSpacing = 10d;
    public const double AboutButtonRowTopPadding = 2d;
    public const double AboutLinkSpacing = 16d;
    public const double AboutLinkFontSize = 12d;
    public const double AboutCopyrightFontSize = 11d;
    /// <summary>Number of taps on the About logo in a row that unlocks the diagnostics switches.</summary>
    public const int AboutLogoUnlockTaps = 5;

    // Diagnostics rows
    public const double DevRowSpacing = 10d;
    public const double DevRowIconColumnWidth = 20d;
    public const double DevRowTextSpacing = 2d;
    public const double DevRowTitleFontSize = 13d;
    public const double DevRowStateFontSize = 11d;
    public const double DevDividerVerticalPadding = 4d;

    // Upload-filter editor dialog
    public const double UploadFilterDialogWidth = 420d;
    public const double DialogPadding = 20d;
    public const double DialogSpacing = 14d;
    /// <summary>
    /// These dialog font sizes are SettingsMetrics' own. They differ from PreviewMetrics' members
    /// of the same names: 15 and 12 here against 15 and 13 there.
    /// </summary>
    public const double DialogTitleFontSize = 15d;
    public const double DialogBodyFontSize = 12d;
    public const double UploadFilterEditorHeight = 110d;
    public const double UploadFilterEditorCornerRadius = 6d;
    public const double DialogButtonSpacing = 10d;

    // App-lock password dialog
    public const double AppLockDialogWidth = 360d;

    // Lock screen
    public const double LockCardWidth = 300d;
    /// <summary>
    /// If this padding applies left and right, a 300-wide LockCardWidth leaves 228 for the card's
    /// content.
    /// </summary>
    public const double LockCardHorizontalPadding = 36d;
    public const double LockCardVerticalPadding = 40d;
    public const double LockCardCornerRadius = 18d;
    public const double LockBrandLogoSize = 28d;
    public const double LockBrandFontSize = 16d;
    public const double LockBrandSpacing = 8d;
    public const double LockBrandBottomPadding = 24d;
    public const double LockIconCircleSize = 60d;
    public const double LockIconGlyphSize = 26d;
    public const double LockIconBottomPadding = 16d;
    public const double LockTitleFontSize = 18d;
    public const double LockSubtitleFontSize = 13d;
    public const double LockSubtitleTopPadding = 6d;
    public const double LockSubtitleBottomPadding = 22d;
    public const double LockInputHeight = 44d;
    public const double LockInputHorizontalPadding = 14d;
    /// <summary>
    /// 10 on a 44-high input is under half the height, so the corners are rounded while the ends
    /// stay straight.
    /// </summary>
    public const double LockInputCornerRadius = 10d;
    public const double LockInputContentSpacing = 10d;
    public const double LockInputIconColumnWidth = 18d;
    public const double LockInputFontSize = 14d;
    public const double LockErrorFontSize = 12d;
    public const double LockErrorVerticalPadding = 8d;
    public const double LockUnlockButtonHeight = 42d;
    /// <summary>
    /// Half of LockUnlockButtonHeight (42), so the unlock button's ends are fully rounded.
    /// </summary>
    public const double LockUnlockButtonCornerRadius = 21d;
    public const double LockUnlockButtonFontSize = 15d;
    public const double LockShakeAmplitude = 6d;

    // Interface-zoom control
    public const double FontSizeTrackWidth = 220d;
    public const double FontSizeTrackHeight = 4d;
    public const double FontSizeTickSize = 6d;
    public const double FontSizeKnobWidth = 16d;
    public const double FontSizeKnobHeight = 24d;
    /// <summary>
    /// Half of FontSizeKnobWidth (16), so the 16 × 24 knob has fully rounded top and bottom.
    /// </summary>
    public const double FontSizeKnobCornerRadius = 8d;
    public const double FontSizeLabelFontSize = 11d;
    public const double FontSizeLabelSpacing = 6d;
}
