using System.Runtime.InteropServices;

namespace Zalbelor.Net.Player.Native;

internal sealed partial class FFCoreHandle
{
    /// <summary>
    /// 把 native 帧拷到托管平面（轮换 FrameBufferSets 组缓冲，复用同尺寸数组）；plane0 指针原样保留给 BGRA 快路径。
    /// Planes after the first are 4:2:0 chroma planes, so they hold (h+1)/2 rows.
    /// </summary>
    private unsafe RawVideoFrame SnapshotRawFrame(FFRawFrame* raw, double pts, int colorMode)
    {
        // The plane pointers are indexed as a contiguous array starting at plane0, which relies on
        // the layout of FFRawFrame.
        var src = &raw->plane0;
        int count = 0;
        while (count < 4 && src[count] != IntPtr.Zero && raw->stride[count] > 0) count++;

        // One set is reused every FrameBufferSets snapshots. Plane arrays handed out earlier are
        // overwritten then, so consumers must be done with a frame before that many newer ones.
        var set = _frameBufs[_frameBufSet] ??= new byte[4][];
        _frameBufSet = (_frameBufSet + 1) % FrameBufferSets;
        var planes = new byte[count][];
        var strides = new int[count];
        for (int i = 0; i < count; i++)
        {
            // Chroma rows round up, for example h 1081 gives 541 rows.
            int rows = i == 0 ? raw->h : (raw->h + 1) / 2;
            // The stride includes padding, for example a 2048 stride with 1080 rows copies
            // 2,211,840 bytes.
            int len = raw->stride[i] * rows;
            // A new array is allocated only when the plane length changes, so equal-sized frames
            // reuse buffers.
            if (set[i] is not { } buf || buf.Length != len) set[i] = buf = new byte[len];
            Marshal.Copy(src[i], buf, 0, len);
            planes[i] = buf;
            strides[i] = raw->stride[i];
        }

        // NativePlane0 points into native memory, not into the copied planes.
        return new RawVideoFrame
        {
            NativePlane0 = raw->plane0,
            NativeStride0 = raw->stride[0],
            Planes = planes,
            Strides = strides,
            PtsSec = pts,
            Width = raw->w,
            Height = raw->h,
            PixFmt = raw->pix_fmt,
            ColorMode = colorMode
        };
    }

    /// <summary>开关 GPU 共享纹理输出（LUID 取前 8 字节）；旧版库无此符号时返回 -1。</summary>
    internal unsafe int SetGpuOutput(byte[] deviceLuid, bool useNtHandle, int maxWidth, int maxHeight, bool enable)
    {
        var cfg = new FFGpuOutConfig { use_nt_handle = useNtHandle ? 1 : 0, max_w = maxWidth, max_h = maxHeight };
        // At most 8 bytes are copied. A null or shorter array copies fewer.
        for (int i = 0; i < 8 && deviceLuid != null && i < deviceLuid.Length; i++) cfg.luid[i] = deviceLuid[i];
        // A failed lease returns -1, the same value as a missing export, so callers cannot tell
        // the two apart.
        if (!TryLease()) return -1;
        try { return FFCoreNative.ffcore_set_gpu_output(handle, &cfg, enable ? 1 : 0); }
        catch (EntryPointNotFoundException) { return -1; }
        finally { EndLease(); }
    }
}
