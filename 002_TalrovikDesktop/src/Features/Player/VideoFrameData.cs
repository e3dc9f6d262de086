/*
 * Carries one decoded video frame, either as CPU planes (managed arrays, or a native pointer to
 * plane 0) or, when IsGpu is set, as a shared texture. The texture is identified by its handle,
 * acquire and release keys, and the slot, pool generation and frame id that GpuOwner uses to claim
 * it.
 */
namespace Talrovik.Desktop.Features.Player;

public sealed class VideoFrameData
{
    public double PtsSec { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int PixFmt { get; init; }
    public int ColorMode { get; init; }
    public byte[][] Planes { get; init; } = Array.Empty<byte[]>();
    public int[] Strides { get; init; } = Array.Empty<int>();

    public nint NativePlane0 { get; init; }
    public int NativeStride0 { get; init; }

    /// <summary>
    /// For GPU frames, FFCoreVideoSession leaves PixFmt, Planes and Strides at their defaults.
    /// </summary>
    public bool IsGpu { get; init; }
    public nint GpuSharedHandle { get; init; }
    public ulong GpuAcquireKey { get; init; }
    public ulong GpuReleaseKey { get; init; }
    public int GpuSlot { get; init; }
    public uint GpuPoolGen { get; init; }
    public uint GpuFrameId { get; init; }
    public bool GpuHandleIsNt { get; init; }
    public IGpuFrameOwner? GpuOwner { get; init; }
}

/// <summary>Payload of the GPU texture-sharing path (IVideoFrameSink.GpuPresentRequest). As a record
/// with arrays, DeviceLuid is compared by reference.</summary>
public sealed record GpuPresentRequest(byte[] DeviceLuid, bool UseNtHandle);
