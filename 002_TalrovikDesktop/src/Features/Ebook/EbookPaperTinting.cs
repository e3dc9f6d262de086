using Avalonia.Media;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// Recolours a rendered page so that its paper matches the reading theme.
/// </summary>
public static class EbookPaperTinting
{
    public static bool NeedsTint(EbookTheme theme) => theme != EbookTheme.White;

    /// <summary>Inverts the pixel for the dark theme; for other non-light themes multiplies it by the theme's background colour.</summary>
    public static (byte B, byte G, byte R) Tint(byte b, byte g, byte r, EbookTheme theme)
    {
        // Inversion turns white paper black and black text white.
        if (theme == EbookTheme.Dark) return ((byte)(255 - b), (byte)(255 - g), (byte)(255 - r));
        if (theme == EbookTheme.White) return (b, g, r);

        var hex = EbookSettingsMetrics.BackgroundHex(theme);
        var red = (byte)((hex >> 16) & 0xFF);
        var green = (byte)((hex >> 8) & 0xFF);
        var blue = (byte)(hex & 0xFF);
        // Multiplying keeps white paper at exactly the theme colour and black text black. For
        // example, 255 × 200 / 255 = 200.
        return (Multiply(b, blue), Multiply(g, green), Multiply(r, red));
    }

    public static void TintBgra(Span<byte> buffer, int width, int height, int rowBytes, EbookTheme theme)
    {
        // A row shorter than width × 4 bytes cannot hold BGRA pixels, so the buffer is left
        // unchanged.
        if (!NeedsTint(theme) || width <= 0 || height <= 0 || rowBytes < width * 4) return;

        for (var row = 0; row < height; row++)
        {
            // Rows may be padded past width × 4. Only pixel bytes are touched, and the alpha byte
            // at offset + 3 is kept.
            var pixels = buffer.Slice(row * rowBytes, width * 4);
            for (var offset = 0; offset < width * 4; offset += 4)
            {
                (pixels[offset], pixels[offset + 1], pixels[offset + 2]) =
                    Tint(pixels[offset], pixels[offset + 1], pixels[offset + 2], theme);
            }
        }
    }

    /// <summary>
    /// The product is computed as an int, so it cannot overflow, and the result never exceeds 255.
    /// </summary>
    private static byte Multiply(byte value, byte factor) => (byte)(value * factor / 255);
}
