/*
 * Builds the product area of the purchase screen, with regular products in one adaptive grid and
 * promotional products under a titled second grid. ProductCardGrid reads the catalog, active tab,
 * selection and theme from the view model and rebuilds its tree from them. Each product becomes a
 * ProductCard, a flat Button whose click hands that product to the view model's Select. FooterText
 * decides both a card's bottom strip and its height. If any card in a grid has a footer, every
 * card in that grid takes the taller height.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Interactivity;
using Zalbelor.Net.Purchase;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>
/// 产品卡 + 产品区自适应网格（addCardGrid / buildProductCard）。
/// </summary>
public sealed class ProductCardGrid : PurchaseSection
{
    public ProductCardGrid(PurchaseCenterViewModel vm) : base(vm) { }

    // catalog/需求来源
    protected override bool AffectedBy(string propertyName) =>
        propertyName is "Catalog" or "ActiveTab" or "SelectedProduct" or "Theme";

    protected override Control Build()
    {
        var catalog = Vm.Catalog;
        // With no catalog loaded, an empty Panel stands in, so no grid, promo title or empty-state
        // message is shown.
        if (catalog is null)
        {
            return new Panel();
        }

        var tab = Vm.ActiveTab;
        var theme = Vm.Theme;
        var regular = catalog.Regular(tab);
        var promotions = catalog.Promotions(tab);
        var content = new StackPanel { Orientation = Orientation.Vertical, Spacing = 28 };
        if (regular.Count > 0)
        {
            content.Children.Add(BuildGrid(regular, promo: false, theme));
        }

        // The promo title is added only together with a non-empty promo grid, so it never heads an
        // empty section.
        if (promotions.Count > 0)
        {
            content.Children.Add(PromoTitle(theme));
            content.Children.Add(BuildGrid(promotions, promo: true, theme));
        }

        // The empty-state message appears only when both lists are empty; one non-empty list is
        // enough to suppress it.
        if (regular.Count == 0 && promotions.Count == 0)
        {
            var empty = LocText("暂无可购买的产品", 13, VipTheme.TextSub);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            content.Children.Add(new Border { MinHeight = 120, Child = empty });
        }

        return content;
    }

    private AdaptiveGrid BuildGrid(IReadOnlyList<PurchaseProduct> products, bool promo, PurchaseTabTheme theme)
    {
        var grid = new AdaptiveGrid();
        var selectedId = Vm.SelectedProduct?.Id;
        // Footer presence is decided once per group, not per card. For example, with three
        // products where only one has PrivText, all three cards get the 220 height, so their rows
        // line up.
        var hasFooter = products.Any(p => ProductCard.FooterText(p, promo).Length > 0);
        foreach (var product in products)
        {
            // The lambda captures this per-iteration local, so each card's click selects its own
            // product.
            var captured = product;
            // A card counts as selected when its Id equals the view model's selected product Id;
            // with no selection the Id is null.
            grid.Children.Add(new ProductCard(product, promo, selectedId == product.Id, theme, () => Vm.Select(captured), hasFooter));
        }

        return grid;
    }

    // <hr class="Vip_c_line"> ⚡限时特惠 ⚡ <hr>
    private static StackPanel PromoTitle(PurchaseTabTheme theme)
    {
        var line = new Border
        {
            Width = 56,
            Height = 1,
            Background = Brush(theme.CardBorder),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // The fixed name lets the title row be found by name; product cards follow the same
        // "purchase." naming pattern.
        row.Name = "purchase.promoTitle";
        row.Children.Add(line);
        row.Children.Add(Icon("promo_bolt", 18));
        row.Children.Add(LocText("限时特惠", 20, VipTheme.TextMain, FontWeight.Bold));
        row.Children.Add(Icon("promo_bolt", 18));
        row.Children.Add(new Border
        {
            Width = 56,
            Height = 1,
            Background = Brush(theme.CardBorder),
            VerticalAlignment = VerticalAlignment.Center,
        });
        return row;
    }
}

/// <summary>
/// 单个产品卡：产品名 + 价格区 + 副价 + 可选脚注 + 角标。
/// 原价划线 / 小字底部说明在价格下方小字行；无内容时补 14px 占位。
/// </summary>
public sealed class ProductCard : Button
{
    public const double HeightWithFooter = 220;
    public const double HeightWithoutFooter = 180;
    public const double Radius = 14;

    public double CardHeight { get; }

    public ProductCard(
        PurchaseProduct product,
        bool isPromo,
        bool isSelected,
        PurchaseTabTheme theme,
        Action onTap,
        bool groupHasFooter = false)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(onTap);
        Product = product;
        IsPromo = isPromo;
        IsSelected = isSelected;
        Name = "purchase.product." + product.Id;

        // A product that is off sale or sold through an external URL counts as out of sale; it is
        // later dimmed to half opacity and disabled.
        var outOfSale = !product.OnlineStatus.IsOnSale || product.ExternalBuyUrl is not null;
        var hasBadge = !string.IsNullOrEmpty(product.Badge);
        var footerText = FooterText(product, isPromo);
        var hasFooter = footerText.Length > 0;
        // The card's own footer or its group's footer picks 220; only when both are absent does
        // the card use 180.
        CardHeight = hasFooter || groupHasFooter ? HeightWithFooter : HeightWithoutFooter;

        var content = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 10,
            Margin = new Thickness(12, hasBadge ? 30 : 22, 12, 8),
            VerticalAlignment = VerticalAlignment.Top,
        };
        var title = new TextBlock
        {
            Text = product.Name,
            FontSize = 18,
            FontWeight = FontWeight.Medium,
            Foreground = PurchaseSection.Brush(isSelected ? theme.SelectedTitle : VipTheme.WithOpacity(VipTheme.TextMain, 0.85)),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
            MinHeight = 44,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        content.Children.Add(title);

        // Colour precedence is selected first, then promo, then the default dark price colour.
        var priceColor = isSelected ? theme.SelectedPrice : (isPromo ? theme.PriceColor : VipTheme.PriceDark);
        var priceLine = PurchaseParts.PriceLine(PurchaseMoney.WebPriceString(product.PriceCny), 16, 44, 16, priceColor);
        priceLine.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(priceLine);
        content.Children.Add(SubLine(product, isSelected, theme));

        // The "*" row takes the content and the Auto row pins the footer to the bottom of the
        // fixed-height card.
        var inner = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        Grid.SetRow(content, 0);
        inner.Children.Add(content);
        if (hasFooter)
        {
            var footerLabel = PurchaseSection.Text(
                footerText,
                12,
                isSelected ? Colors.White : VipTheme.WithOpacity(VipTheme.TextMain, 0.85));
            footerLabel.HorizontalAlignment = HorizontalAlignment.Center;
            footerLabel.TextTrimming = TextTrimming.CharacterEllipsis;
            footerLabel.Margin = new Thickness(8, 0);
            var footer = new Border
            {
                Height = 40,
                Background = isSelected ? theme.SelectedFootGradient : theme.FootGradient,
                CornerRadius = new CornerRadius(0, 0, Radius - 1, Radius - 1),
                Child = footerLabel,
            };
            Grid.SetRow(footer, 1);
            inner.Children.Add(footer);
        }

        // 用 Panel 承载角标绝对定位（左上角）
        var panel = new Panel();
        panel.Children.Add(inner);
        if (hasBadge)
        {
            panel.Children.Add(new Border
            {
                Background = theme.BadgeGradient,
                CornerRadius = new CornerRadius(Radius, 0, 10, 0),
                Padding = new Thickness(10, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Child = PurchaseSection.Text(product.Badge!, 12, Colors.White, FontWeight.Medium),
            });
        }

        // The fixed Height from CardHeight keeps cards in a grid the same size regardless of their
        // content.
        var card = new Border
        {
            Height = CardHeight,
            CornerRadius = new CornerRadius(Radius),
            BorderThickness = new Thickness(isSelected ? 2 : 1),
            BorderBrush = PurchaseSection.Brush(isSelected ? theme.SelectedBorder : theme.CardBorder),
            Background = isSelected ? theme.SelectedCardGradient : PurchaseSection.Brush(VipTheme.CardBg),
            BoxShadow = isSelected
                ? new BoxShadows(new BoxShadow
                {
                    Blur = 16,
                    OffsetY = 2,
                    Color = theme.SelectedShadow,
                })
                : default,
            Child = panel,
        };

        Content = card;
        // The Button's own background, border and padding are cleared so only the inner Border is
        // drawn as the card.
        Background = Brushes.Transparent;
        BorderThickness = default;
        Padding = default;
        MinWidth = 0;
        MinHeight = 0;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Cursor = new Cursor(StandardCursorType.Hand);
        Opacity = outOfSale ? 0.5 : 1;
        // Disabling the button also stops Click, so onTap is never called for out-of-sale
        // products.
        IsEnabled = !outOfSale;
        Click += (_, _) => onTap();
    }

    public PurchaseProduct Product { get; }
    public bool IsPromo { get; }
    public bool IsSelected { get; }

    // 原价划线 + 小字底部说明；都没有时补高度 14px 的空行，保持同组卡片价格位置一致。
    private static StackPanel SubLine(PurchaseProduct product, bool isSelected, PurchaseTabTheme theme)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The original price is shown struck through and formatted the same way as the main price.
        if (product.OriginalPriceCny is { } original)
        {
            var strike = PurchaseSection.Text(
                L.F("原价{0}元", PurchaseMoney.WebPriceString(original)),
                12,
                isSelected ? theme.SelectedOriginalPrice : theme.OriginalPriceColor);
            strike.TextDecorations = TextDecorations.Strikethrough;
            strike.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(strike);
        }

        if (product.MiniBottomGuide is { } guide)
        {
            var note = PurchaseSection.Text(guide, 12, theme.KeywordColor, FontWeight.SemiBold);
            note.TextTrimming = TextTrimming.CharacterEllipsis;
            note.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(note);
        }

        // With neither line present, a Radius-high (14px) spacer keeps the sub-line area from
        // collapsing, so prices stay aligned across the group.
        if (product.OriginalPriceCny is null && product.MiniBottomGuide is null)
        {
            panel.Children.Add(new Border { Height = Radius });
        }

        return panel;
    }

    // 卡片底部条：下架说明 / 网页购买提示 / 用量说明 privText
    public static string FooterText(PurchaseProduct product, bool isPromo)
    {
        ArgumentNullException.ThrowIfNull(product);
        // Precedence is the off-sale status text (or a localized fallback), then the web-purchase
        // prompt for external URLs, then PrivText. Empty means no footer.
        if (!product.OnlineStatus.IsOnSale)
        {
            return product.OnlineStatus.Text ?? L.T("调整中，暂不出售");
        }

        if (product.ExternalBuyUrl is not null)
        {
            return L.T("请前往网页购买");
        }

        // An empty string rather than null lets callers test Length directly, as BuildGrid and the
        // constructor do.
        return product.PrivText ?? "";
    }
}
