using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Talrovik.Desktop.UI;

/// <summary>
/// Resizing for a window drawn without system decorations: a press within <see cref="Grip"/>
/// pixels of an edge starts the system resize drag for that edge.
/// </summary>
public static class LinuxResizeBorder
{
    internal const double Grip = 5;

    public static void Attach(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            var edge = EdgeAt(window, e.GetPosition(window));
            window.Cursor = edge is { } ed ? new Cursor(CursorOf(ed)) : null;
        }, RoutingStrategies.Tunnel);
        window.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (EdgeAt(window, e.GetPosition(window)) is not { } edge
                || !e.GetCurrentPoint(window).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            window.BeginResizeDrag(edge, e);
        }, RoutingStrategies.Tunnel);
    }

    private static WindowEdge? EdgeAt(Window window, Point p)
    {
        if (!window.CanResize || window.WindowState != WindowState.Normal) return null;
        var w = window.Bounds.Width;
        var h = window.Bounds.Height;
        bool left = p.X < Grip, right = p.X > w - Grip, top = p.Y < Grip, bottom = p.Y > h - Grip;
        if (top && left) return WindowEdge.NorthWest;
        if (top && right) return WindowEdge.NorthEast;
        if (bottom && left) return WindowEdge.SouthWest;
        if (bottom && right) return WindowEdge.SouthEast;
        if (left) return WindowEdge.West;
        if (right) return WindowEdge.East;
        if (top) return WindowEdge.North;
        if (bottom) return WindowEdge.South;
        return null;
    }

    private static StandardCursorType CursorOf(WindowEdge edge) => edge switch
    {
        WindowEdge.NorthWest => StandardCursorType.TopLeftCorner,
        WindowEdge.NorthEast => StandardCursorType.TopRightCorner,
        WindowEdge.SouthWest => StandardCursorType.BottomLeftCorner,
        WindowEdge.SouthEast => StandardCursorType.BottomRightCorner,
        WindowEdge.West or WindowEdge.East => StandardCursorType.SizeWestEast,
        _ => StandardCursorType.SizeNorthSouth,
    };
}
