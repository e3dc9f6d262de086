/*
 * Builds the platform tag for the update service in the form os_arch, such as win_x64 or
 * mac_arm64, and stores it, plus the same tag prefixed with pc_, on the app services.
 */
using System.Runtime.InteropServices;

namespace Talrovik.Desktop.Features.Update;

/// <summary>按平台与架构设置更新接口的 app_os 与版本介绍的 client_type。</summary>
public static class UpdatePlatformIdentity
{
    public static string AppOs()
    {
        string os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "mac" : "linux";
        // Every architecture other than Arm64 is reported as x64, and any OS that is neither
        // Windows nor macOS counts as linux.
        string arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        return $"{os}_{arch}";
    }

    public static void Apply(AppServices services)
    {
        services.UpdateAppOs = AppOs();
        services.VersionAboutClientType = "pc_" + AppOs();
    }
}
