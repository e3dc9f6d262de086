/*
 * Builds the purchase center's bottom checkout bar. On the left is the current selection, either a
 * Fengbi amount or a member product with its price and count stepper. On the right is the pay
 * panel with the cart button, pay button, status text and agreement. Build reads the view model
 * and creates a fresh control tree each time it is called. AffectedBy names the view-model
 * properties for which it returns true. Clicks on the cart, pay, agreement and stepper are passed
 * back to view-model methods; this class keeps no state besides the view model.
 */
namespace Talrovik.Desktop.Features.Purchase;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zalbelor.Net.Purchase;
using Talrovik.Desktop.Localization;

/// <summary>购物车底栏容器。
/// 结构：胶囊 Border（圆角16 + 描边）内嵌
///   24px 内边距的渐变底 · 3 列 Grid（内容 · 24px 分隔缝 · 440px 支付区）</summary>
public sealed class CheckoutBar : PurchaseSection
{
    /// <summary>右侧支付区宽度。</summary>
    public const double PayPanelWidth = 440;

    /// <summary>
    /// The view model is handed to the base section, and every builder below reads it through Vm.
    /// </summary>
    public CheckoutBar(PurchaseCenterViewModel vm)
        : base(vm)
    {
    }

    /// <summary>
    /// Returns true for exactly these ten names. Build also reads derived values such as CanPay,
    /// PayableCny, PayBlockedReason, PayHint, GrossCny and MaxCount, which are not listed here.
    /// </summary>
    protected override bool AffectedBy(string propertyName) => propertyName is
        nameof(PurchaseCenterViewModel.SelectedProduct) or
        nameof(PurchaseCenterViewModel.Count) or
        nameof(PurchaseCenterViewModel.Theme) or
        nameof(PurchaseCenterViewModel.ActiveTab) or
        nameof(PurchaseCenterViewModel.FengbiAmount) or
        nameof(PurchaseCenterViewModel.MethodOption) or
        nameof(PurchaseCenterViewModel.FengbiBalance) or
        nameof(PurchaseCenterViewModel.Catalog) or
        nameof(PurchaseCenterViewModel.IsLoadingCatalog) or
        nameof(PurchaseCenterViewModel.Method);

    protected override Control Build()
    {
        var theme = this.Vm.Theme;
        // The middle 24px column stays empty as a gap and the right one matches PayPanelWidth. For
        // example, an inner width of 1000 leaves 1000 − 24 − 440 = 536 for the selection column.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,24,440") };
        var selected = this.SelectedPanel(theme);
        // Top alignment keeps the shorter column at its own height instead of stretching it to the
        // taller one.
        selected.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(selected, 0);
        grid.Children.Add(selected);
        var pay = this.PayPanel(theme);
        pay.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(pay, 2);
        grid.Children.Add(pay);
        var inner = new Border
        {
            Background = theme.DescGradient,
            Padding = new Thickness(24),
            Child = grid,
        };
        // The inner gradient Border has no corner radius; ClipToBounds on this outer Border cuts
        // it to the 16px rounded outline.
        var pill = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderBrush = Brush(theme.DescBorder),
            BorderThickness = new Thickness(1),
            Background = Brush(VipTheme.SurfaceElevated),
            ClipToBounds = true,
            Child = inner,
        };
        return pill;
    }

    // 左栏“已选套餐”：标题 + 已选内容（枫币或会员商品），未选时显示提示。
    private StackPanel SelectedPanel(PurchaseTabTheme theme)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 14 };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        header.Children.Add(PurchaseParts.CheckSquare(14, theme.CheckBg));
        header.Children.Add(LocText("已选套餐", 14, VipTheme.TextMain, FontWeight.Medium));
        panel.Children.Add(header);

        // On the Fengbi tab, SelectedProduct is ignored entirely and the Fengbi view is returned
        // early.
        if (this.Vm.ActiveTab == PurchaseTab.Fengbi)
        {
            panel.Children.Add(this.FengbiSelected(theme));
            return panel;
        }

        var selected = this.Vm.SelectedProduct;
        if (selected is not null)
        {
            panel.Children.Add(this.ProductSelected(selected, theme));
        }
        else
        {
            // With no product selected, only this prompt is shown, so there is no price or
            // stepper.
            panel.Children.Add(LocText("请选择套餐", 16, color: VipTheme.TextSub));
        }

        return panel;
    }

    // 会员商品选中态：名+徽章 / 指南标签 / 赠品标签 / 金额与步进器。
    private StackPanel ProductSelected(PurchaseProduct product, PurchaseTabTheme theme)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 14 };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var title = Text(product.Name, 28, VipTheme.TextMain, FontWeight.Bold);
        // A long product name is cut with an ellipsis rather than wrapping under the badge.
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        // FengbiSelected uses the same name; only one of the two is ever built per call, so the
        // name stays unique.
        title.Name = "purchase.selected.name";
        titleRow.Children.Add(title);
        // The badge appears only when PrivText is non-null; a radius of 999 gives fully rounded
        // ends at any height.
        if (product.PrivText is { } badge)
        {
            titleRow.Children.Add(
                new Border
                {
                    Background = Brush(theme.PillBg),
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(10, 5),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = Text(badge, 12, theme.PillText),
                });
        }

        panel.Children.Add(titleRow);
        // The guide tags and the gift tags each appear only when their list is non-empty.
        if (product.BottomGuideItems.Count > 0)
        {
            panel.Children.Add(new FlowTags(product.BottomGuideItems, theme.GuideBorder, theme.GuideCheck));
        }

        if (product.GiftTags.Count > 0)
        {
            panel.Children.Add(new GiftTags(product.GiftTags));
        }

        // Price goes in the Auto column on the left and the stepper in the Auto column on the
        // right. The star column between them absorbs the leftover width.
        var numeric = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var priceBlock = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        // The amount shown comes from the view model's GrossCny, not from a field on the product.
        var price = PurchaseParts.PriceLine(
            PurchaseMoney.WebPriceString(this.Vm.GrossCny),
            currencySize: 18,
            amountSize: 36,
            yuanSize: 14,
            color: theme.SummaryPrice);
        price.VerticalAlignment = VerticalAlignment.Bottom;
        price.Name = "purchase.selected.price";
        priceBlock.Children.Add(price);
        // The struck-through original price appears only when GrossOriginalCny has a value.
        // Savings are checked only inside that branch, so they never show without an original
        // price.
        if (this.Vm.GrossOriginalCny is { } original)
        {
            var orig = Text(
                L.F("原价{0}元", PurchaseMoney.WebPriceString(original)),
                13,
                theme.SummaryOrig);
            orig.TextDecorations = TextDecorations.Strikethrough;
            orig.VerticalAlignment = VerticalAlignment.Bottom;
            // The 5px bottom margin lifts the 13px text to sit closer to the baseline of the 36px
            // amount beside it.
            orig.Margin = new Thickness(0, 0, 0, 5);
            priceBlock.Children.Add(orig);
            if (this.Vm.GrossSavingsCny is { } saved)
            {
                var savings = Text(
                    L.F("立省{0}元", PurchaseMoney.WebPriceString(saved)),
                    13,
                    theme.SummarySave,
                    FontWeight.Medium);
                savings.VerticalAlignment = VerticalAlignment.Bottom;
                savings.Margin = new Thickness(0, 0, 0, 5);
                priceBlock.Children.Add(savings);
            }
        }

        Grid.SetColumn(priceBlock, 0);
        numeric.Children.Add(priceBlock);
        // A MaxCount of zero or less means no stepper is built at all.
        if (this.Vm.MaxCount > 0)
        {
            // Quick count chips are offered only for this one product id; every other product gets
            // an empty list and so shows no chips.
            var quick = product.Id == "25091501"
                ? PurchaseCatalog.SpecialQuickCounts
                : [];
            var stepper = new CountStepper(
                this.Vm.Count,
                this.Vm.MaxCount,
                quick,
                theme.SelectedBorder,
                count => this.Vm.SetCount(count))
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(12, 0, 0, 4),
            };
            Grid.SetColumn(stepper, 2);
            numeric.Children.Add(stepper);
        }

        panel.Children.Add(numeric);
        return panel;
    }

    /// <summary>枫币已选态：
    /// 大号标题“枫币 x 个” + 指南标签 [长期可用/1元=100枫币/无限购买] + 金额 + 当前余额。</summary>
    private StackPanel FengbiSelected(PurchaseTabTheme theme)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 14 };
        var title = Text(
            L.F("枫币 {0} 个", PurchaseCenterViewModel.FormatFengbi(this.Vm.FengbiAmount)),
            28,
            VipTheme.TextMain,
            FontWeight.Bold);
        title.Name = "purchase.selected.name";
        panel.Children.Add(title);
        panel.Children.Add(new FlowTags(
            [
                L.T("长期可用"),
                L.T("1元=100枫币"),
                L.T("无限购买"),
            ],
            theme.GuideBorder,
            theme.GuideCheck));
        // The Fengbi price is formatted with Compact, not WebPriceString as on the product path.
        var price = PurchaseParts.PriceLine(
            Compact(this.Vm.FengbiPriceCny),
            currencySize: 18,
            amountSize: 36,
            yuanSize: 14,
            color: theme.SummaryPrice);
        price.HorizontalAlignment = HorizontalAlignment.Left;
        price.Name = "purchase.selected.price";
        panel.Children.Add(price);
        // The balance line is shown only when FengbiBalance is known.
        if (this.Vm.FengbiBalance is { } balance)
        {
            panel.Children.Add(Text(
                L.F("当前枫币余额：{0} 个", PurchaseCenterViewModel.FormatFengbi(balance)),
                12,
                VipTheme.TextSub));
        }

        return panel;
    }

    // 右侧支付块：购物车按钮 + 支付按钮 + 附属文案 + 协议，440px 面板。
    private Border PayPanel(PurchaseTabTheme theme)
    {
        var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 14 };
        // The cart gets 56, the gap 14, and the pay button the rest. With a 440 panel and 20
        // padding per side, that is 400 − 70 = 330.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("56,14,*") };

        // 购物车 56×56 圆形按钮 + 图标。
        var cartIcon = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(28),
            Background = Brush(theme.PillBg),
            Child = Icon("vip_shopping_cart", 22),
        };
        var cart = LocBindings.LocTip(PlainButton(cartIcon), "购物车");
        cart.Name = "purchase.cart";
        cart.Click += (_, _) => this.Vm.OpenCart();
        Grid.SetColumn(cart, 0);
        row.Children.Add(cart);

        // CanPay sets whether the pay button is enabled, and its label amount comes from
        // PayableCny.
        var canPay = this.Vm.CanPay;
        var pay = CapsuleButton(
            L.F("立即支付¥{0}", Money(this.Vm.PayableCny)),
            double.NaN,
            56,
            theme.PayButtonBg,
            theme.PayButtonText,
            canPay,
            17);
        pay.HorizontalAlignment = HorizontalAlignment.Stretch;
        pay.Name = "purchase.pay";
        pay.Click += (_, _) => this.Vm.BeginCheckout();
        Grid.SetColumn(pay, 2);
        row.Children.Add(pay);
        stack.Children.Add(row);

        // 支付附属文案：阻塞原因优先，其次为支付提示。
        if (this.Vm.PayBlockedReason is { } reason)
        {
            var warn = Text(reason, 12, VipTheme.Danger);
            warn.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(warn);
        }
        else if (this.Vm.PayHint is { } hint)
        {
            var gateway = Text(hint, 12, VipTheme.TextSub);
            gateway.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(gateway);
        }

        // The agreement text is always added, whatever the pay state.
        stack.Children.Add(this.AgreementText());
        var payPanel = new Border
        {
            Width = PayPanelWidth,
            Background = Brush(VipTheme.SurfaceElevated),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(20),
            Child = stack,
        };
        return payPanel;
    }

    // 协议文案：开通前阅读并同意 + 协议链接，
    // 第二行说明文案，字号 12。
    private StackPanel AgreementText()
    {
        var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        line.Children.Add(LocText("开通前阅读并同意", 12, VipTheme.TextMuted));
        // The link text comes from AgreementTitle, and clicking it calls OpenAgreement.
        var agreement = LinkButton(this.Vm.AgreementTitle, 12, VipTheme.Brand);
        agreement.Name = "purchase.agreement";
        agreement.Click += (_, _) => this.Vm.OpenAgreement();
        line.Children.Add(agreement);
        line.Children.Add(LocText("。", 12, VipTheme.TextMuted));
        stack.Children.Add(line);
        var subText = LocText("支付前请确认账号，会员权益生效后以页面说明为准。", 12, VipTheme.TextMuted);
        subText.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(subText);
        return stack;
    }
}
