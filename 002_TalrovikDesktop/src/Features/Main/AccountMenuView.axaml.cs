/*
 * Shows the signed-in account's name, ID, avatar, VIP badge and storage usage, and redraws all of
 * it whenever the attached view model raises any property change. The panel width follows the app
 * font scale, which is watched only while the view is in the visual tree.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Main;

/// 115 风格的账号菜单面板：上账号行 + 空间进度条 + 操作项列表。
public partial class AccountMenuView : UserControl
{
    /// <summary>
    /// The view model currently subscribed to, kept so its handler can be removed when DataContext
    /// changes.
    /// </summary>
    private AccountMenuViewModel? _vm;

    public AccountMenuView()
    {
        InitializeComponent();

        Talrovik.Desktop.Localization.LocBindings.Bind(NameText, TextBlock.TextProperty, () => NameTextValue());
        Talrovik.Desktop.Localization.LocBindings.Bind(IdText, TextBlock.TextProperty, () => IdTextValue());

        DataContextChanged += (_, _) => OnDataContextChanged();
        ApplyPanelWidth();
        AttachedToVisualTree += (_, _) =>
        {
            Talrovik.Desktop.UI.AppFontScale.LevelChanged += OnFontScaleLevelChanged;
            ApplyPanelWidth();
        };
        DetachedFromVisualTree += (_, _) => Talrovik.Desktop.UI.AppFontScale.LevelChanged -= OnFontScaleLevelChanged;
    }

    private void OnFontScaleLevelChanged(object? sender, EventArgs e) => ApplyPanelWidth();

    private void ApplyPanelWidth()
    {
        // The width never drops below 260: a scale that returns 234 still gives 260, while a
        // larger scale widens the panel.
        Width = System.Math.Max(260.0, Talrovik.Desktop.UI.AppFontScale.Scaled(260.0));
    }

    private void OnDataContextChanged()
    {
        // Unsubscribe from the previous model first, so a replaced view model no longer triggers
        // Render.
        if (_vm is not null) _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm = DataContext as AccountMenuViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnViewModelPropertyChanged;
        Render();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Render();

    private string NameTextValue() => _vm?.User?.Name ?? L.T("加载中…");
    private string IdTextValue()
    {
        UserInfo? u = _vm?.User;
        // With no user loaded, the ID line stays empty while the name shows the loading text.
        if (u is null) return string.Empty;
        return L.T("115账号") + "_" + u.UserId.ToString(CultureInfo.InvariantCulture);
    }

    private void Render()
    {
        UserInfo? u = _vm?.User;
        NameText.Text = NameTextValue();
        IdText.Text = IdTextValue();
        Avatar.AvatarUrl = u?.AvatarUrl;
        VipBadge.VipName = u?.VipDisplayName;

        SpaceInfo? s = _vm?.Space;
        SpaceHost.IsVisible = s is not null;
        if (s is not null)
        {
            // A zero total gives 0 instead of dividing by zero; 5 GB used of 20 GB gives 0.25.
            UsageBar.Ratio = s.TotalBytes > 0 ? (double)s.UsedBytes / s.TotalBytes : 0.0;
            CapacityText.Text = s.UsedFormatted + " / " + s.TotalFormatted;
        }
    }
}
