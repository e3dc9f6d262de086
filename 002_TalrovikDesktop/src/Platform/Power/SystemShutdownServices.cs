/*
 * Chooses the shutdown implementation from the host OS on each call. Windows and Linux get a new
 * instance, and any other OS gets the shared no-op, which refuses every request.
 */
using System;

namespace Talrovik.Desktop.Platform.Power;

/// <summary>
/// 按宿主操作系统选择平台关机实现。
/// </summary>
public static class SystemShutdownServices
{
    /// <summary>按宿主 OS 创建关机实现;未知平台回退 <see cref="NoOpSystemShutdown"/>。</summary>
    public static ISystemShutdown Create()
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsSystemShutdown();
        }
        if (OperatingSystem.IsLinux())
        {
            return new LinuxSystemShutdown();
        }
        return NoOpSystemShutdown.Instance;
    }
}
