/*
 * Draws a thin frame around a window by making a Border the adorner of the window's content
 * control, with the brush read from a window resource. A PropertyChanged handler moves the frame
 * when Content changes and hides it while maximized or full screen; both updates also run once
 * before returning.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Talrovik.Desktop.UI;

public static class LinuxWindowFrame
{
    internal const double Thickness = 1;

    public static Border Attach(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        Control? adorned = null;
        var frame = new Border { BorderThickness = new Thickness(Thickness), IsHitTestVisible = false };
        frame.Bind(Border.BorderBrushProperty, window.GetResourceObservable("DORVIDOR.WindowFrame"));

        void refresh()
        {
            // Detaching from the previous control first keeps the frame on one control at a time;
            // non-Control content leaves it unattached.
            if (adorned is not null) AdornerLayer.SetAdorner(adorned, null);
            adorned = window.Content as Control;
            if (adorned is not null) AdornerLayer.SetAdorner(adorned, frame);
        }

        void refreshState()
        {
            frame.IsVisible = window.WindowState is not (WindowState.Maximized or WindowState.FullScreen);
        }

        window.PropertyChanged += (_, e) =>
        {
            if (e.Property == ContentControl.ContentProperty) refresh();
            else if (e.Property == Window.WindowStateProperty) refreshState();
        };
        refresh();
        refreshState();
        return frame;
    }
}
