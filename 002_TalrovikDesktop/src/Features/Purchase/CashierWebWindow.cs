/*
 * Shows a payment cashier web page in an owned desktop window. Callers can close it right away or
 * once the page's post flow has settled. Present builds the web view and window, runs the caller's
 * callback on Closed, and shows it against the owner. CloseWhenSettled starts a wait and returns
 * at once; the wait ends after at most 20 seconds.
 */
namespace Talrovik.Desktop.Features.Purchase;

using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Talrovik.Desktop.Features.Main;
using Talrovik.Desktop.Platform.Web;

/// <summary>内嵌收银台网页窗口。</summary>
public sealed class CashierWebWindow : IPurchaseCashierWindow
{
    private readonly AppWebWindow _window;

    /// <summary>等待支付流程结束的最长时间。</summary>
    internal static readonly TimeSpan SettleTimeout = TimeSpan.FromSeconds(20);

    internal CashierWebWindow(AppWebWindow window) => _window = window;

    /// <summary>打开 1000×720 的收银台窗口，关闭时回调 <paramref name="onClosed"/>。</summary>
    public static CashierWebWindow Present(
        Uri url, IReadOnlyDictionary<string, string>? form, AppServices services,
        Window owner, string title, Action onClosed)
    {
        ArgumentNullException.ThrowIfNull(services);
        var (_, web) = AppWebViewFactory.Create(true);
        var window = new AppWebWindow(title, url, services, web, false, form)
        {
            Width = 1000,
            Height = 720,
            MinWidth = 720,
            MinHeight = 520,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        window.Closed += (_, _) => onClosed();
        OwnedWindowPresenter.Present(window, owner);
        return new CashierWebWindow(window);
    }

    public void Close()
    {
        try
        {
            _window.Close();
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// The task is discarded, so the caller neither waits for it nor observes its exceptions.
    /// </summary>
    public void CloseWhenSettled() => _ = CloseWhenSettledAsync();

    private async Task CloseWhenSettledAsync()
    {
        // Whichever finishes first, the settled flow or the 20-second delay, ends the wait, and
        // Close runs in both cases; ConfigureAwait(true) resumes on the captured context before
        // closing.
        _ = await Task.WhenAny(_window.PostFlowSettled, Task.Delay(SettleTimeout)).ConfigureAwait(true);
        Close();
    }
}
