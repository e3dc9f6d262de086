/*
 * Chooses whether WebKitGTK input goes to the web view or its top-level window.
 */
namespace Talrovik.Desktop.Platform.Web;

internal enum WebKitGtkInputTarget
{
    WebView,
    Toplevel
}
