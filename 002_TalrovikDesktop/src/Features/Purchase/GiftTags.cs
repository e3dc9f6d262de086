/*
 * Builds wrapping rows of pill-shaped tags from a list of strings, one pill per entry in list
 * order. GiftTags gives each pill a light fill and a drawn gift icon, while FlowTags outlines each
 * pill and uses a check mark. Both use TagContent, which puts the icon in an auto-width column and
 * the text in a wrapping star column. An empty list gives an empty panel, and a null list throws.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Zalbelor.Net.Purchase;
using System.Collections.Generic;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>
/// 赠品标签：每项一个浅色药丸，前置礼物图标，文字可换行。
/// </summary>
public sealed class GiftTags : WrapPanel
{
    public GiftTags(IReadOnlyList<string> tags)
    {
        System.ArgumentNullException.ThrowIfNull(tags);

        Orientation = Orientation.Horizontal;
        foreach (var t in tags)
        {
            // Right and bottom margins of 8 space the pills both along a line and between wrapped
            // lines.
            Children.Add(new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = PurchaseSection.Brush(Color.FromRgb(255, 250, 241)),
                Padding = new Thickness(10, 6),
                Margin = new Thickness(0, 0, 8, 8),
                Child = TagContent(GiftIcon(12, Color.FromRgb(255, 138, 0)), t, Color.FromRgb(129, 76, 28)),
            });
        }
    }

    /// 标签内容：左列图标，右列可换行的文字。
    internal static Grid TagContent(Control icon, string text, Color color)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 4 };
        // Top alignment with a 3px offset keeps the icon beside the first line when the text wraps
        // onto several lines.
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 3, 0, 0);
        g.Children.Add(icon);

        var tb = PurchaseSection.Text(text, 12, color);
        tb.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(tb, 1);
        g.Children.Add(tb);
        return g;
    }

    /// <summary>
    /// Uniform stretch scales the path geometry to fit a box of size by size.
    /// </summary>
    private static Avalonia.Controls.Shapes.Path GiftIcon(double size, Color color) => new Avalonia.Controls.Shapes.Path
    {
        Data = Geometry.Parse("M 2,7 H 14 V 10 H 2 Z M 3,10 H 13 V 15 H 3 M 8,7 V 15 M 8,7 C 8,7 4.5,6.5 4.5,4.2 C 4.5,2.8 6.5,2.6 8,5 C 9.5,2.6 11.5,2.8 11.5,4.2 C 11.5,6.5 8,7 8,7 Z"),
        Stroke = PurchaseSection.Brush(color),
        StrokeThickness = 1.4,
        StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
        Stretch = Stretch.Uniform,
        Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center,
    };
}

/// <summary>
/// 权益标签：描边药丸，前置勾号，文字直接拼在后面。
/// </summary>
public sealed class FlowTags : WrapPanel
{
    public FlowTags(IReadOnlyList<string> tags, Color? borderColor = null, Color? checkColor = null)
    {
        System.ArgumentNullException.ThrowIfNull(tags);

        // Null arguments fall back to the theme's tag border and accent colors.
        var border = borderColor ?? VipTheme.TagBorder;
        var check = checkColor ?? VipTheme.Accent;

        Orientation = Orientation.Horizontal;
        foreach (var t in tags)
        {
            Children.Add(new Border
            {
                CornerRadius = new CornerRadius(14),
                BorderBrush = PurchaseSection.Brush(border), BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 6),
                Margin = new Thickness(0, 0, 8, 8),
                Child = GiftTags.TagContent(PurchaseParts.Check(10, check, 2), t, VipTheme.WithOpacity(VipTheme.TextMain, 0.85)),
            });
        }
    }
}
