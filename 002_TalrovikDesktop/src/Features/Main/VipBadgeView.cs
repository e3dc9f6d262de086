/*
 * Shows a membership-level badge and replaces its Content whenever VipName or BadgeHeight changes.
 * An empty name gives a plain text label. A name that VipBadgeIcon.IconName maps to a key gives a
 * pill rebuilt from that asset's colour graphic. Any other name gives a text capsule.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Main;

/// <summary>会员等级徽标：有对应彩图时按矢量形状重绘，否则以文字胶囊显示等级名。</summary>
public class VipBadgeView : ContentControl
{
    public static readonly StyledProperty<string?> VipNameProperty =
        AvaloniaProperty.Register<VipBadgeView, string?>(nameof(VipName));
    public static readonly StyledProperty<double> BadgeHeightProperty =
        AvaloniaProperty.Register<VipBadgeView, double>(nameof(BadgeHeight), 14);

    /// <summary>
    /// Both properties send every change to Rebuild, so Content is replaced after each change.
    /// </summary>
    static VipBadgeView()
    {
        VipNameProperty.Changed.AddClassHandler<VipBadgeView>((x, _) => x.Rebuild());
        BadgeHeightProperty.Changed.AddClassHandler<VipBadgeView>((x, _) => x.Rebuild());
    }

    public VipBadgeView()
    {
        VerticalAlignment = VerticalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        // Change handlers do not run for default values, so this call builds the initial content.
        Rebuild();
    }

    public string? VipName
    {
        get => GetValue(VipNameProperty);
        set => SetValue(VipNameProperty, value);
    }

    public double BadgeHeight
    {
        get => GetValue(BadgeHeightProperty);
        set => SetValue(BadgeHeightProperty, value);
    }

    private void Rebuild()
    {
        var vip = VipName;
        if (string.IsNullOrEmpty(vip))
        {
            var plain = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            plain.Bind(TextBlock.ForegroundProperty, plain.GetResourceObservable("X115.TextSub"));
            plain.LocText("普通用户");
            Content = plain;
            return;
        }

        // A non-null key selects an asset under the Vip/ folder; null falls through to the text
        // capsule below.
        var key = Talrovik.Desktop.UI.VipBadgeIcon.IconName(vip);
        if (key != null)
        {
            Content = BuildBadge("Vip/" + key);
            return;
        }

        var label = new TextBlock
        {
            Text = vip, FontSize = 11, FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("X115.TextMain"));

        var capsule = new Border
        {
            Padding = new Thickness(6, 1), CornerRadius = new CornerRadius(6.5),
            VerticalAlignment = VerticalAlignment.Center,
            Child = label,
        };
        capsule.Bind(Border.BackgroundProperty, capsule.GetResourceObservable("X115.VipCapsule"));
        Content = capsule;
    }

    private Control BuildBadge(string assetPath)
    {
        var g = ClientIconGeometry.GetColorGraphic(assetPath);
        // The tile is the first non-text shape whose bounds match the graphic's intrinsic size
        // within half a unit, meaning it spans the whole artwork.
        var tile = g.Shapes.FirstOrDefault(s => s.TextRun == null &&
            Math.Abs(s.Geometry.Bounds.Width - g.IntrinsicWidth) < 0.5 &&
            Math.Abs(s.Geometry.Bounds.Height - g.IntrinsicHeight) < 0.5);
        var textShape = g.Shapes.FirstOrDefault(s => s.TextRun != null);
        var run = textShape?.TextRun;
        // Without a positive intrinsic height, a tile and a text run, the artwork cannot be
        // recomposed, so it is shown whole.
        if (g.IntrinsicHeight <= 0 || tile == null || run == null)
        {
            return FallbackWholeArtwork(assetPath);
        }

        // Height is never below 14. With BadgeHeight 14 and an intrinsic height of 20, factor is
        // 0.7, and an artwork 56 wide gets a canvas 39.2 wide.
        double h = Math.Max(BadgeHeight, 14);
        double factor = h / g.IntrinsicHeight;
        // Width and Height set the canvas's layout size already scaled, while the ScaleTransform
        // scales its children, which keep artwork coordinates.
        var composite = new Canvas
        {
            Width = g.IntrinsicWidth * factor, Height = h,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            RenderTransformOrigin = RelativePoint.TopLeft,
            RenderTransform = new ScaleTransform(factor, factor),
        };

        double indicatorRight = 0;
        foreach (var s in g.Shapes)
        {
            // The tile is drawn by the Border below and the text by a TextBlock, so both are
            // skipped here.
            if (ReferenceEquals(s, tile) || s.TextRun != null) continue;
            var p = new Avalonia.Controls.Shapes.Path { Data = s.Geometry };
            if (s.Filled && s.FillBrush is { } fill) p.Fill = fill;
            if (s.Stroked && s.StrokeBrush is { } stroke)
            {
                p.Stroke = stroke;
                p.StrokeThickness = s.StrokeThickness;
            }
            composite.Children.Add(p);
            // indicatorRight is kept in artwork units and scaled when the text margin is computed.
            indicatorRight = Math.Max(indicatorRight, s.Geometry.Bounds.Right);
        }

        // The left margin is the larger of the scaled run position and the scaled indicator edge
        // plus 4: run.X 20, indicatorRight 18 and factor 0.7 give max(14, 16.6) = 16.6.
        var text = new TextBlock
        {
            Text = run.Text, FontSize = 9, FontWeight = FontWeight.Medium,
            Foreground = textShape!.FillBrush ?? Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(
                Math.Max(run.X * factor, indicatorRight * factor + 4), 0, 6, 0),
        };

        // The Border sizes to its Panel, so the pill widens with the text instead of keeping the
        // artwork's width; CornerRadius h/2 rounds both ends fully.
        var tileView = new Border
        {
            Height = h, CornerRadius = new CornerRadius(h / 2),
            Background = tile.FillBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Panel { Children = { composite, text } },
        };

        return tileView;
    }

    /// <summary>
    /// Uses BadgeHeight as set, without the 14 minimum that BuildBadge applies.
    /// </summary>
    private ColorIcon FallbackWholeArtwork(string assetPath) => new()
    {
        AssetPath = assetPath, PreserveAspect = true, Size = BadgeHeight,
        VerticalAlignment = VerticalAlignment.Center,
    };
}
