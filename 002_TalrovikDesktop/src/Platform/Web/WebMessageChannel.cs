/*
 * Two channels web content can use to post messages to the host.
 */
namespace Talrovik.Desktop.Platform.Web;

public enum WebMessageChannel
{
    ChromeWebView,
    WebKitMessageHandler
}
