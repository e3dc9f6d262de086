namespace Talrovik.Desktop.Platform.SingleInstance;

/// <summary>
/// 单实例谈判：第二份实例尝试加锁失败后，把启动意图转发给第一份实例。
/// <see cref="TryAcquire"/> 返回 true 的进程成为服务端；false 的进程转发意图后由调用方退出。
/// </summary>
public interface ISingleInstanceGuard : IDisposable
{
    /// <summary>尝试成为唯一实例。</summary>
    bool TryAcquire();

    /// <summary>
    /// 开始监听；进程一取得独占锁就应调用，而不是等主窗口准备好。
    /// </summary>
    void StartListening();

    /// <summary>
    /// 在非 UI 线程触发；订阅方禁止在回调内直接触碰 Avalonia 控件。
    /// </summary>
    event EventHandler<IpcMessage> MessageReceived;

    /// <summary>转发失败时返回 false，调用方应自行处理该意图。</summary>
    Task<bool> ForwardAsync(IpcMessage message, CancellationToken cancellationToken = default);
}
