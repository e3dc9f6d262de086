namespace Zalbelor.Net.Networking;

/// <summary>
/// The one place that reads the <c>TALROVIK_SERVER</c> setting. When it names a base URL (for example
/// <c>http://127.0.0.1:5115</c>), every absolute URL on one of the service's own domains is sent there
/// instead, as <c>{base}/_h/{original host}{original path and query}</c>, so that a local replacement
/// server can route by the original host. Unset, URLs are left as they are.
/// </summary>
public static class HostOverride
{
    public static readonly Uri? Server = Uri.TryCreate(Environment.GetEnvironmentVariable("TALROVIK_SERVER"),
        UriKind.Absolute, out var server) ? server : null;

    public static Uri Apply(Uri url)
    {
        if (Server is null || !url.IsAbsoluteUri || !InsecureRedirectUpgrade.IsOwnDomain(url.Host)) return url;
        var scheme = url.Scheme is "wss" or "ws" ? (Server.Scheme == Uri.UriSchemeHttps ? "wss" : "ws") : Server.Scheme;
        return new Uri($"{scheme}://{Server.Authority}/_h/{url.Host}{url.PathAndQuery}{url.Fragment}");
    }

    public static string Apply(string url) =>
        Server is not null && Uri.TryCreate(url, UriKind.Absolute, out var parsed) ? Apply(parsed).ToString() : url;
}
