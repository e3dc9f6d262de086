using System.Net.Http;

namespace Zalbelor.Net.Networking;

/// <summary>
/// Follows redirects manually and upgrades insecure redirect targets on the service's own domains.
/// Design: the HttpClient's built-in redirect following is disabled (AllowAutoRedirect=false), redirects are walked manually,
/// and a 3xx "Location" pointing at an http:// URL on an own domain is upgraded to https:// before the request is re-issued.
/// Two hard constraints:
///  - Upgrade only. Only the scheme http is rewritten to https; an existing https Location is never downgraded to
///    http, and the host itself is never changed.
///  - Own domains only. Upgrade occurs only when the host equals a domain in OwnDomains or is a subdomain of one
///    (suffix match on a "." boundary) — third-party redirects are never touched.
/// </summary>
public static class InsecureRedirectUpgrade
{
    /// <summary>
    /// Own domains eligible for upgrade.
    /// </summary>
    public static readonly string[] OwnDomains = ["115.com", "115cdn.net", "115rc.com", "115cdnrc.com"];

    /// <summary>
    /// Safety cap on the redirect chain: at most 5 hops, preventing a malformed response from endlessly bouncing around.
    /// </summary>
    public const int MaxHops = 5;

    /// <summary>
    /// Whether this is an own domain: equals an entry in OwnDomains or is a subdomain of one (host ends with ".domain").
    /// Null/empty/foreign hosts → false.
    /// </summary>
    public static bool IsOwnDomain(string? host)
    {
        if (string.IsNullOrEmpty(host)) return false;
        foreach (var domain in OwnDomains)
        {
            // The dot boundary means "a.<domain>" matches while "x<domain>" does not. The
            // comparison ignores case, so mixed-case hosts still match.
            if (string.Equals(host, domain, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// If the URL is http:// on an own domain, returns a copy switched to https (port reset to the scheme default);
    /// otherwise returns the same object. Never touches an existing https / third-party / relative URL.
    /// </summary>
    public static Uri Upgraded(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        // Relative URLs have no scheme or host, so they are returned untouched, as are https and
        // any other scheme.
        if (!url.IsAbsoluteUri || !string.Equals(url.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) || !IsOwnDomain(url.Host))
            return url;
        return new UriBuilder(url) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri;
    }

    /// <summary>
    /// The redirect target of one HTTP response (absolute URL), or null for a non-redirect response / missing Location.
    /// Covers 301/302/303/307/308; a relative Location is resolved against requestUrl (null if it cannot be resolved).
    /// </summary>
    public static Uri? RedirectTarget(HttpResponseMessage response, Uri requestUrl)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(requestUrl);
        var status = (int)response.StatusCode;
        // 300 and 304 are not treated as redirects and come back as ordinary responses.
        if (status is not (301 or 302 or 303 or 307 or 308)) return null;
        var location = response.Headers.Location;
        if (location is null) return null;
        if (location.IsAbsoluteUri) return location;
        return Uri.TryCreate(requestUrl, location, out var resolved) ? resolved : null;
    }

    /// <summary>
    /// Walk the redirect chain manually: each hop, if the 3xx target is an upgradeable own-domain http://, replace it
    /// with https:// and re-issue the request (requestFactory creates a fresh HttpRequestMessage for each URL; the
    /// superseded redirect response is disposed here). The HttpClient must be constructed with AllowAutoRedirect=false.
    /// After MaxHops follows, the last received response is returned as-is; a redirect whose target cannot be upgraded
    /// is returned as-is too (the caller handles Location). The returned response should be disposed by the caller.
    /// </summary>
    public static async Task<HttpResponseMessage> SendFollowingAsync(
        HttpClient client, Uri url, Func<Uri, HttpRequestMessage> requestFactory, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(requestFactory);
        var current = url;
        for (var hop = 0; ; hop++)
        {
            // A fresh message is needed on each hop because HttpClient refuses to send the same
            // HttpRequestMessage twice.
            var req = requestFactory(current);
            var response = await client.SendAsync(req, ct).ConfigureAwait(false);
            var target = RedirectTarget(response, current);
            // With MaxHops 5 the loop issues at most six requests: the original plus five followed
            // redirects.
            if (target is null || hop >= MaxHops) return response;
            var upgraded = Upgraded(target);
            // Only a target on https within an own domain after upgrading continues the walk. Any
            // other scheme or host stops it.
            if (!string.Equals(upgraded.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || !IsOwnDomain(upgraded.Host)) return response; // Not upgradeable → returned as is
            // The superseded redirect is disposed before the next send. Only the returned response
            // belongs to the caller.
            response.Dispose();
            current = upgraded;
        }
    }
}
