/*
 * Builds one horizontal row with a quick-pick chip for each entry in quick, then a bordered minus
 * / value / plus stepper, then a unit label. Every button only reports a new count through
 * onChange. The control never stores the count: the handlers capture the constructor's count. The
 * caller must rebuild the control with the new value for the display and the button limits to
 * change.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>充值确认行的数量器：快捷份数 + 减 / 数值 / 加。加减按钮在到顶 / 到底时禁用。</summary>
internal sealed class ConfirmCountStepper : StackPanel
{
    public ConfirmCountStepper(int count, int max, IReadOnlyList<int> quick, Action<int> onChange)
    {
        ArgumentNullException.ThrowIfNull(quick);
        ArgumentNullException.ThrowIfNull(onChange);
        Orientation = Orientation.Horizontal;
        Spacing = 8;
        VerticalAlignment = VerticalAlignment.Center;
        foreach (int q in quick)
        {
            // Selection is exact equality, so a count that is not in quick highlights no chip.
            bool selected = count == q;
            var chip = PurchaseSection.Text(PurchaseCenterViewModel.FormatFengbi(q), 12, selected ? VipTheme.AccentDeep : VipTheme.TextSub,
                selected ? FontWeight.SemiBold : FontWeight.Normal);
            var btn = PurchaseSection.PlainButton(new Border { Padding = new Thickness(8, 4), CornerRadius = new CornerRadius(6), BorderBrush = PurchaseSection.Brush(selected ? VipTheme.AccentDeep : VipTheme.Hairline), BorderThickness = new Thickness(1), Child = chip }, null);
            btn.Name = "purchase.count.quick." + PurchaseCenterViewModel.FormatFengbi(q);
            int value = q;
            // Each chip reports its own fixed value, not an offset from the current count.
            btn.Click += (_, _) => onChange(value);
            Children.Add(btn);
        }
        var stepper = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        // Minus is enabled only above 1, so the floor is 1. For example, count 1 disables it, and
        // count 3 sends 2.
        var minus = StepButton("−", count > 1, () => onChange(count - 1));
        minus.Name = "purchase.count.minus";
        stepper.Children.Add(minus);
        var value2 = PurchaseSection.Text(PurchaseCenterViewModel.FormatFengbi(count), 14, VipTheme.TextMain, FontWeight.Medium);
        // The fixed 44-unit width keeps the plus button from shifting when the number of digits
        // changes.
        value2.Width = 44;
        value2.TextAlignment = TextAlignment.Center;
        value2.Name = "purchase.count.value";
        stepper.Children.Add(value2);
        // Plus is enabled only below max. With count 5 and max 5 it is disabled, and with count 4
        // it sends 5.
        var plus = StepButton("+", count < max, () => onChange(count + 1));
        plus.Name = "purchase.count.plus";
        stepper.Children.Add(plus);
        Children.Add(new Border { CornerRadius = new CornerRadius(6), BorderBrush = PurchaseSection.Brush(VipTheme.Hairline), BorderThickness = new Thickness(1), Child = stepper });
        Children.Add(PurchaseSection.LocText("份", 12, VipTheme.TextSub));
    }

    /// <summary>
    /// The disabled state drives both the muted glyph color and IsEnabled, so a disabled button
    /// looks and acts inert at once.
    /// </summary>
    private static Button StepButton(string glyph, bool enabled, Action action)
    {
        var text = PurchaseSection.Text(glyph, 13, enabled ? VipTheme.TextMain : VipTheme.TextMuted, FontWeight.Medium);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        var content = new Border { Width = 28, Height = 28, Child = text };
        var button = PurchaseSection.PlainButton(content);
        button.IsEnabled = enabled;
        button.Click += (_, _) => action();
        return button;
    }
}
