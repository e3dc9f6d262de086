/*
 * Builds a share sheet in code: a QR code for ShareUrl with a badge over its centre, scan
 * instructions, and an access-code line. Rebuild creates a fresh tree and swaps it into BodyHost.
 * It runs when the view is attached to the visual tree and again on every theme variant change, so
 * colours are looked up again each time. The properties are read only inside Rebuild, so later
 * changes appear only after the next rebuild. The close button only calls OnClose and leaves
 * closing to the host.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Share;

public partial class WechatQrShareSheetView : UserControl
{
    /// <summary>
    /// When empty, no QR code is generated and a link-icon placeholder is shown instead.
    /// </summary>
    public string ShareUrl { get; set; } = "";
    /// <summary>
    /// When empty, the sheet shows the localized "no access code needed" text instead of a code.
    /// </summary>
    public string AccessCode { get; set; } = "";
    /// <summary>
    /// Selects the title, instruction text, badge asset and badge size together.
    /// </summary>
    public bool IsWechat { get; set; } = true;
    /// <summary>
    /// When null, clicking close does nothing.
    /// </summary>
    public Action? OnClose { get; set; }

    public WechatQrShareSheetView()
    {
        InitializeComponent();
        // Brushes are copied into controls as fixed values, so a theme switch needs a full rebuild
        // to pick up new colours.
        UI.ThemeVariantRebuild.RebuildOnThemeVariantChange(this, Rebuild);
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Rebuilding on attach picks up property values set after construction and resolves
        // resources against the attached tree.
        Rebuild();
    }

    /// <summary>
    /// Falls back to gray when the key is missing or does not hold a brush.
    /// </summary>
    private IBrush Brush(string key)
        => this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush b ? b : Brushes.Gray;

    private void Rebuild()
    {
        var col = new StackPanel();

        // 顶栏：标题 + 关闭
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush("X115.TextMain"),
            VerticalAlignment = VerticalAlignment.Center
        }.LocText(() => Localization.L.T(IsWechat
            ? "微信扫码分享"
            : "115生活App或微信扫码分享"));
        Grid.SetColumn(title, 0);
        head.Children.Add(title);

        var close = new Button
        {
            Content = new UI.ClientIcon
            {
                Asset = UI.ClientIconAsset.Close, Size = 13,
                Foreground = Brush("X115.TextSub")
            },
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            Padding = new Avalonia.Thickness(0),
            MinWidth = 0, MinHeight = 0,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The handler reads OnClose at click time, so assigning it after the rebuild still works.
        close.Click += (_, _) => OnClose?.Invoke();
        Grid.SetColumn(close, 1);
        head.Children.Add(close);

        col.Children.Add(new Border
        {
            Padding = new Avalonia.Thickness(20, 16, 20, 12),
            Child = head
        });
        col.Children.Add(new Border { Height = 1, Background = Brush("X115.Hairline") });

        // 主体
        var body = new StackPanel
        {
            Margin = new Avalonia.Thickness(24, 20, 24, 24),
            Spacing = 12
        };

        // A Panel overlays its children, so the badge sits on top of the centre of the QR image.
        var qrRow = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        qrRow.Children.Add(BuildQrImage());
        qrRow.Children.Add(new Border
        {
            Padding = new Avalonia.Thickness(3),
            CornerRadius = new CornerRadius(6),
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new UI.ColorIcon
            {
                AssetPath = IsWechat ? "Win/platform/wechat" : "Win/tabbar/logo",
                Size = IsWechat ? 30 : 32
            }
        });

        // The 200×200 frame around the 180×180 QR image leaves a 10-pixel white margin on every
        // side.
        body.Children.Add(new Border
        {
            Width = 200, Height = 200, CornerRadius = new CornerRadius(10),
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = qrRow
        });

        body.Children.Add(new TextBlock
        {
            FontSize = 13,
            Foreground = Brush("X115.TextMain"),
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center
        }.LocText(() => Localization.L.T(IsWechat
            ? "请用微信「扫一扫」扫描二维码"
            : "请用115生活App或微信「扫一扫」扫描二维码")));

        body.Children.Add(new TextBlock
        {
            FontSize = 11,
            Foreground = Brush("X115.TextMuted"),
            HorizontalAlignment = HorizontalAlignment.Center
        }.LocText("扫码后即可分享给好友或朋友圈"));

        // 访问码
        var sub = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Either a single muted localized run, or a localized label followed by the code itself.
        if (AccessCode.Length == 0)
            sub.Inlines!.Add(new Run { Foreground = Brush("X115.TextMuted") }
                .LocBind(Run.TextProperty, "无需访问码"));
        else
        {
            sub.Inlines!.Add(new Run { Foreground = Brush("X115.TextMuted") }
                .LocBind(Run.TextProperty, "访问码 "));
            // The code is shown as typed, unlocalized, in bold brand colour so it stands out from
            // its label.
            sub.Inlines!.Add(new Run(AccessCode)
            {
                Foreground = Brush("X115.Brand"),
                FontWeight = FontWeight.Bold
            });
        }
        body.Children.Add(sub);

        col.Children.Add(body);

        // Clearing first keeps repeated rebuilds from stacking copies of the sheet.
        BodyHost.Children.Clear();
        BodyHost.Children.Add(col);
    }

    private Control BuildQrImage()
    {
        if (ShareUrl.Length > 0)
        {
            try
            {
                // The pixel size 180 matches the Image size below, so the bitmap is not rescaled.
                var bytes = Features.Login.QrCodeImage.MakePngBytes(ShareUrl, 180);
                using var ms = new System.IO.MemoryStream(bytes);
                var bmp = new Avalonia.Media.Imaging.Bitmap(ms);
                return new Image
                {
                    Source = bmp,
                    Width = 180, Height = 180,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            catch { }
        }
        // Reached when ShareUrl is empty or any step above throws; the placeholder keeps the same
        // 180×180 footprint so the layout does not shift.
        return new Border
        {
            Width = 180, Height = 180,
            Background = Brush("X115.SearchBg"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new UI.ClientIcon
            {
                Asset = UI.ClientIconAsset.Link, Size = 40,
                Foreground = Brush("X115.TextMuted")
            }
        };
    }
}
