/*
 * Recognizes talrovik URIs and sorts them into routes by host. TryParse accepts trimmed absolute
 * URIs whose scheme is talrovik. Classify maps the host to third-party auth, quick upload or
 * download, comparing both scheme and host ignoring case.
 */
namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// <c>talrovik:</c> scheme 的辨識與路線分類。
/// </summary>
public static class TalrovikUri
{
    public const string Scheme = "talrovik";

    public const string ThirdPartyAuthHost = "third-party-auth";
    public const string QuickUploadHost = "quickupload";
    public const string DownloadHost = "download";

    /// <summary>判斷網址是否為 <c>talrovik:</c> scheme。</summary>
    public static bool IsTalrovik(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        return string.Equals(url.Scheme, Scheme, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>依 host 分類路線，不解碼內文。</summary>
    public static TalrovikUriRoute Classify(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        if (!IsTalrovik(url)) return TalrovikUriRoute.NotTalrovik;
        if (string.Equals(url.Host, ThirdPartyAuthHost, StringComparison.OrdinalIgnoreCase))
            return TalrovikUriRoute.ThirdPartyAuth;
        if (string.Equals(url.Host, QuickUploadHost, StringComparison.OrdinalIgnoreCase))
            return TalrovikUriRoute.QuickUpload;
        if (string.Equals(url.Host, DownloadHost, StringComparison.OrdinalIgnoreCase))
            return TalrovikUriRoute.Download;
        // A talrovik URI with any other host, or none, is Unknown rather than NotTalrovik.
        return TalrovikUriRoute.Unknown;
    }

    /// <summary>解析為絕對 URI，且 scheme 為 <c>talrovik:</c> 時才成功。</summary>
    public static bool TryParse(string? value, out Uri? url)
    {
        url = null;
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Relative strings fail here, so "download" alone is rejected, and url stays null on every
        // failure.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? parsed)) return false;
        if (!IsTalrovik(parsed)) return false;
        url = parsed;
        return true;
    }
}
