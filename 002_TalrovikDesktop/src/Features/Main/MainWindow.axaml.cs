/*
 * Shows either the login host or the main host depending on the view model's CurrentRoot, shows a
 * placeholder title for the selected sidebar route, and collapses or restores the sidebar column.
 * The parameterless constructor builds the visuals, applies the custom title bar outside macOS and
 * wires the sidebar drag area to the title-bar gestures. The service constructor chains to it,
 * then attaches the view model, overlays, lock screen and transfer fly layer, and starts a
 * ten-minute refresh timer. Toasts go into a ToastCenter and are expired by a 250 ms timer that
 * stops once nothing is shown.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Talrovik.Desktop.Features.Login;
using Talrovik.Desktop.Features.Settings;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Main;

/// <summary>
/// 主窗口代码后置：根视图切换、详情导航占位、Sidebar 显隐。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// One shared instance, so the same template the constructor installs is the one cleared when
    /// the root returns to Login.
    /// </summary>
    private readonly MainDetailViewTemplate _detailViewTemplate = new();
    private readonly ToastCenter _toastCenter = new();
    /// <summary>
    /// Stays null until the first ShowToast call creates it.
    /// </summary>
    private DispatcherTimer? _toastTimer;

    public MainWindow()
    {
        InitializeComponent();
        // Detail 路由分发：ContentTemplate 走 MainDetailViewTemplate，让各 VM 配到对应 View。
        DetailContent.ContentTemplate = _detailViewTemplate;
        // 紧跟 InitializeComponent() 应用扩展标题栏。
        ApplyExtendedTitleBar();
        WindowControls.Attach(this);
        // The sidebar's own collapse request goes through the same ToggleSidebar as the button and
        // the shortcut, so the remembered width is kept in one place.
        Sidebar.CollapseRequested += (_, _) => ToggleSidebar();
        // The title is a delegate that reads _placeholderRoute when evaluated, so it follows
        // whichever route RenderRoutePlaceholder last stored.
        LocBindings.Bind(RoutePlaceholder, EmptyStateView.TitleProperty,
            () => SidebarRouteInfo.Title(_placeholderRoute));
        LocBindings.Bind(RoutePlaceholder, EmptyStateView.DescProperty,
            () => MainMetrics.ComingSoonDesc);
        ToastHostControl.Attach(_toastCenter);

        // Sidebar 的拖动区同样作窗口拖动区（见 SidebarView.WindowDragArea），
        // 与 TitleBar 共用同一组手势处理。
        var drag = Sidebar.WindowDragArea;
        // Without a drag area, only the title bar starts window drags.
        if (drag is not null)
        {
            drag.PointerPressed += OnTitleBarPressed;
            drag.DoubleTapped += OnTitleBarDoubleTapped;
        }
    }

    /// <summary>
    /// 扩展标题栏：macOS 保留原生系统标题栏；其余平台应用自定义标题栏，
    /// 并让 RootLayer.Margin 跟随窗口的 OffScreenMargin（最大化/还原时同步更新）。
    /// </summary>
    private void ApplyExtendedTitleBar()
    {
        if (OperatingSystem.IsMacOS())
        {
            // Returning here also skips the PropertyChanged subscription, so the root margin is
            // never synced on macOS.
            return;
        }

        ExtendedTitleBar.Apply(this);

        ApplyOffScreenMargin();
        PropertyChanged += OnWindowPropertyChanged;
    }

    private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == OffScreenMarginProperty || e.Property == WindowStateProperty)
        {
            ApplyOffScreenMargin();
        }
    }

    private void ApplyOffScreenMargin() => RootLayer.Margin = OffScreenMargin;

    private void OnTitleBarPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses that are already handled or that land on an interactive control in the bar are
        // ignored, so buttons there still receive their clicks.
        if (e.Handled || TitleBarGestures.HitsInteractiveControl(e.Source, sender as Visual))
        {
            return;
        }

        // Only the left button starts a drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        BeginMoveDrag(e);
    }

    private void OnTitleBarDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (e.Handled
            || TitleBarGestures.HitsInteractiveControl(e.Source, sender as Visual))
        {
            return;
        }

        // Maximized goes to Normal; any other state, including Minimized, goes to Maximized.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    /// <summary>
    /// Chaining to this() builds the visual tree before any of the attachments below reference
    /// named controls.
    /// </summary>
    public MainWindow(MainViewModel viewModel, AppServices services, AppLockManager appLock)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(appLock);

        DataContext = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Initial render, because the handler only reacts to later changes.
        RenderRoutePlaceholder(viewModel.SelectedRoute);
        MainWindowGeometry.Attach(this, services.Settings);
        Sidebar.Attach(services);
        Sidebar.Attach(viewModel);
        TransferFlyLayer.Attach(services.TransferFly); // 传输飞行特效层订阅协调器事件
        Sidebar.Attach(services.TransferFly, TransferFlyLayer);
        _flyAnchors = services.TransferFlyAnchors;
        _flyAnchors.Reference = TransferFlyLayer;
        // Tunnel routing delivers each pointer move to the window before any descendant can mark
        // it handled.
        AddHandler(
            PointerMovedEvent,
            OnPointerMovedForFly,
            RoutingStrategies.Tunnel);
        AccountToolbar.Attach(
            services,
            services.Messenger,
            () => viewModel.SelectRoute(SidebarRoute.Settings)); // 标题栏账号条：跳转设置页
        VipOverlay.Attach(services); // 全局 VIP 拦截弹窗
        // 全局账号失效强制登出确认弹窗
        ForceLogoutOverlayHost.Attach(services);
        // Kept for the web overlay attach methods, which do nothing when the window was built
        // without services.
        _servicesForOverlays = services;

        // 锁屏层：DataContext 绑 AppLockManager，身份核验走 AppServicesIdentityVerifier
        AppLockScreenHost.DataContext = appLock;
        AppLockScreenHost.IdentityVerifier = new AppServicesIdentityVerifier(services);

        // 窗口切回前台时刷新活跃任务的封面。
        Activated += (_, _) => viewModel.RefreshActiveCoversAsync();
        // 窗口切回前台时刷新空间用量。
        Activated += (_, _) => services.NotifySpaceUsageChanged();

        // 10 分钟轮询一次：窗口处于激活态，或相邻两跳间隔超过两倍周期
        // （睡眠/挂起后唤醒）时补刷封面与空间用量。
        var lastTick = DateTime.UtcNow;
        var coverTimer = new DispatcherTimer { Interval = CoverRefreshPollInterval };
        coverTimer.Tick += (_, _) =>
        {
            // lastTick is captured and shared across ticks, starting at construction time.
            var prevTick = lastTick;
            lastTick = DateTime.UtcNow;
            // With normal 10-minute ticks the gap is about 10 minutes, which is not over 20; after
            // a 30-minute sleep the gap is 30 minutes, which is over 20, so the refresh runs even
            // while the window is inactive.
            var wakeupGap = (lastTick - prevTick) > CoverRefreshPollInterval * 2;
            if (IsActive || wakeupGap)
            {
                viewModel.RefreshActiveCoversAsync();
                services.NotifySpaceUsageChanged();
            }
        };
        coverTimer.Start();
        Closed += (_, _) => coverTimer.Stop();

        // Runs last, so root visibility reflects the view model after every attachment is in
        // place.
        RenderRoot(viewModel.CurrentRoot);
    }

    private static readonly TimeSpan CoverRefreshPollInterval = TimeSpan.FromMinutes(10);

    // 指针移动时把相对 TransferFlyLayer 的位置交给 TransferFlyAnchors 跟踪。
    private TransferFlyAnchors? _flyAnchors;
    private void OnPointerMovedForFly(object? sender, PointerEventArgs e)
    {
        var pos = e.GetPosition(TransferFlyLayer);
        _flyAnchors?.TrackPointer(pos);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        // A null property name is the INotifyPropertyChanged signal that all properties changed,
        // so both branches run.
        if (e.PropertyName is null or nameof(MainViewModel.CurrentRoot))
        {
            // CurrentRoot 切回 Login 时清空 Detail 的 View 缓存。
            if (e.PropertyName == nameof(MainViewModel.CurrentRoot)
                && vm.CurrentRoot == RootView.Login)
            {
                // Only an explicit CurrentRoot change to Login clears the cache; a null-name
                // refresh never does.
                _detailViewTemplate.Clear();
            }
            RenderRoot(vm.CurrentRoot);
        }

        if (e.PropertyName is null or nameof(MainViewModel.SelectedRoute))
        {
            RenderRoutePlaceholder(vm.SelectedRoute);
        }
    }

    private void RenderRoot(RootView root)
    {
        // Login and Main each show exactly one host; any other RootView value hides both.
        LoginHost.IsVisible = root == RootView.Login;
        MainHost.IsVisible = root == RootView.Main;
        StartupDiag.Line($"RenderRoot root={root} MainHost={MainHost.IsVisible} LoginHost={LoginHost.IsVisible} win.IsVisible={IsVisible} win.WindowState={WindowState}");
    }

    // 诊断 / 契约测试专用只读视图。
    internal bool MainHostIsVisibleForDiag => MainHost.IsVisible;
    internal bool LoginHostIsVisibleForDiag => LoginHost.IsVisible;

    /// <summary>
    /// AllFiles until a route is rendered.
    /// </summary>
    private SidebarRoute _placeholderRoute = SidebarRoute.AllFiles;

    private void RenderRoutePlaceholder(SidebarRoute route)
    {
        _placeholderRoute = route;
        RoutePlaceholder.Title = SidebarRouteInfo.Title(route);
        RoutePlaceholder.Desc = MainMetrics.ComingSoonDesc;
    }

    private void OnSidebarToggleClick(object? sender, RoutedEventArgs e) => ToggleSidebar();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The shortcut is inactive while the main host is hidden, for example on the login screen.
        if (e.Handled || !MainHost.IsVisible)
        {
            return;
        }

        if (MainKeyBindings.Resolve(e.Key, e.KeyModifiers)
            == MainShortcutAction.ToggleSidebar)
        {
            ToggleSidebar();
            // Marking the key as handled stops it from propagating further once the sidebar is
            // toggled.
            e.Handled = true;
        }
    }

    public void ShowToast(string text, bool isError = false)
    {
        _toastCenter.Show(text, isError, DateTime.UtcNow);
        _toastTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Removing the handler before adding it means repeated ShowToast calls leave exactly one
        // handler attached.
        _toastTimer.Tick -= OnToastTimerTick;
        _toastTimer.Tick += OnToastTimerTick;
        _toastTimer.Start();
    }

    private void OnToastTimerTick(object? sender, EventArgs e)
    {
        _toastCenter.ExpireIfDue(DateTime.UtcNow);
        // The timer stops once no toast remains; the next ShowToast starts it again.
        if (_toastCenter.Current is null)
        {
            _toastTimer?.Stop();
        }
    }

    // 诊断 / 契约测试专用只读视图：toast 到期计时器是否在运行
    internal bool ToastExpiryRunning => _toastTimer?.IsEnabled ?? false;

    // 网页下载确认走 WebDownloadConfirmOverlay
    public void AttachWebDownloadOverlay(WebDownloadCoordinator coordinator)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        // Calling this without services does nothing and throws nothing.
        if (_servicesForOverlays is not null)
        {
            WebDownloadOverlayHost.Attach(coordinator, _servicesForOverlays);
        }
    }

    // 网页登录授权走 WebLoginAuthOverlay
    public void AttachWebLoginOverlay(WebLoginAuthCoordinator coordinator)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        if (_servicesForOverlays is not null)
        {
            WebLoginOverlayHost.Attach(coordinator, _servicesForOverlays);
        }
    }

    private AppServices? _servicesForOverlays;

    // 收起/展开侧栏列：收起时记住当前列宽，展开时恢复
    public void ToggleSidebar()
    {
        var sbCol = MainHost.ColumnDefinitions[0];
        // A positive width counts as expanded. For example, a 260 px column is collapsed to 0 and
        // 260 is stored, and the next toggle restores 260.
        var expanded = sbCol.Width.Value > 0;

        if (expanded)
        {
            _sidebarWidth = sbCol.Width.Value;
        }

        sbCol.Width = new GridLength(expanded ? 0 : _sidebarWidth, GridUnitType.Pixel);
        Sidebar.IsVisible = !expanded;
        // The toggle button is visible only while the sidebar is hidden, so the user always has a
        // way back.
        SidebarToggleButton.IsVisible = expanded;
    }

    /// <summary>
    /// Restore width used if the column is expanded before it has ever been collapsed.
    /// </summary>
    private double _sidebarWidth = 220;
}
