namespace Zalbelor.Net.Player.Native;

/// <summary>
/// One frame of extended-ASS subtitle bitmap.
/// </summary>
internal sealed class ExtAssFrame
{
    /// <summary>The BGRA pixel bytes of the frame.</summary>
    public byte[] Bgra { get; init; }
    /// <summary>
    /// Width and Height are in pixels; the code never checks them against Bgra's length.
    /// </summary>
    public int Width { get; init; }
    public int Height { get; init; }
}
