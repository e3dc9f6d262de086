/*
 * Code-behind for a password login view: click handlers flip the password box's reveal state and
 * its eye icon, toggle the remember-password and auto-login flags on the LoginViewModel data
 * context, and start a password login.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Login;

public partial class PasswordLoginView : UserControl
{
    public PasswordLoginView()
    {
        InitializeComponent();
    }

    private void OnTogglePasswordClick(object? sender, RoutedEventArgs e)
    {
        PasswordBox.RevealPassword = !PasswordBox.RevealPassword;
        // The reveal flag is read after being flipped, so a revealed password shows the Visible
        // icon.
        PasswordEyeIcon.Asset = PasswordBox.RevealPassword
            ? ClientIconAsset.Visible
            : ClientIconAsset.Hidden;
    }

    private void OnToggleRememberPasswordClick(object? sender, RoutedEventArgs e)
    {
        // The click does nothing unless the data context is a LoginViewModel.
        if (DataContext is LoginViewModel vm)
        {
            vm.RememberPassword = !vm.RememberPassword;
        }
    }

    private void OnToggleAutoLoginClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
        {
            vm.AutoLogin = !vm.AutoLogin;
        }
    }

    /// <summary>
    /// Starts the login with a null argument without awaiting the returned task; with no
    /// LoginViewModel as data context nothing happens.
    /// </summary>
    private void OnLoginClick(object? sender, RoutedEventArgs e)
    {
        (DataContext as LoginViewModel)?.PasswordLoginAsync(null);
    }
}
