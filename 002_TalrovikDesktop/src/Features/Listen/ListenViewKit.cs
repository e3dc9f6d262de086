using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Features.Watch;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>听页的小部件（与 <see cref="WatchViewKit"/> 同一套主题键与画法）。</summary>
internal static class ListenViewKit
{
    /// <summary>
    /// The listen page draws with the same theme keys as the watch page, so its colours are taken
    /// from there unchanged.
    /// </summary>
    public static void UseListenColors(this Control control) => control.UseWatchColors();

    public static IBrush Brush(Control host, string key) => WatchViewKit.Brush(host, key);

    /// <summary>
    /// Returns the brush for the key, faded to the given opacity.
    /// </summary>
    public static IBrush Tint(Control host, string key, double opacity) => WatchViewKit.Fade(Brush(host, key), opacity);

    public static TextBlock Label(Control host, string text, double size, string colorKey, FontWeight weight = FontWeight.Normal) =>
        WatchViewKit.Text(host, text, size, colorKey, weight);

    public static ClientIcon Icon(Control host, ClientIconAsset asset, double size, string? colorKey = null) =>
        WatchViewKit.Icon(host, asset, size, colorKey);

    public static Button PlainButton(Control content, string? tooltip = null) => WatchViewKit.PlainButton(content, tooltip);

    /// <summary>
    /// The click action is empty, so callers attach their own Click handler to the returned button.
    /// </summary>
    public static Button ModalButton(Control host, Func<string> title, bool filled) =>
        WatchViewKit.ModalButton(host, title, filled, () => { }, "X115.Brand", "X115.TextMain", "X115.InputBorder");

    /// <summary>播放落点：壳层启动时设为 <c>ListenWindowAudioPlayer</c> / <c>WatchWindowVideoPlayer</c>。</summary>
    public static IListenAudioPlayer? AudioPlayer { get; set; }

    /// <summary>
    /// Like AudioPlayer, this stays null until the shell sets it at startup.
    /// </summary>
    public static IWatchVideoPlayer? VideoPlayer { get; set; }

    // ---- 书架/列表/详情页共用的几块（听、看两页同用）----

    public static Button Action(Control host, string text, Action action, bool primary = false)
    {
        // The right margin of 8 spaces the buttons when several sit side by side in a title bar.
        var b = WatchViewKit.ModalButton(host, text, primary, action, "X115.Brand", "X115.TextMain", "X115.InputBorder");
        b.Margin = new Thickness(0, 0, 8, 0);
        return b;
    }

    /// <summary>页：返回 + 标题栏，下接可滚动的正文。</summary>
    public static DockPanel Page(Control host, string title, Action? back, Control body, params Control[] actions) => Page(host, title, back, new ScrollViewer(), body, actions);

    /// <summary>同上；同一页重建时传回同一个 <paramref name="scroll"/>，滚动位置不变。</summary>
    public static DockPanel Page(Control host, string title, Action? back, ScrollViewer scroll, Control body, params Control[] actions)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 16, 24, 12), Spacing = 12 };
        if (back != null) bar.Children.Add(WatchViewKit.IconButton(host, ClientIconAsset.ArrowLeft, () => L.T("返回"), back, "X115.TextMain"));
        bar.Children.Add(Label(host, title, 18, "X115.TextMain", FontWeight.SemiBold));
        foreach (var a in actions) bar.Children.Add(a);
        var page = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        page.Children.Add(bar);
        (scroll.Parent as Panel)?.Children.Remove(scroll);
        // The padded Border is created only on the first call and kept afterwards. Later rebuilds
        // swap only its child, so the scroll offset is kept.
        if (scroll.Content is not Border box) scroll.Content = box = new Border { Padding = new Thickness(24, 0, 24, 24) };
        box.Child = body;
        page.Children.Add(scroll);
        return page;
    }

    /// <summary>
    /// When the message is null or empty the block is hidden, so it can always stay in the layout.
    /// </summary>
    public static TextBlock Error(Control host, string? message) =>
        new() { Text = message ?? "", IsVisible = !string.IsNullOrEmpty(message), Foreground = Brushes.IndianRed, Margin = new Thickness(0, 4) };

    /// <summary>封面卡片（书架横排与网格共用）。</summary>
    public static Button Card(Control host, Uri? cover, string title, string? sub, Action open, MediaDefaultThumbnailKind kind)
    {
        // The width of 132 matches the square cover, so the title is trimmed with an ellipsis to
        // the cover's width.
        var stack = new StackPanel { Width = 132, Spacing = 4 };
        stack.Children.Add(new Border
        {
            Width = 132, Height = 132, CornerRadius = new CornerRadius(8), ClipToBounds = true, Background = Brush(host, "X115.SearchBg"),
            Child = new CachedThumbImage { Source = cover, Placeholder = MediaDefaultThumbnail.Create(kind, MediaDefaultThumbnailAspect.SmallSquare1By1, 132, 132) },
        });
        stack.Children.Add(new TextBlock { Text = title, FontSize = 13, Foreground = Brush(host, "X115.TextMain"), TextTrimming = TextTrimming.CharacterEllipsis });
        // The subtitle line is added only when it has text, so cards without one are shorter.
        if (!string.IsNullOrEmpty(sub)) stack.Children.Add(Label(host, sub, 12, "X115.TextMuted"));
        var button = PlainButton(stack);
        button.Margin = new Thickness(0, 0, 16, 16);
        button.Click += (_, _) => open();
        return button;
    }

    /// <summary>一行文本（文件、搜索结果等）。</summary>
    public static Button Row(Control host, string text, string? right, Action click)
    {
        // The transparent background makes the whole row hit-testable, including the gap between
        // the two texts.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Height = 40, Background = Brushes.Transparent };
        grid.Children.Add(new TextBlock { Text = text, FontSize = 14, Foreground = Brush(host, "X115.TextMain"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        // The right column is always present and shows an empty string when there is no right
        // text.
        var r = Label(host, right ?? "", 12, "X115.TextMuted");
        Grid.SetColumn(r, 1);
        grid.Children.Add(r);
        var button = PlainButton(grid);
        // Both alignments stretch so the row fills the list width and the right text sits at the
        // far edge.
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.Click += (_, _) => click();
        return button;
    }

    public static TextBox Field(string text, string placeholder, Action<string> changed, bool multiline = false)
    {
        // Only the placeholder goes through L.T; the text is shown as given. A multiline box gets
        // a taller minimum height.
        var box = new TextBox { Text = text, PlaceholderText = L.T(placeholder), AcceptsReturn = multiline, MinHeight = multiline ? 72 : 32, Margin = new Thickness(0, 4, 0, 8) };
        // A null Text is reported to the handler as an empty string.
        box.TextChanged += (_, _) => changed(box.Text ?? "");
        return box;
    }

    // ---- 类型选择器（ListenTypePickerView）用的几块，画法同 WatchViewKit ----

    private static readonly WatchDialogPalette Palette = new("DORVIDOR.Brand", "DORVIDOR.TextMain", "DORVIDOR.TextSub", "DORVIDOR.TextMuted", "DORVIDOR.InputBorder", "DORVIDOR.SurfaceElevated");

    public static WrapPanel Flow() => WatchViewKit.Flow(8);

    public static Control FlowChild(Control child) => child;

    public static TextBox PlainTextBox(string text, string placeholder, double size) =>
        new() { Text = text, PlaceholderText = placeholder, FontSize = size, MinWidth = 320, BorderThickness = new Thickness(0), Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center };

    public static Border InputBox(Control host, Control content, double height, double radius) =>
        new() { Height = height, CornerRadius = new CornerRadius(radius), BorderThickness = new Thickness(1), BorderBrush = Brush(host, "DORVIDOR.InputBorder"), Child = content };

    public static Button Chip(Control host, string text, bool selected, Action action) =>
        WatchViewKit.Chip(host, text, selected, action, "DORVIDOR.Brand", "DORVIDOR.SearchBg", "DORVIDOR.TextMain");

    /// <summary>右键菜单；每项（标题, 是否危险操作, 动作）。</summary>
    public static void WithLocContextMenu(Control target, params (Func<string> Title, bool Danger, Action Action)[] items)
    {
        var menu = new ContextMenu();
        foreach (var (title, danger, action) in items)
        {
            // The header is bound through LocBindings from the title function rather than set once
            // as a string.
            var item = LocBindings.Bind(new MenuItem(), Avalonia.Controls.Primitives.HeaderedSelectingItemsControl.HeaderProperty, title);
            if (danger) item.Foreground = Brushes.IndianRed;
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        // This replaces any context menu the target already had.
        target.ContextMenu = menu;
    }

    public static Control InputDialogCard(Control host, string title, string placeholder, string confirm, string initial, Action<string> ok, Action close) =>
        WatchViewKit.InputDialog(host, () => title, placeholder, () => confirm, initial, ok, close, Palette);

    /// <summary>确认卡片；<paramref name="ok"/> 为 null 时只有一个关闭用的按钮。</summary>
    public static Control ConfirmDialogCard(Control host, string title, string message, string confirm, bool danger, Action? ok, Action close) =>
        WatchViewKit.ConfirmDialog(host, () => title, () => message, () => confirm, ok ?? close, close, danger ? Palette with { BrandKey = "DORVIDOR.Danger" } : Palette, showCancel: ok != null);
}
