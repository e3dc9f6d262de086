/*
 * Reads the product catalogue and takes an order through to expiry as tester3, using StubServer's
 * billing endpoints. The catalogue test checks how products are split into regular and promotion
 * lists per tab, and which product each tab selects by default. The order test creates and submits
 * a WeChat QR order, then expires it through the admin endpoint and lets OrderPoller observe the
 * expiry.
 */
using Zalbelor.Net.Auth;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Purchase;

namespace Zalbelor.Net.Tests;

/// <summary>The catalogue and orders through the purchase services against the stub's billing stand-in.</summary>
public class PurchaseTests
{
    /// <summary>
    /// Reads StubServer.Url only for its side effect; the value is discarded.
    /// </summary>
    public PurchaseTests() => _ = StubServer.Url;

    private static async Task<ApiClient> SignInAsync()
    {
        var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester3", "test-pass-3");
        return client;
    }

    [Fact]
    public async Task CatalogueIsDecodedIntoTabsAndProducts()
    {
        using var client = await SignInAsync();
        var catalog = await new PurchaseService(client).CatalogAsync();

        Assert.Equal(["1", "11"], catalog.Regular(PurchaseTab.Vip).Select(p => p.Id));
        Assert.Equal("1023", Assert.Single(catalog.Promotions(PurchaseTab.Vip)).Id);
        // The Vip tab defaults to its promotion, not to a regular product.
        Assert.Equal("1023", catalog.DefaultSelection(PurchaseTab.Vip)!.Id);
        Assert.Equal(PurchaseCatalog.SpecialSpaceProductId, catalog.DefaultSelection(PurchaseTab.Space)!.Id);
        Assert.False(catalog.Product("20001")!.NonVipCanBuy);
        Assert.True(catalog.FengbiProduct.IsFengbi);
        Assert.Equal(360m, catalog.Product("1023")!.OriginalPriceCny);
    }

    [Fact]
    public async Task AnOrderStaysUnpaidUntilItExpires()
    {
        using var client = await SignInAsync();
        var payment = new PaymentService(client);
        var product = (await new PurchaseService(client).CatalogAsync()).Product("1")!;

        var order = await payment.CreatePreOrderAsync(new OrderDraft(product, 1, "100003", PaymentMethod.WechatQr));
        var qr = Assert.IsType<CashierSurface.WechatQr>(await payment.SubmitAsync(order));
        // Submitting a WeChat QR order yields a cashier surface whose BizPayUrl starts with the
        // BizPay prefix; the fresh order then reports status 0.
        Assert.StartsWith(WeChatQrSource.BizPayPrefix, qr.Payload.BizPayUrl);
        Assert.Equal(0, await payment.OrderStatusAsync(order.AppId, order.OrderId));

        await StubServer.AdminAsync(HttpMethod.Post, $"/_admin/order/expire?order_id={order.OrderId}");
        // OrderPoller gets the status call and a delay that returns at once, so polling never
        // waits between checks and ends in Expired rather than at the one-minute limit.
        var result = await new OrderPoller(payment.OrderStatusAsync, (_, _) => Task.CompletedTask).RunAsync(order.AppId, order.OrderId, TimeSpan.FromMinutes(1));
        Assert.Equal(OrderPollState.Expired, result.State);
    }
}
