/*
 * Shows a titled web page inside a secondary sheet window, with a header button that opens the
 * same address in the external browser. When a web view is supplied, it stays hidden behind the
 * loading host until its navigation completes, Escape inside the page closes the window, and
 * closing the window disposes the view if it is disposable. Without a web view, the loading host
 * is replaced by a notice that points to the browser button.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform.Web;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Login;

/// <summary>
/// 站内网页,右上角「在浏览器中打开」用外部浏览器打开。
/// </summary>
public partial class InfoPageWindow : Window
{
    private readonly IAppWebView? _webView;

    public InfoPageWindow()
    {
        InitializeComponent();
        // The parameterless constructor only builds the XAML and chrome; the other constructor
        // chains to it before wiring buttons and content.
        SecondaryWindowChrome.InstallSheet(this, SheetHeader);
    }

    public InfoPageWindow(string title, Uri url, IAppWebView? webView = null)
        : this()
    {
        this.LocTitle(title);
        TitleText.LocText(title);
        _webView = webView;
        CloseButton.Click += (_, _) => Close();
        OpenInBrowserButton.Click += (_, _) => TryOpenInBrowser(url);
        if (_webView is not null)
        {
            _webView.EscapePressed += (_, _) => Close();
            _webView.NavigationCompleted += (_, _) => RevealPage();
            if (_webView is Control control)
            {
                // The view is kept invisible so the loading host shows until NavigationCompleted
                // calls RevealPage.
                control.IsVisible = false;
                WebHost.Child = control;
            }
            // Navigation is started without awaiting so the constructor returns at once; the
            // returned task is discarded.
            _ = StartAsync(url);
            Closed += (_, _) => (_webView as IDisposable)?.Dispose();
        }
        else
        {
            LoadingHost.IsVisible = false;
            UnavailableText.IsVisible = true;
            // A platform-specific notice from the factory's capabilities takes precedence over the
            // generic localized text.
            UnavailableText.Text = AppWebViewFactory.Capabilities.AuthenticatedPageBlockedNotice ?? L.T("网页组件未就绪，请点「在浏览器中打开」。");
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

    private async Task StartAsync(Uri url)
    {
        if (_webView is null)
        {
            return;
        }
        // ConfigureAwait(true) resumes on the captured UI context.
        await _webView.NavigateAsync(url).ConfigureAwait(true);
    }

    private static void TryOpenInBrowser(Uri url)
    {
        ExternalBrowser.TryOpen(url);
    }
}
