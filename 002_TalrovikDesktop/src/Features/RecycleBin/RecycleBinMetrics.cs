/*
 * Defines the recycle bin's two view modes, its three sort fields and one static class of layout
 * constants. The constants cover the toolbar, selection bar, list columns, grid cells, sort/filter
 * panel, toast, marquee, and empty and loading states. Neither enum assigns explicit numbers, so
 * List and Name are the zero values, which an uninitialised field of either type holds. Like any
 * const, each number is copied at compile time into the code that uses it.
 */
namespace Talrovik.Desktop.Features.RecycleBin;

public enum RecycleBinViewMode
{
    List,
    Grid,
}

public enum RecycleBinSortField
{
    Name,
    Size,
    Time,
}

/// <summary>Geometry shared by the recycle bin's list and grid views.</summary>
public static class RecycleBinMetrics
{
    // Toolbar
    public const double ToolbarHeight = 56d;
    public const double ToolbarHorizontalPadding = 16d;
    public const double ToolbarSpacing = 10d;
    public const double ToolbarTitleFontSize = 13d;
    public const double ToolbarCountFontSize = 13d;
    public const double ToolbarDividerHeight = 1d;
    public const double ClearButtonIconSize = 14d;
    public const double ClearButtonFontSize = 12d;
    public const double ClearButtonSpacing = 4d;

    public const double SearchFieldHeight = 30d;
    public const double SearchFieldHorizontalPadding = 10d;
    /// <summary>
    /// Half of SearchFieldHeight (30), so the field's short ends are fully rounded into a capsule.
    /// </summary>
    public const double SearchFieldCornerRadius = 15d;
    public const double SearchFieldSpacing = 6d;
    public const double SearchIconSize = 14d;
    public const double SearchInputFontSize = 13d;
    public const double SearchInputWidth = 120d;
    public const double SearchClearIconSize = 12d;

    /// <summary>
    /// An 18-unit icon in a 32-unit button leaves 7 on each side.
    /// </summary>
    public const double IconButtonSize = 32d;
    public const double IconButtonIconSize = 18d;
    public const double IconButtonCornerRadius = 8d;
    public const double ViewModeToggleSpacing = 2d;

    public const double FilterBadgeSize = 6d;
    public const double FilterBadgeOffset = 5d;

    // Selection bar
    public const double SelectionBarSpacing = 4d;
    public const double SelectionCountFontSize = 12d;
    public const double SelectionCountTrailingPadding = 8d;
    public const double BatchProgressSpacing = 6d;
    public const double SelectionDividerWidth = 1d;
    public const double SelectionDividerHeight = 18d;
    public const double SelectionDividerHorizontalPadding = 4d;
    public const double SelectionCancelFontSize = 12d;

    public const double SelBarButtonHeight = 28d;
    public const double SelBarButtonHorizontalPadding = 10d;
    public const double SelBarButtonCornerRadius = 6d;
    public const double SelBarButtonIconSize = 14d;
    public const double SelBarButtonFontSize = 12d;
    public const double SelBarButtonSpacing = 4d;

    // List columns (header + rows)
    public const double SizeColumnWidth = 90d;
    /// <summary>
    /// With SizeColumnWidth, the four fixed columns take 90 + 150 + 100 + 160 = 500 units of every
    /// header and row.
    /// </summary>
    public const double TimeColumnWidth = 150d;
    public const double RemainingColumnWidth = 100d;
    public const double LocationColumnWidth = 160d;

    public const double HeaderHeight = 34d;
    public const double HeaderHorizontalPadding = 16d;
    public const double HeaderFontSize = 12d;
    public const double HeaderSortSpacing = 4d;
    public const double HeaderSortArrowSize = 9d;

    /// <summary>
    /// Rows at 48 are 14 taller than the 34-unit header. The 28-unit RowTypeIconSize leaves 20 of
    /// the row height beside the icon.
    /// </summary>
    public const double RowHeight = 48d;
    public const double RowHorizontalPadding = 16d;
    public const double RowNameSpacing = 8d;
    public const double RowTypeIconSize = 28d;
    public const double RowNameFontSize = 13d;
    public const double RowMetaFontSize = 12d;

    public const double CheckboxSize = 15d;
    public const double CheckboxCornerRadius = 4d;
    /// <summary>
    /// A 1.5 border on each side of the 15-unit CheckboxSize leaves 12 inside.
    /// </summary>
    public const double CheckboxBorderThickness = 1.5d;

    public const double RowActionButtonSize = 26d;
    public const double RowActionIconSize = 14d;
    public const double RowActionCornerRadius = 6d;
    public const double RowHoverActionSpacing = 2d;
    public const double RowHoverFadeWidth = 24d;
    public const double RowHoverLeadingPadding = 28d;

    // Grid cells
    public const double GridCellMinWidth = 108d;
    /// <summary>
    /// Grid cells vary between GridCellMinWidth (108) and 140 wide at a fixed GridCellHeight of
    /// 168, so a cell is always taller than it is wide.
    /// </summary>
    public const double GridCellMaxWidth = 140d;
    public const double GridCellSpacing = 8d;
    public const double GridCellHeight = 168d;
    public const double GridCellCornerRadius = 10d;
    public const double GridCellVerticalPadding = 12d;
    public const double GridCellHorizontalPadding = 6d;
    public const double GridCellSpacingInner = 8d;
    public const double GridTypeIconSize = 56d;
    public const double GridNameFontSize = 12d;
    /// <summary>
    /// An int because it counts lines of text rather than measuring a length.
    /// </summary>
    public const int GridNameMaxLines = 2;
    public const double GridMetaFontSize = 11d;
    public const double GridTextSpacing = 2d;
    public const double GridHorizontalPadding = 16d;
    public const double GridTopPadding = 8d;
    public const double GridBottomPadding = 16d;
    public const double GridHoverBottomPadding = 26d;
    public const double GridHoverHorizontalPadding = 3d;
    public const double GridHoverVerticalPadding = 2d;
    public const double GridHoverCornerRadius = 8d;

    // Sort / Filter panel
    public const double SortFilterPanelWidth = 392d;
    public const double SortFilterPanelPadding = 16d;
    public const double SortFilterSectionSpacing = 10d;
    public const double SortFilterPillSpacing = 8d;
    /// <summary>
    /// Suppose three pill columns share the panel width inside SortFilterPanelPadding on both
    /// sides, with two SortFilterPillSpacing gaps. Each pill then gets (392 − 2 × 16 − 2 × 8) / 3 ≈
    /// 114.7 units.
    /// </summary>
    public const int SortFilterPillColumns = 3;
    public const double SortFilterSectionTitleFontSize = 12d;
    public const double SortFilterDividerVerticalPadding = 10d;
    public const double PillHeight = 32d;
    public const double PillCornerRadius = 8d;
    public const double PillIconSize = 16d;
    public const double PillFontSize = 12d;
    public const double PillSpacing = 6d;
    public const double PillBorderThickness = 1d;

    // Toast & selection marquee
    public const double ToastFontSize = 12d;
    public const double ToastHorizontalPadding = 14d;
    public const double ToastVerticalPadding = 9d;
    public const double ToastBottomMargin = 40d;
    public const double ToastCornerRadius = 16d;
    public const double MarqueeMinimumDistance = 10d;
    /// <summary>
    /// Opacities in the 0–1 range: the fill at 0.12 is much fainter than the stroke at 0.55.
    /// </summary>
    public const double MarqueeFillOpacity = 0.12d;
    public const double MarqueeStrokeOpacity = 0.55d;

    // Empty state & load-more footer
    public const double EmptyStateIconWidth = 130d;
    public const double LoadingSpacing = 8d;
    public const double LoadingTextFontSize = 13d;
    public const double LoadMoreFooterSpacing = 6d;
    public const double LoadMoreFooterVerticalPadding = 12d;
    public const double LoadMoreFooterFontSize = 12d;
    /// <summary>
    /// A fixed 40 for the footer, 8 less than a list RowHeight of 48.
    /// </summary>
    public const double LoadMoreFooterHeight = 40d;
}
