/*
 * Shows a tray icon with a show/quit menu. The icon is built lazily on the first TryShow and kept
 * until Hide or Dispose. On Windows, a shell probe result cached in this controller gates
 * creation, and a failed probe makes every later TryShow return false. The menu items and a click
 * on the icon raise ShowMainWindowRequested or QuitRequested for the owner to handle. TryShow
 * returns whether the platform can show the menu; false tells the caller to minimize instead.
 * RefreshTexts relabels the cached items, so it has effect only between a build and the next Hide.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Talrovik.Desktop.Platform.Tray;

/// <summary>
/// 基于 Avalonia <see cref="TrayIcon"/> + <see cref="NativeMenu"/> 的系统托盘实现。
///
/// 生命周期：懒创建（首次 <see cref="TryShow"/> 才构建），创建后缓存引用并设置 <see cref="TrayIcon.IsVisible"/>；
/// 显式 <see cref="Hide"/> 移除并释放托盘，下次 <see cref="TryShow"/> 重新创建。
///
/// 能力探测：Windows 上首次 <see cref="TryShow"/> 先经 <see cref="Win32TrayShellProbe"/> 预检；之后检查
/// <see cref="TrayIcon.NativeMenuExporter"/>（为空表示当前平台无托盘能力，常见于 GNOME Wayland 未装扩展）
/// 与可选的可用性回调；不支持则返回 <c>false</c>，由调用方回退 taskbar minimize 路径。
///
/// 托盘图标：由 <see cref="TrayIconImage.Resolve"/> 提供（品牌资源，缺失时程序化生成）。
/// </summary>
public sealed class AvaloniaTrayController : ITrayController, IDisposable
{
    /// <summary>
    /// This is called on every build. The default loads the packaged icon or draws a fallback.
    /// </summary>
    private readonly Func<WindowIcon?> _iconProvider;
    private readonly Func<TrayMenuStrings> _stringsProvider;
    /// <summary>
    /// An optional extra check that is ANDed with the platform check; a null callback counts as
    /// available.
    /// </summary>
    private readonly Func<bool>? _trayAvailability;

    private TrayIcon? _trayIcon;
    private NativeMenuItem? _showItem;
    private NativeMenuItem? _quitItem;
    private bool _disposed;

    /// <summary>首次 <see cref="TryShow"/> 的 Win32 shell 预检结果；一次失败则本进程永久禁用托盘。</summary>
    private bool? _shellOk;

    public AvaloniaTrayController(
        Func<WindowIcon?>? iconProvider = null,
        Func<TrayMenuStrings>? stringsProvider = null,
        Func<bool>? trayAvailability = null)
    {
        _iconProvider = iconProvider ?? TrayIconImage.Resolve;
        _stringsProvider = stringsProvider ?? TrayMenuStrings.ForCurrentUICulture;
        _trayAvailability = trayAvailability;
    }

    public event EventHandler? ShowMainWindowRequested;

    public event EventHandler? QuitRequested;

    public bool IsShown => _trayIcon is not null;

    public bool TryShow()
    {
        if (_disposed)
            return false;

        // Windows：先子线程 + 超时预检，避免托盘创建在 shell 异常时挂死（见 Win32TrayShellProbe）。
        if (OperatingSystem.IsWindows())
        {
            // The ??= runs the probe only while the cached value is null. The probe waits up to
            // 1500 ms and also stores its result process-wide, so another controller reuses it.
            _shellOk ??= Win32TrayShellProbe.TryProbe(TimeSpan.FromMilliseconds(1500));
            if (_shellOk == false)
            {
                StartupDiag.Line("tray.TryShow: skip (shell probe failed/timeout)");
                return false; // 禁用托盘；调用方走 MinimizeToTaskbar
            }
        }

        if (_trayIcon is null)
        {
            StartupDiag.Line("tray.TryShow: build start");
            var labels = _stringsProvider();
            var showCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
                ShowMainWindowRequested?.Invoke(this, EventArgs.Empty));
            var quitCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
                QuitRequested?.Invoke(this, EventArgs.Empty));

            _showItem = new NativeMenuItem(labels.ShowMainWindow) { Command = showCommand };
            _quitItem = new NativeMenuItem(labels.Quit) { Command = quitCommand };

            var menu = new NativeMenu();
            menu.Add(_showItem);
            menu.Add(new NativeMenuItemSeparator());
            menu.Add(_quitItem);

            TrayIcon icon;
            try
            {
                StartupDiag.Line("tray.TryShow: before new TrayIcon");
                icon = new TrayIcon
                {
                    ToolTipText = labels.ToolTip,
                    Menu = menu,
                };
                StartupDiag.Line("tray.TryShow: after new TrayIcon");
            }
            catch (Exception ex)
            {
                // A failed constructor leaves _trayIcon null and clears the menu items, so the
                // next TryShow retries the whole build.
                StartupDiag.Line($"tray.TryShow: new TrayIcon failed {ex.GetType().Name}: {ex.Message}");
                _showItem = null;
                _quitItem = null;
                return false;
            }

            StartupDiag.Line("tray.TryShow: before icon provider");
            // A provider exception is only logged. The tray is still built, with a null icon,
            // rather than aborting.
            WindowIcon? placeholderIcon = null;
            try
            {
                placeholderIcon = _iconProvider();
            }
            catch (Exception ex)
            {
                StartupDiag.Line($"tray.TryShow: icon provider threw {ex.GetType().Name}: {ex.Message}");
            }
            StartupDiag.Line($"tray.TryShow: icon={(placeholderIcon is null ? "null" : "ok")}");
            icon.Icon = placeholderIcon;
            // Clicking the icon itself also requests the main window, in addition to the menu's
            // show item.
            icon.Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
                ShowMainWindowRequested?.Invoke(this, EventArgs.Empty));

            // Without a running Application, the icon is not added to any tray collection, but it
            // is still cached and made visible.
            if (Application.Current is { } app)
            {
                StartupDiag.Line("tray.TryShow: before TrayIcon.GetIcons/Add");
                var icons = TrayIcon.GetIcons(app);
                if (icons is null)
                {
                    // The collection is created and attached the first time the application has
                    // none.
                    icons = new TrayIcons();
                    TrayIcon.SetIcons(app, icons);
                }
                icons.Add(icon);
                StartupDiag.Line("tray.TryShow: after icons.Add");
            }

            _trayIcon = icon;
        }

        StartupDiag.Line("tray.TryShow: before IsVisible=true");
        // Visibility is set before the support check. On an unsupported platform the icon
        // therefore stays cached and IsShown stays true until Hide.
        _trayIcon.IsVisible = true;
        StartupDiag.Line("tray.TryShow: after IsVisible=true");

        // Both checks must pass. A null callback counts as true, so by default only a missing
        // exporter gives false.
        var supported = IsPlatformTraySupported(_trayIcon)
            && (_trayAvailability?.Invoke() ?? true);
        StartupDiag.Line($"tray.TryShow: supported={supported}");
        return supported;
    }

    public void Hide()
    {
        var icon = _trayIcon;
        if (icon is null)
            return;

        // Fields are cleared before removal and disposal, so IsShown turns false and a later
        // TryShow builds a fresh icon and menu.
        _trayIcon = null;
        _showItem = null;
        _quitItem = null;

        if (Application.Current is { } app)
        {
            var icons = TrayIcon.GetIcons(app);
            icons?.Remove(icon);
        }

        icon.Dispose();
    }

    /// <summary>查询方法：当前 <see cref="TrayIcon"/>（测试用；<c>null</c> 表示未创建）。</summary>
    internal TrayIcon? CurrentTrayIcon => _trayIcon;

    /// <summary>查询方法：当前托盘菜单（<c>null</c> 表示未创建）。</summary>
    internal NativeMenu? CurrentMenu => _trayIcon?.Menu;

    /// <summary>
    /// 语言联动：仅在托盘**已创建**时刷新菜单文案与 ToolTip，供 <see cref="CloseActionCoordinator"/>
    /// 经 <c>ITrayController.RefreshTexts</c> 调用。未创建托盘时 no-op。
    /// </summary>
    public void RefreshTexts()
    {
        // With no tray built there is nothing to relabel; the next build reads the current labels
        // from the provider anyway.
        if (_trayIcon is null)
            return;

        var labels = _stringsProvider();
        if (_showItem is not null)
            _showItem.Header = labels.ShowMainWindow;
        if (_quitItem is not null)
            _quitItem.Header = labels.Quit;
        _trayIcon.ToolTipText = labels.ToolTip;
    }

    private static bool IsPlatformTraySupported(TrayIcon icon)
    {
        // NativeMenuExporter 在不支持的平台为 null（如 Wayland 未装 AppIndicator）。
        return icon.NativeMenuExporter is not null;
    }

    /// <summary>测试钩子：直接设置 Win32 预检结果以测试失败后禁用托盘的分支路径。</summary>
    internal void ApplyShellProbeResult(bool ok)
    {
        // False makes later TryShow calls on Windows return before building. True skips running
        // the real probe.
        _shellOk = ok;
        if (!ok)
            StartupDiag.Line("tray: shell probe marked unavailable — tray permanently disabled this process");
    }

    public void Dispose()
    {
        // Setting _disposed first makes every later TryShow return false, even though Hide alone
        // would allow a rebuild.
        if (_disposed)
            return;

        _disposed = true;
        Hide();
    }
}
