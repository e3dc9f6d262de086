using CommunityToolkit.Mvvm.Messaging;

namespace Talrovik.Desktop.Platform.Tray;

/// <summary>
/// 主窗口关闭请求协调器：按 <see cref="CloseAction"/> 执行「隐藏到托盘」或「直接退出」。
/// 语言联动：订阅 <see cref="AppLanguageChangedMessage"/>；语言切换后经 <see cref="ITrayController.RefreshTexts"/> 刷新托盘文案。
/// </summary>
/// <remarks>
/// 边界职责：1) 读 <see cref="CloseActionSetting.Parse"/>；2) 调 <see cref="ITrayController"/> 显示/隐藏；3) 调 <see cref="IShellHost"/> 退出；4) 托盘不可用时回退最小化并记录 <see cref="LastCloseDegradedToMinimize"/>。
/// 协调器订阅托盘的 <see cref="ITrayController.ShowMainWindowRequested"/> / <see cref="ITrayController.QuitRequested"/>，
/// 把托盘交互转成主窗口恢复或退出；dispose 时取消托盘回调。
/// </remarks>
public sealed class CloseActionCoordinator : IDisposable
{
    private readonly SettingsStore _settings;
    private readonly ITrayController _tray;
    private readonly IShellHost _host;
    private readonly IMessenger? _messenger;

    /// <summary>显式退出标志·避免托盘回调再次触发"隐藏"逻辑造成循环。</summary>
    private bool _quitting;

    private bool _disposed;

    public CloseActionCoordinator(SettingsStore settings, ITrayController tray, IShellHost host, IMessenger? messenger = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(tray);
        ArgumentNullException.ThrowIfNull(host);

        _settings = settings;
        _tray = tray;
        _host = host;
        _messenger = messenger;

        _tray.ShowMainWindowRequested += OnShowMainWindowRequested;
        _tray.QuitRequested += OnQuitRequested;

        // The handler receives the recipient as r instead of capturing this. RefreshTexts does
        // nothing until the tray has been built.
        _messenger?.Register<CloseActionCoordinator, AppLanguageChangedMessage>(
            this,
            (r, _) => r._tray.RefreshTexts());
    }

    /// <summary>当前生效的关闭动作（实时读 settings）。</summary>
    public CloseAction CurrentAction => CloseActionSetting.Read(_settings);

    /// <summary>
    /// 最近一次 <see cref="HandleCloseRequested"/> 或 <see cref="HideMainWindowToTray"/> 是否因托盘不可用
    /// 降级为 taskbar minimize。
    /// </summary>
    public bool LastCloseDegradedToMinimize { get; private set; }

    /// <summary>
    /// 处理主窗口 CloseRequested。返回 true 表示**拦截**关闭（已隐藏到托盘或最小化）；
    /// 返回 false 表示放行本次关闭（退出流程中或关闭动作为退出）。
    /// </summary>
    public bool HandleCloseRequested()
    {
        // Once quitting, every later close request passes through, including any raised by the
        // quit itself.
        if (_quitting)
            return false;

        if (CurrentAction == CloseAction.Quit)
        {
            // The flag is set before Quit so a close request triggered by Quit is let through
            // instead of being hidden to the tray again.
            _quitting = true;
            LastCloseDegradedToMinimize = false;
            _tray.Hide();
            _host.Quit();
            return false; // Quit 终态同样不再拦截本次 CloseRequested（让 lifetime 正常收尾）
        }

        HideMainWindowToTray();
        return true;
    }

    /// <summary>
    /// 显式把主窗口隐藏到托盘。若托盘不可用则回退 <see cref="IShellHost.MinimizeToTaskbar"/>，
    /// 记录 <see cref="LastCloseDegradedToMinimize"/>。不触发退出流程。
    /// </summary>
    public void HideMainWindowToTray()
    {
        // The tray must be shown before the window is hidden. If it cannot be shown, the window is
        // minimized instead so it stays reachable from the taskbar.
        if (_tray.TryShow())
        {
            LastCloseDegradedToMinimize = false;
            _host.HideToTray();
            return;
        }

        LastCloseDegradedToMinimize = true;
        _host.MinimizeToTaskbar();
    }

    /// <summary>从托盘菜单"显示主窗口"等请求恢复主窗口（安全序列·由 <see cref="IShellHost.ShowAndActivate"/> 封装）。</summary>
    public void RestoreMainWindow()
    {
        _host.ShowAndActivate();
    }

    /// <summary>显式请求退出应用（由托盘菜单触发）。</summary>
    public void QuitApplication()
    {
        // Same order as the quit branch of HandleCloseRequested: flag first, then remove the tray,
        // then quit.
        _quitting = true;
        _tray.Hide();
        _host.Quit();
    }

    private void OnShowMainWindowRequested(object? sender, EventArgs e)
    {
        RestoreMainWindow();
    }

    private void OnQuitRequested(object? sender, EventArgs e)
    {
        QuitApplication();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Only detaches handlers. _quitting is left as is and the tray is neither hidden nor
        // disposed here.
        _tray.ShowMainWindowRequested -= OnShowMainWindowRequested;
        _tray.QuitRequested -= OnQuitRequested;
        _messenger?.UnregisterAll(this);
    }
}
