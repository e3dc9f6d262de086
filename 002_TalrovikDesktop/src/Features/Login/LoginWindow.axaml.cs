/*
 * Code-behind for a login window that turns view-model flags into modal child windows. Changes to
 * the captcha, country-picker and third-party-auth flags open or close a matching dialog, and each
 * kind is tracked in its own field so that no more than one of that kind is open at a time. Most
 * button and pointer handlers forward to the view model. The view model is read from DataContext
 * and may be absent, so each call is null-guarded. The agreement prompt is built as inline link
 * text, and a refresher is registered for it with LocRefreshRegistry; when a view model is
 * supplied, a one-time Loaded handler runs its pending notice and auto-login.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Talrovik.Desktop.UI;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zalbelor.Net.Auth;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform.Web;

namespace Talrovik.Desktop.Features.Login;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Each field holds the open dialog of its kind, or null. The Sync methods set it, and the
    /// dialog's Closed handler clears it only while the field still points to that same dialog.
    /// </summary>
    private CaptchaDialog? _captchaDialog;
    private CountryPickerView? _countryPicker;
    private ThirdPartyAuthWindow? _thirdPartyAuthWindow;

    /// <summary>
    /// These are the pieces of the agreement prompt, passed through L.T when the prompt is built.
    /// The two link pieces open info pages when clicked.
    /// </summary>
    internal const string AgreementPromptLead =
        "欢迎使用115生活！115科技非常重视你的个人隐私保护，在你使用115生活产品和服务前，请认真阅读";
    internal const string AgreementPromptUserLink = "《115生活用户服务协议》";
    internal const string AgreementPromptConjunction = "和";
    internal const string AgreementPromptPrivacyLink = "《115生活隐私政策》";
    internal const string AgreementPromptTail = "全部条款，你需同意并接受全部条款后才可开始使用我们的产品和服务。";

    private readonly ILocRefreshable _agreementPromptLoc;

    public LoginWindow()
    {
        InitializeComponent();
        // This must follow InitializeComponent, because it fills the AgreementPromptText control
        // that the markup creates.
        BuildAgreementPrompt();
        _agreementPromptLoc = new AgreementPromptRefresher(this);
        LocRefreshRegistry.Register(_agreementPromptLoc);
    }

    public LoginWindow(LoginViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Loaded += OnFirstLoaded;
    }

    private LoginViewModel? Vm => DataContext as LoginViewModel;

    private void OnFirstLoaded(object? sender, RoutedEventArgs e)
    {
        // The handler removes itself first, so the pending notice and auto-login run on the first
        // load only, even if Loaded fires again.
        Loaded -= OnFirstLoaded;
        Vm?.ShowPendingLoginNotice();
        Vm?.ConsumePendingAutoLogin();
    }

    private void OnReturnToPreviousAccountClick(object? sender, RoutedEventArgs e)
    {
        Vm?.ReturnToPreviousAccount();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Notifications are ignored if DataContext no longer holds a LoginViewModel.
        if (DataContext is not LoginViewModel vm) return;
        switch (e.PropertyName)
        {
            case nameof(LoginViewModel.ShowCaptcha):
                SyncCaptchaDialog(vm);
                break;
            case nameof(LoginViewModel.ShowCountryPicker):
                SyncCountryPicker(vm);
                break;
            case nameof(LoginViewModel.ShowThirdPartyAuth):
                SyncThirdPartyAuthWindow(vm);
                break;
        }
    }

    private void SyncCountryPicker(LoginViewModel vm)
    {
        if (vm.ShowCountryPicker)
        {
            // This guard stops a second picker from opening when the flag is raised again while
            // one is already shown.
            if (_countryPicker != null) return;
            var picker = new CountryPickerView { DataContext = vm };
            _countryPicker = picker;
            // Closing the picker in any way clears the field and resets ShowCountryPicker, which
            // keeps the flag and the window in step. The ReferenceEquals check stops a late Closed
            // event from an older picker from clearing a newer one.
            picker.Closed += (_, _) =>
            {
                if (ReferenceEquals(_countryPicker, picker)) _countryPicker = null;
                if (DataContext is LoginViewModel v) v.ShowCountryPicker = false;
            };
            picker.ShowDialog(this);
        }
        else
        {
            // CloseTracked nulls the field before closing. When the Closed handler then runs, its
            // ReferenceEquals check fails, and the false flag change it raises finds no picker to
            // close.
            CloseTracked(ref _countryPicker);
        }
    }

    private void SyncCaptchaDialog(LoginViewModel vm)
    {
        if (vm.ShowCaptcha)
        {
            if (_captchaDialog != null) return;
            var (_, view) = AppWebViewFactory.Create(false);
            // The callback hands the captcha token to the view model. Unlike the picker's handler,
            // this Closed handler leaves ShowCaptcha unchanged.
            var dialog = new CaptchaDialog(view, vm.CaptchaUrl, token => vm.CaptchaFinished(token));
            _captchaDialog = dialog;
            dialog.Closed += (_, _) => { if (ReferenceEquals(_captchaDialog, dialog)) _captchaDialog = null; };
            dialog.ShowDialog(this);
        }
        else
        {
            CloseTracked(ref _captchaDialog);
        }
    }

    private void SyncThirdPartyAuthWindow(LoginViewModel vm)
    {
        if (vm.ShowThirdPartyAuth)
        {
            if (_thirdPartyAuthWindow != null) return;
            Uri? url = vm.ThirdPartyUrl;
            // Without a URL the flag is switched off at once, so no window opens.
            if (url == null)
            {
                vm.ShowThirdPartyAuth = false;
                return;
            }
            var (_, view) = AppWebViewFactory.Create(true);
            var window = new ThirdPartyAuthWindow(
                view, vm.ThirdPartyProvider, url,
                credential => vm.ThirdPartyAuthFinished(credential),
                vm.IsGrayEnvironment);
            _thirdPartyAuthWindow = window;
            window.Closed += (_, _) =>
            {
                if (ReferenceEquals(_thirdPartyAuthWindow, window)) _thirdPartyAuthWindow = null;
            };
            window.ShowDialog(this);
        }
        else
        {
            CloseTracked(ref _thirdPartyAuthWindow);
        }
    }

    /// <summary>
    /// The field is taken by ref so it can be nulled before Close runs; any Closed handler that
    /// compares against the field therefore sees null. A null field makes this a no-op.
    /// </summary>
    private static void CloseTracked<T>(ref T? field) where T : Window
    {
        var window = field;
        field = null;
        if (window == null) return;
        window.Close();
    }

    private void OnQrTabClick(object? sender, RoutedEventArgs e)
    {
        SelectTab(LoginViewModel.LoginTab.Qr);
    }

    private void OnPasswordTabClick(object? sender, RoutedEventArgs e)
    {
        SelectTab(LoginViewModel.LoginTab.Password);
    }

    private void OnSmsTabClick(object? sender, RoutedEventArgs e)
    {
        SelectTab(LoginViewModel.LoginTab.Sms);
    }

    private void SelectTab(LoginViewModel.LoginTab tab)
    {
        // The property pattern skips the assignment when there is no view model.
        if (Vm is { } vm) vm.Tab = tab;
    }

    private void OnLogoPressed(object? sender, PointerPressedEventArgs e)
    {
        Vm?.RegisterLogoTap();
    }

    private void OnDismissEnvSwitchClick(object? sender, RoutedEventArgs e)
    {
        Vm?.DismissEnvSwitch();
    }

    private void OnEnvScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a press on the scrim itself dismisses the switcher. A press on a child element
        // bubbles up with a different Source and is ignored.
        if (ReferenceEquals(e.Source, sender))
            Vm?.DismissEnvSwitch();
    }

    private void OnRevealTransferLogsClick(object? sender, RoutedEventArgs e)
    {
        Vm?.RevealTransferFailureLogs();
    }

    private void OnToggleAgreementClick(object? sender, RoutedEventArgs e)
    {
        // The checkbox-style toggle flips the current value of AgreedToTerms on the view model.
        if (Vm is { } vm) vm.AgreedToTerms = !vm.AgreedToTerms;
    }

    private void OnOpenUserAgreementClick(object? sender, RoutedEventArgs e)
    {
        OpenInfoPage("用户服务协议", "https://life.example/agreement.html");
    }

    private void OnOpenPrivacyPolicyClick(object? sender, RoutedEventArgs e)
    {
        OpenInfoPage("隐私政策", "https://life.example/privacy.html");
    }

    private void BuildAgreementPrompt()
    {
        InlineLinkText.Apply(AgreementPromptText, new[]
        {
            new InlineLinkSegment(L.T(AgreementPromptLead), null, null),
            new InlineLinkSegment(L.T(AgreementPromptUserLink),
                () => OpenInfoPage("用户服务协议", "https://life.example/agreement.html"), null),
            new InlineLinkSegment(L.T(AgreementPromptConjunction), null, null),
            new InlineLinkSegment(L.T(AgreementPromptPrivacyLink),
                () => OpenInfoPage("隐私政策", "https://life.example/privacy.html"), null),
            new InlineLinkSegment(L.T(AgreementPromptTail), null, null),
        }, "X115.Brand");
    }

    /// <summary>
    /// Each page gets a new web view and opens modally over this window. ShowDialog is not awaited,
    /// so the method returns straight away.
    /// </summary>
    private void OpenInfoPage(string title, string url)
    {
        var (_, view) = AppWebViewFactory.Create(false);
        // The Uri constructor throws on a malformed string, so only well-formed addresses should
        // be passed in.
        new InfoPageWindow(title, new Uri(url), view).ShowDialog(this);
    }

    private void OnWechatLoginClick(object? sender, RoutedEventArgs e)
    {
        Vm?.StartThirdPartyLogin(ThirdPartyProvider.Wechat);
    }

    private void OnQqLoginClick(object? sender, RoutedEventArgs e)
    {
        Vm?.StartThirdPartyLogin(ThirdPartyProvider.Qq);
    }

    private void OnAlipayLoginClick(object? sender, RoutedEventArgs e)
    {
        Vm?.StartThirdPartyLogin(ThirdPartyProvider.Alipay);
    }

    private void OnAgreeAndContinueClick(object? sender, RoutedEventArgs e)
    {
        Vm?.AgreeAndContinue();
    }

    private void OnDeclineAgreementClick(object? sender, RoutedEventArgs e)
    {
        Vm?.DeclineAgreement();
    }

    private void OnRebindYesClick(object? sender, RoutedEventArgs e)
    {
        PerformRebind(true);
    }

    private void OnRebindNoClick(object? sender, RoutedEventArgs e)
    {
        PerformRebind(false);
    }

    private void OnRebindCancelClick(object? sender, RoutedEventArgs e)
    {
        // Cancel only hides the confirmation and starts no rebind.
        if (Vm is { } vm) vm.ShowRebindConfirm = false;
    }

    private void PerformRebind(bool rebind)
    {
        if (Vm is not { } vm) return;
        // The confirmation is hidden before the rebind call, so it is gone whichever answer was
        // chosen.
        vm.ShowRebindConfirm = false;
        vm.PerformRebindAsync(rebind);
    }

    private void OnDismissErrorClick(object? sender, RoutedEventArgs e)
    {
        // An empty string clears the current error message.
        if (Vm is { } vm) vm.ErrorMessage = "";
    }
}
