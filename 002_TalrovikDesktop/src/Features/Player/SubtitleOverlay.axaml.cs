/*
 * Renders the subtitle cue for the player's current time as styled text in CueHost, rebuilding it
 * from scratch whenever the attached view model reports a change to time, cues or subtitle
 * settings. OnDataContextChanged moves the change subscription to the new view model. Rebuild
 * looks up the cue and builds a control tree through StyledText and MakeText. It then sets
 * alignment and margins, and shrinks the font in the mini player. Effects are drawn by stacking
 * copies of the same text with offset margins inside a Panel, where later children paint over
 * earlier ones.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zalbelor.Net.Video;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 自绘字幕覆盖层：按视图模型的字幕设置（字号、颜色、效果、位置、同步偏移）在覆盖层上排版当前字幕。
/// </summary>
public partial class SubtitleOverlay : UserControl
{
    // 描边用（Style=1）的偏移
    private static readonly (double DX, double DY)[] StrokeOffsets =
        { (1, 1), (-1, -1), (1, -1), (-1, 1) };

    private VideoPlayerViewModel? _vm;

    public SubtitleOverlay()
    {
        InitializeComponent(true);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unsubscribing from the previous view model first stops a replaced view model from still
        // triggering rebuilds here.
        if (_vm is not null) _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm = DataContext as VideoPlayerViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnViewModelPropertyChanged;
        // Rebuilding at once makes a null or non-player DataContext clear the overlay.
        Rebuild();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // 只在字幕内容或样式相关属性变化时重建，其余属性通知不需要经过这里
        if (e.PropertyName is nameof(_vm.CurrentTime)
            or nameof(_vm.CurrentCues)
            or nameof(_vm.SubtitleFontSizePt)
            or nameof(_vm.SubtitleSyncOffset)
            or nameof(_vm.SubtitlePositionIndex)
            or nameof(_vm.SubtitleColorHex)
            or nameof(_vm.SubtitleEffectIndex))
        {
            Rebuild();
        }
    }

    private SubtitleCue? CurrentCue()
    {
        if (_vm is null) return null;
        // The sync offset is subtracted before the lookup, so a positive offset shows cues from an
        // earlier point in the track.
        return SubtitleParser.CueAt(_vm.CurrentTime - _vm.SubtitleSyncOffset, _vm.CurrentCues);
    }

    private void Rebuild()
    {
        CueHost.Children.Clear();
        // Children are cleared first, so when there is no cue, or its text is empty, the overlay
        // stays blank.
        if (_vm is null || CurrentCue() is not { Text.Length: > 0 } cue) return;

        Control textSurface = StyledText(cue.Text);
        bool mini = _vm.IsMiniPlayer;
        // In the mini player the configured size is scaled by 0.65 and later clamped; at full size
        // the configured size is used unchanged.
        double scale = mini ? 0.65 : 1.0;
        const double Fullscreen = 1.0;

        textSurface.HorizontalAlignment = HorizontalAlignment.Center;
        textSurface.VerticalAlignment = _vm.SubtitlePositionIndex switch
        {
            1 => VerticalAlignment.Center,
            2 => VerticalAlignment.Top,
            _ => VerticalAlignment.Bottom
        };

        const double HPad = 12; // 与文字两侧的 padding 一致
        double botClear = 130 * Fullscreen;     // 底部控制栏的避让区域(全屏)；位置 0 为底部
        double botMini = 76;

        // Index 1 centers the text with only horizontal padding. Index 2 leaves room at the top.
        // Any other index leaves room at the bottom for the control bar: 76 in the mini player,
        // otherwise 130.
        const double SHPad = 24;
        // 页边距：底部与顶部各留控制栏避让（垂直居中则不需要偏移）

        textSurface.Margin = _vm.SubtitlePositionIndex switch
        {
            1 => new Thickness(SHPad, 0),
            2 => new Thickness(HPad, mini ? 40 : 72, HPad, 0),
            _ => new Thickness(HPad, 0, HPad, mini ? botMini : botClear)
        };

        // Example: 24 × 0.65 = 15.6 is kept as is, while 40 × 0.65 = 26 is clamped to 20.
        if (scale != Fullscreen) SetFontSize(textSurface, Math.Clamp(_vm.SubtitleFontSizePt * scale, 12.0, 20.0));

        CueHost.Children.Add(textSurface);
    }

    /// <summary>把图层内所有字幕的字号统一改掉（只需要改 TextBlock 的 FontSize）。</summary>
    private static void SetFontSize(Control content, double size)
    {
        // Walks the tree that StyledText builds; any control other than a TextBlock, a Panel or a
        // Border with a child is left unchanged.
        switch (content)
        {
            case TextBlock tb:
                AppFontScale.SetFixed(tb, TextElement.FontSizeProperty, size);
                break;
            case Panel p:
                foreach (var child in p.Children) SetFontSize(child, size);
                break;
            case Border b when b.Child is { } c:
                SetFontSize(c, size);
                break;
        }
    }

    /// <summary>按"字幕效果"选项装扮文字（用叠放的文字模拟描边 / 投影）。</summary>
    private Control StyledText(string text)
    {
        // The null-forgiving access relies on Rebuild having already returned early when the view
        // model is null.
        double fontSize = _vm!.SubtitleFontSizePt;
        Color color = FromHex(_vm.SubtitleColorHex);

        switch (_vm.SubtitleEffectIndex)
        {
            case 1: // 描边（4 方向偏移的描边色文字垫到文字下面）
                IBrush stroke = StrokeBrush(_vm.SubtitleColorHex);
                var strokePanel = new Panel { Margin = new Thickness(0, 6) };
                foreach ((double dx, double dy) in StrokeOffsets)
                {
                    // Margins of (dx, dy, -dx, -dy) shift each copy by one unit without changing
                    // its size, surrounding the text with outline copies in four diagonal
                    // directions.
                    strokePanel.Children.Add(MakeText(text, fontSize, stroke, new Thickness(dx, dy, -dx, -dy)));
                }

                // The colored copy is added last so it paints over all four stroke copies.
                strokePanel.Children.Add(MakeText(text, fontSize, new SolidColorBrush(color), default));
                return strokePanel;

            case 2: // 投影（黑色硬投影垫到文字下面）
                var shadowPanel = new Panel { Margin = new Thickness(0, 6) };
                // The shadow copy is shifted 1 right and 2 down, and the colored text is added
                // after it so it lies on top.
                shadowPanel.Children.Add(MakeText(text, fontSize, PlayerPanelKit.Black(0.85), new Thickness(1, 2, -1, -2)));
                shadowPanel.Children.Add(MakeText(text, fontSize, new SolidColorBrush(color), default));
                return shadowPanel;

            case 3: // 文字背景（半透明底托 + 四周留白）
                return new Border
                {
                    Background = PlayerPanelKit.Black(0.55),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(12, 6),
                    Child = MakeText(text, fontSize, new SolidColorBrush(color), default)
                };

            default: // 正常
                return MakeText(text, fontSize, new SolidColorBrush(color), new Thickness(0, 6));
        }
    }

    private static TextBlock MakeText(string text, double fontSize, IBrush brush, Thickness margin)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.SemiBold,
            Foreground = brush,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = margin
        };
        AppFontScale.SetFixed(tb, TextElement.FontSizeProperty, fontSize);
        return tb;
    }

    /// <summary>按字幕颜色算一个对比度高的描边色：颜色越亮描边越深（反之亦然）。</summary>
    private static IBrush StrokeBrush(int colorHex)
    {
        double r = (colorHex >> 16) & 0xFF, g = (colorHex >> 8) & 0xFF, b = colorHex & 0xFF;
        // Weighted channel brightness from 0 to 255; white gives 255 and a black stroke, while
        // pure blue 0x0000FF gives about 29 and a white stroke.
        double luminance = 0.299 * r + 0.587 * g + 0.114 * b;
        return luminance > 128 ? PlayerPanelKit.Black(0.9) : PlayerPanelKit.White(0.9);
    }

    /// <summary>
    /// Only the low 24 bits are read, as red, green and blue; FromRgb makes the color fully opaque.
    /// </summary>
    internal static Avalonia.Media.Color FromHex(int hex) => Avalonia.Media.Color.FromRgb(
        (byte)((hex >> 16) & 0xFF),
        (byte)((hex >> 8) & 0xFF),
        (byte)(hex & 0xFF));
}
