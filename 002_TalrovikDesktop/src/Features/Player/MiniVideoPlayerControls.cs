/*
 * Builds the overlay for a compact video player: a header row with close and restore buttons
 * around the file title, a centered status message, and a footer with play, time, volume and a
 * progress bar. Attach subscribes to a VideoPlayerViewModel, and Refresh pulls every visible value
 * from it whenever a relevant property changes or the progress bar is resized. Pressing, dragging
 * and releasing on the progress bar seeks through the view model while the _scrubbing flag is set.
 * Close, restore, mute, hover and user-interaction events go to the host through the Action
 * properties, and the header is exposed as DragArea.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Player;

internal sealed class MiniVideoPlayerControls : Grid
{
    private readonly TextBlock _title = new(), _status = new(), _time = new();
    private readonly ClientIcon _playIcon = new() { Size = 18 }, _volumeIcon = new() { Size = 15, Width = 18 };
    private readonly Rectangle _fill = new() { Height = 3, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// The transparent background makes the whole strip hit-testable, not just the thin bars drawn
    /// inside it; the height given here is later overridden to 14.
    /// </summary>
    private readonly Panel _progress = new() { Height = 18, Background = Brushes.Transparent, Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand) };
    private readonly Grid _header;
    private VideoPlayerViewModel? _vm;
    /// <summary>
    /// Set only by a left-button press on the progress bar; cleared on release or by CancelScrub.
    /// Move events seek only while it is true.
    /// </summary>
    private bool _scrubbing;

    public MiniVideoPlayerControls()
    {
        // Header and footer size to their content and the status row takes the remaining height.
        RowDefinitions = new RowDefinitions("Auto,*,Auto");
        IsHitTestVisible = true;
        Focusable = false;
        // Callbacks are invoked with ?. so a button does nothing if the host has not set the
        // matching Action.
        var close = IconButton("Client/public/close", "关闭", () => OnClose?.Invoke());
        var restore = IconButton("Client/public/pip_exit", "返回完整播放器", () => OnRestore?.Invoke());
        close.Name = "MiniCloseButton";
        restore.Name = "MiniRestoreButton";
        AppFontScale.SetBase(_title, TextElement.FontSizeProperty, 11);
        _title.FontWeight = FontWeight.Medium; _title.Foreground = Brushes.White;
        _title.TextTrimming = TextTrimming.CharacterEllipsis; _title.VerticalAlignment = VerticalAlignment.Center; _title.Margin = new Thickness(8, 0);
        _header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), MinHeight = 54, Background = MiniTopGradient() };
        Grid.SetColumn(close, 0); Grid.SetColumn(_title, 1); Grid.SetColumn(restore, 2);
        _header.Children.Add(close); _header.Children.Add(_title); _header.Children.Add(restore);
        // Double-tapping the header restores the full player, the same as the restore button.
        _header.DoubleTapped += (_, _) => OnRestore?.Invoke();
        Grid.SetRow(_header, 0); Children.Add(_header);
        _status.Foreground = PlayerPanelKit.White(0.85); _status.FontSize = 12; _status.TextWrapping = TextWrapping.Wrap; _status.TextAlignment = TextAlignment.Center;
        _status.HorizontalAlignment = HorizontalAlignment.Center;
        _status.VerticalAlignment = VerticalAlignment.Center;
        _status.IsHitTestVisible = false;
        Grid.SetRow(_status, 1); Children.Add(_status);
        // The button's built-in icon is replaced by _playIcon below so Refresh can switch it
        // between play and pause.
        var play = IconButton("Client/players/video_player/video_play", "播放", () => TogglePlay());
        play.Width = play.Height = 30;
        _playIcon.Name = "MiniPlayIcon";
        play.Content = _playIcon;
        var volume = IconButton("Client/players/video_player/volume", "静音", () => ToggleMute());
        volume.Width = volume.Height = 30;
        _volumeIcon.Name = "MiniVolumeIcon";
        volume.Content = _volumeIcon;
        AppFontScale.SetBase(_time, TextElement.FontSizeProperty, 11);
        _time.FontFamily = new FontFamily("monospace"); _time.Foreground = Brushes.White; _time.VerticalAlignment = VerticalAlignment.Center;
        var footer = new Grid { Name = "MiniFooter", RowDefinitions = new RowDefinitions("Auto,Auto"), Margin = new Thickness(8, 16, 8, 10), Background = MiniBottomGradient() };
        // The star column stays empty and pushes the volume button to the right edge.
        var transport = new Grid { Name = "MiniTransport", ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"), ColumnSpacing = 8 };
        Grid.SetColumn(play, 0); Grid.SetColumn(_time, 1); Grid.SetColumn(volume, 3);
        transport.Children.Add(play); transport.Children.Add(_time); transport.Children.Add(volume);
        _progress.Name = "MiniProgress"; _progress.Height = 14; Grid.SetRow(transport, 0); Grid.SetRow(_progress, 1);
        // Full-width background track; the left-aligned _fill is drawn over it with a width set in
        // Refresh.
        _progress.Children.Add(new Rectangle { Height = 3, RadiusX = 2, RadiusY = 2, Fill = PlayerPanelKit.White(0.35), VerticalAlignment = VerticalAlignment.Center });
        _fill.Fill = PlayerColors.Brand; _fill.VerticalAlignment = VerticalAlignment.Center;
        _progress.Children.Add(_fill);
        footer.Children.Add(transport); footer.Children.Add(_progress);
        Grid.SetRow(footer, 2); Children.Add(footer);
        _progress.PointerPressed += ProgressPressed;
        _progress.PointerMoved += ProgressMoved;
        _progress.PointerReleased += ProgressReleased;
        _progress.PointerEntered += (_, _) => OnProgressHover?.Invoke(true);
        _progress.PointerExited += (_, _) => OnProgressHover?.Invoke(false);
        // The fill width is derived from the progress bar's actual width, which is 0 before
        // layout, so it must be recomputed whenever the bounds change.
        _progress.PropertyChanged += (_, e) => { if (e.Property == BoundsProperty) Refresh(); };
    }

    public Action? OnRestore { get; set; }
    public Action? OnClose { get; set; }
    public Action? OnToggleMute { get; set; }
    public Action? OnUserInteraction { get; set; }
    public Action<bool>? OnProgressHover { get; set; }
    public Control DragArea => _header;

    public void Attach(VideoPlayerViewModel vm)
    {
        // Unsubscribing the previous view model first keeps a re-attach from leaving a stale or
        // duplicate handler.
        if (_vm != null) _vm.PropertyChanged -= OnModelChanged;
        _vm = vm;
        if (_vm != null) _vm.PropertyChanged += OnModelChanged;
        Refresh();
    }

    private static Button IconButton(string asset, string tooltip, Action action)
    {
        // Buttons are not focusable, so clicking them does not move keyboard focus away from the
        // player.
        var button = new Button { Classes = { "ctl" }, Width = 28, Height = 28, Padding = default, Focusable = false, Content = new ClientIcon { AssetPath = asset, Size = 14, Foreground = Brushes.White } };
        button.LocTip(tooltip);
        button.Click += (_, _) => action();
        return button;
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these properties affect what this overlay shows; any other change is ignored.
        if (e.PropertyName is nameof(VideoPlayerViewModel.FileName) or nameof(VideoPlayerViewModel.Duration) or nameof(VideoPlayerViewModel.CurrentTime)
            or nameof(VideoPlayerViewModel.EngineState) or nameof(VideoPlayerViewModel.Volume) or nameof(VideoPlayerViewModel.ErrorMessage)
            or nameof(VideoPlayerViewModel.BufferOverlayVisible) or nameof(VideoPlayerViewModel.IsDiscLoading) or nameof(VideoPlayerViewModel.PlayTip))
            Refresh();
    }

    private void Refresh()
    {
        if (_vm is null) return;
        _title.Text = _vm.FileName;
        _time.Text = VideoPlayerViewModel.FormatTime(_vm.CurrentTime) + " / " + VideoPlayerViewModel.FormatTime(_vm.Duration);
        // Loading and Buffering count as playing, so the pause icon shows while playback is
        // starting or stalled.
        var playing = _vm.EngineState == EngineState.Playing || _vm.EngineState == EngineState.Loading || _vm.EngineState == EngineState.Buffering;
        _playIcon.AssetPath = playing ? "Client/players/video_player/video_pause" : "Client/players/video_player/video_play";
        _volumeIcon.AssetPath = _vm.Volume <= 0 ? "Win/video_player/yinliang_jy" : "Client/players/video_player/volume";
        // Example: CurrentTime 30 and Duration 120 give 0.25; with a 200-pixel bar the fill is 50
        // wide. A zero Duration yields 0 and avoids dividing by zero.
        var ratio = _vm.Duration > 0 ? Math.Clamp(_vm.CurrentTime / _vm.Duration, 0, 1) : 0;
        _fill.Width = _progress.Bounds.Width * ratio;
        // Priority: a Failed state shows ErrorMessage or the failure's own Message; Idle shows
        // ErrorMessage or nothing; Loading or Buffering shows the localized loading text only when
        // disc loading or the buffer overlay is active; all other cases show nothing.
        _status.Text = _vm.EngineState is EngineState.Failed f ? (_vm.ErrorMessage ?? f.Message)
            : _vm.EngineState == EngineState.Idle ? _vm.ErrorMessage ?? string.Empty
            : (_vm.EngineState == EngineState.Loading || _vm.EngineState == EngineState.Buffering) && (_vm.IsDiscLoading || _vm.BufferOverlayVisible) ? L.T("加载中…") : string.Empty;
        // An empty message hides the status block entirely.
        _status.IsVisible = _status.Text.Length > 0;
    }

    private void TogglePlay() { _vm?.TogglePlay(); OnUserInteraction?.Invoke(); }
    /// <summary>
    /// Muting is handed to the host rather than to the view model; both toggles then report user
    /// interaction.
    /// </summary>
    private void ToggleMute() { OnToggleMute?.Invoke(); OnUserInteraction?.Invoke(); }

    private void ProgressPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a scrub.
        if (!e.GetCurrentPoint(_progress).Properties.IsLeftButtonPressed) return;
        // Capturing the pointer keeps move and release events coming to the bar even when the
        // pointer leaves it.
        _scrubbing = true; e.Pointer.Capture(_progress);
        // Marking the press handled stops it from also reaching parent controls.
        Seek(e.GetPosition(_progress).X); OnUserInteraction?.Invoke(); e.Handled = true;
    }

    private void ProgressMoved(object? sender, PointerEventArgs e) { if (_scrubbing) Seek(e.GetPosition(_progress).X); }
    private void ProgressReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_scrubbing) return;
        // A final seek at the release point, then the capture is released.
        Seek(e.GetPosition(_progress).X); _scrubbing = false; e.Pointer.Capture(null); OnUserInteraction?.Invoke();
    }

    private void Seek(double x)
    {
        // No view model, no laid-out width or no known duration makes the seek a no-op.
        if (_vm is null || _progress.Bounds.Width <= 0 || _vm.Duration <= 0) return;
        // Example: x 150 on a 200-wide bar with a 120-second duration seeks to 0.75 × 120 = 90;
        // points left of the bar clamp to 0.
        _vm.Seek(Math.Clamp(x / _progress.Bounds.Width, 0, 1) * _vm.Duration);
    }

    /// <summary>
    /// Clearing the flag makes later move and release events do nothing; pointer capture is left as
    /// it is.
    /// </summary>
    public void CancelScrub() { _scrubbing = false; }
    /// <summary>
    /// Partly opaque black at the top fading to transparent, so the white header text stays
    /// readable over the video.
    /// </summary>
    private static LinearGradientBrush MiniTopGradient() => new() { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative), GradientStops = { new GradientStop(Avalonia.Media.Color.FromArgb((byte)179,(byte)0,(byte)0,(byte)0), 0), new GradientStop(Avalonia.Media.Color.FromArgb((byte)0,(byte)0,(byte)0,(byte)0), 1) } };
    /// <summary>
    /// Mirror of the top gradient: transparent at the top, darkening toward the bottom behind the
    /// footer controls.
    /// </summary>
    private static LinearGradientBrush MiniBottomGradient() => new() { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative), GradientStops = { new GradientStop(Avalonia.Media.Color.FromArgb((byte)0,(byte)0,(byte)0,(byte)0), 0), new GradientStop(Avalonia.Media.Color.FromArgb((byte)191,(byte)0,(byte)0,(byte)0), 1) } };
}
