using System;
using Avalonia.Controls;

namespace Talrovik.Desktop.UI;

/// <summary>位图图标（Assets/Icons 下的 png）：常态一张，指针悬停时换成高亮的一张。</summary>
public static class AppIconView
{
    /// <summary><paramref name="content"/> 为 <see cref="Image"/> 时装上两态图；其他内容不动。</summary>
    public static void ApplyImageAssets(object? content, string hoverAsset, string normalAsset)
    {
        if (content is not Image image) return;
        var normal = EmbeddedBitmapCache.Get(new Uri($"avares://Talrovik/Assets/Icons/{normalAsset}"));
        var hover = EmbeddedBitmapCache.Get(new Uri($"avares://Talrovik/Assets/Icons/{hoverAsset}")) ?? normal;
        image.Source = normal;
        var host = image.Parent as Control ?? image;
        host.PointerEntered += (_, _) => image.Source = hover;
        host.PointerExited += (_, _) => image.Source = normal;
    }
}
