using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace Talrovik.Desktop.UI;

/// <summary>
/// Title bar hit testing: tells whether a pointer press inside the drag area
/// landed on a button or another focusable control rather than on the bar itself.
/// </summary>
public static class TitleBarGestures
{
    public static bool HitsInteractiveControl(object? source, Visual dragArea)
    {
        // Walks up from the pressed visual, so reaching dragArea first means no interactive
        // control lay between it and the press.
        for (var current = source as Visual; current is not null; current = current.GetVisualParent())
        {
            if (ReferenceEquals(current, dragArea))
            {
                return false;
            }

            // dragArea is checked before this, so a focusable drag area itself still allows
            // dragging.
            if (current is Button || (current is InputElement { Focusable: true }))
            {
                return true;
            }
        }

        return false;
    }
}
