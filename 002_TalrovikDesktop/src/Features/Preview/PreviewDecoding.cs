namespace Talrovik.Desktop.Features.Preview;

/// <summary>A decoded picture as the viewers hold it (an Avalonia bitmap and its pixel size).</summary>
public interface IDecodedImage : IDisposable
{
    Avalonia.Media.IImage Image { get; }
    int PixelWidth { get; }
    int PixelHeight { get; }
}

/// <summary>Marks a preview image decoder that may run off the UI thread.</summary>
public interface IBackgroundPreviewImageDecoder;

/// <summary>Marks a preview PDF loader that may run off the UI thread.</summary>
public interface IBackgroundPreviewPdfLoader;
