/*
 * Builds a toolbar button's content: a size-13 label alone when no icon key is given, else a
 * horizontal row of a 16-pixel icon followed by the label, wrapped in the record.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace Talrovik.Desktop.UI;

/// <summary>工具栏按钮的内容：可选图标（Assets/Icons 下的路径）+ 文字。</summary>
public static class ToolbarChromeFactory
{
    public sealed record TextToolbarPayload(Control Content);

    public static TextToolbarPayload CreateTextToolbarPayload(string label, string? iconKey)
    {
        var text = new TextBlock { Text = label, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        // Empty and null both mean no icon.
        if (string.IsNullOrEmpty(iconKey)) return new TextToolbarPayload(text);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new ColorIcon { AssetPath = iconKey, Size = 16, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(text);
        return new TextToolbarPayload(row);
    }
}
