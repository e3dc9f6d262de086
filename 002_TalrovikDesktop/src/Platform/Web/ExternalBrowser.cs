using System.Diagnostics;

namespace Talrovik.Desktop.Platform.Web;

/// <summary>Opens a web address in the system's browser.</summary>
public static class ExternalBrowser
{
    public static bool TryOpen(Uri url)
    {
        // Only http and https reach the opener. Any other scheme returns false and starts no
        // process.
        if (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps) return false;
        try
        {
            var opener = OperatingSystem.IsWindows() ? "explorer" : OperatingSystem.IsMacOS() ? "open" : "xdg-open";
            // The address goes in as one argument to a fixed opener with no shell in between.
            using var process = Process.Start(new ProcessStartInfo(opener, url.AbsoluteUri) { UseShellExecute = false });
            return process is not null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
