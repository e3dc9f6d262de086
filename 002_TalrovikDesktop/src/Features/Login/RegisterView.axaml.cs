/*
 * Code-behind for the registration form: its buttons call the LoginViewModel held in DataContext,
 * and the eye button shows or hides the password locally.
 */
using Avalonia.Controls;
using Talrovik.Desktop.Features.Login;
using Talrovik.Desktop.UI;
using Avalonia.Interactivity;

namespace Talrovik.Desktop.Features.Login;

public partial class RegisterView : UserControl
{
    public RegisterView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when DataContext is unset or of another type, so the view-model handlers below then do
    /// nothing.
    /// </summary>
    private LoginViewModel? Vm => DataContext as LoginViewModel;

    private void OnSendCodeClick(object? sender, RoutedEventArgs e)
    {
        Vm?.SendRegisterCodeAsync();
    }

    private void OnTogglePasswordClick(object? sender, RoutedEventArgs e)
    {
        RegPasswordBox.RevealPassword = !RegPasswordBox.RevealPassword;
        // The icon is chosen after the flip, so a revealed password shows Viewing and a hidden one
        // shows Hidden.
        RegPasswordEyeIcon.Asset = RegPasswordBox.RevealPassword
            ? ClientIconAsset.Viewing
            : ClientIconAsset.Hidden;
    }

    private void OnRegisterClick(object? sender, RoutedEventArgs e)
    {
        Vm?.RegisterAsync();
    }

    private void OnBackToLoginClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm)
            vm.ShowRegister = false;
    }
}
