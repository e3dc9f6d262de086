/*
 * Produces the tray icon image. It first tries the packaged icon asset and, only when that gives
 * null, draws a rounded square with centered text. Each step catches its own exceptions and turns
 * them into null. Resolve therefore returns null only when both paths fail, and it does not throw.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Talrovik.Desktop.Platform.Tray;

/// <summary>
/// 托盘图标解析：优先加载静态资源 <c>avares://Talrovik/Assets/talrovik.ico</c>；缺失或损坏时回退
/// <see cref="TryCreateFallback"/> 生成的品牌圆角块（<c>#2777F8</c>+白 "115"），避免托盘使用空
/// <see cref="TrayIcon.Icon"/>。两者均失败时返回 <c>null</c>，不阻断托盘创建。
/// </summary>
public static class TrayIconImage
{
    /// <summary>品牌主色 <c>#2777F8</c>。</summary>
    public static readonly Color BrandPrimary = Color.FromRgb(0x27, 0x77, 0xF8);

    /// <summary>应用图标资源 URI。</summary>
    public static readonly Uri BrandIconUri = new("avares://Talrovik/Assets/talrovik.ico");

    /// <summary>
    /// 解析托盘 <see cref="TrayIcon.Icon"/>：先 <see cref="TryLoadBrand"/>，再 <see cref="TryCreateFallback"/>；
    /// 均失败返回 <c>null</c>。
    /// </summary>
    public static WindowIcon? Resolve()
    {
        // The ?? draws the fallback only when the asset load returns null.
        return TryLoadBrand() ?? TryCreateFallback();
    }

    /// <summary>
    /// 尝试加载 <c>avares://</c> 约定的静态图标流；资源不存在 / 加载异常时返回 <c>null</c>，**绝不抛异常**。
    /// 调用方负责释放返回的流。
    /// </summary>
    public static Stream? TryOpenBrandIcon()
    {
        try
        {
            // Any exception from AssetLoader.Open, including one for a missing asset, becomes
            // null.
            return AssetLoader.Open(BrandIconUri);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 加载应用图标为 <see cref="WindowIcon"/>；资源缺失 / 损坏时返回 <c>null</c>。**绝不抛异常**。
    /// 自行释放流·调用方不持有流。
    /// </summary>
    public static WindowIcon? TryLoadBrand()
    {
        try
        {
            // The stream is disposed when this method returns, after WindowIcon has been
            // constructed from it. An exception from that constructor also yields null.
            using var stream = TryOpenBrandIcon();
            return stream is null ? null : new WindowIcon(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 程序化生成品牌小图标：<c>#2777F8</c> 圆角方（radius ≈ 22% 尺寸）+ 白色 "115"。
    /// </summary>
    public static WindowIcon? TryCreateFallback(int size = 32)
    {
        // Zero or negative sizes cannot form a bitmap, so they return null before any rendering.
        if (size <= 0) return null;

        try
        {
            var dpi = new Vector(96.0, 96.0);
            using var bitmap = new RenderTargetBitmap(new PixelSize(size, size), dpi);
            // The inner using block ends drawing before the bitmap is wrapped in a WindowIcon.
            using (var context = bitmap.CreateDrawingContext(true))
            {
                context.DrawRectangle(
                    new SolidColorBrush(BrandPrimary),
                    null,
                    new RoundedRect(new Rect(0, 0, size, size), size * 0.22));

                var text = new FormattedText(
                    "115",
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    Typeface.Default,
                    size * 0.42,
                    Brushes.White);
                // The text is centered from its measured box. For example, text 20 wide on a 32 px
                // icon starts at x = (32 - 20) / 2 = 6.
                var origin = new Point((size - text.Width) / 2.0, (size - text.Height) / 2.0);
                context.DrawText(text, origin);
            }

            return new WindowIcon(bitmap);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
