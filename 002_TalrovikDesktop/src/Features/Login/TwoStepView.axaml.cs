/*
 * Shows the two-step SMS verification card and opens a slider captcha window while the bound login
 * view model's ShowTwoStepCaptcha is true, closing it when the flag clears. The view keeps its
 * handler on exactly the view model it subscribed to, moving it on DataContext changes and Load
 * and removing it on Unload.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Talrovik.Desktop.Platform.Web;

namespace Talrovik.Desktop.Features.Login;

/// <summary>
/// 两步验证（短信）卡片，代码后置按 <see cref="LoginViewModel.ShowTwoStepCaptcha"/>
/// 弹出滑块验证 <see cref="CaptchaDialog"/>。
/// </summary>
public partial class TwoStepView : UserControl
{
    /// <summary>当前打开的滑块验证窗口（最多一个）。</summary>
    private CaptchaDialog? _captchaDialog;
    /// <summary>
    /// Kept apart from DataContext so the handler can still be removed from the previous view model
    /// after DataContext has changed.
    /// </summary>
    private LoginViewModel? _subscribedVm;

    public TwoStepView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Unloaded += (_, _) => Unsubscribe();
        // Loaded re-subscribes because Unloaded removed the handler; Unsubscribe runs first, so
        // the handler is never attached twice.
        Loaded += (_, _) => OnDataContextChanged(this, System.EventArgs.Empty);
    }

    private LoginViewModel? Vm => DataContext as LoginViewModel;

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        Unsubscribe();
        if (Vm is { } vm)
        {
            vm.PropertyChanged += OnVmPropertyChanged;
            _subscribedVm = vm;
        }
    }

    private void Unsubscribe()
    {
        if (_subscribedVm is not null)
        {
            _subscribedVm.PropertyChanged -= OnVmPropertyChanged;
            _subscribedVm = null;
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(LoginViewModel.ShowTwoStepCaptcha) || Vm is not { } vm)
        {
            return;
        }
        if (vm.ShowTwoStepCaptcha)
        {
            // A second true notification while a window is open is ignored.
            if (_captchaDialog is not null)
            {
                return;
            }
            var webViewFactory = AppWebViewFactory.Create(false);
            var webView = webViewFactory.Item2;
            var dialog = new CaptchaDialog(webView, vm.CaptchaUrl,
                token => vm.TwoStepCaptchaFinished(token));
            _captchaDialog = dialog;
            dialog.Closed += (_, _) =>
            {
                // The identity check stops an older dialog closing late from clearing the
                // reference to a newer one.
                if (_captchaDialog == dialog)
                {
                    _captchaDialog = null;
                }
            };
            // Modal only when hosted in a Window; otherwise a plain window.
            if (TopLevel.GetTopLevel(this) is Window owner)
            {
                dialog.ShowDialog(owner);
            }
            else
            {
                dialog.Show();
            }
        }
        else
        {
            var dialog = _captchaDialog;
            // Cleared before Close, so the Closed handler finds no match.
            _captchaDialog = null;
            dialog?.Close();
        }
    }

    private void OnRequestCodeClick(object? sender, RoutedEventArgs e)
    {
        Vm?.RequestTwoStepCode();
    }

    private void OnSubmitClick(object? sender, RoutedEventArgs e)
    {
        Vm?.SubmitTwoStepAsync();
    }

    private void OnDismissClick(object? sender, RoutedEventArgs e)
    {
        Vm?.DismissTwoStep();
    }

    private void OnDismissTwoStepErrorClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) vm.TwoStepError = null; // 触发层级隐藏消息
    }
}
