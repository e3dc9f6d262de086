/*
 * Holds the layout numbers for the watch-list screens as compile-time constants: bar heights and
 * paddings, font and icon sizes, corner radii, card, cover and badge sizes, dialog sizes and
 * spinner diameters. Views read them directly, with no instance or setup, so a value edited here
 * reaches every view that references it. All sizes are doubles, which suits layout properties. The
 * only ints are DescCollapsedLines and PeopleCollapsedRows. Several values coincide across groups,
 * such as the 56 top bar heights and the many 32 heights.
 */
namespace Talrovik.Desktop.Features.Watch;

/// <summary>
/// 片单 UI 的尺寸常量；各视图共享这些常量，避免弹窗或菜单各自引用一份尺寸。
/// </summary>
internal static class WatchMetrics
{
    // 参考 ep-v2-tabbar 的基准高度；折叠态保持 56px，避免详情页顶部栏在展开或折叠筛选后跳动。
    public const double TabBarHeight = 56;
    // 参考 p-tabbar-inner 对应的左右 16px 内边距；左侧放筛选开关，右侧放片单动作。
    public const double TabBarPaddingH = 16;
    // 参考片单动作区 nav-right + gap-10 的横向节奏；目标区避免把按钮贴在一起。
    public const double ShelfToolbarActionSpacing = 10;
    // 参考 p-link-add 32px 顶层动作按钮；片单页头不能把 32px 命中区缩成纯图标按钮。
    public const double ShelfToolbarIconButtonSize = 32;
    // 参考 icon-18 图标尺寸；32px 按钮内保留同一图标节奏。
    public const double ShelfToolbarIconSize = 18;
    // 参考 ico-sh-grow 的圆角，避免把顶层统一样式改成药丸按钮。
    public const double ShelfToolbarIconCornerRadius = 8;
    // 详情页高度承接共享 tabbar 的 56px，避免返回、标题与更多菜单在打开详情后忽然变矮。
    public const double DetailTopBarHeight = 56;
    // 详情页横向内边距比卡片页宽 4px。
    public const double DetailTopBarPaddingH = 20;
    /// <summary>
    /// Same 56 as TabBarHeight and DetailTopBarHeight. These are three separate constants, so
    /// changing one leaves the other two untouched and the bars would no longer match.
    /// </summary>
    public const double FullListTopBarHeight = 56;
    /// <summary>
    /// Keeps the tabbar's 16 padding rather than the detail bar's 20.
    /// </summary>
    public const double FullListTopBarPaddingH = 16;
    /// <summary>
    /// Detail title font size, well above the 15 used by TopBarTitleSize.
    /// </summary>
    public const double DetailTitleSize = 22;
    // 参考 ecw2-back-btn 箭头尺寸；详情页返回是唯一回退动作。
    public const double DetailBackIconSize = 16;
    public const double TopBarTitleSize = 15;
    /// <summary>
    /// Equals DetailTopBarPaddingH (20), so detail content and the detail top bar share one
    /// horizontal inset wherever both are applied side by side.
    /// </summary>
    public const double DetailContentPadding = 20;
    public const double DetailSectionSpacing = 24;
    public const double DetailHeaderSpacing = 20;

    /// <summary>
    /// Grid rows sit 18 apart, while child grids use the tighter 16 below.
    /// </summary>
    public const double GridRowSpacing = 18;
    public const double ChildGridSpacing = 16;
    /// <summary>
    /// Child cards are 96 wide against the 150 of DefaultCardWidth.
    /// </summary>
    public const double ChildCardWidth = 96;
    public const double CardCoverRadius = 8;
    /// <summary>
    /// Small square covers are 44 with a 6 radius; EmptyIconSize happens to share the 44.
    /// </summary>
    public const double SquareCoverSize = 44;
    public const double SquareCoverRadius = 6;
    public const double BadgeFontSize = 10;
    public const double BadgeRadius = 4;
    /// <summary>
    /// Collection badges sit 8 in from the cover edge, duration badges 6.
    /// </summary>
    public const double CollectionBadgeInset = 8;
    public const double DurationBadgeInset = 6;
    public const double DefaultCardWidth = 150;

    /// <summary>
    /// Detail cover is 200 wide with a 12 radius, larger than the card's 8.
    /// </summary>
    public const double DetailCoverWidth = 200;
    public const double DetailCoverRadius = 12;
    /// <summary>
    /// With the 22 play icon centred in the 54 circle, (54 - 22) / 2 leaves 16 on each side.
    /// </summary>
    public const double DetailPlayCircleSize = 54;
    public const double DetailPlayIconSize = 22;

    /// <summary>
    /// Gap between sections on list pages, 4 more than DetailSectionSpacing.
    /// </summary>
    public const double SectionSpacing = 28;
    public const double SectionIconSize = 18;
    public const double SectionTitleSize = 16;
    public const double SectionCountSize = 13;
    public const double MoreLinkSize = 12;
    public const double MoreLinkArrowSize = 9;
    public const double CardTitleSize = 13;
    public const double CardSubtitleSize = 12;
    /// <summary>
    /// Search box height 32 matches AddButtonHeight, PrimaryPillHeight and NumberPillHeight, so the
    /// controls in a top bar share one height.
    /// </summary>
    public const double SearchBoxWidth = 200;
    public const double SearchBoxHeight = 32;
    public const double SearchTopBarPaddingH = 16;
    public const double SearchTopBarPaddingV = 10;
    public const double AddButtonHeight = 32;
    public const double AddButtonRadius = 8;
    public const double EmptyIconSize = 44;
    public const double EmptyTitleSize = 15;
    public const double ErrorIconSize = 40;
    public const double ErrorIconSizeSmall = 36;

    /// <summary>
    /// A count of text lines, not a size. The collapsed height therefore depends on the font's line
    /// height plus DescLineSpacing.
    /// </summary>
    public const int DescCollapsedLines = 5;
    public const double DescLineSpacing = 4;
    public const double PeopleFlowSpacing = 10;
    public const double PeopleChipPaddingH = 14;
    public const double PeopleChipPaddingV = 8;
    public const double PeopleChipRadius = 8;
    /// <summary>
    /// A row count for the collapsed people list, not a pixel size.
    /// </summary>
    public const int PeopleCollapsedRows = 3;
    public const double RatingScoreSize = 22;
    public const double RatingPlatformSize = 12;
    public const double MetaFlowSpacing = 22;
    public const double MetaFontSize = 13;
    public const double TypeTagFontSize = 13;
    public const double TypeTagPaddingH = 12;
    public const double TypeTagPaddingV = 6;
    public const double TypeTagRadius = 6;

    /// <summary>
    /// File tab bar is 28 tall; the active tab is marked by a 2-thick underline.
    /// </summary>
    public const double FileTabBarHeight = 28;
    public const double FileTabFontSize = 16;
    public const double FileTabSpacing = 18;
    public const double TabUnderlineThickness = 2;
    public const double FileRowIndexWidth = 26;
    /// <summary>
    /// Left and right row padding differ (10 versus 12).
    /// </summary>
    public const double FileRowPaddingLeft = 10;
    public const double FileRowPaddingRight = 12;
    public const double FileRowPaddingV = 8;
    public const double FileRowSpacing = 10;
    public const double FileRowPlayIconSize = 18;
    public const double FileRowDeleteIconSize = 15;
    public const double FileListRadius = 8;

    public const double NumberPillWidth = 46;
    public const double NumberPillHeight = 32;
    /// <summary>
    /// If ViewToggleTrackPadding is applied on both sides, the track is 22 + 2 + 2 = 26 tall.
    /// </summary>
    public const double ViewToggleCellWidth = 26;
    public const double ViewToggleCellHeight = 22;
    public const double ViewToggleTrackPadding = 2;
    public const double ViewToggleTrackRadius = 7;
    public const double ViewToggleIconSize = 15;
    /// <summary>
    /// Detail page more-menu is 220 wide, 20 wider than the shelf's.
    /// </summary>
    public const double DetailMorePanelWidth = 220;
    public const double ShelfMorePanelWidth = 200;
    public const double PagerPillPaddingH = 12;
    public const double PagerPillPaddingV = 6;

    public const double ActionBarSpacing = 12;
    public const double ActionBarPaddingH = 16;
    public const double ActionBarPaddingV = 12;
    public const double ActionBarIconSize = 14;
    public const double ActionBarTitleSize = 13;

    public const double ChipFontSize = 13;
    public const double ChipPaddingH = 14;
    public const double ChipPaddingV = 7;
    public const double ChipRadius = 8;
    public const double ChipRowSpacing = 10;
    public const double AlphabetSpacing = 8;
    public const double AlphabetFontSize = 12;
    public const double AlphabetHotMinWidth = 30;
    public const double AlphabetLetterMinWidth = 16;
    public const double FilterBlockLabelSize = 13;
    public const double ListRowSpacing = 12;
    public const double ListRowPadding = 8;
    public const double PrimaryPillHeight = 32;
    public const double PrimaryPillRadius = 8;

    /// <summary>
    /// Edit sheet size 760 x 660 is the same as PickerSheetWidth and PickerSheetHeight.
    /// </summary>
    public const double EditSheetWidth = 760;
    public const double EditSheetHeight = 660;
    public const double CreateSheetWidth = 500;
    public const double CreateSheetHeight = 620;
    public const double FilePickerWidth = 560;
    public const double FilePickerHeight = 560;
    public const double RelatePickerWidth = 540;
    public const double RelatePickerHeight = 560;
    public const double RelatePickerRowHeight = 64;
    public const double PickerSheetWidth = 760;
    public const double PickerSheetHeight = 660;
    /// <summary>
    /// Inside the 760 picker sheet, a 200 left panel leaves 560 for the rest.
    /// </summary>
    public const double PickerLeftPanelWidth = 200;
    public const double InputDialogWidth = 340;
    public const double InputDialogRadius = 12;
    public const double InputDialogFieldHeight = 40;
    public const double RefPickerWidth = 720;
    public const double RefPickerHeight = 620;
    public const double DatePanelWidth = 500;
    public const double DatePanelContentMinHeight = 260;
    public const double DateCellSize = 40;
    public const double FilePickerRowHeight = 52;
    public const double FilePickerTileSize = 84;
    public const double EditFieldHeight = 38;
    public const double EditCardRadius = 12;
    /// <summary>
    /// Edit cover width 150 equals DefaultCardWidth.
    /// </summary>
    public const double EditCoverWidth = 150;
    public const double EditCoverDash = 5;
    public const double CreateCoverRadius = 14;
    public const double CreateNameFieldHeight = 42;
    public const double CreateDescFieldHeight = 120;
    /// <summary>
    /// Spinner diameters step by 4: 12 in top bars, then 16 and 20.
    /// </summary>
    public const double TopBarSpinnerDiameter = 12;
    public const double SmallSpinnerDiameter = 16;
    public const double RegularSpinnerDiameter = 20;
}
