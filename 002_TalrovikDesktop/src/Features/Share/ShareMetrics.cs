/*
 * Holds the share screen's fixed layout numbers as compile-time constants, grouped by area: header
 * band, tab pills, selection bar, table head and columns, rows, badges, hover pill, footer, empty
 * state, status bar and toast, checkbox, notice sheet, transfer dialog with its sub-sheets,
 * receive browsing sheet and receive code gate. Nothing here is computed. Because each value is
 * `const`, it is copied into every place that reads it when that code is built. Most entries are
 * double sizes. The few int entries are counts: link line cap, code slot count, contact grid
 * columns, sort-filter columns and gate slot count. Several values only fit together, such as a
 * slot count with slot width and gap, or a label width with its offset.
 */
namespace Talrovik.Desktop.Features.Share;

public static class ShareMetrics
{
    // Shell header band
    public const double HeaderBandHeight = 54;
    public const double HeaderHorizontalPadding = 16;
    public const double HeaderVerticalPadding = 12;
    public const double HeaderSpacing = 12;
    public const double HeaderTitleFontSize = 15;
    public const double QuotaSpacing = 8;
    public const double QuotaFontSize = 12;
    /// <summary>
    /// Icon buttons are 32 square around an 18 glyph, which leaves (32 − 18) / 2 = 7 on each side
    /// when the glyph is centered.
    /// </summary>
    public const double IconButtonSize = 32;
    public const double IconButtonIconSize = 18;
    /// <summary>
    /// A radius of 8 on a 32 button rounds the corners without turning the button into a circle; a
    /// circle would need 16.
    /// </summary>
    public const double IconButtonCornerRadius = 8;

    // Tab pill group
    public const double TabTrackPadding = 3;
    public const double TabTrackCornerRadius = 9;
    public const double TabSpacing = 4;
    public const double TabHeight = 30;
    public const double TabHorizontalPadding = 10;
    public const double TabCornerRadius = 7;
    public const double TabFontSize = 13;
    public const double TabInnerSpacing = 6;
    public const double TabCountFontSize = 11;
    public const double TabCountHorizontalPadding = 5;
    /// <summary>
    /// A floor rather than a fixed size: an 11-point count still gets at least an 18 box, and with
    /// 5 padding per side a wide count can exceed it.
    /// </summary>
    public const double TabCountMinSize = 18;
    public const double TabActiveShadowBlur = 2;
    public const double TabActiveShadowOffsetY = 1;

    // Batch / selection bar
    public const double BatchBarHorizontalPadding = 16;
    public const double BatchBarSpacing = 2;
    public const double BatchCountFontSize = 12;
    public const double BatchCountTrailingPadding = 6;
    /// <summary>
    /// Same 30 as BatchMoreHeight and TabHeight; changing one alone leaves the More button and the
    /// selection-bar buttons at different heights.
    /// </summary>
    public const double SelBarButtonHeight = 30;
    public const double SelBarButtonHorizontalPadding = 9;
    public const double SelBarButtonCornerRadius = 7;
    public const double SelBarButtonIconSize = 13;
    public const double SelBarButtonSpacing = 5;
    public const double SelBarButtonFontSize = 12;
    /// <summary>
    /// The divider is a 1 × 18 line; with 4 padding on each side it takes 1 + 2 × 4 = 9 of the
    /// bar's width.
    /// </summary>
    public const double BatchDividerWidth = 1;
    public const double BatchDividerHeight = 18;
    public const double BatchDividerPadding = 4;
    public const double BatchClearMinSpacing = 8;
    public const double BatchMoreHeight = 30;
    public const double BatchMoreHorizontalPadding = 9;
    public const double BatchMoreArrowSize = 11;
    public const double BatchMoreItemIconSize = 14;

    // Table head row
    public const double TableHeadHeight = 34;
    public const double TableHeadHorizontalPadding = 16;
    public const double TableHeadFontSize = 12;
    /// <summary>
    /// The 16 slot is one wider than the 15 CheckboxSize mark, so the mark fits in it; the trailing
    /// 10 brings the slot's share of the head row to 26.
    /// </summary>
    public const double TableHeadCheckboxSlot = 16;
    public const double TableHeadCheckboxTrailingPadding = 10;

    // Table column widths (row-cell order)
    public const double ColumnStatus = 76;
    public const double ColumnSkipLogin = 84;
    public const double ColumnReceive = 72;
    public const double ColumnTraffic = 92;
    public const double ColumnAccess = 68;
    public const double ColumnExpire = 120;
    public const double ColumnReceived = 60;

    // Row body
    public const double RowHeight = 56;
    public const double RowHorizontalPadding = 16;
    public const double RowNameSpacing = 10;
    public const double RowThumbSize = 34;
    public const double RowNameFontSize = 13;
    public const double RowNameStackSpacing = 3;
    public const double RowMetaFontSize = 11;
    public const double RowNameTrailingPadding = 12;
    public const double RowCellFontSize = 12;
    public const double RowSeparatorThickness = 1;

    // Inline badges (auto-renew / long-term)
    public const double BadgeSpacing = 4;
    /// <summary>
    /// Badge icon and badge text share the same 11, so the two stay the same size inside a badge.
    /// </summary>
    public const double BadgeIconSize = 11;
    public const double BadgeFontSize = 11;
    public const double BadgeHorizontalPadding = 8;
    public const double BadgeVerticalPadding = 2;

    // Hover action pill
    public const double HoverMenuSpacing = 2;
    public const double HoverMenuHorizontalPadding = 6;
    public const double HoverMenuVerticalPadding = 5;
    public const double HoverMenuCornerRadius = 10;
    public const double HoverMenuShadowBlur = 8;
    public const double HoverMenuShadowOffsetY = 2;
    public const double HoverMenuTrailingPadding = 12;
    public const double HoverButtonSpacing = 4;
    public const double HoverButtonIconSize = 14;
    public const double HoverButtonFontSize = 11;
    public const double HoverButtonHorizontalPadding = 8;
    public const double HoverButtonVerticalPadding = 5;
    public const double HoverButtonCornerRadius = 7;
    /// <summary>
    /// Same 14 as HoverButtonIconSize, so menu icons match the hover-button icons.
    /// </summary>
    public const double ContextMenuIconSize = 14;

    // List footer
    public const double LoadMoreFooterHeight = 44;

    // Empty state
    public const double EmptyStateIconWidth = 130;

    // Status bar / toast
    public const double StatusBarFontSize = 11;
    public const double StatusBarHorizontalPadding = 12;
    public const double StatusBarVerticalPadding = 5;
    public const double ToastFontSize = 12;
    public const double ToastHorizontalPadding = 14;
    public const double ToastVerticalPadding = 9;
    /// <summary>
    /// Two bottom margins: 24 for the normal toast and 70 in DialogToastBottomMargin for the dialog
    /// variant.
    /// </summary>
    public const double ToastBottomMargin = 24;
    public const double DialogToastBottomMargin = 70;

    // Checkbox mark
    public const double CheckboxSize = 15;
    public const double CheckboxCornerRadius = 4;
    public const double CheckboxStrokeThickness = 1.5;
    public const double CheckboxCheckSize = 9;

    // Notice sheet
    public const double NoticeSheetWidth = 500;
    public const double NoticeSheetTitleBarHeight = 52;
    public const double NoticeSheetTitleBarHorizontalPadding = 20;
    public const double NoticeSheetTitleFontSize = 15;
    public const double NoticeSheetBodyHorizontalPadding = 44;
    public const double NoticeSheetBodyTopPadding = 28;
    /// <summary>
    /// The 27 glyph in a 50 circle leaves (50 − 27) / 2 = 11.5 on each side when centered.
    /// </summary>
    public const double NoticeCircleSize = 50;
    public const double NoticeCircleGlyphSize = 27;
    public const double NoticeBodySpacing = 18;
    public const double NoticeTitleFontSize = 16;
    public const double NoticeDescFontSize = 13;
    public const double NoticeButtonWidth = 126;
    public const double NoticeButtonHeight = 38;
    public const double NoticeButtonCornerRadius = 7;
    public const double NoticeButtonSpacing = 16;
    public const double NoticeFooterTopPadding = 24;
    public const double NoticeFooterBottomPadding = 28;

    // Transfer dialog
    public const double DialogWidth = 720;
    /// <summary>
    /// The agreement dialog uses a narrower width of its own, not DialogWidth.
    /// </summary>
    public const double AgreementDialogWidth = 440;
    public const double DialogStateBlockHeight = 360;
    public const double DialogHeaderHorizontalPadding = 20;
    public const double DialogHeaderVerticalPadding = 14;
    public const double DialogTitleFontSize = 14;
    public const double DialogCloseIconSize = 12;
    public const double DialogContentPadding = 20;
    public const double DialogColumnSpacing = 20;
    public const double DialogRightColumnWidth = 230;
    public const double DialogRightColumnSpacing = 12;
    /// <summary>
    /// The label offset of 104 is this 96 label width plus 8; keep the two in step if that 8 gap
    /// should stay.
    /// </summary>
    public const double DialogRowLabelWidth = 96;
    public const double DialogRowLabelOffset = 104;
    /// <summary>
    /// Font sizes are doubles, so half sizes such as 12.5 and 10.5 are allowed.
    /// </summary>
    public const double DialogRowFontSize = 12.5;
    public const double DialogHelpSlotSize = 14;
    public const double DialogHelpIconSize = 13;
    public const double DialogHelpPopoverWidth = 250;
    public const double DialogHelpPopoverPadding = 14;
    /// <summary>
    /// A 14 radio ring around a 6 dot leaves (14 − 6) / 2 = 4 between the dot and the ring's outer
    /// edge.
    /// </summary>
    public const double DialogRadioSize = 14;
    public const double DialogRadioStrokeThickness = 1.5;
    public const double DialogRadioDotSize = 6;
    public const double DialogRadioSpacing = 5;
    public const double DialogFileCardSpacing = 10;
    public const double DialogFileCardIconSize = 34;
    public const double DialogFileCardNameFontSize = 13;
    public const double DialogFileCardMetaFontSize = 11;
    public const double DialogFileCardHorizontalPadding = 12;
    public const double DialogFileCardVerticalPadding = 10;
    public const double DialogFileCardCornerRadius = 10;
    public const double DialogFileCardBottomPadding = 14;
    /// <summary>
    /// A 116 code inside a 132 box leaves (132 − 116) / 2 = 8 on each side.
    /// </summary>
    public const double DialogQrSize = 116;
    public const double DialogQrBoxSize = 132;
    public const double DialogQrBoxCornerRadius = 8;
    /// <summary>
    /// The 22 logo with 3 padding on each side covers 22 + 2 × 3 = 28 in the middle of the code.
    /// </summary>
    public const double DialogQrLogoSize = 22;
    public const double DialogQrLogoPadding = 3;
    public const double DialogQrLogoCornerRadius = 6;
    public const double DialogQrCardHorizontalPadding = 12;
    public const double DialogQrCardTopPadding = 14;
    public const double DialogQrCardBottomPadding = 10;
    public const double DialogQrCardCornerRadius = 12;
    public const double DialogLinkBoxCornerRadius = 10;
    public const double DialogLinkBoxHorizontalPadding = 12;
    public const double DialogLinkBoxVerticalPadding = 10;
    public const double DialogLinkFontSize = 12;
    /// <summary>
    /// An int line cap, not a size: link text is limited to three lines.
    /// </summary>
    public const int DialogLinkMaxLines = 3;
    public const double ChannelIconSize = 30;
    public const double ChannelStackSpacing = 5;
    public const double ChannelFontSize = 10.5;
    public const double ChannelVerticalPadding = 4;
    /// <summary>
    /// A 34 icon in a 56 cell leaves 11 on each side; neighbouring cells are 16 apart.
    /// </summary>
    public const double ReceiveChannelIconSize = 34;
    public const double ReceiveChannelCellWidth = 56;
    public const double ReceiveChannelSpacing = 16;
    public const double ReceiveChannelPanelPadding = 20;
    public const double ProtocolBannerSpacing = 8;
    public const double ProtocolBannerIconSize = 12;
    public const double ProtocolBannerFontSize = 11;
    public const double ProtocolBannerHorizontalPadding = 12;
    public const double ProtocolBannerVerticalPadding = 9;
    /// <summary>
    /// Same 720 width as DialogWidth.
    /// </summary>
    public const double ProtocolWebSheetWidth = 720;
    public const double ProtocolWebSheetHeight = 560;
    /// <summary>
    /// The 320 sheet with 20 padding on each side leaves 280 inside.
    /// </summary>
    public const double CustomCodeSheetWidth = 320;
    public const double CustomCodeSheetPadding = 20;
    /// <summary>
    /// The slot count drives the row width: four 42 slots with three 8 gaps span 4 × 42 + 3 × 8 =
    /// 192, while six would need 6 × 42 + 5 × 8 = 292, more than the 280 available.
    /// </summary>
    public const int CustomCodeSlotCount = 4;
    public const double CustomCodeSlotWidth = 42;
    public const double CustomCodeSlotHeight = 48;
    public const double CustomCodeSlotGap = 8;
    public const double CustomCodeSlotCornerRadius = 8;
    public const double CustomCodeSlotStrokeThickness = 1.5;
    public const double CustomCodeCharFontSize = 20;
    /// <summary>
    /// At 880 wide, taking away the 156 sidebar and the 220 selected panel leaves 880 − 156 − 220 =
    /// 504 for the middle, if the three sit side by side.
    /// </summary>
    public const double ContactPickerWidth = 880;
    public const double ContactPickerHeight = 600;
    public const double ContactPickerSidebarWidth = 156;
    public const double ContactPickerSelectedWidth = 220;
    public const double ContactCategoryRowHeight = 40;
    public const double ContactCategoryRowHorizontalPadding = 16;
    public const double ContactSearchHeight = 34;
    /// <summary>
    /// Two grid columns with a 12 gap split 504 into (504 − 12) / 2 = 246 per card before any
    /// padding.
    /// </summary>
    public const int ContactGridColumns = 2;
    public const double ContactGridSpacing = 12;
    public const double ContactCardAvatarSize = 40;
    public const double ContactCardCornerRadius = 8;
    public const double ContactSelectedHeaderHeight = 44;
    public const double ContactSelectedAvatarSize = 30;
    public const double FlowLimitCardWidth = 520;
    public const double FlowLimitCardCornerRadius = 12;
    public const double FlowLimitWarnIconSize = 38;
    public const double WechatQrCardWidth = 320;
    public const double WechatQrCardCornerRadius = 14;
    /// <summary>
    /// A 180 code in a 200 box leaves 10 on each side.
    /// </summary>
    public const double WechatQrSize = 180;
    public const double WechatQrBoxSize = 200;
    public const double WechatQrBoxCornerRadius = 10;
    public const double FlowDetailsWidth = 920;
    public const double FlowDetailsHeight = 520;
    public const double FlowDetailsHeaderHeight = 38;
    public const double FlowDetailsRowHeight = 52;
    public const double FlowDetailsColumnSpacing = 12;
    /// <summary>
    /// The four fixed columns take 80 + 210 + 180 + 92 = 562 of the 920 width before the 12 spacing
    /// is added.
    /// </summary>
    public const double FlowDetailsFileTypeWidth = 80;
    public const double FlowDetailsShareUrlWidth = 210;
    public const double FlowDetailsDownloadTimeWidth = 180;
    public const double FlowDetailsFileSizeWidth = 92;

    // Receive browse sheet
    public const double ReceiveSheetWidth = 640;
    public const double ReceiveSheetHeight = 580;
    public const double ReceiveNavBarHeight = 48;
    public const double ReceiveNavBarHorizontalPadding = 12;
    public const double ReceiveNavTitleFontSize = 15;
    /// <summary>
    /// The close control's hit area is fixed at 28.
    /// </summary>
    public const double ReceiveNavCloseHitSize = 28;
    public const double ReceiveHeaderHorizontalPadding = 16;
    public const double ReceiveHeaderVerticalPadding = 12;
    public const double ReceiveOwnerAvatarSize = 36;
    public const double ReceiveHeaderSpacing = 10;
    public const double ReceiveTitleFontSize = 14;
    public const double ReceiveMetaFontSize = 11;
    public const double ReceiveActionPillHeight = 28;
    public const double ReceiveActionPillHorizontalPadding = 10;
    public const double ReceiveActionPillIconSize = 11;
    public const double ReceiveActionPillFontSize = 12;
    public const double ReceiveActionPillSpacing = 6;
    public const double ReceiveToolbarHorizontalPadding = 16;
    public const double ReceiveToolbarVerticalPadding = 8;
    public const double ReceiveMoreButtonHeight = 32;
    public const double ReceiveMoreButtonHorizontalPadding = 10;
    public const double ReceiveMoreButtonCornerRadius = 8;
    public const double ReceiveFilterDotSize = 6;
    public const double ReceiveSearchHeight = 28;
    public const double ReceiveSearchFieldWidth = 170;
    public const double ReceiveCrumbSeparatorSize = 9;
    public const double ReceiveCrumbFontSize = 12;
    public const double ReceiveCrumbSpacing = 6;
    /// <summary>
    /// The circle is drawn at 18, but ReceiveSelectCircleHitSize makes the clickable area 32, so a
    /// centered hit area reaches (32 − 18) / 2 = 7 past the circle on each side.
    /// </summary>
    public const double ReceiveSelectCircleSize = 18;
    public const double ReceiveSelectCircleHitSize = 32;
    public const double ReceiveSelectCircleStrokeThickness = 1.5;
    public const double ReceiveSelectCircleCheckSize = 9;
    /// <summary>
    /// A 56 row with a 32 thumbnail leaves 12 above and below when the thumbnail is centered.
    /// </summary>
    public const double ReceiveRowHeight = 56;
    public const double ReceiveRowHorizontalPadding = 16;
    public const double ReceiveRowSpacing = 10;
    public const double ReceiveRowThumbSize = 32;
    public const double ReceiveRowThumbCornerRadius = 6;
    public const double ReceiveRowNameFontSize = 13;
    public const double ReceiveRowMetaFontSize = 11;
    public const double ReceiveRowNameStackSpacing = 3;
    public const double ReceiveRowChevronSize = 11;
    public const double ReceiveRowReportButtonSize = 30;
    public const double ReceiveRowReportButtonCornerRadius = 7;
    public const double ReceiveGridCellHeight = 160;
    public const double ReceiveGridCellCornerRadius = 10;
    public const double ReceiveGridThumbSize = 76;
    public const double ReceiveGridThumbCornerRadius = 12;
    /// <summary>
    /// Cell width is bounded to 110–150, and the minimum must not exceed the maximum. In the 640
    /// sheet, 12 padding on each side leaves 616; five minimum-width cells with four 10 gaps take
    /// 590, while six would need 710.
    /// </summary>
    public const double ReceiveGridCellMinWidth = 110;
    public const double ReceiveGridCellMaxWidth = 150;
    public const double ReceiveGridSpacing = 10;
    public const double ReceiveGridPadding = 12;
    public const double ReceiveRecentChipHeight = 26;
    public const double ReceiveRecentChipHorizontalPadding = 10;
    public const double ReceiveRecentChipIconSize = 14;
    public const double ReceiveTransferBarHorizontalPadding = 16;
    public const double ReceiveTransferBarVerticalPadding = 12;
    public const double ReceiveTransferButtonMinWidth = 72;
    public const double ReceiveTransferButtonMinHeight = 32;
    /// <summary>
    /// A top margin, whereas ToastBottomMargin and DialogToastBottomMargin are bottom margins.
    /// </summary>
    public const double ReceiveToastTopMargin = 60;
    public const double ReceiveQrCardWidth = 320;
    public const double ReceiveQrCardCornerRadius = 14;
    /// <summary>
    /// 392 minus 2 × 16 padding leaves 360; three columns with two 8 gaps get (360 − 16) / 3 ≈
    /// 114.7 each.
    /// </summary>
    public const double ReceiveSortFilterPanelWidth = 392;
    public const double ReceiveSortFilterPanelPadding = 16;
    public const int ReceiveSortFilterColumns = 3;
    public const double ReceiveSortFilterSpacing = 8;

    // Receive code gate
    public const int GateSlotCount = 4;
    public const double GateSlotWidth = 52;
    public const double GateSlotHeight = 60;
    public const double GateSlotGap = 12;
    public const double GateSlotCornerRadius = 8;
    public const double GateCharFontSize = 22;
    public const double GateSlotStrokeThickness = 1;
    /// <summary>
    /// The slot border goes from 1 to 1.5 only for the active slot.
    /// </summary>
    public const double GateSlotActiveStrokeThickness = 1.5;
    public const double GateTitleFontSize = 16;
    public const double GateTitleBottomPadding = 24;
    public const double GateBoxesBottomPadding = 12;
    public const double GateHintFontSize = 12;
    public const double GateHintBottomPadding = 28;
    public const double GateSubmitWidth = 280;
    public const double GateSubmitHeight = 44;
    public const double GateSubmitFontSize = 14;
}
