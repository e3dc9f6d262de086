/*
 * COM interop view of the WinRT toast notification factory. The interface is IUnknown-based, with
 * the three IInspectable methods declared first so the vtable order matches. PreserveSig hands
 * back raw HRESULTs, which callers must check. CreateToastNotification takes its content as a raw
 * pointer.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Talrovik.Desktop.Platform.Notifications.Windows;

[SupportedOSPlatform("windows")]
[ComImport]
[Guid("04124B20-82C6-4229-B109-FD9ED4662B53")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IToastNotificationFactory
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetIids(out int iidCount, out IntPtr iids);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetRuntimeClassName(out IntPtr className);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetTrustLevel(out int trustLevel);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int CreateToastNotification(IntPtr content, out IntPtr notification);
}
