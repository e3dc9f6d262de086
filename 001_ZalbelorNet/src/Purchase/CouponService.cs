/*
 * Fetches the cash-coupon list with a single GET for page 1 with up to 99 items, and passes the
 * raw response to CouponListDecoder, which builds the returned list.
 */
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Purchase;

/// 获取现金券列表(3.0)。`ct=act_coupon&ac=get_coupon_yhq_list`,一页装得下,`page_size` 取 `99`。
public sealed class CouponService
{
    private readonly ApiClient _client;

    public CouponService(ApiClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public async Task<IReadOnlyList<Coupon>> ListAsync(CancellationToken ct = default)
    {
        // Only the first page is requested, so coupons beyond 99 are not fetched.
        return CouponListDecoder.Decode(await _client.RawAsync(Endpoint.Get(
            "https://vip.115.com/",
            new Dictionary<string, string>
            {
                ["ct"] = "act_coupon",
                ["ac"] = "get_coupon_yhq_list",
                ["page"] = "1",
                ["page_size"] = "99",
            }), ct).ConfigureAwait(false));
    }
}
