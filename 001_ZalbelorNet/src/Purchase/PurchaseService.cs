/*
 * Wraps a set of purchase and account queries behind one ApiClient, each building a GET or POST
 * endpoint from a base URL plus ct/ac query parameters. The catalog call decodes raw response
 * bytes itself, while every other call reads a typed envelope, runs its state check before
 * touching Data, and maps nullable fields from one of the private records into a public result
 * type. No state is shared between calls apart from the injected client, so calls need no
 * particular order.
 */
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Purchase;

public sealed class PurchaseService
{
    public const string ProductListUrl = "https://vip.115.com/?ac=product_list&ct=product";
    /// <summary>
    /// Must keep its trailing slash, because SpaceMaxLimitAsync appends "index.php" directly to
    /// this string.
    /// </summary>
    public const string VipBaseUrl = "https://vip.115.com/";
    public const string PayBaseUrl = "https://pay.115.com/";

    /// <summary>
    /// The only dependency; every request in this class is sent through this client.
    /// </summary>
    private readonly ApiClient _client;

    public PurchaseService(ApiClient client)
    {
        // Rejecting null here lets every method use _client without its own check.
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// <summary>
    /// The only POST with a form body here, sending serviceIds unchanged as service_ids (default
    /// "1,2"); the reply bypasses the envelope and is parsed from raw bytes by
    /// PurchaseCatalogDecoder.
    /// </summary>
    public async Task<PurchaseCatalog> CatalogAsync(string serviceIds = "1,2", CancellationToken ct = default)
    {
        var raw = await _client.RawAsync(Endpoint.Post(ProductListUrl, form: new Dictionary<string, string>
        {
            ["service_ids"] = serviceIds
        }), ct).ConfigureAwait(false);
        return PurchaseCatalogDecoder.Decode(raw.AsSpan());
    }

    public async Task<WalletBalance> WalletBalanceAsync(CancellationToken ct = default)
    {
        var envelope = await _client.EnvelopeAsync<BalanceData>(Endpoint.Get(PayBaseUrl, new Dictionary<string, string>
        {
            ["ct"] = "balance",
            ["ac"] = "getBalance"
        }), ct).ConfigureAwait(false);
        envelope.CheckState();
        // A missing field, or a Parse result of null, becomes 0, so a zero balance and an absent
        // value look the same to callers.
        return new WalletBalance(PurchaseMoney.Parse(envelope.Data?.CanWithdraw?.Value) ?? 0,
                                 PurchaseMoney.Parse(envelope.Data?.Money?.Value) ?? 0);
    }

    public async Task<int> FengbiBalanceAsync(CancellationToken ct = default)
    {
        var envelope = await _client.EnvelopeAsync<FengbiData>(Endpoint.Get(VipBaseUrl, new Dictionary<string, string>
        {
            ["ct"] = "order",
            ["ac"] = "get_yun_card",
            ["types"] = "fengbi_count"
        }), ct).ConfigureAwait(false);
        envelope.CheckState();
        // Reads the "00_balance" field; if Data or the field is absent the result is 0.
        return envelope.Data?.Balance?.Value ?? 0;
    }

    /// <summary>
    /// Both amounts are sent as text produced by PurchaseMoney.CompactString, not by the default
    /// decimal formatting.
    /// </summary>
    public async Task<CashDiscount?> CashDiscountAsync(decimal canWithdraw, decimal money, CancellationToken ct = default)
    {
        var envelope = await _client.EnvelopeAsync<DiscountData>(Endpoint.Get(VipBaseUrl, new Dictionary<string, string>
        {
            ["ct"] = "order",
            ["ac"] = "get_prods_cash_discount",
            ["cash_money"] = PurchaseMoney.CompactString(canWithdraw),
            ["money"] = PurchaseMoney.CompactString(money)
        }), ct).ConfigureAwait(false);
        envelope.CheckState();
        // Only a missing pay_money yields null; the other two amounts fall back to 0 instead.
        if (envelope.Data?.PayMoney is null)
        {
            return null;
        }
        // The explicit double-to-decimal casts throw OverflowException for NaN, infinity or values
        // outside the decimal range, before Round2 ever runs.
        return new CashDiscount(
            PurchaseMoney.Round2((decimal)envelope.Data.PayMoney.Value.Value),
            PurchaseMoney.Round2((decimal)(envelope.Data.CashMoney?.Value ?? 0)),
            PurchaseMoney.Round2((decimal)(envelope.Data.CashMoneyPzv?.Value ?? 0)));
    }

    public async Task<VipGiveSpaceInfo?> VipGiveSpaceInfoAsync(string productId, CancellationToken ct = default)
    {
        var envelope = await _client.EnvelopeAsync<GiveSpaceData>(Endpoint.Get(VipBaseUrl, new Dictionary<string, string>
        {
            ["ct"] = "order",
            ["ac"] = "get_act250715_vip_give_space",
            ["c"] = productId
        }), ct).ConfigureAwait(false);
        envelope.CheckState();
        var data = envelope.Data;
        // A null Data gives a null result; otherwise each missing field defaults to 0, or to an
        // empty string for the text field.
        return data is null
            ? null
            : new VipGiveSpaceInfo(
                data.UnusedTime?.Value ?? 0,
                data.UnusedMonthNum?.Value ?? 0,
                data.UnusedTimeText?.Value ?? "",
                data.UnusedGiveSpace?.Value ?? 0,
                data.UsedMonthNum?.Value ?? 0,
                data.UsedGiveSpace?.Value ?? 0);
    }

    public async Task<SpaceLimit?> SpaceMaxLimitAsync(string toUser, CancellationToken ct = default)
    {
        // This endpoint alone targets index.php under the VIP base, passing toUser as to_user.
        var envelope = await _client.EnvelopeAsync<SpaceLimitData>(Endpoint.Get(
            PurchaseService.VipBaseUrl + "index.php",
            new Dictionary<string, string>
            {
                ["ct"] = "api",
                ["ac"] = "check_user_space_max_limit",
                ["to_user"] = toUser
            }), ct).ConfigureAwait(false);
        envelope.CheckState();
        // A SpaceLimit is returned whenever the request completes, with absent limit or usage
        // values set to 0.
        return new SpaceLimit(envelope.Data?.SpaceMaxLimit?.Value ?? 0, envelope.Data?.SpaceUsed?.Value ?? 0);
    }

    /// <summary>
    /// These records exist only to bind snake_case JSON keys via JsonPropertyName; each field is a
    /// nullable Flexible wrapper whose Value the methods above read.
    /// </summary>
    private sealed record BalanceData(
        [property: System.Text.Json.Serialization.JsonPropertyName("can_withdraw")] FlexibleString? CanWithdraw,
        [property: System.Text.Json.Serialization.JsonPropertyName("money")] FlexibleString? Money);

    /// <summary>
    /// The JSON key "00_balance" is bound exactly as written.
    /// </summary>
    private sealed record FengbiData([property: System.Text.Json.Serialization.JsonPropertyName("00_balance")] FlexibleInt? Balance);

    private sealed record DiscountData(
        [property: System.Text.Json.Serialization.JsonPropertyName("pay_money")] FlexibleDouble? PayMoney,
        [property: System.Text.Json.Serialization.JsonPropertyName("cash_money")] FlexibleDouble? CashMoney,
        [property: System.Text.Json.Serialization.JsonPropertyName("cash_money_pzv")] FlexibleDouble? CashMoneyPzv);

    /// <summary>
    /// The unused and used month counts and their space amounts are separate fields, copied
    /// one-for-one into VipGiveSpaceInfo.
    /// </summary>
    private sealed record GiveSpaceData(
        [property: System.Text.Json.Serialization.JsonPropertyName("unused_time")] FlexibleInt? UnusedTime,
        [property: System.Text.Json.Serialization.JsonPropertyName("unused_month_num")] FlexibleInt? UnusedMonthNum,
        [property: System.Text.Json.Serialization.JsonPropertyName("unused_time_text")] FlexibleString? UnusedTimeText,
        [property: System.Text.Json.Serialization.JsonPropertyName("unused_give_space")] FlexibleDouble? UnusedGiveSpace,
        [property: System.Text.Json.Serialization.JsonPropertyName("used_month_num")] FlexibleInt? UsedMonthNum,
        [property: System.Text.Json.Serialization.JsonPropertyName("used_give_space")] FlexibleDouble? UsedGiveSpace);

    private sealed record SpaceLimitData(
        [property: System.Text.Json.Serialization.JsonPropertyName("space_max_limit")] FlexibleDouble? SpaceMaxLimit,
        [property: System.Text.Json.Serialization.JsonPropertyName("space_used")] FlexibleDouble? SpaceUsed);
}
