/*
 * Applies the same title bar setup to any window: the client area extends into a 40-unit title
 * strip. Outside Linux the window keeps only its border; on Linux it gets no system decorations
 * and extra helpers are attached.
 */
using Avalonia.Controls;

namespace Talrovik.Desktop.UI
{
    /// <summary>
    /// 统一配置主窗口与辅助窗口的标题栏行为。
    /// </summary>
    public static class ExtendedTitleBar
    {
        public static void Apply(Window window)
        {
            // ApplyCore takes the platform as a parameter, so either branch can be run on any OS.
            ApplyCore(window, System.OperatingSystem.IsLinux());
        }

        internal static void ApplyCore(Window window, bool isLinux)
        {
            window.ExtendClientAreaToDecorationsHint = true;
            window.WindowDecorations = isLinux ? WindowDecorations.None : WindowDecorations.BorderOnly;
            window.ExtendClientAreaTitleBarHeightHint = 40;

            if (isLinux)
            {
                LinuxResizeBorder.Attach(window);
                LinuxWindowFrame.Attach(window);
                WindowFocusScope.AttachCore(window, isLinux);
            }
        }
    }
}
