/*
 * Builds the footer buttons of the share modal. The buttons come in two styles: a bordered
 * secondary style and a filled primary style. Both public overloads route into Build, which wraps
 * a localized label in a fixed-size Border "face" inside an otherwise chrome-less Button. The
 * face's colours come from resource keys resolved through the host control, so they follow
 * resource changes. Pointer events swap the face background between its idle and hover keys, and
 * the IsEnabled state sets the face's opacity.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Share;

/// <summary>
/// 分享弹窗 footer 按钮(复制上传链接 / 提取链接 / 我的上传)。
/// 统一样式:h=32 / padding 0 18px / radius 6 / 字号 13px / 1px 描边 / 雾面底。
/// </summary>
public static class ShareModalButton
{
    /// <summary>分享弹窗 footer 按钮高度。</summary>
    public const double Height = 32;

    /// <summary>分享弹窗 footer 按钮水平内边距。</summary>
    public const double HorizontalPadding = 18;

    /// <summary>分享弹窗 footer 按钮圆角。</summary>
    public const double CornerRadius = 6;

    /// <summary>footer 按钮字号。</summary>
    public const double FontSize = 13;

    /// <summary>footer 按钮描边粗细。</summary>
    public const double StrokeThickness = 1;

    /// <summary>disabled 时 Face 不透明度。</summary>
    public const double DisabledOpacity = 0.45;

    /// <summary>次要按钮:描边 + 雾面底(提取链接 / 我的上传)。</summary>
    public static Button Secondary(Control host, string zhHans)
        => Secondary(host, new System.Func<string>(() => L.T(zhHans)));

    /// <summary>
    /// Secondary passes no colour keys, because Build ignores them for non-primary buttons and uses
    /// fixed surface, hover and border keys.
    /// </summary>
    public static Button Secondary(Control host, Func<string> text)
        => Build(host, text, primary: false, bgKey: null, hoverKey: null);

    /// <summary>主按钮(复制上传链接)。
    /// bgKey 默认 X115.Brand;hoverKey 缺省时,bgKey 为 X115.Brand 则用 X115.BrandHover,否则沿用 bgKey。</summary>
    public static Button Primary(
        Control host,
        string zhHans,
        string? bgKey = "X115.Brand",
        string? hoverKey = null)
        => Primary(
            host,
            new System.Func<string>(() => L.T(zhHans)),
            bgKey,
            hoverKey);

    /// <summary>
    /// Hover key resolution works like this. If bgKey is "X115.Brand", the hover key becomes
    /// "X115.BrandHover". If bgKey is any other key, the hover key equals bgKey, so hovering shows
    /// no colour change. If bgKey is null, both keys stay null and Build falls back to the brand
    /// pair.
    /// </summary>
    public static Button Primary(
        Control host,
        Func<string> text,
        string? bgKey = "X115.Brand",
        string? hoverKey = null)
        => Build(
            host,
            text,
            primary: true,
            bgKey: bgKey,
            hoverKey: hoverKey ?? (bgKey == "X115.Brand" ? "X115.BrandHover" : bgKey));

    private static Button Build(
        Control host,
        Func<string> text,
        bool primary,
        string? bgKey,
        string? hoverKey)
    {
        var label = new TextBlock
        {
            FontSize = FontSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.LocText(text);
        // Binding to the host's resource observable lets the text colour follow resource changes
        // instead of being fixed at creation.
        label.Bind(
            TextBlock.ForegroundProperty,
            host.GetResourceObservable(primary ? "X115.OnBrand" : "X115.TextMain"));

        // A primary button with a null bgKey still gets the brand background.
        var idleBg = primary ? (bgKey ?? "X115.Brand") : "X115.SurfaceElevated";
        var hoverBg = primary ? (hoverKey ?? "X115.BrandHover") : "X115.BtnHoverBg";

        var face = new Border
        {
            Height = Height,
            Padding = new Thickness(HorizontalPadding, 0),
            CornerRadius = new CornerRadius(CornerRadius),
            BorderThickness = new Thickness(primary ? 0 : StrokeThickness),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Child = label,
        };
        face.Bind(Border.BackgroundProperty, host.GetResourceObservable(idleBg));
        // Primary faces have zero border thickness, so only secondary faces need a border brush.
        if (!primary)
            face.Bind(Border.BorderBrushProperty, host.GetResourceObservable("X115.InputBorder"));

        // The Button's own background, padding and minimum size are cleared, so the face alone
        // sets the visible size and shape.
        var button = new Button
        {
            Content = face,
            Background = Brushes.Transparent,
            BorderThickness = default,
            Padding = default,
            MinWidth = 0,
            MinHeight = 0,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };

        // Hover is handled by rebinding instead of assigning a brush, so both states keep tracking
        // their resource key.
        button.PointerEntered += (_, _) => face.Bind(Border.BackgroundProperty, host.GetResourceObservable(hoverBg));
        button.PointerExited += (_, _) => face.Bind(Border.BackgroundProperty, host.GetResourceObservable(idleBg));
        // Opacity is set on the face, so the label inside it dims along with it.
        button
            .GetObservable(InputElement.IsEnabledProperty)
            .Subscribe(new AnonymousObserver<bool>(enabled => face.Opacity = enabled ? 1 : DisabledOpacity));

        return button;
    }

    /// <summary>
    /// Only OnNext does any work; completion and error notifications are ignored.
    /// </summary>
    private sealed class AnonymousObserver<T>(Action<T> onNext) : IObserver<T>
    {
        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(T value) => onNext(value);
    }
}
