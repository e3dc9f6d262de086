using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.UI;

/// <summary>Small builders the code-built dialog panels share; colours come from the panel's <see cref="ThemeBrush"/>.</summary>
public static class PanelUi
{
    public static TextBlock Text(ThemeBrush theme, string text, double size, string colorKey, FontWeight weight = FontWeight.Normal) =>
        new()
        {
            Text = text,
            FontSize = size,
            Foreground = theme[colorKey],
            FontWeight = weight,
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>A brush of the control's theme by its full resource key; grey when missing.</summary>
    public static IBrush ResourceBrush(this Control owner, string key) =>
        owner.TryFindResource(key, owner.ActualThemeVariant, out var value) && value is IBrush brush ? brush : Brushes.Gray;

    /// <summary>A one-line text in a theme colour, cut with an ellipsis when too long.</summary>
    public static TextBlock TrimmedText(this Control owner, string text, double size, string colorKey, FontWeight weight = FontWeight.Normal) =>
        new() { Text = text, FontSize = size, Foreground = owner.ResourceBrush(colorKey), FontWeight = weight, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>A plain text button that runs <paramref name="click"/>.</summary>
    public static Button TextButton(string text, Action click, bool enabled = true)
    {
        var button = new Button { Content = text, IsEnabled = enabled, Padding = new Thickness(10, 4) };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Gives the panel these children in this order. Ones it already holds stay attached (so they keep focus and
    /// scroll position); they must come in the order they are already in.
    /// </summary>
    public static void SetChildren(this Panel panel, IReadOnlyList<Control> children)
    {
        panel.Children.RemoveAll(panel.Children.Except(children).ToList());
        for (var i = 0; i < children.Count; i++)
            if (i == panel.Children.Count || panel.Children[i] != children[i]) panel.Children.Insert(i, children[i]);
    }

    public static ClientIcon Icon(ThemeBrush theme, ClientIconAsset asset, double size, string colorKey) =>
        new() { Asset = asset, Size = size, Foreground = theme[colorKey] };

    public static Button PlainButton(Control content, string? tooltip = null) => Features.Watch.WatchViewKit.PlainButton(content, tooltip);

    public static Button CloseButton(ThemeBrush theme, Action onClose)
    {
        var button = PlainButton(Icon(theme, ClientIconAsset.Close, 12, "TextSub"), L.T("关闭"));
        button.Click += (_, _) => onClose();
        return button;
    }

    /// <summary>A dialog footer button: brand-filled when primary, outlined otherwise.</summary>
    public static Button PcModalButton(ThemeBrush theme, Func<string> text, bool primary, Action onClick)
    {
        var label = new TextBlock { FontSize = 13, Foreground = primary ? theme["OnBrand"] : theme["TextMain"] }.LocText(text);
        var button = new Button
        {
            Content = label,
            MinWidth = 72,
            Height = 32,
            Padding = new Thickness(16, 0),
            CornerRadius = new CornerRadius(6),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = primary ? theme["Brand"] : theme["SurfaceElevated"],
            BorderBrush = primary ? Brushes.Transparent : theme["InputBorder"],
            BorderThickness = new Thickness(primary ? 0 : 1),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    public static Border HDivider(ThemeBrush theme) => new() { Height = 1, Background = theme["Divider"] };
}
