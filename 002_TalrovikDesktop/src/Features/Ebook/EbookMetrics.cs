/*
 * Collects the reader's fixed layout values as compile-time constants: page insets and gutters,
 * toolbar and page-arrow sizes, side-panel, table-of-contents and search styling, settings-panel
 * controls, speech and auto-turn bars, loading and error overlays, and annotation decorations with
 * the selection popup. Because they are const, C# copies each value into the code that references
 * it when that code is compiled, so changing one needs those callers rebuilt.
 */
namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// Every member is a double except three int counts and limits: TocMaxLines,
/// SearchResultSnippetMaxLines and NoteContentMaxBytes.
/// </summary>
public static class EbookMetrics
{
    // C-2A page geometry
    public const double ReaderMinWidth = 760;
    public const double ReaderMinHeight = 520;
    /// <summary>
    /// The vertical insets are unequal: the bottom one is 16 larger than the top.
    /// </summary>
    public const double PageTopInset = 28;
    public const double PageBottomInset = 44;
    public const double PageOuterBase = 28;
    /// <summary>
    /// Text spreads get a gutter of 56, more than twice the 24 between image pages, which also have
    /// their own padding of 12.
    /// </summary>
    public const double TextSpreadGutter = 56;
    public const double ImageSpreadGutter = 24;
    public const double ImageSpreadPadding = 12;
    /// <summary>
    /// Lower bounds for a single page, well below the 760 by 520 reader minimum.
    /// </summary>
    public const double PageMinWidth = 160;
    public const double PageMinHeight = 120;
    /// <summary>
    /// Scroll mode has a fixed vertical inset, while its horizontal value is named as a minimum.
    /// </summary>
    public const double ScrollModeVerticalInset = 28;
    public const double ScrollModeMinHorizontalInset = 8;

    // C-2B/C-2C reader chrome
    public const double ToolbarHeight = 52;
    public const double ToolbarHorizontalPadding = 12;
    public const double TitleFontSize = 13;
    public const double SubtitleFontSize = 11;
    public const double TitleStackSpacing = 1;
    public const double ToolbarIconSize = 16;
    public const double PageArrowIconSize = 18;
    public const double PageArrowWidth = 40;
    public const double PageArrowHeight = 64;
    /// <summary>
    /// With a radius of 20 on a 40-wide, 64-high button, the short ends round into full
    /// semicircles.
    /// </summary>
    public const double PageArrowCornerRadius = 20;
    public const double PageArrowEdgeMargin = 10;
    /// <summary>
    /// Opacities here and below are fractions between 0 and 1; 0.4 leaves a disabled arrow at two
    /// fifths strength.
    /// </summary>
    public const double PageArrowDisabledOpacity = 0.4;
    public const double PageArrowShadowBlur = 6;
    public const double PageArrowShadowOffsetY = 1;
    public const double BottomInfoFontSize = 11;
    /// <summary>
    /// The bottom info bar is padded 20 across and 4 down, and its 0.9 background opacity lets a
    /// little of what lies beneath show through.
    /// </summary>
    public const double BottomInfoHorizontalPadding = 20;
    public const double BottomInfoVerticalPadding = 4;
    public const double BottomInfoBackgroundOpacity = 0.9;
    public const double ProgressBarHeight = 3;
    public const double ProgressBarThickHeight = 8;

    // C-2C side panel
    public const double SidePanelWidth = 360;
    public const double SidePanelHeaderHeight = 48;
    public const double TabWidth = 72;
    public const double TabSpacing = 6;
    public const double TabTopPadding = 12;
    public const double TabFontSize = 14;
    public const double TabIndicatorHeight = 2;
    public const double SidePanelCloseIconSize = 13;
    public const double SidePanelCloseTrailing = 14;
    // TOC
    public const double TocLevel0FontSize = 14;
    public const double TocLevelNFontSize = 13;
    public const double TocLeadingBase = 16;
    public const double TocLevelIndent = 16;
    public const double TocTrailingPadding = 14;
    public const double TocVerticalPadding = 9;
    /// <summary>
    /// Counts of text lines, not lengths, which is why this and the snippet limit are int.
    /// </summary>
    public const int TocMaxLines = 2;
    public const double TocActiveBarWidth = 3;
    public const double TocListVerticalPadding = 4;
    // Search tab
    public const double SearchBarSpacing = 8;
    public const double SearchIconSize = 13;
    public const double SearchFieldFontSize = 14;
    public const double SearchBarPadding = 8;
    public const double SearchBarCornerRadius = 8;
    public const double SearchBarHorizontalMargin = 14;
    public const double SearchBarTopMargin = 12;
    public const double SearchBarBottomMargin = 8;
    public const double SearchCountFontSize = 12;
    public const double SearchResultSpacing = 8;
    public const double SearchResultInnerSpacing = 4;
    public const double SearchResultTitleFontSize = 12;
    public const double SearchResultSnippetFontSize = 13;
    public const int SearchResultSnippetMaxLines = 3;
    public const double SearchResultPadding = 10;
    public const double SearchResultCornerRadius = 8;
    public const double SearchHistoryTitleFontSize = 13;
    public const double SearchHistoryClearFontSize = 12;
    public const double SearchChipFontSize = 12;
    public const double SearchChipRemoveIconSize = 9;
    public const double SearchChipHorizontalPadding = 10;
    public const double SearchChipVerticalPadding = 4;
    public const double SearchChipSpacing = 6;
    public const double SearchChipInnerSpacing = 4;

    /// <summary>
    /// Measured in bytes rather than characters, so how many characters fit depends on the encoding
    /// used to count them.
    /// </summary>
    public const int NoteContentMaxBytes = 100000;

    // C-2C settings panel
    public const double SettingsPanelWidth = 380;
    public const double SettingsHeaderFontSize = 16;
    public const double SettingsCloseIconSize = 16;
    public const double SettingsSectionPadding = 16;
    public const double SettingsSectionSpacing = 12;
    public const double SettingsSectionTitleFontSize = 13;
    public const double FontSizeRowSpacing = 12;
    public const double FontSizeValueFontSize = 14;
    public const double CircleButtonSize = 32;
    public const double CircleButtonFontSize = 14;
    public const double CircleButtonBorderThickness = 1;
    public const double FontCardSpacing = 6;
    public const double FontCardPreviewFontSize = 15;
    public const double FontCardNameFontSize = 10;
    public const double FontCardInnerSpacing = 1;
    public const double FontCardVerticalPadding = 5;
    public const double FontCardCornerRadius = 6;
    public const double SegmentSpacing = 8;
    public const double SegmentFontSize = 13;
    public const double SegmentVerticalPadding = 7;
    public const double SegmentCornerRadius = 6;
    public const double ThemeSwatchSize = 44;
    public const double ThemeSwatchBorderThickness = 2;
    /// <summary>
    /// These ring values pair with the 44 swatch and its border of 2; the ring and the border share
    /// the same thickness.
    /// </summary>
    public const double ThemeSwatchActiveRingThickness = 2;
    public const double ThemeSwatchActiveRingInset = 3;
    public const double ThemeSwatchCheckSize = 18;
    public const double ThemeSwatchInnerSpacing = 6;
    public const double ThemeSwatchNameFontSize = 11;
    public const double ThemeSwatchSpacing = 12;
    public const double BrightnessRowSpacing = 12;
    public const double BrightnessMinIconSize = 14;
    public const double BrightnessMaxIconSize = 17;
    public const double PreviewBoxPadding = 16;
    public const double PreviewBoxCornerRadius = 8;
    /// <summary>
    /// A multiplier rather than a length, unlike the padding and radius values around it.
    /// </summary>
    public const double PreviewLineSpacingFactor = 0.5;
    public const double ResetButtonFontSize = 13;
    public const double ResetButtonVerticalPadding = 10;

    // C-2F speech bar and loading/error overlays
    public const double SpeechBarSpacing = 14;
    public const double SpeechPlayIconSize = 14;
    public const double SpeechStopIconSize = 13;
    public const double SpeechDividerHeight = 16;
    public const double SpeechRateMenuMinWidth = 100;
    public const double SpeechRateMenuHorizontalPadding = 10;
    public const double SpeechBarFontSize = 12;
    public const double SpeechBarHorizontalPadding = 16;
    public const double SpeechBarVerticalPadding = 8;
    public const double SpeechBarBottomMargin = 8;
    public const double SpeechBarShadowBlur = 8;
    public const double SpeechBarShadowOffsetY = 2;
    public const double AutoTurnBarSpacing = 12;
    public const double AutoTurnIconSize = 14;
    public const double AutoTurnSliderWidth = 140;
    public const double AutoTurnBarFontSize = 11;
    public const double AutoTurnSpeedTextMinWidth = 34;
    public const double LoadingStackSpacing = 14;
    public const double LoadingFontSize = 14;
    public const double ErrorIconSize = 40;
    public const double ErrorStackSpacing = 12;
    public const double ErrorPadding = 40;

    // Annotation decorations and selection popup (C-2D)
    public const double DecorationLineThickness = 1.6;
    public const double DecorationBaselineInset = 2;
    public const double DecorationWaveAmplitude = 1.6;
    public const double DecorationWaveStep = 5;
    /// <summary>
    /// The style and action rows together take 98 in height at this fixed width of 274.
    /// </summary>
    public const double SelectionPopupWidth = 274;
    public const double SelectionPopupStyleRowHeight = 44;
    public const double SelectionPopupActionRowHeight = 54;
    public const double SelectionPopupGap = 6;
    public const double SelectionPopupEdgeInset = 8;
}
