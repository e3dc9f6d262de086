using Avalonia.Controls;
using Talrovik.Desktop.Features.Main;
using Talrovik.Desktop.Platform.Web;

namespace Talrovik.Desktop.Features.Settings;

/// <summary>设置页里的网页（条款、隐私、帮助、最新动态）在应用内网页窗口中打开。</summary>
public sealed class AppWebWindowPresenter(AppServices services, Action<Window> present) : IWebPagePresenter
{
    public void Present(string title, Uri url)
    {
        (_, var webView) = AppWebViewFactory.Create();
        present(new AppWebWindow(title, url, services, webView));
    }
}
