/*
 * Wraps an ApiClient to create payment orders, submit them and poll their status. A VIP pre-order
 * or a fengbi recharge order is posted as form fields. PaymentResponseParser turns the response
 * body into a PreOrder tagged with the matching app id. SubmitAsync takes that PreOrder and either
 * hands back the URL and form for an external cashier page or posts the form and parses the reply
 * into a CashierSurface.
 */
namespace Zalbelor.Net.Purchase;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

public sealed class PaymentService
{
    public const string PayspaceUrl = "https://vip.115.com/?ct=order&ac=payspace&dpm=1";
    public const string FengbiBuyUrl = "https://pay.115.com/buy/submit/";
    public const string DefaultSubmitUrl = "https://pay.115.com/order/submit/";

    // 约定的平台真实 app_id。VIP 固定为 1；枫币充值为 9。
    public const int VipAppId = 1;
    public const int FengbiAppId = 9;

    private readonly ApiClient _client;

    /// <summary>
    /// A null client is rejected here, so later methods use _client without checking it.
    /// </summary>
    public PaymentService(ApiClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public async Task<PreOrder> CreatePreOrderAsync(OrderDraft draft, string? orderKey = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // A supplied key is used as given; otherwise OrderKeyGenerator makes a new one for this
        // call.
        var orderKeyValue = orderKey ?? OrderKeyGenerator.Make();
        var fields = draft.FormFields(orderKeyValue);
        var (data, response) = await _client.RawResponseAsync(Endpoint.Post(PayspaceUrl, null, fields), ct).ConfigureAwait(false);
        // Only the body in data is parsed, so the response is disposed as soon as the call
        // returns.
        response.Dispose();
        return PaymentResponseParser.PreOrderFromPayspace(data, VipAppId);
    }

    public async Task<PreOrder> CreateFengbiRechargeOrderAsync(int fengbi, PaymentMethod method, string? to = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(method);
        // Accepts multiples of 100 from 100 to 115,000,000. For example, 0 fails the first test
        // and 250 fails the modulo test, and both throw before any request is sent.
        if (fengbi <= 0 || fengbi % 100 != 0 || fengbi > 115_000_000)
        {
            throw ApiException.Decoding("枫币数量须为 100 的倍数且不超过 115,000,000");
        }
        var fields = new Dictionary<string, string>
        {
            ["fengye"] = fengbi.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["payment"] = method.PaymentCode,
            ["bank"] = method.BankCode ?? "",
        };
        // A null, empty or whitespace recipient is left out. Otherwise it is trimmed and sent
        // together with upgrade set to 0.
        if (!string.IsNullOrWhiteSpace(to))
        {
            fields["to"] = to!.Trim();
            fields["upgrade"] = "0";
        }
        var (data, response) = await _client.RawResponseAsync(Endpoint.Post(FengbiBuyUrl, new Dictionary<string, string> { ["dpm"] = "1" }, fields), ct).ConfigureAwait(false);
        response.Dispose();
        return PaymentResponseParser.PreOrderFromFengbiBuy(data, FengbiAppId);
    }

    public async Task<CashierSurface> SubmitAsync(PreOrder order, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(order);
        // Both branches below use the same URL, with dpm ensured and the client's intranet rewrite
        // applied.
        var url = _client.IntranetRewritten(PaymentResponseParser.EnsureDpm(order.SubmitUrl));
        // Cashier-page payments send no request here, and the caller gets the URL and form to open
        // itself.
        if (PaymentResponseParser.IsCashierPagePayment(order.Payment))
        {
            return new CashierSurface.ExternalWeb(url, order.SubmitForm);
        }
        var (data, response) = await _client.RawResponseAsync(Endpoint.Post(url.ToString(), null, order.SubmitForm), ct).ConfigureAwait(false);
        response.Dispose();
        return PaymentResponseParser.CashierSurfaceFrom(data, order, url);
    }

    public async Task<int> OrderStatusAsync(int appId, long orderId, CancellationToken ct = default)
    {
        var envelope = await _client.EnvelopeAsync<StatusData>(
            Endpoint.Get("https://pay.115.com/", new Dictionary<string, string>
            {
                ["ct"] = "api",
                ["ac"] = "order_status",
                ["app_id"] = appId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["in_order_id"] = orderId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            }), ct).ConfigureAwait(false);
        envelope.CheckState();
        // A missing data object or order_status yields 0.
        return envelope.Data?.OrderStatus?.Value ?? 0;
    }

    private sealed record StatusData(
        [property: JsonPropertyName("order_status")] FlexibleInt? OrderStatus);
}
