using Avalonia.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Talrovik.Desktop.Features.Main;
using Zalbelor.Net.Purchase;

namespace Talrovik.Desktop.Features.Purchase;

// Builds once AppServices, AppWebWindow, AvatarView (TargetAccountField) and CashierWebWindow do (#4, #5):
// rename to .cs and bring in TargetAccountField.cs, PurchaseConfirmSheet.cs and CashierWebWindow.cs.
public sealed partial class PurchaseCenterWindow
{
    /// <summary>Opened through AppServices.OnOpenVipPurchase (App.axaml.cs).</summary>
    public static void Present(PurchaseTab tab, AppServices services)
    {
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var user = services.CurrentUser;
        Present(new PurchaseCenterViewModel(services.ApiClient, new Host(services), user?.UserId.ToString() ?? "", services.IsVip, tab), owner);
    }

    static partial void CreateConfirmSheet(PurchaseCenterViewModel vm, ref Control? sheet)
    {
        sheet = new PurchaseConfirmSheet(vm);
    }

    private sealed class Host(AppServices services) : IPurchaseHost
    {
        public void OpenWebPage(string title, Uri url) => AppWebWindow.Present(title, url, services, _current);

        public IPurchaseCashierWindow OpenCashier(Uri url, IReadOnlyDictionary<string, string> form, Action onClosed) =>
            CashierWebWindow.Present(url, form, services, _current!, Localization.L.T("收银台"), onClosed);

        public void Notify(string title, string body)
        {
            services.NotifySpaceUsageChanged();
            services.Messenger.Send(new CloudQuotaChangedMessage());
        }
    }
}
