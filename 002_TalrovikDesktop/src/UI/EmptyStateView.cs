/*
 * Placeholder that centers a fixed illustration, a title and an optional description, stacked
 * vertically. The three child controls are built once in the constructor, and the static handlers
 * write Title, Desc and IconWidth changes straight into them. Text colors are bound to theme
 * resources, so they follow resource changes without extra code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Talrovik.Desktop.UI
{
    /// <summary>
    /// 通用空状态容器。宽度 130px。
    /// </summary>
    public class EmptyStateView : ContentControl
    {
        /// <summary>
        /// Passed to ColorIcon, which resolves it under Assets/Icons as an SVG first and then as a
        /// PNG.
        /// </summary>
        private const string IllustrationAsset = "FileTypes/empty_state";

        public static readonly StyledProperty<string?> TitleProperty =
            AvaloniaProperty.Register<EmptyStateView, string?>(nameof(Title));

        public static readonly StyledProperty<string?> DescProperty =
            AvaloniaProperty.Register<EmptyStateView, string?>(nameof(Desc));

        /// <summary>
        /// Illustration width; the default 130 gives a height of 130 * 100 / 160 = 81.25.
        /// </summary>
        public static readonly StyledProperty<double> IconWidthProperty =
            AvaloniaProperty.Register<EmptyStateView, double>(nameof(IconWidth), 130);

        private readonly ColorIcon _illustration;
        private readonly TextBlock _title;
        private readonly TextBlock _desc;

        static EmptyStateView()
        {
            // The title stays visible even when empty, because only the description toggles its
            // visibility.
            TitleProperty.Changed.AddClassHandler<EmptyStateView>((x, e) =>
                x._title.Text = (string?)e.NewValue);
            DescProperty.Changed.AddClassHandler<EmptyStateView>((x, e) =>
                x.ApplyDesc((string?)e.NewValue));
            IconWidthProperty.Changed.AddClassHandler<EmptyStateView>((x, e) =>
                x.ApplyIconWidth((double)e.NewValue!));
        }

        public EmptyStateView()
        {
            // PreserveAspect stays false, so assigning AssetPath doesn't rerun ColorIcon's sizing
            // and overwrite the box that ApplyIconWidth sets.
            _illustration = new ColorIcon { AssetPath = IllustrationAsset };
            _title = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The resource observable updates the brush whenever the key resolves or its value
            // changes, such as on a theme switch.
            _title.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("X115.TextSub"));

            // Hidden until a non-empty Desc arrives, then wraps within the width the panel gives
            // it.
            _desc = new TextBlock
            {
                FontSize = 12,
                IsVisible = false,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            _desc.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("X115.TextMuted"));
            // Replaces the 20x20 box that ColorIcon set in its own constructor.
            ApplyIconWidth(IconWidth);

            var panel = new StackPanel
            {
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(_illustration);
            panel.Children.Add(_title);
            panel.Children.Add(_desc);
            Content = panel;

            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            HorizontalContentAlignment = HorizontalAlignment.Center;
            VerticalContentAlignment = VerticalAlignment.Center;
            // The control stretches over the host area while its content stays centered, and the
            // padding keeps the stack at least 40 units from each edge.
            Padding = new Thickness(40);
        }

        public string? Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string? Desc
        {
            get => GetValue(DescProperty);
            set => SetValue(DescProperty, value);
        }

        public double IconWidth
        {
            get => GetValue(IconWidthProperty);
            set => SetValue(IconWidthProperty, value);
        }

        private void ApplyDesc(string? desc)
        {
            _desc.Text = desc;
            // Null and empty both hide the line, so it takes no space in the stack.
            _desc.IsVisible = !string.IsNullOrEmpty(desc);
        }

        private void ApplyIconWidth(double width)
        {
            _illustration.Width = width;
            // 插图按 160x100 比例；保留高宽比，避免图案变形
            _illustration.Height = width * 100.0 / 160.0;
        }
    }
}
