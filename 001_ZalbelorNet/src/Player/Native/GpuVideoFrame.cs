namespace Zalbelor.Net.Player.Native;

/// <summary>
/// One GPU-shared video frame (DXGI shared texture), copied out of <see cref="FFGpuFrame"/>.
/// </summary>
internal sealed class GpuVideoFrame
{
    public double PtsSec { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int Slot { get; init; }
    public uint PoolGen { get; init; }
    public IntPtr SharedHandle { get; init; }
    public ulong AcquireKey { get; init; }
    public ulong ReleaseKey { get; init; }
    public bool HandleIsNt { get; init; }
    public uint FrameId { get; init; }
}
