using System.IO;
using Avalonia.Media.Imaging;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>An image decoded into an Avalonia bitmap (first frame of an animated one).</summary>
public sealed record AvaloniaDecodedImage(Bitmap Bitmap) : IDecodedImage
{
    public int FrameCount => 1;
}

/// <summary><see cref="IImageDecoder"/> over Avalonia's bitmap decoder; bytes that do not decode throw.</summary>
public sealed class AvaloniaImageDecoder : IBackgroundImageDecoder
{
    public IDecodedImage Decode(byte[] data)
    {
        using var stream = new MemoryStream(data, writable: false);
        return new AvaloniaDecodedImage(new Bitmap(stream));
    }
}
