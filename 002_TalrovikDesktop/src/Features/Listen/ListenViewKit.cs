using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Features.Watch;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>听页的小部件（与 <see cref="WatchViewKit"/> 同一套主题键与画法）。</summary>
internal static class ListenViewKit
{
    public static void UseListenColors(this Control control) => control.UseWatchColors();

    public static IBrush Brush(Control host, string key) => WatchViewKit.Brush(host, key);

    public static IBrush Tint(Control host, string key, double opacity) => WatchViewKit.Fade(Brush(host, key), opacity);

    public static TextBlock Label(Control host, string text, double size, string colorKey, FontWeight weight = FontWeight.Normal) =>
        WatchViewKit.Text(host, text, size, colorKey, weight);

    public static ClientIcon Icon(Control host, ClientIconAsset asset, double size, string? colorKey = null) =>
        WatchViewKit.Icon(host, asset, size, colorKey);

    public static Button PlainButton(Control content, string? tooltip = null) => WatchViewKit.PlainButton(content, tooltip);

    public static Button ModalButton(Control host, Func<string> title, bool filled) =>
        WatchViewKit.ModalButton(host, title, filled, () => { }, "X115.Brand", "X115.TextMain", "X115.InputBorder");
}
