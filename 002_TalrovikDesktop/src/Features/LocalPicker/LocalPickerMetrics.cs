
namespace Talrovik.Desktop.Features.LocalPicker;

/// <summary>
/// Dimensions of the local file picker window and its layout.
/// </summary>
internal static class LocalPickerMetrics
{
    /// <summary>Initial window width.</summary>
    public const double WindowWidth = 900;
    /// <summary>Initial window height.</summary>
    public const double WindowHeight = 600;

    /// <summary>
    /// Minimum size keeps the 180 sidebar plus the 110 size and 150 time columns visible, with room
    /// left for names.
    /// </summary>
    public const double WindowMinWidth = 640;
    /// <summary>
    /// 420 still fits the 48 nav bar, 32 header and 56 footer, leaving 284 for rows.
    /// </summary>
    public const double WindowMinHeight = 420;

    /// <summary>sidebarWidth: sidebar column width.</summary>
    public const double SidebarWidth = 180;

    /// <summary>navBarHeight: navigation/path bar height.</summary>
    public const double NavBarHeight = 48;

    /// <summary>headerHeight: list header row height.</summary>
    public const double HeaderHeight = 32;

    /// <summary>rowHeight: list row height.</summary>
    public const double RowHeight = 32;

    /// <summary>footerHeight: footer height.</summary>
    public const double FooterHeight = 56;

    /// <summary>sizeColumnWidth: file-size column width.</summary>
    public const double SizeColumnWidth = 110;

    /// <summary>timeColumnWidth: modified-time column width.</summary>
    public const double TimeColumnWidth = 150;

    /// <summary>rowHorizontalPadding: list row horizontal padding.</summary>
    public const double RowHorizontalPadding = 12;

    /// <summary>columnGap: gap between table columns.</summary>
    public const double ColumnGap = 16;

    /// <summary>sidebarIconSize: sidebar icon size.</summary>
    public const double SidebarIconSize = 16;

    /// <summary>sidebarPinSize: favorite-pin icon size.</summary>
    public const double SidebarPinSize = 11;

    /// <summary>sidebarIndent: network shortcut indentation.</summary>
    public const double SidebarIndent = 18;

    /// <summary>iconSize: icon side length in rows and the navigation bar.</summary>
    public const double IconSize = 20;

    /// <summary>rowSpacing: spacing between icon and name.</summary>
    public const double RowSpacing = 8;

    /// <summary>fontSize: row/header/sidebar font size.</summary>
    public const double FontSize = 12;

    /// <summary>metaFontSize: font size for secondary footer text.</summary>
    public const double MetaFontSize = 11;

    /// <summary>gridCellSize: grid cell size.</summary>
    public const double GridCellSize = 108;

    /// <summary>gridThumbSize: grid thumbnail size.</summary>
    public const double GridThumbSize = 56;
}
