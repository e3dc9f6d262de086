/*
 * Holds every fixed size, spacing, font size, threshold and count for the immersive viewer and the
 * smaller preview window, as compile-time constants grouped by the part of the chrome they size.
 * The values are device-independent lengths, apart from a few int counts and the unitless scale
 * and dim factors. Because they are const, the compiler copies the numbers into each caller. A
 * change here therefore only reaches an assembly that uses them once that assembly is rebuilt.
 */
namespace Talrovik.Desktop.Features.Preview;

/// <summary>Sizes shared by the media preview chrome — the immersive viewer shell
/// (top bar, bottom toolbar, thumbnail strip, dialogs) and the in-app preview
/// window (title bar, file-type views).</summary>
public static class PreviewMetrics
{
    // ---- Immersive viewer shell ----

    public const double ViewerMinWidth = 1000d;
    /// <summary>
    /// Together with ViewerMinWidth this sets a 1000 × 640 floor, larger than the 720 × 480 floor
    /// of the preview window further down.
    /// </summary>
    public const double ViewerMinHeight = 640d;

    /// <summary>Image area leaves 44 px for the overlaid top bar.</summary>
    public const double ImageAreaTopPadding = 44d;

    /// <summary>Tighter image inset while the slideshow hides the bottom chrome.</summary>
    public const double ImageAreaSlideshowPadding = 28d;

    public const double PlaceholderThumbBlurRadius = 3d;

    /// <summary>
    /// The three pointer distances rise in order, 8 &lt; 60 &lt; 80. A move of 30, for example,
    /// exceeds DragMinimumDistance yet stays below both SwitchDragThreshold and
    /// LiveHoldMaxDistance.
    /// </summary>
    public const double DragMinimumDistance = 8d;
    public const double LiveHoldMaxDistance = 80d;
    public const double SwitchDragThreshold = 60d;
    public const double SwipeWheelThreshold = 1d;

    public const double BottomBarSpacing = 6d;
    public const double BottomBarBottomPadding = 4d;

    public const double LoadingStackSpacing = 12d;
    public const double LoadingFontSize = 13d;

    public const double ErrorIconSize = 36d;
    public const double ErrorStackSpacing = 10d;

    public const double LoadingBannerSpacing = 8d;
    public const double LoadingBannerHorizontalPadding = 16d;
    public const double LoadingBannerVerticalPadding = 8d;
    public const double LoadingBannerCornerRadius = 8d;
    public const double LoadingBannerTopMargin = 16d;

    public const double TitleFontSize = 12d;
    /// <summary>
    /// 460 is under half of ViewerMinWidth (1000), so at the narrowest viewer 540 units remain
    /// beside a title shown at full width.
    /// </summary>
    public const double TitleMaxWidth = 460d;

    public const double ChipHorizontalPadding = 12d;
    public const double ChipVerticalPadding = 5d;
    public const double ChipCornerRadius = 6d;
    public const double ChipTopMargin = 4d;

    public const double TitleLeadingMargin = 16d;

    public const double HintsTrailingMargin = 16d;
    public const double HintsFontSize = 11d;
    public const double HintsSpacing = 8d;
    public const double HintsLiveSpacing = 4d;
    public const double HintsLiveIconSize = 12d;
    public const double HintsDividerWidth = 1d;
    public const double HintsDividerHeight = 12d;

    public const double ToolbarSpacing = 3d;
    public const double ToolbarHorizontalPadding = 20d;
    public const double ToolbarVerticalPadding = 7d;
    public const double ToolbarCornerRadius = 8d;
    public const double ToolbarPageFontSize = 13d;
    public const double ToolbarZoomMinWidth = 50d;
    public const double ToolbarDividerWidth = 1d;
    public const double ToolbarDividerHeight = 18d;

    public const double ToolbarButtonSpacing = 5d;
    public const double ToolbarButtonIconSize = 13d;
    public const double ToolbarButtonFontSize = 13d;
    public const double ToolbarButtonHorizontalPadding = 6d;
    public const double ToolbarButtonVerticalPadding = 7d;
    public const double ToolbarButtonCornerRadius = 4d;

    // Thumbnail strip
    public const double ThumbCellSize = 48d;
    public const double ThumbSpacing = 8d;
    /// <summary>
    /// Equals ThumbCellSize plus ThumbSpacing, 48 + 8 = 56. With ThumbStripMinVisible at 5, that
    /// makes 5 × 56 = 280 of strip content.
    /// </summary>
    public const double ThumbSlotWidth = 56d;
    public const double ThumbStripViewportInset = 80d;
    public const int ThumbStripMinVisible = 5;
    /// <summary>
    /// Equals twice ThumbRowHorizontalPadding, 7 + 7 = 14, so it moves out of step if that padding
    /// changes alone.
    /// </summary>
    public const double ThumbStripContentPadCompensation = 14d;
    public const double ThumbCellCornerRadius = 6d;
    public const double ThumbCellActiveBorderThickness = 2d;
    public const double ThumbCellBorderThickness = 1d;
    /// <summary>
    /// An active cell at 1.15 × 48 = 55.2 still fits inside the 56-wide ThumbSlotWidth, so the
    /// scale-up stays within one slot.
    /// </summary>
    public const double ThumbCellActiveScale = 1.15d;
    public const double ThumbCellActiveBarHeight = 3d;
    /// <summary>
    /// A unitless fraction rather than a length, like ThumbCellActiveScale above.
    /// </summary>
    public const double ThumbCellInactiveDim = 0.15d;
    public const double ThumbPlaceholderIconSize = 20d;
    public const double ThumbRowHorizontalPadding = 7d;
    public const double ThumbRowVerticalPadding = 6d;
    public const double ThumbStripHorizontalPadding = 12d;
    public const double ThumbStripVerticalPadding = 3d;
    public const double ThumbStripCornerRadius = 8d;

    // Grid mode layout (fills viewer when visible)
    public const double GridCellMinWidth = 120d;
    /// <summary>
    /// Bounds for a grid cell's width, 120 to 170. GridSpacing (10) sits between cells and
    /// GridHorizontalPadding (16) at the edges.
    /// </summary>
    public const double GridCellMaxWidth = 170d;
    public const double GridSpacing = 10d;
    public const double GridHorizontalPadding = 16d;
    public const double GridBottomPadding = 16d;
    public const double GridTopPadding = 34d;
    public const double GridCellCornerRadius = 8d;
    public const double GridCellActiveBorderThickness = 3d;
    public const double GridCellBorderThickness = 1d;
    public const double GridPlaceholderIconSize = 22d;
    public const double GridCloseSpacing = 5d;
    public const double GridCloseIconSize = 11d;
    public const double GridCloseFontSize = 12d;
    public const double GridCloseHorizontalPadding = 12d;
    public const double GridCloseVerticalPadding = 5d;
    public const double GridCloseTopMargin = 4d;
    public const double GridCloseTrailingMargin = 16d;

    // Nav overlay
    public const double CircleButtonSize = 40d;
    public const double CircleButtonIconSize = 14d;
    public const double NavButtonEdgeMargin = 16d;

    /// <summary>
    /// 140 is wider than NavButtonEdgeMargin plus CircleButtonSize, 16 + 40 = 56, so the hot zone
    /// extends 84 past the button's far edge.
    /// </summary>
    public const double NavHotZoneWidth = 140d;
    /// <summary>
    /// The two bottom insets differ by 116 − 56 = 60, an extra that applies only in the
    /// with-thumbnails case.
    /// </summary>
    public const double NavBottomInsetWithThumbs = 116d;
    public const double NavBottomInsetWithoutThumbs = 56d;

    public const double SlideshowPauseTopMargin = 48d;
    public const double SlideshowPauseTrailingMargin = 80d;

    public const double SlideshowCounterFontSize = 13d;
    public const double SlideshowCounterHorizontalPadding = 16d;
    public const double SlideshowCounterVerticalPadding = 8d;
    public const double SlideshowCounterCornerRadius = 8d;
    public const double SlideshowCounterEdgeMargin = 24d;

    // Dialogs
    public const double DeleteDialogWidth = 400d;
    public const double DialogCornerRadius = 10d;
    public const double DialogShadowRadius = 24d;

    public const double DeleteDialogHeaderSpacing = 12d;
    public const double DeleteDialogIconCircleSize = 40d;
    public const double DialogTitleFontSize = 15d;
    public const double DialogHorizontalPadding = 24d;
    public const double DeleteDialogHeaderTopPadding = 24d;
    public const double DeleteDialogHeaderBottomPadding = 12d;

    public const double DialogBodyFontSize = 13d;
    /// <summary>
    /// 76 equals 24 + 40 + 12, the sum of DialogHorizontalPadding, DeleteDialogIconCircleSize and
    /// DeleteDialogHeaderSpacing. If any of those three changes, this value falls out of step
    /// unless it is updated as well.
    /// </summary>
    public const double DeleteDialogBodyLeadingPadding = 76d;
    public const double DeleteDialogBodyBottomPadding = 16d;

    public const double DeleteDialogFooterSpacing = 10d;
    public const double DeleteDialogFooterVerticalPadding = 16d;
    public const double DialogButtonHorizontalPadding = 18d;
    public const double DialogButtonVerticalPadding = 7d;
    public const double DialogButtonCornerRadius = 6d;

    // Info dialog
    public const double InfoDialogWidth = 500d;
    public const double InfoDialogHeaderVerticalPadding = 16d;
    public const double InfoRowSpacing = 14d;
    public const double InfoRowsVerticalPadding = 16d;
    public const double InfoRowLabelWidth = 96d;
    /// <summary>
    /// Caps the scroll area at 480, against a viewer whose minimum height is 640.
    /// </summary>
    public const double InfoScrollMaxHeight = 480d;
    public const double InfoCloseIconSize = 13d;

    // Preview utility window
    public const double PreviewMinWidth = 720d;
    public const double PreviewMinHeight = 480d;
    public const double PreviewToolbarHeight = 52d;
    public const double PreviewToolbarHorizontalPadding = 12d;
    public const double PreviewTitleFontSize = 13d;
    public const double PreviewSubtitleFontSize = 11d;
    public const double PreviewTitleStackSpacing = 1d;
    public const double PreviewToolButtonIconSize = 15d;
    public const double PreviewToolButtonPadding = 7d;
    public const double PreviewToolButtonCornerRadius = 5d;
    public const double PreviewErrorIconSize = 36d;
    public const double PreviewErrorSpacing = 10d;

    // Plain-text viewer
    public const double PlainTextFontSize = 12d;
    public const double PlainTextInset = 12d;
    /// Text longer than this (in chars) is shown virtualized instead of as one block.
    public const int PlainTextVirtualizeThreshold = 262144;
    /// Length of each virtual row, in chars.
    public const int PlainTextVirtualRowLength = 1024;
    /// How many chars the first frame may lay out.
    public const int PlainTextFirstFrameCharBudget = 1 << 17;

    // Zoom-enabled views
    public const double ZoomableImageInset = 20d;
    public const double ZoomBarSpacing = 6d;
    public const double ZoomBarFontSize = 11d;
    public const double ZoomBarPercentWidth = 44d;
    public const double ZoomBarPadding = 8d;
    public const double ZoomBarCornerRadius = 8d;
    public const double ZoomBarEdgeMargin = 12d;
    public const double PdfPagerLabelMinWidth = 72d;
    public const double PdfPagerBottomMargin = 12d;
    public const double PdfPagerHorizontalPadding = 8d;
    public const double PdfPagerVerticalPadding = 4d;
    public const double PdfPagerCornerRadius = 8d;

    // Audio transport panel
    public const double AudioTransportIconSize = 18d;
    public const double AudioTransportButtonPadding = 6d;
    public const double AudioTransportButtonCornerRadius = 5d;
    public const double AudioTransportSliderWidth = 240d;
    public const double AudioTransportTimeFontSize = 12d;
    public const double AudioTransportTimeMinWidth = 92d;
    public const double AudioTransportSpacing = 10d;
    public const double AudioTransportHorizontalPadding = 20d;
    public const double AudioTransportVerticalPadding = 16d;
    public const double AudioTransportCornerRadius = 8d;
    public const double AudioTransportFileIconSize = 44d;
}
