namespace Zalbelor.Net.Purchase;

using System.Text.Json;
using System.Text.Json.Serialization;

// ──────────────────────────────── Catalog ────────────────────────────────

/// <summary>
/// Immutable snapshot of the purchase catalog.
/// </summary>
public sealed class PurchaseCatalog
{
    public PurchaseCatalog(IReadOnlyDictionary<PurchaseTab, IReadOnlyList<PurchaseProduct>> byTab,
                           DateTime fetchedAt, PurchaseProduct fengbiProduct)
    {
        ByTab = byTab; FetchedAt = fetchedAt; FengbiProduct = fengbiProduct;
    }

    public IReadOnlyDictionary<PurchaseTab, IReadOnlyList<PurchaseProduct>> ByTab { get; }
    public DateTime FetchedAt { get; }
    public PurchaseProduct FengbiProduct { get; }

    /// <summary>
    /// A tab missing from the map yields an empty list, never null, so callers can enumerate
    /// without checks.
    /// </summary>
    public IReadOnlyList<PurchaseProduct> Products(PurchaseTab tab) =>
        ByTab.TryGetValue(tab, out var list) ? list : [];

    /// <summary>限时优惠 block for a tab.</summary>
    public IReadOnlyList<PurchaseProduct> Promotions(PurchaseTab tab)
    {
        // Because of this early return, every eligible product on the Fengbi tab ends up in
        // Regular.
        if (tab == PurchaseTab.Fengbi) return []; // fengbi never splits into promo blocks
        return Products(tab).Where(p => !p.IsJointPackage && !p.IsFengbi && p.IsLimitedTimeSale(tab)).ToList();
    }

    /// <summary>Regular block: products that do NOT qualify for 限时优惠.</summary>
    public IReadOnlyList<PurchaseProduct> Regular(PurchaseTab tab)
    {
        // Promotions are computed first so that Regular is their complement: a non-joint,
        // non-fengbi product lands in exactly one of the two blocks, matched by ordinal id.
        var promoIds = Promotions(tab).Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        return Products(tab).Where(p => !p.IsJointPackage && !p.IsFengbi && !promoIds.Contains(p.Id)).ToList();
    }

    /// <summary>The selection universe: regular block + promotion block (joint/fengbi excluded).</summary>
    public IReadOnlyList<PurchaseProduct> Visible(PurchaseTab tab)
    {
        // Regular comes before promotions, so "first" in DefaultSelection is the first regular
        // product and falls back to a promotion only when the regular block is empty.
        IReadOnlyList<PurchaseProduct> all = [.. Regular(tab), .. Promotions(tab)];
        return all;
    }

    /// <summary>
    /// Product selected when a tab is opened: vip → highest price;
    /// space → the special-space product or first; others → first visible.
    /// </summary>
    public PurchaseProduct? DefaultSelection(PurchaseTab tab)
    {
        var visible = Visible(tab);
        PurchaseProduct? first = visible.Count > 0 ? visible[0] : null;
        // An empty tab yields null for every branch, including Vip, where MaxBy is guarded.
        return tab switch
        {
            PurchaseTab.Vip => visible.Count == 0 ? null : visible.MaxBy(p => p.PriceCny),
            PurchaseTab.Space => visible.FirstOrDefault(p => p.Id == SpecialSpaceProductId) ?? first,
            _ => first,
        };
    }

    /// <summary>
    /// Looks through every tab, including joint and fengbi products that Visible hides, and returns
    /// the first id match in the dictionary's enumeration order, or null.
    /// </summary>
    public PurchaseProduct? Product(string id)
    {
        foreach (var list in ByTab.Values)
        {
            var p = list.FirstOrDefault(x => x.Id == id);
            if (p is not null) return p;
        }
        return null;
    }

    /// <summary>Max purchase count: special-space 2000 / count-capable 9 / no add-on 0.</summary>
    public static int MaxCount(PurchaseProduct product)
    {
        // The special-space id is checked before SupportsCount, so it gets 2000 even when its
        // SupportsCount is false.
        if (product.Id == SpecialSpaceProductId) return SpecialMaxCount;
        if (!product.SupportsCount) return 0;
        return CommonMaxCount;
    }

    public const string SpecialSpaceProductId = "25091501";
    public const int CommonMaxCount = 9;
    public const int SpecialMaxCount = 2000;
    /// <summary>Quick count options for the special-space product only.</summary>
    public static readonly IReadOnlyList<int> SpecialQuickCounts = [1, 5, 10, 50, 100];
}

// ──────────────────────────────── Payment ────────────────────────────────

public static class BankKindExtensions
{
    /// <summary>
    /// Every kind other than OnlineBank maps to "soopay_web", so a new bank kind silently uses that
    /// gateway.
    /// </summary>
    public static string RawValue(this BankKind kind) => kind switch
    {
        BankKind.OnlineBank => "pnr_new",
        _ => "soopay_web",
    };
}

/// <summary>
/// Payment method of a purchase request: a method kind + optional bank.
/// </summary>
public sealed record PaymentMethod(
    PaymentMethodKind Kind,
    string? BankCode = null,
    BankKind? Bank = null)
{
    public static readonly PaymentMethod WechatQr = new(PaymentMethodKind.WechatQr);
    public static readonly PaymentMethod Alipay = new(PaymentMethodKind.Alipay);
    public static readonly PaymentMethod Fengbi = new(PaymentMethodKind.Fengbi);
    public static readonly PaymentMethod BalanceFull = new(PaymentMethodKind.BalanceFull);

    public static PaymentMethod BankCard(string code, BankKind kind) =>
        new(PaymentMethodKind.Bank, BankCode: code, Bank: kind);

    /// <summary>Raw <c>paymentTypeCode</c>.</summary>
    public string PaymentCode => Kind switch
    {
        PaymentMethodKind.WechatQr => "weixin_ntv",
        PaymentMethodKind.Alipay => "alipay",
        PaymentMethodKind.Bank => Bank.GetValueOrDefault().RawValue(),
        PaymentMethodKind.Fengbi => "115fengye",
        PaymentMethodKind.BalanceFull => "115cash",
        _ => "",
    };

    /// <summary>Alipay + bank terminals (open the cashier window).</summary>
    public bool UsesCashierWindow => Kind is PaymentMethodKind.Alipay or PaymentMethodKind.Bank;

    /// <summary>Fengbi / balance fully deduct (no cashier window).</summary>
    public bool IsDirectDeduct => Kind is PaymentMethodKind.Fengbi or PaymentMethodKind.BalanceFull;

    /// <summary>Fengbi pays full and excludes the coupon and balance.</summary>
    public bool ExcludesCouponAndBalance => Kind == PaymentMethodKind.Fengbi;
}

// ──────────────────────────────── Cashier value objects ────────────────────────────────

/// <summary>Wallet balance.</summary>
public sealed record WalletBalance(decimal CanWithdraw, decimal Total);

/// <summary>Full-balance cash discount.</summary>
public sealed record CashDiscount(decimal PayMoney, decimal CashMoney, decimal CashMoneyPzv);

/// <summary>Space limit.</summary>
public sealed record SpaceLimit(double MaxLimitGb, double UsedGb);
