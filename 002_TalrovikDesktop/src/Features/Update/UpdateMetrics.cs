/*
 * Holds the update window's fixed layout numbers: window size and padding, checking state, status
 * block, available-update block with urgent badge and notes, action buttons, skip button and
 * download progress. All entries are double constants. DisabledButtonOpacity is a 0–1 fraction,
 * not a size.
 */
namespace Talrovik.Desktop.Features.Update;

public static class UpdateMetrics
{
    /// <summary>
    /// 460 wide with 28 padding on each side leaves 404 for content.
    /// </summary>
    public const double WindowWidth = 460;
    public const double WindowHeight = 420;
    public const double ContentHorizontalPadding = 28;
    public const double ContentTopPadding = 28;
    public const double ContentButtonsGap = 16;
    public const double ButtonsBottomPadding = 22;
    public const double CheckingSpacing = 16;
    public const double CheckingTextFontSize = 13;
    public const double StatusBlockSpacing = 14;
    public const double StatusIconSize = 48;
    public const double StatusTitleFontSize = 17;
    public const double StatusSubtitleFontSize = 12;
    public const double AvailableBlockSpacing = 12;
    public const double AvailableHeadSpacing = 8;
    public const double AvailableHeadIconSize = 22;
    public const double AvailableHeadLogoSize = 32;
    public const double AvailableTitleFontSize = 15;
    public const double AvailableCurrentFontSize = 11;
    public const double AvailableVersionLineSpacing = 1;
    public const double UrgentBadgeFontSize = 10;
    public const double UrgentBadgeHorizontalPadding = 6;
    public const double UrgentBadgeVerticalPadding = 2;
    public const double UrgentBadgeCornerRadius = 999;
    public const double NotesFontSize = 12;
    public const double DownloadDoneFontSize = 12;
    public const double DownloadDoneIconSize = 12;
    public const double ActionButtonHeight = 40;
    public const double ActionButtonCornerRadius = 8;
    public const double PrimaryButtonFontSize = 14;
    public const double SecondaryButtonFontSize = 14;
    public const double ButtonPairSpacing = 10;
    public const double ButtonStackSpacing = 8;
    /// <summary>
    /// A 0–1 fraction: disabled buttons are drawn at half opacity.
    /// </summary>
    public const double DisabledButtonOpacity = 0.5;
    public const double SkipButtonFontSize = 12;
    public const double SkipButtonTopGap = 16;
    public const double DownloadingTextFontSize = 12;
    public const double DownloadCancelFontSize = 13;
    public const double DownloadFailedFontSize = 12;
    public const double DownloadProgressHeight = 4;
    /// <summary>
    /// A minimum width of 0 lets the progress bar be as narrow as nothing at the start of a
    /// download.
    /// </summary>
    public const double DownloadProgressMinWidth = 0;
}
