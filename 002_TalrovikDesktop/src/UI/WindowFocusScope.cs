using Avalonia;
using Avalonia.Controls;

namespace Talrovik.Desktop.UI;

/// <summary>
/// Keeps keyboard focus inside a window around its open and activation.
/// </summary>
/// <remarks>
/// Linux-only: on other platforms <see cref="Attach"/> hooks nothing.
/// </remarks>
public static class WindowFocusScope
{
    public static void Attach(Window window) { AttachCore(window, OperatingSystem.IsLinux()); }

    /// <summary>
    /// Split from Attach so the platform check can be passed in directly; when it is false, no
    /// handlers are attached.
    /// </summary>
    internal static void AttachCore(Window window, bool isLinux)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (!isLinux) return;
        window.Opened += (_, _) => EnsureInside(window);
        window.Activated += (_, _) => EnsureInside(window);
    }

    /// <summary>
    /// Focuses if focus is not already somewhere on our window.
    /// </summary>
    /// <returns><see langword="true"/> if we had to focus the window ourselves.</returns>
    internal static bool EnsureInside(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Focus on any element whose top level is this window counts as inside. A null focus
        // manager falls through and focuses the window itself.
        if (window.FocusManager?.GetFocusedElement() is Visual focused && TopLevel.GetTopLevel(focused) == window)
            return false;
        // Set before Focus because a non-focusable element cannot take focus.
        window.Focusable = true;
        return window.Focus();
    }
}
