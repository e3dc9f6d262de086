/*
 * Maps a key press, its modifiers and the current UI context to a file-page shortcut action, plus
 * a flag saying whether a cursor move should extend the selection. Rules are checked in a fixed
 * priority order: modal, help overlay, search focus, other text input, then the Ctrl+Alt,
 * Ctrl+Shift and Ctrl-only groups, then Alt+Enter, and finally bare or Shift keys. Each branch
 * returns at once, so an earlier state shadows every later rule. No state is kept between calls.
 */
using Avalonia.Input;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 全局静态页「桌面风格键盘体系」：纯函数解析键 → 动作，零依赖可单测。
///
/// 文字输入态（搜索框、备注编辑框）不拦截按键 → 退给 Avalonia 原生文本交互；
/// 搜索框中只有 Esc 用于释放焦点。
/// </summary>
public static class FileKeyBindings
{
    /// <summary>
    /// Shared "no action" result, returned whenever the key should go on to Avalonia's default
    /// handling; false means the selection is not extended.
    /// </summary>
    private static readonly FileKeyResolution Pass =
        new(FileShortcutAction.None, false);

    /// <summary>
    /// Returns the first rule that matches in priority order; any key that matches no rule yields
    /// Pass.
    /// </summary>
    public static FileKeyResolution Resolve(Key key, KeyModifiers modifiers, FileKeyContext context)
    {
        // An open modal receives every key untouched, including Escape, so the modal handles its
        // own keys.
        if (context.ModalVisible)
            return Pass;

        var shift = (modifiers & KeyModifiers.Shift) != 0;
        var alt = (modifiers & KeyModifiers.Alt) != 0;
        // Control and Meta count the same, so Cmd on macOS triggers the same shortcuts as Ctrl.
        var ctrl = (modifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;

        if (context.HelpVisible)
        {
            // While help is shown, only Escape or the plain Ctrl+/ that opens it will close it;
            // Ctrl+Shift+/ does not, because Shift must be off.
            if (key == Key.Escape ||
                (ctrl && !shift && !alt && IsSlash(key)))
                return new FileKeyResolution(FileShortcutAction.CloseHelp, false);
            // Swallow rather than Pass, so any other key is consumed instead of acting on the file
            // list behind the overlay.
            return new FileKeyResolution(FileShortcutAction.Swallow, false);
        }

        if (context.SearchFocused)
        {
            // Escape with any modifier, such as Shift+Escape, is not intercepted and passes to the
            // text box.
            return (key == Key.Escape && modifiers == KeyModifiers.None)
                ? new FileKeyResolution(FileShortcutAction.ReleaseSearchFocus, false)
                : Pass;
        }

        if (context.TextInputFocused)
            return Pass;

        // Each group needs an exact modifier set. Ctrl+Alt+Shift+S matches none of the three
        // groups and ends as Pass at the Alt-or-Ctrl check below.
        if (ctrl && alt && !shift)
        {
            return key switch
            {
                Key.S => new FileKeyResolution(FileShortcutAction.FamilyShare, false),
                Key.V => new FileKeyResolution(FileShortcutAction.PasteMove, false),
                _ => Pass,
            };
        }

        if (ctrl && shift && !alt)
        {
            return key switch
            {
                Key.N => new FileKeyResolution(FileShortcutAction.NewFolder, false),
                Key.S => new FileKeyResolution(FileShortcutAction.Share, false),
                Key.M => new FileKeyResolution(FileShortcutAction.MoveTo, false),
                Key.C => new FileKeyResolution(FileShortcutAction.CopyTo, false),
                Key.B => new FileKeyResolution(FileShortcutAction.ToggleStar, false),
                Key.P => new FileKeyResolution(FileShortcutAction.ToggleTop, false),
                Key.H => new FileKeyResolution(FileShortcutAction.ToggleHide, false),
                Key.E => new FileKeyResolution(FileShortcutAction.Rating, false),
                Key.L => new FileKeyResolution(FileShortcutAction.Label, false),
                Key.K => new FileKeyResolution(FileShortcutAction.Remark, false),
                Key.F => new FileKeyResolution(FileShortcutAction.ToggleShortcutPin, false),
                Key.R => new FileKeyResolution(FileShortcutAction.RenameCommand, false),
                _ => Pass,
            };
        }

        // Ctrl+Up goes to the parent and Ctrl+Down opens, while bare Up and Down only move the
        // cursor.
        if (ctrl && !alt && !shift)
        {
            return key switch
            {
                Key.A => new FileKeyResolution(FileShortcutAction.SelectAll, false),
                Key.C => new FileKeyResolution(FileShortcutAction.CopyFiles, false),
                Key.X => new FileKeyResolution(FileShortcutAction.CutFiles, false),
                Key.V => new FileKeyResolution(FileShortcutAction.Paste, false),
                Key.U => new FileKeyResolution(FileShortcutAction.Upload, false),
                Key.F => new FileKeyResolution(FileShortcutAction.FocusSearch, false),
                Key.R => new FileKeyResolution(FileShortcutAction.Refresh, false),
                Key.D => new FileKeyResolution(FileShortcutAction.Download, false),
                Key.I => new FileKeyResolution(FileShortcutAction.Properties, false),
                Key.Up => new FileKeyResolution(FileShortcutAction.GoUp, false),
                Key.Down => new FileKeyResolution(FileShortcutAction.Open, false),
                Key.D1 or Key.NumPad1 => new FileKeyResolution(FileShortcutAction.ViewList, false),
                Key.D2 or Key.NumPad2 => new FileKeyResolution(FileShortcutAction.ViewGrid, false),
                _ when IsSlash(key) => new FileKeyResolution(FileShortcutAction.ShortcutHelp, false),
                _ => Pass,
            };
        }

        // Alt+Enter gives the same Properties action as Ctrl+I.
        if (alt && !ctrl && !shift && key == Key.Enter)
            return new FileKeyResolution(FileShortcutAction.Properties, false);

        // Any Alt or Ctrl combination not bound above ends here as Pass.
        if (alt || ctrl)
            return Pass;

        // Only Shift can remain among the modifiers here, so this equals shift. For example,
        // Shift+Down gives MoveDown with extension on, while Shift+Enter, Shift+Space and
        // Shift+Escape match no arm and pass. Left and Right act only in grid view.
        var extendSelection = (modifiers & KeyModifiers.Shift) != 0;

        return key switch
        {
            Key.Up => new FileKeyResolution(FileShortcutAction.MoveUp, extendSelection),
            Key.Down => new FileKeyResolution(FileShortcutAction.MoveDown, extendSelection),
            Key.Left => context.IsGrid
                ? new FileKeyResolution(FileShortcutAction.MoveLeft, extendSelection)
                : Pass,
            Key.Right => context.IsGrid
                ? new FileKeyResolution(FileShortcutAction.MoveRight, extendSelection)
                : Pass,
            Key.Home => new FileKeyResolution(FileShortcutAction.SelectFirst, extendSelection),
            Key.End => new FileKeyResolution(FileShortcutAction.SelectLast, extendSelection),
            Key.PageUp => new FileKeyResolution(FileShortcutAction.PageUp, extendSelection),
            Key.PageDown => new FileKeyResolution(FileShortcutAction.PageDown, extendSelection),
            Key.Tab => new FileKeyResolution(FileShortcutAction.CycleActivePane, extendSelection),
            Key.Enter when !extendSelection =>
                new FileKeyResolution(FileShortcutAction.OpenSelected, false),
            Key.Space when !extendSelection =>
                new FileKeyResolution(FileShortcutAction.QuickLook, false),
            Key.Escape when !extendSelection =>
                new FileKeyResolution(FileShortcutAction.EscapeStep, false),
            Key.F2 => new FileKeyResolution(FileShortcutAction.Rename, false),
            Key.Delete or Key.Back => new FileKeyResolution(FileShortcutAction.DeleteSelected, false),
            _ => Pass,
        };
    }

    /// <summary>
    /// Both the numpad Divide key and the OEM slash/question key count as the slash used for help.
    /// </summary>
    private static bool IsSlash(Key key) => key is Key.Divide or Key.OemQuestion;
}
