/*
 * Drives the purchase center's view model through checkout against StubServer. Each test logs in
 * as the same account, loads the catalog for a tab, then calls BeginCheckout and ConfirmPay and
 * checks the phase that results. Payment or signing is completed from outside through StubServer's
 * admin endpoints. The test then awaits the view model's PollTask and checks the final phase, the
 * cleared QR state and the host notifications. The constructor shrinks poll waits through a static
 * scale that every test in the process shares.
 */
using Talrovik.Desktop.Features.Purchase;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Purchase;
using Zalbelor.Net.Tests;

namespace Talrovik.Tests;

/// <summary>The purchase center's checkout through PurchaseCenterViewModel against the stub's billing stand-in.</summary>
public class PurchaseTests
{
    /// <summary>
    /// Records notification titles so a test can count them. OpenCashier throws, so these checkouts
    /// are expected never to open a cashier window.
    /// </summary>
    private sealed class Host : IPurchaseHost
    {
        public List<string> Notified { get; } = [];
        public void OpenWebPage(string title, Uri url) { }
        public IPurchaseCashierWindow OpenCashier(Uri url, IReadOnlyDictionary<string, string> form, Action onClosed) => throw new NotSupportedException();
        public void Notify(string title, string body) => Notified.Add(title);
    }

    private readonly Host _host = new();

    public PurchaseTests()
    {
        // Read only to touch StubServer; the value is discarded.
        _ = StubServer.Url;
        // This is static, so it applies to every view model in the process.
        PurchaseCenterViewModel.PollDelayScale = 0.01;
    }

    private async Task<PurchaseCenterViewModel> OpenAsync(PurchaseTab tab)
    {
        var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester3", "test-pass-3");
        // The user id 100003 is the same id the renewal test later passes to the admin signing
        // call, and isVip false is what the VIP-only test relies on.
        var vm = new PurchaseCenterViewModel(client, _host, "100003", isVip: false, tab) { AgreementAccepted = true };
        await vm.LoadAsync();
        return vm;
    }

    [Fact]
    public async Task AnOrderPaidThroughTheAdminCallEndsThePollAsPaid()
    {
        var vm = await OpenAsync(PurchaseTab.Vip);
        Assert.Equal(280m, vm.FinalCny);
        vm.BeginCheckout();
        await vm.ConfirmPay();
        Assert.Equal(PurchasePhase.Paying, vm.Phase);
        Assert.StartsWith(WeChatQrSource.BizPayPrefix, vm.QrText);

        // Takes everything after the last "stub" as the order id. For a QR ending "...stubABC",
        // LastIndexOf finds the s, +4 skips the four letters, and "ABC" is left.
        var orderId = vm.QrText![(vm.QrText.LastIndexOf("stub", StringComparison.Ordinal) + 4)..];
        await StubServer.AdminAsync(HttpMethod.Post, "/_admin/order/paid?order_id=" + orderId);
        // The poll ends only after it sees the paid order, so awaiting it waits for that change.
        await vm.PollTask!;

        Assert.Equal(PurchasePhase.Paid, vm.Phase);
        Assert.Null(vm.QrText);
        Assert.Single(_host.Notified);
    }

    [Fact]
    public async Task AutoRenewSigningShowsTheSignQrAndEndsOnlyOnceTheAdminSigns()
    {
        var vm = await OpenAsync(PurchaseTab.Vip);
        // Product 11 is the one whose checkout shows a signing QR instead of a pay QR.
        vm.Select(vm.Catalog!.Product("11"));
        vm.BeginCheckout();
        await vm.ConfirmPay();
        Assert.Equal(PurchasePhase.Paying, vm.Phase);
        Assert.True(RenewalService.LooksLikeImage(vm.RenewalQr!.ImageData));
        // Nothing has signed yet, so the poll must still be running.
        Assert.False(vm.PollTask!.IsCompleted);

        await StubServer.AdminAsync(HttpMethod.Post, "/_admin/renewal/signed?user_id=100003");
        await vm.PollTask;
        Assert.Equal(PurchasePhase.Paid, vm.Phase);
        Assert.Null(vm.RenewalQr);
    }

    [Fact]
    public async Task ANonVipMeetsTheVipRequiredBlockAtAVipOnlyProduct()
    {
        var vm = await OpenAsync(PurchaseTab.Space);
        vm.Select(vm.Catalog!.Product("20001"));

        // As a non-VIP, selecting 20001 gives a block reason and CanPay false. ConfirmPay then
        // keeps the view model in Browsing and starts no poll.
        Assert.NotNull(vm.PayBlockedReason);
        Assert.False(vm.CanPay);
        vm.BeginCheckout();
        await vm.ConfirmPay();
        Assert.Equal(PurchasePhase.Browsing, vm.Phase);
        Assert.Null(vm.PollTask);
    }

    /// <summary>
    /// Passes only if no two tabs share a keyword: the count of distinct keywords must equal the
    /// count of tabs.
    /// </summary>
    [Fact]
    public void EachTabsBannerNamesItsOwnProduct() =>
        Assert.Equal(PurchaseTabExtensions.All.Count, PurchaseTabExtensions.All.Select(t => PurchaseTabTheme.For(t).Keyword).Distinct().Count());
}
