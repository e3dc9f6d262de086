/*
 * Shows a web page inside an Avalonia window, signed in with the app's session. Once the web view
 * is ready, the window sets the user agent, injects the session cookies and navigates, keeping the
 * view hidden behind a loading panel until a navigation completes. Present keeps one shared
 * window, closing the previous one, and page popups are moved into adopted child windows tracked
 * in a static list. An optional POST flow loads a blank page on the target's origin, submits a
 * hidden form from it, follows one cashier link and may render a local result card.
 * PostFlowSettled completes when that flow ends, when it was never armed, or when the window
 * closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Zalbelor.Net.Purchase;
using Talrovik.Desktop.Platform.Web;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Main;

public partial class AppWebWindow : Window
{
    /// <summary>
    /// Window opened by Present. The closed handler clears it only while it still points at the
    /// closing window.
    /// </summary>
    private static AppWebWindow? _shared;
    /// <summary>
    /// Static list shared by all instances. The title handler checks it, so only adopted popups
    /// take the page's document title.
    /// </summary>
    private static readonly List<AppWebWindow> Popups = new();
    private readonly IAppWebView? _webView;
    private Uri? _pageUrl;
    /// <summary>
    /// Set to 0 or 1. The NavigationCompleted handler reads and resets it atomically, so a value of
    /// 1 skips exactly one reveal.
    /// </summary>
    private int _suppressNextReveal;
    /// <summary>
    /// Always settled with TrySetResult, so the constructor, the POST flow and HandleClosed can
    /// each complete it without throwing.
    /// </summary>
    private readonly TaskCompletionSource _postFlowSettled = new();

    /// <summary>
    /// Empty document loaded at the target's origin, so the injected form is submitted from a page
    /// on that origin.
    /// </summary>
    internal const string BlankSubmitHostHtml = "<!doctype html><html><head><meta charset=\"utf-8\"></head><body></body></html>";

    /// <summary>
    /// The main constructor chains here first and then replaces this default title.
    /// </summary>
    public AppWebWindow()
    {
        InitializeComponent();
        ApplyExtendedTitleBar();
        Title = Localization.L.T("115生活");
        TitleText.Text = Title;
    }

    /// <summary>
    /// On macOS it returns before changing anything, which leaves the native title bar in place.
    /// </summary>
    private void ApplyExtendedTitleBar()
    {
        if (OperatingSystem.IsMacOS())
        {
            return;
        }

        ExtendedTitleBar.Apply(this);
        var buttons = new WindowControlsView();
        buttons.Attach(this);
        WindowButtonsHost.Children.Add(buttons);

        TitleBar.PointerPressed += (_, e) =>
        {
            if (!e.Handled && e.GetCurrentPoint(TitleBar).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        };
        TitleBar.DoubleTapped += (_, e) =>
        {
            // Double-tapping a button inside the title bar must not toggle maximize.
            if (e.Handled || TitleBarGestures.HitsInteractiveControl(e.Source, TitleBar))
            {
                return;
            }

            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        };
        // Applied once now, then again whenever OffScreenMargin or WindowState changes, so the
        // content margin follows the current value.
        ApplyOffScreenMargin();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == OffScreenMarginProperty || e.Property == WindowStateProperty)
            {
                ApplyOffScreenMargin();
            }
        };
    }

    private void ApplyOffScreenMargin()
    {
        if (Content is Control content)
        {
            content.Margin = OffScreenMargin;
        }
    }

    /// <summary>
    /// With adoptOnly the window only prepares identity and never navigates by itself. With
    /// postForm it runs the POST flow instead of a plain navigation.
    /// </summary>
    public AppWebWindow(
        string title,
        Uri url,
        AppServices services,
        IAppWebView? webView,
        bool adoptOnly = false,
        IReadOnlyDictionary<string, string>? postForm = null) : this()
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(services);

        Title = title;
        TitleText.Text = title;
        _pageUrl = url;
        _webView = webView;

        ReloadButton.Click += (_, _) => ReloadAsync();
        OpenInBrowserButton.Click += (_, _) => OpenCurrentInBrowser();
        UnavailableOpenBrowserButton.Click += (_, _) => OpenCurrentInBrowser();
        Closed += (_, _) => HandleClosed(services);

        // In these cases StartPostAsync never runs, so the task is settled now to keep awaiters of
        // PostFlowSettled from hanging.
        if (postForm is null || adoptOnly || _webView is not Control)
        {
            _postFlowSettled.TrySetResult();
        }

        if (_webView is Control control)
        {
            // Stays hidden until a NavigationCompleted calls RevealPage.
            control.IsVisible = false;
            WebHost.Child = control;
            WireWebView(_webView, services);
            if (!adoptOnly)
            {
                if (postForm is null)
                {
                    _ = StartAsync(_webView, services, url);
                }
                else
                {
                    _ = StartPostAsync(_webView, services, url, postForm);
                }
            }
            else
            {
                // These tasks are discarded, so their exceptions are not observed here.
                _ = PrepareIdentityAsync(_webView, services, url);
            }
        }
        else
        {
            ShowUnavailable();
        }
    }

    public static AppWebWindow Present(string title, Uri url, AppServices services, Window? owner)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The previous window is closed before the new one is assigned, so Present leaves one
        // shared window.
        _shared?.Close();
        (_, IAppWebView? webView) = AppWebViewFactory.Create();
        var window = new AppWebWindow(title, url, services, webView);
        _shared = window;
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_shared, window))
            {
                _shared = null;
            }
        };
        OwnedWindowPresenter.Present(window, owner);

        return window;
    }

    /// <summary>
    /// Refreshes the user profile once the window has closed.
    /// </summary>
    internal static Task RefreshAfterCloseAsync(AppServices services)
    {
        // HandleClosed discards this task, so a failed refresh is not observed.
        return services.RefreshUserProfileAsync();
    }

    /// <summary>Official VIP purchase URL, with optional in-page anchor.</summary>
    public static Uri VipPurchaseUrl(string? anchor) =>
        new(anchor is null
            ? "https://115.com/life/mine/vip"
            : "https://115.com/life/mine/vip#" + anchor);

    private void WireWebView(IAppWebView webView, AppServices services)
    {
        webView.WindowCloseRequested += (_, _) => Close();
        webView.NavigationCompleted += (_, _) =>
        {
            // Exchange returns the old flag and leaves it at 0. Only the completion that finds 1
            // is skipped.
            if (Interlocked.Exchange(ref _suppressNextReveal, 0) == 0)
            {
                RevealPage();
            }
        };
        webView.DocumentTitleChanged += (_, pageTitle) =>
        {
            if (!string.IsNullOrWhiteSpace(pageTitle) && Popups.Contains(this))
            {
                Title = pageTitle;
                TitleText.Text = pageTitle;
            }
        };
        // window.open() from within the page is adopted by a new popup window.
        webView.NewWindowHandler = request =>
        {
            // No window is created here. The web view layer calls this factory when it adopts the
            // new window.
            request.AdoptByNewWindowAsync = () => AdoptPopupAsync(request, services);
            return Task.CompletedTask;
        };
    }

    /// <summary>
    /// Returns null if no view can be created, or if the new view never becomes ready. The popup
    /// falls back to the opener's title and URL, and to a 1000x700 size unless the request gives
    /// one.
    /// </summary>
    private async Task<IAppWebView?> AdoptPopupAsync(WebNewWindowRequest request, AppServices services)
    {
        (_, IAppWebView? childView) = AppWebViewFactory.Create();
        if (childView is null)
        {
            return null;
        }

        var popup = new AppWebWindow(
            Title ?? Localization.L.T("115生活"),
            _pageUrl ?? new Uri("https://115.com"),
            services,
            childView,
            adoptOnly: true)
        {
            Width = request.Width ?? 1000,
            Height = request.Height ?? 700,
            MinWidth = 480,
            MinHeight = 360,
        };
        Popups.Add(popup);
        OwnedWindowPresenter.Present(popup, this);

        return await childView.WaitUntilReadyAsync() ? childView : null;
    }

    /// <summary>Completes when the post-and-follow flow has ended — settled, failed, or never
    /// armed.</summary>
    public Task PostFlowSettled => _postFlowSettled.Task;

    /// <summary>POST-and-follow: land on a blank same-origin host, auto-submit a real form
    /// POST, follow the cashier link once, and render a local result card for the
    /// outcome.</summary>
    private async Task StartPostAsync(IAppWebView webView, AppServices services, Uri url, IReadOnlyDictionary<string, string> form)
    {
        if (!await PrepareIdentityAsync(webView, services, url))
        {
            _postFlowSettled.TrySetResult();
            return;
        }

        // The form posts from a page on the POST target's origin, so both go through HostOverride.
        url = Zalbelor.Net.Networking.HostOverride.Apply(url);
        // One follow for the whole flow: once set, later pages are only checked for a result.
        int followed = 0;
        int stage = 0; // 0 submitting on blank host, 1 on 115's page, 2 following a link
        webView.NavigationCompleted += async (_, _) =>
        {
            // Captured before the first await because submitOnce or a follow can change stage
            // while this handler is suspended.
            var stageAtEntry = stage;
            var startedFollow = false;
            try
            {
                var raw = await webView.ExecuteScriptAsync("document.body ? document.body.innerText : ''");
                var text = ScriptResultToText(raw);

                // Trace: the blank host completes at stage 0, and submitOnce then moves stage to
                // 1. The form response, at stage 1, has a cashier link, so stage becomes 2 and
                // there is no settle. The followed page, at stage 2, settles.
                if (Volatile.Read(ref followed) == 0 && PaymentResponseParser.CashierLandingUrl(text) is { } next)
                {
                    Volatile.Write(ref followed, 1);
                    stage = 2;
                    startedFollow = true;
                    await webView.NavigateAsync(next);
                    return;
                }

                if (PaymentResponseParser.CashierResult(text) is { } page)
                {
                    // The card's own navigation completes later and reaches this handler again.
                    // TrySetResult makes that repeat settle harmless.
                    await webView.NavigateToStringAsync(BuildCashierResultHtml(page));
                }
            }
            catch (Exception)
            {
                // Detection is best-effort; the page itself is already visible.
            }
            finally
            {
                if (stageAtEntry >= 1 && !startedFollow)
                {
                    // Terminal hop (the result card, or any page with no further link) — the
                    // flow is over. A hop that follows a further link defers this to the
                    // follow's own terminal hop.
                    _postFlowSettled.TrySetResult();
                }
            }
        };

        // An empty form means a plain navigation at stage 1, so its first completed page already
        // ends the flow unless that page yields a link.
        if (form.Count == 0)
        {
            stage = 1;
            await webView.NavigateAsync(url);
            return;
        }

        var origin = new Uri(url.GetLeftPart(UriPartial.Authority) + "/");
        int submitted = 0;
        EventHandler? submitOnce = null;
        submitOnce = (_, _) =>
        {
            // Atomic guard, so the form is submitted only once even if completions overlap.
            if (Interlocked.Exchange(ref submitted, 1) != 0)
            {
                return;
            }

            // First hop lands on the blank submit host: post the form from there.
            webView.NavigationCompleted -= submitOnce;
            stage = 1;
            // The task is not awaited. The submit's navigation reaches the main handler with stage
            // already at 1.
            webView.ExecuteScriptAsync(BuildAutoSubmitFormScript(url, form));
        };
        webView.NavigationCompleted += submitOnce;

        // Set before the blank host loads, so that page stays hidden and the form's response
        // reveals the view.
        _suppressNextReveal = 1;
        await webView.NavigateToStringAsync(BlankSubmitHostHtml, origin);
    }

    /// <summary>JS that inserts a fully-encoded real &lt;form&gt; POST to
    /// <paramref name="url"/> and submits it. Values are JSON-string encoded,
    /// so quotes, slashes and non-ASCII characters are escaped by the encoder rather
    /// than ad-hoc replacement.</summary>
    internal static string BuildAutoSubmitFormScript(Uri url, IReadOnlyDictionary<string, string> form)
    {
        // Fields are sorted by ordinal key, so the same form always yields the same script. For
        // example {b, a} emits a before b.
        var script = new System.Text.StringBuilder();
        script.Append("(function(){var f=document.createElement('form');f.method='post';f.acceptCharset='utf-8';f.action=")
            .Append(JsString(url.ToString()))
            .Append(';');
        foreach (var (key, value) in form.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            script.Append("var i=document.createElement('input');i.type='hidden';i.name=")
                .Append(JsString(key))
                .Append(";i.value=")
                .Append(JsString(value))
                .Append(";f.appendChild(i);");
        }

        script.Append("document.body.appendChild(f);f.submit();})();");
        return script.ToString();
    }

    /// <summary>
    /// JSON serialization produces a quoted JavaScript string literal, and the default encoder also
    /// escapes characters such as &lt; and &amp;.
    /// </summary>
    private static string JsString(string value) =>
        System.Text.Json.JsonSerializer.Serialize(value);

    /// <summary>
    /// Script results may come back as JSON-encoded string literals. Unwind one
    /// encoding layer; "null" maps to null.
    /// </summary>
    internal static string? ScriptResultToText(string? raw)
    {
        // Examples: "\"hi\"" gives hi, "null" gives null, " 42 " is returned untrimmed, and a
        // malformed quoted literal falls back to raw.
        if (raw is null)
        {
            return null;
        }

        var trimmedScriptResult = raw.Trim();
        if (trimmedScriptResult.Length >= 2 && trimmedScriptResult[0] == '"')
        {
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<string>(trimmedScriptResult);
            }
            catch (System.Text.Json.JsonException)
            {
                return raw;
            }
        }

        return trimmedScriptResult == "null" ? null : raw;
    }

    /// <summary>Local result page shown in place of a dead-end error surface.</summary>
    internal static string BuildCashierResultHtml(CashierResultPage page)
    {
        // & is replaced first, so the entities added by the later replacements are not escaped a
        // second time.
        static string Esc(string s) => s
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);

        var title = page.Success ? Localization.L.T("支付成功") : Localization.L.T("支付未完成");
        // Without a message the card has no detail paragraph.
        var detail = page.Message is { } message ? $"<p>{Esc(message)}</p>" : "";
        var hint = Localization.L.T("可关闭此窗口，返回客户端查看结果");
        return "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + Esc(title) + "</title>" +
            "<style>body{margin:0;font-family:-apple-system,\"PingFang SC\",\"Microsoft YaHei\",sans-serif;" +
            "background:#f5f6f8;color:#1f2329;display:flex;align-items:center;justify-content:center;" +
            "min-height:100vh}.card{background:#fff;border-radius:12px;padding:40px 48px;text-align:center;" +
            "box-shadow:0 2px 12px rgba(0,0,0,.06);max-width:520px}.icon{width:56px;height:56px;" +
            "border-radius:50%;margin:0 auto 16px;color:#fff;font-size:30px;line-height:56px}" +
            ".ok{background:#21c35b}.bad{background:#f5222d}h1{font-size:20px;margin:0 0 12px;font-weight:600}" +
            "p{margin:0;font-size:14px;color:#646a73;line-height:1.6}.hint{margin-top:20px;font-size:12px;" +
            "color:#8f959e}</style></head><body><div class=\"card\"><div class=\"icon " +
            (page.Success ? "ok" : "bad") + "\">" + (page.Success ? "✓" : "!") + "</div><h1>" + Esc(title) +
            "</h1>" + detail + "<p class=\"hint\">" + Esc(hint) + "</p></div></body></html>";
    }

    /// <summary>
    /// If preparation fails, the unavailable panel is already showing and no navigation happens.
    /// </summary>
    private async Task StartAsync(IAppWebView webView, AppServices services, Uri url)
    {
        if (!await PrepareIdentityAsync(webView, services, url))
        {
            return;
        }

        await webView.NavigateAsync(url);
    }

    /// <summary>
    /// Returns false only when the view never becomes ready. Cookies are injected only if the
    /// session holds at least one.
    /// </summary>
    private async Task<bool> PrepareIdentityAsync(IAppWebView webView, AppServices services, Uri url)
    {
        if (!await webView.WaitUntilReadyAsync())
        {
            ShowUnavailable();
            return false;
        }

        await webView.SetUserAgentAsync(services.ClientInfo.UserAgent);
        if (services.SessionStore.Session?.Cookies is { Count: > 0 } cookies)
        {
            await webView.InjectCookiesAsync(cookies, CookieDomainFor(url));
        }

        return true;
    }

    /// <summary>Parent cookie domain for cookie injection, so injected cookies
    /// reach every subdomain of the site.</summary>
    internal static string CookieDomainFor(Uri url)
    {
        var labels = url.Host.ToLowerInvariant().Split('.', StringSplitOptions.RemoveEmptyEntries);
        return labels.Length < 2 ? ".115.com" : "." + string.Join('.', labels[^2..]);
    }

    /// <summary>
    /// Reloads if the view has a current URL, otherwise navigates to the initial page. Does nothing
    /// when there is no view.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (_webView is null)
        {
            return;
        }

        if (_webView.CurrentUrl is not null)
        {
            await _webView.ReloadAsync();
        }
        else if (_pageUrl is not null)
        {
            await _webView.NavigateAsync(_pageUrl);
        }
    }

    private void RevealPage()
    {
        LoadingHost.IsVisible = false;
        if (_webView is Control control)
        {
            control.IsVisible = true;
        }
    }

    private void ShowUnavailable()
    {
        LoadingHost.IsVisible = false;
        UnavailablePanel.IsVisible = true;
        // Uses the platform's notice when one exists, otherwise the localized default text.
        UnavailableText.Text = AppWebViewFactory.Capabilities.AuthenticatedPageBlockedNotice
            ?? Localization.L.T("网页组件未就绪。");
    }

    private void OpenCurrentInBrowser()
    {
        // Prefers the page the view is currently on over the URL the window opened with.
        var url = _webView?.CurrentUrl ?? _pageUrl;
        if (url is not null)
        {
            ExternalBrowser.TryOpen(url);
        }
    }

    private void HandleClosed(AppServices services)
    {
        // Removing the window from Popups, settling the flow and disposing the view come before
        // the profile refresh starts.
        Popups.Remove(this);
        _postFlowSettled.TrySetResult();
        (_webView as IDisposable)?.Dispose();
        _pageUrl = null;
        _ = RefreshAfterCloseAsync(services);
    }
}
