/*
 * Registers, at most once per process, a class-wide pointer-press handler for every TextBox so
 * that a right-click moves keyboard focus to the box under the pointer.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Talrovik.Desktop.UI;

/// <summary>
/// 输入框右键聚焦。TextBox 默认把按压事件标记为已处理，右键也不取焦点，
/// 于是右键之后的快捷键和编辑菜单仍作用在之前聚焦的控件上。这里按类注册
/// 处理器（冒泡阶段，已处理的事件也接收）：右键按在尚未聚焦、可聚焦且可用的
/// TextBox 上时，以指针方式把焦点给它；本就有焦点则不打断已有的选区。
/// </summary>
internal static class TextBoxRightClickFocus
{
    private static bool _installed;

    public static void Install()
    {
        // Without this guard, each later call would register another class handler on TextBox.
        if (_installed)
        {
            return;
        }

        _installed = true;
        InputElement.PointerPressedEvent.AddClassHandler<TextBox>(
            static (TextBox box, PointerPressedEventArgs e) =>
            {
                // Presses without the right button, boxes that already have focus (so their
                // selection stays), and boxes that cannot take focus are left alone.
                if (!e.GetCurrentPoint(box).Properties.IsRightButtonPressed
                    || box.IsFocused
                    || !box.Focusable
                    || !box.IsEffectivelyEnabled)
                {
                    return;
                }

                box.Focus(NavigationMethod.Pointer);
            },
            RoutingStrategies.Bubble,
            handledEventsToo: true);
    }
}
