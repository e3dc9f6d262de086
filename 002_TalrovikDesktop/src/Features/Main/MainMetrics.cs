/*
 * Holds fixed sizes, paddings, font sizes, opacities and animation timing for the main window
 * shell, nearly all as compile-time constants that controls read directly. CapacityBar, for
 * instance, takes its height, corner radius and red threshold from here, so changing a value here
 * changes that control without editing it.
 */
namespace Talrovik.Desktop.Features.Main;

// 主界面外壳的静态尺寸（侧边栏、标题栏、窗口尺寸等）。提取为常量是为了让布局可测量和一致。
public static class MainMetrics
{
    public const double WindowMinWidth = 1000;
    public const double WindowMinHeight = 640;
    /// <summary>
    /// The default 1280 by 720 leaves 280 by 80 of room above the minimum window size.
    /// </summary>
    public const double WindowDefaultWidth = 1280;
    public const double WindowDefaultHeight = 720;

    public const double SidebarWidth = 220;   // 设计边栏宽度
    /// <summary>
    /// The title bar is 8 taller than the 32-high window buttons.
    /// </summary>
    public const double TitleBarHeight = 40;
    public const double TitleBarTogglePadding = 16;
    public const double HairlineThickness = 1;

    // 侧边栏行：高 28px，圆角 6，图标 16px + 间距 8，文本 12px，水平内边距 8。
    public const double SidebarRowHeight = 28;
    public const double SidebarRowCornerRadius = 6;
    public const double SidebarRowInset = 8;      // 每行水平插入边栏
    public const double SidebarRowPadding = 8;     // 每行水平内边距
    public const double SidebarIconSize = 16;
    public const double SidebarIconTextSpacing = 8;
    public const double SidebarRowFontSize = 12;
    // 不活动图标的不透明度。
    public const double SidebarInactiveIconOpacity = 0.42;
    public const double SidebarGroupHeaderFontSize = 11;
    /// <summary>
    /// Group headers get 14 above and 4 below, so the gap before a group is wider than the gap to
    /// its first row.
    /// </summary>
    public const double SidebarGroupHeaderTopMargin = 14;
    public const double SidebarGroupHeaderBottomMargin = 4;
    public const double SidebarListTopMargin = 6;

    // 折叠按钮。
    public const double SidebarCollapseButtonSize = 24;
    public const double SidebarCollapseButtonTopMargin = 2;

    /// <summary>
    /// A TimeSpan cannot be const, so this is a static readonly field set once when the class
    /// initializes.
    /// </summary>
    public static readonly global::System.TimeSpan TransferBounceDuration = global::System.TimeSpan.FromSeconds(0.30);
    /// <summary>
    /// The peak is 25% above normal size.
    /// </summary>
    public const double TransferBouncePeakScale = 1.25;

    // 徽章：10px 字体 + 水平 5px / 垂直 1px 内边距，最小间距 4px。
    public const double BadgeFontSize = 10;
    public const double BadgeHorizontalPadding = 5;
    public const double BadgeVerticalPadding = 1;
    public const double BadgeMinSpacing = 4;

    // 底部存储栏：间距 6px，水平 12 / 垂直 10 内边距，文本 11px，
    // 下方为 CapacityBar 进度条。
    public const double StorageSpacing = 6;
    public const double StorageHorizontalPadding = 12;
    public const double StorageVerticalPadding = 10;
    public const double StorageFontSize = 11;
    public const double ProgressHeight = 4;
    /// <summary>
    /// The radius of 2 is half the 4-high bar, so both ends are fully round.
    /// </summary>
    public const double ProgressCornerRadius = 2;
    /// <summary>
    /// CapacityBar compares with a strict greater-than, so exactly 90% still uses the brand color.
    /// </summary>
    public const double StorageCriticalRatio = 0.9;

    // 账户工具栏：间距 6px，22px 头像，12px 箭头，右侧边距 12px；VIP 徽章。
    public const double AccountToolbarSpacing = 6;
    /// <summary>
    /// Matches AvatarView's default Size of 22.
    /// </summary>
    public const double AccountToolbarAvatarSize = 22;
    public const double AccountToolbarArrowSize = 12;
    public const double AccountToolbarTrailingMargin = 12;
    public const double VipBadgeHeight = 14;
    public const double VipBadgeFontSize = 11;
    public const double VipBadgeCapsuleHorizontalPadding = 6;
    public const double VipBadgeCapsuleVerticalPadding = 1;
    public const double VipBadgeCapsuleOpacity = 0.20;
    public const double VipBadgeCompositeFontSize = 9;
    public const double VipBadgeCompositeVerticalPadding = 2.5;
    public const double VipBadgeCompositeLabelGap = 4;

    // 账户弹出菜单：宽 260，圆角 12，1px 边框，阴影模糊 14 / 偏移 6 / 18% alpha；
    // 头像 44px，名称 14px，次要文本 11px；菜单项图标 16px、间距 8、文本 13px。
    public const double AccountMenuWidth = 260;
    public const double AccountMenuCornerRadius = 12;
    public const double AccountMenuBorderThickness = 1;
    public const double AccountMenuShadowBlur = 14;
    public const double AccountMenuShadowOffsetY = 6;
    public const double AccountMenuShadowOpacity = 0.18;
    public const double AccountMenuTopOffset = 6;            // menu sits below the card
    public const double AccountMenuTrailingOffset = 10;       // menu right edge relative to card right edge
    public const double AccountMenuHeaderSpacing = 12;        // avatar spacing
    /// <summary>
    /// Twice the 22 toolbar avatar.
    /// </summary>
    public const double AccountMenuAvatarSize = 44;           // dropdown header avatar
    public const double AccountMenuNameFontSize = 14;
    public const double AccountMenuNameSpacing = 3;
    public const double AccountMenuSubFontSize = 11;
    public const double AccountMenuSubSpacing = 6;
    public const double AccountMenuHeaderHorizontalPadding = 14;
    public const double AccountMenuHeaderTopPadding = 14;
    public const double AccountMenuHeaderBottomPadding = 12;
    public const double AccountMenuSpaceSpacing = 5;
    public const double AccountMenuSpaceHorizontalPadding = 14;
    public const double AccountMenuSpaceVerticalPadding = 10;
    public const double AccountMenuItemIconSize = 16;
    public const double AccountMenuItemSpacing = 8;
    public const double AccountMenuItemHorizontalPadding = 14;
    public const double AccountMenuItemVerticalPadding = 7;
    public const double AccountMenuItemsVerticalPadding = 4;
    public const double AccountMenuItemFontSize = 13;

    // 侧栏切换按钮：38x29，16px 图标，左侧边距 8。
    public const double SidebarToggleWidth = 38;
    public const double SidebarToggleHeight = 29;
    public const double SidebarToggleIconSize = 16;
    public const double SidebarToggleLeadingMargin = 8;

    // 窗口控制按钮
    public const double WindowButtonWidth = 46;
    public const double WindowButtonHeight = 32;
    public const double WindowButtonIconSize = 10;

    /// <summary>
    /// Computed on every read rather than stored, so each access calls L.T again with the same
    /// source text.
    /// </summary>
    public static string ComingSoonDesc => Talrovik.Desktop.Localization.L.T("将在后续阶段开放");
}
