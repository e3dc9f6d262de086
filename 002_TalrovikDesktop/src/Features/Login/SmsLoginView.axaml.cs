/*
 * Code-behind for an SMS login view whose button handlers pass clicks to a LoginViewModel taken
 * from DataContext, and do nothing when the context is null or another type.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Threading.Tasks;
using Avalonia; using Avalonia.Controls; using Avalonia.Input; using Avalonia.Interactivity; using Avalonia.Layout; using Avalonia.Media; using Avalonia.Markup.Xaml; using Avalonia.Styling; using Avalonia.Media.Immutable; using Talrovik.Desktop.UI;
namespace Talrovik.Desktop.Features.Login;
public partial class SmsLoginView : UserControl
{
    public SmsLoginView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The call is not awaited, so the handler returns before sending finishes.
    /// </summary>
    private void OnSendSmsCodeClick(object? sender, RoutedEventArgs e)
    {
        (DataContext as LoginViewModel)?.SendSmsCodeAsync();
    }

    private void OnLoginClick(object? sender, RoutedEventArgs e)
    {
        (DataContext as LoginViewModel)?.SmsLoginAsync();
    }

    private void OnToggleAutoLoginClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
        {
            // Inverts the current value, so each click switches auto-login on or off.
            vm.AutoLogin = !vm.AutoLogin;
        }
    }
}
