/*
 * Routes the player's buttons, pointer events and size changes to the view model and to this
 * view's layout helpers. Clicks forward through _vm with null-conditional calls, so they do
 * nothing until a view model is attached. Pointer activity on the controls, progress bar and
 * picture calls ScheduleAutoHide. Bounds changes on the progress bar, volume bar, picture and
 * sheet hosts recompute the geometry that depends on them. Attaching to the visual tree focuses
 * the view and starts auto-hide; detaching stops the timer and cancels any pending picture tap.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Talrovik.Desktop.UI;
using Talrovik.Net.Core;
using System;
using Avalonia;

namespace Talrovik.Desktop.Features.Player;

public partial class VideoPlayerView : UserControl, IWindowChromeHost
{
    /// <summary>
    /// Every _vm?. handler is a silent no-op while _vm is null, for example before AttachViewModel
    /// has run.
    /// </summary>
    private void OnPlayPrevClick(object? s, RoutedEventArgs e) => _vm?.PlayPrevious();
    private void OnPlayNextClick(object? s, RoutedEventArgs e) => _vm?.PlayNext();
    private void OnPlayPauseClick(object? s, RoutedEventArgs e) => _vm?.TogglePlay();
    private void OnFullScreenClick(object? s, RoutedEventArgs e) => ToggleFullScreen();
    private void OnMiniPlayerClick(object? s, RoutedEventArgs e) => MiniPlayerRequested?.Invoke();
    private void OnChapterButtonClick(object? s, RoutedEventArgs e) => OpenChapterFlyout();
    private void OnSubtitleButtonClick(object? s, RoutedEventArgs e) => TogglePanel(PlayerSidePanel.Subtitle);
    private void OnAudioButtonClick(object? s, RoutedEventArgs e) => OpenAudioFlyout();
    private void OnRateButtonClick(object? s, RoutedEventArgs e) => OpenRateFlyout();
    private void OnDefinitionButtonClick(object? s, RoutedEventArgs e)
    {
        // The flag is set before the update so UpdateDefinitionMenu runs with it already true.
        _definitionMenuPresented = true;
        UpdateDefinitionMenu();
    }
    private void OnProgressBarPointerEntered(object? s, PointerEventArgs e)
    {
        _progressBarHovering = true;
        ScheduleAutoHide();
    }
    private void OnProgressBarPointerExited(object? s, PointerEventArgs e)
    {
        // Leaving the bar clears the hover flag and the seek preview before auto-hide is
        // rescheduled.
        _progressBarHovering = false;
        ClearSeekPreview();
        ScheduleAutoHide();
    }
    private void OnProgressBarPropertyChanged(object? s, AvaloniaPropertyChangedEventArgs e)
    {
        // PropertyChanged fires for every property; only a Bounds change alters the size these
        // geometries are computed from.
        if (e.Property == Visual.BoundsProperty)
        {
            UpdateProgressGeometry();
            UpdateCachedRangesLayers();
        }
    }
    private void OnThinProgressHostPropertyChanged(object? s, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.BoundsProperty) UpdateCachedRangesLayers();
    }
    private void OnVolumeScrubReleased(object? s, PointerReleasedEventArgs e)
    {
        _scrubbingVolume = false;
        // Releasing capture stops later pointer moves from being routed to the volume bar after
        // the scrub ends.
        e.Pointer.Capture(null);
    }
    private void OnVolumeBarPropertyChanged(object? s, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.BoundsProperty) UpdateVolumeGeometry();
    }

    private void OnAttachedToVisualTree(object? s, EventArgs e) => AttachViewModel();

    private void OnMiniPlayerRequested()
    {
        MiniPlayerRequested?.Invoke();
    }

    private void OnCloseRequested()
    {
        CloseWindowRequested?.Invoke();
    }

    private void OnVolumeGlyphPressed()
    {
        if (_vm != null) ToggleMute(_vm);
    }

    private void SetProgressBarHovering(bool hovering)
    {
        _progressBarHovering = hovering;
        ScheduleAutoHide();
    }

    private void OnControlsHostPointerMoved(object? s, PointerEventArgs e) => ScheduleAutoHide();
    private void OnPictureTapped(object? s, PointerPressedEventArgs e)
    {
        // A press on the picture first cancels any tap still pending from an earlier press.
        CancelPendingPictureTap();
        ScheduleAutoHide();
    }
    private void OnPictureHostPropertyChanged(object? s, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.BoundsProperty)
        {
            UpdateVideoGeometry();
            UpdateCompactLayout();
        }
    }
    private void OnSheetHostPropertyChanged(object? s, AvaloniaPropertyChangedEventArgs e)
    {
        // A hidden sheet is not clamped; it is clamped on the next Bounds change while visible.
        if (e.Property == Visual.BoundsProperty && SheetHost.IsVisible)
            ClampSheetToHost();
    }
    private void OnAttachedToVisualTreePlayer(object? s, VisualTreeAttachmentEventArgs e)
    {
        UpdateFullScreenIcon();
        // Post queues Focus on the UI thread instead of calling it during the attach event.
        Dispatcher.UIThread.Post(() => Focus());
        ScheduleAutoHide();
    }
    private void OnDetachedFromVisualPlayer(object? s, VisualTreeAttachmentEventArgs e)
    {
        // Stopping the timer and pending tap keeps neither from acting on a view no longer in the
        // tree.
        _autoHideTimer?.Stop();
        CancelPendingPictureTap();
    }
    private void OnPlaybackFailureRetry(object? s, RoutedEventArgs e) => _vm?.RetryPlaybackAfterFailure();

    private void OnDrawerHostPress(object? s, PointerPressedEventArgs e)
    {
        // Any press on the drawer host sets ActivePanel to null, leaving no side panel active.
        if (_vm != null)
            _vm.ActivePanel = null;
    }
}
