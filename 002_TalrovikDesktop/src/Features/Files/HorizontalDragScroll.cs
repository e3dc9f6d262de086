using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// Press-and-drag scrolls a horizontal strip (the shortcut pills). A press that moved past the
/// threshold marks <see cref="ClickSuppressed"/> so the release does not count as a click.
/// </summary>
public sealed class HorizontalDragScroll
{
    private const double Threshold = 4;
    private readonly ScrollViewer _scroller;
    private Point? _start;
    private double _startOffset;

    public bool ClickSuppressed { get; private set; }

    private HorizontalDragScroll(ScrollViewer scroller)
    {
        _scroller = scroller;
        scroller.AddHandler(InputElement.PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel, true);
        scroller.AddHandler(InputElement.PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel, true);
        scroller.AddHandler(InputElement.PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel, true);
    }

    public static HorizontalDragScroll Attach(ScrollViewer scroller) => new(scroller);

    private void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        ClickSuppressed = false;
        _start = e.GetPosition(_scroller);
        _startOffset = _scroller.Offset.X;
    }

    private void OnMoved(object? sender, PointerEventArgs e)
    {
        if (_start is not { } start) return;
        double dx = e.GetPosition(_scroller).X - start.X;
        if (!ClickSuppressed && System.Math.Abs(dx) < Threshold) return;
        ClickSuppressed = true;
        _scroller.Offset = _scroller.Offset.WithX(System.Math.Max(0, _startOffset - dx));
    }

    private void OnReleased(object? sender, PointerReleasedEventArgs e) => _start = null;
}
