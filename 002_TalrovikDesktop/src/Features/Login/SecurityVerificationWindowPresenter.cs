/*
 * Shows a captcha dialog on the UI thread and returns the token it reports, or null when the user
 * closes it or a dialog is already open. _dialog blocks a second dialog, and one
 * TaskCompletionSource is completed by whichever of the token callback or Closed fires first.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Talrovik.Desktop.Platform.Web;

namespace Talrovik.Desktop.Features.Login;

/// <summary>
/// 安全验证窗展示器：在 UI 线程弹出 <see cref="CaptchaDialog"/>，返回验证得到的 token；
/// 用户关窗或已有窗口在显示时返回 null。
/// </summary>
public sealed class SecurityVerificationWindowPresenter
{
    private readonly Func<Window?> _owner;
    /// <summary>
    /// Set while a dialog is open and cleared only in the Closed handler.
    /// </summary>
    private CaptchaDialog? _dialog;

    // 供测试读取当前窗口状态。
    internal CaptchaDialog? CurrentDialog => _dialog;

    public SecurityVerificationWindowPresenter(Func<Window?> owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
    }

    // 所有 UI 工作切回 UI 线程执行。
    public Task<string?> PresentAsync(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);

        return Dispatcher.UIThread.InvokeAsync(() => PresentOnUiAsync(url));
    }

    private Task<string?> PresentOnUiAsync(Uri url)
    {
        if (_dialog is not null)
        {
            // 已有窗口在显示：直接返回 null。
            return Task.FromResult<string?>(null);
        }

        // Asynchronous continuations keep awaiting code from running inside the dialog callback or
        // the Closed handler.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var (_, wv) = AppWebViewFactory.Create(false);
        var dialog = new CaptchaDialog(wv, url, token => tcs.TrySetResult(token));
        _dialog = dialog;
        dialog.Topmost = true;
        var owner = _owner();
        // A missing or hidden owner is not used, so the dialog centres on the screen instead.
        if (owner is null || !owner.IsVisible)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        dialog.Closed += (_, _) =>
        {
            _dialog = null;
            // 用户关窗视作返回 null。
            tcs.TrySetResult(null);
        };

        Console.Error.WriteLine("[risk-911] 弹出安全验证窗");
        OwnedWindowPresenter.PresentIndependent(dialog, owner is not null && owner.IsVisible ? owner : null);
        dialog.Activate();
        return tcs.Task;
    }
}
