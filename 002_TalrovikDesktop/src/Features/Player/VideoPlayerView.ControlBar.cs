/*
 * Keeps the player's control bar and overlays in step with the view model and turns pointer input
 * on the progress and volume bars into seeks and volume changes. OnViewModelPropertyChanged is the
 * hub: each property name maps to the Update methods that redraw the parts that depend on it.
 * Progress drawing, chapter ticks, cached-range layers and the hover seek preview all convert
 * between bar pixels and seconds through the bar's current width. A progress drag keeps its target
 * in _scrubPreviewSeconds until release, so the thumb follows the pointer rather than playback.
 * The center status area is cleared and rebuilt from the engine state on every change.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Zalbelor.Net;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Features.Login;
using Talrovik.Desktop.Features.Main;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Video;

namespace Talrovik.Desktop.Features.Player;

public partial class VideoPlayerView : UserControl, IWindowChromeHost
{
    /// <summary>
    /// Applies the view model's rotation to the video host and the external subtitle host together,
    /// so bitmap subtitles turn with the picture.
    /// </summary>
    private void UpdateVideoRotation()
    {
        var degrees = _vm?.RotationDegrees ?? 0;
        foreach (var host in new Panel[] { VideoHost, ExternalSubtitleHost })
        {
            // Zero clears the transform entirely instead of installing a zero-degree rotation;
            // with no view model the rotation is also 0.
            if (degrees == 0)
            {
                host.RenderTransform = null;
            }
            else
            {
                // The origin is set to the center so the rotation turns the panel in place rather
                // than around its top-left corner.
                host.RenderTransformOrigin = RelativePoint.Center;
                host.RenderTransform = new RotateTransform(degrees);
            }
        }
    }

    /// <summary>
    /// Routes each view model property change to the redraws that depend on it; names not listed
    /// are ignored, and one property can trigger several updates in a fixed order.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(VideoPlayerViewModel.FileName):
                UpdateTitle();
                break;
            case nameof(VideoPlayerViewModel.Duration):
            case nameof(VideoPlayerViewModel.CurrentTime):
                UpdateProgressGeometry();
                UpdateThinBottomProgress();
                break;
            case nameof(VideoPlayerViewModel.Volume):
                UpdateVolume();
                break;
            case nameof(VideoPlayerViewModel.Rate):
                UpdateRateText();
                break;
            case nameof(VideoPlayerViewModel.EngineState):
                // A state change cancels any pending tap on the picture before the icon, status,
                // visibility and auto-hide timer are refreshed.
                CancelPendingPictureTap();
                UpdatePlayPauseIcon();
                UpdateCenterStatus();
                UpdateControlsVisibility();
                UpdateThinBottomProgress();
                ScheduleAutoHide();
                break;
            case nameof(VideoPlayerViewModel.DiscElapsed):
            case nameof(VideoPlayerViewModel.LoadingElapsed):
            case nameof(VideoPlayerViewModel.BufferProgress):
            case nameof(VideoPlayerViewModel.BufferOverlayVisible):
            case nameof(VideoPlayerViewModel.IsDiscLoading):
            case nameof(VideoPlayerViewModel.DiscProgress):
            case nameof(VideoPlayerViewModel.ErrorMessage):
                UpdateCenterStatus();
                break;
            case nameof(VideoPlayerViewModel.PlayTip):
                UpdateCenterStatus();
                UpdatePlayTip();
                break;
            case nameof(VideoPlayerViewModel.Definitions):
            case nameof(VideoPlayerViewModel.CurrentDefinition):
                UpdateDefinitionBadge();
                break;
            case nameof(VideoPlayerViewModel.Chapters):
                // Clearing the cached source forces UpdateChapterTicks to rebuild even if the new
                // chapter list is the same object reference.
                _chapterTickSource = null;
                UpdateConditionalButtons();
                UpdateProgressGeometry();
                break;
            case nameof(VideoPlayerViewModel.Playlist):
            case nameof(VideoPlayerViewModel.AudioTrackTitles):
                UpdateConditionalButtons();
                break;
            case nameof(VideoPlayerViewModel.SelectedAudioTrackIndex):
                // Mirrors the selection into a local field, falling back to 0 when there is no
                // view model.
                _audioSelectedIndex = _vm?.SelectedAudioTrackIndex ?? 0;
                break;
            case nameof(VideoPlayerViewModel.Subtitles):
                UpdateConditionalButtons();
                UpdateTitlebarAccessory();
                break;
            case nameof(VideoPlayerViewModel.CurrentSubtitle):
                UpdateTitlebarAccessory();
                break;
            case nameof(VideoPlayerViewModel.VideoViewToken):
                UpdateVideoHost();
                break;
            case nameof(VideoPlayerViewModel.RotationDegrees):
                UpdateVideoRotation();
                break;
            case nameof(VideoPlayerViewModel.AspectMode):
                UpdateVideoGeometry();
                break;
            case nameof(VideoPlayerViewModel.ExternalSubtitleImage):
                UpdateExternalSubtitleImage();
                break;
            case nameof(VideoPlayerViewModel.ShowAddSubtitlePicker):
                UpdateAddSubtitlePicker();
                break;
            case nameof(VideoPlayerViewModel.DownloadBytesPerSec):
                UpdateTitlebarAccessory();
                break;
            case nameof(VideoPlayerViewModel.SeekThumbnail):
            case nameof(VideoPlayerViewModel.SeekThumbnailAvailable):
                UpdateSeekPreviewImage();
                break;
            case nameof(VideoPlayerViewModel.ControlsVisible):
                FFCoreVideoPlayerEngine.PlayerDiag($"控制层可见={_vm?.ControlsVisible}");
                // Hiding the controls also hides the hover preview, and UpdateSeekPreview refuses
                // to show it again while ControlsVisible is false.
                if (_vm?.ControlsVisible != true)
                {
                    ClearSeekPreview();
                }

                UpdateControlsVisibility();
                UpdateThinBottomProgress();
                UpdateTitlebarVisibility();
                break;
            case nameof(VideoPlayerViewModel.IsMiniPlayer):
                UpdateMiniPlayerMode();
                UpdateSubtitleOverlay();
                UpdateCenterStatus();
                UpdatePlayTip();
                break;
            case nameof(VideoPlayerViewModel.ActivePanel):
                UpdateControlsVisibility();
                UpdateThinBottomProgress();
                UpdateTitlebarAccessory();
                UpdateDrawer();
                break;
            case nameof(VideoPlayerViewModel.ShouldShowTranscodePanel):
                UpdateTranscodePanel();
                UpdateCenterStatus();
                break;
            case nameof(VideoPlayerViewModel.ShowShortcutHelp):
                UpdateShortcutHelp();
                ScheduleAutoHide();
                break;
            case nameof(VideoPlayerViewModel.BottomProgressEnabled):
                UpdateThinBottomProgress();
                break;
            case nameof(VideoPlayerViewModel.CachedRanges):
                UpdateCachedRangesLayers();
                break;
            case nameof(VideoPlayerViewModel.ResumeToast):
            case nameof(VideoPlayerViewModel.Toast):
                UpdateToast();
                break;
            case nameof(VideoPlayerViewModel.AutoNextCountdown):
                UpdateAutoNext();
                break;
        }
    }

    private void UpdateTitle()
    {
        TitleText.Text = _vm?.FileName ?? "";
    }

    /// <summary>
    /// Switches to a compact layout when the root is narrower than 760 but wider than 0. A zero
    /// width, such as before the first layout pass, keeps the wide layout. In compact mode the
    /// playback options move to a second row and span all three columns under the transport
    /// controls.
    /// </summary>
    private void UpdateCompactLayout()
    {
        var width = RootPanel.Bounds.Width;
        var compact = width > 0 && width < 760;
        Grid.SetColumnSpan(TransportControls, compact ? 3 : 1);
        Grid.SetRow(PlaybackOptions, compact ? 1 : 0);
        Grid.SetColumn(PlaybackOptions, compact ? 0 : 2);
        Grid.SetColumnSpan(PlaybackOptions, compact ? 3 : 1);
        PlaybackOptions.Margin = compact ? new Thickness(0, 6, 0, 0) : new Thickness(0);
        BottomBar.Padding = compact
            ? new Thickness(16, 16, 16, SeekPreviewGap)
            : new Thickness(SeekPreviewBubbleHeight, 32, SeekPreviewBubbleHeight, 16);
        Grid.SetColumnSpan(TitleText, compact ? 1 : 2);
        TitleText.Margin = compact ? new Thickness(0, 0, SeekPreviewGap, 0) : new Thickness(210, 0, 348, 0);
        TitleText.HorizontalAlignment = compact ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
    }

    /// <summary>
    /// Enters or leaves mini-player mode. Minimum size, which layers are shown, and every dependent
    /// overlay are refreshed.
    /// </summary>
    internal void UpdateMiniPlayerMode()
    {
        var mini = _vm?.IsMiniPlayer == true;
        MinWidth = mini ? 320 : 500;
        MinHeight = mini ? 180 : 320;
        TopBar.IsVisible = !mini;
        ControlsLayer.IsVisible = !mini;
        MiniControlsHost.IsVisible = mini;
        MiniDragSurface.IsVisible = mini;
        // Hover and any mini-control scrub are reset on both transitions so no drag state carries
        // across modes.
        _progressBarHovering = false;
        _miniControls?.CancelScrub();
        if (mini)
        {
            _definitionMenuPresented = false;
            // Iterates over a copy so the loop is not disturbed if hiding a flyout changes the
            // open-flyout collection.
            foreach (var flyout in _openFlyouts.ToArray())
            {
                flyout.Hide();
            }

            // Entering mini mode closes any side panel and shortcut help and forces controls
            // visible.
            if (_vm is not null)
            {
                _vm.ActivePanel = null;
                _vm.ShowShortcutHelp = false;
                _vm.ControlsVisible = true;
            }
        }

        UpdateDefinitionMenu();
        UpdateTranscodePanel();
        UpdateDrawer();
        UpdateShortcutHelp();
        UpdatePlayTip();
        UpdateToast();
        UpdateAutoNext();
        UpdateCenterStatus();
        ScheduleAutoHide();
        UpdateControlsVisibility();
        UpdateThinBottomProgress();
        // Takes focus again so keyboard input keeps reaching the player after the layout swap.
        Focus();
    }

    /// <summary>
    /// Redraws the time labels and fill from the drag target while scrubbing, otherwise from the
    /// playback time. Example: duration 100, current 25 and bar width 400 give progress 0.25, a
    /// 100-pixel fill and a thumb margin of 94.
    /// </summary>
    private void UpdateProgressGeometry()
    {
        var current = _scrubPreviewSeconds ?? _vm?.CurrentTime ?? 0;
        var duration = _vm?.Duration ?? 0;
        CurrentTimeText.Text = VideoPlayerViewModel.FormatTime(current);
        DurationText.Text = VideoPlayerViewModel.FormatTime(duration);
        var width = ProgressBar.Bounds.Width;
        // The ratio is clamped to 0..1, and a zero or unknown duration gives an empty bar instead
        // of dividing by zero.
        var progress = duration > 0 ? Math.Min(1, Math.Max(0, current / duration)) : 0;
        var fillWidth = width * progress;
        ProgressFill.Width = fillWidth;
        ProgressThumb.Margin = new Thickness(fillWidth - 6, 0, 0, 0);
        UpdateChapterTicks(width, duration);
    }

    /// <summary>
    /// Draws one tick per chapter start on the progress bar. It rebuilds only when the chapter list
    /// reference, the width (within 0.5 px) or the duration (within 0.01 s) has changed.
    /// </summary>
    private void UpdateChapterTicks(double width, double duration)
    {
        // Without a usable duration or width there is nothing to place, so ticks are removed and
        // the cache is reset so the next valid call redraws.
        if (_vm is null || duration <= 0 || width <= 0)
        {
            ChapterTicks.Children.Clear();
            _chapterTickSource = null;
            return;
        }

        var chapters = _vm.Chapters;
        if (ReferenceEquals(_chapterTickSource, chapters) && Math.Abs(_chapterTickWidth - width) < 0.5
            && Math.Abs(_chapterTickDuration - duration) < 0.01)
        {
            return;
        }

        _chapterTickSource = chapters;
        _chapterTickWidth = width;
        _chapterTickDuration = duration;
        ChapterTicks.Children.Clear();
        var tickY = 3.5;
        // Allows at most about one tick per 3 pixels. Example: width 300 gives maxMarks 100, so
        // 250 chapters give a stride of 3 and only chapters 0, 3, 6 and so on are drawn.
        var maxMarks = Math.Max(1, (int)Math.Ceiling(width / 3.0));
        var stride = Math.Max(1, (int)Math.Ceiling(chapters.Count / (double)maxMarks));
        for (var index = 0; index < chapters.Count; index += stride)
        {
            var chapter = chapters[index];
            // Chapters that start within the first half-second are skipped, since a tick at the
            // bar's left edge would add nothing.
            if (chapter.Start <= 0.5)
            {
                continue;
            }

            var tick = new Rectangle
            {
                Width = 2,
                Height = 9,
                Fill = PlayerColors.White(0.65),
            };
            // Subtracting 1 centers the 2-pixel tick on the chapter position, and Min keeps starts
            // past the duration at the right end.
            Canvas.SetLeft(tick, width * Math.Min(1, chapter.Start / duration) - 1);
            Canvas.SetTop(tick, tickY);
            ChapterTicks.Children.Add(tick);
        }
    }

    /// <summary>
    /// Draws the cached ranges on both the main progress bar and the thin bottom bar, each at its
    /// own width, height and vertical offset.
    /// </summary>
    private void UpdateCachedRangesLayers()
    {
        var mainY = 6.0;
        FillCachedLayer(CachedRangesLayer, ProgressBar.Bounds.Width, 4, mainY);
        FillCachedLayer(ThinCachedLayer, ThinBottomProgressHost.Bounds.Width, 3, 0);
    }

    /// <summary>
    /// Replaces a layer's segments with one rounded rectangle per cached range. Ranges are
    /// fractions of the whole, clamped to 0..1. Example: Start 0.2 and End 0.5 on a 400-pixel bar
    /// give left 80 and width 120.
    /// </summary>
    private void FillCachedLayer(Canvas layer, double width, double height, double top)
    {
        layer.Children.Clear();
        var ranges = _vm?.CachedRanges;
        if (ranges is null || ranges.Count == 0 || width <= 0)
        {
            return;
        }

        foreach (var range in ranges)
        {
            var left = width * Math.Clamp(range.Start, 0, 1);
            var segmentWidth = width * Math.Clamp(range.End, 0, 1) - left;
            // Empty or inverted ranges are dropped; surviving slivers are widened to at least 1
            // pixel so they stay visible.
            if (segmentWidth <= 0)
            {
                continue;
            }

            var rect = new Rectangle
            {
                Width = Math.Max(1, segmentWidth),
                Height = height,
                RadiusX = height / 2,
                RadiusY = height / 2,
                Fill = CachedSegmentBrush,
            };
            Canvas.SetLeft(rect, left);
            Canvas.SetTop(rect, top);
            layer.Children.Add(rect);
        }
    }

    /// <summary>
    /// Starts a drag only when the duration is known, capturing the pointer so moves and release
    /// still arrive if it leaves the bar.
    /// </summary>
    private void ProgressBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null || _vm.Duration <= 0)
        {
            return;
        }

        _scrubbingProgress = true;
        e.Pointer.Capture(ProgressBar);
        ScrubProgressTo(e.GetPosition(ProgressBar).X);
    }

    private void ProgressBar_PointerMoved(object? sender, PointerEventArgs e)
    {
        var x = e.GetPosition(ProgressBar).X;
        if (_scrubbingProgress)
        {
            ScrubProgressTo(x);
        }

        // The hover preview follows the pointer whether or not a drag is in progress.
        UpdateSeekPreview(x);
    }

    /// <summary>
    /// Ends a drag by releasing capture and seeking once to the last preview position, falling back
    /// to the current time if none was set.
    /// </summary>
    private void ProgressBar_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_scrubbingProgress || _vm is null)
        {
            return;
        }

        _scrubbingProgress = false;
        e.Pointer.Capture(null);
        var seconds = _scrubPreviewSeconds ?? _vm.CurrentTime;
        // The preview value is cleared before seeking so UpdateProgressGeometry goes back to
        // following playback.
        _scrubPreviewSeconds = null;
        _vm.Seek(seconds);
    }

    /// <summary>
    /// Turns a pointer x into a clamped fraction of the duration and stores it as the preview
    /// position; the view model is not touched until release.
    /// </summary>
    private void ScrubProgressTo(double x)
    {
        var width = ProgressBar.Bounds.Width;
        if (width <= 0 || _vm is null || _vm.Duration <= 0)
        {
            return;
        }

        var fraction = Math.Min(1, Math.Max(0, x / width));
        _scrubPreviewSeconds = fraction * _vm.Duration;
        UpdateProgressGeometry();
    }

    /// <summary>
    /// Shows the hover preview for the time under the pointer. A new thumbnail is requested only
    /// when the pointer crosses into a different thumbnail bucket, and a null bucket counts as -1.
    /// </summary>
    private void UpdateSeekPreview(double x)
    {
        var width = ProgressBar.Bounds.Width;
        var vm = _vm;
        if (vm is null || vm.Duration <= 0 || width <= 0 || !vm.ControlsVisible)
        {
            ClearSeekPreview();
            return;
        }

        var fraction = Math.Min(1, Math.Max(0, x / width));
        var seconds = fraction * vm.Duration;
        _seekPreviewSeconds = seconds;
        _seekPreviewX = x;
        var bucket = Zalbelor.Net.Video.SeekThumbnailGeometry.BucketIndex(seconds, vm.Duration) ?? -1;
        if (bucket != _seekPreviewBucket)
        {
            _seekPreviewBucket = bucket;
            vm.RequestSeekThumbnail(seconds);
        }

        RenderSeekPreview(x, width, seconds);
    }

    /// <summary>
    /// Resetting the bucket to -1 makes the next hover request a thumbnail again even for the same
    /// bucket.
    /// </summary>
    private void ClearSeekPreview()
    {
        _seekPreviewSeconds = null;
        _seekPreviewBucket = -1;
        SeekPreviewOverlay.IsVisible = false;
        SeekPreviewImage.Source = null;
    }

    /// <summary>
    /// Shows the thumbnail frame when an image exists or the view model reports thumbnails are
    /// available; that frame may have no image yet. Otherwise a smaller time-only bubble is shown.
    /// Both variants carry the same formatted time.
    /// </summary>
    private void RenderSeekPreview(double x, double barWidth, double seconds)
    {
        var image = CurrentSeekPreviewImage(seconds);
        var hasThumb = image is not null || _vm?.SeekThumbnailAvailable == true;
        SeekPreviewThumbHost.IsVisible = hasThumb;
        SeekPreviewBubble.IsVisible = !hasThumb;
        SeekPreviewImage.Source = image;
        var time = VideoPlayerViewModel.FormatTime(seconds);
        SeekPreviewInnerTimeText.Text = time;
        SeekPreviewBubbleText.Text = time;

        var wantedWidth = hasThumb ? SeekPreviewThumbWidth : SeekPreviewBubbleWidth;
        var wantedHeight = hasThumb ? SeekPreviewThumbHeight : SeekPreviewBubbleHeight;
        var gap = hasThumb ? SeekPreviewGap : SeekPreviewBubbleGap;
        // The overlay is centered on the pointer but clamped so it stays within the bar's width,
        // and the negative top margin lifts it above the bar by its height plus the gap.
        var center = Zalbelor.Net.Video.SeekThumbnailGeometry.ClampedOverlayCenterX(x, barWidth, wantedWidth);
        SeekPreviewOverlay.Width = wantedWidth;
        SeekPreviewOverlay.Height = wantedHeight;
        SeekPreviewOverlay.Margin = new Thickness(
            center - wantedWidth / 2,
            -(wantedHeight + gap),
            0,
            0);
        SeekPreviewOverlay.IsVisible = true;
    }

    private Bitmap? CurrentSeekPreviewImage(double seconds)
    {
        var vm = _vm;
        if (vm is null)
        {
            return null;
        }

        var cached = vm.CachedSeekThumbnail(seconds);
        if (cached is not null)
        {
            return cached;
        }

        var frame = vm.SeekThumbnail;
        if (frame is not null)
        {
            var want = Zalbelor.Net.Video.SeekThumbnailGeometry.BucketIndex(seconds, vm.Duration);
            if (want == frame.Bucket)
            {
                return frame.Image;
            }
        }

        return vm.NearestCachedSeekThumbnail(seconds);
    }

    /// <summary>
    /// Redraws an already visible preview when a new thumbnail arrives, reusing the last pointer
    /// position and time.
    /// </summary>
    private void UpdateSeekPreviewImage()
    {
        if (_seekPreviewSeconds is not double seconds || !SeekPreviewOverlay.IsVisible)
        {
            return;
        }

        var width = ProgressBar.Bounds.Width;
        if (width <= 0)
        {
            return;
        }

        RenderSeekPreview(_seekPreviewX, width, seconds);
    }

    /// <summary>
    /// A volume of zero or below switches to the other icon asset; with no view model the volume is
    /// treated as 1.
    /// </summary>
    private void UpdateVolume()
    {
        UpdateVolumeGeometry();
        var volume = _vm?.Volume ?? 1;
        VolumeIcon.AssetPath = volume <= 0
            ? "Win/video_player/yinliang_jy"
            : "Client/players/video_player/volume";
    }

    /// <summary>
    /// The fill and thumb use the volume clamped to 0..1, so out-of-range values never draw past
    /// the bar.
    /// </summary>
    private void UpdateVolumeGeometry()
    {
        var width = VolumeBar.Bounds.Width;
        var volume = Math.Min(1f, Math.Max(0f, _vm?.Volume ?? 1f));
        var fillWidth = width * volume;
        VolumeFill.Width = fillWidth;
        VolumeThumb.Margin = new Thickness(fillWidth - 6, 0, 0, 0);
    }

    private void VolumeBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _scrubbingVolume = true;
        e.Pointer.Capture(VolumeBar);
        ScrubVolumeTo(e.GetPosition(VolumeBar).X);
    }

    private void VolumeBar_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (_scrubbingVolume)
        {
            ScrubVolumeTo(e.GetPosition(VolumeBar).X);
        }
    }

    /// <summary>
    /// Maps the pointer to a clamped 0..1 fraction and writes it straight to the view model, so
    /// volume changes live during the drag.
    /// </summary>
    private void ScrubVolumeTo(double x)
    {
        var width = VolumeBar.Bounds.Width;
        if (width <= 0 || _vm is null)
        {
            return;
        }

        var fraction = Math.Min(1, Math.Max(0, x / width));
        _vm.Volume = (float)fraction;
    }

    private void UpdatePlayPauseIcon()
    {
        var state = _vm?.EngineState;
        // Loading and Buffering count as playing, so the button shows pause while playback is only
        // starting or stalled.
        var playing = state == EngineState.Playing || state == EngineState.Loading || state == EngineState.Buffering;
        PlayPauseIcon.AssetPath = playing
            ? "Client/players/video_player/video_pause"
            : "Client/players/video_player/video_play";
    }

    private void UpdateRateText()
    {
        var rate = _vm?.Rate ?? 1;
        // A rate within 0.001 of 1 counts as normal and shows the plain label in the default
        // color; any other rate is shown in the brand color.
        var isNormal = Math.Abs(rate - 1) < 0.001;
        RateButton.Content = isNormal ? L.T("倍速") : FormatRateCn(rate);
        RateButton.Foreground = isNormal ? PlayerColors.White(0.85) : PlayerColors.Brand;
    }

    /// <summary>
    /// Uses two decimals only when the hundredths digit is nonzero. Example: 1.25 gives "1.25",
    /// while 1.5 gives "1.5" and 2 gives "2.0".
    /// </summary>
    private static string FormatRateCn(float rate)
    {
        var formatted = rate.ToString(System.Math.Abs(System.Math.Round(rate * 100f) % 10) > 0.0001
            ? "0.00"
            : "0.0", CultureInfo.InvariantCulture);
        return L.F("{0}倍", formatted);
    }

    private void UpdateDefinitionBadge()
    {
        var text = CurrentDefinitionName();
        DefinitionText.Text = text;
        DefinitionText.Foreground = DefinitionTierBrush(text);
        DefinitionBorder.BorderBrush = new SolidColorBrush(DefinitionTierColor(text), 0.6);
    }

    /// <summary>
    /// Resolves the badge text. A transcoded choice is looked up by bitrate. When the matching
    /// entry has an empty or null name, it falls back to the last definition's name, or to the
    /// automatic label if the list is empty.
    /// </summary>
    private string CurrentDefinitionName()
    {
        if (_vm is null)
        {
            return L.T("自动");
        }

        return _vm.CurrentDefinition switch
        {
            DefinitionChoice.Origin => L.T("原文件"),
            DefinitionChoice.Transcoded t =>
                _vm.Definitions.FirstOrDefault(d => d.Bitrate == t.Bitrate).Name is { Length: > 0 } name
                    ? name
                    : _vm.Definitions.Count > 0 ? _vm.Definitions[^1].Name : L.T("自动"),
            _ => L.T("自动"),
        };
    }

    /// <summary>
    /// Maps a definition name to its color; unknown names share the top tier's brush.
    /// </summary>
    internal static IBrush DefinitionTierBrush(string name) => name switch
    {
        "原文件" or "原画" or "4K" or "1080P" => PlayerColors.DefOrigin,
        "超清" => PlayerColors.DefSuperHd,
        "高清" => PlayerColors.DefHd,
        "标清" => PlayerColors.DefSd,
        _ => PlayerColors.DefOrigin,
    };

    /// <summary>
    /// Requires every brush returned above to be a solid color brush, otherwise the cast throws.
    /// </summary>
    private static Color DefinitionTierColor(string name) => ((ISolidColorBrush)DefinitionTierBrush(name)).Color;

    /// <summary>
    /// Chapter and subtitle buttons appear only when their lists are non-empty, and the audio
    /// button only with more than one track. Previous and next are enabled only for a playlist of
    /// more than one item. A null view model hides or disables all of them.
    /// </summary>
    private void UpdateConditionalButtons()
    {
        ChapterButton.IsVisible = _vm?.Chapters is { Count: > 0 };
        SubtitleButton.IsVisible = _vm?.Subtitles is { Count: > 0 };
        AudioButton.IsVisible = _vm?.AudioTrackTitles.Count > 1;
        var hasPlaylist = _vm?.Playlist.Count > 1;
        PrevButton.IsEnabled = hasPlaylist == true;
        NextButton.IsEnabled = hasPlaylist == true;
    }

    /// <summary>
    /// Rebuilds the center overlay from scratch on each call; it stays hidden in mini mode or
    /// without a view model.
    /// </summary>
    private void UpdateCenterStatus()
    {
        CenterStatusHost.Children.Clear();
        var vm = _vm;
        if (vm is null)
        {
            CenterStatusHost.IsVisible = false;
            CenterStatusHost.IsHitTestVisible = false;
            return;
        }

        if (vm.IsMiniPlayer)
        {
            CenterStatusHost.IsVisible = false;
            CenterStatusHost.IsHitTestVisible = false;
            return;
        }

        CenterStatusHost.IsVisible = true;
        // The overlay accepts clicks only in the failed state, so in every other state pointer
        // input passes through to the video.
        CenterStatusHost.IsHitTestVisible = vm.EngineState is EngineState.Failed;
        var state = vm.EngineState;
        if (state == EngineState.Loading || state == EngineState.Buffering)
        {
            // During loading or buffering the disc-loading panel takes priority, and the ordinary
            // loading panel appears only while the buffer overlay is flagged visible.
            if (vm.IsDiscLoading)
            {
                CenterStatusHost.Children.Add(BuildDiscLoadingPanel());
            }
            else if (vm.BufferOverlayVisible)
            {
                CenterStatusHost.Children.Add(BuildLoadingPanel(state == EngineState.Buffering));
            }
        }
        else if (state is EngineState.Failed failed)
        {
            // The view model's error message takes precedence over the message carried by the
            // failed state.
            CenterStatusHost.Children.Add(BuildFailedPanel(vm.ErrorMessage ?? failed.Message));
        }
        else if (state == EngineState.Idle)
        {
            // While idle an error is shown as plain text only when no play tip is set.
            if (vm.ErrorMessage is { } idleError && vm.PlayTip is null)
            {
                CenterStatusHost.Children.Add(new TextBlock
                {
                    Text = idleError,
                    FontSize = 14,
                    Foreground = PlayerColors.White(0.85),
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(32, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
        }
    }
}
