/*
 * Builds a horizontal count picker: optional quick-count chips, a bordered minus, value and plus
 * stepper, then a unit label. It is built once from a fixed count. Each click only reports a new
 * value through onChange and does not update the displayed value. The caller has to rebuild the
 * control with the new count.
 */
namespace Talrovik.Desktop.Features.Purchase;

using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>快捷份数条 + [−][值][+] 步进器：
/// 快条 12px 灰字，选中 accent；步进框 1px 细边圆角 6，按钮 28×28，边界时禁用置灰，值宽 44，
/// 右侧“份”12px 灰字。</summary>
public sealed class CountStepper : StackPanel
{
    public CountStepper(
        int count,
        int max,
        IReadOnlyList<int> quick,
        Color? accent,
        Action<int> onChange)
    {
        ArgumentNullException.ThrowIfNull(quick);
        ArgumentNullException.ThrowIfNull(onChange);
        // A null accent falls back to VipTheme.AccentDeep for the selected chip's text and border.
        var accentColor = accent ?? VipTheme.AccentDeep;
        this.Orientation = Avalonia.Layout.Orientation.Horizontal;
        this.Spacing = 8;
        this.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

        foreach (var value in quick)
        {
            // A chip is highlighted when its value equals the current count. Repeated values in
            // quick produce repeated button names.
            var selected = count == value;
            var chip = PurchaseSection.Text(
                value.ToString(CultureInfo.InvariantCulture),
                12,
                selected ? accentColor : VipTheme.TextSub,
                selected ? FontWeight.SemiBold : FontWeight.Normal);
            chip.HorizontalAlignment = HorizontalAlignment.Center;
            var button = PurchaseSection.PlainButton(chip);
            button.Padding = new Thickness(8, 4);
            button.BorderBrush = PurchaseSection.Brush(selected ? accentColor : VipTheme.Hairline);
            button.BorderThickness = new Thickness(1);
            button.CornerRadius = new CornerRadius(6);
            button.Name = "purchase.count.quick." + value.ToString(CultureInfo.InvariantCulture);
            var captured = value;
            // Each chip reports its own value unchanged; quick values are not checked against max
            // here.
            button.Click += (_, _) => onChange(captured);
            this.Children.Add(button);
        }

        var steeper = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        // Minus is enabled only above 1 and plus only below max. For example, count 3 with max 3
        // disables plus while minus still sends 2.
        var minus = StepButton("−", count > 1);
        minus.Name = "purchase.count.minus";
        minus.Click += (_, _) => onChange(count - 1);
        steeper.Children.Add(minus);
        var valueText = PurchaseSection.Text(count.ToString(CultureInfo.InvariantCulture), 14, VipTheme.TextMain, FontWeight.Medium);
        valueText.Width = 44;
        valueText.TextAlignment = TextAlignment.Center;
        valueText.Name = "purchase.count.value";
        steeper.Children.Add(valueText);
        var plus = StepButton("+", count < max);
        plus.Name = "purchase.count.plus";
        plus.Click += (_, _) => onChange(count + 1);
        steeper.Children.Add(plus);
        this.Children.Add(new Border
        {
            BorderBrush = PurchaseSection.Brush(VipTheme.Hairline),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = steeper,
        });
        this.Children.Add(PurchaseSection.LocText("份", 12, VipTheme.TextSub));
    }

    private static Button StepButton(string symbol, bool enabled)
    {
        // A disabled button also greys its glyph with TextMuted, on top of IsEnabled being false.
        var glyph = PurchaseSection.Text(symbol, 11, enabled ? VipTheme.TextMain : VipTheme.TextMuted, FontWeight.Medium);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        var button = PurchaseSection.PlainButton(glyph);
        button.Width = 28;
        button.Height = 28;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        button.IsEnabled = enabled;
        return button;
    }
}
