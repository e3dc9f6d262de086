using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;

namespace Talrovik.Desktop.Platform;

/// <summary>
/// <c>X11WindowGroup.Join</c>: on X11 every joined window names the first one as its WM_HINTS
/// window group, so the window manager treats the app's windows as one application.
/// </summary>
public static class X11WindowGroup
{
    /// <summary>
    /// The flags bit that tells the window manager window_group is set.
    /// </summary>
    private const long WindowGroupHint = 1L << 6;
    /// <summary>
    /// One Xlib connection, opened on the first Opened event and shared by every joined window for
    /// the rest of the process.
    /// </summary>
    private static IntPtr _display;
    private static IntPtr _leader;

    public static readonly AttachedProperty<bool> JoinProperty =
        AvaloniaProperty.RegisterAttached<Window, bool>("Join", typeof(X11WindowGroup));

    static X11WindowGroup()
    {
        // Clearing the property detaches the handler. On platforms other than Linux it is never
        // attached.
        JoinProperty.Changed.AddClassHandler<Window>((window, e) =>
        {
            if (e.NewValue is true && OperatingSystem.IsLinux()) window.Opened += OnOpened;
            else window.Opened -= OnOpened;
        });
    }

    public static bool GetJoin(Window window) => window.GetValue(JoinProperty);

    public static void SetJoin(Window window, bool value) => window.SetValue(JoinProperty, value);

    private static void OnOpened(object? sender, EventArgs e)
    {
        // Only X11 handles are touched. Windows with any other handle descriptor are left as they
        // are.
        if (sender is not Window window || window.TryGetPlatformHandle() is not { HandleDescriptor: "XID" } handle) return;
        try
        {
            if (_display == IntPtr.Zero) _display = XOpenDisplay(IntPtr.Zero);
            if (_display == IntPtr.Zero) return;
            // The first window to open becomes the leader for all later ones. The field is never
            // reset, even if that window closes.
            if (_leader == IntPtr.Zero) _leader = handle.Handle;
            var hints = XGetWMHints(_display, handle.Handle);
            // Existing hints are copied so that only the group fields change. Without any, a
            // zeroed struct carrying just the group flag is written.
            var value = hints == IntPtr.Zero ? new XWMHints() : Marshal.PtrToStructure<XWMHints>(hints);
            // XGetWMHints allocates the struct, so it is freed once copied.
            if (hints != IntPtr.Zero) XFree(hints);
            value.flags |= (IntPtr)WindowGroupHint;
            value.window_group = _leader;
            XSetWMHints(_display, handle.Handle, ref value);
            // This connection runs no event loop, so the request is flushed now rather than left
            // buffered.
            XFlush(_display);
        }
        catch (DllNotFoundException)
        {
            // No Xlib: nothing to group.
        }
    }

    /// <summary>
    /// Field order and widths must match Xlib's XWMHints. flags and the XID fields are C long,
    /// hence IntPtr.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XWMHints
    {
        public IntPtr flags;
        public int input;
        public int initial_state;
        public IntPtr icon_pixmap;
        public IntPtr icon_window;
        public int icon_x;
        public int icon_y;
        public IntPtr icon_mask;
        public IntPtr window_group;
    }

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(IntPtr displayName);

    [DllImport("libX11.so.6")]
    private static extern IntPtr XGetWMHints(IntPtr display, IntPtr window);

    [DllImport("libX11.so.6")]
    private static extern int XSetWMHints(IntPtr display, IntPtr window, ref XWMHints hints);

    [DllImport("libX11.so.6")]
    private static extern int XFlush(IntPtr display);

    [DllImport("libX11.so.6")]
    private static extern int XFree(IntPtr data);
}
