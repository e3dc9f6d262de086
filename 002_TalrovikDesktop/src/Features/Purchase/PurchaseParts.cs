using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>Shared atoms. PriceLine is the ¥-prefixed Run trio at a caller-given scale; Check/CheckSquare are
/// checks drawn as a Path, never text, so they stay crisp at any scale.</summary>
internal static class PurchaseParts
{
    /// <summary>
    /// number is shown as given, so the caller formats it; the three sizes let the ¥, digits and 元
    /// use different scales.
    /// </summary>
    public static TextBlock PriceLine(string number, double currencySize, double amountSize, double yuanSize, Color color)
    {
        var block = new TextBlock { Foreground = PurchaseSection.Brush(color), TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center };
        // Inlines may be null on a new TextBlock and is created before the runs are added.
        block.Inlines ??= new InlineCollection();
        block.Inlines.Add(new Run("¥") { FontSize = currencySize, FontWeight = FontWeight.Medium });
        block.Inlines.Add(new Run(number) { FontSize = amountSize, FontWeight = FontWeight.Bold });
        block.Inlines.Add(new Run(Talrovik.Desktop.Localization.L.T("元")) { FontSize = yuanSize });
        return block;
    }

    /// <summary>A check mark filling a size×size cell: the stroked-✓ Path stretched uniformly; thickness defaults
    /// to 2 and is exposed for the smaller in-badge variants.</summary>
    public static Path Check(double size, Color color, double thickness = 2)
    {
        // The path is drawn in an 11-unit box; Stretch.Uniform scales it to size while keeping its
        // shape, and the stroke thickness is not scaled.
        var glyph = new Path
        {
            Data = Geometry.Parse("M 1,5.5 L 4.2,8.6 L 10,2.4"),
            Stroke = PurchaseSection.Brush(color), StrokeThickness = thickness,
            StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, Stretch = Stretch.Uniform,
            Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center,
        };
        return glyph;
    }

    /// <summary>A status check square: `size` square, radius 3, solid `background` fill, with a white ✓ at 60% of the size.</summary>
    public static Border CheckSquare(double size, Color background) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(3), Background = PurchaseSection.Brush(background),
        VerticalAlignment = VerticalAlignment.Center, Child = Check(size * 0.6, Colors.White, thickness: 1.8),
    };
}
