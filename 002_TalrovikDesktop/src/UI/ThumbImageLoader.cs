/*
 * Adds the signed-in session's CdnCookieHeader as a Cookie header, only for absolute URLs whose
 * host passes InsecureRedirectUpgrade.IsOwnDomain; a missing app instance or session, or an empty
 * cookie, adds nothing, and a null request throws.
 */
using Zalbelor.Net.Networking;

namespace Talrovik.Desktop.UI;

/// <summary>Image requests to the service's own hosts carry the signed-in session's cookies.</summary>
public static class ThumbImageLoader
{
    public static bool IsAuthDomain(Uri url) => url.IsAbsoluteUri && InsecureRedirectUpgrade.IsOwnDomain(url.Host);

    public static void AttachAuthCookie(HttpRequestMessage request, Uri url)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!IsAuthDomain(url)) return;
        var cookie = AppServices.Instance?.SessionStore.Session?.CdnCookieHeader;
        if (!string.IsNullOrEmpty(cookie)) request.Headers.TryAddWithoutValidation("Cookie", cookie);
    }
}
