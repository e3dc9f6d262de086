namespace Talrovik.Desktop.Platform.SingleInstance;

/// <summary>
/// 进程锁：<see cref="TryAcquire"/> 只成功一次，进程存活期间持有，<see cref="IDisposable.Dispose"/> 释放。
/// </summary>
/// <remarks>
/// 持有进程必须在 Dispose 或异常路径都释放，否则下一个实例会永远被判为"已有实例"。
/// </remarks>
public interface IInstanceLock : IDisposable
{
    /// <summary>true 表示取得独占锁；false 表示另一个实例已持有（或锁定源创建失败）。</summary>
    bool TryAcquire();
}
