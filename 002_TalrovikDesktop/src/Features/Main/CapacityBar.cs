/*
 * Draws a horizontal usage bar whose filled part is an inner Border placed in the first of two
 * star-sized grid columns. Each Ratio change, plus one call from the constructor, runs Apply,
 * which sets both column weights and picks the fill color from a theme resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Talrovik.Desktop.Features.Main;

// 存储容量条：显示 0-100% 的占用比例。比例 >0.9 使用 danger(红)，≤0.9 则使用 brand。
// 两列星号宽度编码比例。
public class CapacityBar : Border
{
    public static readonly StyledProperty<double> RatioProperty =
        AvaloniaProperty.Register<CapacityBar, double>(nameof(Ratio));

    private readonly ColumnDefinition _usedColumn = new(0, GridUnitType.Star);
    private readonly ColumnDefinition _freeColumn = new(1, GridUnitType.Star);
    private readonly Border _indicator;

    static CapacityBar()
    {
        RatioProperty.Changed.AddClassHandler<CapacityBar>((x, _) => x.Apply());
    }

    public CapacityBar()
    {
        Height = MainMetrics.ProgressHeight;
        CornerRadius = new CornerRadius(MainMetrics.ProgressCornerRadius);
        Bind(BackgroundProperty, this.GetResourceObservable("X115.InputBorder"));
        ClipToBounds = true;
        HorizontalAlignment = HorizontalAlignment.Stretch;

        _indicator = new Border
        {
            CornerRadius = new CornerRadius(MainMetrics.ProgressCornerRadius),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(_usedColumn);
        grid.ColumnDefinitions.Add(_freeColumn);
        Grid.SetColumn(_indicator, 0);
        grid.Children.Add(_indicator);
        Child = grid;

        // The default Ratio of 0 raises no Changed event, so the empty bar is laid out here.
        Apply();
    }

    public double Ratio
    {
        get => GetValue(RatioProperty);
        set => SetValue(RatioProperty, value);
    }

    internal Border Indicator => _indicator;

    private void Apply()
    {
        // 将比例钳位到 [0, 1] 后再应用。
        var r = Ratio;
        // NaN and negatives become 0 and values above 1 become 1; for example 0.95 gives weights
        // 0.95 and 0.05, filling 95% of the width.
        if (double.IsNaN(r) || r < 0) r = 0;
        if (r > 1) r = 1;
        _usedColumn.Width = new GridLength(r, GridUnitType.Star);
        // The clamped value also drives the color test below, which is strict: exactly 0.9 keeps
        // the brand color, 0.91 switches to danger.
        _freeColumn.Width = new GridLength(1 - r, GridUnitType.Star);

        // 超过 90% 临界值时使用 danger 颜色，否则使用品牌色。
        _indicator.Bind(BackgroundProperty,
            _indicator.GetResourceObservable(r > MainMetrics.StorageCriticalRatio ? "X115.Danger" : "X115.Brand"));
    }
}
