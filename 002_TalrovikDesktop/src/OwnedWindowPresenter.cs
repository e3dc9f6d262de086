/*
 * Shows a window with an owner only when that owner is already visible, and otherwise falls back
 * to a standalone Show. Present does this non-modally, and PresentModal starts ShowDialog without
 * awaiting it. PresentIndependent shows the window like Present, then removes both the native and
 * the managed owner link so the window stands on its own.
 */
using Avalonia.Controls;

namespace Talrovik.Desktop;

internal static class OwnedWindowPresenter
{
    public static void Present(Window window, Window? owner)
    {
        ArgumentNullException.ThrowIfNull(window);

        // 父窗尚未可见时不能作为 Owner，退回独立显示。
        if (owner is not null && owner.IsVisible)
        {
            window.Show(owner);
        }
        else
        {
            window.Show();
        }
    }

    public static void PresentIndependent(Window window, Window? owner)
    {
        Present(window, owner);
        NativeWindowOwner.Detach(window);
        DetachManagedOwner(window);
    }

    private static void DetachManagedOwner(Window window)
    {
        if (window.Owner is null)
        {
            return;
        }

        try
        {
            // The Owner setter is not public, so it is reached through reflection and invoked with
            // null. If the property or setter is not found, the null-conditional chain does
            // nothing.
            typeof(WindowBase)
                .GetProperty(nameof(WindowBase.Owner))
                ?.GetSetMethod(nonPublic: true)
                ?.Invoke(window, new object?[] { null });
        }
        catch (Exception)
        {
            // 清理 Owner 关系失败不应阻止窗口显示。
        }
    }

    public static void PresentModal(Window window, Window? owner)
    {
        ArgumentNullException.ThrowIfNull(window);

        // 模态对话框不能用不可见父窗 ShowDialog（会报 owner is not visible）；
        // 父窗尚未可见时退回独立显示，至少让用户看得到「关于」之类的窗口。
        if (owner is not null && owner.IsVisible)
        {
            // Discarding the returned task means the call returns at once rather than waiting for
            // the dialog to close.
            _ = window.ShowDialog(owner);
        }
        else
        {
            window.Show();
        }
    }
}
