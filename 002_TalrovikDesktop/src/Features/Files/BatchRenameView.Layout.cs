/*
 * Builds the view in code: a five-row grid with hidden toast and dialog overlays drawn above it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Talrovik.Desktop.Features.Files;

/// <summary>批量重命名控制面板视图。</summary>
public partial class BatchRenameView : UserControl
{
    /// <summary>
    /// The name scope is attached and completed only after every named element is registered.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Name = "Root";
        scope.Register("Root", this);
        Root = this;

        RootPanel = new Panel { Name = "RootPanel", Width = 960, Height = 640 };
        scope.Register("RootPanel", RootPanel);
        RootPanel.Bind(Panel.BackgroundProperty, RootPanel.GetResourceObservable("X115.SurfaceElevated"));
        Content = RootPanel;

        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto") };
        RootPanel.Children.Add(grid);

        HeaderHost = new Border { Name = "HeaderHost" };
        scope.Register("HeaderHost", HeaderHost);
        Grid.SetRow(HeaderHost, 0);
        HeaderHost.Bind(Border.BackgroundProperty, HeaderHost.GetResourceObservable("X115.SurfaceElevated"));
        grid.Children.Add(HeaderHost);

        var topDivider = new Border { Height = 1 };
        Grid.SetRow(topDivider, 1);
        topDivider.Bind(Border.BackgroundProperty, topDivider.GetResourceObservable("X115.Hairline"));
        grid.Children.Add(topDivider);

        ContentHost = new Panel { Name = "ContentHost" };
        scope.Register("ContentHost", ContentHost);
        Grid.SetRow(ContentHost, 2);
        ContentHost.Bind(Panel.BackgroundProperty, ContentHost.GetResourceObservable("X115.SearchBg"));
        grid.Children.Add(ContentHost);

        var bottomDivider = new Border { Height = 1 };
        Grid.SetRow(bottomDivider, 3);
        bottomDivider.Bind(Border.BackgroundProperty, bottomDivider.GetResourceObservable("X115.Hairline"));
        grid.Children.Add(bottomDivider);

        FooterHost = new Border { Name = "FooterHost" };
        scope.Register("FooterHost", FooterHost);
        Grid.SetRow(FooterHost, 4);
        FooterHost.Bind(Border.BackgroundProperty, FooterHost.GetResourceObservable("X115.SurfaceElevated"));
        grid.Children.Add(FooterHost);

        ToastHost = new Border
        {
            Name = "ToastHost",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 60),
            IsVisible = false
        };
        scope.Register("ToastHost", ToastHost);
        RootPanel.Children.Add(ToastHost);

        DialogHost = new Border { Name = "DialogHost", IsVisible = false };
        scope.Register("DialogHost", DialogHost);
        RootPanel.Children.Add(DialogHost);

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
