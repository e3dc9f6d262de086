namespace Talrovik.Desktop.Platform.ShellIntegration;

/// <summary>
/// 接收软件外的快传路径。
/// </summary>
public interface IQuickUploadSink
{
    /// <summary>
    /// 表示当前界面已经完成启动阶段且可以立即接收。
    /// </summary>
    bool CanAcceptNow { get; }

    /// <summary>
    /// Adds paths to the queue for upload. CanAcceptNow indicates whether they can be taken in
    /// right away.
    /// </summary>
    void Enqueue(IReadOnlyList<string> paths);
}
