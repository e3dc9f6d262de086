/*
 * Clears the owner link of a native Windows window by writing a zero handle into its owner slot
 * through user32, choosing the 64-bit or 32-bit entry point by pointer size. A test hook set with
 * InterceptForTest replaces the whole call until the returned object is disposed, which restores
 * the previous hook. On other platforms, or without a usable HWND, nothing happens.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace Talrovik.Desktop;

/// <summary>
/// Detaches a native window from its owner window.
/// </summary>
internal static class NativeWindowOwner
{
    /// <summary>
    /// Win32 index of the window's owner handle (GWLP_HWNDPARENT).
    /// </summary>
    private const int GwlpHwndParent = -8;
    private const string HwndDescriptor = "HWND";

    private static Action<Window>? _interceptor;

    public static void Detach(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // A hook takes priority over the platform checks, so tests exercise Detach on any OS.
        if (_interceptor is { } hook)
        {
            hook(window);

            return;
        }

        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var handle = window.TryGetPlatformHandle();
        if (handle is null
            || handle.HandleDescriptor != HwndDescriptor
            || handle.Handle == IntPtr.Zero)
        {
            return;
        }

        try
        {
            // An 8-byte pointer means a 64-bit process, which uses the Ptr variant.
            if (IntPtr.Size == 8)
            {
                SetWindowLongPtrW(handle.Handle, GwlpHwndParent, IntPtr.Zero);
            }
            else
            {
                SetWindowLongW(handle.Handle, GwlpHwndParent, 0);
            }
        }
        catch (Exception)
        {
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowLongPtrW(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLongW(IntPtr hWnd, int nIndex, int dwNewLong);

    internal static IDisposable InterceptForTest(Action<Window> hook)
    {
        ArgumentNullException.ThrowIfNull(hook);
        // Saving the prior hook lets nested intercepts unwind in reverse order on dispose.
        var previous = _interceptor;
        _interceptor = hook;

        return new Restore(previous);
    }

    private sealed class Restore : IDisposable
    {
        private readonly Action<Window>? previous;

        public Restore(Action<Window>? previous) => this.previous = previous;

        public void Dispose() => _interceptor = this.previous;
    }
}
