/*
 * A small numeric box for jumping straight to a page. Every text change is cut down to at most
 * MaxDigits digits. Enter calls Submit, which parses the text, clamps it to 1..TotalPages, clears
 * the box, calls OnJump and hands focus back to the top-level window. Frame and text colors are
 * reapplied on focus gain and loss, theme change and reattachment to the visual tree.
 */
using Avalonia.Automation;
using System;
using System.Linq;
using System.Globalization;
using Talrovik.Desktop.Localization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Talrovik.Desktop.UI;

/// <summary>
/// 分页条上的直跳页码框：圆角框内输入页码，回车跳转，越界夹回合法范围；
/// 输入自动剥成纯数字。聚焦时描边换成品牌色。
/// </summary>
public sealed class PagerJumpField : UserControl
{
    public const double FieldWidth = 44;
    public const double FieldHeight = 26;
    /// <summary>
    /// Used both as the TextBox MaxLength and as the cap in FilterDigits, so pasted text is cut to
    /// the same length. Seven digits always fit in an int.
    /// </summary>
    public const int MaxDigits = 7;

    /// <summary>总页数，跳转时用作上限。</summary>
    public int TotalPages { get; set; } = 1;
    public Action<int>? OnJump { get; set; }
    /// <summary>
    /// Returns the raw box contents, or an empty string when the text is null.
    /// </summary>
    public string Text => _box.Text ?? string.Empty;

    private readonly Border _frame;
    private readonly TextBox _box;

    public PagerJumpField()
    {
        _box = new TextBox
        {
            FontSize = 12,
            BorderThickness = default,
            BorderBrush = Brushes.Transparent,
            Background = Brushes.Transparent,
            Padding = default,
            MinHeight = 0,
            MinWidth = 0,
            TextAlignment = TextAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "GO",
            MaxLength = MaxDigits,
        };
        _frame = new Border
        {
            Width = FieldWidth,
            Height = FieldHeight,
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1),
            Child = _box,
        };
        Content = _frame;
        VerticalAlignment = VerticalAlignment.Center;
        LocBindings.LocTip(this, "输入页码后回车跳转");

        // 框里只有数字，显式给出辅助功能名字，屏幕朗读器才能念出用途。
        AutomationProperties.SetName(this, L.T("跳到指定页"));
        // Watching TextProperty catches typing and pasting alike. When FilterDigits writes back, a
        // second change fires, but that pass finds the text already clean and returns, so the
        // update does not loop.
        _box.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty) FilterDigits();
        };
        _box.KeyDown += OnKeyDown;
        _box.GotFocus += (_, _) => ApplyBrushes();
        _box.LostFocus += (_, _) => ApplyBrushes();

        ThemeVariantRebuild.RebuildOnThemeVariantChange(this, ApplyBrushes);

        // 重新挂到可视树时重新上色。
        AttachedToVisualTree += (_, _) => ApplyBrushes();
    }

    public void Submit()
    {
        // NumberStyles.None accepts digits only. An empty box fails to parse and returns without
        // clearing the box or jumping.
        if (!int.TryParse(_box.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            return;
        _box.Text = string.Empty;
        var max = Math.Max(1, TotalPages);
        // With TotalPages 12, input 40 jumps to 12 and input 0 jumps to 1. A TotalPages of 0 or
        // less still allows page 1.
        OnJump?.Invoke(Math.Min(Math.Max(1, value), max));
        // 跳转后把焦点交还给窗口
        TopLevel.GetTopLevel(this)?.Focus();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        Submit();
        // Marked handled so the Enter key is not processed any further.
        e.Handled = true;
    }

    // 只保留数字，最多 MaxDigits 位。
    private void FilterDigits()
    {
        var raw = _box.Text ?? string.Empty;
        // For example, "1a2b3" becomes "123", and an eight-digit paste keeps its first seven
        // digits.
        var digits = new string(raw.Where(c => c is >= '0' and <= '9').Take(MaxDigits).ToArray());
        if (digits == raw) return;
        _box.Text = digits;
        // The caret is put after the last kept digit so typing continues at the end.
        _box.CaretIndex = digits.Length;
    }

    /// <summary>
    /// 底色用 SurfaceElevated；聚焦时描边用 Brand，否则用 InputBorder。
    /// </summary>
    private void ApplyBrushes()
    {
        _frame.Background = Brush("X115.SurfaceElevated");
        // IsFocused is read at call time, which is why the focus events call this method again.
        _frame.BorderBrush = _box.IsFocused ? Brush("X115.Brand") : Brush("X115.InputBorder");
        _box.Foreground = Brush("X115.TextMain");
        _box.CaretBrush = Brush("X115.TextMain");
    }

    private IBrush Brush(string key) => this.TryFindResource(key, ActualThemeVariant, out var value)
        && value is IBrush brush
        ? brush
        : Brushes.Gray;
}
