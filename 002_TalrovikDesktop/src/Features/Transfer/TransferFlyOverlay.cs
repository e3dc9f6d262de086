/*
 * Turns each flight from an attached fly center into an icon on this non-hit-testable canvas and
 * animates it toward the center of the target rect. Attach subscribes to FlightAdded, and each
 * event starts an unawaited RunFlightAsync. That method places the icon, runs the Animator with a
 * token from one shared cancellation source, then in finally removes the icon and calls Finish.
 * Leaving the visual tree cancels that source, drops all icons, unsubscribes and clears the
 * center.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// 纸飞机覆盖层：把 <see cref="TransferFlyCenter.FlightAdded"/> 翻译成真实的视觉元素动作。
/// <para>
/// 每条飞行 = 一份 <see cref="FileTypeIconView"/> 图标，由 <see cref="Animator"/>
/// 从起点飞到目标区中心，缩小 + 淡出，历时 <see cref="FlightDuration"/>(550ms)；
/// 跑完后移除图标并按 <see cref="TransferFlyCenter.Finish"/> 出队。
/// 覆盖层自身 <see cref="InputElement.IsHitTestVisible"/> = false，绝不拦截交互。
/// </para>
/// </summary>
public class TransferFlyOverlay : Canvas
{
    /// <summary>图标边长（px）。</summary>
    public const double IconSize = 30.0;

    /// <summary>落点时的缩放比例。</summary>
    public const double EndScale = 0.3;

    /// <summary>落点时的不透明度。</summary>
    public const double EndOpacity = 0.15;

    /// <summary>单次飞行时长。</summary>
    public static readonly TimeSpan FlightDuration = TimeSpan.FromSeconds(0.55);

    /// <summary>
    /// Maps flight id to its icon and is read only through VisualCount.
    /// </summary>
    private readonly Dictionary<Guid, Control> _visuals = new();
    private TransferFlyCenter? _center;
    /// <summary>
    /// Created lazily and shared by every flight, so one Cancel on detach stops all running
    /// animations. After detach it is null again, and the next flight creates a fresh source.
    /// </summary>
    private CancellationTokenSource? _cts;

    public TransferFlyOverlay()
    {
        IsHitTestVisible = false;
    }

    /// <summary>飞行执行器（默认真实的 Avalonia 动画）。</summary>
    public ITransferFlightAnimator Animator { get; set; } = new TransferFlightAnimator();

    /// <summary>当前在飞的视觉元素数。</summary>
    public int VisualCount => _visuals.Count;

    /// <summary>绑定航迹中心；重复调用时先解绑旧的。</summary>
    public void Attach(TransferFlyCenter center)
    {
        ArgumentNullException.ThrowIfNull(center);
        // Unsubscribing the previous center keeps a re-attach from animating each flight twice.
        if (_center is not null)
        {
            _center.FlightAdded -= OnFlightAdded;
        }
        _center = center;
        _center.FlightAdded += OnFlightAdded;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        Children.Clear();
        _visuals.Clear();
        if (_center is not null)
        {
            _center.FlightAdded -= OnFlightAdded;
            // Clearing removes leftover flights without counting landings. The handler is gone
            // now, so Attach must be called again after re-entering the tree.
            _center.Clear();
        }
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// The task is discarded; RunFlightAsync catches its own exceptions.
    /// </summary>
    private void OnFlightAdded(TransferFlight flight) => _ = RunFlightAsync(flight);

    private async Task RunFlightAsync(TransferFlight flight)
    {
        // A local copy keeps this flight reporting to the same center even if Attach switches
        // centers mid-flight.
        var center = _center;
        if (center is null)
        {
            return;
        }
        // With no measured target, the flight is finished at once so it does not hold one of the
        // eight slots. This counts as a landing.
        if (!center.HasTarget)
        {
            center.Finish(flight.Id);
            return;
        }

        var icon = CreateVisual(flight);
        _visuals[flight.Id] = icon;
        Children.Add(icon);
        _cts ??= new CancellationTokenSource();
        var token = _cts.Token;
        // For example, a target rect at (400,0) sized 200×100 has center (500,50); from (100,200)
        // this gives offset (400,-150). The icon is centered on From, so translating it lands its
        // center on the target's center.
        var offset = center.TargetRect.Center - flight.From;
        TransferFlyDiagnostics.Log(
            $"  overlay: added {icon.IconName} at ({GetLeft(icon):F0},{GetTop(icon):F0}) "
            + $"offset={offset} children={Children.Count} bounds={Bounds} "
            + $"visible={IsEffectivelyVisible} animator={Animator.GetType().Name}");
        try
        {
            // Resuming on the captured context lets the finally block touch Children on the UI
            // thread.
            await Animator.RunAsync(icon, offset, token).ConfigureAwait(true);
            TransferFlyDiagnostics.Log("  overlay: animation finished for " + icon.IconName);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            TransferFlyDiagnostics.Log("  overlay: 动画执行器抛异常 " + ex.GetType().FullName + ": " + ex.Message);
        }
        finally
        {
            Children.Remove(icon);
            _visuals.Remove(flight.Id);
            // This runs on success, cancellation or animator failure alike, so no flight is left
            // stuck in the center. If detach has already cleared the center, Finish finds no entry
            // and counts nothing.
            center.Finish(flight.Id);
        }
    }

    private static FileTypeIconView CreateVisual(TransferFlight flight)
    {
        var icon = new FileTypeIconView
        {
            IconName = FileTypeIcon.IconName(flight.IsFolder, flight.Ext),
            Size = IconSize,
        };
        icon.Effect = new DropShadowEffect
        {
            BlurRadius = 4,
            OffsetX = 0,
            OffsetY = 2,
            Color = Colors.Black,
            Opacity = 0.25,
        };
        // Offsetting by half the icon size puts the icon's center, not its corner, on the start
        // point.
        SetLeft(icon, flight.From.X - IconSize / 2);
        SetTop(icon, flight.From.Y - IconSize / 2);
        return icon;
    }
}
