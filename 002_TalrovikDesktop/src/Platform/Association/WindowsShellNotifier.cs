using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 使 Windows 资源管理器跟进最新的协议/文件关联。
/// 注册器写入当前用户注册表后须广播通知，否则新的关联要等到资源管理器自行刷新关联缓存后才生效。
/// 非 Windows 上调用为空操作。
/// </summary>
public static class WindowsShellNotifier
{
    /// <summary>SHChangeNotify 事件：关联登记已变化。</summary>
    private const int SHCNE_ASSOCCHANGED = 0x08000000;

    /// <summary>SHChangeNotify 标志：<c>dwItem1</c>/<c>dwItem2</c> 传 <see cref="IntPtr.Zero"/>。</summary>
    private const uint SHCNF_IDLIST = 0x00000000;

    [SupportedOSPlatform("windows")]
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    /// <summary>广播关联登记已变化，使 Explorer 刷新默认关联缓存。非 Windows 上为空操作。</summary>
    public static void NotifyAssociationChanged()
    {
        // The guard keeps the shell32 P/Invoke from being reached off Windows, where that DLL does
        // not exist.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // The ASSOCCHANGED event ignores both item arguments, so they are passed as zero.
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
    }
}
