/*
 * A round floating button that fades in once an attached ScrollViewer is scrolled more than one
 * viewport height down, and scrolls it back to the top when clicked. Attach subscribes to
 * ScrollChanged on the viewer. Sync passes the offset and viewport height to ShouldShow, then sets
 * opacity and hit testing, which the opacity transition animates over 150 ms. The look comes from
 * an inner bordered circle whose brushes ApplyTheme reads from ThemeBrush; it runs in the
 * constructor and again on every theme variant change.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.UI;

/// <summary>"回到顶部"圆形浮钮。
/// 透明底、RowBorder 1px 边框、阴影,内嵌上箭头图标。</summary>
public sealed class BackToTopButton : Button
{
    /// <summary>圆钮外径。</summary>
    public const double Diameter = 36d;

    /// <summary>图标边长。</summary>
    public const double IconSize = 14d;

    /// <summary>淡入淡出时长。</summary>
    public static readonly TimeSpan FadeDuration = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// A soft drop shadow under the circle. It reaches past the 36 px bounds, which is why clipping
    /// is turned off below.
    /// </summary>
    private static readonly Avalonia.Media.BoxShadows Shadow =
        Avalonia.Media.BoxShadows.Parse("0 2 6 0 #26000000");

    private readonly ThemeBrush _brush;
    private readonly Border _circle;
    private readonly ClientIcon _icon;
    private ScrollViewer? _scroller;
    private EventHandler<ScrollChangedEventArgs>? _handler;
    /// <summary>
    /// Stores the result of the last Sync, exposed through IsShown.
    /// </summary>
    private bool _shown;

    public BackToTopButton()
    {
        _brush = new ThemeBrush(this);
        _icon = new ClientIcon
        {
            Asset = ClientIconAsset.ArrowUp,
            Size = IconSize,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        var circle = new Border
        {
            Width = Diameter,
            Height = Diameter,
            CornerRadius = new CornerRadius(Diameter / 2d),
            BorderThickness = new Thickness(1),
            BoxShadow = Shadow,
            Child = _icon,
        };
        _circle = circle;
        // 按钮自身完全透明:外观由内部圆形边框承担。
        Background = Brushes.Transparent;
        BorderThickness = default;
        Padding = default;
        Width = Diameter;
        Height = Diameter;
        Cursor = new Cursor(StandardCursorType.Hand);
        Content = circle;
        // Leaves the shadow outside the button's bounds visible.
        ClipToBounds = false;
        // 提示文案"回到顶部",随语言切换重映射。
        LocBindings.LocTip(this, "回到顶部");

        // 透明度 150ms 淡入淡出。
        Transitions = new Transitions
        {
            new DoubleTransition { Property = OpacityProperty, Duration = FadeDuration },
        };
        // The button starts invisible and cannot be clicked until an attached scroller's offset
        // makes it show.
        Opacity = 0d;
        IsHitTestVisible = false;
        ApplyTheme();
        ThemeVariantRebuild.RebuildOnThemeVariantChange(this, ApplyTheme);
        Click += (_, _) => ScrollToTop();
    }

    /// <summary>当前是否显示。</summary>
    internal bool IsShown => _shown;

    /// <summary>显示规则:偏移超过一个视口高度时显示,否则隐藏。</summary>
    internal static bool ShouldShow(double offsetY, double viewportHeight)
        => viewportHeight > 0d && offsetY > viewportHeight;

    /// <summary>绑定外层 ScrollViewer(传 null 解除并隐藏)。</summary>
    public void Attach(ScrollViewer? scroller)
    {
        // Removes the previous subscription so the old scroller stops driving this button after a
        // re-attach.
        if (_scroller is not null && _handler is not null)
        {
            _scroller.ScrollChanged -= _handler;
        }

        _scroller = scroller;
        _handler = null;
        if (scroller is null)
        {
            // Sync(0, 0) always hides the button, because ShouldShow needs a positive viewport
            // height.
            Sync(0d, 0d);
            return;
        }

        // The lambda uses the captured local scroller, so it keeps reading the viewer it was
        // subscribed to.
        _handler = (_, _) => Sync(scroller.Offset.Y, scroller.Viewport.Height);
        scroller.ScrollChanged += _handler;
        // Syncs at once so the state matches the current offset without waiting for a scroll
        // event.
        Sync(scroller.Offset.Y, scroller.Viewport.Height);
    }

    /// <summary>回到顶部。</summary>
    private void ScrollToTop()
    {
        if (_scroller is { } s)
        {
            // Only Y is reset: an offset of (30, 800) becomes (30, 0), keeping the horizontal
            // position.
            s.Offset = s.Offset.WithY(0d);
        }
    }

    private void Sync(double offsetY, double viewportHeight)
    {
        // With a 400 px viewport, an offset of 600 shows the button. An offset of exactly 400
        // hides it, because the comparison is strict.
        var show = ShouldShow(offsetY, viewportHeight);
        _shown = show;
        Opacity = show ? 1d : 0d;
        // A hidden button also turns off hit testing, so the transparent button does not catch
        // clicks meant for content under it.
        IsHitTestVisible = show;
    }

    private void ApplyTheme()
    {
        _circle.Background = _brush["SurfaceElevated"];
        _circle.BorderBrush = _brush["RowBorder"];
        _icon.Foreground = _brush["TextSub"];
    }
}
