/*
 * Shows Windows toast notifications and reads the per-app notification setting by calling WinRT
 * through raw COM pointers. Each operation activates the factory or object it needs and wraps a
 * pointer in a runtime-callable wrapper only for one call. It then drops that wrapper and releases
 * the raw pointers in finally blocks. Availability is probed once and cached under a lock, and a
 * show that fails with an interop exception flips it to false, after which shows return early.
 * Static helpers set the process AppUserModelID and write the per-user registry identity that
 * toasts display. WinRT initialization is tracked per thread.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using Talrovik.Desktop.Features.Settings;
using Microsoft.Win32;

namespace Talrovik.Desktop.Platform.Notifications.Windows;

/// <summary>
/// Windows <see cref="ISystemNotifier"/>：经 WinRT <c>Windows.UI.Notifications</c> 投送 toast。
/// 激活工厂与 <c>Windows.Data.Xml.Dom.XmlDocument</c> 以裸 COM 指针取得，元素方法经 RCW 调用；
/// 指针在各方法的 try/finally 中逆序释放。XML 载荷由 <see cref="ToastXml"/> 生成。
///
/// <para><see cref="IsAvailable"/> 仅探测能否创建 notifier（不发真实 toast），并缓存首次结果。
/// <see cref="ShowAsync"/> 经线程池执行，不阻塞 UI 线程；互操作失败时标记为不可用。</para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsToastNotifier : ISystemNotifier, ISystemNotificationAuthority
{
    /// <summary>未打包运行时采用的 AppUserModelId。</summary>
    public const string DefaultAppUserModelId = "soldato.Talrovik.Desktop";

    // WinRT 运行时类名。
    private const string ToastNotificationManagerClass = "Windows.UI.Notifications.ToastNotificationManager";
    /// <summary>
    /// The runtime class names are converted to HSTRINGs for factory lookup and activation.
    /// </summary>
    private const string ToastNotificationClass = "Windows.UI.Notifications.ToastNotification";
    private const string XmlDocumentClass = "Windows.Data.Xml.Dom.XmlDocument";

    // 接口 IID：前两个为固定值，其余取自投影接口类型。
    private static readonly Guid IidXmlDocument = new("F7F3A506-1E87-42D6-BCFB-B8C809FA5494");
    private static readonly Guid IidToastNotification = new("997E2675-059E-4E60-8B06-1760917C8B80");
    /// <summary>
    /// These IIDs are read from the Guid of the interop interface types, so QueryInterface and
    /// factory requests use whatever those declarations carry.
    /// </summary>
    private static readonly Guid IidToastNotificationManagerStatics =
        typeof(IToastNotificationManagerStatics).GUID;
    private static readonly Guid IidToastNotificationFactory =
        typeof(IToastNotificationFactory).GUID;
    private static readonly Guid IidXmlDocumentIo =
        typeof(IXmlDocumentIO).GUID;

    // 每线程一次性的 WinRT 初始化
    [ThreadStatic]
    private static bool _roInitialized;

    /// <summary>
    /// This id is passed to CreateToastNotifierWithId, so toasts are attributed to it rather than
    /// to the executable.
    /// </summary>
    private readonly string _appUserModelId;

    // IsAvailable 缓存；仅在锁内读写
    private bool? _available;
    /// <summary>
    /// The lock guards _available and keeps the probe and ShowCore's availability check from
    /// interleaving.
    /// </summary>
    private readonly Lock _gate = new();

    /// <param name="appUserModelId">AUMID；为空时用未打包运行时的默认值
    /// <see cref="DefaultAppUserModelId"/>。</param>
    public WindowsToastNotifier(string? appUserModelId = null)
    {
        _appUserModelId = string.IsNullOrEmpty(appUserModelId) ? DefaultAppUserModelId : appUserModelId;
    }

    /// <summary>
    /// The first read creates and releases a notifier as a probe, and caches the result, true or
    /// false. ShowCore can later turn a cached true into false, but nothing here sets it back to
    /// true.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            lock (_gate)
            {
                // 探测不展示通知
                if (_available is { } known) return known;
                var ok = TryCreateNotifier(out var notifier);
                // ReleaseComObject skips a zero pointer, so releasing after a failed probe does
                // nothing.
                ReleaseComObject(notifier);
                _available = ok;
                return ok;
            }
        }
    }

    /// <summary>
    /// 仅设置当前进程的显式 AppUserModelID；已有显式 AUMID 时不做改动。
    /// </summary>
    public static bool EnsureAppUserModelId(string? appUserModelId = null)
    {
        if (!OperatingSystem.IsWindows()) return false;

        try
        {
            // 已有显式 AUMID 则 no-op（返回 false）；仅首次设置。
            var existing = WinRtNative.GetCurrentProcessExplicitAppUserModelID(out var current);
            if (existing >= 0 && current != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(current);
                return false;
            }

            // Returns true only for a success HRESULT, that is, when the value is zero or above.
            return WinRtNative.SetCurrentProcessExplicitAppUserModelID(
                string.IsNullOrEmpty(appUserModelId) ? DefaultAppUserModelId : appUserModelId) >= 0;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// 在 HKCU 下写入 AUMID 的显示名与图标（已一致则不写），并清除平台缓存键；写入成功返回 <c>true</c>。
    /// </summary>
    public static bool EnsureAppIdentity(string? appUserModelId = null)
    {
        if (!OperatingSystem.IsWindows()) return false;

        // When no logo could be extracted the icon URI is null, and then only the display name is
        // compared and written.
        var key = ToastAppIdentity.KeyPath(appUserModelId);
        var iconUri = ToastLogoAsset.EnsureExtracted();

        try
        {
            using (var existing = Registry.CurrentUser.OpenSubKey(key))
            {
                // If both values already match, nothing is written and false is returned, so a
                // true result always means the registry changed.
                if (Matches(existing, "DisplayName", "115生活")
                    && (iconUri is null || Matches(existing, "IconUri", iconUri)))
                {
                    return false;
                }
            }

            using (var created = Registry.CurrentUser.CreateSubKey(key, writable: true))
            {
                if (created is null) return false;
                created.SetValue("DisplayName", "115生活", RegistryValueKind.String);
                if (iconUri is not null) created.SetValue("IconUri", iconUri, RegistryValueKind.String);
            }

            // The platform cache key is deleted only after a write; a missing key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(
                ToastAppIdentity.PlatformCacheKeyPath(appUserModelId), throwOnMissingSubKey: false);
            return true;
        }
        catch (Exception ex) when (
            ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException)
        {
            return false;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool Matches(RegistryKey? key, string valueName, string expected)
    {
        // Only a string value that is ordinally equal counts; a missing key, a missing value or a
        // non-string value does not match.
        return key?.GetValue(valueName) is string value
            && string.Equals(value, expected, StringComparison.Ordinal);
    }

    public Task ShowAsync(SystemNotification notification, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(notification);
        // A token that is already cancelled returns a completed task without touching WinRT.
        return ct.IsCancellationRequested ? Task.CompletedTask : ShowAsyncCore(notification, ct);
    }

    private async Task ShowAsyncCore(SystemNotification notification, CancellationToken ct)
    {
        // 有图标别名时优先使用渲染出的文件图标，否则回落到应用 logo。
        var fileRenderedPath = await ToastFileIconAsset
            .EnsureRenderedAsync(notification.IconName)
            .ConfigureAwait(false);
        // The app logo is used when no file icon was rendered for the notification's icon name.
        var imagePath = fileRenderedPath ?? ToastLogoAsset.EnsureExtracted();
        if (ct.IsCancellationRequested) return;

        // WinRT 激活放入线程池（不阻塞 UI 线程）
        await Task.Run(() => ShowCore(notification, imagePath), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 把 <paramref name="notification"/> 投送到操作中心。裸指针在 finally 中逆序释放
    /// （toast → XmlDocument → notifier）。失败仅抑制异常：互操作失败时把 <see cref="_available"/>
    /// 置为 <c>false</c>。
    /// </summary>
    private void ShowCore(SystemNotification notification, string imagePath)
    {
        // Every pointer starts at zero so the finally block can release exactly what was obtained
        // before an early return or an exception.
        var notifierPointer = IntPtr.Zero;
        var xmlIoPointer = IntPtr.Zero;
        var xmlPointer = IntPtr.Zero;
        var toastDefaultPointer = IntPtr.Zero;
        var toastPointer = IntPtr.Zero;
        try
        {
            lock (_gate)
            {
                // 不可用则静默
                if (_available is false) return;
                // A null cache, meaning IsAvailable was never read, still goes on to create a
                // notifier here.
                if (!TryCreateNotifier(out notifierPointer)) return;
            }

            // These early returns do not mark the notifier unavailable; only exceptions matching
            // IsInteropFailure do.
            if (!TryLoadXmlDocument(ToastXml.Build(notification, imagePath), out xmlIoPointer, out xmlPointer)) return;
            if (!TryCreateToast(xmlPointer, out toastDefaultPointer, out toastPointer)) return;

            // show 经 RCW 调用
            var notifier = (IToastNotifier)Marshal.GetObjectForIUnknown(notifierPointer);
            try
            {
                notifier.Show(toastPointer);
            }
            finally
            {
                ReleaseRcwRef(notifier);
            }
        }
        catch (Exception ex) when (IsInteropFailure(ex))
        {
            lock (_gate) _available = false;
        }
        finally
        {
            // Pointers are released in the reverse order of acquisition. Each toast and XML
            // pointer holds its own reference, including the AddRef'd case where a failed QI
            // reused the same pointer.
            ReleaseComObject(toastPointer);
            ReleaseComObject(toastDefaultPointer);
            ReleaseComObject(xmlPointer);
            ReleaseComObject(xmlIoPointer);
            ReleaseComObject(notifierPointer);
        }
    }

    /// <summary>
    /// The token only keeps the pool task from starting; GetSettingsCore itself ignores it.
    /// </summary>
    public Task<SystemNotificationSettings> GetSettingsAsync(CancellationToken ct = default) =>
        Task.Run(GetSettingsCore, ct);

    /// <summary>
    /// 读取 toast notifier 的 per-app 开关态：<see cref="IToastNotifier.GetSetting"/> 返回 0 视为已授权，其余视为拒绝。
    /// 读设置失败同样抑制异常，回落"已授权"——不误报降级。
    /// </summary>
    private SystemNotificationSettings GetSettingsCore()
    {
        var notifierPointer = IntPtr.Zero;
        try
        {
            if (!TryCreateNotifier(out notifierPointer))
            {
                return Authorized(); // 不可用时不误报降级
            }

            var notifier = (IToastNotifier)Marshal.GetObjectForIUnknown(notifierPointer);
            try
            {
                // A negative HRESULT means the setting could not be read.
                if (notifier.GetSetting(out var settingsNumeric) < 0)
                {
                    return Authorized(); // 读设置失败不误报降级
                }

                // 设置值 0 ⇒ 已启用；其余 ⇒ 拒绝
                return settingsNumeric == 0
                    ? Authorized()
                    : new SystemNotificationSettings(
                        SystemNotificationAuthorization.Denied,
                        AlertEnabled: false, SoundEnabled: false);
            }
            finally
            {
                ReleaseRcwRef(notifier);
            }
        }
        catch (Exception ex) when (IsInteropFailure(ex))
        {
            return Authorized();
        }
        finally
        {
            ReleaseComObject(notifierPointer);
        }
    }

    /// <summary>Windows 无系统授权弹窗：实质为读取当前设置。</summary>
    public async Task<bool> RequestAuthorizationAsync(CancellationToken ct = default)
    {
        // No prompt is shown. Because every read failure maps to Authorized, this returns false
        // only when the setting reads nonzero.
        var settings = await GetSettingsAsync(ct).ConfigureAwait(false);
        return settings.Authorization == SystemNotificationAuthorization.Authorized;
    }

    /// <summary>
    /// 打开 Windows 通知设置页（<c>ms-settings:notifications</c>），在线程池上执行。
    /// </summary>
    public void OpenSystemNotificationSettings() => _ = Task.Run(OpenSystemNotificationSettingsCore);

    /// <summary>
    /// UseShellExecute is needed so the ms-settings URI is handed to its protocol handler; the
    /// using only disposes the local Process object.
    /// </summary>
    private static void OpenSystemNotificationSettingsCore()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("ms-settings:notifications")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (
            ex is System.ComponentModel.Win32Exception
            || ex is InvalidOperationException
            || ex is PlatformNotSupportedException)
        {
            // 无法打开设置页时忽略
        }
    }

    /// <summary>读取失败或不可用时的回落值：已授权且全部开启。</summary>
    private static SystemNotificationSettings Authorized() =>
        new(SystemNotificationAuthorization.Authorized,
            AlertEnabled: true, SoundEnabled: true);

    /// <summary>
    /// These types count as WinRT being unusable; any other exception escapes the callers' catch
    /// filters.
    /// </summary>
    private static bool IsInteropFailure(Exception ex) =>
        ex is COMException or InvalidCastException or DllNotFoundException
        or EntryPointNotFoundException or MarshalDirectiveException or NotSupportedException;

    /// <summary>
    /// 每线程一次性 <c>RoInitialize(RO_INIT_MULTITHREADED)</c>；<c>RPC_E_CHANGED_MODE</c> 视为已初始化。
    /// </summary>
    private static bool EnsureRoInitialized()
    {
        // The flag is per thread, so each thread pays for RoInitialize once; nothing resets it.
        if (_roInitialized)
        {
            return true;
        }

        var hr = WinRtNative.RoInitialize(1); // RO_INIT_MULTITHREADED = 1
        // hr >= 0 covers both S_OK and S_FALSE, where S_FALSE means the thread was already
        // initialized.
        if (hr >= 0 || hr == 1 || hr == WinRtNative.RpcEChangedMode)
        {
            _roInitialized = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// 取 WinRT 运行时类的激活工厂（指定 IID 的裸指针）。
    /// </summary>
    private static bool TryGetActivationFactory(string runtimeClass, Guid iid, out IntPtr factory)
    {
        // factory stays zero on every false return; on true it holds a reference that the caller
        // must release.
        factory = IntPtr.Zero;
        if (!EnsureRoInitialized()) return false;

        IntPtr hstring = IntPtr.Zero;
        try
        {
            // WindowsCreateString takes its length in UTF-16 code units, which is what
            // string.Length gives.
            if (WinRtNative.WindowsCreateString(runtimeClass, runtimeClass.Length, out hstring) < 0) return false;
            return WinRtNative.RoGetActivationFactory(hstring, ref iid, out factory) >= 0
                && factory != IntPtr.Zero;
        }
        finally
        {
            // The HSTRING is deleted whether or not the factory lookup succeeded.
            if (hstring != IntPtr.Zero) WinRtNative.WindowsDeleteString(hstring);
        }
    }

    /// <summary>
    /// 经 WinRT <c>ToastNotificationManager</c> 工厂为本实例的 AUMID 创建 <c>IToastNotifier</c>。
    /// </summary>
    private bool TryCreateNotifier(out IntPtr notifier)
    {
        // The caller owns the returned pointer and releases it even on a false result, which does
        // nothing when the pointer is zero.
        notifier = IntPtr.Zero;
        var factory = IntPtr.Zero;
        var hstring = IntPtr.Zero;
        try
        {
            if (!TryGetActivationFactory(ToastNotificationManagerClass, IidToastNotificationManagerStatics,
                    out factory))
            {
                return false;
            }

            if (WinRtNative.WindowsCreateString(
                    _appUserModelId, _appUserModelId.Length, out hstring) < 0) return false;

            // The statics wrapper lives only for this one call, and the raw factory pointer is
            // released separately in finally.
            var statics = (IToastNotificationManagerStatics)Marshal.GetObjectForIUnknown(factory);
            try
            {
                return statics.CreateToastNotifierWithId(hstring, out notifier) >= 0
                    && notifier != IntPtr.Zero;
            }
            finally
            {
                ReleaseRcwRef(statics);
            }
        }
        catch (Exception ex) when (IsInteropFailure(ex))
        {
            return false;
        }
        finally
        {
            if (hstring != IntPtr.Zero) WinRtNative.WindowsDeleteString(hstring);
            ReleaseComObject(factory);
        }
    }

    /// <summary>
    /// 激活 <c>Windows.Data.Xml.Dom.XmlDocument</c> 并取其 <c>IXmlDocumentIO</c>/<c>IXmlDocument</c> 指针，
    /// 经 <see cref="IXmlDocumentIO"/> RCW 将 XML 载荷加载进文档。
    /// </summary>
    private static bool TryLoadXmlDocument(
        string xml, out IntPtr documentIo, out IntPtr documentDefault)
    {
        documentIo = IntPtr.Zero;
        documentDefault = IntPtr.Zero;
        var instance = IntPtr.Zero;
        var hstring = IntPtr.Zero;
        var xmlHstring = IntPtr.Zero;
        try
        {
            // RoActivateInstance uses the class's default constructor; the class-name HSTRING is
            // freed in finally.
            if (!EnsureRoInitialized()
                || WinRtNative.WindowsCreateString(XmlDocumentClass, XmlDocumentClass.Length, out hstring) < 0
                || WinRtNative.RoActivateInstance(hstring, out instance) < 0
                || instance == IntPtr.Zero)
            {
                return false;
            }

            var ioIid = IidXmlDocumentIo;
            // Both out pointers belong to the caller, which releases them even when this method
            // returns false partway through.
            if (Marshal.QueryInterface(instance, in ioIid, out documentIo) < 0) return false;

            var docIid = IidXmlDocument;
            // QI 失败时复用激活得到的实例指针
            if (Marshal.QueryInterface(instance, in docIid, out documentDefault) < 0)
            {
                documentDefault = instance; // 同一 IInspectable，直接复用
                // The extra reference balances the separate releases of documentDefault by the
                // caller and of instance in finally.
                Marshal.AddRef(instance);
            }

            if (WinRtNative.WindowsCreateString(xml, xml.Length, out xmlHstring) < 0) return false;

            var xmlIo = (IXmlDocumentIO)Marshal.GetObjectForIUnknown(documentIo);
            try
            {
                return xmlIo.LoadXml(xmlHstring) >= 0;
            }
            finally
            {
                ReleaseRcwRef(xmlIo);
            }
        }
        catch (Exception ex) when (IsInteropFailure(ex))
        {
            return false;
        }
        finally
        {
            if (xmlHstring != IntPtr.Zero) WinRtNative.WindowsDeleteString(xmlHstring);
            if (hstring != IntPtr.Zero) WinRtNative.WindowsDeleteString(hstring);
            // Only the activation reference is dropped here; the QueryInterface results keep their
            // own references.
            ReleaseComObject(instance);
        }
    }

    /// <summary>
    /// 经 WinRT <c>ToastNotificationFactory</c> 创建 <c>ToastNotification</c>，并 QI 出其 <c>IToastNotification</c> 指针。
    /// </summary>
    private static bool TryCreateToast(
        IntPtr xmlDocument, out IntPtr toast, out IntPtr toastDefault)
    {
        toast = IntPtr.Zero;
        toastDefault = IntPtr.Zero;
        var factory = IntPtr.Zero;
        try
        {
            if (!TryGetActivationFactory(ToastNotificationClass, IidToastNotificationFactory, out factory))
            {
                return false;
            }

            var toastFactory = (IToastNotificationFactory)Marshal.GetObjectForIUnknown(factory);
            try
            {
                // CreateToastNotification takes the IXmlDocument pointer, which is why
                // TryLoadXmlDocument also returns documentDefault.
                if (toastFactory.CreateToastNotification(xmlDocument, out toast) < 0
                    || toast == IntPtr.Zero)
                {
                    return false;
                }
            }
            finally
            {
                ReleaseRcwRef(toastFactory);
            }

            var toastIid = IidToastNotification;
            // QI 失败时复用创建得到的指针
            if (Marshal.QueryInterface(toast, in toastIid, out toastDefault) < 0)
            {
                toastDefault = toast; // 同一 IInspectable，直接复用
                // The added reference lets the caller release toast and toastDefault
                // independently.
                Marshal.AddRef(toast);
            }

            return true;
        }
        catch (Exception ex) when (IsInteropFailure(ex))
        {
            return false;
        }
        finally
        {
            ReleaseComObject(factory);
        }
    }

    /// <summary>
    /// Drops one reference from a raw pointer; a zero pointer means nothing was obtained.
    /// </summary>
    private static void ReleaseComObject(IntPtr pointer)
    {
        if (pointer != IntPtr.Zero) Marshal.Release(pointer);
    }

    /// <summary>释放 RCW 持有的引用。</summary>
    private static void ReleaseRcwRef(object rcw)
    {
        // Decrements the wrapper's count right away rather than waiting for finalization,
        // releasing the underlying COM reference once the count reaches zero.
        Marshal.ReleaseComObject(rcw);
    }
}
