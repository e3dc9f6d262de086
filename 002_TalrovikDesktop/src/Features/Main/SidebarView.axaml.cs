/*
 * Builds the sidebar's navigation rows in code at construction, then keeps them in step with three
 * sources, each wired through its own Attach overload. The view model's PropertyChanged drives the
 * selected row's styling and the badge counts. The shared services' PropertyChanged drives the
 * storage capacity area. The fly center's PropertyChanged makes the Transfer icon bounce on each
 * landing, while every layout pass reports the Transfer button's rectangle back to that center.
 * Each Attach drops its previous subscription before adding a new one, and each render path copes
 * with its source still being null, so the view renders a neutral state before any Attach.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Main;

public partial class SidebarView : UserControl
{
    /// <summary>
    /// Stays null until Attach(AppServices); until then Render shows the capacity loading text.
    /// </summary>
    private AppServices? _services;
    private MainViewModel? _viewModel;
    private TransferFlyCenter? _flyCenter;
    /// <summary>
    /// Coordinate space passed to TranslatePoint, so the reported target rectangle is relative to
    /// this visual rather than to the sidebar.
    /// </summary>
    private Visual? _flyReference;
    /// <summary>
    /// Keeps LayoutUpdated subscribed only once when the fly Attach overload is called repeatedly;
    /// only the center and reference are swapped on later calls.
    /// </summary>
    private bool _flyLayoutHooked;

    /// <summary>传输按钮图标弹跳的代数：每次落地脉冲递增，旧一轮弹跳据此判断自己是否已被接管。</summary>
    private int _bounceGeneration;

    /// <summary>
    /// Raised by the header's collapse button; the sidebar leaves the actual collapsing to whoever
    /// listens.
    /// </summary>
    public event EventHandler? CollapseRequested;

    /// <summary>
    /// Assigned during construction by the AddGroupHeader call with withCollapseButton set, so it
    /// is non-null once the constructor returns.
    /// </summary>
    public Button CollapseButton { get; private set; } = null!;
    /// <summary>
    /// The first group's header row; its transparent background makes the whole row hit-testable
    /// for window dragging.
    /// </summary>
    public Control? WindowDragArea { get; private set; }
    /// <summary>
    /// Filled by AddRouteButton, keyed by route; _badges only ever gets entries for Transfer and
    /// CloudDownload.
    /// </summary>
    private readonly Dictionary<SidebarRoute, Button> _routeButtons = [];
    private readonly Dictionary<SidebarRoute, ClientIcon> _routeIcons = [];
    private readonly Dictionary<SidebarRoute, TextBlock> _routeTitles = [];
    private readonly Dictionary<SidebarRoute, (Border Host, TextBlock Label)> _badges = [];

    public SidebarView()
    {
        // InitializeComponent must run first because BuildRouteList and Render use named XAML
        // elements such as RouteListPanel and SpaceHost.
        InitializeComponent();
        BuildRouteList();
        Render();
    }

    public void Attach(MainViewModel viewModel)
    {
        // Unsubscribing the old view model stops a replaced model from still triggering renders.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Render once now, because no PropertyChanged arrives for state the model already holds.
        RenderSelection();
        RenderBadges();
    }

    /// <summary>挂接传输飞行动画中心与参考坐标系（内容区根容器）。只在 Attach 时各读一次：
    /// 参考容器、传输按钮都是该窗口视觉树里的常驻节点，换视图/收起侧栏都不替换。</summary>
    public void Attach(TransferFlyCenter center, Visual reference)
    {
        ArgumentNullException.ThrowIfNull(center);
        ArgumentNullException.ThrowIfNull(reference);

        if (_flyCenter is not null)
        {
            _flyCenter.PropertyChanged -= OnFlyCenterPropertyChanged;
        }

        _flyCenter = center;
        _flyReference = reference;
        _flyCenter.PropertyChanged += OnFlyCenterPropertyChanged;

        if (!_flyLayoutHooked)
        {
            LayoutUpdated += OnLayoutUpdatedForFly;
            _flyLayoutHooked = true;
        }

        // Reports immediately instead of waiting for the next layout pass, so the new center gets
        // a target straight away.
        ReportFlyTarget();
    }

    /// <summary>挂接共享 <see cref="AppServices"/>：<see cref="AppServices.Space"/> 读取都走它（容量是共享状态，
    /// 内容区底栏读同一份）。</summary>
    public void Attach(AppServices services)
    {
        if (_services is not null) { _services.PropertyChanged -= OnServicesPropertyChanged; }
        _services = services;
        _services.PropertyChanged += OnServicesPropertyChanged;
        Render();
    }

    /// <summary>导航目录按四组渲染：网盘 9 项 / 传输 2 项 / 分享 2 项 / 设置 1 项，
    /// 前三组组头带次要文案标题。</summary>
    private void BuildRouteList()
    {
        // The order of these calls is the visual order, since every helper appends to
        // RouteListPanel.
        AddGroupHeader(() => L.T("网盘"), withCollapseButton: true);
        AddRouteButton(SidebarRoute.AllFiles);
        AddRouteButton(SidebarRoute.RecentUpload);
        AddRouteButton(SidebarRoute.RecentReceive);
        AddRouteButton(SidebarRoute.RecentOperation);
        AddRouteButton(SidebarRoute.Listen);
        AddRouteButton(SidebarRoute.Watch);
        AddRouteButton(SidebarRoute.Starred);
        AddRouteButton(SidebarRoute.Tags);
        AddRouteButton(SidebarRoute.RecycleBin);

        AddGroupHeader(() => L.T("传输"));
        AddRouteButton(SidebarRoute.Transfer);
        AddRouteButton(SidebarRoute.CloudDownload);

        AddGroupHeader(() => L.T("分享"));
        AddRouteButton(SidebarRoute.Share);
        AddRouteButton(SidebarRoute.FamilyShare);

        // 设置单独一项：用一条短分割线与上方隔开。
        AddDivider();
        AddRouteButton(SidebarRoute.Settings);
    }

    private void AddGroupHeader(Func<string> text, bool withCollapseButton = false)
    {
        var title = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold, Margin = new Thickness(16, 14, 8, 4) };
        title.LocText(text);
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable(C.TextMuted));
        if (!withCollapseButton)
        {
            RouteListPanel.Children.Add(title);
            return;
        }

        // Columns "*,Auto" let the title stretch and pin the collapse button to the right edge in
        // column 1.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Background = Brushes.Transparent };
        WindowDragArea = row;
        row.Children.Add(title);
        var icon = new ClientIcon { Asset = ClientIconAsset.Leftbar, Size = 16 };
        icon.Bind(ClientIcon.ForegroundProperty, icon.GetResourceObservable(C.IconBtn));
        var button = new Button
        {
            Classes = { "toolbarIcon" },
            Width = 24,
            Height = 24,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 8, 0),
            Content = icon
        };
        CollapseButton = button;
        button.LocTip("收起侧栏");
        button.Click += (_, _) => CollapseRequested?.Invoke(this, EventArgs.Empty);
        Grid.SetColumn(button, 1);
        row.Children.Add(button);
        RouteListPanel.Children.Add(row);
    }

    private void AddDivider()
    {
        var divider = new Border { Height = 1, Margin = new Thickness(8, 10) };
        divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable(C.Hairline));
        RouteListPanel.Children.Add(divider);
    }

    private void AddRouteButton(SidebarRoute route)
    {
        // Grid columns: icon (Auto), title (Star), and a badge (Auto, column 2) only for the
        // Transfer and CloudDownload rows.
        var icon = new ClientIcon { Asset = SidebarRouteInfo.Icon(route), Size = 16, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var title = new TextBlock { FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        title.LocText(() => SidebarRouteInfo.Title(route));

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        content.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        content.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        Grid.SetColumn(icon, 0);
        Grid.SetColumn(title, 1);
        content.Children.Add(icon);
        content.Children.Add(title);

        switch (route)
        {
            // The badge starts hidden; RenderBadges sets its visibility and text from the view
            // model counts.
            case SidebarRoute.Transfer or SidebarRoute.CloudDownload:
                var badgeText = new TextBlock
                {
                    FontSize = 10,
                    FontWeight = FontWeight.Medium,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                };
                badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable(C.OnBrand));
                // A corner radius of 99 exceeds half the badge height, which rounds it into a
                // pill.
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(99),
                    Padding = new Thickness(5, 1),
                    Margin = new Thickness(4, 0, 0, 0),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    IsVisible = false,
                    Child = badgeText
                };
                badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable(C.Danger));
                Grid.SetColumn(badge, 2);
                content.Children.Add(badge);
                _badges[route] = (badge, badgeText);
                break;
        }

        // Tag carries the route so the shared click handler can tell the rows apart.
        var button = new Button { Content = content, Tag = route };
        button.Classes.Add("sidebarRow");
        button.Click += OnRouteButtonClick;
        _routeButtons[route] = button;
        _routeIcons[route] = icon;
        _routeTitles[route] = title;
        RouteListPanel.Children.Add(button);
    }

    private void OnRouteButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Ignores clicks from anything that is not a route-tagged button; without a view model the
        // click does nothing.
        if (sender is not Button button || button.Tag is not SidebarRoute route) { return; }
        _viewModel?.SelectRoute(route);
    }

    /// <summary>状态驱动选中样式（选中时在这里换 class 与前景色）；徽标随 TransferBadge/CloudDownloadBadge 更新。</summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null PropertyName signals that everything may have changed, so both selection and
        // badges re-render.
        if (e.PropertyName is null or nameof(MainViewModel.SelectedRoute))
        {
            RenderSelection();
        }

        if (e.PropertyName is null or nameof(MainViewModel.TransferBadge) or nameof(MainViewModel.CloudDownloadBadge))
        {
            RenderBadges();
        }
    }

    private void RenderSelection()
    {
        var selected = _viewModel?.SelectedRoute;
        foreach (var (route, button) in _routeButtons)
        {
            // When no view model is attached, selected is null, so no row matches and every row
            // renders unselected.
            var isSelected = route == selected;
            button.Classes.Set("selected", isSelected);
            var title = _routeTitles[route];
            var icon = _routeIcons[route];
            // The selected row switches both title and icon to the on-brand resource; other rows
            // go back to the main text and icon-button colours.
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable(isSelected ? C.OnBrand : C.TextMain));
            icon.Bind(ClientIcon.ForegroundProperty, icon.GetResourceObservable(isSelected ? C.OnBrand : C.IconBtn));
        }
    }

    /// <summary>传输与云下载两枚徽标的显示/计数统一由这一个方法刷新。</summary>
    private void RenderBadges()
    {
        if (_badges.TryGetValue(SidebarRoute.Transfer, out var transferBadge))
        {
            // Falls back to 0 without a view model, which hides the badge.
            RenderBadge(transferBadge, _viewModel?.TransferBadge ?? 0);
        }

        if (_badges.TryGetValue(SidebarRoute.CloudDownload, out var downloadBadge))
        {
            RenderBadge(downloadBadge, _viewModel?.CloudDownloadBadge ?? 0);
        }
    }

    private static void RenderBadge((Border Host, TextBlock Label) badge, int count)
    {
        // For example, count 3 shows a badge reading "3"; count 0 hides it, even though the text
        // is still set to "0".
        badge.Host.IsVisible = count > 0;
        badge.Label.Text = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void OnLayoutUpdatedForFly(object? sender, EventArgs e) => ReportFlyTarget();

    /// <summary>把传输按钮当前在参考坐标系（内容区根容器）里的矩形报给飞行中心。
    /// 每次布局后都读：收起/展开侧栏、窗口缩放、换视图都会让按钮挪位；仅在矩形确实变化时写回，
    /// 属性赋值保持幂等。按钮还没加载/不可见时按清零处理。</summary>
    private void ReportFlyTarget()
    {
        // Copied to a local so the null check and later uses read the same center.
        var center = _flyCenter;
        if (center is null || _flyReference is null) { return; }

        if (!_routeButtons.TryGetValue(SidebarRoute.Transfer, out var transferButton)) { return; }

        // Stays the empty Rect when the button is invisible, unmeasured, or cannot be translated
        // into the reference space; the center then receives a zeroed target.
        var rect = new Rect();
        if (transferButton.IsEffectivelyVisible && transferButton.Bounds is { Width: > 0, Height: > 0 } bounds)
        {
            // TranslatePoint yields null when the two visuals share no common visual tree, which
            // leaves rect empty.
            if (transferButton.TranslatePoint(new Point(), _flyReference) is { } origin)
            {
                rect = new Rect(origin, bounds.Size);
            }
        }

        // LayoutUpdated fires on every layout pass, so the comparison keeps unchanged rectangles
        // from re-notifying the center or writing a log line.
        if (center.TargetRect != rect)
        {
            center.TargetRect = rect;
            TransferFlyDiagnostics.Log($"sidebar: target -> {rect} (visible={transferButton.IsEffectivelyVisible}, bounds={transferButton.Bounds})");
        }
    }

    private void OnFlyCenterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // 只看落地脉冲（或整体刷新）——传输按钮只在确实“有东西落进来”时回应。
        if (e.PropertyName is null or nameof(TransferFlyCenter.Landings))
        {
            PlayTransferBounce();
        }
    }

    private void PlayTransferBounce()
    {
        if (!_routeIcons.TryGetValue(SidebarRoute.Transfer, out var icon)) { return; }

        // Each landing bumps the generation, and the closure captures this round's number. For
        // example, if two landings arrive quickly, generation becomes 2, so the first round's
        // isCurrent returns false and it leaves the second round's transform in place.
        var generation = ++_bounceGeneration;
        _ = RunBounceAsync(icon, () => _bounceGeneration == generation);
    }

    /// <summary>单次弹跳：1 → 1.25 → 1，缓出。只挂在图标这一层、颜色不动。</summary>
    private static async Task RunBounceAsync(Visual icon, Func<bool> isCurrent)
    {
        icon.RenderTransformOrigin = RelativePoint.Center;
        // A fresh ScaleTransform each round, because the key frames animate ScaleX/ScaleY and need
        // a scale transform in the icon's RenderTransform to act on.
        icon.RenderTransform = new TransformGroup { Children = { new ScaleTransform() } };

        var animation = new Avalonia.Animation.Animation
        {
            Duration = MainMetrics.TransferBounceDuration,
            Easing = new CubicEaseOut(),
            FillMode = Avalonia.Animation.FillMode.Forward,
            Children =
            {
                BounceFrame(0, 1),
                BounceFrame(0.5, 1.25),
                BounceFrame(1, 1)
            }
        };

        await animation.RunAsync(icon);

        // 仍是最新一轮时才撤掉缩放变换；已被新一轮接管时保持不动。
        if (isCurrent())
        {
            icon.RenderTransform = null;
        }
    }

    private void OnServicesPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Space changes, or a full refresh, re-render the capacity area.
        if (e.PropertyName is null or nameof(AppServices.Space)) { Render(); }
    }

    private void Render()
    {
        var space = _services?.Space;
        // 只读共享状态；容量未就绪时显示加载文案。
        SpaceHost.IsVisible = space is not null;
        CapacityLoadingText.IsVisible = space is null;
        // With no space data, the ratio is reset and the method returns early, leaving
        // CapacityText untouched but hidden inside SpaceHost.
        if (space is null) { UsageBar.Ratio = 0; return; }
        CapacityText.Text = $"{space.UsedFormatted} / {space.TotalFormatted}";
        // The cast avoids integer division: 5 GiB used of 20 GiB gives 0.25. A total of 0 yields 0
        // instead of dividing by zero.
        UsageBar.Ratio = space.TotalBytes > 0 ? (double)space.UsedBytes / space.TotalBytes : 0;
    }

    /// <summary>
    /// Passes "space" to the purchase callback; nothing happens if services or the callback are
    /// unset.
    /// </summary>
    private void OnExpandClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { _services?.OnOpenVipPurchase?.Invoke("space"); }

    /// <summary>
    /// Cue is a fraction of the animation duration from 0 to 1, and both axes get the same value so
    /// the icon scales uniformly.
    /// </summary>
    internal static KeyFrame BounceFrame(double cue, double value)
    {
        var frame = new KeyFrame { Cue = new Cue(cue) };
        frame.Setters.Add(new Setter(ScaleTransform.ScaleXProperty, value));
        frame.Setters.Add(new Setter(ScaleTransform.ScaleYProperty, value));
        return frame;
    }
}
