/*
 * Forwards this panel's button clicks to the LoginViewModel in its DataContext and opens a
 * password-reset web page in its own window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Talrovik.Desktop.Platform.Web;
using System;

namespace Talrovik.Desktop.Features.Login;

public partial class BindMobileView : UserControl
{
    public BindMobileView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null whenever DataContext is not a LoginViewModel, so every handler below then does nothing.
    /// </summary>
    private LoginViewModel? Vm => DataContext as LoginViewModel;

    private void OnSendCodeClick(object? sender, RoutedEventArgs e) => Vm?.SendBindCodeAsync();
    private void OnSubmitClick(object? sender, RoutedEventArgs e) => Vm?.SubmitBindMobileAsync();
    private void OnCloseClick(object? sender, RoutedEventArgs e) { if (Vm is { } vm) vm.ShowBindMobile = false; }

    private void OnResetPasswordClick(object? sender, RoutedEventArgs e)
    {
        var window = new InfoPageWindow(
            "重置密码",
            new Uri("https://security.example/"),
            AppWebViewFactory.Create().View);
        // Modal over the hosting window when there is one; otherwise shown modeless.
        if (TopLevel.GetTopLevel(this) is Window parent) window.ShowDialog(parent);
        else window.Show();
    }
}
