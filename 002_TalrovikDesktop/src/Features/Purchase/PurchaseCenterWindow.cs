using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Talrovik.Desktop.Features.Login;
using Talrovik.Desktop.Localization;
using Zalbelor.Net.Purchase;
using Zalbelor.Net.Push;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>
/// The purchase center window (one at a time): tabs, banner, product cards, the VIP marketing blocks and the
/// checkout bar; the confirm sheet while checking out, and the WeChat QR code while an order is paid.
/// </summary>
public sealed partial class PurchaseCenterWindow : Window
{
    private static PurchaseCenterWindow? _current;

    private readonly Panel _tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 28, Margin = new Thickness(32, 16, 32, 0) };
    private readonly Panel _marketing = new Panel();
    private readonly Panel _overlay = new Panel();

    public PurchaseCenterViewModel Vm { get; }

    public PurchaseCenterWindow(PurchaseCenterViewModel vm)
    {
        Vm = vm;
        Title = L.T("VIP会员");
        Width = 1160;
        Height = 820;
        MinWidth = 960;
        MinHeight = 640;
        Background = PurchaseSection.Brush(VipTheme.Surface);

        var body = new StackPanel
        {
            Spacing = 24, Margin = new Thickness(32, 8, 32, 32),
            Children = { new PurchaseHeroBanner(vm), new ProductCardGrid(vm), new CheckoutBar(vm), _marketing },
        };
        var page = new DockPanel();
        DockPanel.SetDock(_tabs, Dock.Top);
        page.Children.Add(_tabs);
        page.Children.Add(new ScrollViewer { Content = body });
        Content = new Panel { Children = { page, _overlay } };

        vm.PropertyChanged += OnVmChanged;
        Closed += (_, _) =>
        {
            vm.PropertyChanged -= OnVmChanged;
            vm.CancelCheckout();
            if (_current == this) _current = null;
        };
        RefreshTabs();
        RefreshOverlay();
    }

    /// <summary>Shows the purchase center for the view model's tab, or brings the open one forward on that tab.</summary>
    public static PurchaseCenterWindow Present(PurchaseCenterViewModel vm, Window? owner = null)
    {
        if (_current is { } open)
        {
            open.Vm.ActiveTab = vm.ActiveTab;
            open.Activate();
            return open;
        }
        _current = new PurchaseCenterWindow(vm);
        OwnedWindowPresenter.PresentIndependent(_current, owner);
        _ = vm.LoadAsync();
        return _current;
    }

    /// <summary>A push event about a purchase QR code: the open window polls its order at once.</summary>
    public static void HandlePushEvent(PushPurchaseQrEvent e) => _current?.Vm.HandlePushEvent(e);

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PurchaseCenterViewModel.Catalog) or nameof(PurchaseCenterViewModel.ActiveTab)) RefreshTabs();
        if (e.PropertyName is nameof(PurchaseCenterViewModel.Phase) or nameof(PurchaseCenterViewModel.QrText) or nameof(PurchaseCenterViewModel.RenewalQr)
            or nameof(PurchaseCenterViewModel.OrderResult))
            RefreshOverlay();
    }

    private void RefreshTabs()
    {
        _tabs.Children.Clear();
        foreach (var tab in PurchaseTabExtensions.All.Where(t => Vm.Catalog is { } c && (c.Visible(t).Count > 0 || t == PurchaseTab.Fengbi && c.FengbiProduct is not null)))
        {
            var selected = tab == Vm.ActiveTab;
            var button = PurchaseSection.PlainButton(PurchaseSection.LocText(TabTitle(tab), 16, selected ? VipTheme.AccentDeep : VipTheme.TextSub, selected ? FontWeight.SemiBold : FontWeight.Normal));
            button.Name = "purchase.tab." + tab.RawValue();
            button.Click += (_, _) => Vm.ActiveTab = tab;
            _tabs.Children.Add(button);
        }
        _marketing.Children.Clear();
        if (Vm.ActiveTab == PurchaseTab.Vip) _marketing.Children.Add(new VipMarketingSections(Vm.Catalog));
    }

    private static string TabTitle(PurchaseTab tab) => tab switch
    {
        PurchaseTab.Space => "空间",
        PurchaseTab.Odq => "离线配额",
        PurchaseTab.Nld => "流量",
        PurchaseTab.Fengbi => "枫币",
        _ => "VIP会员",
    };

    private void RefreshOverlay()
    {
        _overlay.Children.Clear();
        if (Vm.Phase is PurchasePhase.Browsing or PurchasePhase.Paid) return;
        Control? sheet = null;
        if (Vm.QrText is { } qr) sheet = QrPanel(QrCodeImage.MakePngBytes(qr, 240));
        else if (Vm.RenewalQr is { } renewal) sheet = QrPanel(renewal.ImageData);
        else CreateConfirmSheet(Vm, ref sheet);
        if (sheet is null) return;
        _overlay.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(0x47, 0, 0, 0)) });
        _overlay.Children.Add(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = sheet,
        });
    }

    /// <summary>The confirm sheet (PurchaseConfirmSheet, in PurchaseCenterWindow.Services.cs with what else needs AppServices).</summary>
    static partial void CreateConfirmSheet(PurchaseCenterViewModel vm, ref Control? sheet);

    /// <summary>The WeChat QR code of the order being paid (or the auto-renew signing QR image); it stays until polling ends.</summary>
    private Control QrPanel(byte[] image)
    {
        using var png = new MemoryStream(image);
        var close = PurchaseSection.BorderedButton(L.T("取消支付"), false);
        close.Click += (_, _) => Vm.CancelCheckout();
        close.HorizontalAlignment = HorizontalAlignment.Center;
        var amount = PurchaseSection.Text(L.F("应付 ¥{0}", PurchaseSection.Money(Vm.FinalCny)), 18, VipTheme.PriceText, FontWeight.Bold);
        return new Border
        {
            Width = 360, Padding = new Thickness(28), Background = PurchaseSection.Brush(VipTheme.SurfaceElevated),
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    PurchaseSection.LocText("请使用微信扫码支付", 16, VipTheme.TextMain, FontWeight.SemiBold), amount,
                    new Image { Name = "purchase.qr", Source = new Bitmap(png), Width = 240, Height = 240 },
                    PurchaseSection.LocText("支付完成后将自动开通", 12, VipTheme.TextSub), close,
                },
            },
        };
    }
}
