/*
 * Turns decoded video frames, held as one to three byte planes with a stride per plane, into 8-bit
 * BGRA pixels on the CPU. RawFrameToBgra picks a converter by pixel-format code and plane count
 * and returns a tightly packed buffer. RawFrameToBitmap and the YUV path of WriteFrameInto both
 * build on that buffer. WriteFrameInto copies BGRA frames straight from a native pointer or the
 * managed plane into a caller's buffer. Every YUV converter sends each pixel through WriteBgra,
 * which applies one fixed limited-range matrix and clamps to 0..255.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Runtime.InteropServices;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 原始 YUV/BGRA → Avalonia WriteableBitmap 的纯 CPU 转换。
/// </summary>
public static class RawFrameConverter
{
    // FFmpeg AVPixelFormat.AV_PIX_FMT_BGRA = 28
    public const int PixFmtBgra = 28;

    // FFmpeg AVPixelFormat.AV_PIX_FMT_P010LE = 158
    private const int PixFmtP010LE = 158;

    /// <summary>返回 BGRA buffer + 尺寸。</summary>
    public static (byte[] Bgra, int Width, int Height) RawFrameToBgra(VideoFrameData frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        int w = frame.Width;
        int h = frame.Height;
        if (w <= 0 || h <= 0) throw new ArgumentException($"帧尺寸非法：{w}x{h}", nameof(frame));

        byte[][] planes = frame.Planes;
        int[] strides = frame.Strides;
        // Planes and strides are paired by index, so both arrays must have the same length, and a
        // frame with no planes is rejected.
        if (planes.Length != strides.Length || planes.Length == 0)
            throw new ArgumentException("平面与 stride 数量不匹配或为空", nameof(frame));

        // The output has no row padding: row r starts at r*w*4, so a 1920x1080 frame needs
        // 8,294,400 bytes.
        byte[] bgra = new byte[w * h * 4];

        // P010LE 是 16-bit 半平面，按 PixFmt 识别，避免按平面数被当作 NV12
        if (frame.PixFmt == PixFmtP010LE && planes.Length >= 2)
        {
            // P010LE also has two planes, so it must be caught before the plane-count switch, or
            // it would be read as 8-bit NV12.
            ConvertP010(planes[0], strides[0], planes[1], strides[1], bgra, w, h);
            return (bgra, w, h);
        }

        // For any other format the plane count alone decides the layout, and a single plane is
        // taken as BGRA whatever PixFmt says.
        switch (planes.Length)
        {
            case 1:
                CopyBgra(planes[0], strides[0], bgra, w, h);
                break;
            case 2:
                ConvertNv12(planes[0], strides[0], planes[1], strides[1], bgra, w, h);
                break;
            case 3:
                ConvertYuv420P(planes[0], strides[0], planes[1], strides[1], planes[2], strides[2], bgra, w, h);
                break;
            default:
                throw new ArgumentException($"不支持的平面数：{planes.Length}（仅 BGRA/NV12/YUV420P/P010LE）", nameof(frame));
        }
        return (bgra, w, h);
    }

    /// <summary>
    /// 直接把帧（NV12/YUV420P/BGRA 平面）转换并写入到目标地址。
    /// 原生 BGRA 帧（frame.NativePlane0 != 0）直接从 native 指针拷到目标；
    /// 其余 BGRA 帧从 frame.Planes 拷贝，其他格式先整帧转 BGRA。行距（stride）按 dstRowBytes。
    /// </summary>
    public static unsafe void WriteFrameInto(VideoFrameData frame, IntPtr dst, int dstRowBytes)
    {
        ArgumentNullException.ThrowIfNull(frame);
        int w = frame.Width, h = frame.Height;
        if (w <= 0 || h <= 0) throw new ArgumentException($"帧尺寸非法：{w}x{h}", nameof(frame));
        // bgraRow is the visible bytes per row; destination rows may be padded wider but never
        // narrower.
        int bgraRow = w * 4;
        if (dstRowBytes < bgraRow) throw new ArgumentException($"目标行距 {dstRowBytes} 小于行宽 {bgraRow}", nameof(dstRowBytes));

        // 原生 BGRA：直接用 native 指针，只拷行宽
        if (frame.PixFmt == PixFmtBgra && frame.NativePlane0 != IntPtr.Zero && frame.NativeStride0 >= bgraRow)
        {
            byte* srcBase = (byte*)frame.NativePlane0;
            int srcRow = frame.NativeStride0;
            // When strides match, all h rows including padding go in one copy; otherwise each row
            // copies only bgraRow bytes and leaves the destination padding untouched. The caller's
            // buffer must hold at least dstRowBytes*h bytes.
            if (srcRow == dstRowBytes)
            {
                Buffer.MemoryCopy(srcBase, (void*)dst, (long)dstRowBytes * h, (long)srcRow * h); // 源行距==目标 → 整块一次拷
            }
            else
            {
                for (int row = 0; row < h; row++)
                    Buffer.MemoryCopy(srcBase + (long)row * srcRow, (void*)(dst + (IntPtr)((long)row * dstRowBytes)), bgraRow, bgraRow);
            }
            return;
        }
        // 无 native 指针时从托管 Planes 拷贝 BGRA
        if (frame.PixFmt == PixFmtBgra && frame.Planes.Length >= 1 && frame.Strides[0] >= bgraRow)
        {
            byte[] src = frame.Planes[0];
            int srcRow = frame.Strides[0];
            // The single-block copy also needs the array to hold all srcRow*h bytes, since the
            // last row's padding may be absent; otherwise it copies row by row.
            if (srcRow == dstRowBytes && (long)srcRow * h <= src.Length)
                Marshal.Copy(src, 0, dst, srcRow * h);
            else
                for (int row = 0; row < h; row++)
                    Marshal.Copy(src, row * srcRow, dst + row * dstRowBytes, bgraRow);
            return;
        }
        // NV12/YUV420P/P010LE 先整帧转 BGRA 再逐行拷贝
        byte[] bgra = RawFrameToBgra(frame).Bgra;
        // The converted buffer has rows of exactly bgraRow bytes, so only the destination offset
        // uses dstRowBytes.
        for (int row = 0; row < h; row++)
            Marshal.Copy(bgra, row * bgraRow, dst + row * dstRowBytes, bgraRow);
    }

    // ── 转换并写入新建的 WriteableBitmap ──
    public static WriteableBitmap RawFrameToBitmap(VideoFrameData frame)
    {
        var (bgra, w, h) = RawFrameToBgra(frame);
        // The YUV converters write alpha 255, where premultiplied and straight colour are
        // identical; single-plane frames keep whatever alpha the source carries.
        var bmp = new WriteableBitmap(
            new Avalonia.PixelSize(w, h),
            new Vector(96, 96),
            PixelFormat.Bgra8888,
            AlphaFormat.Premul);
        // The using block releases the locked framebuffer before the bitmap is returned, and
        // fb.RowBytes may exceed w*4, hence the per-row branch.
        using (ILockedFramebuffer fb = bmp.Lock())
        {
            int srcStride = w * 4;
            int dstStride = fb.RowBytes;
            if (dstStride == srcStride)
            {
                Marshal.Copy(bgra, 0, fb.Address, bgra.Length);
            }
            else
            {
                for (int row = 0; row < h; row++)
                {
                    Marshal.Copy(bgra, row * srcStride, fb.Address + row * dstStride, srcStride);
                }
            }
        }
        return bmp;
    }

    // ── CPU 色彩转换 ──

    private static void CopyBgra(byte[] src, int stride, byte[] dst, int w, int h)
    {
        int rowBytes = w * 4;
        if (stride < rowBytes) throw new ArgumentException($"BGRA stride {stride} 小于行宽 {rowBytes}");
        for (int row = 0; row < h; row++)
        {
            // Row r is read from r*stride, skipping any source padding, and written packed at
            // r*rowBytes.
            Array.Copy(src, row * stride, dst, row * rowBytes, rowBytes);
        }
    }

    private static void ConvertNv12(byte[] yPlane, int yStride, byte[] uvPlane, int uvStride, byte[] dst, int w, int h)
    {
        int dstRow = w * 4;
        for (int row = 0; row < h; row++)
        {
            int yRow = row * yStride;
            // Each chroma row serves two luma rows and each interleaved U,V pair two columns; for
            // col 5, uvCol is 4, so U is byte 4 and V byte 5 of that chroma row.
            int uvRow = (row >> 1) * uvStride;
            int dstRowBase = row * dstRow;
            for (int col = 0; col < w; col++)
            {
                int yy = yPlane[yRow + col];
                int uvCol = (col >> 1) * 2;
                int uu = uvPlane[uvRow + uvCol + 0];
                int vv = uvPlane[uvRow + uvCol + 1];
                WriteBgra(dst, dstRowBase + col * 4, yy, uu, vv);
            }
        }
    }

    private static void ConvertP010(byte[] yPlane, int yStride, byte[] uvPlane, int uvStride, byte[] dst, int w, int h)
    {
        int dstRow = w * 4;
        for (int row = 0; row < h; row++)
        {
            int yRow = row * yStride;
            int uvRow = (row >> 1) * uvStride;
            int dstRowBase = row * dstRow;
            for (int col = 0; col < w; col++)
            {
                // Each luma sample is two little-endian bytes; reading only the high byte keeps
                // its top 8 bits and drops the rest.
                int yy = yPlane[yRow + col * 2 + 1]; // little-endian high byte
                // A U,V pair takes 4 bytes; for col 5, uvCol is 8, so the U high byte is at 9 and
                // the V high byte at 11.
                int uvCol = (col >> 1) * 4;
                int uu = uvPlane[uvRow + uvCol + 1];
                int vv = uvPlane[uvRow + uvCol + 3];
                WriteBgra(dst, dstRowBase + col * 4, yy, uu, vv);
            }
        }
    }

    private static void ConvertYuv420P(byte[] yPlane, int yStride, byte[] uPlane, int uStride, byte[] vPlane, int vStride,
        byte[] dst, int w, int h)
    {
        int dstRow = w * 4;
        for (int row = 0; row < h; row++)
        {
            int yRow = row * yStride;
            int uRow = (row >> 1) * uStride;
            int vRow = (row >> 1) * vStride;
            int dstRowBase = row * dstRow;
            for (int col = 0; col < w; col++)
            {
                int yy = yPlane[yRow + col];
                // U and V sit in separate half-resolution planes, one byte per sample, so cols 4
                // and 5 both read index 2.
                int cIdx = col >> 1;
                int uu = uPlane[uRow + cIdx];
                int vv = vPlane[vRow + cIdx];
                WriteBgra(dst, dstRowBase + col * 4, yy, uu, vv);
            }
        }
    }

    /// <summary>BT.601 limited-range YUV → BGRA</summary>
    private static void WriteBgra(byte[] dst, int i, int yy, int u, int v)
    {
        // Luma is offset by 16 and scaled so 16 maps to 0 and 235 to 255 (1.1643835616*219 rounds
        // to 255); chroma is centred on 128. With u and v at 128, yy 16 gives black and yy 235
        // gives white.
        double c = 1.1643835616 * (yy - 16);
        double d = u - 128;
        double e = v - 128;
        int r = Clamp8(c + 1.7927410714 * e);
        int g = Clamp8(c - 0.2132486143 * d - 0.5329093286 * e);
        int b = Clamp8(c + 2.1124017857 * d);
        // Bytes are stored in B, G, R, A order with alpha fixed at opaque.
        dst[i + 0] = (byte)b;
        dst[i + 1] = (byte)g;
        dst[i + 2] = (byte)r;
        dst[i + 3] = 255;
    }

    private static int Clamp8(double v)
    {
        // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4; results pushed
        // past the range by strong chroma are clamped to 0..255.
        int x = (int)Math.Round(v);
        if (x < 0) return 0;
        if (x > 255) return 255;
        return x;
    }
}
