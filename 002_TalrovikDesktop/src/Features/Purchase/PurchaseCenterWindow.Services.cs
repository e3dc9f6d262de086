using Avalonia.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Talrovik.Desktop.Features.Main;
using Zalbelor.Net.Purchase;

namespace Talrovik.Desktop.Features.Purchase;

// The parts that need AppServices: Present from the app, the confirm sheet, the web pages and the cashier.
public sealed partial class PurchaseCenterWindow
{
    /// <summary>Opened through AppServices.OnOpenVipPurchase (App.axaml.cs).</summary>
    public static void Present(PurchaseTab tab, AppServices services)
    {
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var user = services.CurrentUser;
        Present(new PurchaseCenterViewModel(services.ApiClient, new Host(services, owner), user?.UserId.ToString() ?? "", services.IsVip, tab), owner);
    }

    static partial void CreateConfirmSheet(PurchaseCenterViewModel vm, ref Control? sheet)
    {
        sheet = new PurchaseConfirmSheet(vm);
    }

    private sealed class Host(AppServices services, Window? owner) : IPurchaseHost
    {
        public void OpenWebPage(string title, Uri url) => AppWebWindow.Present(title, url, services, _current);

        public IPurchaseCashierWindow OpenCashier(Uri url, IReadOnlyDictionary<string, string> form, Action onClosed) =>
            CashierWebWindow.Present(url, form, services, _current!, Localization.L.T("收银台"), onClosed);

        public void Notify(string title, string body)
        {
            _ = services.RefreshUserProfileAsync();
            services.Messenger.Send(new CloudQuotaChangedMessage());
            (owner as MainWindow)?.ShowToast(title);
        }
    }
}
