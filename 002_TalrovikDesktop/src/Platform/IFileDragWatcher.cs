namespace Talrovik.Desktop.Platform;

/// <summary>
/// 监听"原生文件拖到窗口"，把拖入的本机路径交给主壳走上传。
/// </summary>
public interface IFileDragWatcher : IDisposable
{
    /// <summary>
    /// 登记窗口并开始监听。
    /// </summary>
    /// <remarks>
    /// 只能在底层窗口被系统实际映射之后调用，对一个尚未映射的窗口登记会丢失。
    /// </remarks>
    void StartWatching();
    /// <summary>
    /// Stop listening for drags for the registered window.
    /// </summary>
    void StopWatching();
}
