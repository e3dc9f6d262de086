using System.Text.Json.Nodes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Talrovik.Desktop.Features.Login;

public partial class LoginViewModel : ObservableObject
{
    [ObservableProperty]
    private bool agreedToTerms;

    [ObservableProperty]
    private bool showReturnToPreviousAccount;

    [ObservableProperty]
    private bool showAgreementPrompt;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private bool isHistoryRemovalConfirmVisible;

    [RelayCommand]
    private void CancelRemoveLoginHistory()
    {
        IsHistoryRemovalConfirmVisible = false;
    }

    [RelayCommand]
    private void ConfirmRemoveLoginHistory()
    {
        // Confirming and cancelling both only hide the prompt; neither touches LoginHistory.
        IsHistoryRemovalConfirmVisible = false;
    }

    [ObservableProperty]
    private bool showRebindConfirm;

    [ObservableProperty]
    private bool showEnvSwitch;

    [ObservableProperty]
    private string? envGrayStateText;

    [ObservableProperty]
    private bool envGrayEnabled;

    [ObservableProperty]
    private string? envEc115StateText;

    [ObservableProperty]
    private bool envEc115Enabled;

    [ObservableProperty]
    private string? envIntranetStateText;

    [ObservableProperty]
    private bool envIntranetEnabled;

    [ObservableProperty]
    private string? envTransferFailureLogStateText;

    [ObservableProperty]
    private bool envTransferFailureLogEnabled;

    [ObservableProperty]
    private string? account;

    [ObservableProperty]
    private bool hasLoginHistory;

    [RelayCommand]
    private void ToggleLoginHistory()
    {
        // Flips visibility on each call; selecting an entry always closes the list regardless of
        // its prior state.
        ShowLoginHistory = !ShowLoginHistory;
    }

    [ObservableProperty]
    private bool showLoginHistory;

    /// <summary>
    /// Starts as an empty list, so bindings never see null.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<Zalbelor.Net.Auth.SavedLoginCredential> loginHistory = [];

    [RelayCommand]
    private void SelectLoginHistory(Zalbelor.Net.Auth.SavedLoginCredential? item)
    {
        // A null item clears the account field to an empty string rather than null, and the
        // history list always closes afterwards.
        Account = item is null ? "" : item.Account;
        ShowLoginHistory = false;
    }

    [RelayCommand]
    private void RequestRemoveLoginHistory(Zalbelor.Net.Auth.SavedLoginCredential? item)
    {
        // A null item hides the removal prompt instead of opening it, and no item is kept, so
        // confirming removes nothing here.
        IsHistoryRemovalConfirmVisible = item is not null;
    }

    [ObservableProperty]
    private string? password;

    [ObservableProperty]
    private bool rememberPassword;

    [ObservableProperty]
    private bool autoLogin;

    [ObservableProperty]
    private bool canSubmitPasswordLogin;

    [ObservableProperty]
    private byte[]? qrImagePng;

    [ObservableProperty]
    private QrPhase phase;

    [ObservableProperty]
    private bool showRegister;

    [ObservableProperty]
    private string? regMobile;

    [ObservableProperty]
    private string? regCode;

    /// <summary>
    /// Sending a registration or text-message code starts enabled, while the two-step send flag
    /// starts false.
    /// </summary>
    [ObservableProperty]
    private bool canSendRegisterCode = true;

    [ObservableProperty]
    private int regCountdown;

    [ObservableProperty]
    private string? regPassword;

    [ObservableProperty]
    private bool canSubmitRegister;

    [ObservableProperty]
    private string? smsMobile;

    [ObservableProperty]
    private string? smsCode;

    [ObservableProperty]
    private bool canSendSmsCode = true;

    [ObservableProperty]
    private int smsCountdown;

    [ObservableProperty]
    private bool canSubmitSmsLogin;

    [ObservableProperty]
    private bool showTwoStep;

    [ObservableProperty]
    private string? twoStepMobile;

    [ObservableProperty]
    private string? twoStepCode;

    [ObservableProperty]
    private bool canSendTwoStepCode;

    [ObservableProperty]
    private int twoStepCountdown;

    [ObservableProperty]
    private bool canSubmitTwoStep;

    [ObservableProperty]
    private string? twoStepError;
}
