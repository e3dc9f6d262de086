using System;
using System.Runtime.InteropServices;

namespace Zalbelor.Net.Player.Native;

/// <summary>
/// VobSub (.idx/.sub DVD bitmap subtitles) renderer wrapping <c>ffext_vobsub_*</c> in FFCore.
/// <para>
/// As a <see cref="SafeHandle"/>, the native object is released through
/// <see cref="FFCoreNative.ffext_vobsub_free"/> once the handle is disposed or finalized.
/// </para>
/// </summary>
internal sealed class FFExtVobSubHandle : SafeHandle
{
    internal FFExtVobSubHandle() : base(IntPtr.Zero, true) { }

    public override bool IsInvalid => handle == IntPtr.Zero;

    /// <summary>Returns null for empty .sub data or when the native create fails.</summary>
    internal static unsafe FFExtVobSubHandle? TryCreate(ReadOnlySpan<byte> sub, ReadOnlySpan<byte> idx)
    {
        // Empty .sub data has no pinnable element, so it is rejected before pinning; an empty .idx
        // is passed on as a null pointer instead.
        if (sub.IsEmpty) return null;
        // The resolver must be installed before the first FFCore P/Invoke, or the default loader
        // search would run without the bundled probe.
        NativeLibraryLoader.EnsureRegistered();
        IntPtr h;
        fixed (byte* subPtr = &sub.GetPinnableReference())
        fixed (byte* idxPtr = &idx.GetPinnableReference())
            h = FFCoreNative.ffext_vobsub_create(subPtr, (nuint)sub.Length, idx.IsEmpty ? null : idxPtr, (nuint)idx.Length);
        if (h == IntPtr.Zero) return null;
        var wrapper = new FFExtVobSubHandle();
        wrapper.SetHandle(h);
        return wrapper;
    }

    /// <summary>No-hit / invalid handle → <c>false</c> with <paramref name="frame"/> null
    /// (negative render codes map to false).</summary>
    internal unsafe bool TryRender(long nowMs, out ExtSubtitleFrame? frame)
    {
        frame = null;
        if (IsInvalid) return false;
        FFRawFrame rendered = default;
        int hit = 0;
        int rc = FFCoreNative.ffext_vobsub_render_raw(handle, nowMs, &rendered, &hit);
        // A negative return code and a zero hit flag are both treated as nothing to show at this
        // time.
        if (rc < 0 || hit == 0) return false;
        // The native frame is copied into a managed frame, so the result does not depend on the
        // native buffer after this call.
        frame = ExtSubtitleFrame.CopyFrom(in rendered);
        return true;
    }

    protected override bool ReleaseHandle()
    {
        // Called at most once by SafeHandle, and only for a handle that is not invalid.
        FFCoreNative.ffext_vobsub_free(handle);
        return true;
    }
}
