/*
 * Decodes raw image bytes into an Avalonia Bitmap with its pixel size, returning null instead of
 * throwing for bad input, and opens PDF bytes through PdfiumDocument.TryOpen.
 */
using System.IO;
using Avalonia.Media.Imaging;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>画像データを <see cref="EbookPageImage"/>（Avalonia Bitmap）へデコードする。</summary>
public sealed class AvaloniaEbookImageDecoder : IBackgroundEbookImageDecoder
{
    /// <summary>生の<paramref name="data"/>からBitmapを作り、ピクセル寸法を添える。</summary>
    public EbookPageImage? Decode(byte[] data)
    {
        // Null or empty data returns null without attempting a decode.
        if (data == null || data.Length == 0)
        {
            return null;
        }
        try
        {
            using var stream = new MemoryStream(data, writable: false);
            var bitmap = new Bitmap(stream);
            var size = bitmap.PixelSize;
            if (size.Width <= 0 || size.Height <= 0)
            {
                // A zero-size bitmap is disposed here because the caller never receives it.
                bitmap.Dispose();
                return null;
            }
            return new EbookPageImage(bitmap, size.Width, size.Height);
        }
        catch (Exception)
        {
            // Any decode failure maps to null.
            return null;
        }
    }

    /// <summary>PDFium の <see cref="PdfiumDocument"/> を開く。</summary>
    public IEbookPdfDocument? OpenPdf(byte[] data) => PdfiumDocument.TryOpen(data);
}
