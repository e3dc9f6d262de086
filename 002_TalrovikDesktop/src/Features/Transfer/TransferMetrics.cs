/*
 * Holds the transfer screen's fixed layout numbers as compile-time constants in five groups:
 * header band with kind switcher, toolbar and search; group bar with pills, total speed,
 * high-speed bar and boost capsule; list columns and rows; confirm dialog; and detail panel with
 * stats, failure box and block table. Most entries are sizes. The Opacity entries are fractions
 * from 0 to 1, and StatusFailedMaxLines is an int line count. Being `const`, each value is copied
 * into the code that reads it when that code is built.
 */
namespace Talrovik.Desktop.Features.Transfer;

public static class TransferMetrics
{
    //---------- header band ----------
    public const double HeaderSpacing = 12;
    public const double HeaderHorizontalPadding = 12;
    public const double HeaderVerticalPadding = 10;
    public const double KindSwitcherPadding = 2;
    public const double KindSwitcherCornerRadius = 9;
    public const double KindSwitcherSpacing = 2;
    public const double KindTabSpacing = 5;
    /// <summary>
    /// A 15 icon beside 13-point text, 5 apart, within 12 × 6 padding.
    /// </summary>
    public const double KindTabIconSize = 15;
    public const double KindTabFontSize = 13;
    public const double KindTabHorizontalPadding = 12;
    public const double KindTabVerticalPadding = 6;
    public const double KindTabCornerRadius = 7;
    /// <summary>
    /// The count badge uses 10-point text with 5 × 1 padding.
    /// </summary>
    public const double KindBadgeFontSize = 10;
    public const double KindBadgeHorizontalPadding = 5;
    public const double KindBadgeVerticalPadding = 1;
    public const double ToolbarGroupCornerRadius = 6;
    public const double ToolbarDividerHeight = 14;
    public const double ToolbarButtonSpacing = 4;
    public const double ToolbarButtonIconSize = 13;
    public const double ToolbarButtonFontSize = 11;
    public const double GlobalButtonHorizontalPadding = 10;
    public const double GlobalButtonVerticalPadding = 7;
    public const double BatchButtonVerticalPadding = 6;
    /// <summary>
    /// Fixed search width of 190; the icon, text and clear glyph share it after 8 horizontal
    /// padding on each side.
    /// </summary>
    public const double SearchFieldWidth = 190;
    public const double SearchFieldSpacing = 6;
    public const double SearchIconSize = 14;
    public const double SearchFontSize = 12;
    public const double SearchClearIconSize = 11;
    public const double SearchFieldHorizontalPadding = 8;
    public const double SearchFieldVerticalPadding = 6;
    public const double SearchFieldCornerRadius = 6;
    /// <summary>
    /// A 0–1 fraction: 0.16 fills the match highlight at about one sixth of full strength.
    /// </summary>
    public const double SearchHighlightBackgroundOpacity = 0.16;

    //---------- group bar ----------
    public const double GroupBarSpacing = 8;
    public const double TotalSpeedIconSize = 13;
    public const double TotalSpeedFontSize = 12;
    public const double TotalSpeedIconTextSpacing = 5;
    public const double TotalSpeedHorizontalPadding = 10;
    public const double TotalSpeedVerticalPadding = 5;
    public const double TotalSpeedCornerRadius = 8;
    public const double GroupBarHorizontalPadding = 12;
    public const double GroupBarBottomPadding = 8;
    public const double GroupPillsPadding = 2;
    public const double GroupPillsCornerRadius = 8;
    public const double GroupPillsSpacing = 2;
    public const double GroupPillSpacing = 6;
    public const double GroupPillFontSize = 12;
    public const double GroupPillCountFontSize = 10;
    public const double GroupPillCountHorizontalPadding = 5;
    public const double GroupPillCountVerticalPadding = 1;
    public const double GroupPillCountCornerRadius = 4;
    public const double GroupPillHorizontalPadding = 12;
    public const double GroupPillVerticalPadding = 5;
    public const double GroupPillCornerRadius = 6;
    /// <summary>
    /// A small shadow: radius 1, shifted down 1.
    /// </summary>
    public const double GroupPillShadowRadius = 1;
    public const double GroupPillShadowOffsetY = 1;
    public const double HighSpeedBarSpacing = 6;
    public const double HighSpeedBarIconSize = 11;
    public const double HighSpeedBarFontSize = 12;
    public const double HighSpeedBarHorizontalPadding = 10;
    public const double HighSpeedBarVerticalPadding = 5;
    public const double HighSpeedBarCornerRadius = 8;
    /// <summary>
    /// A 0–1 fraction: the high-speed bar's background is drawn at one tenth strength.
    /// </summary>
    public const double HighSpeedBarBackgroundOpacity = 0.1;
    public const double BoostCapsuleSpacing = 4;
    /// <summary>
    /// An 8 icon in a 14 dot leaves (14 − 8) / 2 = 3 on each side when centered.
    /// </summary>
    public const double BoostCapsuleIconSize = 8;
    public const double BoostCapsuleDotSize = 14;
    public const double BoostCapsuleFontSize = 11;
    public const double BoostCapsuleHorizontalPadding = 9;
    public const double BoostCapsuleVerticalPadding = 3;
    public const double BoostCapsuleCornerRadius = 10;

    //---------- list ----------
    public const double TimeColumnWidth = 130;
    public const double StatusColumnWidth = 180;
    public const double SizeColumnWidth = 80;
    public const double ActionColumnWidth = 100;
    /// <summary>
    /// A 44 row with a 26 type icon leaves (44 − 26) / 2 = 9 above and below when the icon is
    /// centered.
    /// </summary>
    public const double ListRowHeight = 44;
    public const double ListHorizontalInset = 16;
    public const double ListHeaderHeight = 30;
    public const double ListHeaderFontSize = 12;
    /// <summary>
    /// Two 6 × 4 arrows with a 3 gap stack to 4 + 3 + 4 = 11 tall, if drawn one above the other.
    /// </summary>
    public const double SortIndicatorArrowWidth = 6;
    public const double SortIndicatorArrowHeight = 4;
    public const double SortIndicatorArrowGap = 3;
    public const double SortIndicatorSpacing = 4;
    public const double RowNameSpacing = 8;
    public const double RowTypeIconSize = 26;
    public const double RowNameColumnSpacing = 1;
    public const double RowNameFontSize = 13;
    public const double RowSubtitleFontSize = 10;
    public const double RowSizeFontSize = 12;
    public const double StatusCellSpacing = 3;
    public const double StatusMetaSpacing = 4;
    public const double StatusMetaFontSize = 10;
    public const double StatusIconSize = 13;
    public const double StatusFailedFontSize = 11;
    /// <summary>
    /// An int line count, not a size: the failure text gets at most two lines.
    /// </summary>
    public const int StatusFailedMaxLines = 2;
    public const double StatusCompletedFontSize = 12;
    public const double RowProgressBarHeight = 4;
    public const double ActionCellSpacing = 6;
    public const double ActionButtonIconSize = 13;
    /// <summary>
    /// A 13 icon in a 22 button leaves 4.5 on each side; three buttons with two 6 gaps take 3 × 22
    /// + 2 × 6 = 78 of the 100 action column.
    /// </summary>
    public const double ActionButtonSize = 22;
    public const double ActionButtonCornerRadius = 5;

    //---------- confirm dialog ----------
    public const double ConfirmDialogWidth = 360;
    public const double ConfirmDialogCornerRadius = 12;
    public const double ConfirmDialogPadding = 20;
    public const double ConfirmDialogTitleFontSize = 15;
    public const double ConfirmDialogBodyFontSize = 12;

    //---------- detail panel ----------
    public const double DetailPanelWidth = 520;
    public const double DetailPanelHeight = 640;
    public const double DetailPanelCornerRadius = 12;
    /// <summary>
    /// 480 is DetailPanelWidth 520 minus DetailContentPadding 20 on each side; change the three
    /// together.
    /// </summary>
    public const double DetailContentWidth = 480;
    public const double DetailContentPadding = 20;
    public const double DetailSectionSpacing = 20;
    public const double DetailTitleBarHorizontalPadding = 20;
    public const double DetailTitleBarVerticalPadding = 14;
    public const double DetailTitleFontSize = 16;
    public const double DetailCloseIconSize = 13;
    public const double DetailMissingFontSize = 13;
    public const double DetailHeaderSpacing = 14;
    public const double DetailHeaderIconSize = 52;
    public const double DetailHeaderColumnSpacing = 8;
    public const double DetailHeaderTitleFontSize = 15;
    public const double DetailHeaderMetaFontSize = 12;
    public const double DetailProgressBarHeight = 6;
    public const double DetailStatCardSpacing = 12;
    public const double DetailStatCardInnerSpacing = 6;
    /// <summary>
    /// The large 30-point value sits above a 12-point label in each stat card.
    /// </summary>
    public const double DetailStatValueFontSize = 30;
    public const double DetailStatLabelFontSize = 12;
    public const double DetailStatCardVerticalPadding = 22;
    public const double DetailStatCardCornerRadius = 10;
    public const double DetailFailureSpacing = 8;
    public const double DetailFailureTitleFontSize = 14;
    public const double DetailFailureBodyFontSize = 13;
    public const double DetailFailurePadding = 12;
    public const double DetailFailureCornerRadius = 8;
    /// <summary>
    /// Both are 0–1 fractions: the failure box's fill at 0.08 and its border at 0.18, so the border
    /// is the more visible of the two.
    /// </summary>
    public const double DetailFailureBackgroundOpacity = 0.08;
    public const double DetailFailureBorderOpacity = 0.18;
    public const double DetailBlocksSpacing = 12;
    public const double DetailBlocksTitleFontSize = 14;
    public const double DetailBarHeight = 16;
    public const double DetailBarSpacing = 8;
    public const double DetailBarCornerRadius = 4;
    /// <summary>
    /// Bar opacities named after TransferBlockState members: completed 0.85, failed 0.7, waiting
    /// 0.4, so completed blocks draw strongest and waiting ones faintest.
    /// </summary>
    public const double DetailBarCompletedOpacity = 0.85;
    public const double DetailBarWaitingOpacity = 0.4;
    public const double DetailBarFailedOpacity = 0.7;
    public const double DetailSpeedColumnWidth = 120;
    public const double DetailDoneColumnWidth = 110;
    public const double DetailBlockHeaderFontSize = 12;
    public const double DetailBlockHeaderVerticalPadding = 8;
    public const double DetailBlockRowFontSize = 13;
    public const double DetailBlockRowVerticalPadding = 9;
    /// <summary>
    /// The block table's viewport has a fixed height of 190 and does not grow with the rows.
    /// </summary>
    public const double DetailBlockTableViewportHeight = 190;
    public const double DetailLoadMoreFontSize = 12;
    public const double DetailLoadMoreVerticalPadding = 10;
    public const double DetailFooterSpacing = 8;
    public const double DetailFooterRowSpacing = 4;
    public const double DetailFooterFontSize = 12;
    public const double DetailFooterTopPadding = 4;
}
