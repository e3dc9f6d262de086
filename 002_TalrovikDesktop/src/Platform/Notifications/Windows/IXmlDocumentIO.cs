/*
 * Exposes LoadXml on a WinRT XML document so markup can be loaded into it through COM. The xml
 * argument is a raw string handle. The result is an HRESULT the caller must check, and member
 * order mirrors the vtable.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Talrovik.Desktop.Platform.Notifications.Windows;

[SupportedOSPlatform("windows")]
[ComImport]
[Guid("6CD0E74E-EE65-4489-9EBF-CA43E87BA637")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IXmlDocumentIO
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetIids(out int iidCount, out IntPtr iids);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetRuntimeClassName(out IntPtr className);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetTrustLevel(out int trustLevel);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int LoadXml(IntPtr xml);
}
