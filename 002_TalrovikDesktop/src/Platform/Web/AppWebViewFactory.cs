using Avalonia.Controls;

namespace Talrovik.Desktop.Platform.Web;

/// <summary>Makes the platform's web view: WebKitGTK on Linux; none where no engine is usable.</summary>
public static class AppWebViewFactory
{
    private static WebCapabilities? _capabilities;

    public static WebCapabilities Capabilities => _capabilities ??=
        OperatingSystem.IsLinux() ? WebKitGtkAppWebView.DetectCapabilities() : WebCapabilities.None;

    /// <summary>The view as a control to place (Runtime) and as the web API (View); both null without an engine.</summary>
    public static (Control? Runtime, IAppWebView? View) Create(bool inPrivate = false)
    {
        if (!OperatingSystem.IsLinux() || !Capabilities.Available) return (null, null);
        var view = new WebKitGtkAppWebView(inPrivate && WebKitGtkAppWebView.SupportsPrivateSession);
        return (view, view);
    }
}
