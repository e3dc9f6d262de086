/*
 * Hosts a provider's authorization page in a top-level window and turns its callback into a
 * credential. The constructor wires web-view events to a ThirdPartyAuthCoordinator. Navigation
 * starts go to the coordinator, and a callback hit closes the window. Closed reports a
 * cancellation if nothing finished first. Without a web view, an unavailable notice replaces the
 * loading overlay.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Zalbelor.Net.Auth;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform.Web;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Login;

/// <summary>
/// 第三方登录载体：顶级窗口承载提供方页面，首个匹配回调地址的导航结束本次尝试。
/// </summary>
public partial class ThirdPartyAuthWindow : Window
{
    // 灰度环境下注入的 cookie 名。
    internal const string GrayCookieName = "GIVEMEFIVE";

    private readonly IAppWebView? _webView;
    private readonly ThirdPartyAuthCoordinator _coordinator;
    private readonly bool _grayEnvironment;

    /// <summary>
    /// Builds only the controls and the sheet chrome; the working overload chains to it before
    /// wiring anything.
    /// </summary>
    public ThirdPartyAuthWindow()
    {
        InitializeComponent();
        SecondaryWindowChrome.InstallSheet(this, SheetHeader);
    }

    public ThirdPartyAuthWindow(IAppWebView? webView,
                                Zalbelor.Net.Auth.ThirdPartyProvider provider,
                                Uri authorizeUrl,
                                Action<Zalbelor.Net.Auth.ThirdPartyCredential?> onFinished,
                                bool grayEnvironment = false) : this()
    {
        ArgumentNullException.ThrowIfNull(onFinished);

        _webView = webView;
        _grayEnvironment = grayEnvironment;
        _coordinator = new ThirdPartyAuthCoordinator(provider, onFinished);
        LocBindings.LocText(TitleText, () => L.F("{0}登录", L.T(provider.DisplayName())));
        LocBindings.Bind(this, TitleProperty, () => L.F("{0}登录", L.T(provider.DisplayName())));

        CloseButton.Click += (_, _) => Close();
        // Subscribed before any navigation starts, so closing by button, Escape or a callback hit
        // all reach the coordinator. After a callback hit, HandleClosed finds the attempt finished
        // and does nothing.
        Closed += (_, _) => _coordinator.HandleClosed();

        if (_webView != null)
        {
            _webView.EscapePressed += (_, _) => Close();
            // 加载完成前保持加载蒙层。
            _webView.NavigationCompleted += (_, _) => RevealPage();
            if (_webView is Control web)
            {
                // Stays hidden until the first NavigationCompleted calls RevealPage, keeping the
                // loading overlay in front.
                web.IsVisible = false;
                WebHost.Child = web;
            }
            _webView.NavigationStarting += (_, url) =>
            {
                if (_coordinator.HandleNavigationStarting(url))
                    Close();
            };
            // 新窗口请求不另开窗口，而是承载在本窗口内。
            _webView.NewWindowHandler = request =>
            {
                request.KeepInCurrentView = true;
                return Task.CompletedTask;
            };
            // Not awaited, so the constructor does not wait for cookie injection or the first
            // navigation.
            _ = StartAsync(authorizeUrl);
            // Registered after the coordinator's Closed handler, so the cancel report comes before
            // the web view is disposed.
            Closed += (_, _) => (_webView as IDisposable)?.Dispose();
        }
        else
        {
            LoadingHost.IsVisible = false;
            UnavailableText.IsVisible = true;
            UnavailableText.Text = AppWebViewFactory.Capabilities.AuthenticatedPageBlockedNotice
                                   ?? L.T("网页组件未就绪，无法完成第三方授权。");
        }
    }

    private void RevealPage()
    {
        LoadingHost.IsVisible = false;
        if (_webView is Control web) web.IsVisible = true;
    }

    private async Task StartAsync(Uri authorizeUrl)
    {
        if (_webView is null) return;
        // Injects the cookie before navigating, so the authorize request already carries it.
        if (_grayEnvironment)
            await _webView
                .InjectCookiesAsync(new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    [GrayCookieName] = "1"
                })
                .ConfigureAwait(true);
        await _webView.NavigateAsync(authorizeUrl).ConfigureAwait(true);
    }
}
