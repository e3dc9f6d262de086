/*
 * Turns a non-empty string into a QR code with medium error correction and returns it as PNG
 * bytes, scaled to roughly the requested pixel size.
 */
using QRCoder;

namespace Talrovik.Desktop.Features.Login;
 
public static class QrCodeImage
{
    public static byte[] MakePngBytes(string content, int size)
    {
        ArgumentException.ThrowIfNullOrEmpty(content);
        using var generator = new QRCodeGenerator();
        var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data);
        var modulesCount = data.ModuleMatrix.Count;
        // Integer division rounds down, so a size of 200 over 29 modules gives 6 pixels per
        // module, and a size smaller than the module count still gives 1.
        var pixelsPerModule = Math.Max(1, size / modulesCount);
        return png.GetGraphic(pixelsPerModule);
    }
}
