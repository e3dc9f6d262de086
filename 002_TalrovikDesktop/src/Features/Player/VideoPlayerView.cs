using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Features.Listen;
using Talrovik.Desktop.Features.Share;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Native video-player chrome: root surface, playback rail, video host, top/bottom overlays,
/// definition menu, transcode panel, and toast/auto-next states.
/// </summary>
public partial class VideoPlayerView : UserControl, IWindowChromeHost
{
    VideoPlayerViewModel? _vm;
    bool _scrubbingProgress;
    bool _scrubbingVolume;
    IReadOnlyList<VideoChapter>? _chapterTickSource;
    /// <summary>
    /// NaN never compares equal, so the first layout always builds chapter ticks.
    /// </summary>
    double _chapterTickWidth = double.NaN;
    double _chapterTickDuration = double.NaN;
    FixedLineVirtualizer? _chapterFlyoutVirtualizer;
    FixedLineVirtualizer? _subtitleFlyoutVirtualizer;
    FixedLineVirtualizer? _audioFlyoutVirtualizer;
    double? _scrubPreviewSeconds;
    bool _definitionMenuPresented;
    MiniVideoPlayerControls? _miniControls;
    int _audioSelectedIndex;

    // Seek-preview thumbnail state: thumb and bubble geometry plus the time bucket currently
    // shown, used to skip re-cropping when the hover stays within the same slot.
    const double SeekPreviewThumbWidth = 160;
    const double SeekPreviewThumbHeight = 90;
    const double SeekPreviewBubbleWidth = 72;
    const double SeekPreviewGap = 12;      // gap between thumb card and the progress track
    const double SeekPreviewBubbleHeight = 20;
    const double SeekPreviewBubbleGap = 10; // gap between the bubble and the progress track
    /// <summary>
    /// -1 matches no real bucket, so the first hover always crops a thumbnail.
    /// </summary>
    int _seekPreviewBucket = -1;

    // The preview time behind the bubble + thumbnail. <c>null</c> hides the whole preview overlay.
    double? _seekPreviewSeconds;

    // Left edge x of the thumb card, in progress-bar coordinates.
    double _seekPreviewX;

    DispatcherTimer? _autoHideTimer;
    readonly HashSet<Flyout> _openFlyouts = new();
    /// <summary>
    /// Volume restored on unmute; starts at full so unmuting from an initial mute is audible.
    /// </summary>
    float _volumeBeforeMute = 1f;
    bool _progressBarHovering;
    DispatcherTimer? _pictureTapTimer;

    /// <summary>Overlay sheet for "more › share folder to friend" action.</summary>
    ContactPickerSheetView? _fellowPickerSheet;

    /// <summary>Overlay sheet that picks a subtitle file inside the active play directory.</summary>
    ListenFilePickerView? _subtitlePickerSheet;

    bool _detailShareRelated;

    // Recent target folders for the move/copy picker.
    RecentTargetFolders? _recentTargetFolders;

    Panel IWindowChromeHost.WindowButtonsHost => WindowButtonsHost;
    Control IWindowChromeHost.WindowDragArea => TopBar;

    static IReadOnlyList<float> RateOptions => PlayerRate.Options;

    internal int MaterializedChapterTickCount => ChapterTicks.Children.Count;
    internal int MaterializedChapterRowCount => _chapterFlyoutVirtualizer?.MaterializedLineCount ?? 0;
    internal int MaterializedSubtitleRowCount => _subtitleFlyoutVirtualizer?.MaterializedLineCount ?? 0;
    internal int MaterializedAudioRowCount => _audioFlyoutVirtualizer?.MaterializedLineCount ?? 0;

    public Action? CloseWindowRequested { get; set; }
    public Action? MiniPlayerRequested { get; set; }

    /// <summary>
    /// Falls back to the host panel if the mini controls were never created.
    /// </summary>
    internal Control MiniPlayerDragArea =>
        _miniControls?.DragArea ?? (Control)MiniControlsHost;

    /// <summary>Video-only area of the mini player.</summary>
    internal Control MiniPlayerVideoArea => MiniDragSurface;
    public Action<FileItem>? MoreMoveRequested { get; set; }
    public Action<FileItem>? MoreCopyRequested { get; set; }
    public Action<FileItem>? MoreShareRequested { get; set; }
    /// <summary>Requests detailed share editing for the current video player context.</summary>
    public Action? MoreDetailShareRequested { get; set; }
    public Action<FileItem>? MoreTagRequested { get; set; }
    public Action<FileItem>? MoreRemarkRequested { get; set; }
    public Action<FileItem>? MoreDownloadRequested { get; set; }
    public Action<string>? NavigateToFolderRequested { get; set; }
    public Action? VipPurchaseRequested { get; set; }

    public VideoPlayerView()
    {
        InitializeComponent();

        PrevButton.Click += (_, _) => _vm?.PlayPrevious();
        NextButton.Click += (_, _) => _vm?.PlayNext();
        PlayPauseButton.Click += (_, _) => _vm?.TogglePlay();
        FullScreenButton.Click += (_, _) => ToggleFullScreen();
        MiniPlayerButton.Click += (_, _) => MiniPlayerRequested?.Invoke();
        ChapterButton.Click += (_, _) => OpenChapterFlyout();
        SubtitleButton.Click += (_, _) => TogglePanel(PlayerSidePanel.Subtitle);
        AudioButton.Click += (_, _) => OpenAudioFlyout();
        RateButton.Click += (_, _) => OpenRateFlyout();
        DefinitionButton.Click += (_, _) =>
        {
            // Show the in-view overlay menu rather than a popup anchored to the button.
            _definitionMenuPresented = true;
            UpdateDefinitionMenu();
        };

        ProgressBar.PointerPressed += ProgressBar_PointerPressed;
        ProgressBar.PointerMoved += ProgressBar_PointerMoved;
        ProgressBar.PointerReleased += ProgressBar_PointerReleased;
        ProgressBar.PointerEntered += (_, _) =>
        {
            _progressBarHovering = true;
            ScheduleAutoHide();
        };
        ProgressBar.PointerExited += (_, _) =>
        {
            _progressBarHovering = false;
            // Leaving the track hides the thumbnail and bubble even if no move event reported an
            // out-of-range position.
            ClearSeekPreview();
            ScheduleAutoHide();
        };
        ProgressBar.PropertyChanged += (_, e) =>
        {
            // Track geometry depends on the rendered width, so markers and buffered ranges are
            // recomputed whenever the bounds change.
            if (e.Property == BoundsProperty)
            {
                UpdateProgressGeometry();
                UpdateCachedRangesLayers();
            }
        };
        // Normal controls fill the root, while the mini controls only occupy their bottom strip.
        // Keep both buffered-range layers tied to their actual progress track geometry.
        ThinBottomProgressHost.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty)
                UpdateCachedRangesLayers();
        };
        VolumeBar.PointerPressed += VolumeBar_PointerPressed;
        VolumeBar.PointerMoved += VolumeBar_PointerMoved;
        VolumeBar.PointerReleased += (_, e) =>
        {
            _scrubbingVolume = false;
            // Releasing capture ends the drag; without it the volume bar would keep receiving
            // pointer events after the button is up.
            e.Pointer.Capture(null);
        };
        VolumeBar.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty)
            {
                UpdateVolumeGeometry();
            }
        };
        ThemeVariantRebuild.RebuildOnThemeVariantChange(this, RefreshAll);
        DataContextChanged += (_, _) => AttachViewModel();

        // Mini player controls: restore, close, mute and progress hover.
        _miniControls = new MiniVideoPlayerControls
        {
            OnRestore = () => MiniPlayerRequested?.Invoke(),
            OnClose = () => CloseWindowRequested?.Invoke(),
            OnToggleMute = () => { if (_vm is { } v) ToggleMute(v); },
            OnUserInteraction = ScheduleAutoHide,
            OnProgressHover = hovering => { _progressBarHovering = hovering; ScheduleAutoHide(); },
        };
        MiniControlsHost.Children.Add(_miniControls);

        Focusable = true;
        // Tunnel routing lets the root see key presses before focused child controls can consume
        // them.
        AddHandler(KeyDownEvent, OnRootKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
        // Any pointer activity while the player is open counts as user interaction and
        // restarts the auto-hide debounce.
        AddHandler(PointerMovedEvent, (_, _) => ScheduleAutoHide(), RoutingStrategies.Tunnel, handledEventsToo: false);
        // Any press cancels a pending single-picture tap, so a second press (a double tap) or a
        // press on other chrome does not also run the single-tap action.
        AddHandler(PointerPressedEvent, (_, _) => { CancelPendingPictureTap(); ScheduleAutoHide(); }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Taps on the video picture are handled on RootPanel.
        RootPanel.AddHandler(TappedEvent, OnPictureTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        RootPanel.AddHandler(DoubleTappedEvent, OnPictureDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Re-applied whenever the picture changes size (player window resized).
        RootPanel.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty)
            {
                UpdateVideoGeometry();
                UpdateCompactLayout();
            }
        };

        // Re-clamp the sheet whenever the host changes size while a panel is open.
        SheetHost.PropertyChanged += (_, e) =>
        {
            // Clamping only while the sheet is visible avoids layout work for a hidden panel.
            if (e.Property == BoundsProperty && SheetHost.IsVisible)
            {
                ClampSheetToHost();
            }
        };
        AttachedToVisualTree += (_, _) =>
        {
            UpdateFullScreenIcon();
            // Focus is posted rather than taken directly so it runs after attachment has finished
            // and key input reaches the root.
            Dispatcher.UIThread.Post(() => Focus());
            ScheduleAutoHide();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Timers are stopped on detach so no auto-hide or tap callback fires into a view that
            // is no longer shown.
            _autoHideTimer?.Stop();
            CancelPendingPictureTap();
        };
    }

    void AttachViewModel()
    {
        // A single tap still waiting to be told apart from a double tap must not fire against the
        // new view model.
        CancelPendingPictureTap();
        // Unsubscribe from the previous view model before replacing it, otherwise its property
        // changes would keep driving this view after the DataContext moves on.
        if (_vm is not null)
            _vm.PropertyChanged -= OnViewModelPropertyChanged;

        _vm = DataContext as VideoPlayerViewModel;

        if (_vm is not null)
            _vm.PropertyChanged += OnViewModelPropertyChanged;
        // The audio selection is reseeded from the new view model, falling back to the first track
        // when there is none.
        _audioSelectedIndex = _vm?.SelectedAudioTrackIndex ?? 0;
        // A definition menu opened for the previous video must not stay up over the new one.
        _definitionMenuPresented = false;
        _miniControls?.Attach(_vm);
        // Every piece of chrome is rebuilt at once because a new view model invalidates all of it,
        // including when it is null.
        RefreshAll();
    }

    void RefreshAll()
    {
        UpdateTitle();
        UpdateTitlebarAccessory();
        UpdateProgressGeometry();
        UpdateVolume();
        UpdatePlayPauseIcon();
        UpdateRateText();
        UpdateDefinitionBadge();
        UpdateConditionalButtons();
        UpdateCenterStatus();
        UpdateControlsVisibility();
        UpdateThinBottomProgress();
        UpdateToast();
        UpdateAutoNext();
        UpdateVideoHost();
        UpdateVideoGeometry();
        UpdateExternalSubtitleImage();
        UpdateFullScreenIcon();
        UpdateSubtitleOverlay();
        UpdateTranscodePanel();
        UpdateDrawer();
        UpdateDefinitionMenu();
        UpdateShortcutHelp();
        UpdatePlayTip();
        UpdateMiniPlayerMode();

    }

    /// <summary>
    /// Places the current video surface in the video host, detaching it from any previous parent panel.
    /// </summary>
    internal void UpdateVideoHost()
    {
        // Clearing first keeps the host to a single child even when the view model now returns no
        // surface or a different one.
        VideoHost.Children.Clear();
        if (_vm?.CurrentVideoView() is not Control video)
            return;
        // A control can have only one visual parent, so the shared video surface is removed from
        // any other panel first; adding it while still parented elsewhere would throw.
        if (video.Parent is Panel old && !ReferenceEquals(old, VideoHost))
            old.Children.Remove(video);
        VideoHost.Children.Add(video);
        // Rotation is reapplied after every re-host because the surface may have been moved here
        // from another panel.
        UpdateVideoRotation();
    }
}
