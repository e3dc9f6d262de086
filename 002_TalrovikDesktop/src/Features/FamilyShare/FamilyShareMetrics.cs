/*
 * Holds fixed layout numbers for the family-share screens, grouped by name prefix: top bar, list
 * table, grids, detail view, manage sheet, picker, dialogs, report form and permission grid. Most
 * are doubles for paddings, spacings, sizes, corner radii and font sizes. The int members are
 * counts or a length limit, and the two Ratio members are fractions rather than sizes. No value is
 * derived from another, so numbers that must stay related have to be kept in step by hand. Each is
 * a public const that C# copies into calling code at compile time, so another assembly keeps an
 * old value until it is rebuilt.
 */
namespace Talrovik.Desktop.Features.FamilyShare;

/// <summary>
/// A static class cannot be instantiated, and it holds nothing but constants.
/// </summary>
public static class FamilyShareMetrics
{
    public const double TopBarHorizontalPadding = 16;
    public const double TopBarVerticalPadding = 12;
    public const double TopBarSpacing = 12;
    /// <summary>
    /// At 2, the gap inside the icon group is far tighter than the 12 used between the other top
    /// bar items.
    /// </summary>
    public const double TopBarIconGroupSpacing = 2;
    /// <summary>
    /// IconButtonSize, PrimaryButtonHeight and SearchHeight are all 32, so these controls are the
    /// same height. An 18 icon in a 32 button leaves 32 − 18 = 14, which is 7 per side.
    /// </summary>
    public const double IconButtonSize = 32;
    public const double IconButtonIconSize = 18;
    public const double IconButtonCornerRadius = 8;
    public const double PrimaryButtonHeight = 32;
    public const double PrimaryButtonHorizontalPadding = 11;
    public const double PrimaryButtonCornerRadius = 8;
    public const double PrimaryButtonSpacing = 6;
    public const double PrimaryButtonIconSize = 15;
    public const double PrimaryButtonFontSize = 13;
    public const double PrimaryButtonArrowSize = 12;
    /// <summary>
    /// The menu width of 220 is the same as DetailSubfolderPanelWidth.
    /// </summary>
    public const double PrimaryMenuWidth = 220;
    public const double PrimaryMenuPadding = 6;
    public const double PrimaryMenuItemSpacing = 2;
    public const double MenuRowSpacing = 10;
    public const double MenuRowIconSize = 15;
    /// <summary>
    /// A 15 icon in a 22 slot leaves 7 of spare width, so row text stays aligned whatever the
    /// icon's own width.
    /// </summary>
    public const double MenuRowIconSlotWidth = 22;
    public const double MenuRowFontSize = 13;
    public const double MenuRowHorizontalPadding = 8;
    public const double MenuRowVerticalPadding = 7;
    public const double MenuRowCornerRadius = 6;
    public const double TabSpacing = 4;
    /// <summary>
    /// If the track padding of 3 applies on both sides, a 28 tab gives a 34-tall track: 28 + 2 × 3
    /// = 34.
    /// </summary>
    public const double TabHeight = 28;
    public const double TabHorizontalPadding = 14;
    public const double TabCornerRadius = 7;
    public const double TabFontSize = 13;
    public const double TabTrackPadding = 3;
    public const double TabTrackCornerRadius = 9;
    /// <summary>
    /// The shadow has only a blur and a vertical offset. No horizontal offset is defined.
    /// </summary>
    public const double TabActiveShadowBlur = 2;
    public const double TabActiveShadowOffsetY = 1;
    public const double SearchHeight = 32;
    /// <summary>
    /// Search width can range from 130 to 210. The minimum must stay at or below the maximum.
    /// </summary>
    public const double SearchMinWidth = 130;
    public const double SearchMaxWidth = 210;
    public const double SearchHorizontalPadding = 12;
    public const double SearchSpacing = 8;
    public const double SearchIconSize = 13;
    public const double SearchFontSize = 13;
    public const double TableHeadHeight = 34;
    public const double TableHeadHorizontalPadding = 16;
    public const double TableHeadFontSize = 12;
    /// <summary>
    /// These are fixed widths for three table columns, 160 + 96 + 150 = 406 in total.
    /// </summary>
    public const double ColumnCreator = 160;
    public const double ColumnType = 96;
    public const double ColumnUploader = 150;
    public const double ListRowHorizontalPadding = 16;
    public const double ListRowVerticalPadding = 10;
    public const double ListRowNameSpacing = 10;
    /// <summary>
    /// The list row icon is 34, the same as TableHeadHeight and HoverBarHeight.
    /// </summary>
    public const double ListRowIconSize = 34;
    public const double ListRowNameFontSize = 13;
    public const double ListRowNameStackSpacing = 3;
    public const double ListRowMetaFontSize = 11;
    public const double ListRowNameTrailingPadding = 12;
    public const double ListRowCreatorSpacing = 7;
    public const double ListRowCreatorAvatarSize = 24;
    /// <summary>
    /// The font sizes are doubles, so fractional values such as 12.5 are allowed.
    /// </summary>
    public const double ListRowCreatorFontSize = 12.5;
    public const double ListRowSeparatorThickness = 1;
    /// <summary>
    /// The list row uses a trailing padding of 276 for its hover bar, while the detail row uses
    /// only 12 (DetailRowHoverBarTrailingPadding).
    /// </summary>
    public const double ListRowHoverBarTrailingPadding = 276;
    public const double TypeTagFontSize = 11;
    public const double TypeTagHorizontalPadding = 8;
    public const double TypeTagVerticalPadding = 2;
    public const double HoverBarSpacing = 2;
    /// <summary>
    /// A 34-tall hover bar holding 28-tall row action buttons leaves 6 of vertical room.
    /// </summary>
    public const double HoverBarHeight = 34;
    public const double HoverBarHorizontalPadding = 4;
    public const double HoverBarCornerRadius = 8;
    /// <summary>
    /// The shadow blur and Y offset are a pair, as with the tab shadow.
    /// </summary>
    public const double HoverBarShadowBlur = 6;
    public const double HoverBarShadowOffsetY = 2;
    public const double RowActionButtonHeight = 28;
    public const double RowActionButtonHorizontalPadding = 9;
    public const double RowActionButtonCornerRadius = 6;
    public const double RowActionButtonIconSize = 12;
    public const double RowActionButtonSpacing = 5;
    public const double RowActionButtonFontSize = 12;
    public const double ContextMenuIconSize = 14;
    /// <summary>
    /// Grid cells in the list view range from 132 to 180 wide, with a fixed height of 152.
    /// </summary>
    public const double ListGridCellMinWidth = 132;
    public const double ListGridCellMaxWidth = 180;
    public const double ListGridSpacing = 10;
    public const double ListGridPadding = 16;
    public const double ListGridCellHeight = 152;
    /// <summary>
    /// The fixed parts of a 152 cell are 12 top + 76 thumb + 10 bottom = 98, which leaves 54 for
    /// the spacing and the name and meta text.
    /// </summary>
    public const double GridThumbSize = 76;
    public const double GridCellSpacing = 8;
    public const double GridCellTextSpacing = 2;
    public const double GridCellNameFontSize = 12;
    /// <summary>
    /// This is an int line count, not a size. Names may take up to 2 lines.
    /// </summary>
    public const int GridCellNameMaxLines = 2;
    public const double GridCellMetaFontSize = 10;
    public const double GridCellTopPadding = 12;
    public const double GridCellBottomPadding = 10;
    public const double GridCellHorizontalPadding = 6;
    public const double GridCellCornerRadius = 10;
    public const double GridCellTagInset = 6;
    /// <summary>
    /// A 30-tall grid hover bar around 26 action buttons leaves 4 of vertical room.
    /// </summary>
    public const double GridHoverBarHeight = 30;
    public const double GridHoverBarHorizontalPadding = 3;
    public const double GridHoverBarCornerRadius = 8;
    public const double GridRowActionSize = 26;
    public const double GridRowActionIconSize = 14;
    public const double GridRowActionCornerRadius = 6;
    /// <summary>
    /// This is a fraction, not a size. Multiplied by an avatar size, it gives the initial's font
    /// size. For ManageMemberAvatarSize 40 that is 0.45 × 40 = 18, and for ListRowCreatorAvatarSize
    /// 24 it is 10.8.
    /// </summary>
    public const double AvatarInitialFontRatio = 0.45;
    public const double ToastFontSize = 12;
    public const double ToastHorizontalPadding = 14;
    public const double ToastVerticalPadding = 9;
    public const double ToastBottomMargin = 24;
    public const double PagerBarHeight = 44;
    public const double PagerBarHorizontalPadding = 16;
    public const double PagerBarSpacing = 10;
    public const double PagerBarFontSize = 12;
    /// <summary>
    /// This is a minimum, so chips for longer page numbers can grow wider than 24.
    /// </summary>
    public const double PagerPageChipMinSize = 24;
    public const double PagerPageChipCornerRadius = 5;
    /// <summary>
    /// Only a width is given for the empty-state icon.
    /// </summary>
    public const double EmptyStateIconWidth = 130;
    public const double DetailHeaderBandHeight = 40;
    public const double DetailHeaderHorizontalPadding = 16;
    public const double DetailHeaderSpacing = 12;
    public const double DetailBackIconSize = 16;
    public const double DetailManageButtonHeight = 30;
    public const double DetailManageButtonHorizontalPadding = 12;
    public const double DetailManageButtonCornerRadius = 8;
    public const double DetailManageButtonFontSize = 13;
    public const double DetailMemberAvatarSize = 28;
    /// <summary>
    /// The negative spacing makes avatars overlap. Each 28 avatar starts 28 − 8 = 20 after the
    /// previous one, so the cap of 5 avatars spans 28 + 4 × 20 = 108.
    /// </summary>
    public const double DetailMemberAvatarOverlap = -8;
    /// <summary>
    /// The ring thickness is a double, so a fractional value such as 1.5 is allowed.
    /// </summary>
    public const double DetailMemberAvatarRingThickness = 1.5;
    /// <summary>
    /// This is an int count, not a size. At most 5 member avatars are intended.
    /// </summary>
    public const int DetailMemberAvatarMaxCount = 5;
    public const double DetailMemberOverflowFontSize = 10;
    public const double DetailCrumbBarHeight = 40;
    public const double DetailCrumbBarHorizontalPadding = 18;
    public const double DetailCrumbSpacing = 4;
    public const double DetailCrumbFontSize = 13;
    public const double DetailCrumbSeparatorIconSize = 11;
    /// <summary>
    /// The hit size of 19 equals the separator icon of 11 plus the padding of 4 on each side: 11 +
    /// 2 × 4 = 19.
    /// </summary>
    public const double DetailCrumbSeparatorHitSize = 19;
    public const double DetailCrumbSeparatorCornerRadius = 4;
    public const double DetailCrumbSeparatorPadding = 4;
    public const double DetailToolbarSpacing = 2;
    /// <summary>
    /// The filter dot is 6, set in by 5, which is one smaller than PickerFilterDotSize of 7.
    /// </summary>
    public const double DetailFilterDotSize = 6;
    public const double DetailFilterDotInset = 5;
    public const double DetailSelBarHorizontalPadding = 16;
    public const double DetailSelBarSpacing = 4;
    public const double DetailSelCountFontSize = 12;
    public const double DetailSelCountTrailingPadding = 8;
    public const double DetailSelBarButtonHeight = 28;
    public const double DetailSelBarButtonHorizontalPadding = 9;
    public const double DetailSelBarButtonIconSize = 13;
    public const double DetailSelBarButtonSpacing = 5;
    public const double DetailSelBarButtonFontSize = 12;
    /// <summary>
    /// The divider is a 1 × 18 bar with 4 padding.
    /// </summary>
    public const double DetailSelBarDividerWidth = 1;
    public const double DetailSelBarDividerHeight = 18;
    public const double DetailSelBarDividerPadding = 4;
    /// <summary>
    /// A fixed row height of 52 around a 32 thumbnail leaves 20 of vertical room.
    /// </summary>
    public const double DetailRowHeight = 52;
    public const double DetailRowHorizontalPadding = 16;
    public const double DetailRowNameSpacing = 10;
    public const double DetailRowThumbSize = 32;
    /// <summary>
    /// This is a fraction of the thumbnail size, not a radius. A 32 thumbnail gives 0.16 × 32 =
    /// 5.12, and a 76 grid thumbnail gives 12.16.
    /// </summary>
    public const double DetailThumbCornerRadiusRatio = 0.16;
    public const double DetailRowNameFontSize = 13;
    public const double DetailRowNameStackSpacing = 3;
    public const double DetailRowMetaFontSize = 11;
    public const double DetailRowNameTrailingPadding = 12;
    public const double DetailRowUploaderSpacing = 7;
    public const double DetailRowUploaderAvatarSize = 22;
    public const double DetailRowUploaderFontSize = 12;
    public const double DetailRowSeparatorThickness = 1;
    public const double DetailRowHoverBarTrailingPadding = 12;
    /// <summary>
    /// Detail grid cells range from 108 to 140 wide, narrower than the list grid's 132 to 180, and
    /// are 160 tall.
    /// </summary>
    public const double DetailGridCellMinWidth = 108;
    public const double DetailGridCellMaxWidth = 140;
    public const double DetailGridSpacing = 8;
    public const double DetailGridPadding = 12;
    public const double DetailGridCellHeight = 160;
    public const double DetailGridThumbSize = 76;
    /// <summary>
    /// A 76 thumb with 12 vertical padding on each side and a 32 minimum name height adds up to
    /// 132, which fits within the 160 cell.
    /// </summary>
    public const double DetailGridCellVerticalPadding = 12;
    public const double DetailGridCellHorizontalPadding = 6;
    public const double DetailGridCellCornerRadius = 10;
    public const double DetailGridCellNameMinHeight = 32;
    /// <summary>
    /// The detail sort and filter panel is 392 wide, against 360 in the picker.
    /// </summary>
    public const double DetailSortFilterPanelWidth = 392;
    public const double DetailSortFilterPanelPadding = 16;
    /// <summary>
    /// The detail view segments are 36 × 26, against 44 × 26 in the picker.
    /// </summary>
    public const double DetailViewSegmentWidth = 36;
    public const double DetailViewSegmentHeight = 26;
    public const double DetailViewSegmentCornerRadius = 7;
    /// <summary>
    /// The subfolder panel has a fixed width of 220 but only a maximum height of 360.
    /// </summary>
    public const double DetailSubfolderPanelWidth = 220;
    public const double DetailSubfolderPanelMaxHeight = 360;
    public const double DetailSubfolderRowIconSize = 18;
    /// <summary>
    /// The manage sheet has a fixed size of 540 × 620.
    /// </summary>
    public const double ManageSheetWidth = 540;
    public const double ManageSheetHeight = 620;
    public const double ManageHeaderHorizontalPadding = 20;
    public const double ManageHeaderVerticalPadding = 16;
    public const double ManageTitleFontSize = 16;
    /// <summary>
    /// The title side slot is 60 wide.
    /// </summary>
    public const double ManageTitleSideSlotWidth = 60;
    public const double ManageTabRowHorizontalPadding = 22;
    public const double ManageTabRowTopPadding = 16;
    public const double ManageTabSpacing = 8;
    public const double ManageTabFontSize = 14;
    public const double ManageTabIndicatorGap = 8;
    public const double ManageTabIndicatorThickness = 2;
    public const double ManageSectionTitleFontSize = 14;
    public const double ManageRowHorizontalPadding = 22;
    public const double ManageRowVerticalPadding = 10;
    /// <summary>
    /// Member avatars are 40 and activity avatars are 36.
    /// </summary>
    public const double ManageMemberAvatarSize = 40;
    public const double ManageMemberSpacing = 12;
    public const double ManageMemberNameFontSize = 13.5;
    public const double ManageMemberUidFontSize = 11;
    /// <summary>
    /// The creator badge uses small padding of 6 × 1 around text of size 10.
    /// </summary>
    public const double ManageCreatorBadgeFontSize = 10;
    public const double ManageCreatorBadgeHorizontalPadding = 6;
    public const double ManageCreatorBadgeVerticalPadding = 1;
    public const double ManageActionAvatarSize = 36;
    public const double ManageActionSpacing = 12;
    public const double ManageActionNameFontSize = 13;
    public const double ManageActionTimeFontSize = 11;
    public const double ManageActionDetailFontSize = 12.5;
    public const double ManageInviteSectionSpacing = 14;
    public const double ManageInviteTitleFontSize = 13.5;
    public const double ManageInviteChannelSpacing = 18;
    /// <summary>
    /// Each invite channel icon is 46, spaced 18 apart.
    /// </summary>
    public const double ManageInviteChannelIconSize = 46;
    public const double ManageInviteChannelStackSpacing = 8;
    public const double ManageInviteChannelFontSize = 11.5;
    /// <summary>
    /// The knob plus its inset on both sides equals the track height, 2 + 18 + 2 = 22. Along the 38
    /// width that leaves 38 − 18 − 2 × 2 = 16 of travel. These numbers must change together.
    /// </summary>
    public const double SwitchTrackWidth = 38;
    public const double SwitchTrackHeight = 22;
    public const double SwitchKnobSize = 18;
    public const double SwitchKnobInset = 2;
    /// <summary>
    /// The QR code of 180 plus a quiet zone of 10 on both sides is 200. That fits within the card's
    /// inner width of 280 − 2 × 24 = 232.
    /// </summary>
    public const double ManageQrCardWidth = 280;
    public const double ManageQrCardPadding = 24;
    public const double ManageQrCardCornerRadius = 14;
    public const double ManageQrSize = 180;
    public const double ManageQrQuietZone = 10;
    public const double ManageQrBoxCornerRadius = 10;
    /// <summary>
    /// The picker has a fixed size of 560 × 560.
    /// </summary>
    public const double PickerWidth = 560;
    public const double PickerHeight = 560;
    public const double PickerHeaderHorizontalPadding = 20;
    public const double PickerHeaderTopPadding = 16;
    public const double PickerHeaderBottomPadding = 14;
    public const double PickerTitleFontSize = 15;
    public const double PickerCloseHitSize = 26;
    public const double PickerToolbarHorizontalPadding = 20;
    public const double PickerToolbarVerticalPadding = 12;
    public const double PickerToolbarSpacing = 10;
    /// <summary>
    /// The picker search box and the More button are both 34 tall.
    /// </summary>
    public const double PickerSearchHeight = 34;
    public const double PickerSearchHorizontalPadding = 10;
    public const double PickerSearchCornerRadius = 8;
    public const double PickerSearchIconSize = 12;
    public const double PickerMoreButtonHeight = 34;
    public const double PickerMoreButtonHorizontalPadding = 12;
    public const double PickerFilterDotSize = 7;
    public const double PickerSortFilterPanelWidth = 360;
    public const double PickerViewSegmentWidth = 44;
    public const double PickerViewSegmentHeight = 26;
    public const double PickerCrumbHorizontalPadding = 20;
    public const double PickerCrumbVerticalPadding = 8;
    public const double PickerCrumbSpacing = 4;
    public const double PickerCrumbSeparatorSize = 9;
    public const double PickerCrumbFontSize = 12;
    /// <summary>
    /// A 48-tall picker row holds a 16 check box and a 30 icon.
    /// </summary>
    public const double PickerRowHeight = 48;
    public const double PickerRowHorizontalPadding = 20;
    public const double PickerRowSpacing = 10;
    public const double PickerRowCheckSize = 16;
    public const double PickerRowIconSize = 30;
    public const double PickerRowNameFontSize = 13;
    public const double PickerRowSizeFontSize = 11;
    public const double PickerRowChevronSize = 11;
    /// <summary>
    /// The chevron is 11, but its hit area is 24.
    /// </summary>
    public const double PickerRowChevronHitSize = 24;
    /// <summary>
    /// Picker grid cells range from 104 to 150 wide, with 56 thumbnails.
    /// </summary>
    public const double PickerGridCellMinWidth = 104;
    public const double PickerGridCellMaxWidth = 150;
    public const double PickerGridSpacing = 10;
    public const double PickerGridPadding = 14;
    public const double PickerGridThumbSize = 56;
    public const double PickerGridCellSpacing = 6;
    public const double PickerGridCellCornerRadius = 10;
    public const double PickerStatsBarHorizontalPadding = 20;
    public const double PickerStatsBarVerticalPadding = 10;
    public const double PickerStatsBarFontSize = 12;
    public const double PickerFooterHorizontalPadding = 20;
    public const double PickerFooterVerticalPadding = 14;
    /// <summary>
    /// Only a width is fixed for generic dialogs.
    /// </summary>
    public const double DialogWidth = 420;
    public const double DialogTitleBarHorizontalPadding = 20;
    public const double DialogTitleBarVerticalPadding = 16;
    public const double DialogTitleFontSize = 15;
    public const double DialogCloseIconSize = 12;
    public const double DialogBodyPadding = 20;
    public const double DialogFooterHorizontalPadding = 20;
    public const double DialogFooterVerticalPadding = 14;
    public const double DialogButtonHeight = 32;
    public const double DialogButtonHorizontalPadding = 18;
    public const double DialogButtonCornerRadius = 7;
    public const double DialogButtonFontSize = 13;
    public const double DialogButtonSpacing = 10;
    /// <summary>
    /// The new-folder input is 38 tall, taller than the 32 dialog buttons.
    /// </summary>
    public const double NewFolderInputHeight = 38;
    public const double NewFolderInputHorizontalPadding = 12;
    public const double NewFolderInputCornerRadius = 8;
    /// <summary>
    /// The report dialog has a fixed size of 560 × 600.
    /// </summary>
    public const double ReportDialogWidth = 560;
    public const double ReportDialogHeight = 600;
    public const double ReportHeaderHorizontalPadding = 24;
    public const double ReportHeaderVerticalPadding = 18;
    public const double ReportTitleFontSize = 17;
    public const double ReportCloseIconSize = 14;
    public const double ReportSectionSpacing = 18;
    public const double ReportBodyPadding = 20;
    public const double ReportRequiredMarkFontSize = 14;
    public const double ReportSectionLabelFontSize = 14;
    /// <summary>
    /// This is an int column count, not a size. Report types are laid out in 6 columns.
    /// </summary>
    public const int ReportTypeColumns = 6;
    public const double ReportTypeRowSpacing = 16;
    public const double ReportTypeRadioSize = 15;
    public const double ReportTypeFontSize = 13;
    public const double ReportFileRowHeight = 44;
    public const double ReportFileRowHorizontalPadding = 12;
    public const double ReportFileRowIconSize = 26;
    /// <summary>
    /// The file box is capped at 132, which is exactly three file rows of 44 (3 × 44 = 132).
    /// </summary>
    public const double ReportFileBoxMaxHeight = 132;
    public const double ReportFileBoxCornerRadius = 8;
    public const double ReportReasonBoxHeight = 124;
    public const double ReportReasonBoxPadding = 8;
    public const double ReportReasonBoxCornerRadius = 8;
    /// <summary>
    /// This is an int length limit for the reason text, not a layout size.
    /// </summary>
    public const int ReportReasonMaxLength = 500;
    public const double ReportImageThumbSize = 72;
    public const double ReportImageThumbCornerRadius = 8;
    public const double ReportImageSpacing = 12;
    /// <summary>
    /// This is the dash length of the add-image outline.
    /// </summary>
    public const double ReportImageAddDashLength = 4;
    public const double ReportSubmitWidth = 180;
    public const double ReportSubmitHeight = 38;
    public const double ReportSubmitCornerRadius = 8;
    public const double ReportSubmitFontSize = 14;
    public const double PermissionSectionSpacing = 16;
    public const double PermissionAvatarSize = 36;
    public const double PermissionNameFontSize = 14;
    /// <summary>
    /// This is an int column count. The permission items use 2 columns.
    /// </summary>
    public const int PermissionGridColumns = 2;
    public const double PermissionGridSpacing = 12;
    /// <summary>
    /// Permission items are 40 tall, with 12 horizontal padding and spacing.
    /// </summary>
    public const double PermissionItemHeight = 40;
    public const double PermissionItemHorizontalPadding = 12;
    public const double PermissionItemCornerRadius = 8;
    public const double PermissionItemFontSize = 13;
}
