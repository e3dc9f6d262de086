/*
 * Exposes expand, VIP purchase, settings and logout as generated relay commands for the account
 * menu view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Talrovik.Desktop.Features.Main;

public partial class AccountMenuViewModel : ObservableObject
{
    [RelayCommand]
    private void Expand() { }

    [RelayCommand]
    private void BuyVip() { }

    [RelayCommand]
    private void OpenSettings() { }

    [RelayCommand]
    private void Logout() { }
}
