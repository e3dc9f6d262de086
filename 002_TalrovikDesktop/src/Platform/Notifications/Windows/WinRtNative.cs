/*
 * Native entry points from combase.dll and shell32.dll. They initialize WinRT on the thread,
 * create and free HSTRINGs, and get activation factories or instances. They also set or read the
 * process AppUserModelID. An HSTRING made by WindowsCreateString has to be freed with
 * WindowsDeleteString once the call that used it returns. The constants are the multithreaded init
 * mode and two HRESULTs a RoInitialize caller may need to accept.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Talrovik.Desktop.Platform.Notifications.Windows;

[SupportedOSPlatform("windows")]
internal static class WinRtNative
{
    internal const int RoInitMultithreaded = 1;

    /// <summary>
    /// S_FALSE: RoInitialize reports that the thread was already initialized.
    /// </summary>
    internal const int SFalse = 1;
    /// <summary>
    /// RPC_E_CHANGED_MODE: the thread is already initialized in a different apartment mode.
    /// </summary>
    internal const int RpcEChangedMode = unchecked((int)0x80010106);

    [DllImport("combase.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int RoInitialize(int initType);

    /// <summary>
    /// length is the character count of sourceString, and the handle comes back in hstring.
    /// </summary>
    [DllImport("combase.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    internal static extern int WindowsCreateString(
        [MarshalAs(UnmanagedType.LPWStr)] string sourceString, int length, out IntPtr hstring);

    [DllImport("combase.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int WindowsDeleteString(IntPtr hstring);

    [DllImport("combase.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int RoGetActivationFactory(IntPtr activatableClassId, ref Guid iid, out IntPtr factory);

    [DllImport("combase.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int RoActivateInstance(IntPtr activatableClassId, out IntPtr instance);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    internal static extern int SetCurrentProcessExplicitAppUserModelID(
        [MarshalAs(UnmanagedType.LPWStr)] string? appId);

    /// <summary>
    /// appId receives a native wide string pointer, not a managed string.
    /// </summary>
    [DllImport("shell32.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int GetCurrentProcessExplicitAppUserModelID(out IntPtr appId);
}
