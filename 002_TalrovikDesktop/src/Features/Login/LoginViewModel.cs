/*
 * Runs the desktop sign-in screen: QR, password and SMS tabs, registration, mobile binding,
 * two-step verification, third-party OAuth, a country picker and a hidden developer environment
 * switch. All network work goes through the services and stores on the injected LoginEnvironment.
 * RunBusy admits one request at a time through the shared _busy flag and recomputes the Can* flags
 * that enable the submit buttons. Steps that wait on the user keep a continuation in a field
 * (_afterAgreement, _afterCaptcha, _afterBind), and the matching view callback later runs it. Each
 * path that yields a Session ends in CompleteLogin, which records history, saves or clears the
 * remembered credential and hands the session to the environment. Entering the QR tab starts a
 * cancellable polling loop, and leaving the tab or signing in cancels it.
 */
using System.Text.Json.Nodes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using Talrovik.Desktop.Localization;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Networking;

namespace Talrovik.Desktop.Features.Login;

public partial class LoginViewModel : ObservableObject
{
    /// <summary>
    /// Gate checked by RequireAgreement; a change also raises IsAgreementAccepted.
    /// </summary>
    [ObservableProperty]
    private bool agreedToTerms;

    /// <summary>
    /// Set once in the constructor from whether the environment reports a user id to return to.
    /// </summary>
    [ObservableProperty]
    private bool canReturnToPreviousAccount;

    /// <summary>
    /// Shown while an action waits in _afterAgreement; AgreeAndContinue or DeclineAgreement hides
    /// it.
    /// </summary>
    [ObservableProperty]
    private bool isAgreementPromptVisible;

    /// <summary>
    /// The screen's single error line, written by ShowError, the send-code guards and
    /// ShowPendingLoginNotice; nothing in this class clears it.
    /// </summary>
    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private bool isLoginHistoryRemovePromptVisible;

    [RelayCommand]
    private void CancelLoginHistoryRemove()
    {
        // Drops the pending item without touching either store.
        _historyPendingRemoval = null;
        IsLoginHistoryRemovePromptVisible = false;
    }

    [RelayCommand]
    private void ConfirmLoginHistoryRemove()
    {
        // Acts only when RemoveLoginHistory stored an item; the prompt closes either way.
        if (_historyPendingRemoval is { } item)
        {
            // The history store is optional here, while the saved-login store is used directly and
            // cleared only when it holds the same account.
            _env.LoginHistoryStore?.Remove(item.Account);
            // The prompt says a remembered password goes with the record.
            if (_env.SavedLoginStore.Credential?.Account == item.Account) _env.SavedLoginStore.Clear();
            // Refreshes LoginHistory and HasLoginHistory so the list no longer shows the removed
            // entry.
            ReloadLoginHistory();
        }
        _historyPendingRemoval = null;
        IsLoginHistoryRemovePromptVisible = false;
    }

    /// <summary>
    /// Set when third-party sign-in reports the account is already bound; PerformRebindAsync
    /// answers the prompt.
    /// </summary>
    [ObservableProperty]
    private bool showRebindConfirm;

    /// <summary>
    /// Opened by RegisterLogoTap after enough quick taps and closed by DismissEnvSwitch.
    /// </summary>
    [ObservableProperty]
    private bool isEnvSwitchVisible;

    [ObservableProperty]
    private string? grayEnvStateText;

    /// <summary>
    /// A change is applied to the developer environment at once by OnIsGrayEnvEnabledChanged; the
    /// three toggles below work the same way.
    /// </summary>
    [ObservableProperty]
    private bool isGrayEnvEnabled;

    [ObservableProperty]
    private string? ec115StateText;

    [ObservableProperty]
    private bool isEc115Enabled;

    [ObservableProperty]
    private string? intranetStateText;

    [ObservableProperty]
    private bool isIntranetEnabled;

    [ObservableProperty]
    private string? transferLogStateText;

    [ObservableProperty]
    private bool isTransferLogEnabled;

    /// <summary>
    /// Password-tab account; each change recomputes CanLogin through UpdateCanSubmit.
    /// </summary>
    [ObservableProperty]
    private string? account;

    [ObservableProperty]
    private bool hasLoginHistory;

    [RelayCommand]
    private void ToggleLoginHistory()
    {
        IsLoginHistoryOpen = !IsLoginHistoryOpen;
    }

    [ObservableProperty]
    private bool isLoginHistoryOpen;

    /// <summary>
    /// Snapshot of LoginHistoryStore.Entries, or empty when there is no store; ReloadLoginHistory
    /// replaces it whole.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<Zalbelor.Net.Auth.SavedLoginCredential> loginHistory = [];

    [RelayCommand]
    private void SelectLoginHistory(Zalbelor.Net.Auth.SavedLoginCredential? item)
    {
        // A null item clears the account field.
        Account = item is null ? "" : item.Account;
        // The password is applied only when the entry has one, so choosing a password-less entry
        // keeps whatever password was typed.
        if (item is { Password.Length: > 0 })
        {
            Password = item.Password;
            RememberPassword = true;
        }
        IsLoginHistoryOpen = false;
    }

    [RelayCommand]
    private void RemoveLoginHistory(Zalbelor.Net.Auth.SavedLoginCredential? item)
    {
        // A null item hides the removal prompt instead of opening it.
        _historyPendingRemoval = item;
        IsLoginHistoryRemovePromptVisible = item is not null;
    }

    [ObservableProperty]
    private string? password;

    /// <summary>
    /// CompleteLogin reads this to decide whether the password goes into history and the
    /// saved-login store, or whether that store is cleared.
    /// </summary>
    [ObservableProperty]
    private bool rememberPassword;

    /// <summary>
    /// CompleteLogin stores this with the credential and passes it to SetAutoLoginEnabled.
    /// </summary>
    [ObservableProperty]
    private bool autoLogin;

    /// <summary>
    /// Only UpdateCanSubmit writes this and the other Can*Submit/Login flags.
    /// </summary>
    [ObservableProperty]
    private bool canLogin;

    [ObservableProperty]
    private byte[]? qrImagePng;

    /// <summary>
    /// RunQrLoginAsync moves this from Loading to Ready and Scanned, and ends it at Expired or
    /// Failed unless sign-in completes.
    /// </summary>
    [ObservableProperty]
    private QrPhase phase;

    [ObservableProperty]
    private bool showRegister;

    [ObservableProperty]
    private string? regMobile;

    [ObservableProperty]
    private string? regCode;

    /// <summary>
    /// Starts true; the register cooldown holds it false until the countdown reaches zero.
    /// </summary>
    [ObservableProperty]
    private bool canSendCode = true;

    [ObservableProperty]
    private int countdownSeconds;

    [ObservableProperty]
    private string? regPassword;

    /// <summary>
    /// Also requires a register password of at least 6 characters.
    /// </summary>
    [ObservableProperty]
    private bool canRegister;

    [ObservableProperty]
    private string? mobile;

    [ObservableProperty]
    private string? smsCode;

    /// <summary>
    /// Starts true; the SMS cooldown holds it false until the countdown reaches zero.
    /// </summary>
    [ObservableProperty]
    private bool canSendSmsCode = true;

    [ObservableProperty]
    private int smsCountdown;

    [ObservableProperty]
    private bool canSmsLogin;

    [ObservableProperty]
    private bool showTwoStep;

    [ObservableProperty]
    private string? twoStepMobile;

    [ObservableProperty]
    private string? twoStepCode;

    /// <summary>
    /// True when two-step begins; held false during the cooldown after a code is sent.
    /// </summary>
    [ObservableProperty]
    private bool canRequestTwoStepCode;

    [ObservableProperty]
    private int twoStepCountdown;

    [ObservableProperty]
    private bool canSubmitTwoStep;

    [ObservableProperty]
    private string? twoStepError;

    /// <summary>
    /// A change of tab runs OnTabChanged, which starts or stops QR polling.
    /// </summary>
    public enum LoginTab { Qr, Password, Sms }

    public enum QrPhase { Loading, Ready, Scanned, Expired, Failed }

    /// <summary>Seconds a sent code blocks the next send.</summary>
    private const int CodeCooldownSeconds = 60;

    /// <summary>Taps on the logo that open the environment switch.</summary>
    private const int EnvSwitchTaps = 5;

    /// <summary>
    /// Delay between status polls in RunQrLoginAsync; being static and writable, a change affects
    /// every instance.
    /// </summary>
    internal static TimeSpan QrPollInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Source of every service, store and callback this view model uses.
    /// </summary>
    private readonly LoginEnvironment _env;
    /// <summary>
    /// Most recent first, with no two entries sharing an Ios2; ConfirmCountry maintains it.
    /// </summary>
    private readonly List<Country> _recentCountries = [];
    private SavedLoginCredential? _historyPendingRemoval;
    /// <summary>
    /// Held only between RequireAgreement and AgreeAndContinue or DeclineAgreement.
    /// </summary>
    private Func<Task>? _afterAgreement;
    /// <summary>
    /// Retry that takes the captcha token, held until CaptchaFinished.
    /// </summary>
    private Func<string, Task>? _afterCaptcha;
    /// <summary>
    /// Cancels the running QR loop; StartQrLogin replaces it and StopQrLogin cancels it.
    /// </summary>
    private CancellationTokenSource? _qrCts;
    /// <summary>
    /// Shared by RunBusy and SubmitTwoStepAsync so only one request runs; every Can* flag is false
    /// while it is set.
    /// </summary>
    private bool _busy;
    private int _logoTaps;
    private DateTime _lastLogoTap;
    /// <summary>
    /// Identity for the pending two-step verification, set by BeginTwoStep.
    /// </summary>
    private long _twoStepUserId;
    private string? _twoStepAccount;
    /// <summary>
    /// Sign-in to rerun after binding a mobile; it is not cleared after it runs.
    /// </summary>
    private Func<Task>? _afterBind;
    private string? _bindToken;
    /// <summary>
    /// Once ThirdPartyAuthFinished sets this, binding and two-step submission take the third-party
    /// path; nothing in this class resets it.
    /// </summary>
    private ThirdPartyCredential? _thirdPartyCredential;

    public LoginViewModel(LoginEnvironment env)
    {
        ArgumentNullException.ThrowIfNull(env);
        _env = env;
        // Only checks that a return user id exists; the id itself is not kept.
        CanReturnToPreviousAccount = env.AddAccountReturnUserId?.Invoke() is not null;
        // Default when there is no saved credential; a saved credential's own flag replaces it
        // below.
        AutoLogin = env.GetAutoLoginEnabled?.Invoke() ?? false;
        // A saved credential fills the password tab and turns on RememberPassword, since
        // CompleteLogin saves one only when that is ticked.
        if (env.SavedLoginStore.Credential is { } saved)
        {
            Account = saved.Account;
            Password = saved.Password;
            RememberPassword = true;
            AutoLogin = saved.AutoLogin;
        }
        ReloadLoginHistory();
    }

    /// <summary>
    /// Defaults to Qr, but as this is the initial value no change callback runs, so polling begins
    /// only when StartQrLogin is called or the tab changes.
    /// </summary>
    [ObservableProperty]
    private LoginTab tab;

    /// <summary>
    /// side × side × 4 bytes from RenderQrMatrix.
    /// </summary>
    [ObservableProperty]
    private byte[]? qrMatrixBgra;

    [ObservableProperty]
    private bool showCaptcha;

    /// <summary>
    /// Shared by the sign-in captcha (ShowError) and the two-step captcha (RequestTwoStepCode).
    /// </summary>
    [ObservableProperty]
    private Uri? captchaUrl;

    [ObservableProperty]
    private bool showTwoStepCaptcha;

    [ObservableProperty]
    private bool showCountryPicker;

    /// <summary>
    /// Null until LoadCountriesAsync succeeds; OpenCountryPicker loads countries only while this is
    /// null.
    /// </summary>
    [ObservableProperty]
    private CountryList? countryData;

    [ObservableProperty]
    private bool countryLoadFailed;

    /// <summary>
    /// Its Ios2 code is sent, via CountryCode, with SMS, registration and bind requests; its Code
    /// is shown with a leading "+".
    /// </summary>
    [ObservableProperty]
    private Country smsCountry = Country.China;

    [ObservableProperty]
    private bool showThirdPartyAuth;

    [ObservableProperty]
    private Uri? thirdPartyUrl;

    [ObservableProperty]
    private ThirdPartyProvider thirdPartyProvider;

    [ObservableProperty]
    private bool showBindMobile;

    [ObservableProperty]
    private string? bindSubtitle;

    [ObservableProperty]
    private string? bindMobile;

    [ObservableProperty]
    private string? bindCode;

    [ObservableProperty]
    private bool canSendBindCode = true;

    [ObservableProperty]
    private int bindCountdown;

    [ObservableProperty]
    private bool canSubmitBindMobile;

    /// <summary>
    /// True after SendBindCodeAsync finds the number already registered on the plain bind path.
    /// </summary>
    [ObservableProperty]
    private bool bindMobileRegistered;

    public bool IsQrTabActive => Tab == LoginTab.Qr;
    public bool IsPasswordTabActive => Tab == LoginTab.Password;
    public bool IsSmsTabActive => Tab == LoginTab.Sms;
    /// <summary>
    /// The register and bind-mobile pages replace the tab area and logo; OnLayoutChanged raises
    /// both properties when either flag changes.
    /// </summary>
    public bool IsTabAreaVisible => !ShowRegister && !ShowBindMobile;
    public bool IsLogoHeaderVisible => !ShowRegister && !ShowBindMobile;
    public bool IsAgreementAccepted => AgreedToTerms;
    public bool IsRebindPromptVisible => ShowRebindConfirm;
    /// <summary>
    /// Read live from the developer environment; no change notification for it is raised in this
    /// class.
    /// </summary>
    public bool IsGrayEnvironment => _env.DeveloperEnvironment?.IsGrayEnvironment ?? false;
    /// <summary>
    /// Falls back to zh-Hans without a settings store; LoadCountriesAsync treats anything but "en"
    /// as Chinese.
    /// </summary>
    public string AppLanguage => _env.Settings?.GetString("appLanguage", "zh-Hans") ?? "zh-Hans";
    public string SelectedCountryLabel => "+" + SmsCountry.Code;

    /// <summary>
    /// Returns the live list that ConfirmCountry reorders.
    /// </summary>
    public IReadOnlyList<Country> RecentCountries() => _recentCountries;

    /// <summary>
    /// Generated callback that runs only when the tab actually changes; entering Qr fetches a fresh
    /// code and leaving it cancels polling.
    /// </summary>
    partial void OnTabChanged(LoginTab value)
    {
        OnPropertyChanged(nameof(IsQrTabActive));
        OnPropertyChanged(nameof(IsPasswordTabActive));
        OnPropertyChanged(nameof(IsSmsTabActive));
        if (value == LoginTab.Qr) StartQrLogin();
        else StopQrLogin();
    }

    partial void OnAgreedToTermsChanged(bool value) => OnPropertyChanged(nameof(IsAgreementAccepted));
    partial void OnShowRebindConfirmChanged(bool value) => OnPropertyChanged(nameof(IsRebindPromptVisible));
    partial void OnShowRegisterChanged(bool value) => OnLayoutChanged();
    partial void OnShowBindMobileChanged(bool value) => OnLayoutChanged();
    partial void OnSmsCountryChanged(Country value) => OnPropertyChanged(nameof(SelectedCountryLabel));
    /// <summary>
    /// Each input that feeds a Can* flag recomputes all of them.
    /// </summary>
    partial void OnAccountChanged(string? value) => UpdateCanSubmit();
    partial void OnPasswordChanged(string? value) => UpdateCanSubmit();
    partial void OnMobileChanged(string? value) => UpdateCanSubmit();
    partial void OnSmsCodeChanged(string? value) => UpdateCanSubmit();
    partial void OnRegMobileChanged(string? value) => UpdateCanSubmit();
    partial void OnRegCodeChanged(string? value) => UpdateCanSubmit();
    partial void OnRegPasswordChanged(string? value) => UpdateCanSubmit();
    partial void OnBindMobileChanged(string? value) => UpdateCanSubmit();
    partial void OnBindCodeChanged(string? value) => UpdateCanSubmit();
    partial void OnTwoStepCodeChanged(string? value) => UpdateCanSubmit();

    /// <summary>
    /// Applies the toggle to the developer environment, if there is one, and refreshes its label.
    /// </summary>
    partial void OnIsGrayEnvEnabledChanged(bool value)
    {
        _env.DeveloperEnvironment?.SetGrayEnvironment(value);
        GrayEnvStateText = EnvStateText(value);
    }

    partial void OnIsEc115EnabledChanged(bool value)
    {
        _env.DeveloperEnvironment?.SetEc115Enabled(value);
        Ec115StateText = EnvStateText(value);
    }

    partial void OnIsIntranetEnabledChanged(bool value)
    {
        _env.DeveloperEnvironment?.SetIntranetEnvironment(value);
        IntranetStateText = EnvStateText(value);
    }

    partial void OnIsTransferLogEnabledChanged(bool value)
    {
        _env.DeveloperEnvironment?.SetTransferFailureLogEnabled(value);
        TransferLogStateText = EnvStateText(value);
    }

    /// <summary>
    /// Localized on or off label shared by the four developer toggles.
    /// </summary>
    private static string EnvStateText(bool enabled) => L.T(enabled ? "已开启" : "已关闭");

    /// <summary>
    /// Both visibility properties depend on ShowRegister and ShowBindMobile together.
    /// </summary>
    private void OnLayoutChanged()
    {
        OnPropertyChanged(nameof(IsTabAreaVisible));
        OnPropertyChanged(nameof(IsLogoHeaderVisible));
    }

    private void UpdateCanSubmit()
    {
        // The account must be non-blank, but the password only non-empty, so a password of spaces
        // is accepted.
        CanLogin = !_busy && !string.IsNullOrWhiteSpace(Account) && !string.IsNullOrEmpty(Password);
        CanSmsLogin = !_busy && !string.IsNullOrWhiteSpace(Mobile) && !string.IsNullOrWhiteSpace(SmsCode);
        // The register password must have at least 6 characters: "abc12" (5) leaves CanRegister
        // false, while "abc123" allows it.
        CanRegister = !_busy && !string.IsNullOrWhiteSpace(RegMobile) && !string.IsNullOrWhiteSpace(RegCode)
                      && RegPassword is { Length: >= 6 };
        CanSubmitBindMobile = !_busy && !string.IsNullOrWhiteSpace(BindMobile) && !string.IsNullOrWhiteSpace(BindCode);
        CanSubmitTwoStep = !_busy && !string.IsNullOrWhiteSpace(TwoStepCode);
    }

    private void ReloadLoginHistory()
    {
        // HasLoginHistory is derived from the new list so the dropdown button tracks it.
        LoginHistory = _env.LoginHistoryStore?.Entries ?? [];
        HasLoginHistory = LoginHistory.Count > 0;
    }

    // ── window start ──

    public void ShowPendingLoginNotice()
    {
        // Consumes a one-time notice from the environment; a null or empty notice leaves
        // ErrorMessage as it is.
        if (_env.ConsumeLoginNotice?.Invoke() is { Length: > 0 } notice) ErrorMessage = notice;
    }

    public void ConsumePendingAutoLogin()
    {
        // Runs only when the environment says an auto-login is pending and a saved credential is
        // flagged AutoLogin.
        if (_env.ConsumePendingAutoLogin?.Invoke() != true) return;
        if (_env.SavedLoginStore.Credential is not { AutoLogin: true } saved) return;
        // A saved credential was accepted with the agreement the first time.
        AgreedToTerms = true;
        Account = saved.Account;
        Password = saved.Password;
        Tab = LoginTab.Password;
        // Not awaited; failures of the kinds RunBusy catches end in ShowError.
        _ = PasswordLoginAsync(null);
    }

    public void ReturnToPreviousAccount() => _env.CancelAddAccount?.Invoke();

    // ── agreement ──

    /// <summary>Runs the action at once when the terms are accepted, else asks first.</summary>
    private Task RequireAgreement(Func<Task> action)
    {
        if (AgreedToTerms) return action();
        // Only one pending action is kept; a second call before the answer replaces the first.
        _afterAgreement = action;
        IsAgreementPromptVisible = true;
        return Task.CompletedTask;
    }

    public void AgreeAndContinue()
    {
        AgreedToTerms = true;
        IsAgreementPromptVisible = false;
        // Taken and cleared before it runs so a repeated AgreeAndContinue cannot replay it; the
        // returned task is not awaited.
        var next = _afterAgreement;
        _afterAgreement = null;
        next?.Invoke();
    }

    public void DeclineAgreement()
    {
        // The waiting action is discarded, not run.
        _afterAgreement = null;
        IsAgreementPromptVisible = false;
    }

    // ── errors and captcha ──

    /// <summary>Shows the error; a code the captcha answers opens it and retries with its token.</summary>
    private void ShowError(Exception ex, Func<string, Task>? retryWithCaptcha = null)
    {
        // The captcha opens only when the error has a code CaptchaBridge accepts and the caller
        // supplied a retry.
        if (ex is ApiException { Code: { } code } && retryWithCaptcha is not null && CaptchaBridge.ShouldPresent(code))
        {
            _afterCaptcha = retryWithCaptcha;
            CaptchaUrl = CaptchaBridge.BuildCaptchaUrl(_env.ClientType);
            ShowCaptcha = true;
            return;
        }
        // Cancellations are silent; other errors show the API's localized message or a fixed
        // localized fallback.
        if (ex is ApiException { IsCancelled: true } or OperationCanceledException) return;
        ErrorMessage = ex is ApiException api ? api.LocalizedMessage : L.T("网络异常，请稍后重试");
    }

    public void CaptchaFinished(string? token)
    {
        // A null token means the captcha was abandoned, so the retry is dropped; otherwise it runs
        // without being awaited.
        ShowCaptcha = false;
        var retry = _afterCaptcha;
        _afterCaptcha = null;
        if (token is not null) retry?.Invoke(token);
    }

    private async Task RunBusy(Func<Task> action, Func<string, Task>? retryWithCaptcha = null)
    {
        // A call while another request runs is dropped, not queued.
        if (_busy) return;
        _busy = true;
        // Disables every submit flag before the await so the UI cannot start a second request.
        UpdateCanSubmit();
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or OperationCanceledException)
        {
            ShowError(ex, retryWithCaptcha);
        }
        finally
        {
            // Re-enables the flags whether the action succeeded, failed or threw something not
            // caught here.
            _busy = false;
            UpdateCanSubmit();
        }
    }

    /// <summary>
    /// async void, so it runs on its own and cannot be cancelled. set receives 60, 59, … 1 a second
    /// apart and then 0, which is why callers treat n == 0 as ready to send again.
    /// </summary>
    private async void RunCountdown(Action<int> set)
    {
        for (var left = CodeCooldownSeconds; left > 0; left--)
        {
            set(left);
            await Task.Delay(1000);
        }
        set(0);
    }

    // ── signed in ──

    private void CompleteLogin(Session session, string? account, string? password = null)
    {
        // Cancels any running QR loop so its later results are ignored.
        StopQrLogin();
        // History is recorded only for account-based sign-ins; QR, third-party and rebind pass
        // null.
        if (!string.IsNullOrWhiteSpace(account))
        {
            // History keeps the password only when RememberPassword is on, otherwise an empty
            // string.
            _env.LoginHistoryStore?.Record(new SavedLoginCredential(account, RememberPassword ? password ?? "" : "",
                AutoLogin, session.UserId));
            // The saved-login store changes only when a password was supplied, as in password and
            // plain two-step sign-ins; SMS and register leave it untouched.
            if (password is not null)
            {
                if (RememberPassword)
                    _env.SavedLoginStore.Save(new SavedLoginCredential(account.Trim(), password, AutoLogin, session.UserId));
                else
                    _env.SavedLoginStore.Clear();
            }
        }
        _env.SetAutoLoginEnabled?.Invoke(AutoLogin);
        _env.OnLoggedIn(session);
    }

    /// <summary>What a sign-in still asks for: two-step verification or binding a mobile.</summary>
    private void HandleOutcome(LoginOutcome outcome, string? account, string? password, Func<Task>? again)
    {
        // Outcome types not listed here do nothing.
        switch (outcome)
        {
            case LoginOutcome.Success s:
                CompleteLogin(s.Session, account, password);
                break;
            case LoginOutcome.NeedsTwoStep t:
                // QR supplies no account, so an empty string is kept and nothing reaches history
                // later.
                BeginTwoStep(t.UserId, account ?? "", t.Mobile);
                break;
            case LoginOutcome.NeedsBindMobile b:
                // again reruns the original sign-in after binding; it is null for QR, so nothing
                // reruns there.
                BeginBindMobile(b.Token, again, L.T("为了你的账号安全，请绑定手机号"));
                break;
        }
    }

    // ── password ──

    public Task PasswordLoginAsync(string? aliCaptcha) => RequireAgreement(() => RunBusy(async () =>
    {
        // The account is trimmed, but the password is sent exactly as typed.
        var account = (Account ?? "").Trim();
        var password = Password ?? "";
        // aliCaptcha is null on the first try; the captcha retry passed below is this same method,
        // which receives the token.
        var outcome = await _env.AuthService.PasswordLoginAsync(account, password, aliCaptcha);
        // After a mobile is bound, the login reruns without a captcha token.
        HandleOutcome(outcome, account, password, () => PasswordLoginAsync(null));
    }, PasswordLoginAsync));

    // ── SMS ──

    private string CountryCode => SmsCountry.Ios2;

    /// <summary>
    /// Public entry with no captcha token; the captcha retry calls the private overload with one.
    /// </summary>
    public Task SendSmsCodeAsync() => SendSmsCodeAsync(null);

    private Task SendSmsCodeAsync(string? aliCaptcha)
    {
        // Checked before RunBusy, so the message appears even while another request runs.
        if (string.IsNullOrWhiteSpace(Mobile))
        {
            ErrorMessage = L.T("请输入手机号码");
            return Task.CompletedTask;
        }
        return RunBusy(async () =>
        {
            // The country goes as SmsCountry's two-letter Ios2 code.
            await _env.AuthService.SendSmsLoginCodeAsync(Mobile.Trim(), CountryCode, aliCaptcha);
            // The cooldown starts only after the server accepts the send; a failure leaves
            // CanSendSmsCode true.
            RunCountdown(n => { SmsCountdown = n; CanSendSmsCode = n == 0; });
        }, SendSmsCodeAsync);
    }

    public Task SmsLoginAsync() => SmsLoginAsync(null);

    private Task SmsLoginAsync(string? aliCaptcha) => RequireAgreement(() => RunBusy(async () =>
    {
        // The mobile goes to history with no password, so the saved-login store is left alone.
        var mobile = (Mobile ?? "").Trim();
        var session = await _env.AuthService.SmsLoginAsync(mobile, (SmsCode ?? "").Trim(), CountryCode, aliCaptcha);
        CompleteLogin(session, mobile);
    }, SmsLoginAsync));

    // ── QR ──

    public void StartQrLogin()
    {
        // Cancels any earlier loop's token before creating a new one; off the Qr tab it only
        // stops.
        StopQrLogin();
        if (Tab != LoginTab.Qr) return;
        var cts = new CancellationTokenSource();
        _qrCts = cts;
        _ = RunQrLoginAsync(cts.Token);
    }

    public void StopQrLogin()
    {
        _qrCts?.Cancel();
        _qrCts = null;
    }

    private async Task RunQrLoginAsync(CancellationToken ct)
    {
        // Each run starts at Loading so the view hides the previous code.
        Phase = QrPhase.Loading;
        try
        {
            var token = await _env.QrLoginService.FetchTokenAsync(ct);
            // Checked after each await because a tab change or sign-in may have cancelled this
            // loop while the request ran.
            if (ct.IsCancellationRequested) return;
            QrMatrixBgra = RenderQrMatrix(token.Qrcode);
            Phase = QrPhase.Ready;
            while (!ct.IsCancellationRequested)
            {
                // Any status not listed keeps the phase and polls again after QrPollInterval.
                switch (await _env.QrLoginService.PollStatusAsync(token, ct))
                {
                    case QrStatus.Scanned:
                        Phase = QrPhase.Scanned;
                        break;
                    case QrStatus.Expired:
                    // Canceled is shown as Expired; the loop ends, and only StartQrLogin fetches a
                    // new code.
                    case QrStatus.Canceled:
                        Phase = QrPhase.Expired;
                        return;
                    case QrStatus.Confirmed:
                        var outcome = await _env.QrLoginService.FinishLoginAsync(token, ct);
                        if (ct.IsCancellationRequested) return;
                        // QR supplies no account, password or rerun.
                        HandleOutcome(outcome, null, null, null);
                        return;
                }
                // Cancellation during the delay throws OperationCanceledException, which is caught
                // below.
                await Task.Delay(QrPollInterval, ct);
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or OperationCanceledException)
        {
            // Failed only on a live loop; a cancelled loop leaves Phase as it was.
            if (!ct.IsCancellationRequested) Phase = QrPhase.Failed;
        }
    }

    /// <summary>The code's modules as BGRA pixels, one pixel a module, dark on white.</summary>
    private static byte[] RenderQrMatrix(string content)
    {
        using var generator = new QRCodeGenerator();
        // Error correction level M.
        var rows = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M).ModuleMatrix;
        // The matrix is square, so the row count is also the width.
        var side = rows.Count;
        var pixels = new byte[side * side * 4];
        for (var y = 0; y < side; y++)
        for (var x = 0; x < side; x++)
        {
            // Dark modules become 0 and light ones 255 in B, G and R, with alpha 255. With a
            // 25-module side the buffer is 25×25×4 = 2500 bytes, and module (x 2, y 1) starts at
            // (1×25+2)×4 = 108.
            var v = rows[y][x] ? (byte)0 : (byte)255;
            var i = (y * side + x) * 4;
            pixels[i] = pixels[i + 1] = pixels[i + 2] = v;
            pixels[i + 3] = 255;
        }
        return pixels;
    }

    // ── register ──

    public void PresentRegister()
    {
        // Hides the tab area and logo through OnLayoutChanged.
        ShowRegister = true;
    }

    public Task SendRegisterCodeAsync() => SendRegisterCodeAsync(null);

    private Task SendRegisterCodeAsync(string? aliCaptcha)
    {
        // Checked before RunBusy, like the SMS send.
        if (string.IsNullOrWhiteSpace(RegMobile))
        {
            ErrorMessage = L.T("请输入手机号码");
            return Task.CompletedTask;
        }
        return RunBusy(async () =>
        {
            await _env.AuthService.SendRegisterCodeAsync(RegMobile.Trim(), CountryCode, aliCaptcha);
            // Register has its own cooldown fields, separate from the SMS ones.
            RunCountdown(n => { CountdownSeconds = n; CanSendCode = n == 0; });
        }, SendRegisterCodeAsync);
    }

    /// <summary>
    /// No captcha retry is given, so captcha-coded errors show as plain messages.
    /// </summary>
    public Task RegisterAsync() => RequireAgreement(() => RunBusy(async () =>
    {
        var mobile = (RegMobile ?? "").Trim();
        var session = await _env.AuthService.RegisterAsync(mobile, (RegCode ?? "").Trim(), RegPassword ?? "", CountryCode);
        // The register page closes before CompleteLogin hands the session on.
        ShowRegister = false;
        CompleteLogin(session, mobile);
    }));

    // ── bind mobile ──

    private void BeginBindMobile(string? token, Func<Task>? again, string subtitle)
    {
        // token comes from the sign-in outcome and is null for third-party binds, which
        // SubmitBindMobileAsync completes another way.
        _bindToken = token;
        _afterBind = again;
        BindSubtitle = subtitle;
        // Cleared so a warning from an earlier attempt doesn't show.
        BindMobileRegistered = false;
        ShowBindMobile = true;
    }

    public Task SendBindCodeAsync() => SendBindCodeAsync(null);

    private Task SendBindCodeAsync(string? aliCaptcha)
    {
        if (string.IsNullOrWhiteSpace(BindMobile))
        {
            ErrorMessage = L.T("请输入手机号码");
            return Task.CompletedTask;
        }
        return RunBusy(async () =>
        {
            var mobile = BindMobile.Trim();
            // Only the plain bind path checks registration; the third-party path skips it.
            if (_thirdPartyCredential is null)
            {
                // Binding during sign-in wants a number no account has yet.
                BindMobileRegistered = await _env.AuthService.IsMobileRegisteredAsync(mobile, CountryCode);
                // A registered number stops here: no code is sent and no cooldown starts.
                if (BindMobileRegistered) return;
            }
            if (_thirdPartyCredential is not null)
                await _env.AuthService.SendThirdPartyBindCodeAsync(ThirdPartyProvider, mobile, CountryCode, aliCaptcha);
            else
                await _env.AuthService.SendBindMobileCodeAsync(mobile, CountryCode, aliCaptcha);
            // The bind cooldown starts only after a code was actually sent.
            RunCountdown(n => { BindCountdown = n; CanSendBindCode = n == 0; });
        }, SendBindCodeAsync);
    }

    public Task SubmitBindMobileAsync() => RunBusy(async () =>
    {
        var mobile = (BindMobile ?? "").Trim();
        var code = (BindCode ?? "").Trim();
        // With a third-party credential, the mobile and code are submitted through third-party
        // auth, and the result is handled like any third-party outcome.
        if (_thirdPartyCredential is { } credential)
        {
            var outcome = await _env.AuthService.AuthThirdPartyAsync(ThirdPartyProvider, credential, mobile, code, CountryCode);
            ShowBindMobile = false;
            HandleThirdPartyOutcome(outcome);
            return;
        }
        // The bind token from the sign-in outcome goes with the mobile and code.
        await _env.AuthService.BindMobileAsync(mobile, code, CountryCode, _bindToken);
        ShowBindMobile = false;
        // Bound: the sign-in that asked for it runs again.
        if (_afterBind is { } again) _ = again();
    });

    // ── two-step ──

    private void BeginTwoStep(long userId, string account, string? mobile)
    {
        // The user id is used to send the code and the account to submit it.
        _twoStepUserId = userId;
        _twoStepAccount = account;
        TwoStepMobile = mobile;
        // The code and error are reset so a previous attempt's input doesn't show.
        TwoStepCode = "";
        TwoStepError = null;
        CanRequestTwoStepCode = true;
        ShowTwoStep = true;
    }

    /// <summary>The code is sent only after the captcha.</summary>
    public void RequestTwoStepCode()
    {
        // The same CaptchaUrl property serves both captchas; a separate flag shows this one.
        CaptchaUrl = CaptchaBridge.BuildCaptchaUrl(_env.ClientType);
        ShowTwoStepCaptcha = true;
    }

    public async void TwoStepCaptchaFinished(string? token)
    {
        ShowTwoStepCaptcha = false;
        // A null token means the captcha was abandoned, so no code is sent.
        if (token is null) return;
        try
        {
            await _env.AuthService.SendTwoStepCodeAsync(_twoStepUserId, token);
            RunCountdown(n => { TwoStepCountdown = n; CanRequestTwoStepCode = n == 0; });
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // Errors here go to the two-step dialog, not to ErrorMessage.
            TwoStepError = ex is ApiException api ? api.LocalizedMessage : L.T("网络异常，请稍后重试");
        }
    }

    public async Task SubmitTwoStepAsync()
    {
        // Uses the same _busy guard as RunBusy but routes errors to TwoStepError, and the dialog
        // stays open on failure.
        if (_busy) return;
        _busy = true;
        UpdateCanSubmit();
        try
        {
            // Submits with the stored account, not the user id.
            var session = await _env.AuthService.SubmitTwoStepAsync(_twoStepAccount ?? "", (TwoStepCode ?? "").Trim());
            ShowTwoStep = false;
            // The typed password is passed only on the non-third-party path; with an empty
            // account, as after QR, nothing goes to history.
            CompleteLogin(session, _twoStepAccount, _thirdPartyCredential is null ? Password : null);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            TwoStepError = ex is ApiException api ? api.LocalizedMessage : L.T("网络异常，请稍后重试");
        }
        finally
        {
            _busy = false;
            UpdateCanSubmit();
        }
    }

    public void DismissTwoStep()
    {
        // Both the dialog and its captcha close, and the typed code and error are cleared.
        ShowTwoStep = false;
        ShowTwoStepCaptcha = false;
        TwoStepCode = "";
        TwoStepError = null;
    }

    // ── third party ──

    public void StartThirdPartyLogin(ThirdPartyProvider provider) => RequireAgreement(() =>
    {
        // Runs only once the terms are accepted; the view loads ThirdPartyUrl and reports back
        // through ThirdPartyAuthFinished.
        ThirdPartyProvider = provider;
        ThirdPartyUrl = ThirdPartyOAuth.DesktopAuthorizeUrl(provider);
        ShowThirdPartyAuth = true;
        return Task.CompletedTask;
    });

    public Task ThirdPartyAuthFinished(ThirdPartyCredential? credential)
    {
        ShowThirdPartyAuth = false;
        // A null credential means the user backed out, and nothing else changes.
        if (credential is null) return Task.CompletedTask;
        // Kept for the later bind and two-step steps.
        _thirdPartyCredential = credential;
        return RunBusy(async () =>
            HandleThirdPartyOutcome(await _env.AuthService.AuthThirdPartyAsync(ThirdPartyProvider, credential)));
    }

    private void HandleThirdPartyOutcome(ThirdPartyOutcome outcome)
    {
        switch (outcome)
        {
            case ThirdPartyOutcome.Success s:
                // No account is passed, so third-party sign-ins are not stored in history.
                CompleteLogin(s.Session, null);
                break;
            case ThirdPartyOutcome.NeedsBind:
                // No token and no rerun: SubmitBindMobileAsync finishes this bind through
                // AuthThirdPartyAsync.
                BeginBindMobile(null, null, L.F("首次使用{0}登录，请绑定手机号", ThirdPartyProvider.DisplayName()));
                break;
            case ThirdPartyOutcome.AlreadyBound:
                ShowRebindConfirm = true;
                break;
            case ThirdPartyOutcome.NeedsTwoStep t:
                // The account string doubles as the user id when it parses as a number, otherwise
                // 0.
                BeginTwoStep(long.TryParse(t.Account, out var uid) ? uid : 0, t.Account, t.Mobile);
                break;
        }
    }

    /// <summary>
    /// Passes the answer to the rebind prompt, and the session it yields signs in.
    /// </summary>
    public Task PerformRebindAsync(bool rebind) => RunBusy(async () =>
        CompleteLogin(await _env.AuthService.RebindThirdPartyAsync(rebind), null));

    // ── country picker ──

    public void OpenCountryPicker()
    {
        ShowCountryPicker = true;
        // A failed load leaves CountryData null, so the next open tries again.
        if (CountryData is null) _ = LoadCountriesAsync();
    }

    public async Task LoadCountriesAsync()
    {
        CountryLoadFailed = false;
        try
        {
            // Sends "en" for an English interface and "cn" for any other language.
            CountryData = await _env.AuthService.CountriesAsync(AppLanguage == "en" ? "en" : "cn");
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // Lets the view offer a retry through LoadCountriesAsync.
            CountryLoadFailed = true;
        }
    }

    public void ConfirmCountry(Country? country)
    {
        if (country is not null)
        {
            SmsCountry = country;
            // Moves the choice to the front without duplicates, matched by Ios2: recent [US, JP]
            // and picking JP gives [JP, US]. A null choice only closes the picker.
            _recentCountries.RemoveAll(c => c.Ios2 == country.Ios2);
            _recentCountries.Insert(0, country);
        }
        ShowCountryPicker = false;
    }

    // ── environment switch ──

    public void RegisterLogoTap()
    {
        // Taps are ignored when there is no developer environment.
        if (_env.DeveloperEnvironment is not { } dev) return;
        var now = DateTime.UtcNow;
        // A tap within a second of the previous one extends the streak, otherwise it restarts at
        // 1. Five taps 0.5 s apart reach 5 and open the panel, while a 1.2 s pause resets the
        // count to 1.
        _logoTaps = now - _lastLogoTap < TimeSpan.FromSeconds(1) ? _logoTaps + 1 : 1;
        _lastLogoTap = now;
        if (_logoTaps < EnvSwitchTaps) return;
        // Reset so the next tap starts a new streak.
        _logoTaps = 0;
        // Assigning the toggles fires their callbacks only when a value differs, so the texts are
        // also set explicitly below.
        IsGrayEnvEnabled = dev.IsGrayEnvironment;
        IsEc115Enabled = dev.IsEc115Enabled;
        IsIntranetEnabled = dev.IsIntranetEnvironment;
        IsTransferLogEnabled = dev.IsTransferFailureLogEnabled;
        GrayEnvStateText = EnvStateText(IsGrayEnvEnabled);
        Ec115StateText = EnvStateText(IsEc115Enabled);
        IntranetStateText = EnvStateText(IsIntranetEnabled);
        TransferLogStateText = EnvStateText(IsTransferLogEnabled);
        IsEnvSwitchVisible = true;
    }

    public void DismissEnvSwitch() => IsEnvSwitchVisible = false;

    /// <summary>
    /// Does nothing when there is no developer environment.
    /// </summary>
    public void RevealTransferFailureLogs() => _env.DeveloperEnvironment?.RevealTransferFailureLogs();
}
