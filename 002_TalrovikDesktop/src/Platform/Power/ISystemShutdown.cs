namespace Talrovik.Desktop.Platform.Power;

/// <summary>
/// Abstraction for asking the operating system to shut down.
/// </summary>
public interface ISystemShutdown
{
    /// <summary>
    /// 请求操作系统关机。返回 false 表示系统拒绝或无法发起关机。
    /// </summary>
    bool RequestShutdown();
}
