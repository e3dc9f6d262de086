/*
 * Presents the account menu's data and actions by reading the current user, space and VIP icon
 * name live from AppServices rather than caching them. It forwards AppServices change
 * notifications as its own so bindings refresh. Its commands either send an OpenVipPurchaseMessage
 * through the messenger, call an optional settings callback, or log out through AppServices.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Talrovik.Desktop.UI;
using Talrovik.Desktop.Localization;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Main;

/// <summary>用户浮层菜单（ClientDesign `account-menu`）：会员折叠头 + 垂直动作列表。</summary>
public sealed partial class AccountMenuViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly IMessenger _messenger;
    private readonly Action? _onOpenSettings;

    public AccountMenuViewModel(AppServices services, IMessenger messenger, Action? onOpenSettings = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(messenger);
        _services = services;
        _messenger = messenger;
        _onOpenSettings = onOpenSettings;
        // This subscription is what keeps User, Space and VipIcon current, since they are computed
        // on each read.
        _services.PropertyChanged += OnServicesPropertyChanged;
    }

    public UserInfo? User => _services.CurrentUser;

    public SpaceInfo? Space => _services.Space;

    public string VipIcon => VipBadgeIcon.IconName(_services.CurrentUser?.VipDisplayName);

    private void OnServicesPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means every property changed, so both branches run; VipIcon derives
        // from CurrentUser and is raised with User.
        if (e.PropertyName is null or nameof(AppServices.CurrentUser))
        {
            OnPropertyChanged(nameof(User));
            OnPropertyChanged(nameof(VipIcon));
        }
        if (e.PropertyName is null or nameof(AppServices.Space))
            OnPropertyChanged(nameof(Space));
    }

    /// <summary>
    /// Expand and BuyVip send the same message type and differ only in the argument: "space" versus
    /// null.
    /// </summary>
    [RelayCommand]
    private void Expand() => _messenger.Send(new OpenVipPurchaseMessage("space"));

    [RelayCommand]
    private void BuyVip() => _messenger.Send(new OpenVipPurchaseMessage(null));

    /// <summary>
    /// Does nothing when no callback was supplied.
    /// </summary>
    [RelayCommand]
    private void OpenSettings() => _onOpenSettings?.Invoke();

    [RelayCommand]
    private void Logout() => _services.Logout();
}
