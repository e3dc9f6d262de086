/*
 * Interop view of a toast notifier. After the three IInspectable slots come Show, Hide and
 * GetSetting in vtable order, so the members must not be reordered. GetSetting writes an int whose
 * values follow NotificationSetting's order. Every call returns an HRESULT instead of throwing.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Talrovik.Desktop.Platform.Notifications.Windows;

[SupportedOSPlatform("windows")]
[ComImport]
[Guid("75927B93-03F3-41EC-91D3-6E5BAC1B38E7")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IToastNotifier
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetIids(out int iidCount, out IntPtr iids);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetRuntimeClassName(out IntPtr className);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetTrustLevel(out int trustLevel);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Show(IntPtr notification);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Hide(IntPtr notification);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetSetting(out int setting);
}
