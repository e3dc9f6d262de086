using Avalonia.Controls;
using Avalonia.Input;

namespace Talrovik.Desktop.UI;

/// <summary>Chrome of the app's secondary windows: sheets draw their own header, which drags the window.</summary>
public static class SecondaryWindowChrome
{
    /// <summary>A window around a page view: system frame, Escape closes it.</summary>
    public static void Install(Window window, Control? view)
    {
        CloseOnEscape(window, null);
    }

    /// <summary>A sheet: no system frame, the header moves the window, Escape closes (through onClose when given).</summary>
    public static void InstallSheet(Window window, Control? header, Action? onClose = null)
    {
        window.WindowDecorations = WindowDecorations.BorderOnly;
        window.ShowInTaskbar = false;
        if (header is not null)
            header.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(header).Properties.IsLeftButtonPressed && ReferenceEquals(e.Source, header))
                    window.BeginMoveDrag(e);
            };
        CloseOnEscape(window, onClose);
    }

    private static void CloseOnEscape(Window window, Action? onClose) =>
        window.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            if (onClose is not null) onClose();
            else window.Close();
        };
}
