namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// Dimensions ported from the native mac listen feature's <c>let</c> constants.
/// </summary>
internal static class ListenMetrics
{
    // --- Column view top bar ---
    public const double TabBarHeight = 56;       // colTabBarHeight
    /// <summary>
    /// TabBarPaddingH applies on both the left and right, so the bar loses 32 of its width to
    /// padding.
    /// </summary>
    public const double TabBarPaddingH = 16;     // colTabBarPaddingH
    /// <summary>
    /// Gap between neighbouring shelf toolbar actions.
    /// </summary>
    public const double ShelfToolbarActionSpacing = 10;
    /// <summary>
    /// An 18 icon in a 32 button leaves 7 on each side as hit area.
    /// </summary>
    public const double ShelfToolbarIconButtonSize = 32;
    public const double ShelfToolbarIconSize = 18;
    public const double ShelfToolbarIconCornerRadius = 8;

    // --- Detail view top bar ---
    public const double DetailTopBarHeight = 56;     // detailTopBarHeight
    /// <summary>
    /// Detail and full-list bars share the 56 height with the column bar, so switching views does
    /// not shift content vertically.
    /// </summary>
    public const double DetailTopBarPaddingH = 20;   // detailTopBarPaddingH

    // --- Full-list top bar ---
    public const double FullListTopBarHeight = 56;   // fullTopBarHeight
    public const double FullListTopBarPaddingH = 16; // fullTopBarPaddingH

    // --- Search top bar ---
    public const double SearchTopBarPaddingH = 16;   // searchTopBarPaddingH
    public const double SearchTopBarPaddingV = 10;   // searchTopBarPaddingV

    // --- Card grid ---
    public const double GridRowSpacing = 18;  // gridRowSpacing
    /// <summary>
    /// Child cards are 96 wide with 16 between them, so three cards take 3*96 + 2*16 = 320.
    /// </summary>
    public const double ChildGridSpacing = 16; // childGridSpacing
    public const double ChildCardWidth = 96;  // childCardWidth

    // --- Card cover ---
    public const double CardCoverRadius = 8;     // cardCoverRadius
    /// <summary>
    /// The square cover is a small thumbnail with its own 6 radius; card covers use CardCoverRadius
    /// instead.
    /// </summary>
    public const double SquareCoverSize = 44;    // squareCoverSize
    public const double SquareCoverRadius = 6;   // squareCoverRadius

    // --- Card count badge ---
    public const double BadgeFontSize = 10;      // badgeFontSize
    public const double BadgeRadius = 4;         // badgeRadius
    /// <summary>
    /// Collection badges sit 8 in from the cover edge, and duration badges sit 6 in.
    /// </summary>
    public const double CollectionBadgeInset = 8;  // collectionBadgeInset
    public const double DurationBadgeInset = 6;    // durationBadgeInset

    // --- Section headers (detail view) ---
    public const double DefaultCardWidth = 150;  // defaultCardWidth
    /// <summary>
    /// The 200 detail cover is wider than the 150 default card, so the cover stands out in the
    /// header.
    /// </summary>
    public const double DetailCoverWidth = 200;  // detailCoverWidth
    public const double DetailCoverRadius = 12;  // detailCoverRadius
    /// <summary>
    /// A 22 icon in a 54 circle leaves 16 on each side.
    /// </summary>
    public const double DetailPlayCircleSize = 54;  // detailPlayCircleSize
    public const double DetailPlayIconSize = 22;  // detailPlayIconSize
    public const double SectionSpacing = 28;     // sectionSpacing
    public const double SectionIconSize = 18;    // sectionIconSize
    public const double SectionTitleSize = 16;   // sectionTitleSize
    public const double SectionCountSize = 13;   // sectionCountSize
    public const double MoreLinkSize = 12;       // moreLinkSize
    public const double MoreLinkArrowSize = 9;   // moreLinkArrowSize

    // --- Generic card title/subtitle ---
    public const double CardTitleSize = 13;      // cardTitleSize
    public const double CardSubtitleSize = 12;   // cardSubtitleSize

    // --- Search box ---
    public const double SearchBoxWidth = 200;    // searchBoxWidth
    /// <summary>
    /// Search box, add button and shelf icon buttons are all 32 tall, so they line up in one
    /// toolbar row.
    /// </summary>
    public const double SearchBoxHeight = 32;    // searchBoxHeight
    public const double AddButtonHeight = 32;    // addBtnHeight
    public const double AddButtonRadius = 8;     // addBtnRadius

    // --- Empty / error states ---
    public const double EmptyIconSize = 44;      // emptyIconSize
    public const double EmptyTitleSize = 15;     // emptyTitleSize
    public const double ErrorIconSize = 40;      // errorIconSize
    /// <summary>
    /// This is the smaller error glyph for tight layouts; ErrorIconSize is the full-size one.
    /// </summary>
    public const double ErrorIconSizeSmall = 36; // errorIconSz

    // --- Detail view (col app) ---
    public const double DetailTitleSize = 22;    // colDetailTitleSize
    public const double DetailBackIconSize = 16; // colDetailBackIconSize
    public const double TopBarTitleSize = 15;    // colTopBarTitleSize
    public const double DetailContentPadding = 20; // colDetailContentPadding
    public const double DetailSectionSpacing = 24; // colDetailSectionSpacing
    public const double DetailHeaderSpacing = 20; // colDetailHeaderSpacing
    public const double MetaFlowSpacing = 22;    // colMetaSpacing
    public const double MetaFontSize = 13;       // colMetaFontSize
    public const double TypeTagFontSize = 13;    // colTypeTagFontSize
    public const double TypeTagPaddingH = 12;    // colTypeTagPaddingH
    public const double TypeTagPaddingV = 6;     // colTypeTagPaddingV
    public const double TypeTagRadius = 6;       // colTypeTagRadius
    /// <summary>
    /// Count of description lines shown before the text is expanded.
    /// </summary>
    public const int DescCollapsedLines = 5;     // colDescCollapsedLines
    public const double DescLineSpacing = 4;     // colDescLineSpacing
    public const double PeopleFlowSpacing = 10;  // colPeopleSpacing
    public const double PeopleChipPaddingH = 14; // colPeopleChipPaddingH
    public const double PeopleChipPaddingV = 8;  // colPeopleChipPaddingV
    public const double PeopleChipRadius = 8;    // colPeopleChipRadius
    /// <summary>
    /// Count of people-chip rows shown before the list is expanded.
    /// </summary>
    public const int PeopleCollapsedRows = 3;    // colPeopleCollapsedRows

    // --- Rating row ---
    public const double RatingScoreSize = 22;    // ratingScoreSize
    public const double RatingPlatformSize = 12; // ratingPlatformNameSize

    // --- Drill-in file list (file app) ---
    public const double FileTabBarHeight = 28;   // fileTabBarHeight
    public const double FileTabFontSize = 16;    // fileTabFontSize
    public const double FileTabSpacing = 18;     // fileTabSpacing
    /// <summary>
    /// The underline is drawn within the 28 tab bar height.
    /// </summary>
    public const double TabUnderlineThickness = 2; // tabUnderlineThickness
    public const double FileRowIndexWidth = 26;  // fileRowIndexWidth
    public const double FileRowPaddingLeft = 10; // fileRowPaddingLeft
    public const double FileRowPaddingRight = 12; // fileRowPaddingRight
    /// <summary>
    /// A 15 delete glyph sits next to an 18 play glyph in the same row.
    /// </summary>
    public const double FileRowPaddingV = 8;     // fileRowPaddingV
    public const double FileRowSpacing = 10;     // fileRowSpacing
    public const double FileRowPlayIconSize = 18; // fileRowPlayIconSize
    public const double FileRowDeleteIconSize = 15; // fileRowDeleteIconSize
    public const double FileListRadius = 8;      // fileListRadius

    // --- Number pill (pick theater) ---
    public const double NumberPillWidth = 46;    // numberPillWidth
    public const double NumberPillHeight = 32;   // numberPillHeight

    // --- View-mode toggle ---
    public const double ViewToggleCellWidth = 26; // collectionViewToggleCellWidth
    /// <summary>
    /// With 2 of track padding, two 26x22 cells give a 56x26 track.
    /// </summary>
    public const double ViewToggleCellHeight = 22; // collectionViewToggleCellHeight
    public const double ViewToggleTrackPadding = 2; // collectionViewToggleTrackPadding
    public const double ViewToggleTrackRadius = 7; // collectionViewToggleTrackRadius
    public const double ViewToggleIconSize = 15; // collectionViewToggleIconSize

    // --- More panels ---
    public const double DetailMorePanelWidth = 220;
    /// <summary>
    /// The detail menu panel is 20 wider than the shelf panel.
    /// </summary>
    public const double ShelfMorePanelWidth = 200;

    // --- Pager pill ---
    public const double PagerPillPaddingH = 12;  // colPagerPillPaddingH
    public const double PagerPillPaddingV = 6;   // colPagerPillPaddingV

    // --- Drill-in action bar (shared by file app) ---
    public const double ActionBarSpacing = 12;   // colActionBarSpacing
    public const double ActionBarPaddingH = 16;  // colActionBarPaddingH
    public const double ActionBarPaddingV = 12;  // colActionBarPaddingV
    public const double ActionBarIconSize = 14;  // colActionBarIconSize
    public const double ActionBarTitleSize = 13; // colActionBarTitleSize

    // --- Filter panel ---
    public const double ChipFontSize = 13;       // filterChipFontSize
    public const double ChipPaddingH = 14;       // filterChipPaddingH
    public const double ChipPaddingV = 7;        // filterChipPaddingV
    public const double ChipRadius = 8;          // filterChipRadius
    public const double ChipRowSpacing = 10;     // filterChipRowSpacing
    public const double AlphabetSpacing = 8;     // filterAlphabetSpacing
    public const double AlphabetFontSize = 12;   // filterAlphabetFontSize
    /// <summary>
    /// The hot entry needs 30 minimum width, wider than the 16 used for single letters.
    /// </summary>
    public const double AlphabetHotMinWidth = 30; // filterAlphabetHotMinWidth
    public const double AlphabetLetterMinWidth = 16; // filterAlphabetLetterMinWidth
    public const double FilterBlockLabelSize = 13; // filterBlockLabelSize

    // --- List-mode row ---
    public const double ListRowSpacing = 12;     // listRowSpacing
    public const double ListRowPadding = 8;      // listRowPadding

    // --- Re-filter / primary pill ---
    public const double PrimaryPillHeight = 32;  // primaryPillHeight
    /// <summary>
    /// The 32 height matches the other toolbar controls.
    /// </summary>
    public const double PrimaryPillRadius = 8;   // primaryPillRadius

    // --- Library file sheets ---
    /// <summary>Edit acoustic dims page (<c>EditAcousticResourceView</c>).</summary>
    public const double EditSheetWidth = 760;   // editSheetWidth
    /// <summary>
    /// The edit sheet shares its 760x660 size with PickerSheetWidth and PickerSheetHeight.
    /// </summary>
    public const double EditSheetHeight = 660;  // editSheetHeight

    /// <summary>Create acoustic dims page (<c>CreateAcousticResourceView</c>).</summary>
    public const double CreateSheetWidth = 500;  // createSheetWidth
    public const double CreateSheetHeight = 620; // createSheetHeight

    /// <summary>File picker sheet (<c>ListenAcousticFilePickerSheet</c>).</summary>
    public const double FilePickerWidth = 560;   // filePickerWidth
    /// <summary>
    /// This sheet is square, 560 by 560.
    /// </summary>
    public const double FilePickerHeight = 560;  // filePickerHeight

    /// <summary>Relate picker sheet (<c>ListenAcousticRelatePickerSheet</c>).</summary>
    public const double RelatePickerWidth = 540;  // relatePickerWidth
    public const double RelatePickerHeight = 560; // relatePickerHeight
    /// <summary>
    /// With 560 height, at most eight 64 rows fit before anything is subtracted for chrome.
    /// </summary>
    public const double RelatePickerRowHeight = 64; // relatePickerRowHeight

    public const double PickerSheetWidth = 760;
    /// <summary>
    /// Same size as the edit sheet, so the picker can take the same footprint.
    /// </summary>
    public const double PickerSheetHeight = 660;
    /// <summary>
    /// This leaves 560 of the 760 sheet width for the right panel.
    /// </summary>
    public const double PickerLeftPanelWidth = 200; // pickerLeftPanelWidth

    /// <summary>Dark input dialog (<c>listAcousticInputDialog</c>).</summary>
    public const double InputDialogWidth = 340;  // listenInputDialogWidth
    public const double InputDialogRadius = 12;  // listenInputDialogRadius
    /// <summary>
    /// The field height is 40, inside a 340 dialog.
    /// </summary>
    public const double InputDialogFieldHeight = 40; // listenInputDialogFieldHeight

    /// <summary>Reference picker (<c>ListenAcousticRefPickerSheet</c>).</summary>
    public const double RefPickerWidth = 720;  // refPickerWidth
    /// <summary>
    /// The reference picker is 720 wide and 620 tall, like the country picker.
    /// </summary>
    public const double RefPickerHeight = 620; // refPickerHeight

    // --- 左栏「发布时间」内嵌日期面板（ListenDatePanel，另一张 mac 卡） ---
    public const double DatePanelWidth = 500;            // datePanelWidth
    /// <summary>
    /// Minimum content height, so the panel does not shrink when a month has fewer rows.
    /// </summary>
    public const double DatePanelContentMinHeight = 260; // datePanelContentMinHeight
    /// <summary>
    /// Seven 40 cells take 280 of the 500 panel width.
    /// </summary>
    public const double DateCellSize = 40;               // dateCellSize

    /// <summary>FilePicker rows/tiles (<c>FilePickerList</c>/<c>FilePickerGrid</c>).</summary>
    public const double FilePickerRowHeight = 52; // filePickerRowHeight
    /// <summary>
    /// Grid tile side length; list rows use FilePickerRowHeight instead.
    /// </summary>
    public const double FilePickerTileSize = 84;  // filePickerTileSize

    /// <summary>Edit-page field height (<c>editFieldHeight</c>).</summary>
    public const double EditFieldHeight = 38; // editFieldHeight

    /// <summary>Edit-page card radius (<c>editCardRadius</c>).</summary>
    public const double EditCardRadius = 12; // editCardRadius

    /// <summary>Edit-page cover box width (<c>editCoverWidth</c>).</summary>
    public const double EditCoverWidth = 150; // editCoverWidth

    /// <summary>Edit-page cover caption gap (<c>editCoverDash</c>).</summary>
    public const double EditCoverDash = 5; // editCoverDash

    /// <summary>Create-page cover/badge radius (<c>createCoverRadius</c>).</summary>
    public const double CreateCoverRadius = 14; // createCoverRadius

    /// <summary>Create-page name field height (<c>createNameFieldHeight</c>).</summary>
    public const double CreateNameFieldHeight = 42; // createNameFieldHeight

    /// <summary>Create-page description height (<c>createDescFieldHeight</c>).</summary>
    public const double CreateDescFieldHeight = 120; // createDescFieldHeight

    /// <summary>TopBar / column-label spinner diameter (compact 12pt).</summary>
    public const double TopBarSpinnerDiameter = 12; // spinner(size: 12)

    /// <summary>Inline button spinner diameter (`spinner(size: 16)`).</summary>
    public const double SmallSpinnerDiameter = 16;

    /// <summary>Loading-state spinner diameter (`spinner(size: 20)`).</summary>
    public const double RegularSpinnerDiameter = 20;
}
