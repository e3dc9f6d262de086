/*
 * Places a menu bar above a host's existing content, keeps that bar's visibility in step with a
 * property-change source, and connects the menu view model's callbacks. Install re-parents the
 * host's content under a new DockPanel. BindVisibility returns a disposable handle that re-runs a
 * visibility predicate whenever a matching PropertyChanged event is raised. WireOutlets only
 * assigns delegates.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Talrovik.Desktop.Features.Main;
using Talrovik.Desktop.Platform.Tray;

namespace Talrovik.Desktop;

/// <summary>
/// 应用菜单栏的主窗接线——固定置于<b>主窗内容区上方</b>。
/// <para>运行时取出原 Content，包进 DockPanel（Dock.Top = 菜单栏，LastChildFill = 原内容填满剩余区域），
/// 再作为新 Content 挂回。</para>
/// </summary>
public static class AppMenuBarInstaller
{
    /// <summary>
    /// 把 <paramref name="menuBar"/> 包进 DockPanel 并挂回 <paramref name="host"/> 的 Content 顶部。
    /// 返回新的根 DockPanel。
    /// </summary>
    public static DockPanel Install(ContentControl host, Control menuBar)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(menuBar);
        // Only a Control can be re-parented, so null content or non-control content such as a
        // string throws here, before the host has been changed.
        if (host.Content is not Control original)
            throw new InvalidOperationException("宿主 Content 不是 Control，无法按方案 A 重挂菜单栏（主窗根应为 Grid）。");
        // Clearing Content first detaches the original from the host. A control can have only one
        // parent, so it must be detached before it can be added to the DockPanel.
        host.Content = null;
        DockPanel.SetDock(menuBar, Dock.Top);
        var root = new DockPanel { LastChildFill = true };
        // Child order matters here. The bar is added first and docked to the top. The original
        // content is the last child, so LastChildFill stretches it over the remaining space.
        root.Children.Add(menuBar);
        root.Children.Add(original);
        host.Content = root;
        return root;
    }

    /// <summary>
    /// 按 <paramref name="isVisible"/> 实时驱动 <paramref name="menuBar"/> 可见性。
    /// 立即求值一次，并订阅 <paramref name="source"/> 的 <see cref="INotifyPropertyChanged"/>；
    /// <paramref name="propertyName"/> 为 null 时任一属性变更都求值，否则只过滤该属性。
    /// 返回的 <see cref="IDisposable"/> 用于解绑。
    /// </summary>
    public static IDisposable BindVisibility(Control menuBar, INotifyPropertyChanged source, Func<bool> isVisible,
        string? propertyName = null)
    {
        ArgumentNullException.ThrowIfNull(menuBar);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(isVisible);
        return new VisibilityBinding(menuBar, source, isVisible, propertyName);
    }

    /// <summary>可见性绑定句柄：<c>PropertyChanged</c> 订阅生命周期 + <c>Dispose</c> 解绑。</summary>
    private sealed class VisibilityBinding : IDisposable
    {
        private readonly Control _menuBar;
        private readonly INotifyPropertyChanged _source;
        private readonly Func<bool> _isVisible;
        private readonly string? _propertyName;
        /// <summary>
        /// Makes Dispose idempotent, so the handler is unsubscribed at most once.
        /// </summary>
        private bool _disposed;

        internal VisibilityBinding(Control menuBar, INotifyPropertyChanged source, Func<bool> isVisible,
            string? propertyName)
        {
            _menuBar = menuBar;
            _source = source;
            _isVisible = isVisible;
            _propertyName = propertyName;
            _source.PropertyChanged += OnPropertyChanged;
            // The first evaluation brings the bar into line with the current state without waiting
            // for a change event.
            Apply();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Disposal only stops future updates. The bar keeps the visibility it was last given.
            _source.PropertyChanged -= OnPropertyChanged;
        }

        private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A null event PropertyName means any property may have changed, so it always
            // triggers. A null filter also passes every event. Otherwise only an exact name match
            // re-evaluates, so with a filter of "A", events for "B" are ignored.
            if (e.PropertyName is null || _propertyName is null || e.PropertyName == _propertyName)
                Apply();
        }

        /// <summary>
        /// The predicate runs on whichever thread raised PropertyChanged.
        /// </summary>
        private void Apply() => _menuBar.IsVisible = _isVisible();
    }

    /// <summary>
    /// 把 <see cref="AppMenuViewModel"/> 的各出口接到真实实现：设置 / 登出 / 打开网页 / 检查更新 /
    /// 切换侧栏由调用方提供，退出交 <c>CloseActionCoordinator.QuitApplication</c>。本方法只做委托赋值。
    /// </summary>
    public static void WireOutlets(
        AppMenuViewModel menu,
        Talrovik.Desktop.Platform.Tray.CloseActionCoordinator closeCoordinator,
        Action openSettings,
        Action logout,
        Action<AppMenuWebTarget> openWeb,
        Action? checkForUpdate = null,
        Action? toggleSidebar = null)
    {
        ArgumentNullException.ThrowIfNull(menu);
        ArgumentNullException.ThrowIfNull(closeCoordinator);
        ArgumentNullException.ThrowIfNull(openSettings);
        ArgumentNullException.ThrowIfNull(logout);
        ArgumentNullException.ThrowIfNull(openWeb);
        menu.OnOpenSettings = openSettings;
        menu.OnLogout = logout;
        menu.OnOpenWeb = openWeb;
        // Both optional outlets are assigned even when null. Omitting them clears any update or
        // sidebar callback set earlier.
        menu.OnCheckForUpdate = checkForUpdate;
        // Bound as a method group, so this outlet stays tied to this coordinator instance.
        menu.OnQuit = closeCoordinator.QuitApplication;
        menu.OnToggleSidebar = toggleSidebar;
    }
}
