namespace Talrovik.Desktop.Platform.SingleInstance;

/// <summary>
/// 进程间消息通道：加锁成功的进程作为服务端持续读取消息投递给宿主，
/// 其余实例作为客户端把载荷写进通道后读取确认。
/// </summary>
/// <remarks>
/// 调用方必须保证先取得进程锁再启动通道。
/// </remarks>
public interface IIpcTransport : IDisposable
{
    /// <summary>
    /// 启动服务端监听循环，只能调用一次。
    /// </summary>
    /// <param name="onMessage">
    /// 每条消息会在 ThreadPool 线程上调用一次，回调内禁止直接触碰 Avalonia 控件，
    /// 应用自行调度到 UI 线程。
    /// </param>
    void StartServer(Action<IpcMessage> onMessage);

    /// <summary>
    /// 向服务端投递一条消息并等待确认；返回 false 表示通道不可用或超时，
    /// 调用方据此决定是否降级为自身处理。
    /// </summary>
    Task<bool> SendAsync(IpcMessage message, TimeSpan timeout, CancellationToken cancellationToken);
}
