/*
 * Interop declaration of the toast manager's static methods, which are reached through an
 * activation factory rather than an instance. After the IInspectable slots come methods that
 * create a notifier, optionally for an app id passed as a string handle. A further method fetches
 * template content as a raw pointer. Each method returns its HRESULT unchanged.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Talrovik.Desktop.Platform.Notifications.Windows;

[SupportedOSPlatform("windows")]
[ComImport]
[Guid("50AC103F-D235-4598-BBEF-98FE4D1A3AD4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IToastNotificationManagerStatics
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetIids(out int iidCount, out IntPtr iids);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetRuntimeClassName(out IntPtr className);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetTrustLevel(out int trustLevel);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int CreateToastNotifier(out IntPtr notifier);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int CreateToastNotifierWithId(IntPtr applicationId, out IntPtr notifier);
    /// <summary>
    /// templateType is a plain int, so callers pass the template's numeric value.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetTemplateContent(int templateType, out IntPtr xmlDocument);
}
