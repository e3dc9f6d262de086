using Avalonia;
using Avalonia.Media;
using Zalbelor.Net.Purchase;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>The purchase center's shared colours (a light surface with a gold VIP accent).</summary>
public static class VipTheme
{
    public static readonly Color Brand = Color.FromRgb(0x25, 0x6B, 0xF5);
    public static readonly Color Accent = Color.FromRgb(0xF0, 0xA0, 0x30);
    public static readonly Color AccentDeep = Color.FromRgb(0xC9, 0x7A, 0x12);
    public static readonly Color TextMain = Color.FromRgb(0x1F, 0x23, 0x29);
    public static readonly Color TextSub = Color.FromRgb(0x64, 0x6A, 0x73);
    public static readonly Color TextMuted = Color.FromRgb(0x9A, 0xA0, 0xA8);
    public static readonly Color Danger = Color.FromRgb(0xF5, 0x3F, 0x3F);
    public static readonly Color Warning = Color.FromRgb(0xFF, 0x8A, 0x00);
    public static readonly Color Success = Color.FromRgb(0x1F, 0xB2, 0x5A);
    public static readonly Color Surface = Color.FromRgb(0xF7, 0xF8, 0xFA);
    public static readonly Color SurfaceElevated = Colors.White;
    public static readonly Color SearchBg = Color.FromRgb(0xF4, 0xF5, 0xF7);
    public static readonly Color Divider = Color.FromRgb(0xEE, 0xEF, 0xF1);
    public static readonly Color Hairline = Color.FromRgb(0xE3, 0xE5, 0xE8);
    public static readonly Color DisabledGray = Color.FromRgb(0xC9, 0xCD, 0xD4);
    public static readonly Color CardBg = Colors.White;
    public static readonly Color CardBorder = Color.FromRgb(0xEC, 0xE3, 0xD3);
    public static readonly Color CardBorderSelected = Color.FromRgb(0xF0, 0xB4, 0x5A);
    public static readonly Color CardFooterBg = Color.FromRgb(0xFB, 0xF4, 0xE8);
    public static readonly Color CardGradientTop = Color.FromRgb(0xFF, 0xF3, 0xDE);
    public static readonly Color PrivPillBg = Color.FromRgb(0xFF, 0xF6, 0xE6);
    public static readonly Color TagBorder = Color.FromRgb(0xF2, 0xDC, 0xB8);
    public static readonly Color PriceText = Color.FromRgb(0xF5, 0x3F, 0x3F);
    public static readonly Color PriceDark = Color.FromRgb(0x1F, 0x23, 0x29);
    public static readonly Color CouponText = Color.FromRgb(0xE8, 0x3B, 0x2E);
    public static readonly Color GiveSpaceHighlight = Color.FromRgb(0xE8, 0x7A, 0x00);
    public static readonly Color FloatingPay = Color.FromRgb(0x2B, 0x22, 0x18);
    public static readonly Color NoticeBg = Color.FromRgb(0xFF, 0xF7, 0xE8);
    public static readonly Color NoticeText = Color.FromRgb(0x9A, 0x6B, 0x2E);

    public static readonly IBrush CouponGradient = Gradient(Color.FromRgb(0xFF, 0x7A, 0x59), Color.FromRgb(0xF5, 0x3F, 0x3F));
    public static readonly IBrush CardSelectedGradient = Gradient(CardGradientTop, Colors.White);

    public static Color WithOpacity(Color color, double opacity) => Color.FromArgb((byte)Math.Round(color.A * opacity), color.R, color.G, color.B);

    /// <summary>A top-to-bottom gradient.</summary>
    public static IBrush Gradient(Color top, Color bottom) => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(top, 0), new GradientStop(bottom, 1) },
    };
}

/// <summary>Per-tab colours, banner text and gem image of the purchase center.</summary>
public sealed record PurchaseTabTheme(
    Color KeywordColor, Color CardBorder, Color SelectedBorder, Color SelectedShadow, Color PayButtonBg, Color PayButtonText,
    string Keyword, string Line1Suffix, string Line2, string GemImage)
{
    public Color CheckBg => SelectedBorder;
    public Color DescBorder => CardBorder;
    public Color GuideBorder => CardBorder;
    public Color GuideCheck => KeywordColor;
    public Color PillBg => VipTheme.WithOpacity(KeywordColor, 0.12);
    public Color PillText => KeywordColor;
    public Color PriceColor => VipTheme.PriceText;
    public Color OriginalPriceColor => VipTheme.TextMuted;
    public Color SelectedPrice => VipTheme.PriceText;
    public Color SelectedOriginalPrice => VipTheme.TextSub;
    public Color SelectedTitle => VipTheme.TextMain;
    public Color SummaryPrice => VipTheme.PriceText;
    public Color SummaryOrig => VipTheme.TextMuted;
    public Color SummarySave => VipTheme.Danger;
    public IBrush DescGradient => VipTheme.Gradient(VipTheme.WithOpacity(KeywordColor, 0.08), Colors.White);
    public IBrush FootGradient => VipTheme.Gradient(VipTheme.CardFooterBg, VipTheme.CardFooterBg);
    public IBrush SelectedFootGradient => VipTheme.Gradient(KeywordColor, SelectedBorder);
    public IBrush SelectedCardGradient => VipTheme.Gradient(VipTheme.WithOpacity(KeywordColor, 0.10), Colors.White);
    public IBrush BadgeGradient => VipTheme.Gradient(VipTheme.Danger, VipTheme.Warning);

    public static readonly PurchaseTabTheme Vip = new(VipTheme.AccentDeep, VipTheme.CardBorder, VipTheme.CardBorderSelected, Color.FromArgb(0x33, 0xF0, 0xA0, 0x30),
        Color.FromRgb(0x2B, 0x22, 0x18), Color.FromRgb(0xF8, 0xD9, 0xA0), "VIP", "会员 尊享特权", "更大空间，更快传输，更多权益", "Purchase/gem_vip");
    public static readonly PurchaseTabTheme Space = Vip with { KeywordColor = VipTheme.Brand, SelectedBorder = Color.FromRgb(0x6C, 0x9B, 0xFA), PayButtonBg = VipTheme.Brand,
        PayButtonText = Colors.White, Keyword = "空间", Line1Suffix = " 按需扩容", Line2 = "存储空间按量购买", GemImage = "Purchase/gem_space" };
    public static readonly PurchaseTabTheme Odq = Space with { Keyword = "离线配额", Line2 = "请购买云下载配额" };
    public static readonly PurchaseTabTheme Nld = Space with { Keyword = "流量", Line2 = "请购买流量套餐包获得更多的免登录下载流量" };
    public static readonly PurchaseTabTheme Fengbi = Vip with { KeywordColor = VipTheme.Warning, Keyword = "枫币", Line1Suffix = " 充值", Line2 = "1元=100枫币，长期可用", GemImage = "Purchase/gem_fengbi" };

    public static PurchaseTabTheme For(PurchaseTab tab) => tab switch
    {
        PurchaseTab.Space => Space,
        PurchaseTab.Odq => Odq,
        PurchaseTab.Nld => Nld,
        PurchaseTab.Fengbi => Fengbi,
        _ => Vip,
    };
}
