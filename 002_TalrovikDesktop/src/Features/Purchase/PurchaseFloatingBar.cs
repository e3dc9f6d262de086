/*
 * Builds the bottom checkout bar as one horizontal row: a cart entry, a pay button and an
 * agreement notice. Build creates a fresh tree each time and reads everything from the view model
 * at that moment. Clicks go back to the view model's OpenCart, BeginCheckout and OpenAgreement.
 * AffectedBy names the property changes that matter to this section. PayTitle picks the button
 * text from the blocked reason, the product's sale status and the payable amount.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>底部浮动结账栏：14px 上下内边距，白底细上边；gap20 横排 = 购物车入口 / 立即支付按钮（高 48）/
/// 「开通前阅读并同意《协议》。」说明。</summary>
public sealed class PurchaseFloatingBar : PurchaseSection
{
    public PurchaseFloatingBar(PurchaseCenterViewModel vm) : base(vm) { }

    /// <summary>
    /// This list should cover every property that can change CanPay, PayBlockedReason, PayableCny
    /// or the selected product's sale status. If one is missing, the bar can keep a stale title,
    /// color or enabled state.
    /// </summary>
    protected override bool AffectedBy(string propertyName)
        => propertyName is "SelectedProduct" or "Count" or "ActiveTab" or "FengbiAmount" or "MethodOption" or "Catalog" or "IsLoadingCatalog" or "Method" or "FengbiBalance";

    protected override Control Build()
    {
        var root = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 20, VerticalAlignment = VerticalAlignment.Center };
        var gray = VipTheme.WithOpacity(VipTheme.TextMain, 0.6);
        // 购物车入口：图标在上，「购物车」11px 灰在下。
        var cartEntry = new StackPanel { Orientation = Orientation.Vertical, Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center };
        cartEntry.Children.Add(new ClientIcon { AssetPath = PurchaseAsset.Path("vip_shopping_cart"), Size = 20, Foreground = PurchaseSection.Brush(gray), HorizontalAlignment = HorizontalAlignment.Center });
        var cartLabel = PurchaseSection.LocText("购物车", 11, gray);
        cartLabel.HorizontalAlignment = HorizontalAlignment.Center;
        cartEntry.Children.Add(cartLabel);
        var cartButton = PurchaseSection.PlainButton(cartEntry);
        cartButton.Name = "purchase.floatingCart";
        cartButton.VerticalAlignment = VerticalAlignment.Center;
        cartButton.Click += (_, _) => Vm.OpenCart();
        root.Children.Add(cartButton);

        // CanPay is read once, so the background color and IsEnabled always agree within one
        // build.
        bool canPay = Vm.CanPay;
        var payTitle = PurchaseSection.Text(PayTitle(), 16, Colors.White, FontWeight.SemiBold);
        payTitle.HorizontalAlignment = HorizontalAlignment.Center;
        var pay = new Button
        {
            Content = payTitle,
            Height = 48,
            Padding = new Thickness(40, 0),
            MinWidth = 0,
            Background = PurchaseSection.Brush(canPay ? VipTheme.FloatingPay : VipTheme.DisabledGray),
            BorderThickness = default,
            CornerRadius = new CornerRadius(8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            IsEnabled = canPay,
            Cursor = new Cursor(StandardCursorType.Hand),
            Name = "purchase.floatingPay",
        };
        // The handler only fires when the button is enabled, that is, when CanPay was true at
        // build time.
        pay.Click += (_, _) => Vm.BeginCheckout();
        root.Children.Add(pay);

        var notice = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        notice.Children.Add(PurchaseSection.LocText("开通前阅读并同意", 13, gray));
        // The agreement title comes from the view model and sits between the two fixed text
        // pieces.
        var agreement = PurchaseSection.LinkButton(Vm.AgreementTitle, 13, VipTheme.Brand);
        agreement.Name = "purchase.floatingAgreement";
        agreement.Click += (_, _) => Vm.OpenAgreement();
        notice.Children.Add(agreement);
        notice.Children.Add(PurchaseSection.LocText("。", 13, gray));
        notice.Children.Add(PurchaseSection.LocText("支付前请确认账号，会员权益生效后以页面说明为准。", 13, gray));
        root.Children.Add(notice);
        // Only the top edge gets a 1-unit border in black at alpha 13, which gives the hairline
        // above the bar.
        return new Border { Background = PurchaseSection.Brush(VipTheme.SurfaceElevated), BorderBrush = new SolidColorBrush(Color.FromArgb(13, 0, 0, 0), 1), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(40, 14), HorizontalAlignment = HorizontalAlignment.Stretch, Child = root };
    }

    /// <summary>
    /// The blocked reason replaces the price text only when a reason exists and a selected product
    /// is explicitly not on sale. A null product makes the comparison false, so the price title is
    /// used. If a reason exists but the product is on sale, the title still shows the price, and
    /// CanPay alone decides whether the button is enabled.
    /// </summary>
    private string PayTitle()
    {
        string? blocked = Vm.PayBlockedReason;
        if (blocked is not null && Vm.SelectedProduct?.OnlineStatus.IsOnSale == false) return blocked;
        return Talrovik.Desktop.Localization.L.F("立即支付¥{0}", PurchaseSection.Money(Vm.PayableCny));
    }
}
