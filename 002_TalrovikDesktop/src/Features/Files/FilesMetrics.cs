/*
 * Holds the fixed layout numbers for the file browser and its bars, lists, grids, sheets and
 * dialogs: sizes, paddings, spacings, corner radii, font sizes, opacities, a few ratios and
 * counts, grouped by name prefix. Every member is a public const, so the compiler copies each
 * value into the code that reads it, and an assembly built against an older value keeps that value
 * until it is recompiled. Many values are meant to line up with others, such as the repeated 32
 * heights or sums that equal a container size, yet each is a separate constant and nothing keeps
 * them in step, so related ones must be changed together.
 */
namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// Static, so it holds no state and cannot be instantiated. Nearly every member is a double. Six
/// are int because they count characters, rows, lines, dots or depth levels rather than measure
/// length, and one is a string.
/// </summary>
public static class FilesMetrics
{
    /// <summary>
    /// 56 equals ToolButtonHeight 32 plus ToolbarVerticalPadding 12 on top and bottom (32 + 24). If
    /// the button height or the padding changes, this must change too. RecentToolbarHeight repeats
    /// the same 56 as its own constant.
    /// </summary>
    public const double TopBarHeight = 56;
    public const double ToolbarHorizontalPadding = 16;
    public const double ToolbarVerticalPadding = 12;
    public const double ToolbarGroupSpacing = 10;
    public const double PaneLayoutContentSpacing = 2;
    /// <summary>
    /// 32, the same as ToolButtonHeight, IconButtonSize and SearchCapsuleHeight, so these controls
    /// share one height across the toolbar.
    /// </summary>
    public const double PaneLayoutButtonWidth = 32;
    public const double ToolbarLeftGroupSpacing = 2;
    public const double ToolbarIconGroupSpacing = 2;
    public const double ToolButtonHeight = 32;
    public const double ToolButtonHorizontalPadding = 11;
    /// <summary>
    /// 8 here and for IconButtonCornerRadius keeps tool and icon buttons the same shape. They are
    /// independent constants.
    /// </summary>
    public const double ToolButtonCornerRadius = 8;
    public const double ToolButtonIconSize = 16;
    public const double ToolButtonSpacing = 6;
    public const double ToolButtonFontSize = 13;
    public const double ToolButtonMenuArrowSize = 12;
    public const double IconButtonSize = 32;
    /// <summary>
    /// An 18 icon in the 32 IconButtonSize leaves 7 on each side.
    /// </summary>
    public const double IconButtonIconSize = 18;
    public const double IconButtonCornerRadius = 8;
    /// <summary>
    /// A 6 dot set in by 5 spans from 5 to 11 measured from the button's edge, well inside a 32
    /// button.
    /// </summary>
    public const double FilterDotSize = 6;
    public const double FilterDotInset = 5;
    public const double SearchCapsuleHeight = 32;
    /// <summary>
    /// With SearchCapsuleMaxWidth 210 this bounds a range. Keep the minimum at or below the
    /// maximum, or a clamp between them has no valid width.
    /// </summary>
    public const double SearchCapsuleMinWidth = 130;
    public const double SearchCapsuleMaxWidth = 210;
    public const double SearchCapsuleHorizontalPadding = 12;
    public const double SearchCapsuleSpacing = 8;
    public const double SearchCapsuleIconSize = 16;
    /// <summary>
    /// Same 16 as SearchCapsuleIconSize but a separate constant, so changing one leaves the other
    /// as it is.
    /// </summary>
    public const double SearchIconSize = 16;
    public const double SearchFontSize = 13;
    public const double SearchClearIconSize = 13;
    public const double SearchHistoryPanelWidth = 300;
    /// <summary>
    /// 38 is the 32 capsule height plus a gap of 6, so a taller capsule needs a larger offset for
    /// the panel to clear it.
    /// </summary>
    public const double SearchHistoryPanelOffsetY = 38;
    public const double SearchHistoryPanelCornerRadius = 12;
    public const double SearchHistoryPanelHorizontalPadding = 14;
    public const double SearchHistoryHeaderTopPadding = 12;
    public const double SearchHistoryHeaderBottomPadding = 8;
    public const double SearchHistoryPanelBottomPadding = 14;
    public const double SearchHistoryHeaderFontSize = 12;
    public const double SearchHistoryClearIconSize = 14;
    public const double SearchHistoryClearSpacing = 3;
    public const double SearchHistoryTagSpacing = 8;
    public const double SearchHistoryTagFontSize = 12;
    public const double SearchHistoryTagHorizontalPadding = 12;
    public const double SearchHistoryTagVerticalPadding = 6;
    /// <summary>
    /// Fits inside the 300 panel width less SearchHistoryPanelHorizontalPadding 14 on both sides
    /// (300 − 28 = 272).
    /// </summary>
    public const double SearchHistoryTagMaxTextWidth = 244;
    /// <summary>
    /// A count of characters, not a length. It is a separate limit from the 244 text width above,
    /// and the two are independent.
    /// </summary>
    public const int SearchHistoryTagMaxCharacters = 10;
    public const double SearchHistoryTagRemoveIconSize = 12;
    public const double SearchHistoryTagRemoveOffset = 5;
    /// <summary>
    /// Keeps the panel 8 in from an edge, independent of the 38 vertical offset.
    /// </summary>
    public const double SearchHistoryPanelEdgeInset = 8;
    public const double FilterChipFontSize = 12;
    public const double FilterChipLeadingPadding = 10;
    public const double FilterChipTrailingPadding = 6;
    public const double FilterChipVerticalPadding = 4;
    public const double FilterChipSpacing = 4;
    /// <summary>
    /// FilterChipClearIconSize 14 is larger than SearchClearIconSize 13, so the clear glyphs differ
    /// in size between the chip and the search field.
    /// </summary>
    public const double FilterChipClearIconSize = 14;
    public const double SelectionBarHorizontalPadding = 16;
    public const double SelectionBarSpacing = 4;
    public const double SelectionCountFontSize = 12;
    public const double SelectionCountTrailingPadding = 8;
    /// <summary>
    /// 28 rather than the 32 toolbar height, so selection-bar buttons sit smaller than the tool
    /// buttons. SelBar and SelectionBar are both prefixes used in this group.
    /// </summary>
    public const double SelBarButtonHeight = 28;
    public const double SelBarButtonHorizontalPadding = 10;
    public const double SelBarButtonCornerRadius = 6;
    public const double SelBarButtonIconSize = 14;
    public const double SelBarButtonSpacing = 4;
    public const double SelBarButtonFontSize = 12;
    public const double SelectionBarDividerWidth = 1;
    /// <summary>
    /// An 18-high, 1-wide divider with SelectionBarDividerPadding 4 on each side takes 9 across (1
    /// + 4 + 4).
    /// </summary>
    public const double SelectionBarDividerHeight = 18;
    public const double SelectionBarDividerPadding = 4;
    public const double SelectionCancelFontSize = 12;
    public const double SelectionMoreArrowSize = 12;
    /// <summary>
    /// 36, shorter than the 56 top bar. ReturnBarCloseIconSize 11 is one smaller than
    /// ReturnBarIconSize 12.
    /// </summary>
    public const double ReturnBarHeight = 36;
    public const double ReturnBarHorizontalPadding = 16;
    public const double ReturnBarSpacing = 6;
    public const double ReturnBarIconSize = 12;
    public const double ReturnBarFontSize = 13;
    public const double ReturnBarCloseIconSize = 11;
    public const double TextInputDialogAdvancedSpacing = 2;
    public const double TextInputDialogAdvancedFontSize = 12;
    public const double TextInputDialogAdvancedIconSize = 10;
    /// <summary>
    /// 28, the same as SelBarButtonHeight, but the two are separate constants.
    /// </summary>
    public const double UploadingBannerHeight = 28;
    public const double UploadingBannerFontSize = 12;
    /// <summary>
    /// 38, which is also SearchHistoryPanelOffsetY and RecentStatsHeight. Each is a separate
    /// constant.
    /// </summary>
    public const double BreadcrumbHeight = 38;
    public const double BreadcrumbHorizontalPadding = 16;
    public const double BreadcrumbSpacing = 2;
    public const double BreadcrumbCheckboxTrailingPadding = 8;
    public const double CrumbFontSize = 13;
    /// <summary>
    /// Caps a single crumb name at 150. The wider TimeColumnWidth 170 and LocationColumnWidth 150
    /// are separate values.
    /// </summary>
    public const double CrumbMaxNameWidth = 150;
    /// <summary>
    /// 27 equals CrumbSeparatorHitSize 19 plus CrumbSeparatorPadding 4 on both sides (19 + 8).
    /// Changing either of those values means updating this one.
    /// </summary>
    public const double CrumbSeparatorWidth = 27;
    public const double CrumbHorizontalPadding = 6;
    public const double CrumbVerticalPadding = 3;
    public const double CrumbCornerRadius = 6;
    public const double CrumbDropCornerRadius = 4;
    public const double CrumbDropHintFontSize = 11;
    public const double CrumbDropHintHorizontalPadding = 8;
    public const double CrumbDropHintVerticalPadding = 3;
    /// <summary>
    /// This is the only negative metric. Added to a vertical position in a y-down coordinate space,
    /// it places the hint 26 above that position.
    /// </summary>
    public const double CrumbDropHintOffsetY = -26;
    public const double CrumbSeparatorIconSize = 11;
    public const double CrumbSeparatorHitSize = 19;
    public const double CrumbSeparatorCornerRadius = 4;
    public const double CrumbSeparatorPadding = 4;
    public const double ShortcutPillHeight = 28;
    public const double ShortcutPillSpacing = 8;
    public const double ShortcutPillContentSpacing = 6;
    public const double ShortcutPillLeadingPadding = 8;
    public const double ShortcutPillTrailingPadding = 12;
    public const double ShortcutPillIconSize = 16;
    public const double ShortcutPillFontSize = 12;
    /// <summary>
    /// The pill parts sum to a widest width of 138: 8 leading padding + 16 icon + 6 content spacing
    /// + 96 text + 12 trailing padding.
    /// </summary>
    public const double ShortcutPillMaxTextWidth = 96;
    public const double ShortcutRowHorizontalPadding = 16;
    public const double ShortcutRowTopPadding = 10;
    public const double ShortcutRowBottomPadding = 2;
    public const double SubfolderListWidth = 220;
    public const double SubfolderRowHeight = 36;
    /// <summary>
    /// A row count, not a length. At SubfolderRowHeight 36, ten rows make 360.
    /// </summary>
    public const int SubfolderListMaxRows = 10;
    public const double SubfolderRowHorizontalPadding = 12;
    public const double SubfolderRowSpacing = 8;
    public const double SubfolderRowIconSize = 16;
    public const double SubfolderRowFontSize = 13;
    /// <summary>
    /// 172 equals SubfolderListWidth 220 minus SubfolderRowHorizontalPadding 12 on both sides, the
    /// 16 icon and the 8 spacing (220 − 24 − 16 − 8). This value drifts if any of those change.
    /// </summary>
    public const double SubfolderRowNameMaxWidth = 172;
    public const double SubfolderListStatePadding = 16;
    public const double ListHeaderHeight = 34;
    public const double ListHeaderHorizontalPadding = 16;
    public const double ListHeaderFontSize = 12;
    public const double SortIndicatorArrowWidth = 6;
    /// <summary>
    /// The arrow is wider (6) than it is tall (4). SortIndicatorArrowGap 3 is its own value and
    /// does not come from these.
    /// </summary>
    public const double SortIndicatorArrowHeight = 4;
    public const double SortIndicatorArrowGap = 3;
    public const double SortIndicatorSpacing = 4;
    /// <summary>
    /// The fixed column widths below are absolute, unlike the grid cells, which have a min/max
    /// range.
    /// </summary>
    public const double SizeColumnWidth = 110;
    public const double TimeColumnWidth = 170;
    public const double StarTimeColumnWidth = 150;
    public const double LocationColumnWidth = 150;
    public const double ReceiveStatusColumnWidth = 90;
    /// <summary>
    /// A 48 row holding the 30 ListRowThumbSize leaves 9 above and below.
    /// </summary>
    public const double ListRowHeight = 48;
    public const double ListRowHorizontalPadding = 16;
    public const double ListRowNameSpacing = 8;
    public const double ListRowThumbSize = 30;
    public const double ListRowNameFontSize = 13;
    public const double ListRowStarSize = 11;
    public const double ListRowLockSize = 10;
    public const double ListRowRemarkIconSize = 11;
    public const double ListRowMetaFontSize = 12;
    public const double ListRowSeparatorThickness = 1;
    /// <summary>
    /// A 0–1 opacity factor, not a length. The other Opacity constants further down, from 0.06 to
    /// 0.82, are on the same scale.
    /// </summary>
    public const double CutPendingOpacity = 0.45;
    public const double RowActionButtonSize = 26;
    public const double RowActionIconSize = 14;
    public const double RowActionCornerRadius = 6;
    public const double RowActionGroupSpacing = 2;
    public const double RowActionLeadingPadding = 28;
    /// <summary>
    /// RowActionLeadingPadding 28 and this 24 fade are separate values, so a fade wider than the
    /// padding is not prevented here.
    /// </summary>
    public const double RowActionFadeWidth = 24;
    public const double CheckboxSize = 15;
    public const double CheckboxCornerRadius = 4;
    public const double CheckboxStrokeThickness = 1.5;
    public const double CheckboxCheckSize = 9;
    /// <summary>
    /// The 15 checkbox plus 6 on each side gives a hit target 27 wide.
    /// </summary>
    public const double CheckboxHitPaddingHorizontal = 6;
    /// <summary>
    /// Adding 16 above and below the 15 checkbox gives 47, one less than ListRowHeight 48. A taller
    /// hit padding or a shorter row would make the target exceed the row.
    /// </summary>
    public const double CheckboxHitPaddingVertical = 16;
    /// <summary>
    /// Together with GridCellMaxWidth 140 this is a width range. The minimum still fits
    /// GridThumbSize 76 plus GridCellHorizontalPadding 6 on both sides (88).
    /// </summary>
    public const double GridCellMinWidth = 108;
    public const double GridCellMaxWidth = 140;
    public const double GridSpacing = 8;
    public const double GridHorizontalPadding = 16;
    public const double GridTopPadding = 8;
    public const double GridBottomPadding = 16;
    /// <summary>
    /// Top padding 12, bottom padding 10, the 76 thumbnail and one 8 stack gap use 106 of the 152,
    /// leaving 46.
    /// </summary>
    public const double GridCellHeight = 152;
    public const double GridThumbSize = 76;
    public const double GridCellStackSpacing = 8;
    public const double GridCellTextSpacing = 2;
    public const double GridCellTopPadding = 12;
    public const double GridCellBottomPadding = 10;
    public const double GridCellHorizontalPadding = 6;
    public const double GridCellCornerRadius = 10;
    public const double GridCellNameFontSize = 12;
    /// <summary>
    /// An int line count, not a height.
    /// </summary>
    public const int GridCellNameMaxLines = 2;
    public const double GridCellMetaFontSize = 10;
    public const double GridCellStarSize = 12;
    /// <summary>
    /// 7, smaller than ListRowScoreStarSize 10, so score stars are sized separately for the grid
    /// and the list.
    /// </summary>
    public const double GridCellScoreStarSize = 7;
    public const double GridCellScoreTrailingPadding = 2;
    public const double GridCellScoreTopPadding = 6;
    public const double GridCellDurationFontSize = 9;
    public const double GridCellDurationHorizontalPadding = 5;
    public const double GridCellDurationVerticalPadding = 1;
    public const double GridCellDurationBottomPadding = 2;
    public const double GridCellActionBarCornerRadius = 8;
    public const double GridCellActionBarHorizontalPadding = 3;
    public const double GridCellActionBarVerticalPadding = 2;
    public const double GridCellActionBarBottomPadding = 3;
    public const double GridCellWatchFontSize = 10;
    public const double GridCellWatchIconSize = 7;
    public const double ListRowScoreStarSize = 10;
    /// <summary>
    /// Plain factors, not lengths. For example, 0.58 × 10 = 5.8 and 1.16 × 10 = 11.6 for a size of
    /// 10, or 4.06 and 8.12 for a size of 7.
    /// </summary>
    public const double ScoreStarOverlapRatio = 0.58;
    public const double ScoreStarOutlineRatio = 1.16;
    public const double WatchDividerWidth = 1;
    public const double WatchDividerHeight = 11;
    public const double WatchDividerHorizontalPadding = 2;
    public const double ListRowWatchIconSize = 8;
    public const double ReceiveStatusDotSize = 9;
    public const double StatusBarFontSize = 11;
    public const double StatusBarHorizontalPadding = 12;
    public const double StatusBarVerticalPadding = 5;
    public const double ToastFontSize = 13;
    public const double ToastHorizontalPadding = 16;
    public const double ToastVerticalPadding = 9;
    public const double ToastBottomMargin = 48;
    public const double MoveProgressSpacing = 10;
    public const double MoveProgressBarWidth = 140;
    public const double MoveProgressBarHeight = 4;
    public const double DropOverlayCornerRadius = 12;
    public const double DropOverlayBorderThickness = 2;
    public const double DropOverlayScrimOpacity = 0.06;
    public const double DropOverlayCardSpacing = 12;
    public const double DropOverlayIconSize = 48;
    public const double DropOverlayFontSize = 15;
    public const double DropOverlayCardPadding = 28;
    public const double DropOverlayCardCornerRadius = 14;
    /// <summary>
    /// The only string constant. The whole shadow is held as one text value instead of separate
    /// numeric fields.
    /// </summary>
    public const string DropOverlayCardShadow = "0 4 16 0 #1F000000";
    public const double BackToTopSize = 36;
    public const double BackToTopIconSize = 14;
    public const double BackToTopMargin = 20;
    public const double LabelChipFontSize = 10;
    public const double LabelChipHorizontalPadding = 6;
    public const double LabelChipVerticalPadding = 2;
    public const double LabelChipStrokeThickness = 0.5;
    /// <summary>
    /// An int cap on how many dots are counted, not a size.
    /// </summary>
    public const int GridLabelDotMaxCount = 3;
    public const double EmptyStateIconWidth = 130;
    /// <summary>
    /// A small type ramp. FontHeadline and FontBody share 13 but are distinct constants, so
    /// changing one leaves the other at 13.
    /// </summary>
    public const double FontHeadline = 13;
    public const double FontBody = 13;
    public const double FontCallout = 12;
    public const double FontSubheadline = 11;
    public const double FontCaption = 10;
    /// <summary>
    /// A 480 width minus TextInputDialogPadding 24 on both sides leaves 432 for content.
    /// </summary>
    public const double TextInputDialogWidth = 480;
    public const double TextInputDialogPadding = 24;
    public const double TextInputDialogSpacing = 16;
    public const double TextInputDialogTitleFontSize = 15;
    public const double TextInputDialogFieldMinHeight = 36;
    public const double TextInputDialogFieldVerticalPadding = 6;
    /// <summary>
    /// An int count of lines, not a height.
    /// </summary>
    public const int TextInputDialogFieldMaxLines = 6;
    /// <summary>
    /// A multiplier on a font size, not a length. For example, 13 × 1.5 = 19.5 per line.
    /// </summary>
    public const double TextInputDialogLineHeightFactor = 1.5;
    public const double TextInputDialogFieldHorizontalPadding = 12;
    public const double TextInputDialogFieldCornerRadius = 8;
    public const double TextInputDialogFieldSpacing = 8;
    public const double TextInputDialogClearIconSize = 12;
    public const double TextInputDialogClearButtonSize = 20;
    public const double TextInputDialogSuffixFontSize = 13;
    public const double TextInputDialogButtonSpacing = 12;
    public const double TextInputDialogButtonHeight = 36;
    public const double TextInputDialogButtonCornerRadius = 8;
    public const double TextInputDialogButtonFontSize = 13;
    /// <summary>
    /// The sheet widths below are fixed. Some sheets also have a fixed height, and the others have
    /// only a width here.
    /// </summary>
    public const double SuffixFilterSheetWidth = 400;
    public const double MoveConflictSheetWidth = 440;
    public const double SecurityVerifySheetWidth = 420;
    public const double RatingSheetWidth = 360;
    public const double RatingSheetHorizontalPadding = 20;
    public const double RatingSheetHeaderTopPadding = 16;
    public const double RatingSheetHeaderBottomPadding = 8;
    public const double RatingSheetTitleFontSize = 15;
    public const double RatingSheetCloseIconSize = 12;
    public const double RatingSheetFileRowSpacing = 8;
    public const double RatingSheetFileIconSize = 22;
    public const double RatingSheetFileNameFontSize = 12;
    public const double RatingSheetFileRowBottomPadding = 14;
    /// <summary>
    /// 28, the same as RatingSheetStarsVerticalPadding, but the two are separate constants.
    /// </summary>
    public const double RatingSheetStarSize = 28;
    public const double RatingSheetStarsVerticalPadding = 28;
    public const double RatingSheetFooterVerticalPadding = 12;
    public const double RatingSheetDoneButtonMinWidth = 88;
    public const double CloudAddSheetWidth = 620;
    public const double FolderPickerSheetWidth = 560;
    public const double FolderPickerSheetHeight = 540;
    public const double LabelDialogSheetWidth = 420;
    public const double LabelDialogSheetHeight = 480;
    public const double CoverPickerSheetWidth = 560;
    public const double CoverPickerSheetHeight = 560;
    public const double FilePropertiesSheetWidth = 460;
    public const double FilePropertiesSheetHeight = 600;
    public const double DetailSidebarWidth = 290;
    public const double DetailSidebarHeaderHeight = 34;
    public const double PagerReceiveNoteMinWidth = 1250;
    public const double DetailSidebarHorizontalPadding = 16;
    /// <summary>
    /// 980 is the widest sheet in this class, wider than BatchRenameWidth 960.
    /// </summary>
    public const double DuplicateFilesSheetWidth = 980;
    public const double DuplicateFilesSheetHeight = 560;
    public const double TreeExportOptionsWidth = 640;
    public const double TreeExportOptionsHeight = 330;
    public const double TreeExportHeaderHorizontalPadding = 22;
    public const double TreeExportHeaderVerticalPadding = 15;
    public const double TreeExportHeaderSpacing = 10;
    public const double TreeExportHeaderIconSize = 18;
    public const double TreeExportTitleFontSize = 15;
    public const double TreeExportCountFontSize = 11;
    public const double TreeExportCountPillHorizontalPadding = 7;
    public const double TreeExportCountPillVerticalPadding = 2;
    public const double TreeExportCloseIconSize = 12;
    public const double TreeExportNoticeHorizontalPadding = 18;
    public const double TreeExportNoticeVerticalPadding = 13;
    public const double TreeExportNoticeSpacing = 10;
    public const double TreeExportNoticeIconSize = 14;
    public const double TreeExportNoticeFontSize = 12;
    public const double TreeExportBodySpacing = 20;
    public const double TreeExportDepthSpacing = 10;
    public const double TreeExportDepthPickerWidth = 88;
    /// <summary>
    /// An int depth bound, not a length. Together with TreeExportDepthPickerWidth 88, it is the
    /// only depth limit here.
    /// </summary>
    public const int TreeExportMaxDepth = 25;
    public const double TreeExportBodyFontSize = 14;
    public const double TreeExportTargetFontSize = 11;
    public const double TreeExportActionSpacing = 12;
    public const double TreeExportActionVerticalPadding = 16;
    public const double TreeExportActionWidth = 96;
    public const double TreeExportResultWidth = 560;
    public const double TreeExportResultHeight = 520;
    public const double TreeExportResultPadding = 20;
    public const double TreeExportResultHeaderVerticalPadding = 16;
    public const double TreeExportResultFooterVerticalPadding = 14;
    public const double TreeExportResultFontSize = 12;
    public const double TreeExportResultBodyPadding = 16;
    public const double BatchRenameWidth = 960;
    public const double BatchRenameHeight = 640;
    /// <summary>
    /// 380 of the 960 BatchRenameWidth leaves 580 for the other column.
    /// </summary>
    public const double BatchRenameRulesWidth = 380;
    public const double BatchRenameChromeHorizontalPadding = 20;
    public const double BatchRenameHeaderVerticalPadding = 16;
    public const double BatchRenameFooterVerticalPadding = 12;
    public const double BatchRenameHeaderSpacing = 12;
    public const double BatchRenameFooterSpacing = 12;
    public const double BatchRenameSubmitMinWidth = 64;
    public const double BatchRenameRestoreMinWidth = 72;
    public const double BatchRenameColumnHorizontalPadding = 24;
    public const double BatchRenameColumnTopPadding = 20;
    public const double BatchRenameCardHorizontalPadding = 16;
    public const double BatchRenameCardVerticalPadding = 14;
    public const double BatchRenameCardCornerRadius = 10;
    public const double BatchRenameNameLineSpacing = 10;
    public const double BatchRenamePreviewRowSpacing = 12;
    public const double BatchRenameTagHorizontalPadding = 7;
    public const double BatchRenameTagVerticalPadding = 3;
    public const double BatchRenameTagCornerRadius = 5;
    public const double BatchRenameRowIconSize = 22;
    public const double BatchRenameSelectedBorderThickness = 1.5;
    /// <summary>
    /// A 0–1 factor used together with the 1.5 border thickness above. It is not a size.
    /// </summary>
    public const double BatchRenameSelectedBorderOpacity = 0.65;
    public const double BatchRenameRulesPadding = 20;
    public const double BatchRenameRulesSpacing = 16;
    public const double BatchRenameRuleCardPadding = 16;
    public const double BatchRenameRuleCardCornerRadius = 12;
    public const double BatchRenameChipHeight = 34;
    public const double BatchRenameManualEditSuffixSpacing = 6;
    public const double BatchRenameManualEditSuffixMaxWidth = 120;
    public const double BatchRenameFormLabelWidth = 68;
    public const double BatchRenameFormRowSpacing = 10;
    public const double BatchRenameNumberFieldWidth = 70;
    public const double BatchRenameTextFieldHeight = 30;
    public const double BatchRenameTextFieldHorizontalPadding = 10;
    public const double BatchRenameTextFieldCornerRadius = 6;
    /// <summary>
    /// A maximum, not a fixed width, unlike most widths in this group.
    /// </summary>
    public const double BatchRenameCsvButtonMaxWidth = 180;
    public const double BatchRenameCsvDialogWidth = 880;
    public const double BatchRenameCsvDialogHeight = 560;
    public const double BatchRenameCsvIndexColumnWidth = 44;
    public const double BatchRenameCsvColumnSpacing = 12;
    /// <summary>
    /// Opacities 0.5 here and 0.75 for the toast below are on the 0–1 scale, not pixel values.
    /// </summary>
    public const double BatchRenameCsvStripeOpacity = 0.5;
    public const double BatchRenameToastBottomMargin = 60;
    public const double BatchRenameToastHorizontalPadding = 16;
    public const double BatchRenameToastVerticalPadding = 8;
    public const double BatchRenameToastOpacity = 0.75;
    public const double RecentToolbarHeight = 56;
    public const double RecentToolbarSpacing = 10;
    public const double RecentTabSpacing = 6;
    public const double RecentTabHeight = 28;
    public const double RecentSmallIconButtonSize = 30;
    /// <summary>
    /// 38, equal to BreadcrumbHeight but set independently.
    /// </summary>
    public const double RecentStatsHeight = 38;
    public const double RecentDateHeaderHeight = 36;
    public const double RecentDateHeaderBgOpacity = 0.5;
    public const double RecentRowHorizontalPadding = 16;
    public const double RecentRowVerticalPadding = 10;
    public const double RecentRowSpacing = 10;
    public const double RecentSingleThumbSize = 46;
    public const double RecentGridThumbSize = 56;
    /// <summary>
    /// 26, the smallest of the Recent thumbnail sizes. The 46, 56, 26 and 32 values are each set
    /// separately.
    /// </summary>
    public const double RecentMultiFileThumbSize = 26;
    public const double RecentSheetThumbSize = 32;
    public const double RecentSheetWidth = 480;
    public const double RecentSheetHeight = 560;
    public const double RecentBehaviorTagHorizontalPadding = 7;
    public const double RecentBehaviorTagVerticalPadding = 2;
    public const double RecentBehaviorTagCornerRadius = 5;
    public const double RecentLoadMoreHeight = 40;
    public const double RecentStateIconSize = 42;
    public const double RecentStateButtonHeight = 32;
    /// <summary>
    /// 15, the same as CheckboxSize, but a separate constant.
    /// </summary>
    public const double RecentCheckboxSize = 15;
    public const double RecentToastHorizontalPadding = 14;
    public const double RecentToastVerticalPadding = 9;
    public const double RecentToastBottomMargin = 24;
    public const double RecentToastOpacity = 0.82;
    public const double ArchiveSheetWidth = 640;
    public const double ArchiveSheetHeight = 560;
    public const double ArchiveHeaderHorizontalPadding = 20;
    public const double ArchiveHeaderTopPadding = 16;
    public const double ArchiveHeaderBottomPadding = 14;
    public const double ArchiveHeaderIconSize = 22;
    public const double ArchiveRowHeight = 46;
    public const double ArchiveRowHorizontalPadding = 20;
    public const double ArchiveRowSpacing = 10;
    public const double ArchiveRowIconSize = 30;
    /// <summary>
    /// 56 here is an inset, set independently of the row padding 20 and icon 30 in this group.
    /// </summary>
    public const double ArchiveRowDividerInset = 56;
    public const double ArchivePasswordFieldWidth = 260;
    public const double ArchivePasswordFieldHeight = 36;
    public const double ArchiveAddProgressWidth = 240;
    public const double ArchiveAddOverlayPadding = 28;
    public const double ArchiveAddOverlayCornerRadius = 14;
    public const double ShortcutHelpCardWidth = 700;
    /// <summary>
    /// The maximum height 620 and ShortcutHelpCardVerticalMargin 24 are separate values. The margin
    /// is not subtracted here.
    /// </summary>
    public const double ShortcutHelpCardMaxHeight = 620;
    public const double ShortcutHelpCardPadding = 24;
    public const double ShortcutHelpCardCornerRadius = 16;
    public const double ShortcutHelpCardVerticalMargin = 24;
    public const double ShortcutHelpShadowBlur = 30;
    public const double ShortcutHelpShadowOffsetY = 10;
    public const double ShortcutHelpCloseSize = 24;
    public const double ShortcutHelpKeycapHeight = 22;
    public const double ShortcutHelpKeycapMinWidth = 22;
    public const double ShortcutHelpKeycapHorizontalPadding = 7;
    public const double ShortcutHelpKeycapCornerRadius = 5;
    public const double RemarkEditorWidth = 760;
    public const double RemarkEditorHeight = 640;
    /// <summary>
    /// The 56 header plus the 64 RemarkFooterHeight take 120 of the 640 RemarkEditorHeight, leaving
    /// 520.
    /// </summary>
    public const double RemarkHeaderHeight = 56;
    public const double RemarkTitleFontSize = 17;
    public const double RemarkCloseFontSize = 13;
    public const double RemarkQuoteTopMargin = 12;
    public const double RemarkQuoteHorizontalMargin = 22;
    public const double RemarkQuoteVerticalPadding = 10;
    public const double RemarkQuoteHorizontalPadding = 12;
    public const double RemarkQuoteCornerRadius = 6;
    public const double RemarkQuoteFontSize = 13;
    /// <summary>
    /// 20.8 equals RemarkQuoteFontSize 13 × 1.6. It is stored as a number, so it does not follow a
    /// change to the font size.
    /// </summary>
    public const double RemarkQuoteLineHeight = 20.8;
    /// <summary>
    /// 76, a cap on the quote height, set independently of the 20.8 line height and the 10 vertical
    /// padding.
    /// </summary>
    public const double RemarkQuoteMaxHeight = 76;
    public const double RemarkQuoteAccentWidth = 3;
    public const double RemarkToolbarHorizontalPadding = 14;
    public const double RemarkToolbarVerticalPadding = 8;
    public const double RemarkToolbarSpacing = 2;
    public const double RemarkToolButtonSize = 34;
    public const double RemarkToolButtonCornerRadius = 7;
    public const double RemarkToolIconSize = 20;
    public const double RemarkToolLetterFontSize = 18;
    public const double RemarkToolSeparatorHeight = 20;
    public const double RemarkToolSeparatorMargin = 6;
    public const double RemarkEditorPadding = 22;
    public const double RemarkEditorFontSize = 14;
    /// <summary>
    /// 23.8 equals RemarkEditorFontSize 14 × 1.7. It is also stored as a number rather than
    /// computed.
    /// </summary>
    public const double RemarkEditorLineHeight = 23.8;
    public const double RemarkFooterHeight = 64;
    public const double RemarkFooterHorizontalPadding = 22;
    public const double RemarkFooterSpacing = 12;
    public const double RemarkTipSpacing = 7;
    public const double RemarkTipBadgeSize = 16;
    public const double RemarkTipBadgeStroke = 1.4;
    public const double RemarkFooterButtonHeight = 40;
    public const double RemarkFooterButtonHorizontalPadding = 22;
    public const double RemarkFooterButtonCornerRadius = 8;
    public const double RemarkFooterButtonFontSize = 14;
    /// <summary>
    /// An extra 4 on top of the footer sizes above, kept as its own value.
    /// </summary>
    public const double RemarkSaveExtraMargin = 4;
    public const double RemarkColorPopupWidth = 148;
    public const double RemarkLinkPopupWidth = 280;
    public const double RemarkPopupPadding = 8;
    public const double RemarkPopupCornerRadius = 8;
    public const double RemarkSwatchSize = 20;
    /// <summary>
    /// 34, the same as RemarkToolButtonSize, but a separate constant.
    /// </summary>
    public const double RemarkLinkInputHeight = 34;
}
