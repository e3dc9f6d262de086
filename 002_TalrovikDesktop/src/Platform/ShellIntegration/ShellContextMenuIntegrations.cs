/*
 * Chooses the context-menu backend from the host OS. Windows and Linux get new instances with
 * default providers, and any other OS gets the shared no-op, which reports unsupported.
 */
using System;
using Talrovik.Desktop.Platform.Startup;

namespace Talrovik.Desktop.Platform.ShellIntegration;

/// <summary>
/// 按当前宿主操作系统创建右键菜单集成。设置页与测试可以注入任意实现而不依赖真实平台。
/// </summary>
public static class ShellContextMenuIntegrations
{
    public static IShellContextMenuIntegration CreateForCurrentPlatform()
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsShellContextMenuIntegration();
        }
        if (OperatingSystem.IsLinux())
        {
            return new LinuxShellContextMenuIntegration();
        }
        return NoOpShellContextMenuIntegration.Instance;
    }
}
