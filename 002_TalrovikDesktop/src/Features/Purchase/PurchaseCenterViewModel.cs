/*
 * Holds a purchase screen's state as observable properties and walks it through browsing,
 * confirming, paying and the result. LoadAsync fetches the catalogue plus coupons and balances,
 * and Select picks a product; the amounts are computed on read, so state changes call
 * PricesChanged to re-announce them. ConfirmPay turns the selection into an order or an auto-renew
 * signing QR, may stop to ask for the security key and resume through SubmitKey, then hands over
 * to PollAsync, whose OrderPoller sets the final Phase. Cashier windows, web pages and notices go
 * through the IPurchaseHost.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform.Web;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Purchase;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>
/// The purchase center: catalogue by tab, the chosen product and count, payment method, coupons, balance,
/// the account paid for, the security key, order creation, the cashier (WeChat QR or web page) and
/// polling the order to its end state. Whether the user is a VIP is decided by the caller (from the
/// server's user info); VIP-only products stay blocked for everyone else.
/// </summary>
public sealed class PurchaseCenterViewModel : ObservableObject
{
    /// <summary>Scales the order poller's waits (tests shorten them).</summary>
    public static double PollDelayScale { get; set; } = 1;

    public static string AutoRenewAgreementUrl => PurchaseService.VipBaseUrl;

    /// <summary>How long the auto-renew signing QR code is polled for.</summary>
    public static readonly TimeSpan RenewalSignTimeout = TimeSpan.FromMinutes(30);

    private readonly ApiClient _client;
    private readonly IPurchaseHost _host;
    private readonly string _userId;
    private readonly bool _isVip;
    private readonly PurchaseService _purchase;
    private readonly PaymentService _payment;
    /// <summary>
    /// The poller of the order being paid; replaced by each PollAsync, cancelled by CancelCheckout
    /// and nudged by push events and the web cashier.
    /// </summary>
    private OrderPoller? _poller;
    /// <summary>
    /// Set when an order's cashier is an external web page; asked to close once polling settles.
    /// </summary>
    private IPurchaseCashierWindow? _cashier;
    /// <summary>
    /// The security key as typed, kept after a successful VerifyAsync so later ConfirmPay calls
    /// skip the key prompt; null until then.
    /// </summary>
    private string? _keyPlain;

    public PurchaseCenterViewModel(ApiClient client, IPurchaseHost host, string userId, bool isVip, PurchaseTab tab)
    {
        (_client, _host, _userId, _isVip, _activeTab) = (client, host, userId, isVip, tab);
        _purchase = new PurchaseService(client);
        _payment = new PaymentService(client);
    }

    // ---- catalogue and selection ----

    private PurchaseCatalog? _catalog;
    public PurchaseCatalog? Catalog { get => _catalog; private set => SetProperty(ref _catalog, value); }

    private bool _isLoadingCatalog;
    public bool IsLoadingCatalog { get => _isLoadingCatalog; private set => SetProperty(ref _isLoadingCatalog, value); }

    private PurchaseTab _activeTab;
    public PurchaseTab ActiveTab
    {
        get => _activeTab;
        set
        {
            // Setting the same tab does nothing; a change re-announces Theme and selects that
            // tab's default product, which resets count, coupon and method.
            if (!SetProperty(ref _activeTab, value)) return;
            OnPropertyChanged(nameof(Theme));
            Select(Catalog?.DefaultSelection(value));
        }
    }

    public PurchaseTabTheme Theme => PurchaseTabTheme.For(ActiveTab);

    private bool IsFengbiTab => ActiveTab == PurchaseTab.Fengbi;

    private PurchaseProduct? _selectedProduct;
    public PurchaseProduct? SelectedProduct { get => _selectedProduct; private set => SetProperty(ref _selectedProduct, value); }

    private int _count = 1;
    public int Count { get => _count; private set => SetProperty(ref _count, value); }

    /// <summary>
    /// 0 means no quantity choice: the coin tab has no count and without a product there is nothing
    /// to count.
    /// </summary>
    public int MaxCount => IsFengbiTab || SelectedProduct is null ? 0 : PurchaseCatalog.MaxCount(SelectedProduct);

    public bool IsSpecialSpaceProduct => SelectedProduct?.Id == PurchaseCatalog.SpecialSpaceProductId;

    public bool IsXiaomiRechargeMode => SelectedProduct?.IsXiaomiRechargeMode == true;

    public async Task LoadAsync()
    {
        IsLoadingCatalog = true;
        try
        {
            // Only the catalogue is required: its ApiException ends loading with a CheckoutError,
            // while coupons and balances go through Try and fall back to an empty list or null.
            var catalog = await _purchase.CatalogAsync();
            Coupons = await Try(() => new CouponService(_client).ListAsync()) ?? [];
            WalletBalance = await Try(() => _purchase.WalletBalanceAsync());
            FengbiBalance = await Try<int?>(async () => await _purchase.FengbiBalanceAsync());
            // Published after the secondary loads, so the default selection below already sees
            // coupons and wallet.
            Catalog = catalog;
            Select(catalog.DefaultSelection(ActiveTab));
        }
        catch (ApiException e)
        {
            CheckoutError = e.LocalizedMessage;
        }
        finally
        {
            IsLoadingCatalog = false;
        }
    }

    public void Select(PurchaseProduct? product)
    {
        SelectedProduct = product;
        // Count is reset before picking a coupon because Coupon.Best is judged against GrossCny,
        // which depends on Count.
        Count = 1;
        SelectedCoupon = product is null ? null : Coupon.Best(Coupons, product, GrossCny);
        // A coin method on a product without a coin price falls back to WeChat; the setter
        // re-announces prices.
        if (!AvailableMethods.Contains(MethodOption)) MethodOption = PaymentMethodOption.Wechat;
        PricesChanged();
    }

    /// <summary>
    /// Clamps to 1..MaxCount, and a MaxCount of 0 keeps the count at 1; asking for 9 with a maximum
    /// of 5 gives 5. Coupon and prices are updated by CountChanged, not here.
    /// </summary>
    public void SetCount(int count) => Count = Math.Clamp(count, 1, Math.Max(1, MaxCount));

    public void CountChanged()
    {
        // The current coupon is kept while it stays usable at the new gross; otherwise the best
        // usable coupon is chosen again.
        if (SelectedProduct is { } p && (SelectedCoupon is null || !SelectedCoupon.IsUsable(p, GrossCny))) SelectedCoupon = Coupon.Best(Coupons, p, GrossCny);
        PricesChanged();
        // The balance discount is computed from the after-coupon amount, so it is fetched again.
        RefreshDiscount();
    }

    // ---- coin recharge ----

    private int _fengbiAmount = 1000;
    public int FengbiAmount { get => _fengbiAmount; set { if (SetProperty(ref _fengbiAmount, value)) PricesChanged(); } }

    /// <summary>
    /// 100 coins per yuan: 1000 coins cost 10.00.
    /// </summary>
    public decimal FengbiPriceCny => FengbiAmount / 100m;

    private int? _fengbiBalance;
    public int? FengbiBalance { get => _fengbiBalance; private set => SetProperty(ref _fengbiBalance, value); }

    private bool _fengbiGift;
    public bool FengbiGift { get => _fengbiGift; private set => SetProperty(ref _fengbiGift, value); }

    public void SetFengbiGift(bool gift)
    {
        FengbiGift = gift;
        // On the coin tab the target field's visibility depends on the gift flag.
        OnPropertyChanged(nameof(ShowsTargetField));
    }

    /// <summary>
    /// Invariant thousands separators with no decimals: 12345 becomes 12,345.
    /// </summary>
    public static string FormatFengbi(int amount) => amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    // ---- payment method ----

    public IReadOnlyList<PaymentMethodOption> AvailableMethods =>
        !IsFengbiTab && SelectedProduct?.PriceFengbi is not null
            ? [PaymentMethodOption.Wechat, PaymentMethodOption.Alipay, PaymentMethodOption.Bank, PaymentMethodOption.Fengbi]
            : [PaymentMethodOption.Wechat, PaymentMethodOption.Alipay, PaymentMethodOption.Bank];

    private PaymentMethodOption _methodOption;
    public PaymentMethodOption MethodOption
    {
        get => _methodOption;
        // A real change re-announces Method and all prices, since coupon row, balance use and
        // final amount depend on the method.
        set { if (SetProperty(ref _methodOption, value)) { OnPropertyChanged(nameof(Method)); PricesChanged(); } }
    }

    /// <summary>
    /// Bank takes the first online bank that has a code and falls back to Alipay when none does;
    /// WeChat becomes a full balance payment when balance is used and the discounted payment is
    /// zero or less, otherwise a WeChat QR.
    /// </summary>
    public PaymentMethod Method => MethodOption switch
    {
        PaymentMethodOption.Alipay => PaymentMethod.Alipay,
        PaymentMethodOption.Fengbi => PaymentMethod.Fengbi,
        PaymentMethodOption.Bank => BankCatalog.BanksFor(BankKind.OnlineBank).FirstOrDefault()?.Code(BankKind.OnlineBank) is { } code
            ? PaymentMethod.BankCard(code, BankKind.OnlineBank) : PaymentMethod.Alipay,
        _ => UseBalance && CanUseBalance && FinalCny <= 0 ? PaymentMethod.BalanceFull : PaymentMethod.WechatQr,
    };

    public string? PayHint => Method.UsesCashierWindow ? L.T("将打开收银台页面完成支付") : null;

    // ---- coupons ----

    private IReadOnlyList<Coupon> _coupons = [];
    public IReadOnlyList<Coupon> Coupons { get => _coupons; private set => SetProperty(ref _coupons, value); }

    /// <summary>
    /// Empty with no product or when the product refuses coupons; otherwise the coupons usable at
    /// the current gross.
    /// </summary>
    public IReadOnlyList<Coupon> UsableCoupons => SelectedProduct is { } p && Coupon.ProductAllowsCoupon(p)
        ? Coupons.Where(c => c.IsUsable(p, GrossCny)).ToList() : [];

    public bool ShowsCouponRow => !IsFengbiTab && MethodOption != PaymentMethodOption.Fengbi && UsableCoupons.Count > 0;

    private Coupon? _selectedCoupon;
    public Coupon? SelectedCoupon { get => _selectedCoupon; private set => SetProperty(ref _selectedCoupon, value); }

    private bool _useCoupon = true;
    public bool UseCoupon { get => _useCoupon; private set => SetProperty(ref _useCoupon, value); }

    public void SetUseCoupon(bool use)
    {
        UseCoupon = use;
        PricesChanged();
        RefreshDiscount();
    }

    public void PickCoupon(Coupon coupon)
    {
        SelectedCoupon = coupon;
        UseCoupon = true;
        PricesChanged();
        RefreshDiscount();
    }

    // ---- balance ----

    private WalletBalance? _walletBalance;
    public WalletBalance? WalletBalance { get => _walletBalance; private set => SetProperty(ref _walletBalance, value); }

    /// <summary>
    /// Balance needs a non-coin tab and method, a product flagged UseUserCash and a withdrawable
    /// amount above zero; a missing wallet counts as not usable.
    /// </summary>
    public bool CanUseBalance => !IsFengbiTab && MethodOption != PaymentMethodOption.Fengbi && SelectedProduct?.UseUserCash == true && WalletBalance?.CanWithdraw > 0;

    private bool _useBalance;
    public bool UseBalance { get => _useBalance; private set => SetProperty(ref _useBalance, value); }

    public void SetUseBalance(bool use)
    {
        UseBalance = use;
        RefreshDiscount();
    }

    private CashDiscount? _discount;
    public CashDiscount? Discount { get => _discount; private set => SetProperty(ref _discount, value); }

    private bool _discountLoading;
    public bool DiscountLoading { get => _discountLoading; private set => SetProperty(ref _discountLoading, value); }

    /// <summary>
    /// Not awaited by callers; the result arrives through Discount and PricesChanged. A failed
    /// discount request leaves Discount null, so FinalCny falls back to the after-coupon amount.
    /// </summary>
    public async void RefreshDiscount()
    {
        if (!UseBalance || !CanUseBalance || WalletBalance is not { } wallet)
        {
            Discount = null;
            PricesChanged();
            return;
        }
        DiscountLoading = true;
        Discount = await Try(() => _purchase.CashDiscountAsync(wallet.CanWithdraw, AfterCouponCny));
        DiscountLoading = false;
        PricesChanged();
    }

    public decimal BalanceDeductionCny => UseBalance && CanUseBalance && Discount is { } d ? d.CashMoney : 0;

    // ---- amounts ----

    public decimal GrossCny => IsFengbiTab ? FengbiPriceCny : (SelectedProduct?.PriceCny ?? 0) * Count;

    /// <summary>
    /// Stay null with no product or when the product has no original price or savings.
    /// </summary>
    public decimal? GrossOriginalCny => SelectedProduct?.OriginalPriceCny * Count;

    public decimal? GrossSavingsCny => SelectedProduct?.SavingsCny * Count;

    /// <summary>
    /// The coupon is capped at the gross: a 20 coupon on a 15 order takes off 15 and AfterCouponCny
    /// becomes 0.
    /// </summary>
    private decimal CouponCny => UseCoupon && ShowsCouponRow && SelectedCoupon is { } c ? Math.Min(c.CashMoney, GrossCny) : 0;

    public decimal AfterCouponCny => GrossCny - CouponCny;

    public decimal PayableCny => AfterCouponCny;

    /// <summary>
    /// With balance in use the server's PayMoney replaces the local amount; otherwise it equals
    /// AfterCouponCny.
    /// </summary>
    public decimal FinalCny => UseBalance && CanUseBalance && Discount is { } d ? d.PayMoney : AfterCouponCny;

    /// <summary>
    /// The coin tab pays the chosen amount; otherwise the product's coin price for Count, or 0 with
    /// no product.
    /// </summary>
    public int FinalFengbi => IsFengbiTab ? FengbiAmount : SelectedProduct?.FengbiAmount(Count) ?? 0;

    /// <summary>
    /// Every computed amount and flag the view reads is re-announced by name here; a new derived
    /// property has to be added to this list or the view won't refresh it.
    /// </summary>
    private void PricesChanged()
    {
        foreach (var name in new[] { nameof(MaxCount), nameof(Method), nameof(UsableCoupons), nameof(ShowsCouponRow), nameof(CanUseBalance), nameof(GrossCny),
                     nameof(AfterCouponCny), nameof(PayableCny), nameof(FinalCny), nameof(FinalFengbi), nameof(CanPay), nameof(PayBlockedReason), nameof(CanConfirm),
                     nameof(ShowsTargetField), nameof(ShowsGiveSpaceBlock), nameof(FengbiAmount) })
            OnPropertyChanged(name);
    }

    // ---- gift space ----

    private VipGiveSpaceInfo? _giveSpaceInfo;
    public VipGiveSpaceInfo? GiveSpaceInfo { get => _giveSpaceInfo; private set => SetProperty(ref _giveSpaceInfo, value); }

    public bool ShowsGiveSpaceBlock => !IsFengbiTab && SelectedProduct?.IncludesVip == true;

    // ---- account paid for ----

    private string _targetInput = "";
    /// <summary>
    /// null is stored as an empty string, so the Trim calls below always have a value.
    /// </summary>
    public string TargetInput { get => _targetInput; set => SetProperty(ref _targetInput, value ?? ""); }

    private TargetState _targetState;
    public TargetState TargetState { get => _targetState; private set => SetProperty(ref _targetState, value); }

    private TargetAccount? _target;
    public TargetAccount? Target { get => _target; private set => SetProperty(ref _target, value); }

    private string? _targetError;
    public string? TargetError { get => _targetError; private set => SetProperty(ref _targetError, value); }

    /// <summary>
    /// On the coin tab only the gift switch shows the field; otherwise gift-capable products and
    /// Xiaomi recharge mode do.
    /// </summary>
    public bool ShowsTargetField => IsFengbiTab ? FengbiGift : SelectedProduct?.SupportsGift == true || IsXiaomiRechargeMode;

    public bool IsBuyingForOthers => Target is { } t && t.UserId != _userId;

    /// <summary>
    /// Any edit drops the previous resolution, so an account resolved for older input can't be paid
    /// for.
    /// </summary>
    public void TargetInputChanged()
    {
        Target = null;
        TargetError = null;
        TargetState = TargetState.Idle;
        OnPropertyChanged(nameof(CanConfirm));
    }

    /// <summary>
    /// Fire-and-forget wrapper for callers that can't await.
    /// </summary>
    public async void ValidateTarget() => await ValidateTargetAsync();

    public async Task ValidateTargetAsync()
    {
        // Blank input means no target, which later makes the order go to the buyer's own account.
        if (TargetInput.Trim().Length == 0)
        {
            TargetInputChanged();
            return;
        }
        TargetState = TargetState.Checking;
        try
        {
            var service = new TargetAccountService(_client);
            // Coin gifts resolve a recipient through their own call; other products pass the
            // Xiaomi mode flag to the resolver.
            Target = IsFengbiTab ? await service.ResolveFengbiRecipientAsync(TargetInput) : await service.ResolveAsync(TargetInput, IsXiaomiRechargeMode);
            TargetState = TargetState.Ok;
        }
        catch (ApiException e)
        {
            TargetError = e.LocalizedMessage;
            TargetState = TargetState.Failed;
        }
        // Re-announced after success and failure alike, since both depend on TargetState.
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(ConfirmBlockedNotice));
    }

    // ---- checkout ----

    private PurchasePhase _phase;
    public PurchasePhase Phase { get => _phase; private set => SetProperty(ref _phase, value); }

    /// <summary>Why the chosen product can't be bought (off sale, or VIP-only for a non-VIP).</summary>
    public string? PayBlockedReason => IsFengbiTab || SelectedProduct is not { } p ? null
        : !p.OnlineStatus.IsOnSale ? p.OnlineStatus.Text ?? L.T("该商品暂不可购买")
        : !p.NonVipCanBuy && !_isVip ? L.T("该商品仅限VIP购买，请先开通VIP")
        : null;

    /// <summary>
    /// The coin tab needs no product; other tabs need a selected product with no PayBlockedReason,
    /// and nothing passes while the catalogue loads.
    /// </summary>
    public bool CanPay => !IsLoadingCatalog && PayBlockedReason is null && (IsFengbiTab || SelectedProduct is not null);

    public string AgreementTitle => L.T("《用户服务协议》");

    private bool _agreementAccepted;
    public bool AgreementAccepted
    {
        get => _agreementAccepted;
        set { if (SetProperty(ref _agreementAccepted, value)) OnPropertyChanged(nameof(CanConfirm)); }
    }

    public string? ConfirmBlockedNotice =>
        IsFengbiTab && FengbiGift && TargetState != TargetState.Ok ? L.T("赠送必填，请先输入并校验老乡账号")
        : TargetInput.Trim().Length > 0 && TargetState != TargetState.Ok ? L.T("请先校验开通账号")
        : null;

    /// <summary>
    /// Confirming also needs the agreement, no submit in flight and no blocking notice: a coin gift
    /// without a verified recipient, or a typed account not yet verified.
    /// </summary>
    public bool CanConfirm => CanPay && AgreementAccepted && !IsSubmitting && ConfirmBlockedNotice is null;

    private bool _isSubmitting;
    public bool IsSubmitting { get => _isSubmitting; private set { if (SetProperty(ref _isSubmitting, value)) OnPropertyChanged(nameof(CanConfirm)); } }

    private string? _checkoutError;
    public string? CheckoutError { get => _checkoutError; private set => SetProperty(ref _checkoutError, value); }

    /// <summary>
    /// Not awaited; moves to Confirming, then fetches gift-space info for products that include
    /// VIP, leaving it null if the request fails.
    /// </summary>
    public async void BeginCheckout()
    {
        if (!CanPay) return;
        CheckoutError = null;
        Phase = PurchasePhase.Confirming;
        if (ShowsGiveSpaceBlock && SelectedProduct is { } p) GiveSpaceInfo = await Try(() => _purchase.VipGiveSpaceInfoAsync(p.Id));
    }

    public void OpenCart() => BeginCheckout();

    /// <summary>
    /// If the cancelled poll ends with a Cancelled result, PollAsync leaves Phase alone, so the
    /// Browsing set here stands.
    /// </summary>
    public void CancelCheckout()
    {
        _poller?.Cancel();
        KeyPrompt = null;
        QrText = null;
        RenewalQr = null;
        Phase = PurchasePhase.Browsing;
    }

    /// <summary>The WeChat QR text of the order being paid, or null.</summary>
    private string? _qrText;
    public string? QrText { get => _qrText; private set => SetProperty(ref _qrText, value); }

    private OrderPollResult? _orderResult;
    public OrderPollResult? OrderResult { get => _orderResult; private set => SetProperty(ref _orderResult, value); }

    /// <summary>The auto-renew signing QR image (WeChat or Alipay), or null.</summary>
    private CashierSurface.RenewalQr? _renewalQr;
    public CashierSurface.RenewalQr? RenewalQr { get => _renewalQr; private set => SetProperty(ref _renewalQr, value); }

    /// <summary>
    /// Lets callers await the payment outcome, since ConfirmPay returns as soon as polling starts.
    /// </summary>
    public Task? PollTask { get; private set; }

    /// <summary>Creates the order and opens its cashier; the returned task ends once polling has started.</summary>
    public async Task ConfirmPay()
    {
        if (!CanConfirm) return;
        IsSubmitting = true;
        CheckoutError = null;
        try
        {
            // Auto-renew products create no order: the user signs through a QR, and the fetch maps
            // the signing check to 1 when signed and 0 otherwise, ignoring the app and order ids.
            if (SelectedProduct is { IsAutoRenew: true } renew)
            {
                var renewal = new RenewalService(_client);
                var alipay = MethodOption == PaymentMethodOption.Alipay;
                RenewalQr = new(alipay ? await renewal.AlipayQrImageAsync(_userId, renew.Id) : await renewal.WechatQrImageAsync(_userId, renew.Id), alipay);
                Phase = PurchasePhase.Paying;
                PollTask = PollAsync(async (_, _, ct) => await (alipay ? renewal.AlipaySignedAsync(ct) : renewal.RenewalStatusSignedAsync(_userId, ct)) ? 1 : 0, 0, 0, RenewalSignTimeout);
                return;
            }
            BalanceUse? balance = null;
            SafepayForm? safepay = null;
            // When balance is deducted or the method deducts directly and the server asks for a
            // key not yet held, ConfirmPay stops with a prompt; finally still clears IsSubmitting,
            // and SubmitKey later calls ConfirmPay again.
            if (BalanceDeductionCny > 0 || Method.IsDirectDeduct)
            {
                if (_keyPlain is null && await new CashKeyService(_client).NeedsKeyAsync() == true)
                {
                    KeyPrompt = MethodOption == PaymentMethodOption.Fengbi ? KeyPromptKind.Fengbi : KeyPromptKind.Balance;
                    return;
                }
                // The form covers cash and balance together: a PayMoney of 20 and a CashMoney of
                // 10 give 30.
                safepay = SafepayService.BuildForm(await new SafepayService(_client).SettingsAsync(), FinalCny + BalanceDeductionCny, _keyPlain);
                // Without a held key the balance use carries CashKeyService.NoKey(); with one, the
                // key encrypted with the user id.
                if (BalanceDeductionCny > 0)
                    balance = new BalanceUse(BalanceDeductionCny, _keyPlain is null ? CashKeyService.NoKey() : CashKeyService.Encrypt(_keyPlain, _userId));
            }
            // Coin recharge names a recipient only when gifting; product orders go to the resolved
            // target or else the buyer, and the coupon id is sent only when the coupon row is
            // shown and enabled.
            var order = IsFengbiTab
                ? await _payment.CreateFengbiRechargeOrderAsync(FengbiAmount, Method, FengbiGift ? Target?.UserId : null)
                : await _payment.CreatePreOrderAsync(new OrderDraft(SelectedProduct!, Count, Target?.UserId ?? _userId, Method,
                    UseCoupon && ShowsCouponRow ? SelectedCoupon?.Id : null, balance, safepay));
            // WeChat shows BizPayUrl, else the QR code URL; a web cashier opens through the host
            // and its callback nudges the poller. Other surfaces go straight to polling.
            switch (await _payment.SubmitAsync(order))
            {
                case CashierSurface.WechatQr qr:
                    QrText = qr.Payload.BizPayUrl ?? qr.Payload.QrcodeUrl.ToString();
                    break;
                case CashierSurface.ExternalWeb web:
                    _cashier = _host.OpenCashier(web.Url, web.Form, () => _poller?.Nudge());
                    break;
            }
            Phase = PurchasePhase.Paying;
            // Polling is not awaited, so ConfirmPay returns and IsSubmitting clears while the user
            // pays.
            PollTask = PollAsync(_payment.OrderStatusAsync, order.AppId, order.OrderId, TimeSpan.FromSeconds(order.TimeoutSeconds));
        }
        catch (SafepayException e)
        {
            // A password demand reopens the balance key prompt; any other safepay failure tells
            // the user to pay on the web.
            if (e.Kind == SafepayErrorKind.PasswordRequired) KeyPrompt = KeyPromptKind.Balance;
            else CheckoutError = L.T("本次支付需要短信验证，请在网页端完成支付");
        }
        catch (ApiException e)
        {
            CheckoutError = e.LocalizedMessage;
        }
        finally
        {
            IsSubmitting = false;
        }
    }

    private async Task PollAsync(Func<int, long, CancellationToken, Task<int>> fetch, int appId, long orderId, TimeSpan timeout)
    {
        // Each wait is multiplied by PollDelayScale; 1 keeps the poller's own delays.
        _poller = new OrderPoller(fetch, (d, ct) => Task.Delay(d * PollDelayScale, ct));
        var result = await _poller.RunAsync(appId, orderId, timeout);
        OrderResult = result;
        // Both QR codes are cleared whatever the outcome, and any web cashier is asked to close.
        QrText = null;
        RenewalQr = null;
        _cashier?.CloseWhenSettled();
        // Paid notifies with the product name; Cancelled changes nothing; any other state fails,
        // preferring the server's message, then an expiry or a generic text.
        if (result.State == OrderPollState.Paid)
        {
            Phase = PurchasePhase.Paid;
            _host.Notify(L.T("支付成功"), SelectedProduct?.Name ?? "");
        }
        else if (result.State != OrderPollState.Cancelled)
        {
            Phase = PurchasePhase.Failed;
            CheckoutError = result.Message ?? (result.State == OrderPollState.Expired ? L.T("订单未支付，已过期") : L.T("支付未完成"));
        }
    }

    /// <summary>A push event about the order's QR code (scanned / paid): poll at once.</summary>
    public void HandlePushEvent(Zalbelor.Net.Push.PushPurchaseQrEvent e) => _poller?.Nudge();

    // ---- security key ----

    private KeyPromptKind? _keyPrompt;
    public KeyPromptKind? KeyPrompt { get => _keyPrompt; private set => SetProperty(ref _keyPrompt, value); }

    private bool _keyVerifying;
    public bool KeyVerifying { get => _keyVerifying; private set => SetProperty(ref _keyVerifying, value); }

    private string? _keyPromptError;
    public string? KeyPromptError { get => _keyPromptError; private set => SetProperty(ref _keyPromptError, value); }

    /// <summary>
    /// Not awaited. A failed check keeps the prompt open with its error and does not retry the
    /// payment; success stores the key, closes the prompt and reruns ConfirmPay.
    /// </summary>
    public async void SubmitKey(string plain)
    {
        KeyVerifying = true;
        KeyPromptError = null;
        try
        {
            await new CashKeyService(_client).VerifyAsync(plain);
            _keyPlain = plain;
            KeyPrompt = null;
        }
        catch (ApiException e)
        {
            KeyPromptError = e.LocalizedMessage;
            // finally still clears KeyVerifying on this early return.
            return;
        }
        finally
        {
            KeyVerifying = false;
        }
        await ConfirmPay();
    }

    public void CancelKeyPrompt() => KeyPrompt = null;

    // ---- links ----

    public void OpenAgreement(string? url = null) => _host.OpenWebPage(AgreementTitle, new Uri(url ?? PurchaseService.VipBaseUrl));

    public void OpenHelpCenter() => _host.OpenWebPage(L.T("帮助中心"), new Uri(PurchaseService.VipBaseUrl));

    public static void OpenRefundPolicy() => ExternalBrowser.TryOpen(new Uri(PurchaseService.VipBaseUrl));

    /// <summary>
    /// Turns an ApiException into default so optional loads can't abort the caller; other
    /// exceptions still propagate. FengbiBalance uses Try&lt;int?&gt;, so a failure gives null
    /// rather than 0.
    /// </summary>
    private static async Task<T?> Try<T>(Func<Task<T>> load)
    {
        try { return await load(); }
        catch (ApiException) { return default; }
    }
}
