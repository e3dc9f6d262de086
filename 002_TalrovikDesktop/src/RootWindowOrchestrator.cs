/*
 * Keeps the visible top-level window in step with the view model's CurrentRoot: the main window
 * for RootView.Main, and a newly created login window for any other value. Each root change
 * notification, and each EnsureCurrentPresented call, runs Apply. Apply compares the root with the
 * last applied one, hands the target window to the adopt callback, and shows it; only then does it
 * hide the main window or close the previous login window. Dispose only stops listening and leaves
 * the windows as they are.
 */
using Avalonia.Controls;
using Talrovik.Desktop.Features.Main;
using Talrovik.Desktop.Platform;

namespace Talrovik.Desktop;

/// <summary>
/// 主窗 + 登录窗的单一切换入口。<br/>
/// 本类只监听 <see cref="MainViewModel.CurrentRoot"/>，在 root 真正变化时先 show 目标窗口、
/// 再关闭或隐藏其余窗口，不产生「两个窗口都可见」的中间态。
/// </summary>
public sealed class RootWindowOrchestrator : IDisposable
{
    private readonly MainViewModel _mainViewModel;
    private readonly Window _mainWindow;
    private readonly Func<Window> _createLogin;
    private readonly Action<Window> _adopt;
    private Window? _transient;
    private RootView? _applied;
    private bool _disposed;

    public RootWindowOrchestrator(MainViewModel mainViewModel, Window mainWindow, Func<Window> createLogin, Action<Window> adopt)
    {
        _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
        _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
        _createLogin = createLogin ?? throw new ArgumentNullException(nameof(createLogin));
        _adopt = adopt ?? throw new ArgumentNullException(nameof(adopt));
        _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
    }

    /// <summary>当前应呈现的 <see cref="Window"/>；登录态为临时登录窗，主态为主窗。</summary>
    public Window Current => _transient ?? _mainWindow;

    /// <summary>
    /// 已经实际应用到窗口树的 root。<see cref="MainViewModel.CurrentRoot"/> 先被
    /// 认证探测设置；这里只有在 Show/Close 被提交到 Avalonia 窗口后才前进。
    /// </summary>
    public RootView? AppliedRoot => _applied;

    /// <summary>把当前 <see cref="MainViewModel.CurrentRoot"/> 应用到窗口树（show target、close 其余）。</summary>
    public void Apply()
    {
        if (_disposed)
        {
            return;
        }
        var root = _mainViewModel.CurrentRoot;
        // While _applied is null (nothing applied yet, or the current login window was closed),
        // any root passes this check, so the next notification rebuilds the window state.
        if (_applied == root)
        {
            // 重复通知直接忽略，幂等处理。
            StartupDiag.Line($"RootApply skip (same) target={root} main.IsVisible={_mainWindow.IsVisible} transient={(_transient is null ? "null" : $"{_transient.GetType().Name}/vis={_transient.IsVisible}")}");
            return;
        }
        // Captured before _transient is overwritten, so the previous login window can be closed
        // once the new target is up.
        var closing = _transient;
        StartupDiag.Line($"RootApply enter target={root} previousApplied={_applied} main.IsVisible={_mainWindow.IsVisible}");
        if (root == RootView.Main)
        {
            _transient = null;
            _adopt(_mainWindow);
            _mainWindow.Show();
            StartupDiag.Line($"RootApply Show main → IsVisible={_mainWindow.IsVisible}");
        }
        else
        {
            var login = _createLogin();
            _transient = login;
            _adopt(login);
            // When an older login window is closed at the end of a later Apply, _transient already
            // points elsewhere, so this handler leaves state alone. Only closing the current login
            // window clears it and resets _applied to null, which lets the same root be applied
            // again.
            login.Closed += (_, _) =>
            {
                if (ReferenceEquals(_transient, login))
                {
                    _transient = null;
                    _applied = default;
                }
            };
            login.Show();
            if (_mainWindow.IsVisible)
            {
                _mainWindow.Hide();
            }
        }
        _applied = root;
        // 旧窗只在新窗口已 Show 后关闭。
        if (closing is not null && !ReferenceEquals(closing, _transient))
        {
            closing.Close();
        }
    }

    /// <summary>应用当前 root 并返回应呈现的窗口；未完成初始 root 时也能返回被隐藏的主窗。</summary>
    public Window EnsureCurrentPresented()
    {
        if (!_disposed)
        {
            Apply();
        }
        return Current;
    }

    private void OnMainViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means every property may have changed, so it is handled like a
        // CurrentRoot change.
        if (e.PropertyName is null or nameof(MainViewModel.CurrentRoot))
        {
            Apply();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _mainViewModel.PropertyChanged -= OnMainViewModelPropertyChanged;
    }
}
