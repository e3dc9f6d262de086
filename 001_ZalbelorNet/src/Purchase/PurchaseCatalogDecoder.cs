/*
 * Turns the raw bytes of a product_list response into a PurchaseCatalog: it groups products by tab
 * and sets aside one fengbi product. Decode deserializes the body into the private wire records
 * below. If parsing fails, or the state flag is not true, it throws an ApiException. For each
 * category key that maps to a PurchaseTab, it looks up every item's details in price_space2 by
 * product id. It then hands the item and its details to Build, which merges them into one
 * PurchaseProduct, preferring details for most fields. Non-fengbi products go into per-tab lists
 * in response order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Purchase;

/// <summary>
/// 产品：把 product_list 的响应解码为 <see cref="PurchaseCatalog"/>
/// （按分组归类的商品 + 凤笔）。
///
/// 分组由 data 中每项的 `key` 决定（见 <see cref="PurchaseTabExtensions.FromRawValue"/>）。
/// price 优先取 price_space2[pid].price_cny，退 price_cny；划线价取 price_cny_orig，再退 price_tip 里抠的数字。
/// </summary>
public static class PurchaseCatalogDecoder {
    /// <summary>解码 product/list 原始响应。<paramref name="now"/> 注入便于测试固定时间；缺省 UTC 今日。</summary>
    public static PurchaseCatalog Decode(
        ReadOnlySpan<byte> data,
        DateTime? now = null
    ) {
        Response response;
        try {
            // A JSON literal null gives null here despite the '!', and that case is caught by the
            // state check below.
            response = JsonSerializer.Deserialize<Response>(data)!;
        } catch (JsonException e) {
            // Only JsonException is turned into a decoding error; any other exception passes up
            // unchanged.
            throw ApiException.Decoding($"product_list 解析失败：{e.Message}");
        }

        // A missing state, or one whose value is not true, counts as a server failure even if data
        // is present.
        if (response is null || response.State?.Value != true) {
            // The envelope is parsed on a best-effort basis only to recover the server's code,
            // message and error type. Any exception is swallowed, so the throw falls back to code
            // 0 and the default message.
            ApiEnvelope<EmptyData>? env = null;
            try {
                env = ApiEnvelope<EmptyData>.Parse(data, null);
            } catch (Exception) {
            }

            throw ApiException.FromCode(env?.Code ?? 0, env?.Message ?? "product_list 返回失败", env?.ErrorType);
        }

        // Without price_space2 every lookup misses and each product is built from its list item
        // alone.
        var detailMap = response.PriceSpace2 ?? new Dictionary<string, Detail>();
        // Lists are created only when a tab receives its first non-fengbi product, so tabs with no
        // such products are absent from the catalog.
        var buckets = new Dictionary<PurchaseTab, List<PurchaseProduct>>();
        // Only the first fengbi product seen across all categories is kept; later ones are
        // dropped.
        PurchaseProduct? fengbi = null;

        foreach (var category in response.Data ?? []) {
            // A category whose key does not map to a tab is skipped whole, including any fengbi
            // item in it.
            if (PurchaseTabExtensions.FromRawValue(category.Key) is { } tab) {
                foreach (var item in category.Products ?? []) {
                    var pid = item.ProductId?.Value;
                    // Items with a missing or empty product id cannot be keyed into price_space2
                    // or the catalog, so they are skipped.
                    if (string.IsNullOrEmpty(pid)) {
                        continue;
                    }

                    // A miss leaves detail null, and Build then falls back to the item's own
                    // fields.
                    detailMap.TryGetValue(pid, out var detail);
                    var product = Build(pid, tab, item, detail);
                    if (product.IsFengbi) {
                        // A fengbi product never enters a tab bucket.
                        fengbi ??= product;
                    } else {
                        if (!buckets.TryGetValue(tab, out var list)) {
                            list = [];
                            buckets[tab] = list;
                        }

                        list.Add(product);
                    }
                }
            }
        }

        // Each list is exposed read-only under its tab, keeping the order in which products were
        // met.
        var grouped = buckets.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<PurchaseProduct>)kv.Value);
        return new PurchaseCatalog(grouped, now ?? DateTime.UtcNow, fengbi);
    }

    /// <summary>
    /// Merges one list item with its optional price_space2 entry. Text fields, prices and flags
    /// mostly come from the entry first, while product type prefers the item.
    /// </summary>
    private static PurchaseProduct Build(string pid, PurchaseTab tab, Item item, Detail? detail) {
        // 现价 = price_space2.price_cny ∥ item.price_cny
        var priceRaw = detail?.PriceCny?.Value;
        // The item's price is used only when the entry has no price_cny at all. If the entry's
        // value is present but Parse yields null, the price becomes 0.
        decimal? priceCny = priceRaw is not null
            ? PurchaseMoney.Parse(priceRaw)
            : PurchaseMoney.Parse(item.PriceCny?.Value);
        decimal price = priceCny ?? 0m;

        // 划线价 = price_cny_orig ∥ 从 price_tip 抠出的数字
        var origRaw = detail?.PriceCnyOrig?.Value;
        // The strike-through price comes from price_tip only when price_cny_orig is missing or
        // parses to null.
        decimal? orig = origRaw is not null ? PurchaseMoney.Parse(origRaw) : null;
        if (orig is null) {
            var tip = item.PriceTip;
            if (tip is not null) {
                // Keeps only ASCII digits and dots before parsing, so a tip like "原价30.00元"
                // becomes "30.00".
                orig = PurchaseMoney.Parse(new string(tip.Where(c => char.IsAsciiDigit(c) || c == '.').ToArray()));
            }
        }

        // A strike-through price is kept only when it is strictly above the current price: 30
        // against a price of 30 is dropped.
        if (orig is { } o && o <= price) { orig = null; }

        var type = item.ProductType ?? detail?.Type;
        var miniGuide = detail?.MiniBottomGuide ?? item.MiniBottomGuide;
        var badge = PurchaseText.NonEmpty(detail?.TabLeft) ?? PurchaseText.NonEmpty(item.TabLeft);

        // Icons with an empty message are skipped. An icon whose URL is not absolute is still kept
        // with a null Uri, and highlight is set only when the value is exactly 1.
        var icons = (detail?.DetailIcon ?? [])
            .Where(raw => !string.IsNullOrEmpty(raw.IconMsg))
            .Select(raw => new DetailIcon(
                    Uri.TryCreate(raw.Icon, UriKind.Absolute, out var uri) ? uri : null,
                    raw.IconMsg!,
                    raw.Highlight?.Value == 1
                )
            )
            .ToList();

        // A comma-separated list is trimmed and emptied of blanks, then compared case-sensitively,
        // so " a, ,b" gives {"a","b"}, and a missing field gives an empty set.
        var limited = (detail?.LimitedTimeSale ?? "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.Ordinal);

        var bottomGuide = PurchaseText.NonEmpty(detail?.BottomGuide) ?? PurchaseText.NonEmpty(item.BottomGuide);
        var privText = PurchaseText.NonEmpty(detail?.PrivText) ?? PurchaseText.NonEmpty(item.PrivText);

        int? fengbi = null;
        var fbRaw = detail?.PriceFb?.Value;
        // The value is parsed with the invariant culture and truncated toward zero, so "12.9"
        // gives 12 while "0.5" truncates to 0 and leaves fengbi null.
        if (fbRaw is not null && double.TryParse(fbRaw, System.Globalization.CultureInfo.InvariantCulture, out var fbVal) && (int)fbVal > 0) {
            fengbi = (int)fbVal;
        }

        // Missing fields default to these values: non-VIP buying is allowed, online status is 1,
        // and the other flags are false. The name falls back through detail name, item name and
        // detail product_name to the id itself, with HTML stripped but line breaks kept. A buy URL
        // is kept only if it is an absolute URI.
        return new PurchaseProduct {
            Id = pid,
            Tab = tab,
            Name = PurchaseText.StripHtmlTags(
                PurchaseText.NonEmpty(detail?.Name) ?? PurchaseText.NonEmpty(item.ProductName) ?? PurchaseText.NonEmpty(detail?.ProductName) ?? pid,
                preservingLineBreaks: true
            ),
            Desc = PurchaseText.NonEmpty(detail?.Desc) is { } d ? PurchaseText.StripHtmlTags(d) : "",
            PriceCny = price,
            OriginalPriceCny = orig,
            PriceShow = PurchaseText.NonEmpty(item.PriceShow),
            Badge = badge,
            BottomGuideItems = PurchaseText.GuideItems(bottomGuide),
            MiniBottomGuide = miniGuide is null ? null : PurchaseText.NonEmpty(PurchaseText.StripHtmlTags(miniGuide)),
            PrivText = privText is null ? null : PurchaseText.NonEmpty(PurchaseText.StripHtmlTags(privText)),
            GiftTags = item.GiftTags?.Values ?? [],
            DetailIcons = icons,
            ProductType = ProductTypeExtensions.FromRaw(type),
            SupportsCount = detail?.Count?.Value ?? false,
            SupportsGift = detail?.To?.Value ?? false,
            NonVipCanBuy = detail?.NonVipCan?.Value ?? true,
            UseUserCash = (detail?.UseUserCash?.Value ?? 0) == 1,
            PriceFengbi = fengbi,
            IncludesVip = (detail?.Mark1?.Value ?? 0) > 0,
            IncludesSpace = (detail?.Mark2?.Value ?? 0) > 0,
            OnlineStatus = new OnlineStatus(detail?.OnlineStatus?.Value ?? 1, PurchaseText.NonEmpty(detail?.OnlineStatusText)),
            LimitedTimeSaleTabs = limited,
            IsJointPackage = (detail?.IsJointPackage?.Value ?? 0) == 1,
            CoBranded = PurchaseText.NonEmpty(detail?.CoBranded),
            ExternalBuyUrl = PurchaseText.NonEmpty(detail?.ActInfo?.BuyUrl) is { } buy && Uri.TryCreate(buy, UriKind.Absolute, out var u) ? u : null,
        };
    }

    // ------------------------------------------------------------------
    // Wire mirror (internal to decoder)
    // ------------------------------------------------------------------

    private sealed record Response(
        [property: JsonPropertyName("state")] FlexibleBool? State,
        [property: JsonPropertyName("data")] IReadOnlyList<Category> Data,
        [property: JsonPropertyName("price_space2")] Dictionary<string, Detail> PriceSpace2
    );

    /// <summary>
    /// One entry of data: the key chooses the tab, and products holds the list items shown under
    /// it.
    /// </summary>
    private sealed record Category(
        [property: JsonPropertyName("key")] string? Key,
        [property: JsonPropertyName("products")] IReadOnlyList<Item> Products
    );

    /// <summary>
    /// A product as listed in a category, whose fields serve as fallbacks when price_space2 has no
    /// entry or a field is empty there.
    /// </summary>
    private sealed record Item(
        [property: JsonPropertyName("product_id")] FlexibleString? ProductId,
        [property: JsonPropertyName("product_name")] string? ProductName,
        [property: JsonPropertyName("product_type")] string? ProductType,
        [property: JsonPropertyName("price_cny")] FlexibleString? PriceCny,
        [property: JsonPropertyName("price_tip")] string? PriceTip,
        [property: JsonPropertyName("price_show")] string? PriceShow,
        [property: JsonPropertyName("tab_left")] string? TabLeft,
        [property: JsonPropertyName("bottom_guide")] string? BottomGuide,
        [property: JsonPropertyName("mini_bottom_guide")] string? MiniBottomGuide,
        [property: JsonPropertyName("priv_text")] string? PrivText,
        [property: JsonPropertyName("gift_tags")] FlexibleStringList? GiftTags
    );

    private sealed record ActInfo(
        [property: JsonPropertyName("buy_url")] string? BuyUrl
    );

    private sealed record RawIcon(
        [property: JsonPropertyName("icon")] string? Icon,
        [property: JsonPropertyName("icon_msg")] string? IconMsg,
        [property: JsonPropertyName("highlight")] FlexibleInt? Highlight
    );

    /// <summary>
    /// A price_space2 value keyed by product id string, holding the fuller price, flag and text
    /// fields that Build prefers over the list item.
    /// </summary>
    private sealed record Detail(
        [property: JsonPropertyName("product_name")] string? ProductName,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("desc")] string? Desc,
        [property: JsonPropertyName("price_cny")] FlexibleString? PriceCny,
        [property: JsonPropertyName("price_cny_orig")] FlexibleString? PriceCnyOrig,
        [property: JsonPropertyName("count")] FlexibleBool? Count,
        [property: JsonPropertyName("to")] FlexibleBool? To,
        [property: JsonPropertyName("mark1")] FlexibleInt? Mark1,
        [property: JsonPropertyName("mark2")] FlexibleInt? Mark2,
        [property: JsonPropertyName("mini_bottom_guide")] string? MiniBottomGuide,
        [property: JsonPropertyName("bottom_guide")] string? BottomGuide,
        [property: JsonPropertyName("priv_text")] string? PrivText,
        [property: JsonPropertyName("tab_left")] string? TabLeft,
        [property: JsonPropertyName("use_user_cash")] FlexibleInt? UseUserCash,
        [property: JsonPropertyName("price_fb")] FlexibleString? PriceFb,
        [property: JsonPropertyName("online_status")] FlexibleInt? OnlineStatus,
        [property: JsonPropertyName("online_status_text")] string? OnlineStatusText,
        [property: JsonPropertyName("is_joint_package")] FlexibleInt? IsJointPackage,
        [property: JsonPropertyName("limited_time_sale")] string? LimitedTimeSale,
        [property: JsonPropertyName("nonvip_can")] FlexibleBool? NonVipCan,
        [property: JsonPropertyName("co_branded")] string? CoBranded,
        [property: JsonPropertyName("act_info")] ActInfo? ActInfo,
        [property: JsonPropertyName("detail_icon")] IReadOnlyList<RawIcon>? DetailIcon,
        [property: JsonPropertyName("type")] string? Type
    );
}
