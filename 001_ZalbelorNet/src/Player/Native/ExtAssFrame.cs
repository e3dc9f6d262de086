using System.Runtime.InteropServices;

namespace Zalbelor.Net.Player.Native;

/// <summary>
/// One frame of external subtitle bitmap (ASS/PGS/VobSub).
/// </summary>
internal sealed class ExtSubtitleFrame
{
    /// <summary>The BGRA pixel bytes of the frame.</summary>
    public byte[] Bgra { get; init; }
    /// <summary>
    /// Width and Height are in pixels; the code never checks them against Bgra's length.
    /// </summary>
    public int Width { get; init; }
    public int Height { get; init; }

    /// <summary>Copies plane 0 of a native BGRA canvas into tightly packed rows (Width × 4 bytes).</summary>
    internal static unsafe ExtSubtitleFrame CopyFrom(in FFRawFrame raw)
    {
        int w = Math.Max(raw.w, 0), h = Math.Max(raw.h, 0), row = w * 4;
        var bgra = new byte[row * h];
        if (raw.plane0 != IntPtr.Zero)
            for (int y = 0; y < h; y++)
                Marshal.Copy(raw.plane0 + y * raw.stride[0], bgra, y * row, row);
        return new ExtSubtitleFrame { Bgra = bgra, Width = w, Height = h };
    }
}
