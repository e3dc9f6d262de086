/*
 * Runs QR-code login through the LoginViewModel in DataContext, starting it when the view loads
 * and stopping it when it unloads. Refresh restarts it, and so does pressing the QR box after
 * expiry or failure; another button flips auto-login.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;

namespace Talrovik.Desktop.Features.Login;

/// <summary>
/// 「扫码登录」面板：加载时开始二维码登录，卸载时停止。
/// </summary>
public partial class QrLoginView : UserControl
{
    public QrLoginView()
    {
        InitializeComponent(true);
        // Any DataContext that is not a LoginViewModel makes these handlers do nothing.
        Loaded += (_, _) => (DataContext as LoginViewModel)?.StartQrLogin();
        Unloaded += (_, _) => (DataContext as LoginViewModel)?.StopQrLogin();
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        (DataContext as LoginViewModel)?.StartQrLogin();
    }

    /// <summary>点击方形二维码容器：失效/失败时重试。</summary>
    private void OnQrBoxPressed(object sender, PointerPressedEventArgs e)
    {
        if (DataContext is not LoginViewModel vm)
        {
            return;
        }

        // Presses in any other phase are ignored.
        if (vm.Phase is LoginViewModel.QrPhase.Expired or LoginViewModel.QrPhase.Failed)
        {
            vm.StartQrLogin();
        }
    }

    private void OnToggleAutoLoginClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
        {
            vm.AutoLogin = !vm.AutoLogin;
        }
    }
}
