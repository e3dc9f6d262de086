/*
 * Code-behind for a login entry view: one button asks the DataContext's LoginViewModel to show
 * registration, the other opens a help page in a web-view window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Talrovik.Desktop.Platform.Web;

namespace Talrovik.Desktop.Features.Login;

public partial class RegisterEntryView : UserControl
{
    public RegisterEntryView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing when the DataContext is not a LoginViewModel.
    /// </summary>
    private void OnRegisterClick(object? sender, RoutedEventArgs e)
    {
        (DataContext as LoginViewModel)?.PresentRegister();
    }

    private void OnCannotLoginClick(object? sender, RoutedEventArgs e)
    {
        var (_, webView) = AppWebViewFactory.Create(false);
        var window = new InfoPageWindow("无法登录", new Uri("https://account-help.example/"), webView);
        // Shows the window modally over its owner if this view is hosted in a Window, and as a
        // standalone window otherwise.
        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            window.ShowDialog(owner);
        }
        else
        {
            window.Show();
        }
    }
}
