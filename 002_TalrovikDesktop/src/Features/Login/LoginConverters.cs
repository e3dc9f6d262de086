/*
 * Value converters for the login view's bindings, turning strings, countdown seconds, raw pixel
 * arrays and QR phases into visibility flags, text or bitmaps. All are one-way: every ConvertBack
 * throws NotSupportedException.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Login;

/// <summary>字符串非空判定(空串不渲染,避免空 Border 占位)。</summary>
public sealed class StringNotEmptyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string s && s.Length > 0;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>短信按钮倒计时文案(>0 显示「重新获取(Ns)」,否则「获取验证码」)。</summary>
public sealed class SmsCountdownTextConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any non-int value, including null, counts as zero and so yields the "get code" text.
        var seconds = value is int i ? i : 0;
        return seconds <= 0
            ? L.T("获取验证码")
            : L.F("重新获取({0}s)", seconds);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>BGRA pixels of a square image (one pixel a QR module) -> bitmap; anything else -> null.</summary>
public sealed class ByteArrayToBitmapConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not byte[] { Length: > 0 } pixels) return null;
        // Each pixel takes four bytes, so the side is the square root of the pixel count; for
        // example, 1024 bytes gives 256 pixels and a side of 16.
        var side = (int)Math.Sqrt(pixels.Length / 4);
        // Arrays that are not a whole square are rejected: 1000 bytes gives 250 pixels, side 15,
        // and 15*15*4 = 900 does not equal 1000, so null is returned.
        if (side * side * 4 != pixels.Length) return null;
        // The array is pinned so the garbage collector cannot move it while the bitmap reads from
        // its address; the finally block always releases the pin.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            // The row stride is side * 4 bytes, the resolution is 96 DPI, and alpha is treated as
            // opaque.
            return new Avalonia.Media.Imaging.Bitmap(Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque,
                handle.AddrOfPinnedObject(), new Avalonia.PixelSize(side, side), new Avalonia.Vector(96, 96), side * 4);
        }
        finally
        {
            handle.Free();
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>The failed phase's message; other phases show none.</summary>
public sealed class QrPhaseMessageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is LoginViewModel.QrPhase.Failed ? L.T("二维码获取失败") : "";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>The code image shows once a code is there: ready, scanned (under its mask) or expired.</summary>
public sealed class QrPhaseShowsImageConverter : IValueConverter
{
    /// <summary>
    /// Failed, and any other value, hide the image.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is LoginViewModel.QrPhase.Ready or LoginViewModel.QrPhase.Scanned or LoginViewModel.QrPhase.Expired;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
