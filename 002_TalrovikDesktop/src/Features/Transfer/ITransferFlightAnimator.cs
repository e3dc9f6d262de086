/*
 * RunAsync takes the control to animate, a Vector offset and a cancellation token, and returns a
 * Task.
 */
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>按钮→状态灯的飞行动画。</summary>
public interface ITransferFlightAnimator
{
    Task RunAsync(Control flight, Vector offset, CancellationToken ct);
}
