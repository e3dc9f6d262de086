/*
 * Maps raw string codes for purchase tabs and product types to enums and back, and models a
 * purchasable product with derived pricing helpers. Tab parsing has two paths: FromRawValue
 * returns null for unknown strings, while FromAnchor falls back to Vip and also accepts "fengbi".
 * PurchaseProduct derives its coin amount, discount, savings and limited-time-sale status from its
 * init-only fields.
 */
namespace Zalbelor.Net.Purchase;

/// <summary>购物 tab，对应 anchor_tab 取值。fbcz 同时 alias fengbi。</summary>
public enum PurchaseTab
{
    Vip,
    Space,
    Odq,
    Nld,
    Fengbi
}

public static class PurchaseTabExtensions
{
    /// <summary>
    /// Lists all five tabs in declaration order.
    /// </summary>
    public static readonly IReadOnlyList<PurchaseTab> All =
        [PurchaseTab.Vip, PurchaseTab.Space, PurchaseTab.Odq, PurchaseTab.Nld, PurchaseTab.Fengbi];

    /// <summary>
    /// Vip maps to "default", not "vip". The discard arm only catches values cast from out-of-range
    /// integers, which also give "default".
    /// </summary>
    public static string RawValue(this PurchaseTab tab) => tab switch
    {
        PurchaseTab.Vip => "default",
        PurchaseTab.Space => "space",
        PurchaseTab.Odq => "odq",
        PurchaseTab.Nld => "nld",
        PurchaseTab.Fengbi => "fbcz",
        _ => "default"
    };

    /// <summary>Web 用 "default" 对应 Vip；未知取值返回 null。</summary>
    public static PurchaseTab? FromRawValue(string raw) => raw switch
    {
        "default" => PurchaseTab.Vip,
        "space" => PurchaseTab.Space,
        "odq" => PurchaseTab.Odq,
        "nld" => PurchaseTab.Nld,
        "fbcz" => PurchaseTab.Fengbi,
        _ => null
    };

    /// <summary>
    /// Null, empty or unknown anchors all yield Vip, so unlike FromRawValue this never returns
    /// null.
    /// </summary>
    public static PurchaseTab FromAnchor(this string? anchor) => anchor switch
    {
        "space" => PurchaseTab.Space,
        "odq" => PurchaseTab.Odq,
        "nld" => PurchaseTab.Nld,
        "fbcz" or "fengbi" => PurchaseTab.Fengbi,
        _ => PurchaseTab.Vip
    };

    /// <summary>tab 的限时活动对应的 anchor key（Vip 时 "default" 与 "vip" 都算）。</summary>
    public static IReadOnlyList<string> LimitedTimeSaleKeys(this PurchaseTab tab) =>
        tab == PurchaseTab.Vip ? ["vip", "default"] : [tab.RawValue()];
}

public enum ProductType { Vip, AutoRenew, Space, Odp, Odq, Nld, Fengbi, Coin, Unknown }

public static class ProductTypeExtensions
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "VIP", "default" and any unlisted string become
    /// Unknown.
    /// </summary>
    public static ProductType FromRaw(string raw) => raw switch
    {
        "vip" => ProductType.Vip,
        "auto_renew" => ProductType.AutoRenew,
        "space" => ProductType.Space,
        "odp" => ProductType.Odp,
        "odq" => ProductType.Odq,
        "nld" => ProductType.Nld,
        "fengbi" => ProductType.Fengbi,
        "coin" => ProductType.Coin,
        _ => ProductType.Unknown
    };
}

/// <summary>购物商品 online_status，1 可购买。</summary>
public sealed record OnlineStatus(int Code, string? Text)
{
    /// <summary>
    /// Only code 1 means on sale; 0 and every other code mean not on sale.
    /// </summary>
    public bool IsOnSale => Code == 1;
}

/// <summary>商品详情页小图标。</summary>
public sealed record DetailIcon(Uri IconUrl, string Message, bool Highlighted);

public sealed record PurchaseProduct
{
    public required string Id { get; init; }
    public required PurchaseTab Tab { get; init; }
    public required string Name { get; init; }
    public string Desc { get; init; } = "";
    public decimal PriceCny { get; init; }
    public decimal? OriginalPriceCny { get; init; }
    public string? PriceShow { get; init; }
    public string? Badge { get; init; }
    public IReadOnlyList<string> BottomGuideItems { get; init; } = [];
    public string? MiniBottomGuide { get; init; }
    public string? PrivText { get; init; }
    public IReadOnlyList<string> GiftTags { get; init; } = [];
    public IReadOnlyList<DetailIcon> DetailIcons { get; init; } = [];
    public ProductType ProductType { get; init; } = ProductType.Unknown;
    public bool SupportsCount { get; init; }
    public bool SupportsGift { get; init; }
    public bool NonVipCanBuy { get; init; } = true;
    public bool UseUserCash { get; init; }
    public int? PriceFengbi { get; init; }
    public bool IncludesVip { get; init; }
    public bool IncludesSpace { get; init; }
    /// <summary>
    /// Defaults to code 1, so a product built without a status counts as on sale.
    /// </summary>
    public OnlineStatus OnlineStatus { get; init; } = new(1, null);
    /// <summary>
    /// The default set compares keys ordinally, so keys must match case exactly.
    /// </summary>
    public IReadOnlySet<string> LimitedTimeSaleTabs { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    public bool IsJointPackage { get; init; }
    public string? CoBranded { get; init; }
    public Uri? ExternalBuyUrl { get; init; }

    /// <summary>
    /// Uses PriceFengbi when set. Otherwise it takes PriceCny times 100, rounds it with
    /// PurchaseMoney.Round2 and truncates it to int. A count below 1 counts as 1; for example
    /// PriceCny 12.5 with count 0 gives 1250.
    /// </summary>
    public int FengbiAmount(int count) => (PriceFengbi ?? (int)PurchaseMoney.Round2(PriceCny * 100)) * Math.Max(1, count);

    public bool IsAutoRenew => ProductType == ProductType.AutoRenew;
    /// <summary>
    /// Coin products are treated as fengbi too.
    /// </summary>
    public bool IsFengbi => ProductType is ProductType.Fengbi or ProductType.Coin;
    public bool IsXiaomiRechargeMode => CoBranded == "xiaomi";

    /// <summary>
    /// For example, price 30 against original 50 gives 0.6. Null when there is no original price,
    /// the original is not positive, or the price is not below it.
    /// </summary>
    public decimal? DiscountRatio => OriginalPriceCny is { } original && original > 0 && PriceCny < original
        ? PriceCny / original
        : null;

    /// <summary>
    /// For example, original 50 minus price 30 gives 20. Null unless the original exceeds the
    /// price.
    /// </summary>
    public decimal? SavingsCny => OriginalPriceCny is { } original && original > PriceCny
        ? original - PriceCny
        : null;

    /// <summary>
    /// True if any of the tab's keys is in LimitedTimeSaleTabs; for Vip either "vip" or "default"
    /// matches.
    /// </summary>
    public bool IsLimitedTimeSale(PurchaseTab tab) =>
        PurchaseTabExtensions.LimitedTimeSaleKeys(tab).Any(LimitedTimeSaleTabs.Contains);
}
