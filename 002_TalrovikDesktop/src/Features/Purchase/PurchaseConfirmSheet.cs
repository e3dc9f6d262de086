/*
 * Builds the checkout confirmation sheet: a fixed header, a scrolling column of purchase rows, a
 * footer, and an overlay layer for the coupon picker and the security-key prompt. The view model
 * holds all purchase state. Each Refresh method reads it and replaces the content of one host
 * panel through Fill, and Build runs them all in layout order before returning the same root
 * panel. The target-account row is created once and only shown or hidden, so its field control
 * persists between rebuilds. The coupon-picker flag is the only selection state kept locally;
 * overlays are added or removed by RefreshOverlays rather than rebuilt.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Collections;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Purchase;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>确认购买弹窗（PurchaseProductDetailSheet）：标题＋产品信息＋份数＋支付方式＋优惠券/余额＋实付＋同意协议＋立即支付＋底注。</summary>
public sealed class PurchaseConfirmSheet : PurchaseSection
{
    /// <summary>
    /// Fixed width plus height bounds; SheetMinHeight also seeds the height ratchet in
    /// MeasureOverride, and SheetMaxHeight caps it when the available height is unbounded.
    /// </summary>
    public const double SheetWidth = 780, SheetMinHeight = 680, SheetMaxHeight = 780;

    private readonly Panel _root;
    private readonly Grid _targetRow;
    private readonly TextBlock _targetLabel;
    private readonly TargetAccountField _targetField;
    /// <summary>
    /// Created only while the view model exposes a key prompt, and removed again by RefreshOverlays
    /// when that prompt goes away.
    /// </summary>
    private SecurityKeyPrompt? _keyPrompt;

    /// <summary>
    /// Non-null exactly while the coupon picker is shown; it is reused while the flag stays set so
    /// the picker is not recreated on every rebuild.
    /// </summary>
    private Panel? _couponPickerLayer;
    /// <summary>
    /// View-local open state for the coupon picker; it is set by the coupon row's button and
    /// cleared by CloseCouponPicker or when the coupon row stops being shown.
    /// </summary>
    private bool _showCouponPicker;

    /// <summary>
    /// One host per row of the scrolling column, plus the footer and overlay hosts; the constructor
    /// places each host once, and the Refresh methods only swap their children.
    /// </summary>
    private readonly Panel _modeHost = new Panel();
    private readonly Panel _rightsHost = new Panel();
    private readonly Panel _countHost = new Panel();
    private readonly Panel _methodHost = new Panel();
    private readonly Panel _giveSpaceHost = new Panel();
    private readonly Panel _couponHost = new Panel();
    private readonly Panel _balanceHost = new Panel();
    private readonly Panel _payableHost = new Panel();
    private readonly Panel _agreementHost = new Panel();
    private readonly Panel _payButtonHost = new Panel();
    private readonly Panel _errorHost = new Panel();
    private readonly Panel _footerHost = new Panel();
    private readonly Panel _overlayHost = new Panel();

    /// <summary>
    /// Gives other code access to the single TargetAccountField instance, which stays the same
    /// across rebuilds because the target row is never recreated.
    /// </summary>
    internal TargetAccountField TargetField => _targetField;

    /// <summary>
    /// Returns true only for the view-model property names listed here; a change to any other
    /// property is reported as not affecting this sheet.
    /// </summary>
    protected override bool AffectedBy(string propertyName) => propertyName is
        nameof(PurchaseCenterViewModel.SelectedProduct) or nameof(PurchaseCenterViewModel.DiscountLoading)
        or nameof(PurchaseCenterViewModel.ActiveTab) or nameof(PurchaseCenterViewModel.UseCoupon)
        or nameof(PurchaseCenterViewModel.KeyPrompt) or nameof(PurchaseCenterViewModel.Catalog)
        or nameof(PurchaseCenterViewModel.Coupons) or nameof(PurchaseCenterViewModel.Count)
        or nameof(PurchaseCenterViewModel.Theme) or nameof(PurchaseCenterViewModel.Method)
        or nameof(PurchaseCenterViewModel.Target) or nameof(PurchaseCenterViewModel.MethodOption)
        or nameof(PurchaseCenterViewModel.IsSubmitting) or nameof(PurchaseCenterViewModel.KeyVerifying)
        or nameof(PurchaseCenterViewModel.FengbiAmount) or nameof(PurchaseCenterViewModel.TargetState)
        or nameof(PurchaseCenterViewModel.TargetError) or nameof(PurchaseCenterViewModel.TargetInput)
        or nameof(PurchaseCenterViewModel.SelectedCoupon) or nameof(PurchaseCenterViewModel.KeyPromptError)
        or nameof(PurchaseCenterViewModel.UseBalance) or nameof(PurchaseCenterViewModel.FengbiGift)
        or nameof(PurchaseCenterViewModel.Discount) or nameof(PurchaseCenterViewModel.WalletBalance)
        or nameof(PurchaseCenterViewModel.GiveSpaceInfo) or nameof(PurchaseCenterViewModel.CheckoutError)
        or nameof(PurchaseCenterViewModel.FengbiBalance) or nameof(PurchaseCenterViewModel.AgreementAccepted);

    /// <summary>
    /// Fixes the layout skeleton once: the scroll column, the header, the dividers, the footer and
    /// the overlay layer are built here, and later refreshes only fill the hosts.
    /// </summary>
    public PurchaseConfirmSheet(PurchaseCenterViewModel vm) : base(vm)
    {
        Width = SheetWidth;
        MinHeight = SheetMinHeight;
        MaxHeight = SheetMaxHeight;
        Background = Brush(VipTheme.SurfaceElevated);

        // The target row is built here instead of in a Refresh method; RefreshTargetRow only
        // changes its label text and visibility.
        _targetField = new TargetAccountField(vm);
        _targetLabel = Text("", 13, VipTheme.TextSub);
        _targetRow = Row(_targetLabel, _targetField);

        // The order in which children are added here is the top-to-bottom order of the rows on
        // screen.
        var host_target = new StackPanel { Orientation = Orientation.Vertical, Spacing = 18, Margin = new Thickness(24) };
        host_target.Children.Add(_modeHost);
        host_target.Children.Add(_rightsHost);
        host_target.Children.Add(_targetRow);
        host_target.Children.Add(_countHost);
        host_target.Children.Add(_methodHost);
        host_target.Children.Add(_giveSpaceHost);
        host_target.Children.Add(_couponHost);
        host_target.Children.Add(_balanceHost);
        host_target.Children.Add(_payableHost);
        host_target.Children.Add(_agreementHost);
        host_target.Children.Add(_payButtonHost);
        host_target.Children.Add(_errorHost);

        // Rows: a 52-pixel header, a 1-pixel divider, the scroll area taking the remaining height,
        // another divider, and the footer sized to its content.
        var content = new Grid { RowDefinitions = new RowDefinitions("52,1,*,1,Auto") };
        var header = BuildHeader();
        Grid.SetRow(header, 0);
        content.Children.Add(header);
        var d1 = new Border { Height = 1, Background = Brush(VipTheme.Divider) };
        Grid.SetRow(d1, 1);
        content.Children.Add(d1);
        // Horizontal scrolling is disabled so wrapping text blocks get a bounded width; vertical
        // scrolling takes up any overflow.
        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = host_target };
        Grid.SetRow(scroll, 2);
        content.Children.Add(scroll);
        var d2 = new Border { Height = 1, Background = Brush(VipTheme.Divider) };
        Grid.SetRow(d2, 3);
        content.Children.Add(d2);
        Grid.SetRow(_footerHost, 4);
        content.Children.Add(_footerHost);

        // The overlay host is added after the content, so within this panel it is drawn above the
        // whole sheet and covers it when it has children.
        _root = new Panel();
        _root.Children.Add(content);
        _root.Children.Add(_overlayHost);
    }

    /// <summary>Attached 毛玻璃面板的自然高度可以大于 <see cref="SheetMaxHeight"/>；按 WPF 底缘锚定意味着多出来的部分只能朝上长，把头部和底缘挤出去。可用高度有界时把表面钉住，让滚动区去吃溢出量。</summary>
    private double _largestDesiredHeight = SheetMinHeight;

    /// <summary>
    /// Keeps the reported height from shrinking once it has grown, but never lets it pass the
    /// smaller of SheetMaxHeight and the available height.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var size = base.MeasureOverride(availableSize);
        // With unbounded available height, SheetMaxHeight is used as the cap. For example, with
        // infinite height the headroom is 780 and the floor is 780.
        var headroom = double.IsFinite(availableSize.Height) ? availableSize.Height : SheetMaxHeight;
        var floor = Math.Min(SheetMaxHeight, headroom);
        // Ratchet step. With a floor of 780, a desired height of 900 is clipped to 780 and raises
        // the stored maximum from 680 to 780. A later desired height of 700 leaves it at 780.
        _largestDesiredHeight = Math.Max(_largestDesiredHeight, Math.Min(size.Height, floor));
        // Because the stored value starts at SheetMinHeight, the result is never less than
        // min(680, floor), even when the content asks for less. With 600 available, the result is
        // 600.
        return new Size(size.Width, Math.Min(_largestDesiredHeight, floor));
    }

    /// <summary>
    /// Refreshes every host in layout order and then returns the same _root each time, so repeated
    /// builds update the existing tree instead of creating a new one.
    /// </summary>
    protected override Control Build()
    {
        RefreshMode();
        RefreshRights();
        RefreshTargetRow();
        RefreshCount();
        RefreshMethod();
        RefreshGiveSpace();
        RefreshCoupon();
        RefreshBalance();
        RefreshPayable();
        RefreshAgreement();
        RefreshPayButton();
        RefreshError();
        RefreshFooter();
        RefreshOverlays();
        return _root;
    }

    /// <summary>
    /// Title on the left and a close button on the right; closing goes through CancelCheckout
    /// rather than hiding the sheet locally.
    /// </summary>
    private Grid BuildHeader()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(20, 0) };
        var title = LocText("确认购买", 16, VipTheme.TextMain, FontWeight.SemiBold);
        Grid.SetColumn(title, 0);
        grid.Children.Add(title);
        var xmark = Text("✕", 12, VipTheme.TextSub, FontWeight.SemiBold);
        xmark.HorizontalAlignment = HorizontalAlignment.Center;
        // The 28×28 border gives the small glyph a larger click area.
        var close = PlainButton(new Border { Width = 28, Height = 28, Child = xmark });
        close.Name = "purchase.confirm.close";
        close.VerticalAlignment = VerticalAlignment.Center;
        close.Click += delegate { Vm.CancelCheckout(); };
        Grid.SetColumn(close, 1);
        grid.Children.Add(close);
        return grid;
    }

    /// <summary>
    /// Two-column form row: a 76-pixel right-aligned label, a 12-pixel gap, then the content. The
    /// 88-pixel left margins used elsewhere (76 + 12) line up unlabeled blocks with this content
    /// column.
    /// </summary>
    private static Grid Row(TextBlock label, Control content)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("76,12,*") };
        label.HorizontalAlignment = HorizontalAlignment.Right;
        label.TextAlignment = TextAlignment.Right;
        label.VerticalAlignment = VerticalAlignment.Top;
        // The 4-pixel top margin roughly aligns the small label with the first line of content
        // that is taller than it.
        label.Margin = new Thickness(0, 4, 0, 0);
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);
        content.HorizontalAlignment = HorizontalAlignment.Left;
        content.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(content, 2);
        grid.Children.Add(content);
        return grid;
    }

    /// <summary>
    /// Overload that treats the title as a localization key and uses the standard label size and
    /// color.
    /// </summary>
    private static Grid Row(string zhHansTitle, Control content) => Row(LocText(zhHansTitle, 13, VipTheme.TextSub), content);

    /// <summary>
    /// Replaces a host's children with at most one control. A null content empties the host and
    /// also hides it, so the StackPanel spacing is not kept around an empty row.
    /// </summary>
    private static void Fill(Panel host, Control? content)
    {
        host.Children.Clear();
        host.IsVisible = content != null;
        if (content != null) host.Children.Add(content);
    }

    // 已选权益
    private void RefreshRights()
    {
        var host = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(LocText("已选权益：", 13, VipTheme.TextSub));
        // On the coin tab the product line shows the coin amount instead of SelectedProduct, so
        // it has a value even when no product is selected.
        var productName = Vm.ActiveTab == PurchaseTab.Fengbi
            ? L.F("枫币 {0} 个", PurchaseCenterViewModel.FormatFengbi(Vm.FengbiAmount))
            : Vm.SelectedProduct?.Name ?? "";
        row.Children.Add(Text(productName, 15, VipTheme.Brand, FontWeight.SemiBold));
        host.Children.Add(row);

        // The description box is skipped on the coin tab even if a product is still selected
        // from another tab.
        if (Vm.SelectedProduct is { } product && Vm.ActiveTab != PurchaseTab.Fengbi)
        {
            var infoHost = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6 };
            if (product.Desc.Length > 0)
            {
                var descBlock = Text(product.Desc, 12, VipTheme.TextSub);
                descBlock.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                infoHost.Children.Add(descBlock);
            }
            // An empty tip adds nothing; a non-empty tip is passed through LocText, so it acts as
            // a localization key.
            var tip = PurchaseTip(product);
            if (tip.Length > 0) infoHost.Children.Add(LocText(tip, 12, VipTheme.Danger));
            host.Children.Add(new Border
            {
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(8),
                Background = Brush(VipTheme.SearchBg),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = infoHost
            });
        }
        // The rights block is always shown, even when the product name is empty.
        Fill(_rightsHost, host);
    }

    /// <summary>
    /// Product ids checked first by PurchaseTip; a match gives the one-time-purchase tip before any
    /// other rule is tested.
    /// </summary>
    private static readonly string[] OnceOnlyProductIds = ["24072401", "24072402", "25071101", "25071102"];

    /// <summary>
    /// Order matters: the id list wins over the auto-renew flag. Otherwise auto-renew products and
    /// one more specific id get no tip, and every other product gets the stacking tip.
    /// </summary>
    private static string PurchaseTip(PurchaseProduct p)
    {
        if (Array.IndexOf(OnceOnlyProductIds, p.Id) >= 0) return "VIP时长长期有效，仅可购买一次";
        if (p.IsAutoRenew || p.Id == "24112101") return "";
        return "不限购买次数，购买多份服务叠加";
    }

    // 目标字段
    private void RefreshTargetRow()
    {
        // Only visibility and label change here; the TargetAccountField inside keeps its own state
        // between refreshes.
        _targetRow.IsVisible = Vm.ShowsTargetField;
        // Label choice: the coin tab uses the gift wording, then the recharge-mode flag picks the
        // phone-number wording, and anything else uses the account wording.
        _targetLabel.Text = L.T(Vm.ActiveTab == PurchaseTab.Fengbi ? "赠送老乡" : Vm.IsXiaomiRechargeMode ? "充值手机号" : "开通账号");
    }

    // 购买方式（小米）
    private void RefreshMode()
    {
        // The buy/gift mode switch exists only on the coin tab; on every other tab the host is
        // emptied.
        if (Vm.ActiveTab != PurchaseTab.Fengbi)
        {
            Fill(_modeHost, null);
            _modeHost.IsVisible = false;
            return;
        }
        _modeHost.IsVisible = true;
        var host = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
        host.Children.Add(ModeTab("购买", false));
        host.Children.Add(ModeTab("赠送", true));
        Fill(_modeHost, host);
    }

    /// <summary>
    /// Builds one of the two mode tabs. The tab is selected when FengbiGift equals its gift flag,
    /// so exactly one of the pair shows the brand color and the underline.
    /// </summary>
    private Button ModeTab(string zhHansTitle, bool gift)
    {
        // The underline keeps its 24×2 size when not selected and is only made transparent, so the
        // tab's height stays the same when the selection changes.
        var sel = Vm.FengbiGift == gift;
        var inner = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        inner.Children.Add(LocText(zhHansTitle, 14, sel ? VipTheme.Brand : VipTheme.TextSub, sel ? FontWeight.SemiBold : FontWeight.Normal));
        var underline = new Border { Width = 24, Height = 2, Background = sel ? Brush(VipTheme.Brand) : Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Center };
        inner.Children.Add(underline);
        var button = PlainButton(inner);
        button.Name = gift ? "purchase.fengbi.gift" : "purchase.fengbi.self";
        button.Click += delegate { Vm.SetFengbiGift(gift); }; // PurchaseCenterViewModel.SetFengbiGift(false|true)
        return button;
    }

    // 购买份数
    private void RefreshCount()
    {
        // The stepper is hidden on the coin tab, when MaxCount is zero or less, or when no
        // product is selected.
        if (Vm.ActiveTab == PurchaseTab.Fengbi || Vm.MaxCount <= 0) { Fill(_countHost, null); return; }
        var product = Vm.SelectedProduct; if (product is null) { Fill(_countHost, null); return; }
        // Only one product id gets quick-pick counts from the catalog; all others get an empty
        // array.
        var quickCounts = product.Id == "25091501" ? PurchaseCatalog.SpecialQuickCounts : Array.Empty<int>();
        // The stepper is rebuilt with the current Count and MaxCount on each refresh. Its callback
        // first stores the new count and then calls CountChanged.
        var stepper = new ConfirmCountStepper(Vm.Count, Vm.MaxCount, quickCounts, n => { Vm.SetCount(n); Vm.CountChanged(); });
        Fill(_countHost, Row("购买份数", stepper));
    }

    // 支付方式
    private void RefreshMethod()
    {
        // One chip per entry of AvailableMethods, in that order. If the list is empty, the row
        // still appears, holding only its label.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var opt in Vm.AvailableMethods)
        {
            // Selection is decided by comparing with MethodOption; the selected chip gets the pill
            // background, the selected border and semibold text.
            var sel = Vm.MethodOption == opt;
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var icon = Icon(MethodIcon(opt), 16);
            icon.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(icon);
            content.Children.Add(Text(L.T(opt.Title()), 12, sel ? VipTheme.AccentDeep : VipTheme.TextSub, sel ? FontWeight.SemiBold : FontWeight.Normal));
            var chip = new Border
            {
                Padding = new Thickness(10, 6),
                CornerRadius = new CornerRadius(6),
                Background = sel ? Brush(VipTheme.PrivPillBg) : Brushes.Transparent,
                BorderBrush = Brush(sel ? VipTheme.CardBorderSelected : VipTheme.Hairline),
                BorderThickness = new Thickness(1),
                Child = content
            };
            var chanChip = PlainButton(chip);
            // The automation name is built from the enum value's ToString.
            chanChip.Name = "purchase.method." + opt;
            // Copies the loop variable so each click handler refers to its own option.
            var captured = opt;
            chanChip.Click += (_, _) =>
            {
                // Sets the method first, so that RefreshDiscount runs against the newly chosen
                // option.
                Vm.MethodOption = captured;
                Vm.RefreshDiscount();
            };
            row.Children.Add(chanChip);
        }
        Fill(_methodHost, Row("支付方式", row));
    }

    /// <summary>
    /// Maps a payment option to an icon resource name; any option not listed falls back to the
    /// first icon name.
    /// </summary>
    private static string MethodIcon(PaymentMethodOption opt) => opt switch
    {
        PaymentMethodOption.Wechat => "pay_wechat_pay",
        PaymentMethodOption.Alipay => "pay_alipay",
        PaymentMethodOption.Bank => "pay_other_banks",
        PaymentMethodOption.Fengbi => "pay_feng_coin",
        _ => "pay_wechat_pay"
    };

    // 赠送空间
    private void RefreshGiveSpace()
    {
        // Hidden unless the view model allows the block and both the give-space info and a
        // selected product are present.
        if (Vm.ShowsGiveSpaceBlock is false || Vm.GiveSpaceInfo is not { } g1 || Vm.SelectedProduct is not { } product)
        {
            Fill(_giveSpaceHost, null);
            return;
        }
        var host = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8, Name = "purchase.giveSpace" };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // For this one product id, a fixed TB amount is shown ahead of the conversion figure.
        if (product.Id == "25071101")
        {
            head.Children.Add(RichText(13, VipTheme.TextMain,
                (L.T("开通赠送"), false),
                (L.F("{0}TB", 115), true)));
        }
        // When there is no conversion, the head may be empty for other products, but the labeled
        // row is still added.
        if (g1.HasConversion)
            head.Children.Add(RichText(13, VipTheme.TextMain,
                (L.T("+时长折算"), false),
                (L.F("{0}TB", g1.TotalGiveSpaceTb), true)));
        host.Children.Add(Row("赠送空间：", head));

        // The breakdown box appears only when a conversion exists; each part inside has its own
        // condition.
        if (g1.HasConversion)
        {
            var detail = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
            // Part one: the converted amount from the account's remaining VIP time. It gets the ①
            // marker only when part two, used months, will also appear.
            if (g1.UnusedGiveSpaceGb > 0)
            {
                var duration = g1.UnusedDurationDisplay;
                // When less than a day remains, the wording without the trailing copula is used,
                // because the duration text itself supplies the phrase.
                detail.Children.Add(RichNote(
                    (g1.UsedMonths > 0 ? "①" : "", false),
                    (L.T(duration is VipGiveSpaceInfo.UnusedDuration.LessThanOneDay
                        ? "账号剩余VIP服务时长"
                        : "账号剩余VIP服务时长为"), false),
                    (UnusedDurationText(duration), true),
                    (L.T("，每1年折算5TB存储空间，剩余时长不足1年的按月对应折算，该账号共折算赠送"), false),
                    (L.F("{0}TB", g1.UnusedGiveSpaceTb), true),
                    (L.T("。"), false)));
            }
            // Part two: the converted amount from VIP months already used; its ② marker depends on
            // UnusedMonths being positive.
            if (g1.UsedMonths > 0)
            {
                detail.Children.Add(RichNote(
                    (g1.UnusedMonths > 0 ? "②" : "", false),
                    (L.T("账号历史已享受的VIP服务时长共"), false),
                    (L.F("{0}个月", g1.UsedMonths), true),
                    (L.T("，每开通满12个月，赠送5TB空间，不足12个月的部分不计在内，该账号共折算赠送"), false),
                    (L.F("{0}TB", g1.UsedGiveSpaceTb), true),
                    (L.T("。"), false)));
            }
            // The 88-pixel left margin puts the box under the content column of the Row above it.
            host.Children.Add(new Border
            {
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(8),
                Background = Brush(VipTheme.SearchBg),
                Margin = new Thickness(88, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = detail
            });
        }
        Fill(_giveSpaceHost, host);
    }

    /// <summary>
    /// Turns the unused-duration variant into display text: a localized phrase for less than a day,
    /// the carried text as it is, or a localized month count. Any other variant gives an empty
    /// string.
    /// </summary>
    private static string UnusedDurationText(VipGiveSpaceInfo.UnusedDuration d) => d switch
    {
        VipGiveSpaceInfo.UnusedDuration.LessThanOneDay => L.T("不足1天"),
        VipGiveSpaceInfo.UnusedDuration.Text t => t.Value,
        VipGiveSpaceInfo.UnusedDuration.Months m => L.F("{0}个月", m.Count),
        _ => ""
    };

    /// <summary>
    /// Builds one text block from (text, bold) parts; bold parts are also recolored with the
    /// give-space highlight color.
    /// </summary>
    private static TextBlock RichText(double size, Color color, params (string text, bool bold)[] parts)
    {
        var block = new TextBlock { FontSize = size, Foreground = Brush(color), VerticalAlignment = VerticalAlignment.Center };
        // Makes sure an inline collection exists before MixedWeightInlines appends runs to it.
        block.Inlines ??= new Avalonia.Controls.Documents.InlineCollection();
        // Each part goes through MixedWeightInlines.Add with a factory, so the part's text is
        // split into runs that all carry that part's weight and color.
        foreach (var (text, bold) in parts)
            MixedWeightInlines.Add(block.Inlines, text, t => bold
                ? new Avalonia.Controls.Documents.Run(t) { FontWeight = FontWeight.Bold, Foreground = Brush(VipTheme.GiveSpaceHighlight) }
                : new Avalonia.Controls.Documents.Run(t) { FontWeight = FontWeight.Normal });
        return block;
    }

    /// <summary>
    /// Same as RichText, but for wrapping 12-point notes whose highlighted parts use the danger
    /// color.
    /// </summary>
    private static TextBlock RichNote(params (string text, bool highlight)[] parts)
    {
        var block = new TextBlock { FontSize = 12, Foreground = Brush(VipTheme.TextSub), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        block.Inlines ??= new Avalonia.Controls.Documents.InlineCollection();
        foreach (var (text, highlight) in parts)
            MixedWeightInlines.Add(block.Inlines, text, t => highlight
                ? new Avalonia.Controls.Documents.Run(t) { FontWeight = FontWeight.Bold, Foreground = Brush(VipTheme.Danger) }
                : new Avalonia.Controls.Documents.Run(t) { FontWeight = FontWeight.Normal });
        return block;
    }

    // 优惠券
    private void RefreshCoupon()
    {
        // The coupon row exists only while ShowsCouponRow is true; RefreshOverlays uses the same
        // flag to close a picker that is left open.
        if (!Vm.ShowsCouponRow) { Fill(_couponHost, null); return; }
        var host = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var check = new CheckBox
        {
            IsChecked = Vm.UseCoupon,
            MinWidth = 0,
            Padding = default,
            VerticalAlignment = VerticalAlignment.Center,
            Name = "purchase.coupon.use"
        };
        // IsChecked is set before this handler is attached, so only a user toggle reaches it. The
        // comparison also skips SetUseCoupon when the value already matches.
        check.IsCheckedChanged += (_, _) =>
        {
            var now = check.IsChecked == true;
            if (now != Vm.UseCoupon) Vm.SetUseCoupon(now);
        };
        host.Children.Add(check);
        var icon = LocText("券", 13, Colors.White, FontWeight.Bold);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        host.Children.Add(new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(8), Background = VipTheme.CouponGradient, Child = icon });
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(LocText("优惠券", 15, Vm.UseCoupon ? VipTheme.TextMain : VipTheme.TextMuted, FontWeight.Bold));
        // The deduction shows only when the coupon is in use and one is selected; otherwise only
        // the dimmed or normal title is shown.
        if (Vm.UseCoupon && Vm.SelectedCoupon is { } coupon)
            content.Children.Add(Text(L.F("-{0}元", Money(coupon.CashMoney)), 15, VipTheme.CouponText, FontWeight.Bold));
        var chevron = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M0,0 L4,4 L8,0"),
            Stroke = Brush(VipTheme.TextSub),
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 8,
            Height = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(chevron);
        var button = PlainButton(content);
        button.Name = "purchase.coupon.open";
        button.VerticalAlignment = VerticalAlignment.Center;
        // Opening the picker changes only local state and the overlay layer; nothing is sent to
        // the view model until the picker itself acts.
        button.Click += delegate
        {
            _showCouponPicker = true;
            RefreshOverlays();
        };
        host.Children.Add(button);
        Fill(_couponHost, Row("优惠", host));
    }

    // 余额
    private void RefreshBalance()
    {
        // The whole balance row depends on CanUseBalance; RefreshPayable checks the same flag
        // before showing the original price.
        if (!Vm.CanUseBalance) { Fill(_balanceHost, null); return; }
        var host = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6 };
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var check = new CheckBox
        {
            IsChecked = Vm.UseBalance,
            IsEnabled = !Vm.DiscountLoading,
            MinWidth = 0,
            Padding = default,
            VerticalAlignment = VerticalAlignment.Center,
            Name = "purchase.balance.use"
        };
        // Same guard as the coupon checkbox: SetUseBalance is called only when the new state
        // differs from the view model.
        check.IsCheckedChanged += (_, _) =>
        {
            var now = check.IsChecked == true;
            if (now != Vm.UseBalance) Vm.SetUseBalance(now);
        };
        line.Children.Add(check);
        // Three states for the line: loading (the checkbox is disabled as well), not using the
        // balance (shows the withdrawable amount), or using it (shows the deduction).
        if (Vm.DiscountLoading)
        {
            line.Children.Add(LocText("加载中...", 12, VipTheme.TextSub));
        }
        else if (!Vm.UseBalance)
        {
            line.Children.Add(LocText("可用余额", 12, VipTheme.TextSub));
            // A missing wallet balance is shown as "0" instead of hiding the amount.
            line.Children.Add(Text(L.F("{0}元", Vm.WalletBalance is { } b ? Compact(b.CanWithdraw) : "0"), 12, VipTheme.Danger));
        }
        else
        {
            line.Children.Add(LocText("将消耗余额", 12, VipTheme.TextSub));
            line.Children.Add(Text(L.F("{0}元", Compact(Vm.BalanceDeductionCny)), 12, VipTheme.Danger));
            // The extra rate clause appears only for non-special products with a positive
            // CashMoneyPzv in the discount.
            if (!Vm.IsSpecialSpaceProduct && Vm.Discount is { } d && d.CashMoneyPzv > 0)
            {
                line.Children.Add(LocText("，此余额付款时按", 12, VipTheme.TextSub));
                line.Children.Add(Text(L.F("{0}元", Compact(d.CashMoneyPzv)), 12, VipTheme.Danger));
                line.Children.Add(LocText("计算", 12, VipTheme.TextSub));
            }
        }
        host.Children.Add(line);

        // The wallet total hint needs all four conditions; its 24-pixel indent puts it to the
        // right of the checkbox.
        if (Vm.UseBalance && !Vm.IsSpecialSpaceProduct && Vm.Discount is not null && Vm.WalletBalance is { } wallet)
        {
            var hint = Text(L.F("当前钱包余额总数 {0}元。使用余额支付时，消耗的余额付款时按130%计算", Compact(wallet.CanWithdraw)), 11, VipTheme.TextMuted);
            hint.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            hint.Margin = new Thickness(24, 0, 0, 0);
            host.Children.Add(hint);
        }
        Fill(_balanceHost, Row("余额支付", host));
    }

    // 实付
    private void RefreshPayable()
    {
        var frame = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Coin payment shows the final coin amount with a unit label; every other method shows the
        // final CNY amount with a currency sign.
        if (Vm.MethodOption == PaymentMethodOption.Fengbi)
        {
            frame.Children.Add(Bottom(Text(PurchaseCenterViewModel.FormatFengbi(Vm.FinalFengbi), 22, VipTheme.PriceText, FontWeight.Bold)));
            frame.Children.Add(Bottom(LocText("枫币", 13, VipTheme.TextSub), 3));
        }
        else
        {
            frame.Children.Add(Bottom(Text("¥" + Money(Vm.FinalCny), 22, VipTheme.PriceText, FontWeight.Bold)));
        }
        // When balance is used, the after-coupon price is shown next to the amount, which then
        // reflects the balance deduction.
        if (Vm.CanUseBalance && Vm.UseBalance)
            frame.Children.Add(Bottom(Text(L.F("原价: ¥{0}", Money(Vm.AfterCouponCny)), 12, VipTheme.TextSub), 3));
        Fill(_payableHost, Row("实付", frame));
    }

    /// <summary>
    /// Pins smaller text to the bottom of the row; the lift moves it up so it sits closer to the
    /// baseline of the 22-point amount.
    /// </summary>
    private static TextBlock Bottom(TextBlock block, double lift = 0)
    {
        block.VerticalAlignment = VerticalAlignment.Bottom;
        block.Margin = new Thickness(0, 0, 0, lift);
        return block;
    }

    // 同意协议
    private void RefreshAgreement()
    {
        // Starts at the 88-pixel content column, with no label of its own.
        var host = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(88, 0, 0, 0) };
        var check = new CheckBox
        {
            IsChecked = Vm.AgreementAccepted,
            MinWidth = 0,
            Padding = default,
            VerticalAlignment = VerticalAlignment.Center,
            Name = "purchase.agreement"
        };
        // Writes AgreementAccepted directly instead of through a setter method, guarded the same
        // way as the other checkboxes.
        check.IsCheckedChanged += (_, _) =>
        {
            var now = check.IsChecked == true;
            if (now != Vm.AgreementAccepted) Vm.AgreementAccepted = now;
        };
        host.Children.Add(check);
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        line.Children.Add(LocText("阅读并同意", 12, VipTheme.TextSub));
        // A null argument to OpenAgreement opens the main agreement, whose title comes from the
        // view model.
        var link = PurchaseSection.LinkButton(Vm.AgreementTitle, 12, VipTheme.Brand);
        link.Name = "purchase.agreement.open";
        link.Click += (_, _) => Vm.OpenAgreement(null);
        line.Children.Add(link);
        // The second link, to the auto-renew agreement, is added only for auto-renew products.
        if (Vm.SelectedProduct?.IsAutoRenew == true)
        {
            line.Children.Add(LocText("和", 12, VipTheme.TextSub));
            var renewLink = PurchaseSection.LinkButton(L.T("《自动续费协议》"), 12, VipTheme.Brand);
            renewLink.Name = "purchase.agreement.renew";
            renewLink.Click += (_, _) => Vm.OpenAgreement(PurchaseCenterViewModel.AutoRenewAgreementUrl);
            line.Children.Add(renewLink);
        }
        host.Children.Add(line);
        Fill(_agreementHost, host);
    }

    // 立即支付
    private void RefreshPayButton()
    {
        // Colors come from the view model's current theme, so a Theme change (listed in
        // AffectedBy) restyles the button.
        var theme = Vm.Theme;
        // CanConfirm alone decides whether the button is enabled; the same title is shown for the
        // coin and CNY amounts as in the payable row.
        var enabled = Vm.CanConfirm;
        var title = Vm.MethodOption == PaymentMethodOption.Fengbi
            ? L.F("立即支付{0}枫币", PurchaseCenterViewModel.FormatFengbi(Vm.FinalFengbi))
            : L.F("立即支付¥{0}", Money(Vm.FinalCny));
        var button = CapsuleButton(title, 360, 56, theme.PayButtonBg, theme.PayButtonText, enabled, 17);
        button.Name = "purchase.confirm";
        button.Margin = new Thickness(88, 6, 0, 0);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        // While submitting, the button's content is replaced by a spinner plus the same title. The
        // title is white when the button is disabled.
        if (Vm.IsSubmitting)
        {
            var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
            inner.Children.Add(new LoadingSpinner { Diameter = 16, VerticalAlignment = VerticalAlignment.Center });
            inner.Children.Add(Text(title, 17, enabled ? theme.PayButtonText : Colors.White, FontWeight.SemiBold));
            button.Content = inner;
        }
        // The click is wired whether or not the button is enabled; whether a disabled capsule
        // raises Click depends on CapsuleButton.
        button.Click += (_, _) => Vm.ConfirmPay();
        Fill(_payButtonHost, button);
    }

    // 错误
    private void RefreshError()
    {
        // A null error hides the row; otherwise the row shows the error text.
        var error = Vm.CheckoutError;
        if (error is null) { Fill(_errorHost, null); return; }
        // If the same message is already shown, the existing block is kept, so rebuilds for
        // unrelated properties do not replace it.
        if (_errorHost.Children.Count == 1 && _errorHost.Children[0] is TextBlock old && old.Text == error) return;
        var block = Text(error, 12, VipTheme.Danger);
        block.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        block.Name = "purchase.confirm.error";
        Fill(_errorHost, block);
    }

    // 底部：确认限制 + 虚拟服务 + 客服 + 使用须知
    private void RefreshFooter()
    {
        var host = new StackPanel { Orientation = Orientation.Vertical, Spacing = 10, Margin = new Thickness(20, 14) };
        // The blocked notice, when present, is placed first in the footer, above the refund and
        // help links.
        if (Vm.ConfirmBlockedNotice is { } blocked)
        {
            var block = Text(blocked, 12, VipTheme.Danger);
            block.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            block.Name = "purchase.confirm.blocked";
            host.Children.Add(block);
        }
        // The refund link calls a static view-model method, so it does not depend on the current
        // checkout state.
        var refund = PurchaseSection.LinkButton(L.T("此为虚拟服务，购买后不支持7天无理由退货或退款"), 11, VipTheme.Brand);
        refund.Name = "purchase.confirm.refund";
        refund.Click += delegate { PurchaseCenterViewModel.OpenRefundPolicy(); };
        host.Children.Add(refund);

        var support = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        support.Children.Add(LocText("如有疑惑或需要帮助，可进入「", 11, VipTheme.TextMuted));
        var supportLink = PurchaseSection.LinkButton(L.T("115生活帮助中心"), 11, VipTheme.Brand);
        supportLink.Name = "purchase.confirm.help";
        supportLink.Click += delegate { Vm.OpenHelpCenter(); };
        support.Children.Add(supportLink);
        support.Children.Add(LocText("」咨询客服。", 11, VipTheme.TextMuted));
        host.Children.Add(support);

        // The Auto column holds the warning glyph at top alignment; the star column lets the
        // notice text wrap beside it.
        var notice = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 6 };
        var warn = Text("⚠", 12, VipTheme.Warning);
        warn.VerticalAlignment = VerticalAlignment.Top;
        notice.Children.Add(warn);
        var noticeText = LocText("【使用须知】115生活提供云端存储空间及增值服务，老乡付费获得对应使用权限。严禁存储 / 传播违法侵权内容，举报热线：0753-2280115。", 11, VipTheme.NoticeText);
        noticeText.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        Grid.SetColumn(noticeText, 1);
        notice.Children.Add(noticeText);
        host.Children.Add(new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(6),
            Background = Brush(VipTheme.NoticeBg),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = notice
        });
        Fill(_footerHost, host);
    }

    // 浮层
    private void RefreshOverlays()
    {
        // Runs before the picker branch, so a flag left set after the coupon row disappears also
        // removes an existing picker layer in the else branch.
        if (_showCouponPicker && !Vm.ShowsCouponRow) _showCouponPicker = false;   // 选择器阶段库存消失的话收起来免得挡操作
        if (_showCouponPicker)
        {
            // Created only once per opening; later calls while the flag stays set leave the
            // existing layer, and the picker's state, alone.
            if (_couponPickerLayer is null)
            {
                // Semi-transparent black scrim that covers the sheet behind the picker.
                var scrim = new Border { Background = new SolidColorBrush(Color.FromArgb(0x47, 0, 0, 0)) };
                // Clicking the scrim closes the picker. Marking the event handled keeps the press
                // from reaching handlers further up the tree.
                scrim.PointerPressed += (_, e) => { CloseCouponPicker(); e.Handled = true; };
                var sheet = new CouponPickerSheet(Vm, CloseCouponPicker) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var sheetFrame = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    CornerRadius = new CornerRadius(12),
                    ClipToBounds = true,
                    BoxShadow = new BoxShadows(new BoxShadow { Blur = 24, OffsetY = 6, Color = Color.FromArgb(0x40, 0, 0, 0) }),
                    Child = sheet
                };
                _couponPickerLayer = new Panel { Name = "purchase.coupon.picker" };
                _couponPickerLayer.Children.Add(scrim);
                _couponPickerLayer.Children.Add(sheetFrame);
                // Children added later to the overlay host are drawn on top. If both overlays are
                // open, the one created last covers the other.
                _overlayHost.Children.Add(_couponPickerLayer);
            }
        }
        else if (_couponPickerLayer is { } couponPicker)
        {
            _overlayHost.Children.Remove(couponPicker);
            _couponPickerLayer = null;
        }

        // The key prompt follows Vm.KeyPrompt: it is created when the prompt appears and removed
        // when it is cleared, and it is never rebuilt while it stays open.
        if (Vm.KeyPrompt is not null)
        {
            if (_keyPrompt is null)
            {
                _keyPrompt = new SecurityKeyPrompt(Vm) { Name = "purchase.key.prompt" };
                _overlayHost.Children.Add(_keyPrompt);
            }
        }
        else if (_keyPrompt is { } prompt)
        {
            _overlayHost.Children.Remove(prompt);
            _keyPrompt = null;
        }
    }

    /// <summary>
    /// Passed to CouponPickerSheet as its close callback and also used by the scrim; it clears the
    /// flag and removes the layer immediately instead of waiting for a rebuild.
    /// </summary>
    private void CloseCouponPicker()
    {
        _showCouponPicker = false;
        RefreshOverlays();
    }
}
