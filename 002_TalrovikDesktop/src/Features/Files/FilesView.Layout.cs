/*
 * Builds the view's visual tree in code: an eleven-row grid of bar, divider, banner, content and
 * status hosts, with hidden floating layers stacked above it in the root panel. Each named host is
 * registered in one name scope, which is attached and completed only after every host exists.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Text.Json;
using SkiaSharp;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Microsoft.Win32;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

public partial class FilesView : UserControl
{
    private Panel RootPanel = null!;
    private Panel TopBarHost = null!;
    private Panel ReturnSearchHost = null!;
    private Panel ReturnHistoryHost = null!;
    private Panel ShortcutsHost = null!;
    private Border BreadcrumbHost = null!;
    private Panel UploadingBannerHost = null!;
    private Panel ContentHost = null!;
    private BackToTopButton BackToTop = null!;
    private Panel DetailExpandHost = null!;
    private Border DetailSidebarDivider = null!;
    private Panel DetailSidebarHost = null!;
    private Border StatusDivider = null!;
    private Border StatusHost = null!;
    private Panel SearchHistoryHost = null!;
    private Border DropOverlayHost = null!;
    private Border ToastHost = null!;
    private Panel SheetHost = null!;
    private Panel DialogHost = null!;
    private Panel OverlayHost = null!;

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // Binding to the resource observable, rather than a one-time lookup, lets the property
        // follow later resource changes.
        control.Bind(property, control.GetResourceObservable(key));
    }

    /// <summary>
    /// Later children of RootPanel draw above earlier ones, so OverlayHost sits topmost.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Name = "Root";
        nameScope.Register("Root", this);
        Styles.Add(LoadViewStyles());
        var resources = new ResourceDictionary();
        resources.MergedDictionaries.Add(LoadViewResources());
        Resources = resources;

        RootPanel = new Panel { Name = "RootPanel" };
        Content = RootPanel;
        nameScope.Register("RootPanel", RootPanel);
        BindResource(RootPanel, Panel.BackgroundProperty, "DORVIDOR.Surface");

        var layoutGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("56,1,Auto,Auto,Auto,Auto,1,Auto,*,1,Auto")
        };
        RootPanel.Children.Add(layoutGrid);

        TopBarHost = new Panel { Name = "TopBarHost" };
        layoutGrid.Children.Add(TopBarHost);
        nameScope.Register("TopBarHost", TopBarHost);
        Grid.SetRow(TopBarHost, 0);

        var topDivider = new Border();
        layoutGrid.Children.Add(topDivider);
        Grid.SetRow(topDivider, 1);
        BindResource(topDivider, Border.BackgroundProperty, "DORVIDOR.Divider");

        ReturnSearchHost = new Panel { Name = "ReturnSearchHost" };
        layoutGrid.Children.Add(ReturnSearchHost);
        nameScope.Register("ReturnSearchHost", ReturnSearchHost);
        Grid.SetRow(ReturnSearchHost, 2);

        ReturnHistoryHost = new Panel { Name = "ReturnHistoryHost" };
        layoutGrid.Children.Add(ReturnHistoryHost);
        nameScope.Register("ReturnHistoryHost", ReturnHistoryHost);
        Grid.SetRow(ReturnHistoryHost, 3);

        ShortcutsHost = new Panel { Name = "ShortcutsHost" };
        layoutGrid.Children.Add(ShortcutsHost);
        nameScope.Register("ShortcutsHost", ShortcutsHost);
        Grid.SetRow(ShortcutsHost, 4);

        BreadcrumbHost = new Border { Name = "BreadcrumbHost" };
        layoutGrid.Children.Add(BreadcrumbHost);
        nameScope.Register("BreadcrumbHost", BreadcrumbHost);
        Grid.SetRow(BreadcrumbHost, 5);
        BreadcrumbHost.Height = 38d;
        BreadcrumbHost.Padding = new Thickness(16d, 0d, 16d, 0d);

        var breadcrumbDivider = new Border();
        layoutGrid.Children.Add(breadcrumbDivider);
        Grid.SetRow(breadcrumbDivider, 6);
        BindResource(breadcrumbDivider, Border.BackgroundProperty, "DORVIDOR.Divider");

        UploadingBannerHost = new Panel { Name = "UploadingBannerHost" };
        layoutGrid.Children.Add(UploadingBannerHost);
        nameScope.Register("UploadingBannerHost", UploadingBannerHost);
        Grid.SetRow(UploadingBannerHost, 7);

        var contentGrid = new Grid();
        layoutGrid.Children.Add(contentGrid);
        Grid.SetRow(contentGrid, 8);
        contentGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto");

        ContentHost = new Panel { Name = "ContentHost" };
        contentGrid.Children.Add(ContentHost);
        nameScope.Register("ContentHost", ContentHost);
        Grid.SetColumn(ContentHost, 0);

        BackToTop = new BackToTopButton { Name = "BackToTop" };
        contentGrid.Children.Add(BackToTop);
        nameScope.Register("BackToTop", BackToTop);
        Grid.SetColumn(BackToTop, 0);
        BackToTop.HorizontalAlignment = HorizontalAlignment.Right;
        BackToTop.VerticalAlignment = VerticalAlignment.Bottom;
        BackToTop.Margin = new Thickness(0d, 0d, 20d, 20d);

        DetailExpandHost = new Panel { Name = "DetailExpandHost" };
        contentGrid.Children.Add(DetailExpandHost);
        nameScope.Register("DetailExpandHost", DetailExpandHost);
        Grid.SetColumn(DetailExpandHost, 0);
        DetailExpandHost.HorizontalAlignment = HorizontalAlignment.Right;
        DetailExpandHost.VerticalAlignment = VerticalAlignment.Top;
        DetailExpandHost.Height = 34d;
        DetailExpandHost.Margin = new Thickness(0d, 0d, 16d, 0d);

        DetailSidebarDivider = new Border { Name = "DetailSidebarDivider" };
        contentGrid.Children.Add(DetailSidebarDivider);
        nameScope.Register("DetailSidebarDivider", DetailSidebarDivider);
        Grid.SetColumn(DetailSidebarDivider, 1);
        DetailSidebarDivider.Width = 1d;
        BindResource(DetailSidebarDivider, Border.BackgroundProperty, "DORVIDOR.Hairline");
        DetailSidebarDivider.IsVisible = false;

        DetailSidebarHost = new Panel { Name = "DetailSidebarHost" };
        contentGrid.Children.Add(DetailSidebarHost);
        nameScope.Register("DetailSidebarHost", DetailSidebarHost);
        Grid.SetColumn(DetailSidebarHost, 2);
        DetailSidebarHost.IsVisible = false;

        StatusDivider = new Border { Name = "StatusDivider" };
        layoutGrid.Children.Add(StatusDivider);
        nameScope.Register("StatusDivider", StatusDivider);
        Grid.SetRow(StatusDivider, 9);
        BindResource(StatusDivider, Border.BackgroundProperty, "DORVIDOR.Divider");

        StatusHost = new Border { Name = "StatusHost" };
        layoutGrid.Children.Add(StatusHost);
        nameScope.Register("StatusHost", StatusHost);
        Grid.SetRow(StatusHost, 10);
        StatusHost.Padding = new Thickness(12d, 5d, 12d, 5d);

        SearchHistoryHost = new Panel { Name = "SearchHistoryHost" };
        RootPanel.Children.Add(SearchHistoryHost);
        nameScope.Register("SearchHistoryHost", SearchHistoryHost);
        SearchHistoryHost.HorizontalAlignment = HorizontalAlignment.Left;
        SearchHistoryHost.VerticalAlignment = VerticalAlignment.Top;
        SearchHistoryHost.IsVisible = false;

        DropOverlayHost = new Border { Name = "DropOverlayHost" };
        RootPanel.Children.Add(DropOverlayHost);
        nameScope.Register("DropOverlayHost", DropOverlayHost);
        DropOverlayHost.Margin = new Thickness(8d, 8d, 8d, 8d);
        DropOverlayHost.IsHitTestVisible = false;
        DropOverlayHost.IsVisible = false;

        ToastHost = new Border { Name = "ToastHost" };
        RootPanel.Children.Add(ToastHost);
        nameScope.Register("ToastHost", ToastHost);
        ToastHost.HorizontalAlignment = HorizontalAlignment.Center;
        ToastHost.VerticalAlignment = VerticalAlignment.Bottom;
        ToastHost.Margin = new Thickness(0d, 0d, 0d, ListRowHeight);
        ToastHost.IsVisible = false;

        SheetHost = new Panel { Name = "SheetHost" };
        RootPanel.Children.Add(SheetHost);
        nameScope.Register("SheetHost", SheetHost);
        BindResource(SheetHost, Panel.BackgroundProperty, "X115F.Mask");
        SheetHost.IsVisible = false;

        DialogHost = new Panel { Name = "DialogHost" };
        RootPanel.Children.Add(DialogHost);
        nameScope.Register("DialogHost", DialogHost);
        BindResource(DialogHost, Panel.BackgroundProperty, "X115F.Mask");
        DialogHost.IsVisible = false;

        OverlayHost = new Panel { Name = "OverlayHost" };
        RootPanel.Children.Add(OverlayHost);
        nameScope.Register("OverlayHost", OverlayHost);
        OverlayHost.IsVisible = false;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
