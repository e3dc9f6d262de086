using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Real-window implementation of <see cref="IMiniPlayerWindow"/>: renders <see cref="MiniAudioPlayerView"/>
/// as the content of a lightweight, frameless, always-on-top <see cref="Window"/> that is hidden from the taskbar.
///
/// One window is shared for the app's whole lifetime. It is placed at the bottom-right of its screen the
/// first time it appears; after that the user may drag it anywhere and later Shows keep that position.
/// </summary>
public sealed class MiniPlayerWindow : IMiniPlayerWindow
{
    /// <summary>Bottom-right placement keeps this far from the screen's working-area edges and the taskbar.</summary>
    private const int EdgeMargin = 24;

    // One shared mini window: it switches between visible and hidden with Hide()/Show() only;
    // Close() is the only thing that discards it.
    private static Window? _shared;

    internal static Window? Current => _shared;

    /// <summary>
    /// Drops the shared window and placement flag without closing anything, so the next Show
    /// behaves as the first one.
    /// </summary>
    internal static void ResetForTests()
    {
        _shared = null;
        _positioned = false;
    }

    /// <summary>
    /// Whether bottom-right placement has already been applied. The shared window is positioned only once,
    /// on its first Show: after that it keeps whatever position the user dragged it to.
    /// </summary>
    private static bool _positioned;

    public void Show(AudioPlayerViewModel model, Action onRestore, Action onClose)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(onRestore);
        ArgumentNullException.ThrowIfNull(onClose);

        var content = new MiniAudioPlayerView
        {
            DataContext = model,
            RestoreRequested = onRestore,
            CloseRequested = onClose,
        };

        var window = _shared;
        if (window is null)
        {
            window = CreateWindow();
            _shared = window;
        }

        // Each Show gets a fresh view, so the model and callbacks from the latest call replace
        // earlier ones. The size is reapplied to the island's fixed dimensions.
        window.Content = content;
        window.Width = 314;
        window.Height = 63;

        window.Show();
        // Placement runs only after Show, and only once per window. A user's drag therefore
        // survives later Hide/Show cycles.
        if (!_positioned)
        {
            PlaceBottomRight(window);
            _positioned = true;
        }
    }

    public void Hide()
    {
        _shared?.Hide();
    }

    public void Close()
    {
        if (_shared is not { } window) return; // never shown, or already closed
        // Clearing both fields means the next Show creates a new window and places it bottom-right
        // again.
        _shared = null;
        _positioned = false;
        // Detached first so the closed window no longer holds the view, or the model through the
        // view's DataContext.
        window.Content = null;
        window.Close();
    }

    /// <summary>
    /// One shared, compact, frameless, always-on-top window sized to <c>MiniAudioPlayerView</c>'s
    /// small island: no taskbar entry, no resize handles.
    /// </summary>
    private static Window CreateWindow()
    {
        var window = new Window
        {
            WindowDecorations = WindowDecorations.None,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            SizeToContent = SizeToContent.Manual,
            // A Window paints opaque by default; clearing that fill reveals the desktop outside the card's
            // rounded corners instead of a dark rectangle.
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            CanResize = false,
            Width = 314,
            Height = 63,
            Title = L.T("115 迷你播放器"),
        };

        // A frameless window has no caption bar to grab, so a press on a blank spot of the card
        // hands the drag to the OS, which moves the whole window.
        window.PointerPressed += OnCardPointerPressed;

        return window;
    }

    /// <summary>
    /// Begins an OS-level move drag on a left-button press, but only when the press wasn't on one of the
    /// island's own Button controls, so those buttons keep their clicks.
    /// </summary>
    private static void OnCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Window window) return;
        // A press on or inside a Button is left to that control; otherwise the drag would swallow
        // its click.
        if (IsWithinButton(e.Source as Visual)) return;
        if (!e.GetCurrentPoint(window).Properties.IsLeftButtonPressed) return;
        window.BeginMoveDrag(e);
    }

    private static bool IsWithinButton(Visual? source)
    {
        // Starts at the pressed visual itself. A null source yields false, so the drag proceeds.
        for (var current = source; current is not null; current = current.GetVisualParent())
        {
            if (current is Button) return true;
        }
        return false;
    }

    /// <summary>
    /// Places the window at the bottom-right of the working area of the screen it is on, keeping
    /// <see cref="EdgeMargin"/> away from the edges.
    /// </summary>
    private static void PlaceBottomRight(Window window)
    {
        // Fall back to the primary screen when the window's own screen can't be determined.
        var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        // With no screen at all, the window stays where the OS opened it.
        if (screen is null) return;

        var workingArea = screen.WorkingArea;
        // WorkingArea and Window.Position are in physical pixels; Screen.Scaling converts the window's
        // device-independent size and margin to match.
        var scale = screen.Scaling <= 0 ? 1d : screen.Scaling;
        var widthPx = (int)(314 * scale);
        var heightPx = (int)(63 * scale);
        var marginPx = (int)(24 * scale);

        // Math.Max pins the window to the working area's left or top edge when the area is smaller
        // than the window plus margin.
        window.Position = new PixelPoint(
            workingArea.X + Math.Max(0, workingArea.Width - widthPx - marginPx),
            workingArea.Y + Math.Max(0, workingArea.Height - heightPx - marginPx));
    }
}
