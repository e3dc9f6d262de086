namespace Talrovik.Desktop.Features.FamilyShare;

/// <summary>The share-intent pages of the social sites an invite can be posted to.</summary>
public static class SocialShareLink
{
    /// <summary>The site's share page for the link and its text; null for a site it does not know.</summary>
    public static Uri? Url(string host, string link, string text)
    {
        var (u, t) = (Uri.EscapeDataString(link), Uri.EscapeDataString(text));
        return host switch
        {
            "weibo" => new Uri($"https://service.weibo.com/share/share.php?url={u}&title={t}"),
            "qzone" => new Uri($"https://sns.qzone.qq.com/cgi-bin/qzshare/cgi_qzshare_onekey?url={u}&title={t}&summary={t}"),
            _ => null,
        };
    }
}
