/*
 * Toolbar control that shows the signed-in user's avatar, VIP badge and name tooltip, and toggles
 * a popup hosting the account menu. Attach must be called to bind it to AppServices; after that it
 * re-renders whenever CurrentUser changes. Attach also builds a fresh AccountMenuViewModel for the
 * popup, with a settings callback that first closes the popup. Until Attach runs, _services is
 * null and the tooltip falls back to the localized "账户" label.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Messaging;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Files;
using System;

namespace Talrovik.Desktop.Features.Main;

/// <summary>Expanded-state toolbar account trigger and popup host.</summary>
public partial class AccountToolbarView : UserControl
{
    private AppServices? _services;

    public AccountToolbarView()
    {
        InitializeComponent();
        // Anchors the popup to the toggle so it opens beside the button.
        MenuPopup.PlacementTarget = ToggleButton;
        LocBindings.LocTip(ToggleButton, TipValue);
    }

    public void Attach(AppServices services, IMessenger messenger, Action? onOpenSettings = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(messenger);
        // Detaching from a previous services instance lets Attach run again without receiving and
        // rendering that instance's events.
        if (_services is not null)
            _services.PropertyChanged -= OnServicesPropertyChanged;
        _services = services;
        _services.PropertyChanged += OnServicesPropertyChanged;
        // Closing the popup before invoking the caller's action keeps the menu from staying open
        // over the settings.
        MenuView.DataContext = new AccountMenuViewModel(services, messenger, () => { MenuPopup.IsOpen = false; onOpenSettings?.Invoke(); });
        // Renders immediately so the toolbar shows the current user without waiting for a change
        // event.
        Render();
    }

    private void OnServicesPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or nameof(AppServices.CurrentUser))
            Render();
        // Signing out hides the main window; the menu popup is a window of its own and closes with it.
        if (e.PropertyName is nameof(AppServices.IsLoggedIn) && _services?.IsLoggedIn == false)
            MenuPopup.IsOpen = false;
    }

    private void Render()
    {
        var user = _services?.CurrentUser;
        ToolTip.SetTip(ToggleButton, TipValue());
        Avatar.AvatarUrl = user?.AvatarUrl;
        VipBadge.VipName = user?.VipDisplayName;
    }

    private string TipValue()
    {
        var name = _services?.CurrentUser?.Name;
        // A missing or empty name falls back to the label, e.g. Name "" shows the localized "账户"
        // text.
        return string.IsNullOrEmpty(name) ? L.T("账户") : name;
    }

    private void OnToggleClick(object? sender, RoutedEventArgs e) => MenuPopup.IsOpen = !MenuPopup.IsOpen;
}
