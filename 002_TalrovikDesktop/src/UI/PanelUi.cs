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
