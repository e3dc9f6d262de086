/*
 * Maps key presses in the main window to shortcut actions; Resolve requires Control alone, so
 * Ctrl+Shift+B returns None.
 */
using Avalonia.Input;

namespace Talrovik.Desktop.Features.Main;

// 桌面快捷键：Ctrl+B 切换侧边栏；Ctrl+反斜杠也可切换，
// 反斜杠键按键盘布局以 OemPipe 或 OemBackslash 到达，两者都接受。
public static class MainKeyBindings
{
    public static KeyGesture ToggleSidebar { get; } = new(Key.B, KeyModifiers.Control);
    /// <summary>
    /// This gesture names only OemPipe, while Resolve also accepts OemBackslash.
    /// </summary>
    public static KeyGesture ToggleSidebarAlias { get; } = new(Key.OemPipe, KeyModifiers.Control);

    public static MainShortcutAction Resolve(Key key, KeyModifiers modifiers)
    {
        if (modifiers != KeyModifiers.Control) return MainShortcutAction.None;
        return key switch
        {
            Key.B or Key.OemPipe or Key.OemBackslash => MainShortcutAction.ToggleSidebar,
            _ => MainShortcutAction.None
        };
    }
}
