/*
 * Lets the native playback core ask managed code for a fresh playback URL.
 * FFCoreRefreshRegistration allocates a GCHandle to itself and registers the static Cdecl bridge,
 * passing that handle's pointer as userdata. When native code calls the bridge, the bridge
 * recovers the registration from the handle and passes the UTF-8 reason text to the user's
 * handler. The new URL goes back as unmanaged UTF-8 memory owned by the registration, and it stays
 * valid until the next refresh or until Dispose.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Zalbelor.Net.Player.Native;

/// <summary>
/// `[UnmanagedCallersOnly]` 入口必须是 static 方法(没有 this),所以把具体实例的状态挂在
/// GCHandle 指向的注册对象里: userdata 是 `GCHandle.ToIntPtr(registration)`,原生侧需要新的播放地址时
/// 调用本入口 → 解出注册对象 → 转发到用户的处理器。
/// </summary>
internal static class FFCoreCallbacks
{
    /// <summary>Address of <see cref="RefreshBridge"/> handed to ffcore_set_refresh_url_callback.</summary>
    internal static unsafe IntPtr BridgePointer => (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr>)&RefreshBridge;

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    internal static IntPtr RefreshBridge(IntPtr userdata, IntPtr reason)
    {
        // A zero userdata cannot be turned into a GCHandle, so the bridge answers "no new URL"
        // straight away.
        if (userdata == IntPtr.Zero) return IntPtr.Zero;
        try
        {
            var handle = GCHandle.FromIntPtr(userdata);
            if (handle.Target is not FFCoreRefreshRegistration registration) return IntPtr.Zero;
            // A null reason pointer becomes an empty string, so the handler never receives null.
            string reasonText = Marshal.PtrToStringUTF8(reason) ?? string.Empty;
            return registration.Invoke(reasonText);
        }
        catch
        {
            // 托管侧异常绝不能跨过 P/Invoke 边界: 吞掉并当作「没有新地址」而不是崩溃进程。
            return IntPtr.Zero;
        }
    }
}

internal sealed class FFCoreRefreshRegistration : IDisposable
{
    private readonly IntPtr _core;
    private readonly RefreshUrlHandler _handler;
    private GCHandle _self;
    private IntPtr _lastUrl;
    private bool _disposed;

    internal FFCoreRefreshRegistration(IntPtr core, RefreshUrlHandler handler)
    {
        _core = core;
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        // The handle keeps this object reachable while native code holds only an IntPtr to it, and
        // its IntPtr form is the userdata the bridge decodes.
        _self = GCHandle.Alloc(this);
        FFCoreNative.ffcore_set_refresh_url_callback(_core,
            FFCoreCallbacks.BridgePointer,
            GCHandle.ToIntPtr(_self));
    }

    internal IntPtr Invoke(string reason)
    {
        // 上一次交出去的地址在下一次刷新时释放,最后一次在 Dispose 里释放。
        if (_lastUrl != IntPtr.Zero)
        {
            Marshal.FreeCoTaskMem(_lastUrl);
            _lastUrl = IntPtr.Zero;
        }

        // A null or empty result from the handler means no new URL: zero is returned and nothing
        // is kept.
        string? newUrl = _handler.Invoke(reason);
        if (string.IsNullOrEmpty(newUrl))
            return IntPtr.Zero;

        // CoTaskMem memory outlives this call, so the pointer stays readable after the return. It
        // is stored so the next Invoke or Dispose can free it.
        _lastUrl = Marshal.StringToCoTaskMemUTF8(newUrl);
        return _lastUrl;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The callback is cleared before the string and handle are freed, so nothing is released
        // while the bridge is still registered.
        FFCoreNative.ffcore_set_refresh_url_callback(_core, IntPtr.Zero, IntPtr.Zero);
        if (_lastUrl != IntPtr.Zero)
        {
            Marshal.FreeCoTaskMem(_lastUrl);
            _lastUrl = IntPtr.Zero;
        }
        if (_self.IsAllocated) _self.Free();
    }
}
