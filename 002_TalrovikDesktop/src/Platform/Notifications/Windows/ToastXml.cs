/*
 * Builds toast XML as a string. It holds an optional protocol launch attribute, an optional app
 * logo image, title and body text, and a silent audio element when sound is off. Text and URIs go
 * through SecurityElement.Escape, which replaces characters such as <, & and quotes with XML
 * entities.
 */
using System.Security;
using System.Text;

namespace Talrovik.Desktop.Platform.Notifications.Windows;

/// Windows Toast XML 构建与安全转义。纯函数，无 WinRT 依赖。
public static class ToastXml
{
    public static string Build(SystemNotification notification, string imagePath = null)
    {
        ArgumentNullException.ThrowIfNull(notification);

        var sb = new StringBuilder();
        sb.Append("<toast");
        if (!string.IsNullOrEmpty(notification.LaunchUri))
        {
            sb.Append(" activationType=\"protocol\" launch=\"")
              .Append(SecurityElement.Escape(notification.LaunchUri))
              .Append('"');
        }
        sb.Append("><visual><binding template=\"ToastGeneric\">");
        string imageSrc = ImageSrc(imagePath);
        if (imageSrc is not null)
        {
            sb.Append("<image placement=\"appLogoOverride\" src=\"")
              .Append(imageSrc)
              .Append("\"/>");
        }

        sb.Append("<text>").Append(SecurityElement.Escape(notification.Title)).Append("</text>");
        sb.Append("<text>").Append(SecurityElement.Escape(notification.Body)).Append("</text>");
        sb.Append("</binding></visual>");
        if (!notification.PlaySound)
        {
            sb.Append("<audio silent=\"true\"/>");
        }

        sb.Append("</toast>");
        return sb.ToString();
    }

    private static string ImageSrc(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath)) return null;
        try
        {
            return SecurityElement.Escape(new Uri(Path.GetFullPath(imagePath), UriKind.Absolute).AbsoluteUri);
        }
        catch (Exception e) when (e is ArgumentException or UriFormatException or PathTooLongException or NotSupportedException)
        {
            return null;
        }
    }
}
