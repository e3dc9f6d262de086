/*
 * Wraps two native subtitle renderers, one built from text content sized to a frame and one from
 * raw PGS bytes, in SafeHandle subclasses so each native instance is freed through its free call
 * on dispose or finalization. TryCreate pins the input, calls the native constructor and returns
 * null on unusable input or a zero pointer. TryRender asks for the frame at a time in milliseconds
 * and copies it into an ExtSubtitleFrame.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Zalbelor.Net.Player.Native;

internal sealed class FFExtAssHandle : SafeHandle
{
    internal FFExtAssHandle()
        : base(IntPtr.Zero, true) { }

    public override bool IsInvalid => handle == IntPtr.Zero;

    internal static FFExtAssHandle? TryCreate(string content, int frameWidth, int frameHeight)
    {
        ArgumentNullException.ThrowIfNull(content);
        // A non-positive frame size yields null before any encoding or native call.
        if (frameWidth <= 0 || frameHeight <= 0)
            return null;

        var utf8 = Encoding.UTF8.GetBytes(content);
        if (utf8.Length == 0)
            return null;

        // The native library is registered before the first FFCoreNative call.
        NativeLibraryLoader.EnsureRegistered();

        IntPtr ptr;
        unsafe
        {
            // The array stays pinned only for the create call; length is passed explicitly, with
            // no terminator.
            fixed (byte* p = utf8)
                ptr = FFCoreNative.ffext_ass_create(p, (nuint)utf8.Length, frameWidth, frameHeight);
        }

        if (ptr == IntPtr.Zero)
            return null;

        var handle = new FFExtAssHandle();
        // A zero pointer never reaches SetHandle, and SafeHandle skips ReleaseHandle while
        // IsInvalid is true.
        handle.SetHandle(ptr);
        return handle;
    }

    internal unsafe bool TryRender(long nowMs, out ExtSubtitleFrame? frame)
    {
        frame = null;
        if (IsInvalid)
            return false;

        FFRawFrame raw = default;
        var has = 0;
        // A negative status means failure and has == 0 means nothing to show at nowMs; both return
        // false with frame left null.
        if (FFCoreNative.ffext_ass_render_raw(handle, nowMs, &raw, &has) < 0
            || has == 0)
            return false;

        frame = ExtSubtitleFrame.CopyFrom(in raw);
        return true;
    }

    protected override bool ReleaseHandle()
    {
        FFCoreNative.ffext_ass_free(handle);
        return true;
    }
}

internal sealed class FFExtPgsHandle : SafeHandle
{
    internal FFExtPgsHandle()
        : base(IntPtr.Zero, true) { }

    public override bool IsInvalid => handle == IntPtr.Zero;

    internal static FFExtPgsHandle? TryCreate(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty)
            return null;

        NativeLibraryLoader.EnsureRegistered();

        IntPtr ptr;
        unsafe
        {
            fixed (byte* p = data)
                ptr = FFCoreNative.ffext_pgs_create(p, (nuint)data.Length);
        }

        if (ptr == IntPtr.Zero)
            return null;

        var handle = new FFExtPgsHandle();
        handle.SetHandle(ptr);
        return handle;
    }

    internal unsafe bool TryRender(long nowMs, out ExtSubtitleFrame? frame)
    {
        frame = null;
        if (IsInvalid)
            return false;

        FFRawFrame raw = default;
        var has = 0;
        // Same result contract as the text renderer's TryRender.
        if (FFCoreNative.ffext_pgs_render_raw(handle, nowMs, &raw, &has) < 0
            || has == 0)
            return false;

        frame = ExtSubtitleFrame.CopyFrom(in raw);
        return true;
    }

    protected override bool ReleaseHandle()
    {
        FFCoreNative.ffext_pgs_free(handle);
        return true;
    }
}
