/*
 * Maps a key press and the current overlay state to one PhotoShortcutAction, with no side effects.
 * Resolve checks text-input focus first, then modifier keys, then the key itself. Escape closes
 * only the topmost open layer.
 */
using Avalonia.Input;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>
/// 照片页键盘快捷键的上下文:Escape 按 <see cref="PhotoKeyContext"/> 覆盖层可见性逐级关闭
/// (删除确认 → 信息 → 网格 → 查看器),Left/Right 切换上一张/下一张,Up/Down 缩放。
/// 此处为纯函数便于单测。
/// </summary>
public readonly record struct PhotoKeyContext(
    bool TextInputFocused,
    bool DeleteConfirmOpen,
    bool InfoOpen,
    bool GridOpen);

public static class PhotoKeyBindings
{
    public static PhotoShortcutAction Resolve(Key key, KeyModifiers modifiers, PhotoKeyContext context)
    {
        // 文本输入有焦点时一律不触发，快捷键让位给输入
        if (context.TextInputFocused)
        {
            return PhotoShortcutAction.None;
        }

        // 修饰键组合（Alt/Ctrl/Meta）不触发
        if ((modifiers & (KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Meta)) != 0)
        {
            return PhotoShortcutAction.None;
        }

        // Arms are tested top-down. With DeleteConfirmOpen and InfoOpen both true, Escape gives
        // CloseDeleteConfirm, and with no overlay open it gives CloseViewer.
        return key switch
        {
            Key.Escape when context.DeleteConfirmOpen => PhotoShortcutAction.CloseDeleteConfirm,
            Key.Escape when context.InfoOpen => PhotoShortcutAction.CloseInfo,
            Key.Escape when context.GridOpen => PhotoShortcutAction.CloseGrid,
            Key.Escape => PhotoShortcutAction.CloseViewer,
            Key.Left => PhotoShortcutAction.Prev,
            Key.Right => PhotoShortcutAction.Next,
            Key.Up => PhotoShortcutAction.ZoomIn,
            Key.Down => PhotoShortcutAction.ZoomOut,
            _ => PhotoShortcutAction.None,
        };
    }
}
