using System;

namespace Talrovik.Desktop.Features.Share;

/// <summary>
/// Open the share link through ExternalBrowser.
/// </summary>
public static class ShareUrlOpener
{
    public static void Open(Uri url)
    {
        // Fails fast on null before the platform browser call is reached.
        ArgumentNullException.ThrowIfNull(url);
        Talrovik.Desktop.Platform.Web.ExternalBrowser.TryOpen(url);
    }
}
