/*
 * Shows a captcha page inside an optional web view and passes its result to a callback. The web
 * view stays hidden behind a loading indicator until the page posts a ready message. Page messages
 * can resize the content host, reveal the page, or go to a CaptchaResultCoordinator. When the
 * coordinator accepts a message, the window closes. StartAsync injects document-start scripts
 * before it navigates, and closing the window notifies the coordinator and disposes the web view.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform.Web;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Login;

public partial class CaptchaDialog : Window
{
    /// <summary>
    /// Null when no web component is available; the constructor then shows an unavailable notice
    /// instead of a page.
    /// </summary>
    private readonly IAppWebView? _webView;
    private readonly Action<string>? _onResult;
    private readonly CaptchaResultCoordinator _coordinator;

    public CaptchaDialog()
    {
        InitializeComponent();
        SecondaryWindowChrome.InstallSheet(this, SheetHeader);
        // Created here so both constructors have a coordinator; with this constructor alone
        // _onResult stays null and a resolved token goes nowhere.
        _coordinator = new CaptchaResultCoordinator(OnResultResolved);
    }

    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "The captcha window owns the platform webview and disposes it when Closed fires.")]
    public CaptchaDialog(IAppWebView? webView, Uri? captchaUrl, Action<string> onResult) : this()
    {
        ArgumentNullException.ThrowIfNull(onResult);
        _webView = webView;
        _onResult = onResult;
        CloseButton.Click += (_, _) => Close();
        Closed += (_, _) => _coordinator.HandleClosed();

        if (_webView is not null)
        {
            _webView.EscapePressed += (_, _) => Close();
            // Hidden until the page reports ready, so the loading indicator shows instead of the
            // page while it is still being styled.
            if (_webView is Control webControl)
            {
                webControl.IsVisible = false;
                WebHost.Child = webControl;
            }
            // Height is applied before the ready check, so a ready message's height also sizes the
            // host; ready messages return early and never reach the coordinator.
            _webView.MessageReceived += (_, body) =>
            {
                if (CaptchaBridge.ExtractLayoutHeight(body) is { } layoutHeight)
                    CaptchaContentHost.Height = layoutHeight;
                if (CaptchaBridge.IsReadyMessage(body))
                {
                    RevealPage();
                    return;
                }
                if (_coordinator.HandleMessage(body))
                    Close();
            };
            // Not awaited, so the constructor returns while scripts are injected and navigation
            // starts.
            _ = StartAsync(captchaUrl);
            // Subscribed after the HandleClosed handler above, so the coordinator hears about the
            // close before the web view is disposed.
            Closed += (_, _) => (_webView as IDisposable)?.Dispose();
        }
        else
        {
            LoadingHost.IsVisible = false;
            UnavailableText.IsVisible = true;
            UnavailableText.Text = AppWebViewFactory.Capabilities.AuthenticatedPageBlockedNotice
                ?? L.T("网页组件未就绪，无法完成安全验证。");
        }
    }

    private void RevealPage()
    {
        LoadingHost.IsVisible = false;
        if (_webView is Control control)
            control.IsVisible = true;
    }

    private async Task StartAsync(Uri? captchaUrl)
    {
        if (_webView is null) return;
        // The shim depends on the message channel; null means no shim is injected.
        var shim = CaptchaBridge.ShimFor(_webView.MessageChannel);
        if (shim is not null)
            await _webView.InjectScriptOnDocumentStartAsync(shim).ConfigureAwait(true);

        // The page script reports the popup height plus 32 only after a click on the element with
        // id 'button'. The first successful post is the ready message; later posts happen only for
        // changes of 4 or more. Example: a 301.2-pixel popup gives ceil 302 + 32 = 334; a later
        // 336 differs by 2 and is skipped.
        await _webView.InjectScriptOnDocumentStartAsync("""
(() => {
  const readyType = 'talrovik-captcha-ready';
  const layoutType = 'talrovik-captcha-layout';
  const installStyle = () => {
    const style = document.createElement('style');
    style.textContent = `
      #aliyunCaptcha-mask { background: transparent !important; }
      #aliyunCaptcha-window-popup { top: 50% !important; }
      .aliyunCaptcha-top { display: none !important; }
      html, body { background: #fff !important; overflow: hidden !important; }
    `;
    (document.head || document.documentElement).appendChild(style);
  };
  if (document.head) installStyle();
  else document.addEventListener('DOMContentLoaded', installStyle, { once: true });

  const post = payload => {
    const message = JSON.stringify(payload);
    try {
      const handler = window.webkit?.messageHandlers?.captchaResult;
      if (handler) handler.postMessage(message);
      else if (window.chrome?.webview) window.chrome.webview.postMessage(message);
      else return false;
      return true;
    } catch (_) {
      return false;
    }
  };

  let triggered = false;
  let sent = false;
  let lastHeight = 0;
  let observed = null;
  let resizeObserver = null;
  const report = () => {
    if (!triggered) return;
    const popup = document.getElementById('aliyunCaptcha-window-popup');
    if (!popup) return;
    if (resizeObserver && popup !== observed) {
      observed = popup;
      resizeObserver.observe(popup);
    }
    const rect = popup.getBoundingClientRect();
    if (rect.height < 2) return;
    const height = Math.ceil(rect.height) + 32;
    if (!sent) {
      sent = post({ type: readyType, height });
      if (sent) lastHeight = height;
      return;
    }
    if (Math.abs(height - lastHeight) < 4) return;
    lastHeight = height;
    post({ type: layoutType, height });
  };
  resizeObserver = window.ResizeObserver ? new window.ResizeObserver(report) : null;
  document.addEventListener('click', event => {
    if (event.target?.id !== 'button') return;
    triggered = true;
    setTimeout(report, 0);
  }, true);
  setInterval(report, 500);
})();
""").ConfigureAwait(true);
        // Navigation comes last so both injected scripts run at the start of the captcha document.
        await _webView.NavigateAsync(captchaUrl).ConfigureAwait(true);
    }

    private void OnResultResolved(string token) => _onResult?.Invoke(token);
}
