/*
 * Moves a control by a given offset while shrinking and fading it over the overlay's flight
 * duration with cubic ease-in-out, stopping early when the token is cancelled. RunAsync installs
 * the scale and translate transforms, and Frame builds the keyframes that drive them.
 */
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>飞行执行器：把控件按偏移飞行、缩小、淡出后结束；可取消。</summary>
public interface ITransferFlightAnimator
{
    Task RunAsync(Control flight, Vector offset, CancellationToken ct);
}

/// <summary>真实的飞行执行器：真正的 Avalonia 属性动画。</summary>
public sealed class TransferFlightAnimator : ITransferFlightAnimator
{
    public async Task RunAsync(Control flight, Vector offset, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(flight);
        // Centering the origin makes the icon shrink toward its own middle rather than toward its
        // top-left corner.
        flight.RenderTransformOrigin = RelativePoint.Center;
        // Scale comes before translate in the group, so the flight offset is applied after scaling
        // and is not itself shrunk.
        flight.RenderTransform = new TransformGroup
        {
            Children = { new ScaleTransform(), new TranslateTransform() },
        };
        // FillMode.Forward keeps the final small, faded values after the run ends, so the icon
        // does not snap back before its owner removes it.
        var animation = new Animation
        {
            Duration = TransferFlyOverlay.FlightDuration,
            Easing = new CubicEaseInOut(),
            FillMode = FillMode.Forward,
        };
        // The start frame has no offset, full size and full opacity. The end frame sits at the
        // offset with scale 0.3 and opacity 0.15.
        animation.Children.Add(Frame(0.0, 0, 0, 1.0, 1.0));
        animation.Children.Add(Frame(1.0, offset.X, offset.Y,
            TransferFlyOverlay.EndScale, TransferFlyOverlay.EndOpacity));
        await animation.RunAsync(flight, ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Sets the translate, both scale axes and the opacity at one cue, so every keyframe drives the
    /// same five properties.
    /// </summary>
    private static KeyFrame Frame(double cue, double translateX, double translateY,
        double scale, double opacity)
    {
        var frame = new KeyFrame { Cue = new Cue(cue) };
        frame.Setters.Add(new Setter(TranslateTransform.XProperty, translateX));
        frame.Setters.Add(new Setter(TranslateTransform.YProperty, translateY));
        frame.Setters.Add(new Setter(ScaleTransform.ScaleXProperty, scale));
        frame.Setters.Add(new Setter(ScaleTransform.ScaleYProperty, scale));
        frame.Setters.Add(new Setter(Visual.OpacityProperty, opacity));
        return frame;
    }
}
