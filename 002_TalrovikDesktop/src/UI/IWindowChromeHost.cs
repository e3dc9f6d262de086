/*
 * Supplies the panel holding the window buttons and the control used for dragging the window.
 */
using Avalonia.Controls;

namespace Talrovik.Desktop.UI;

public interface IWindowChromeHost
{
    Panel WindowButtonsHost { get; }
    Control WindowDragArea { get; }
}
