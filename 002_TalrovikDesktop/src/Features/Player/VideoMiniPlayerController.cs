/*
 * Turns the player window into a small topmost, border-only mini player and back. Toggle calls
 * Enter, which saves the window's size, position, state and decorations, then resizes the window
 * to 480x270 at the bottom-right of the working area. Restore puts back what Enter saved. While
 * the view model's IsMiniPlayer flag is set, pointer handlers on the view's drag strip and video
 * area move or restore the window. Two sizing paths keep 16:9: SizeChanged corrects the size after
 * the fact, and on Windows a message hook rewrites the drag rectangle before it is applied.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Input;
using Avalonia.Threading;

namespace Talrovik.Desktop.Features.Player;

/// <summary>Small always-on-top player with a border-only frame; 16:9 and bottom-right by default.</summary>
internal sealed class VideoMiniPlayerController
{
    /// <summary>
    /// Edge codes carried in wParam during native sizing; the right and bottom-right codes are not
    /// named because they take the default branches, which are width-driven and anchored at the
    /// top-left.
    /// </summary>
    private const int WmszLeft = 1;
    private const int WmszTop = 3;
    private const int WmszTopLeft = 4;
    private const int WmszTopRight = 5;
    private const int WmszBottom = 6;
    private const int WmszBottomLeft = 7;

    private readonly Window _window;
    private readonly VideoPlayerView _view;
    private readonly VideoPlayerViewModel _vm;
    // Full window geometry, restored on exit.
    private double _regularWidth;
    private double _regularHeight;
    private PixelPoint _regularPosition;
    private WindowState _regularState;
    private WindowDecorations _regularDecorations;
    private bool _hasRegularFrame;
    /// <summary>
    /// Re-entrancy guard, because OnSizeChanged sets a dimension itself and that raises SizeChanged
    /// again.
    /// </summary>
    private bool _sizing;
    /// <summary>
    /// Held in a field so the same delegate added in the constructor can be removed when the window
    /// closes.
    /// </summary>
    private readonly Win32Properties.CustomWndProcHookCallback _sizingHook;

    public VideoMiniPlayerController(Window window, VideoPlayerView view, VideoPlayerViewModel vm)
    {
        _window = window;
        _view = view;
        _vm = vm;
        _sizingHook = OnWndProc;
        _window.SizeChanged += OnSizeChanged;
        _view.MiniPlayerDragArea.PointerPressed += OnMiniDragPressed;

        // Mini video area: single press drags the window, double-tap restores,
        // matching mainstream miniplayer gestures.
        _view.MiniPlayerVideoArea.AddHandler(
            InputElement.PointerPressedEvent,
            OnMiniVideoPressed,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
        _view.MiniPlayerVideoArea.AddHandler(
            InputElement.DoubleTappedEvent,
            OnMiniVideoDoubleTapped,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
        if (OperatingSystem.IsWindows())
            Win32Properties.AddWndProcHookCallback(_window, _sizingHook);
        // On close the hook is detached and any active mini mode is cleared, so the view model and
        // view are not left in the mini layout.
        _window.Closed += (_, _) =>
        {
            if (OperatingSystem.IsWindows())
                Win32Properties.RemoveWndProcHookCallback(_window, _sizingHook);
            if (_vm.IsMiniPlayer)
            {
                _vm.IsMiniPlayer = false;
                _view.UpdateMiniPlayerMode();
            }
        };
    }

    // The drag strip moves the window while the mini player is active.
    private void OnMiniDragPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!_vm.IsMiniPlayer
            || e.Handled
            || !e.GetCurrentPoint(_view.MiniPlayerDragArea).Properties.IsLeftButtonPressed)
            return;

        _window.BeginMoveDrag(e);
        e.Handled = true;
    }

    // Over the video: single press drags, double-click ends mini-play.
    private void OnMiniVideoPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!_vm.IsMiniPlayer || e.Handled
            || !e.GetCurrentPoint(_view.MiniPlayerVideoArea).Properties.IsLeftButtonPressed)
            return;

        // A second press in quick succession restores the window instead of starting another drag;
        // the DoubleTapped handler below covers the same gesture if the press path has not already
        // handled it.
        if (e.ClickCount >= 2)
        {
            Restore();
            e.Handled = true;
            return;
        }

        _window.BeginMoveDrag(e);
        e.Handled = true;
    }

    private void OnMiniVideoDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (!_vm.IsMiniPlayer || e.Handled)
            return;
        Restore();
        e.Handled = true;
    }

    public bool IsMiniPlayer => _vm.IsMiniPlayer;

    public void Toggle()
    {
        if (_vm.IsMiniPlayer)
            Restore();
        else
            Enter();
    }

    private void Enter()
    {
        if (_window.WindowState == WindowState.FullScreen)
        {
            _window.WindowState = WindowState.Normal;
            // Full screen is left first, and Enter runs again after that state change is
            // processed. It then records FullScreen, so Restore returns there instead of to the
            // Normal state that the second Enter saw.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_vm.IsMiniPlayer)
                {
                    Enter();
                    _regularState = WindowState.FullScreen;
                }
            });
            return;
        }

        var previousState = _window.WindowState;
        if (_window.WindowState != WindowState.Normal)
            _window.WindowState = WindowState.Normal;
        // Width and Height are NaN when the window sizes to its content, so the laid-out Bounds
        // are saved instead.
        _regularWidth = double.IsNaN(_window.Width) ? _window.Bounds.Width : _window.Width;
        _regularHeight = double.IsNaN(_window.Height) ? _window.Bounds.Height : _window.Height;
        _regularPosition = _window.Position;
        _regularState = previousState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
        _regularDecorations = _window.WindowDecorations;
        // A zero-sized capture would shrink the window on restore, so Restore skips size and
        // position when this is false.
        _hasRegularFrame = _regularWidth > 0 && _regularHeight > 0;
        // The mini player is a resizable, border-only floating window.
        _window.CanResize = true;
        _window.WindowDecorations = WindowDecorations.BorderOnly;
        // 320x180 and 480x270 are both 16:9, the same ratio that OnSizeChanged and OnWndProc
        // enforce.
        _window.MinWidth = 320;
        _window.MinHeight = 180;
        _window.Width = 480;
        _window.Height = 270;
        _window.Topmost = true;
        PlaceAtBottomRight();
        _vm.IsMiniPlayer = true;
        _view.UpdateMiniPlayerMode();
        _window.Activate();
    }

    private void Restore()
    {
        _vm.IsMiniPlayer = false;
        _window.Topmost = false;
        _window.MinWidth = 500;
        _window.MinHeight = 320;
        _window.WindowDecorations = _regularDecorations;
        if (_hasRegularFrame)
        {
            _window.Width = _regularWidth;
            _window.Height = _regularHeight;
            _window.Position = _regularPosition;
        }
        // Only Maximized or FullScreen is reapplied, because Enter already left the window Normal.
        if (_regularState != WindowState.Normal)
            _window.WindowState = _regularState;
        _view.UpdateMiniPlayerMode();
        _window.Activate();
    }

    private void PlaceAtBottomRight()
    {
        var screen = _window.Screens.ScreenFromWindow(_window) ?? _window.Screens.Primary;
        if (screen == null)
            return;
        // WorkingArea is in physical pixels, so the logical 480x270 size and 16px margin are
        // scaled; at a scale of 1.5 the window spans 720x405 and sits 24 pixels in from the right
        // and bottom.
        var scale = screen.Scaling > 0 ? screen.Scaling : 1.0;
        var area = screen.WorkingArea;
        var width = (int)(480 * scale);
        var height = (int)(270 * scale);
        var margin = (int)(16 * scale);
        _window.Position = new PixelPoint(
            area.Right - width - margin,
            area.Bottom - height - margin);
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Ignored outside mini mode, during its own adjustment, or for a collapsed size.
        if (!_vm.IsMiniPlayer || _sizing || e.NewSize.Width <= 0 || e.NewSize.Height <= 0)
            return;

        _sizing = true;
        try
        {
            // Preserve 16:9 while dragging; prefer width changes, but height-only resize
            // keeps direction instead of snapping back to the previous width.
            var widthChanged = Math.Abs(e.NewSize.Width - e.PreviousSize.Width) >= 0.5;
            var targetHeight = widthChanged
                ? e.NewSize.Width * 9 / 16
                : e.NewSize.Height;
            var targetWidth = widthChanged
                ? e.NewSize.Width
                : e.NewSize.Height * 16 / 9;
            if (widthChanged)
                _window.Height = Math.Max(
                    180,
                    targetHeight);
            else
                _window.Width = Math.Max(
                    320,
                    targetWidth);
        }
        finally
        {
            _sizing = false;
        }
    }

    // Constrain every native edge/corner resize step while the mini player is
    // active. Avalonia does not expose an aspect-ratio property, so use the
    // WM_SIZING edge param to keep width and height locked to 16:9.
    private IntPtr OnWndProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other messages, non-mini mode or a null rectangle pointer return zero and leave normal
        // processing alone.
        if (!_vm.IsMiniPlayer || message != 532 || lParam == IntPtr.Zero)
            return IntPtr.Zero;

        var rect = Marshal.PtrToStructure<NativeRect>(lParam);
        var edge = wParam.ToInt32();
        var width = rect.Right - rect.Left;
        var height = rect.Bottom - rect.Top;

        // Dimension follows the dominant user intent, so dragging the bottom
        // grows height while dragging the right edge grows width.
        var heightDominant = edge is WmszTop or WmszBottom;
        if (heightDominant)
            width = Math.Max(
                320,
                (int)Math.Round(height * 16d / 9d));
        else
        {
            width = Math.Max(320, width);
            height = Math.Max(
                180,
                (int)Math.Round(width * 9d / 16d));
        }

        // The edge opposite the dragged one stays fixed: top-side drags move Top and keep Bottom,
        // and left-side drags move Left and keep Right.
        var anchorsBottom = edge
            is WmszTop
            or WmszTopLeft
            or WmszTopRight;
        var anchorsLeft = edge
            is WmszLeft
            or WmszTopLeft
            or WmszBottomLeft;
        if (anchorsBottom)
            rect.Top = rect.Bottom - height;
        else
            rect.Bottom = rect.Top + height;
        if (anchorsLeft)
            rect.Left = rect.Right - width;
        else
            rect.Right = rect.Left + width;

        // The adjusted rectangle is written back into the message buffer, and returning 1 with
        // handled set makes the system use it.
        Marshal.StructureToPtr(rect, lParam, false);
        handled = true;
        return new IntPtr(1);
    }

    /// <summary>
    /// Sequential layout of four 32-bit edges, so it can be marshaled to and from lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
