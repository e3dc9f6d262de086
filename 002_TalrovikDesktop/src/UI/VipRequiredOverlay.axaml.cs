/*
 * Shows a membership guide overlay for either a config passed straight to Show or the guide that
 * AppServices currently holds after Attach; the Show config wins while it is set. Render reads
 * that current config and hides the control when there is none. Otherwise it fills in the scrim,
 * icon and texts, and lays out one or two buttons. Clicks and scrim presses go to the callbacks
 * given to Show when present; otherwise AppServices opens the purchase page with the action's
 * anchor and dismisses the guide. Hide clears the Show state, so the overlay falls back to the
 * service guide.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.UI;

/// <summary>
/// 会员引导遮罩层。
/// 异常型由 <see cref="Show"/> 携带运行时文案进入。
/// </summary>

public partial class VipRequiredOverlay : UserControl
{
    /// <summary>
    /// Set by Attach; its MembershipGuide is the fallback config and the target for purchase and
    /// dismissal when Show supplied no callbacks.
    /// </summary>
    private AppServices? _services;
    /// <summary>
    /// Non-null only between Show and Hide, and takes precedence over the service guide everywhere
    /// the config is read.
    /// </summary>
    private MembershipGuideConfig? _standaloneConfig;
    private Action<MembershipGuideAction>? _onAction;
    private Action? _onClose;

    public VipRequiredOverlay()
    {
        InitializeComponent();
        // 异常型每次 Show 都换文案，绑定走 CurrentConfig（服务态 / 独立态的并集）。
        LocBindings.LocText(TitleText, () => Localized(CurrentConfig?.Title));
        LocBindings.LocText(DescText, () => Localized(CurrentConfig?.Desc));
        LocBindings.LocContent(PrimaryButton, () => Localized(CurrentConfig?.Primary.Title));
        LocBindings.LocContent(SecondaryButton, () => Localized(CurrentConfig?.Secondary?.Title));
    }

    /// <summary>
    /// Null or empty keys give an empty string without a lookup, so a missing config or absent
    /// Secondary leaves the text blank.
    /// </summary>
    private static string Localized(string? key) => string.IsNullOrEmpty(key) ? string.Empty : L.T(key);

    /// <summary>当前生效的配置：异常型独立态优先，否则取服务态。</summary>
    private MembershipGuideConfig? CurrentConfig => _standaloneConfig ?? _services?.MembershipGuide;

    /// <summary>
    /// 异常型入口：直接展示一份自定义配置，不依赖 <see cref="AppServices.MembershipGuide"/>。
    /// </summary>
    public void Show(
        MembershipGuideConfig config,
        Action<MembershipGuideAction>? onAction,
        Action? onClose)
    {
        // A null config throws before any field changes, so a previously shown config stays
        // intact.
        ArgumentNullException.ThrowIfNull(config);
        _standaloneConfig = config;
        _onAction = onAction;
        _onClose = onClose;
        Render();
    }

    /// <summary>清除独立态并把控件收起来（控件被留在树上反复使用时）。</summary>
    public void Hide()
    {
        // After clearing, Render falls back to the service guide, so the overlay stays visible if
        // AppServices still holds one.
        _standaloneConfig = null;
        _onAction = null;
        _onClose = null;
        Render();
    }


    internal static string IconAssetFor(MembershipGuideConfig config)
        => config.Icon.AssetName();

    public void Attach(AppServices services)
    {
        // Unsubscribing from the previous instance first means re-attaching, even to the same
        // instance, leaves exactly one handler.
        if (_services != null)
        {
            _services.PropertyChanged -= OnServicesPropertyChanged;
        }

        _services = services;
        _services.PropertyChanged += OnServicesPropertyChanged;
        Render();
    }

    private void OnServicesPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // 服务态仅在引导条目变化时刷新；独立态不读服务态，刷新它不产生副作用。
        if (e.PropertyName is null or nameof(AppServices.MembershipGuide))
        {
            Render();
        }
    }

    private void Render()
    {
        var config = CurrentConfig;
        IsVisible = config != null;
        if (config == null)
        {
            return;
        }

        Scrim.IsVisible = config.ShowScrim;

        var iconAsset = IconAssetFor(config);
        HeroIcon.Tag = iconAsset;
        HeroIcon.AssetPath = $"Vip/{iconAsset}";

        TitleText.Text = L.T(config.Title);
        DescText.Text = L.T(config.Desc);
        PrimaryButton.Content = L.T(config.Primary.Title);

        // 异常型：无副按钮 → 主按钮独占一行；主+副 → 两按钮均分。
        var secondary = config.Secondary;
        if (secondary != null)
        {
            SecondaryButton.Content = L.T(secondary.Title);
            SecondaryButton.IsVisible = true;
            // With a secondary, the primary takes column 2 alone; without one, it starts at column
            // 0 and spans three columns.
            Grid.SetColumn(PrimaryButton, 2);
            Grid.SetColumnSpan(PrimaryButton, 1);
        }
        else
        {
            SecondaryButton.IsVisible = false;
            Grid.SetColumn(PrimaryButton, 0);
            Grid.SetColumnSpan(PrimaryButton, 3);
        }
    }

    private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    private void OnScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        // 与关闭按钮同一收尾。
        Close();
    }

    private void Close()
    {
        if (_onClose != null)
        {
            // Show state is not cleared here, so the overlay stays visible until Hide is called or
            // the config changes.
            _onClose();
            return;
        }

        _services?.DismissMembershipGuide();
    }

    private void OnPrimaryClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Same precedence as CurrentConfig; a missing config or Secondary reaches Dispatch as null
        // and the click is ignored.
        Dispatch((_standaloneConfig ?? _services?.MembershipGuide)?.Primary);
    }

    private void OnSecondaryClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Dispatch((_standaloneConfig ?? _services?.MembershipGuide)?.Secondary);
    }

    private void Dispatch(MembershipGuideAction? action)
    {
        if (action == null)
        {
            return;
        }

        if (_onAction != null)
        {
            // The Show callback handles the action alone; the service purchase and dismissal below
            // are skipped.
            _onAction(action);
            return;
        }

        if (_services == null)
        {
            return;
        }

        // The purchase opener is optional, but the guide is dismissed even when none is
        // registered.
        _services.OnOpenVipPurchase?.Invoke(action.Anchor);
        _services.DismissMembershipGuide();
    }
}
