/*
 * Brings the main window of a classic desktop lifetime forward by showing it, restoring it from
 * minimized and activating it, and passes any exception to the crash log instead of throwing. A
 * static hook, when installed through InterceptForTest, replaces all of that window work. The
 * returned disposable puts back whichever hook was there before, so nested interceptions unwind in
 * reverse order.
 */
using Avalonia.Controls;

namespace Talrovik.Desktop;

internal static class MainWindowActivator
{
    // GUI 集成测试替换该钩子以验证抬窗已被调用，且不用碰真实窗口。
    private static Action? _interceptor;

    public static void Raise()
    {
        if (_interceptor is not null)
        {
            _interceptor();
            return;
        }

        // Returns quietly when there is no running application, the lifetime is not a classic
        // desktop one, or no main window has been set yet.
        if (global::Avalonia.Application.Current?.ApplicationLifetime
            is not global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime
            || lifetime.MainWindow is not { } window)
        {
            return;
        }

        try
        {
            window.Show();
            // 窗口最小化后仅 Activate 不会还原；从托盘抬起时应一并还原并抬到最前。
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Activate();
        }
        catch (Exception error)
        {
            Platform.CrashLog.Record("抬起主窗", error);
        }
    }

    internal static IDisposable InterceptForTest(Action hook)
    {
        var previous = _interceptor;
        _interceptor = hook ?? throw new ArgumentNullException(nameof(hook));
        return new Restore(() => _interceptor = previous);
    }

    private sealed class Restore : IDisposable
    {
        private Action? _undo;

        public Restore(Action undo) => _undo = undo;

        public void Dispose()
        {
            // Clearing the undo before invoking it turns a second Dispose into a no-op, so the
            // previous hook is restored only once.
            var undo = _undo;
            _undo = null;
            undo?.Invoke();
        }
    }
}
