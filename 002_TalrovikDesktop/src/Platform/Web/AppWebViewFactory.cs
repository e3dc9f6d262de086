using Avalonia.Controls;

namespace Talrovik.Desktop.Platform.Web;

/// <summary>
/// Makes the platform's web view. WebKitGtkAppWebView is not in the build yet (its WebKitGtkInterop
/// table is missing), so no engine is offered and the windows show their "open in browser" notice.
/// </summary>
public static class AppWebViewFactory
{
    public static WebCapabilities Capabilities { get; } = WebCapabilities.None;

    /// <summary>The view as a control to place (Runtime) and as the web API (View); both null without an engine.</summary>
    public static (Control? Runtime, IAppWebView? View) Create(bool inPrivate = false) => (null, null);
}
