using Zalbelor.Net.Networking;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>Thumbnail and image fetching helpers shared by the viewers.</summary>
public static class ThumbImageLoader
{
    /// <summary>True for the service's own hosts, whose images need the signed-in request.</summary>
    public static bool IsAuthDomain(Uri url) => url.IsAbsoluteUri && InsecureRedirectUpgrade.IsOwnDomain(url.Host);
}
