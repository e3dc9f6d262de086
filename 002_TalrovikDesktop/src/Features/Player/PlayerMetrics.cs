namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Pixel metrics for the fullscreen video player overlay — the raw pt values of the Figma
/// "播放页 VIP视频" page, held in one place so the UI layout, the popup paints, and any width
/// estimate all draw from the same table. Only physical measurements go here; runtime state
/// stays in the view-model / popup state records, colors in the Avalonia resource dictionary.
/// </summary>
internal static class PlayerMetrics
{
    /// <summary>VIP video viewer overlay — <c>播放器/视频/PlayerVideoVipView.swift</c>
    /// + Figma "播放页 VIP视频" <c>131:2663</c>.</summary>
    internal static class Video
    {
        // ── Overall (Figma 131:2663 overlay) ──────────────────────────────
        /// <summary>Stage content box floor width (Figma 282:7252 — 视频区域 min 500×320).</summary>
        public const double ContentMinWidth = 500;

        /// <summary>Stage content box floor height (Figma 282:7252 — 视频区域 min 500×320).</summary>
        public const double ContentMinHeight = 320;

        /// <summary>Idle window before the controls auto-hide while playing (SwiftUI sleep 3 s).</summary>
        public const int AutoHideDelaySeconds = 3;

        // ── Top bar (Figma 131:2667) ──────────────────────────────────────
        /// <summary>Top bar height pt.</summary>
        public const double TopBarHeight = 28;

        /// <summary>Horizontal padding pt.</summary>
        public const double TopBarPaddingH = 20;

        /// <summary>Top padding pt.</summary>
        public const double TopBarPaddingTop = 6;

        /// <summary>Bottom padding pt.</summary>
        public const double TopBarPaddingBottom = 26;

        /// <summary>Title font size pt.</summary>
        public const double TitleFontSize = 14;

        /// <summary>Right-cluster reserve that keeps the centered title off the buttons (optical
        /// clearance; slightly above the widest cluster's intrinsic width).</summary>
        public const double TitleReserveH = 210;

        /// <summary>Top scrim peak black opacity.</summary>
        public const double TopScrimOpacity = 0.7;

        // ── Bottom bar (Figma 131:2669 = progress + 131:2674 control row) ─
        /// <summary>Stack spacing pt.</summary>
        public const double BottomBarSpacing = 10;

        /// <summary>Horizontal padding pt.</summary>
        public const double BottomBarPaddingH = 20;

        /// <summary>Top padding pt — deepened above Figma 24 so the control row sits lower and
        /// the video frame gets a little more height at the control sizes below.</summary>
        public const double BottomBarPaddingTop = 32;

        /// <summary>Bottom padding pt.</summary>
        public const double BottomBarPaddingBottom = 16;

        /// <summary>Bottom scrim peak black opacity.</summary>
        public const double BottomScrimOpacity = 0.7;

        // ── Progress row (Figma 131:2669) ─────────────────────────────────
        /// <summary>Time-label / track / time-label spacing pt.</summary>
        public const double ProgressRowSpacing = 12;

        /// <summary>Time labels font size pt.</summary>
        public const double TimeLabelFontSize = 12;

        /// <summary>Time label cell min width pt.</summary>
        public const double TimeLabelMinWidth = 52;

        /// <summary>Current-time label white opacity.</summary>
        public const double CurrentTimeWhite = 1;

        /// <summary>Duration label white opacity 80 %.</summary>
        public const double DurationWhite = 0.8;

        /// <summary>Progress track hit-area height pt.</summary>
        public const double ProgressHitHeight = 16;

        /// <summary>Active/buffer track thickness pt.</summary>
        public const double ProgressTrackThickness = 4;

        /// <summary>Buffered + remaining track white opacity 25 %.</summary>
        public const double ProgressTrackWhite = 0.25;

        /// <summary>Scrubber knob diameter pt.</summary>
        public const double ProgressKnobSize = 12;

        /// <summary>Chapter-boundary tick width pt.</summary>
        public const double ChapterTickWidth = 2;

        /// <summary>Chapter-boundary tick height pt.</summary>
        public const double ChapterTickHeight = 9;

        /// <summary>Chapter-boundary tick white opacity 65 %.</summary>
        public const double ChapterTickWhite = 0.65;

        /// <summary>Chapter boundaries under 0.5 s are dropped (Swift noise filter).</summary>
        public const double ChapterTickMinStart = 0.5;

        // ── Control row (Figma 131:2674) ──────────────────────────────────
        /// <summary>Between-control spacing pt.</summary>
        public const double ControlRowSpacing = 16;

        /// <summary>Small-glyph (chevron / skip) size pt.</summary>
        public const double ControlGlyphSmall = 16;

        /// <summary>Play-pause glyph size pt — 140 % of 16.</summary>
        public const double ControlGlyphPlay = 22;

        /// <summary>Control icon default white opacity 85 % (sf-primary slot).</summary>
        public const double ControlIconWhite = 0.85;

        /// <summary>Control icon hovered white opacity — full stop.</summary>
        public const double ControlIconWhiteHover = 1;

        /// <summary>Boundary-disabled control white opacity (no .disabled() modifier in the VIP
        /// bar — dimming is manual).</summary>
        public const double ControlIconWhiteDisabled = 0.3;

        /// <summary>Prev/next row minimum playlist size. VIP Figma shows上/下一集 —
        /// the knowledge-base variant throws it away per its own prototype.</summary>
        public const int PrevNextMinPlaylist = 2;

        // ── Volume cluster (Figma 131:2696) ───────────────────────────────
        /// <summary>Speaker → slider gap pt.</summary>
        public const double VolumeClusterSpacing = 6;

        /// <summary>Speaker glyph / slot size (Figma 131:2696 — node H 18, font 13).</summary>
        public const double VolumeIconFontSize = 13;

        /// <summary>Speaker glyph slot width (H 18 — stable frame across glyph swaps).</summary>
        public const double VolumeIconSlotWidth = 18;

        /// <summary>Volume slider track width pt (Figma 131:2699 — W 80, H 16; scaled 320 px → 80 pt).</summary>
        public const double VolumeBarWidth = 80;

        /// <summary>Volume slider height pt — more than track + knob so the drag range covers
        /// bottom → top including the knob.</summary>
        public const double VolumeBarHeight = 16;

        /// <summary>Below this, the glyph is 音量小; above, 音量大 (Swift value == 0.5 split).</summary>
        public const double VolumeLowThreshold = 0.5;

        // ── Text buttons / rate / definition ──────────────────────────────
        /// <summary>Text button glyph / label size pt.</summary>
        public const double TextButtonFontSize = 13;

        /// <summary>Text button minimum width pt.</summary>
        public const double TextButtonMinWidth = 40;

        /// <summary>Text button minimum height pt (keeps 1.5x in the 28/32 boxes).</summary>
        public const double TextButtonMinHeight = 28;

        /// <summary>Rate popup button minimum width pt.</summary>
        public const double RateButtonMinWidth = 44;

        /// <summary>Rate popup cell width floor pt.</summary>
        public const double RateCellWidth = 52;

        /// <summary>Rate popup cell height pt.</summary>
        public const double RateCellHeight = 36;

        /// <summary>Rate popup cell corner radius pt.</summary>
        public const double RateCellCorner = 6;

        /// <summary>Rate popup cell gap pt.</summary>
        public const double RateCellSpacing = 2;

        /// <summary>Rate popup card padding pt.</summary>
        public const double RatePopupPadding = 6;

        // ── Popup cards (chapters / playlist) ─────────────────────────────
        /// <summary>Chapter popup fixed width pt (Figma width 320).</summary>
        public const double ChapterPopupWidth = 320;

        /// <summary>Playlist popup fixed width pt (Figma width 300).</summary>
        public const double ListPopupWidth = 300;

        /// <summary>Popup card max height pt — the list scrolls past this.</summary>
        public const double PopupMaxHeight = 360;

        /// <summary>List vertical padding pt (top + bottom, each contributing 4 of the height).</summary>
        public const double PopupListPaddingV = 4;

        /// <summary>Chapter row height pt (Figma 110:18829 node height 40 — raised from 32,
        /// "内容太挤").</summary>
        public const double ChapterRowHeight = 40;

        /// <summary>Playlist row height pt (Figma 110:18836 height 44).</summary>
        public const double ListRowHeight = 44;

        /// <summary>Popup row horizontal padding pt.</summary>
        public const double PopupRowPaddingH = 14;

        /// <summary>Chapter time column width pt (Figma width=56).</summary>
        public const double ChapterTimeWidth = 56;

        /// <summary>Chapter time label font size pt.</summary>
        public const double ChapterTimeFontSize = 12;

        /// <summary>Inactive chapter time white opacity 50 %.</summary>
        public const double ChapterTimeInactiveWhite = 0.5;

        /// <summary>Popup row title font size pt.</summary>
        public const double PopupRowFontSize = 14;

        /// <summary>Inactive popup row title white opacity 85 %.</summary>
        public const double PopupRowInactiveWhite = 0.85;

        /// <summary>Definition badge label font size pt.</summary>
        public const double DefinitionBadgeFontSize = 12;

        /// <summary>Definition badge horizontal padding pt.</summary>
        public const double DefinitionBadgePaddingH = 8;

        /// <summary>Definition badge vertical padding pt.</summary>
        public const double DefinitionBadgePaddingV = 4;

        /// <summary>Definition badge corner radius pt.</summary>
        public const double DefinitionBadgeCorner = 4;

        /// <summary>Definition badge hairline border white opacity 60 %.</summary>
        public const double DefinitionBadgeStrokeOpacity = 0.6;

        // ── AccessoryBar strip (Figma 131:2892) ───────────────────────────
        /// <summary>Accessory label + speed group internal spacing pt.</summary>
        public const double AccessorySpacing = 4;

        /// <summary>Current-speed label width pt (Figma Layout 76).</summary>
        public const double SpeedTextWidth = 76;

        /// <summary>Current-speed label font size pt.</summary>
        public const double SpeedTextFontSize = 12;

        /// <summary>Current-speed label right inset pt.</summary>
        public const double SpeedTextPaddingRight = 2;

        /// <summary>Accessory leading-icon size pt (Figma 音轨 22 → 13).</summary>
        public const double AccessoryIconSize = 13;

        /// <summary>Content-actions (将视频重命名 / 音轨) icon button width pt (Figma Layout 30).</summary>
        public const double AccessoryButtonWidth = 30;

        /// <summary>Accessory icon-button height pt (Figma Layout 24).</summary>
        public const double AccessoryButtonHeight = 24;

        /// <summary>Right padding pt of the video-details / settings group.</summary>
        public const double AccessoryGroupPaddingRight = 12;

        /// <summary>Accessory strip height pt (Figma 130:1843). The redesign removed the
        /// ˄˅ toggle the strip used to carry; 28 from the bottom-row redesign.</summary>
        public const double AccessoryGroupHeight = 28;

        // ── Loading / failed / center text ────────────────────────────────
        /// <summary>Shared +90° rotation — 设置 "..." and ⊡ fullscreen glyphs
        /// (Figma 131:2892 / 131:2918); fixed 90°, never reverting to 0.</summary>
        public const double AccessoryMoreRotation = 90;

        /// <summary>Loading overlay stack spacing pt — the 10 pt Stack between spinner and labels
        /// (Figma 131:2903).</summary>
        public const double LoadingStackSpacing = 10;

        /// <summary>Loading / buffer label text spacing pt (Figma 131:2907).</summary>
        public const double LoadingTextSpacing = 4;

        /// <summary>Loading title font size pt.</summary>
        public const double LoadingTitleFontSize = 13;

        /// <summary>Loading title white opacity 85 %.</summary>
        public const double LoadingTitleWhite = 0.85;

        /// <summary>Loading elapsed-counter font size pt (Figma 131:2909).</summary>
        public const double LoadingElapsedFontSize = 11;

        /// <summary>Loading elapsed-counter white opacity 55 %.</summary>
        public const double LoadingElapsedWhite = 0.55;

        /// <summary>Elapsed counter appears after 2.0 s of an active load.</summary>
        public const int LoadingElapsedThreshold = 2;

        /// <summary>Buffer hint font size pt.</summary>
        public const double BufferTextFontSize = 12;

        /// <summary>Buffer hint white opacity 70 %.</summary>
        public const double BufferTextWhite = 0.7;

        /// <summary>Failed state spacing pt (Figma stack 110:18901 → 12).</summary>
        public const double FailedStackSpacing = 12;

        /// <summary>Failed icon size pt (Figma 110:18902 56×48 → 40).</summary>
        public const double FailedIconSize = 40;

        /// <summary>Failed reason font size pt.</summary>
        public const double FailedTextFontSize = 14;

        /// <summary>Failed reason white opacity 85 %.</summary>
        public const double FailedTextWhite = 0.85;

        /// <summary>Center-stack reason lines center horizontal padding pt.</summary>
        public const double CenterTextPaddingH = 32;

        // ── Disc state (Figma 110:18932) ──────────────────────────────────
        /// <summary>Disc stack spacing pt (Figma 14 — 打开 → 进度条 → 百分比 → 提示).</summary>
        public const double DiscStackSpacing = 14;

        /// <summary>Disc title font size pt (Figma 110:18939 — 20 Medium).</summary>
        public const double DiscTitleFontSize = 20;

        /// <summary>Soft-progress bar track width pt (Figma 110:18951 — W 252, scaled 320 px → 360 pt).</summary>
        public const double DiscBarWidth = 360;

        /// <summary>Soft-progress bar track height pt (Figma H 5).</summary>
        public const double DiscBarHeight = 5;

        /// <summary>Minimum fill fraction so the bar is never an empty pill: downloading fills from
        /// ~0. Observer VideoProgressState — keeps the "打开" idle state reading as a fresh bar.</summary>
        public const double DiscBarMinFraction = 0.02;

        /// <summary>Percent + hint spacing pt (Figma 110:18957 内部 gap 5).</summary>
        public const double DiscSubStackSpacing = 5;

        /// <summary>Download-percent font size pt (Figma 110:18963 — 14).</summary>
        public const double DiscPercentFontSize = 14;

        /// <summary>Download-percent white opacity 90 % (Figma — near-primary).</summary>
        public const double DiscPercentWhite = 0.9;

        /// <summary>Parse/error hint line font size pt (Figma — 13).</summary>
        public const double DiscHintFontSize = 13;

        /// <summary>Parse/error hint white opacity 60 % (Figma 110:18959 — secondary).</summary>
        public const double DiscHintWhite = 0.6;

        /// <summary>Disc horizontal content inset pt — keeps the bar inside the stroked 0.5 ring.</summary>
        public const double DiscPaddingH = 40;

        // ── Toast ─────────────────────────────────────────────────────────
        /// <summary>Toast font size pt.</summary>
        public const double ToastFontSize = 13;

        /// <summary>Toast horizontal padding pt.</summary>
        public const double ToastPaddingH = 16;

        /// <summary>Toast vertical padding pt.</summary>
        public const double ToastPaddingV = 9;

        /// <summary>Toast background black opacity 70 % (opacity step).</summary>
        public const double ToastScrimOpacity = 0.7;

        /// <summary>Toast top margin inside the overlay (100 → 72, Education
        /// clears the title hover zone like VIP).</summary>
        public const double ToastTopInset = 72;

        /// <summary>Toast auto-dismiss delay, seconds.</summary>
        public const int ToastLifetimeSeconds = 3;

        // ── Auto-next countdown — static layout pins ───────
        /// <summary>Info-row ↔ cancel-button spacing pt.</summary>
        public const double AutoNextSpacing = 12;

        /// <summary>"取消自动连播" label font size pt.</summary>
        public const double AutoNextCancelFontSize = 12;

        /// <summary>Cancel button horizontal padding pt.</summary>
        public const double AutoNextPaddingH = 20;

        /// <summary>Cancel button vertical padding pt.</summary>
        public const double AutoNextPaddingV = 12;

        /// <summary>Cancel button corner radius pt.</summary>
        public const double AutoNextCorner = 10;

        /// <summary>Countdown hitbox scrim black opacity 75 %.</summary>
        public const double AutoNextScrimOpacity = 0.75;

        /// <summary>Countdown bottom inset pt (320-px design bottom-slot).</summary>
        public const double AutoNextBottomInset = 80;

        // ── Thin progress strip (Figma 131:2893 — floating strip) ─────
        /// <summary>Strip height pt (4 px design; 6 px hit area comes from the row height).</summary>
        public const double ThinProgressHeight = 3;

        /// <summary>Remaining-track white 18 % (panel design language).</summary>
        public const double ThinProgressTrackWhite = 0.18;

        // ── Chapter drawer — port of TVTopShelfStyle.swift:67-72 + DrawerPanel ──

        /// <summary>Drawer panel width pt.</summary>
        public const double DrawerWidth = 380;

        /// <summary>Drawer content width pt.</summary>
        public const double DrawerContentWidth = 360;

        /// <summary>Drawer top padding pt.</summary>
        public const double DrawerPaddingTop = 40;

        /// <summary>Drawer list padding.bottom pt.</summary>
        public const double DrawerPaddingBottom = 8;

        /// <summary>Drawer timeline background scrim black opacity (DrawerPanel backgroundScrimOpacity 0.25).</summary>
        public const double DrawerScrimOpacity = 0.25;

        /// <summary>Definition sheet background scrim black opacity (TVTopShelfStyle.sheetBackgroundScrimOpacity 0.50).</summary>
        public const double SheetScrimOpacity = 0.5;

        /// <summary>
        /// Control plate size follows the glyph: glyph + 14 pt, floor 28.
        /// </summary>
        public static double ControlBoxSize(double glyph) => Math.Max(28, glyph + 14);
    }

    /// <summary>Figma "IOS180-移动端" node 132:1523 — Player Overlay 音频播放状态 (iOS is the canonical design;
    /// the macOS ExpandedAudioPlayerView defaults are a generation older). The roomy iOS
    /// `AudioPlayerOverlayView` track values (bare colors baked into its layout) win where they
    /// conflict — variants are named rather than overloaded: TopBar IconButton (bg .08 / iconSize
    /// 16), CoverDisc (80 % shadow), TimeLabel = the VIP 12pt/.6 language.</summary>
    internal static class Audio
    {
        // ── Top bar (Figma 132:1527 "内容操作") ───────────────────
        /// <summary>Gap between collapse and more buttons, pt.</summary>
        public const double TopBarSpacing = 10;

        /// <summary>Horizontal padding of the top bar, pt.</summary>
        public const double TopBarPaddingH = 24;

        /// <summary>Top padding of the top bar, pt.</summary>
        public const double TopBarPaddingTop = 38;

        /// <summary>IconButton square side, pt (Figma 40).</summary>
        public const double IconButtonSize = 40;

        /// <summary>IconButton circle background white, 8 % (Figma design var).</summary>
        public const double IconButtonBgWhite = 0.08;

        /// <summary>IconButton glyph side, pt (Figma 16).</summary>
        public const double TopBarIconSize = 16;

        /// <summary>TogglePill trailing status icon side, pt. iOS renders the 15 pt
        /// `width.ellipse`/`PanelChevron.down` glyphs in a fixed 14 pt frame.</summary>
        public const double PanelIconSize = 14;

        /// <summary>Secondary icon white opacity 80 %.</summary>
        public const double IconButtonWhite = 0.8;

        /// <summary>Central cover disc size, pt (Figma 251; the layout adds +20 px for a larger video).</summary>
        public const double CoverDiscSize = 251;

        /// <summary>Cover disc soft shadow blur radius, pt.</summary>
        public const double CoverDiscShadowRadius = 35;

        /// <summary>Cover disc soft shadow y-offset, pt (iOS 21 + 3).</summary>
        public const double CoverDiscShadowOffsetY = 24;

        /// <summary>Cover disc soft shadow black opacity, 80 % of iOS 0.5 (at
        /// 0.5 the 35-pt-blur umbra reads as a hard ring out to ±22 px).</summary>
        public const double CoverDiscShadowBlack = 0.4;

        /// <summary>No-cover placeholder circle side, pt (iOS + 20).</summary>
        public const double CoverPlaceholderSize = 270;

        /// <summary>Cover spin seconds per full turn (CoverSpinLayer 60 s).</summary>
        public const double CoverSecondsPerTurn = 60;

        /// <summary>Number of waveform bars.</summary>
        public const int WaveBarCount = 24;

        /// <summary>Width of each waveform bar, pt (Figma barW = 4).</summary>
        public const double WaveBarWidth = 4;

        /// <summary>Gap between adjacent waveform bars, pt (Figma gap = 3).</summary>
        public const double WaveBarGap = 3;

        /// <summary>Total waveform width, pt (Figma 165).</summary>
        public const double WaveTotalWidth = 165;

        /// <summary>Waveform area height, pt (Figma 40).</summary>
        public const double WaveHeight = 40;

        /// <summary>Waveform bar corner radius, pt.</summary>
        public const double WaveBarCorner = 2;

        /// <summary>Waveform bar height when idle (beat phase 0), pt.</summary>
        public const double WaveBarIdleHeight = 8;

        /// <summary>Maximum extra height added at full beat, pt.</summary>
        public const double WaveBarAmplitude = 28;

        /// <summary>Gap between cover stage and waveform, pt (Figma STACK gap 20).</summary>
        public const double WavePaddingTop = 20;

        // ── Title / artist (Figma 132:1673) ───────────────────────
        /// <summary>Title font size, pt (iOS 22 Semibold — not the 21 of the shell-v3 resource draft).</summary>
        public const double TitleFontSize = 22;

        /// <summary>Title top padding, pt (Figma STACK gap 16 + watchdog field height 2, which the iOS file skips).</summary>
        public const double TitlePaddingTop = 18;

        /// <summary>Artist label font size, pt (Figma 14).</summary>
        public const double ArtistFontSize = 14;

        /// <summary>Artist label white opacity 55 % (Figma 0.55).</summary>
        public const double ArtistWhite = 0.55;

        /// <summary>Artist label top padding, pt (Figma 4).</summary>
        public const double ArtistPaddingTop = 4;

        // ── Tags line (Figma 132:1674) ────────────────────────────
        /// <summary>Tags line top padding, pt.</summary>
        public const double TagsPaddingTop = 10;

        /// <summary>Tags line horizontal padding, pt (iOS 16; Figma 8 by its 160-pt bubble geometry).</summary>
        public const double TagsPaddingH = 16;

        /// <summary>Tags line vertical padding, pt (iOS 6; Figma 8 — taller bubble holds the 14-pt label).</summary>
        public const double TagsPaddingV = 6;

        /// <summary>Tags line background white, 6 % (Figma 0.0625, iOS roundCorners = height/2).</summary>
        public const double TagsBgWhite = 0.06;

        /// <summary>Gap between tag bubbles, pt (Figma gap 16).</summary>
        public const double TagsSpacing = 16;

        /// <summary>Dot-to-label gap inside a tag bubble, pt (Figma 6).</summary>
        public const double TagInnerSpacing = 6;

        /// <summary>Tag dot diameter, pt (Figma 6).</summary>
        public const double TagDotSize = 6;

        /// <summary>Tag label font size, pt (Figma 13).</summary>
        public const double TagTextFontSize = 13;

        // ── Progress row (Figma 132:1695) ─────────────────────────
        /// <summary>Progress row horizontal padding, pt.</summary>
        public const double ProgressPaddingH = 60;

        /// <summary>Gap between slider and time labels, pt.</summary>
        public const double ProgressSpacing = 6;

        /// <summary>Time label font size, pt.</summary>
        public const double TimeLabelFontSize = 12;

        /// <summary>Time label white opacity 60 % (Figma 0.6).</summary>
        public const double TimeLabelWhite = 0.6;

        /// <summary>Gap between progress column and volume button, pt.</summary>
        public const double ProgressVolumeSpacing = 14;

        /// <summary>Progress track thickness, pt.</summary>
        public const double ProgressTrackThickness = 6;

        /// <summary>Progress track (buffered + remaining) white opacity 12 %.</summary>
        public const double ProgressTrackWhite = 0.12;

        /// <summary>Scrubber knob diameter, pt.</summary>
        public const double ProgressKnobSize = 12;

        // ── Volume button + popover ──────────────────────────────
        /// <summary>Slider hit-area height, pt (node 132:1701).</summary>
        public const double ProgressHitHeight = 16;

        /// <summary>Volume speaker glyph side, pt (Figma width.ellipse 18).</summary>
        public const double VolumeIconSize = 18;

        /// <summary>Volume speaker glyph white opacity 75 %.</summary>
        public const double VolumeIconWhite = 0.75;

        /// <summary>Volume button hit target side, pt (Figma 28).</summary>
        public const double VolumeButtonSize = 28;

        /// <summary>Volume popover card width, pt (Figma 64).</summary>
        public const double VolumePopoverWidth = 64;

        /// <summary>Volume popover vertical padding, pt (Figma 16).</summary>
        public const double VolumePopoverPaddingV = 16;

        /// <summary>Volume popover horizontal padding, pt (Figma 14).</summary>
        public const double VolumePopoverPaddingH = 14;

        /// <summary>Popover vertical gap between percent label and slider, pt (Figma 12).</summary>
        public const double VolumePopoverSpacing = 12;

        /// <summary>Popover vertical slider width, pt (Figma 28).</summary>
        public const double VolumeSliderWidth = 28;

        /// <summary>Popover vertical slider height, pt (Figma 100).</summary>
        public const double VolumeSliderHeight = 100;

        /// <summary>Volume percent label font size, pt (Figma 12).</summary>
        public const double VolumePercentFontSize = 12;

        /// <summary>Volume percent label white opacity 70 % (Figma 0.7).</summary>
        public const double VolumePercentWhite = 0.7;

        // ── Controls (Figma 132:1702) ────────────────────────────
        /// <summary>Control-row spacing, pt.</summary>
        public const double ControlsSpacing = 16;

        /// <summary>Control row top padding, pt (Figma 18).</summary>
        public const double ControlsPaddingTop = 18;

        /// <summary>Control row bottom padding, pt (Figma 36).</summary>
        public const double ControlsPaddingBottom = 36;

        /// <summary>Control row horizontal padding, pt (Figma 24).</summary>
        public const double ControlsPaddingH = 24;

        /// <summary>Circular disc diameter, pt (Figma audio-controls-btn 48).</summary>
        public const double CtrlCircleSize = 48;

        /// <summary>Circular disc white opacity, 8 %.</summary>
        public const double CtrlCircleBgWhite = 0.08;

        /// <summary>Skip / lyrics glyph size, pt (Figma skip variant 20).</summary>
        public const double CtrlGlyphSize = 20;

        /// <summary>Skip glyph digit font size, pt — shrunk from 12 to 9 (node 132:1714 Text 9).</summary>
        public const double CtrlSkipDigitFontSize = 9;

        /// <summary>Lyrics glyph embedded 词 font size, pt.</summary>
        public const double CtrlLyricWordFontSize = 10;

        /// <summary>Three-column caption font size, pt (Figma 11).</summary>
        public const double CtrlLabelFontSize = 11;

        /// <summary>Three-column caption white opacity 50 % (Figma 0.5).</summary>
        public const double CtrlLabelWhite = 0.5;

        /// <summary>Three-column VStack spacing, pt.</summary>
        public const double CtrlStackSpacing = 6;

        /// <summary>Play/pause circle diameter, pt (Figma 64).</summary>
        public const double PlayPauseSize = 64;

        /// <summary>Play/pause glyph size, pt (Figma 64).</summary>
        public const double PlayPauseGlyphSize = 64;

        /// <summary>Speed-cycle label font size, pt — iOS 13/bold (AudioPlayerOverlayView.swift:1172, retint).</summary>
        public const double SpeedTextFontSize = 13;

        /// <summary>Speed dropdown menu width, pt (iOS overlaySpeedMenuWidth 120).</summary>
        public const double SpeedMenuWidth = 120;

        /// <summary>Speed dropdown menu vertical row gap, pt (iOS VStack spacing 2).</summary>
        public const double SpeedMenuSpacing = 2;

        /// <summary>Speed dropdown row height, pt (iOS .frame(height: 34)).</summary>
        public const double SpeedMenuRowHeight = 34;

        /// <summary>Speed dropdown row horizontal padding, pt (iOS 14).</summary>
        public const double SpeedMenuRowPaddingH = 14;

        /// <summary>Speed dropdown row corner radius, pt (iOS 6).</summary>
        public const double SpeedMenuRowCorner = 6;

        /// <summary>Speed dropdown active-row background white, 8 % (iOS Color.white 0.08).</summary>
        public const double SpeedMenuActiveBgWhite = 0.08;

        /// <summary>Speed dropdown selection glyph side, pt (iOS 11).</summary>
        public const double SpeedMenuCheckSize = 11;

        /// <summary>Speed dropdown menu padding around the rows, pt (iOS 8).</summary>
        public const double SpeedMenuPadding = 8;

        // ── Lyrics drawer (Figma 132:1791) ────────────────────────
        /// <summary>Lyrics drawer fixed width, pt (Figma 300).</summary>
        public const double LyricsPanelWidth = 300;

        /// <summary>Lyrics drawer background white, 3 % (Figma fill_0Z7KAR 0.029…).</summary>
        public const double LyricsPanelBgWhite = 0.03;

        /// <summary>Lyrics drawer left border stroke white, 6 % — matches GlassPanelView Diva.Divider (Figma 0.0618…).</summary>
        public const double LyricsPanelBorderWhite = 0.06;

        /// <summary>Lyrics drawer internal padding, pt — four sides 20 (Figma padding [20,20,20,20]).</summary>
        public const double LyricsHeaderPadding = 20;

        /// <summary>Gap between lyrics title and collapse button, pt (Figma gap 8).</summary>
        public const double LyricsHeaderSpacing = 8;

        /// <summary>Lyrics title font size, pt (Figma 15).</summary>
        public const double LyricsHeaderFontSize = 15;

        /// <summary>Lyrics title white opacity 85 % (Figma title 0.8499…).</summary>
        public const double LyricsHeaderWhite = 0.85;

        /// <summary>Lyrics collapse button side, pt (Figma 28).</summary>
        public const double LyricsCollapseButtonSize = 28;

        /// <summary>Lyrics collapse glyph side, pt (Figma 14).</summary>
        public const double LyricsCollapseIconSize = 14;

        /// <summary>Lyrics row vertical gap, pt (matches the iOS ForEach spacing 18).</summary>
        public const double LyricsRowSpacing = 18;

        /// <summary>Active lyric line font size, pt (matches iOS overlayLyricsActiveFont.pointSize 17).</summary>
        public const double LyricsActiveFontSize = 17;

        /// <summary>Idle lyric line font size, pt (matches iOS overlayLyricsIdleFont.pointSize 14).</summary>
        public const double LyricsIdleFontSize = 14;

        /// <summary>Idle lyric line color white opacity 40 % (matches iOS overlayLyricsIdleColor = 102/255).</summary>
        public const double LyricsIdleWhite = 0.4;

        /// <summary>
        /// Vertical padding applied to the lyrics ScrollViewer's inner Stack, pt. Ensures the first
        /// and last lyric lines can each land at the viewport's half-height target when auto-scrolled,
        /// matching iOS overlayLyricsPadding = 120.
        /// </summary>
        public const double LyricsListPaddingV = 120;

        /// <summary>Horizontal padding applied to the lyrics ScrollViewer list, pt.</summary>
        public const double LyricsListPaddingH = 24;

        /// <summary>Empty-state music glyph side, pt (Figma 40).</summary>
        public const double LyricsEmptyIconSize = 40;

        /// <summary>Empty-state glyph white opacity 20 % (Figma 0.2003…).</summary>
        public const double LyricsEmptyIconWhite = 0.2;

        /// <summary>Empty-state title font size, pt (Figma 15).</summary>
        public const double LyricsEmptyTitleFontSize = 15;

        /// <summary>Empty-state title white opacity 50 % (Figma 0.4998…).</summary>
        public const double LyricsEmptyTitleWhite = 0.5;

        /// <summary>Empty-state subtitle font size, pt (Figma 12).</summary>
        public const double LyricsEmptySubFontSize = 12;

        /// <summary>Empty-state subtitle white opacity 30 % (Figma 0.3001…).</summary>
        public const double LyricsEmptySubWhite = 0.3;

        /// <summary>Empty-state vertical gap, pt (Figma gap 12).</summary>
        public const double LyricsEmptySpacing = 12;

        // ── Playlist drawer (Figma 205:32808) ─────────────────────
        /// <summary>Playlist drawer fixed width, pt (Figma 360).</summary>
        public const double DrawerWidth = 360;

        /// <summary>Playlist drawer background scrim black, 50 % (fill_F5508B 0.5 → divider tokens 0.5/0.25/0.12).</summary>
        public const double DrawerScrimBlack = 0.5;

        /// <summary>Playlist drawer header padding, pt — four sides 20 (Figma padding [20,20,20,20]).</summary>
        public const double DrawerHeaderPadding = 20;

        /// <summary>Playlist title font, pt (Figma 17 Medium).</summary>
        public const double DrawerTitleFontSize = 17;

        /// <summary>Row card vertical gap, pt (Figma VStack spacing 4).</summary>
        public const double PlaylistRowGap = 4;

        /// <summary>Rows VStack horizontal padding, pt (Figma 12).</summary>
        public const double PlaylistPaddingH = 12;

        /// <summary>Thumb → meta VStack gap, pt (Figma gap 12).</summary>
        public const double PlaylistRowSpacing = 12;

        /// <summary>Thumb rounded-square side, pt (Figma 40).</summary>
        public const double PlaylistThumbSize = 40;

        /// <summary>Thumb corner radius, pt.</summary>
        public const double PlaylistThumbCorner = 8;

        /// <summary>Thumb background white opacity (Figma fill_4ZKCVQ 0.06).</summary>
        public const double PlaylistThumbBgWhite = 0.06;

        /// <summary>Playing / loading indicator glyph side, pt (Figma 15).</summary>
        public const double PlaylistRowIconSize = 15;

        /// <summary>Track name font, pt (Figma 14).</summary>
        public const double PlaylistNameFontSize = 14;

        /// <summary>Duration + play-count meta font, pt (Figma 11).</summary>
        public const double PlaylistMetaFontSize = 11;

        /// <summary>Row card horizontal padding, pt.</summary>
        public const double PlaylistRowPaddingH = 10;

        /// <summary>Row card vertical padding, pt.</summary>
        public const double PlaylistRowPaddingV = 8;

        /// <summary>Row card corner radius, pt (Figma 10).</summary>
        public const double PlaylistRowCorner = 10;

        /// <summary>Current-row card solid background white, 8 % (Figma fill_88ETLO, RGB flattened).</summary>
        public const double PlaylistActiveBgWhite = 0.08;

        // ── "更多选项" sheet (Figma 133:1928) ─────────────────────
        /// <summary>Menu row icon ↔ text gap, pt (Figma spacing 14).</summary>
        public const double MoreItemSpacing = 14;

        /// <summary>Menu row leading glyph side, pt.</summary>
        public const double MoreItemIconSize = 18;

        /// <summary>Menu leading-icon slot width, pt — holds both width.ellipse and PanelChevron.right.</summary>
        public const double MoreItemIconSlot = 36;

        /// <summary>Menu row title font size, pt (Figma 14).</summary>
        public const double MoreItemTitleFontSize = 14;

        /// <summary>Value font size, pt (Figma 12).</summary>
        public const double MoreItemValueFontSize = 12;

        /// <summary>Value label white opacity 45 % (Figma 0.45).</summary>
        public const double MoreItemValueWhite = 0.45;

        /// <summary>Row horizontal padding, pt (Figma 20).</summary>
        public const double MoreItemPaddingH = 20;

        /// <summary>Row vertical padding, pt (Figma 14).</summary>
        public const double MoreItemPaddingV = 14;

        /// <summary>Navigation chevron side, pt (Figma 12).</summary>
        public const double ChevronSize = 12;

        /// <summary>Chevron white opacity 30 %.</summary>
        public const double ChevronWhite = 0.3;

        /// <summary>Toggle pill width, pt (iOS 40).</summary>
        public const double TogglePillWidth = 40;

        /// <summary>Toggle pill height, pt (iOS 22).</summary>
        public const double TogglePillHeight = 22;

        /// <summary>Toggle pill inner knob side, pt (iOS 16, 2-pt inset).</summary>
        public const double TogglePillKnobSize = 16;

        /// <summary>Toggle pill off-state white opacity — 15 % (iOS Color.white 0.15 track divider token); ON state is ProgressFill.</summary>
        public const double TogglePillOffWhite = 0.15;

        /// <summary>Sleep-timer card width, pt (Figma 280).</summary>
        public const double SleepCardWidth = 280;

        /// <summary>Sleep-timer card corner radius, pt (Figma 16).</summary>
        public const double SleepCardCorner = 16;

        /// <summary>Sleep-timer card hairline stroke white opacity 8 % (Figma stroke 0.0812…).</summary>
        public const double SleepCardStrokeWhite = 0.08;

        /// <summary>Preset row cell horizontal padding, pt (Figma 18).</summary>
        public const double SleepRowPaddingH = 18;

        /// <summary>Preset row vertical padding, pt.</summary>
        public const double SleepRowPaddingV = 9;

        /// <summary>Preset/spinner label font size, pt (Figma 14).</summary>
        public const double SleepRowFontSize = 14;

        /// <summary>Minutes input width, pt (Figma 70).</summary>
        public const double SleepInputWidth = 70;

        /// <summary>Minutes input corner radius, pt (Figma 8).</summary>
        public const double SleepInputCorner = 8;

        /// <summary>Minutes input field background white opacity (Figma fill_F9OYHC 0.104…).</summary>
        public const double SleepInputBgWhite = 0.1;

        // ── Props card (Figma 131:3060) ───────────────────────────
        /// <summary>Props card fixed width, pt (Figma 440; Swift overlayPropsCardMaxWidth 440).</summary>
        public const double PropsCardWidth = 440;

        /// <summary>Props card max height, pt (Figma 520).</summary>
        public const double PropsCardMaxHeight = 520;

        /// <summary>Props screen-edge margin, pt (Swift overlayPropsOuterMargin 40).</summary>
        public const double PropsCardMargin = 40;

        /// <summary>Props scrim black opacity (Figma 0.6).</summary>
        public const double PropsScrimBlack = 0.6;

        /// <summary>Props content horizontal padding, pt (Figma padding [0,16,0,16]).</summary>
        public const double PropsGroupPadding = 16;

        /// <summary>Props group outer corner radius, pt (Swift overlayPropsRowCorner 12).</summary>
        public const double PropsGroupCorner = 12;

        /// <summary>Props group solid background white opacity (Figma fill_978QTT 0.04 flat).</summary>
        public const double PropsGroupBgWhite = 0.04;

        /// <summary>Props table inset divider white opacity (Figma fill_JX1CDY 0.05 flat).</summary>
        public const double PropsDividerWhite = 0.05;

        // ── Shared toast ──────────────────────────────────────────
        /// <summary>Audio toast font size, pt (Python ToastController.setFont 13; Figma 17 — "text size set too big").</summary>
        public const double ToastFontSize = 13;

        /// <summary>Audio toast horizontal padding, pt.</summary>
        public const double ToastPaddingH = 18;

        /// <summary>Audio toast vertical padding, pt.</summary>
        public const double ToastPaddingV = 10;

        /// <summary>Audio toast background scrim black opacity (Python 0.75; Figma bundles the token→token draft fallback).</summary>
        public const double ToastBgBlack = 0.75;

        /// <summary>Error toast text white opacity 80 % (Figma 0.8).</summary>
        public const double ErrorToastOpacity = 0.8;

        /// <summary>Toast bottom inset above the bottom-panel top edge, pt (Figma 120).</summary>
        public const double ToastBottomInset = 120;

        // ── Audio EQ panel (Figma 141:2164) ──────────────────────
        /// <summary>EQ panel width, pt.</summary>
        public const double EqPanelWidth = 720;

        /// <summary>EQ panel height, pt.</summary>
        public const double EqPanelHeight = 520;

        /// <summary>EQ panel corner radius, pt.</summary>
        public const double EqPanelCorner = 16;

        /// <summary>EQ panel hairline border white 8 %.</summary>
        public const double EqPanelStrokeWhite = 0.08;

        /// <summary>EQ backdrop black 60 %.</summary>
        public const double EqScrimBlack = 0.6;

        /// <summary>EQ panel horizontal content padding, pt.</summary>
        public const double EqPaddingH = 28;

        /// <summary>EQ header top/bottom padding, pt.</summary>
        public const double EqHeaderPaddingV = 18;

        /// <summary>Gap between title and preset picker, pt.</summary>
        public const double EqHeaderSpacing = 28;

        /// <summary>EQ title font size, pt.</summary>
        public const double EqTitleFontSize = 18;

        /// <summary>Accent underline width under title, pt.</summary>
        public const double EqTitleUnderlineWidth = 22;

        /// <summary>Accent underline height, pt.</summary>
        public const double EqTitleUnderlineHeight = 2;

        /// <summary>Gap between title capsule and underline, pt.</summary>
        public const double EqTitleUnderlineOffsetY = 8;

        /// <summary>Close button side, pt.</summary>
        public const double EqCloseSize = 32;

        /// <summary>Close glyph size, pt.</summary>
        public const double EqCloseIconSize = 15;

        /// <summary>Preset picker row spacing, pt.</summary>
        public const double EqPresetRowSpacing = 14;

        /// <summary>Padding above the reset line inside EQ sliders.</summary>
        public const double EqPresetPaddingTop = 20;

        /// <summary>Padding below the EQ header divider.</summary>
        public const double EqPresetPaddingBottom = 8;

        /// <summary>Preset dropdown minimum width, pt.</summary>
        public const double EqPresetMenuMinWidth = 130;

        /// <summary>Preset dropdown horizontal padding, pt.</summary>
        public const double EqPresetMenuPaddingH = 16;

        /// <summary>Preset dropdown vertical padding, pt.</summary>
        public const double EqPresetMenuPaddingV = 8;

        /// <summary>Preset dropdown corner radius, pt.</summary>
        public const double EqPresetMenuCorner = 8;

        /// <summary>Preset dropdown background white 8 %.</summary>
        public const double EqPresetMenuBgWhite = 0.08;

        /// <summary>Preset chevron glyph size, pt.</summary>
        public const double EqPresetChevronSize = 11;

        /// <summary>EQ slider stack height, pt — taller than the 180-pt design so the dB bubble (3 px above the
        /// thumb) and the ± legend (14 px below the zero line) both clear the panel edges.</summary>
        public const double EqSliderHeight = 300;

        /// <summary>EQ band count (10-band plus preset).</summary>
        public const int EqBandCount = 10;

        /// <summary>Gap between sliders in the EQ stack, pt.</summary>
        public const double EqBandSpacing = 10;

        /// <summary>EQ band label font size, pt.</summary>
        public const double EqBandLabelFontSize = 12;

        /// <summary>EQ band label white 60 %.</summary>
        public const double EqBandLabelWhite = 0.6;

        /// <summary>dB scale column width, pt.</summary>
        public const double EqScaleWidth = 48;

        /// <summary>Gap between dB scale and slider stack, pt.</summary>
        public const double EqScalePaddingRight = 6;

        /// <summary>EQ scale line font size, pt.</summary>
        public const double EqScaleFontSize = 11;

        /// <summary>EQ scale line white 45 %.</summary>
        public const double EqScaleWhite = 0.45;

        /// <summary>Slider opacity when EQ master toggle is off.</summary>
        public const double EqDisabledSlidersOpacity = 0.45;

        /// <summary>Preset picker opacity when EQ master toggle is off.</summary>
        public const double EqDisabledMenuOpacity = 0.5;

        /// <summary>Padding below the EQ sliders, pt.</summary>
        public const double EqResetPaddingBottom = 24;

        /// <summary>Hint-to-reset-button row spacing, pt.</summary>
        public const double EqResetRowSpacing = 14;

        /// <summary>EQ reset hint font size, pt.</summary>
        public const double EqHintFontSize = 13;

        /// <summary>EQ reset hint white 55 %.</summary>
        public const double EqHintWhite = 0.55;

        /// <summary>EQ reset button label font size, pt.</summary>
        public const double EqResetFontSize = 14;

        /// <summary>EQ reset button horizontal padding, pt.</summary>
        public const double EqResetPaddingH = 24;

        /// <summary>EQ reset button vertical padding, pt.</summary>
        public const double EqResetPaddingV = 8;

        /// <summary>EQ reset button border stroke white 20 %.</summary>
        public const double EqResetStrokeWhite = 0.2;

        /// <summary>EQ slider track height, pt.</summary>
        public const double EqTrackThickness = 4;

        /// <summary>EQ slider track white 12 %.</summary>
        public const double EqTrackWhite = 0.12;

        /// <summary>EQ slider knob diameter, pt.</summary>
        public const double EqKnobSize = 16;

        /// <summary>Vertical inset used by the EQ slider Canvas.</summary>
        public const double EqKnobInset = 8;

        /// <summary>Floating dB value bubble font size, pt.</summary>
        public const double EqBubbleFontSize = 12;

        /// <summary>dB bubble horizontal padding, pt.</summary>
        public const double EqBubblePaddingH = 8;

        /// <summary>dB bubble vertical padding, pt.</summary>
        public const double EqBubblePaddingV = 3;

        /// <summary>dB bubble vertical offset above the knob, pt.</summary>
        public const double EqBubbleOffset = 30;

        /// <summary>AVAudioUnitEQ per-band gain minimum, dB.</summary>
        public const float GainMin = -12;

        /// <summary>AVAudioUnitEQ per-band gain maximum, dB.</summary>
        public const float GainMax = 12;
    }

    /// <summary>Settings / video-details / definition-sheet metrics — Figma 131:2892 video viewer
    /// accessory strip and 131:3001-131:3060 settings card states.</summary>
    internal static class Panels
    {
        // ── Settings menu background (Figma 131:3001) ──────────────
        /// <summary>Fullscreen backdrop black 72 % (darker wash so the glass card reads, and VIP-bar tint).</summary>
        public const double MenuScrimOpacity = 0.72;

        /// <summary>Card padding, pt.</summary>
        public const double MenuCardPadding = 28;

        /// <summary>Card outer corner radius (Figma effects corner 16).</summary>
        public const double MenuCardCorner = 16;

        /// <summary>Card hairline stroke white 10 % (Figma stroke fill_900SA3).</summary>
        public const double MenuCardStrokeWhite = 0.1;

        /// <summary>Gap between the 视频详情 title and the card row, pt.</summary>
        public const double MenuCardSpacing = 18;

        /// <summary>Card title font size, pt (Figma text 15 / height 24).</summary>
        public const double MenuTitleFontSize = 15;

        /// <summary>Card title white 90 %.</summary>
        public const double MenuTitleWhite = 0.9;

        /// <summary>Gap between two card groups.</summary>
        public const double MenuGroupSpacing = 16;

        /// <summary>Gap between cards within a group.</summary>
        public const double MenuCardGap = 12;

        /// <summary>Divider line width between the two clip groups. Figma strokes the inside
        /// border (Dash 0/4/4, darkened 24 % in the capture) at ~10 % — surface_10_blend.</summary>
        public const double MenuDividerWidth = 1;

        /// <summary>Divider line height (Figma 68).</summary>
        public const double MenuDividerHeight = 68;

        /// <summary>Divider line white 14 %, sized so the 视频详情 title sits visually mid-height
        /// between the two clip groups per observer capture.</summary>
        public const double MenuDividerWhite = 0.14;

        /// <summary>Vertical-membership card width (Figma 132).</summary>
        public const double VipCardWidth = 132;

        /// <summary>Definition card width — landscape-cut (16-25).</summary>
        public const double DefCardWidth = 116;

        /// <summary>Definition card height (Figma 68).</summary>
        public const double DefCardHeight = 68;

        /// <summary>Definition card corner radius.</summary>
        public const double DefCardCorner = 8;

        /// <summary>Definition glyph → label gap.</summary>
        public const double DefCardSpacing = 4;

        /// <summary>Definition card label font size, pt (Figma Text 16) — a step up from the
        /// chrome labels, which stay 12.</summary>
        public const double DefCardTitleFontSize = 16;

        /// <summary>Lock subcaption font size (Figma 11).</summary>
        public const double DefCardSubFontSize = 11;

        /// <summary>Group label ("向上" / "H.265") font size (Figma 11).</summary>
        public const double VipGroupLabelFontSize = 11;

        // ── Upgrade dialog (Figma 131:3008 — 视频画质引导弹窗) ───
        /// <summary>Upgrade dialog width (Figma 280).</summary>
        public const double UpgradeCardWidth = 280;

        /// <summary>Dialog padding (Figma padding 28 on all four sides).</summary>
        public const double UpgradeCardPadding = 28;

        /// <summary>Dialog corner radius (Figma cornerRadius 14).</summary>
        public const double UpgradeCardCorner = 14;

        /// <summary>Dialog frame stroke white 12 % (Figma fill_WTJJBN).</summary>
        public const double UpgradeCardStrokeWhite = 0.12;

        /// <summary>Gap between crown / name / body / buttons (Figma gap 20).</summary>
        public const double UpgradeCardSpacing = 20;

        /// <summary>Crown glyph side (Figma crown 36 × 36).</summary>
        public const double UpgradeCrownSize = 36;

        /// <summary>Title font size (Figma 16, accent).</summary>
        public const double UpgradeTitleFontSize = 16;

        /// <summary>Body font size, 5-row line height (Figma 13 / lineHeight 24).</summary>
        public const double UpgradeBodyFontSize = 13;

        /// <summary>Body white 75 % (Figma fill_Y7U0FT).</summary>
        public const double UpgradeBodyWhite = 0.75;

        /// <summary>Outline button label font size (Figma 13).</summary>
        public const double OutlineButtonFontSize = 13;

        /// <summary>Outline button label white 85 % (Figma fill_K6TA2X).</summary>
        public const double OutlineButtonWhite = 0.85;

        /// <summary>Outline button horizontal padding (Figma padding [7,24,7,24]).</summary>
        public const double OutlineButtonPaddingH = 24;

        /// <summary>Outline button vertical padding.</summary>
        public const double OutlineButtonPaddingV = 8;

        /// <summary>Outline button corner radius (Figma 6).</summary>
        public const double OutlineButtonCorner = 6;

        /// <summary>Outline button stroke white 25 % (Figma fill_RH20UR).</summary>
        public const double OutlineButtonStrokeWhite = 0.25;

        /// <summary>Settings row hover/tap white 6 % / 12 %.</summary>
        public const double RowHoverWhite = 0.06;

        /// <summary>Pressed-state counterpart.</summary>
        public const double RowPressedWhite = 0.12;

        // ── Transcoding modal (Figma 131:3226) ─────────────────────
        /// <summary>Scrim black opacity (Figma 0.45).</summary>
        public const double TranscodeScrimOpacity = 0.45;

        /// <summary>Card padding (Figma padding 28 on all four sides).</summary>
        public const double TranscodeCardPadding = 28;

        /// <summary>Card minimum width (Swift overlayTranscodeCardMinWidth 280).</summary>
        public const double TranscodeCardMinWidth = 280;

        /// <summary>Card maximum width (Swift overlayTranscodeCardMaxWidth 360).</summary>
        public const double TranscodeCardMaxWidth = 360;

        /// <summary>Card corner radius (Swift overlayTranscodeCardCorner 16).</summary>
        public const double TranscodeCardCorner = 16;

        /// <summary>Gap between icon / title / progress bar / percent / meta (Swift overlayTranscodeStateSpacing 16).</summary>
        public const double TranscodeStateSpacing = 16;

        /// <summary>Queueing / timeout glyph side (Figma 205:34222 — 32).</summary>
        public const double TranscodeQueueIconSize = 32;

        /// <summary>Result glyph side, pt (Figma 205:34230) — slightly larger than queueing so completed state reads.</summary>
        public const double TranscodeResultIconSize = 36;

        // ── Shortcut panel (Figma 131:3080) ────────────────────────
        /// <summary>Shortcut card width (Figma 700).</summary>
        public const double ShortcutCardWidth = 700;

        /// <summary>Shortcut card padding, pt (Figma 131:3080 [24,24,20,24]; the right-side cap
        /// compensates each keycap's 5-px trailing gap so all four edges share one visual inset).</summary>
        public const double ShortcutCardPadding = 24;

        /// <summary>Shortcut card corner radius (Figma 16).</summary>
        public const double ShortcutCardCorner = 16;

        /// <summary>Gap between section header and grid child, pt (Figma 131:3080 gap 16).</summary>
        public const double ShortcutCardSpacing = 16;

        /// <summary>Section header font size (Figma 12 Medium).</summary>
        public const double ShortcutSectionFontSize = 12;

        /// <summary>Section header white 45 % (Figma fill=0.45 uppercase letter-separated).</summary>
        public const double ShortcutSectionWhite = 0.45;

        /// <summary>Grid column / row gap, pt (Figma gap 8).</summary>
        public const double ShortcutGridSpacing = 8;

        /// <summary>Item HStack spacing between label and keycap.</summary>
        public const double ShortcutItemSpacing = 8;

        /// <summary>Keycap glyph-to-meta gap inside one key unit, pt (Figma keyGap 3).</summary>
        public const double ShortcutKeyGapSpacing = 3;

        /// <summary>Action label font size (Figma 12 Regular white 80 %).</summary>
        public const double ShortcutLabelFontSize = 12;

        /// <summary>Action label white 80 %.</summary>
        public const double ShortcutLabelWhite = 0.8;

        /// <summary>Footer caption font size (Figma 11 white 35 %).</summary>
        public const double ShortcutFooterFontSize = 11;

        /// <summary>Footer caption white 35 %.</summary>
        public const double ShortcutFooterWhite = 0.35;

        /// <summary>Keycap glyph + hint font size, pt (Figma keyCap / keyHint 11px SF Pro Medium).</summary>
        public const double KeycapFontSize = 11;

        /// <summary>Keycap pill height, pt (Figma pillH 22).</summary>
        public const double KeycapHeight = 22;

        /// <summary>Keycap minimum width to avoid overly tight pill when glyph is short (Figma pill width fits content; we cap min for 1-glyph keys).</summary>
        public const double KeycapMinWidth = 22;

        /// <summary>Keycap horizontal padding inside pill, pt (Figma padding 7).</summary>
        public const double KeycapPaddingH = 7;

        /// <summary>Keycap corner radius (Figma 5).</summary>
        public const double KeycapCorner = 5;

        /// <summary>Keycap background white 8 %.</summary>
        public const double KeycapBgWhite = 0.08;

        /// <summary>Keycap stroke white 18 %.</summary>
        public const double KeycapStrokeWhite = 0.18;

        // ── Shortcut panel close button ───────────────────────────
        /// <summary>Close-button hit target side, pt (Figma 24).</summary>
        public const double CloseButtonSize = 24;

        /// <summary>Close-button glyph side, pt (Figma 12).</summary>
        public const double CloseButtonIconSize = 12;

        /// <summary>Close-button background white, 8 % (Figma, same recipe as the other overlay plates).</summary>
        public const double CloseButtonBgWhite = 0.08;

        /// <summary>"更多操作" group header font, pt (Figma 12 — sine-wave corrected, was 10).</summary>
        public const double MoreHeaderFontSize = 12;

        /// <summary>"更多操作" group header white opacity, 50 % (Figma 0.5).</summary>
        public const double MoreHeaderWhite = 0.5;

        /// <summary>Action grid column count (4-column layout).</summary>
        public const int OpGridColumns = 4;

        /// <summary>Action grid column gap, pt.</summary>
        public const double OpGridColumnSpacing = 4;

        /// <summary>Action grid row gap, pt.</summary>
        public const double OpGridRowSpacing = 6;

        /// <summary>Action cell height, pt (Figma 58).</summary>
        public const double OpCellHeight = 58;

        /// <summary>Action cell icon side, pt (iOS 17-19 glyphs, was 15).</summary>
        public const double OpCellIconSize = 17;

        /// <summary>Action cell label font size (sine-wave corrected, was 10).</summary>
        public const double OpCellTextFontSize = 11;

        /// <summary>Action cell rounded-square radius.</summary>
        public const double OpCellCorner = 8;

        // ── 视频详情 rows (Figma 131:3060) ────────────────────────
        /// <summary>Info row height (Figma 44).</summary>
        public const double InfoRowHeight = 44;

        /// <summary>Info row label column width. iOS 36
        /// everywhere — the wider Desktop width stole ~8 px from every title-column
        /// ellipsis without buying anything.</summary>
        public const double InfoRowLabelWidth = 36;

        /// <summary>Settings-card row label column width (Figma 131:3001).</summary>
        public const double SettingRowLabelWidth = 44;

        /// <summary>Shared settings-row horizontal padding, pt.</summary>
        public const double SettingRowPaddingH = 16;

        /// <summary>Shared settings-row vertical padding, pt.</summary>
        public const double SettingRowPaddingV = 8;

        /// <summary>Single-select chip corner radius (Figma 6).</summary>
        public const double ChipCorner = 6;

        /// <summary>Chip row gap (Figma 4).</summary>
        public const double ChipSpacing = 4;

        /// <summary>Chip label font size (Figma 12, Figma 138 chips).</summary>
        public const double ChipFontSize = 12;

        /// <summary>Chip horizontal padding, pt.</summary>
        public const double ChipPaddingH = 2;

        /// <summary>Chip vertical padding, pt.</summary>
        public const double ChipPaddingV = 6;

        /// <summary>Inside-button hairline fill (Figma 0.12).</summary>
        public const double ChipActiveBgOpacity = 0.12;

        /// <summary>Idle-row fill white 8 % (Figma 0.0787…).</summary>
        public const double ChipIdleBgWhite = 0.08;

        /// <summary>Settings-card divider line white 10 % (Figma 0.1 across big sections).</summary>
        public const double PanelDividerWhite = 0.1;

        /// <summary>Divider margin — each divider is expanded by 4 px each side to pull the 1536-px
        /// capture's group label visually closer to its trigger row, matching the observer crop.</summary>
        public const double PanelDividerMarginV = 4;

        /// <summary>Inside-group divider white 6 % (Figma 0.0619…).</summary>
        public const double RowDividerWhite = 0.06;

        /// <summary>Inside-group divider horizontal inset. Inset by the row padding so the vertical
        /// band is emphasized (Observer-recommended): the guideline ends well short of the title.</summary>
        public const double RowDividerInset = 16;

        /// <summary>Section group sub-header underline width, pt.</summary>
        public const double TabUnderlineWidth = 24;

        /// <summary>Section group sub-header underline height, pt (Figma 131:3024 — 2 px = design-320 0.625 → 2; physically invisible at the scale-back).</summary>
        public const double TabUnderlineHeight = 2;

        /// <summary>EQ board content height (Figma H 132).</summary>
        public const double EqBoardHeight = 132;

        /// <summary>Compact value-slider knob width, pt (Figma W 13).</summary>
        public const double CompactThumbWidth = 13;

        /// <summary>Compact value-slider knob height, pt (Figma H 18).</summary>
        public const double CompactThumbHeight = 18;

        /// <summary>Compact slider track height, pt (Figma H 4).</summary>
        public const double CompactTrackThickness = 4;

        /// <summary>Compact slider track white 18 %.</summary>
        public const double CompactTrackWhite = 0.18;

        /// <summary>Subtitle list scroll max height, pt.</summary>
        public const double SubtitleListMaxHeight = 240;

        /// <summary>Subtitle row horizontal padding, pt (Figma 16).</summary>
        public const double SubtitleRowPaddingH = 16;

        /// <summary>Subtitle row vertical padding, pt (is 9, raised from Figma's 8).</summary>
        public const double SubtitleRowPaddingV = 9;

        /// <summary>Checkmark column width, pt (Figma 14).</summary>
        public const double SubtitleCheckWidth = 14;

        /// <summary>Subtitle entry label font size (Figma 13 — design-320 4.0625 → 13).</summary>
        public const double SubtitleRowFontSize = 13;

        /// <summary>Source-tag pill font size (Figma 10 Medium white 50 %).</summary>
        public const double SubtitleSourceTagFontSize = 10;

        /// <summary>Subtitle color-swatch circle side (Figma 24).</summary>
        public const double SwatchSize = 24;

        /// <summary>White-swatch selection ring stroke (Figma 2.5).</summary>
        public const double SwatchStrokeSelected = 2.5;

        /// <summary>White-swatch idle ring stroke (Figma 1).</summary>
        public const double SwatchStrokeIdle = 1;

        /// <summary>TIME row and offset label gap (Figma 18).</summary>
        public const double SubtitleSettingsSpacing = 18;

        /// <summary>Time -/+ button hit target side, pt (Figma W/H 28).</summary>
        public const double StepButtonSize = 28;

        /// <summary>Time -/+ button background white 10 % (Figma 0.1012).</summary>
        public const double StepButtonBgWhite = 0.1;

        // ── Playlist card (Figma 131:3185) ─────────────────────────
        /// <summary>Card outer corner radius.</summary>
        public const double PlaylistCorner = 10;

        /// <summary>Card border stroke white 12 %.</summary>
        public const double PlaylistStrokeWhite = 0.12;

        /// <summary>试看视频列表 header bottom border white 10 %.</summary>
        public const double PlaylistHeaderDividerWhite = 0.1;

        /// <summary>Inter-row divider white 6 %.</summary>
        public const double PlaylistRowDividerWhite = 0.06;

        /// <summary>Inter-row divider inset — under the placeholder text block (Figma 131:3185 Rectangle 9921 px 113).</summary>
        public const double PlaylistRowDividerInset = 113;

        /// <summary>Thumb → text VStack spacing (Figma HStack spacing=10).</summary>
        public const double PlaylistRowSpacing = 10;

        /// <summary>Current-row vertical bar width (Figma Rectangle 9927 W=3).</summary>
        public const double PlaylistCurrentBarWidth = 3;

        /// <summary>Thumb rect width (Figma W=90 SCALEDOWN aspect 16:9).</summary>
        public const double PlaylistThumbWidth = 90;

        /// <summary>Thumb rect height (Figma H=56).</summary>
        public const double PlaylistThumbHeight = 56;

        /// <summary>Thumb corner radius.</summary>
        public const double PlaylistThumbCorner = 6;

        /// <summary>Duration overlay text font (Figma 9 Medium white).</summary>
        public const double PlaylistDurationFontSize = 9;

        /// <summary>Duration overlay pill background black 65 %.</summary>
        public const double PlaylistDurationBgBlack = 0.65;

        /// <summary>Watch-progress strip height, pt.</summary>
        public const double PlaylistWatchBarHeight = 2.5;

        /// <summary>Per-row name font (Figma 12 Medium).</summary>
        public const double PlaylistNameFontSize = 12;

        /// <summary>Per-row watched line (Figma 10 Regular lineHeight 16).</summary>
        public const double PlaylistMetaFontSize = 10;

        /// <summary>Current-row solid background white 8 % (Figma fill_88ETLO solid AARRGGBB).</summary>
        public const double PlaylistCurrentBgOpacity = 0.08;
    }
}
