namespace Talrovik.Desktop.Features.Preview;

/// <summary>A decoded picture as the photo viewer holds it.</summary>
public interface IDecodedImage
{
    /// <summary>1 for a still image; more for an animated one.</summary>
    int FrameCount { get; }
}

/// <summary>Marks an image decoder that may run off the UI thread.</summary>
public interface IBackgroundImageDecoder : IImageDecoder;

/// <summary>Marks a preview image decoder that may run off the UI thread.</summary>
public interface IBackgroundPreviewImageDecoder;

/// <summary>Marks a preview PDF loader that may run off the UI thread.</summary>
public interface IBackgroundPreviewPdfLoader;

public static class ImageDecoding
{
    /// <summary>Decodes with <paramref name="decoder"/>; empty data or a decoder failure gives null.</summary>
    public static IDecodedImage? Decode(IImageDecoder decoder, byte[] data)
    {
        if (data.Length == 0) return null;
        try
        {
            return decoder.Decode(data);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return null;
        }
    }
}
