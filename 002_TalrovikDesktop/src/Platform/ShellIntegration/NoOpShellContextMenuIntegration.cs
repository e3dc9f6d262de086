/*
 * Fallback when the host has no menu backend. The shared instance reports unsupported and
 * unregistered, Register and Unregister do nothing, and TryRepair always returns false.
 */
namespace Talrovik.Desktop.Platform.ShellIntegration;

/// <summary>
/// 当前平台没有受支持的右键菜单后端时使用的安全实现。它始终不受支持、不报告
/// 已注册，写操作静默无效，因此设置页可以安全维持关闭状态。
/// </summary>
public sealed class NoOpShellContextMenuIntegration : IShellContextMenuIntegration
{
    public static readonly NoOpShellContextMenuIntegration Instance = new();

    private NoOpShellContextMenuIntegration()
    {
    }

    public bool IsSupported => false;
    public bool IsRegistered => false;
    public bool IsRegisteredForCurrentExecutable => false;

    public void Register()
    {
    }

    public void Unregister()
    {
    }

    public bool TryRepair()
    {
        return false;
    }
}
