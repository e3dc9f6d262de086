/*
 * Turns a coupon-list response body into Coupon records. It rejects malformed JSON and non-object
 * roots as decoding errors, and it lets PaymentResponseParser decide whether the state field means
 * success. It reads the array either from data itself or from data.list. Each object item with a
 * non-empty id becomes one Coupon. Expired coupons are then dropped and the rest are ordered by
 * cash amount, highest first.
 */
using System.Text.Json;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Purchase;

/// <summary>
/// 券（代金券）列表解码。
/// 假设服务端 data.list 为券数组，每项含 id / name / cash_money / max_money /
/// valid_end（Unix 秒）/ is_expired / description / prop_data.coupon_allow_vip_prods / lock_order_id。
/// 返回非过期、按满减金额降序的可用券；无则返回空。
/// </summary>
public static class CouponListDecoder
{
    public static IReadOnlyList<Coupon> Decode(ReadOnlySpan<byte> data)
    {
        JsonDocument doc;
        // A span cannot be kept by the document, so the bytes are copied to an array first; only
        // JsonException is turned into a decoding error.
        try { doc = JsonDocument.Parse(data.ToArray()); }
        catch (JsonException e) { throw ApiException.Decoding("券列表解析失败：" + e.Message); }

        // The using block disposes the document on every exit, including the throws below.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw ApiException.Decoding("券列表解析失败：非对象");

            // When state is absent, null is passed, and IsSuccess alone decides whether that
            // counts as success.
            if (!PaymentResponseParser.IsSuccess(root.TryGetProperty("state", out var state) ? state : null))
                throw PaymentResponseParser.ServerError(root, "券列表返回失败");

            JsonElement? arr = null;
            if (root.TryGetProperty("data", out var dataEl))
            {
                // Any shape other than a bare array or an object holding a list array leaves arr
                // null.
                if (dataEl.ValueKind == JsonValueKind.Array) arr = dataEl;
                else if (dataEl.ValueKind == JsonValueKind.Object &&
                         dataEl.TryGetProperty("list", out var l) &&
                         l.ValueKind == JsonValueKind.Array) arr = l;
            }
            // A missing or misshaped array yields an empty result rather than an error.
            if (arr is not JsonElement list) return System.Array.Empty<Coupon>();

            var coupons = new List<Coupon>();
            foreach (var item in list.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                var id = PaymentResponseParser.Stringify(Get(item, "id"));
                // Non-object items and items without an id are skipped silently.
                if (string.IsNullOrEmpty(id)) continue;

                // A missing or unparsable valid_end becomes 0, and any value at or below 0 maps to
                // a null ValidEnd below.
                var validEnd = PaymentResponseParser.ToInt(Get(item, "valid_end")) ?? 0;
                var lockOrder = PaymentResponseParser.Stringify(Get(item, "lock_order_id"));

                var vipProductIds = new List<string>();
                if (item.TryGetProperty("prop_data", out var prop) &&
                    prop.ValueKind == JsonValueKind.Object &&
                    prop.TryGetProperty("coupon_allow_vip_prods", out var vips))
                {
                    // Array entries are each stringified; a single non-empty string counts as one
                    // product id; any other kind leaves the list empty.
                    if (vips.ValueKind == JsonValueKind.Array)
                        vipProductIds.AddRange(vips.EnumerateArray()
                            .Select(e => PaymentResponseParser.Stringify(e)));
                    else if (vips.ValueKind == JsonValueKind.String &&
                             vips.GetString() is { Length: > 0 } s)
                        vipProductIds.Add(s);
                }

                // max_money feeds MinSpend, and unparsable amounts default to 0. IsExpired holds
                // only for is_expired equal to 1. A lock_order_id of "0" or "" means the coupon is
                // not locked.
                coupons.Add(new Coupon(
                    Id: id,
                    Name: Get(item, "name") is {ValueKind: JsonValueKind.String} ? item.GetProperty("name").GetString() ?? "" : "",
                    CashMoney: PurchaseMoney.Parse(PaymentResponseParser.Stringify(Get(item, "cash_money"))) ?? 0m,
                    MinSpend: PurchaseMoney.Parse(PaymentResponseParser.Stringify(Get(item, "max_money"))) ?? 0m,
                    ValidEnd: validEnd <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(validEnd).UtcDateTime,
                    IsExpired: PaymentResponseParser.ToInt(Get(item, "is_expired")) == 1,
                    IsLocked: lockOrder.Length > 0 && lockOrder != "0",
                    Description: Get(item, "description") is {ValueKind: JsonValueKind.String} ? item.GetProperty("description").GetString() : null,
                    AllowedProductIds: vipProductIds));
            }

            // 可用优先：未过期者，按满减金额降序。
            return coupons.Where(c => !c.IsExpired).OrderByDescending(c => c.CashMoney).ToList();
        }
    }

    /// <summary>
    /// Returns null for an absent property so callers can fall back with ?? or a pattern check.
    /// </summary>
    private static JsonElement? Get(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var e) ? e : (JsonElement?)null;
}
