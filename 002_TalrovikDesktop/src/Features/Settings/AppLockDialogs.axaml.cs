/*
 * A window that runs the app-lock password dialogs as four panels: set a password, disable the
 * lock with the current password, verify identity through an external verifier when the password
 * is forgotten, and reset the password. The constructor picks the first panel from the mode. The
 * forgot flow goes from the verify panel either to clearing the lock or to the reset panel,
 * depending on Purpose. Password state lives in AppLockManager; the dialog only checks input and
 * calls it. Every finished path goes through Finish, which reports to the onDone callback and
 * closes the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Settings;

public partial class AppLockDialogs : Window
{
    private readonly AppLockManager _manager;
    private readonly Action<bool>? _onDone;
    private readonly IAppLockIdentityVerifier? _verifier;

    /// <summary>
    /// Only builds the controls. The main constructor chains here so the named controls exist
    /// before it touches them. When this constructor is used alone, _manager stays null, which is
    /// why later calls use ?.
    /// </summary>
    public AppLockDialogs()
    {
        InitializeComponent();
    }

    public AppLockDialogs(AppLockManager manager, AppLockDialogMode mode, Action<bool>? onDone = null, IAppLockIdentityVerifier? verifier = null)
        : this()
    {
        ArgumentNullException.ThrowIfNull(manager);
        _manager = manager;
        _onDone = onDone;
        _verifier = verifier;

        // A mode outside these three cases leaves the title and panels as InitializeComponent set
        // them.
        switch (mode)
        {
            case AppLockDialogMode.SetPassword:
                Title = L10n.Instance["Settings_Lock_SetPassword"];
                SetPasswordPanel.IsVisible = true;
                break;
            case AppLockDialogMode.Disable:
                Title = L10n.Instance["Settings_Lock_Disable"];
                DisablePanel.IsVisible = true;
                break;
            case AppLockDialogMode.ForgotPassword:
                Title = L10n.Instance["Settings_Lock_VerifyTitle"];
                VerifyPanel.IsVisible = true;
                ApplyVerifierState();
                break;
        }
    }

    public AppLockForgotPurpose Purpose { get; set; }

    // ===== 设置密码 =====
    private void OnConfirmPasswordKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) SavePassword();
    }

    private void OnSavePasswordClick(object? sender, RoutedEventArgs e) => SavePassword();

    private void SavePassword()
    {
        var newPwd = NewPasswordBox.Text ?? "";
        var confirm = ConfirmPasswordBox.Text ?? "";

        // The length check runs before the comparison, so a short pair shows TooShort rather than
        // Mismatch. For example, "abc" is rejected, and "abcd" passes if the confirmation matches.
        if (newPwd.Length < 4)
        {
            ShowSetPasswordError(L10n.Instance["Settings_Lock_TooShort"]);
            return;
        }

        if (newPwd != confirm)
        {
            ShowSetPasswordError(L10n.Instance["Settings_Lock_Mismatch"]);
            return;
        }

        // With a null manager nothing is saved, yet the dialog still reports true.
        _manager?.SetPassword(newPwd);
        Finish(true);
    }

    private void ShowSetPasswordError(string message)
    {
        SetPasswordError.Text = message;
        SetPasswordError.IsVisible = true;
    }

    // ===== 关闭密码 =====
    private void OnDisablePasswordKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) ConfirmDisable();
    }

    private void OnConfirmDisableClick(object? sender, RoutedEventArgs e) => ConfirmDisable();

    private void ConfirmDisable()
    {
        var pwd = DisablePasswordBox.Text ?? "";
        var m = _manager;
        // A missing manager and a wrong password both lead to the same error. Clearing the box
        // lets the user retype.
        if (m is not null && m.VerifyPassword(pwd))
        {
            m.ClearPassword();
            Finish(true);
            return;
        }

        DisableError.IsVisible = true;
        DisablePasswordBox.Text = "";
    }

    private void OnDisableForgotClick(object? sender, RoutedEventArgs e)
    {
        DisablePanel.IsVisible = false;
        // Setting Disable makes a successful verification clear the lock instead of opening the
        // reset panel.
        Purpose = AppLockForgotPurpose.Disable;
        Title = L10n.Instance["Settings_Lock_VerifyTitle"];
        VerifyPanel.IsVisible = true;
        ApplyVerifierState();
    }

    // ===== 本机身份校验 =====
    private void ApplyVerifierState()
    {
        VerifyDesc.Text = Purpose == AppLockForgotPurpose.Disable
            ? L10n.Instance["Settings_Lock_VerifyDescDisable"]
            : L10n.Instance["Settings_Lock_VerifyDesc"];

        var account = _verifier?.DisplayAccount ?? "";
        var nickname = _verifier?.DisplayNickname;
        // A nickname "Ann" with account "a1" shows "Ann（a1）" in full-width brackets. Without a
        // nickname only the account shows, and without a verifier the text is empty.
        VerifyAccountText.Text = string.IsNullOrEmpty(nickname) ? account : $"{nickname}（{account}）";

        // A null verifier counts as unable to verify, so the inputs are disabled and the login
        // hint shows.
        var canVerify = _verifier?.CanVerify ?? false;
        VerifyPasswordBox.IsEnabled = canVerify;
        VerifyNextButton.IsEnabled = canVerify;
        if (!canVerify)
            ShowVerifyError(L10n.Instance["Settings_Lock_VerifyNeedsLogin"]);
    }

    private void OnVerifyPasswordKeyDown(object? sender, KeyEventArgs e)
    {
        // The task is discarded, but verifier exceptions are caught inside VerifyAsync.
        if (e.Key == Key.Enter) _ = VerifyAsync();
    }

    private void OnVerifyClick(object? sender, RoutedEventArgs e) => _ = VerifyAsync();

    private async Task VerifyAsync()
    {
        var verifier = _verifier;
        // CanVerify is read again here rather than relying on the state ApplyVerifierState set
        // earlier.
        if (verifier is null || !verifier.CanVerify)
        {
            ShowVerifyError(L10n.Instance["Settings_Lock_VerifyNeedsLogin"]);
            return;
        }

        var password = VerifyPasswordBox.Text ?? "";
        if (password.Length == 0)
        {
            ShowVerifyError(L10n.Instance["Settings_Lock_VerifyFailed"]);
            return;
        }

        // The label is saved so the finally block can restore it after the temporary "verifying"
        // text.
        var originalContent = VerifyNextButton.Content;
        VerifyPasswordBox.IsEnabled = false;
        VerifyNextButton.IsEnabled = false;
        VerifyNextButton.Content = L10n.Instance["Settings_Lock_Verifying"];
        VerifyError.IsVisible = false;

        try
        {
            // Any exception counts as a failed verification, and returning normally counts as
            // success. ConfigureAwait(true) resumes on the UI context so the control updates below
            // run there.
            await verifier.VerifyAsync(password).ConfigureAwait(true);
        }
        catch (Exception)
        {
            ShowVerifyError(L10n.Instance["Settings_Lock_VerifyFailed"]);
            VerifyPasswordBox.Text = "";
            return;
        }
        finally
        {
            // This runs on both paths, including after the catch returns, so the inputs are
            // re-enabled even when verification failed.
            VerifyPasswordBox.IsEnabled = true;
            VerifyNextButton.IsEnabled = true;
            VerifyNextButton.Content = originalContent;
        }

        // Any Purpose other than Disable goes on to the reset panel.
        if (Purpose == AppLockForgotPurpose.Disable)
        {
            _manager?.ClearPassword();
            Finish(true);
            return;
        }

        // Reset：进入重置新密码
        VerifyPanel.IsVisible = false;
        ResetPanel.IsVisible = true;
        Title = L10n.Instance["Settings_Lock_ResetTitle"];
    }

    /// <summary>
    /// Lets tests drive the verification flow without raising UI events.
    /// </summary>
    internal Task VerifyForTestingAsync() => VerifyAsync();

    private void ShowVerifyError(string message)
    {
        VerifyError.Text = message;
        VerifyError.IsVisible = true;
    }

    // ===== 重置新密码 =====
    private void OnResetConfirmKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) SaveResetPassword();
    }

    private void OnResetSaveClick(object? sender, RoutedEventArgs e) => SaveResetPassword();

    private void SaveResetPassword()
    {
        var newPwd = ResetPasswordBox.Text ?? "";
        var confirm = ResetConfirmBox.Text ?? "";

        // Same rules as SavePassword: at least four characters, and the confirmation must match.
        if (newPwd.Length < 4)
        {
            ShowResetError(L10n.Instance["Settings_Lock_TooShort"]);
            return;
        }

        if (newPwd != confirm)
        {
            ShowResetError(L10n.Instance["Settings_Lock_Mismatch"]);
            return;
        }

        // 身份已核验通过：直接覆盖新密码并解锁，无需再输一次旧密码
        _manager?.SetPassword(newPwd);
        // The new password is stored first, and the unlock follows from the verified identity.
        _manager?.UnlockAfterIdentityVerified();
        Finish(true);
    }

    private void ShowResetError(string message)
    {
        ResetError.Text = message;
        ResetError.IsVisible = true;
    }

    // ===== 通用 =====
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Finish(false);

    private void Finish(bool changed)
    {
        // The callback runs before Close, so the caller learns the result; Cancel passes false.
        _onDone?.Invoke(changed);
        Close();
    }
}
