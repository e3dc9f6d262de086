/*
 * Present takes seconds, a leftover count, and shutdown and cancel callbacks; Dismiss takes
 * nothing.
 */
using System;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>关机倒计时的屏幕形态。</summary>
public interface IShutdownCountdownPresenter
{
    void Present(int seconds, int leftoverCount, Action onShutDown, Action onCancel);
    void Dismiss();
}
