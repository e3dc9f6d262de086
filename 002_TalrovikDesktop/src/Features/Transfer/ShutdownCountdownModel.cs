namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// 关机倒计时的纯逻辑模型，无 UI 依赖：倒计时秒数/回调全由外部注入。
/// </summary>
public sealed class ShutdownCountdownModel
{
	private bool _stopped;

	/// <param name="seconds">倒计时秒数（外部传入，模型内置 <c>Math.Max(1, …)</c> 下界保护）。</param>
	/// <param name="leftoverCount">未转移完的文件数（文案提示用）。</param>
	public ShutdownCountdownModel(int seconds, int leftoverCount)
	{
		// A seconds value of zero or less becomes 1, so the first Tick always reaches zero and
		// shuts down.
		Remaining = System.Math.Max(1, seconds);
		LeftoverCount = leftoverCount;
	}

	/// <summary>剩余秒数。</summary>
	public int Remaining { get; private set; }

	/// <summary>未转移完的文件数（文案提示用）。</summary>
	public int LeftoverCount { get; }

	/// <summary>倒计时归零或主动「立即关机」时触发。</summary>
	public System.Action OnShutDown { get; set; }

	/// <summary>用户点「取消」时触发。</summary>
	public System.Action OnCancel { get; set; }

	/// <summary>剩余秒数变化事件（宿主据此刷新显示）。</summary>
	public event System.Action RemainingChanged;

	/// <summary>每秒调用一次：减一秒；剩 0 时自动触发 <see cref="OnShutDown"/>。已停止后为空操作。</summary>
	public void Tick()
	{
		if (_stopped)
		{
			return;
		}
		// RemainingChanged fires before the shutdown check, so the host sees 0 displayed before
		// OnShutDown runs.
		Remaining--;
		RemainingChanged?.Invoke();
		if (Remaining > 0)
		{
			return;
		}
		// Stopping before invoking the callback makes any re-entrant Tick, shutdown or cancel from
		// inside OnShutDown a no-op.
		Stop();
		OnShutDown?.Invoke();
	}

	/// <summary>「立即关机」（倒计时自动归零同样走 <see cref="Tick"/> → <see cref="OnShutDown"/>）。已停止后为空操作。</summary>
	public void RequestShutDown()
	{
		if (_stopped)
		{
			return;
		}
		// Shutdown and cancel are mutually exclusive: whichever request comes first stops the
		// model and the other is ignored.
		Stop();
		OnShutDown?.Invoke();
	}

	/// <summary>「取消」。已停止后为空操作。</summary>
	public void RequestCancel()
	{
		if (_stopped)
		{
			return;
		}
		Stop();
		OnCancel?.Invoke();
	}

	/// <summary>停止倒计时：之后的 <see cref="Tick"/> / 请求方法均变为空操作。</summary>
	public void Stop() => _stopped = true;
}
