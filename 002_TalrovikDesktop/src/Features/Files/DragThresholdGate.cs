using Avalonia;
using Avalonia.Input;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// Press-origin bookkeeping for rows that must tell a press from a drag:
/// a new mouse-down records where the press began, a release or lost capture
/// clears it, and movement counts as a drag only once it strays further than
/// <see cref="ThresholdPixels"/> from that spot. A tap that drifts a few
/// pixels under the threshold is just a spurious drag-start; firing on it
/// too would open an accidental drop box.
///
/// <para>
/// Each caller owns its own gate, so a press on one row never arms another.
/// </para>
/// </summary>
internal sealed class DragThresholdGate
{
    /// <summary>
    /// How far the pointer strays from the press origin before the gesture
    /// counts as a drag.
    /// </summary>
    internal const double ThresholdPixels = 4;

    /// <summary>
    /// Null means no press is armed, so Exceeded reports false until the next accepted press.
    /// </summary>
    private Point? _origin;

    /// <summary>
    /// Attach to a row: records the press origin on mouse-down — but only for
    /// a source that <paramref name="canStart"/> accepts, when given — and
    /// clears it on mouse-up and on stolen/lost capture, so a captured press
    /// that ends without a release does not leave the origin covering the
    /// next drag on this row. Pass no <paramref name="canStart"/> to track
    /// every press on the element.
    ///
    /// <para>
    /// A press whose source <paramref name="canStart"/> rejects leaves the
    /// origin null, so a later drag past the threshold has no origin and
    /// earns nothing — the same null-origin rule as release-before-move.
    /// </para>
    /// </summary>
    internal void Watch(InputElement source, Func<object?, bool>? canStart = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        source.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
            _origin = canStart is null || canStart(args.Source) ? TopLevelPoint(args) : null, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        source.AddHandler(InputElement.PointerReleasedEvent, (_, _) => Reset());
        // A capture lost without a release would otherwise leave the old origin armed for the next
        // movement on this row.
        source.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => Reset());
    }

    /// <summary>
    /// True once the pointer has moved past the threshold from the recorded
    /// press origin — the drag counts. False before any press is recorded,
    /// after a release or lost capture, and within the threshold.
    ///
    /// <para>
    /// Movement is measured top-level-root–relative, not row-local. A
    /// row-local origin would render the threshold unreachable by any
    /// legitimate drag: the instant the gesture arms, its subject is no
    /// longer under the pointer anywhere.
    /// </para>
    /// </summary>
    internal bool Exceeded(PointerEventArgs args)
    {
        // There is no origin before any press, after a reset, or after a rejected press, so no
        // drag counts.
        if (_origin is not { } origin)
            return false;
        Point now = TopLevelPoint(args);
        // Each axis is tested on its own rather than by distance. For example, moving 3 px on both
        // X and Y stays under the 4 px limit. Moving 5 px on X alone exceeds it.
        return Math.Abs(now.X - origin.X) > ThresholdPixels
            || Math.Abs(now.Y - origin.Y) > ThresholdPixels;
    }

    /// <summary>
    /// As <see cref="Exceeded"/>, against the caller's <paramref name="threshold"/>; the origin is the
    /// last accepted press on any element this gate watches, <paramref name="source"/> among them.
    /// </summary>
    internal bool Met(InputElement source, PointerEventArgs args, double threshold) =>
        _origin is { } origin && TopLevelPoint(args) is var now
        && (Math.Abs(now.X - origin.X) > threshold || Math.Abs(now.Y - origin.Y) > threshold);

    /// <summary>
    /// Top-level-root–relative position, so press and move points share one
    /// coordinate space.
    /// </summary>
    private static Point TopLevelPoint(PointerEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Passing null asks for the position relative to the top-level root, so a press and a
        // later move are compared in the same space even if the row moves or is no longer under
        // the pointer.
        return args.GetPosition(null);
    }

    /// <summary>
    /// Clears the recorded origin — after a drag proposal fires, on release,
    /// and on stolen/lost capture.
    /// </summary>
    internal void Reset() => _origin = null;
}
