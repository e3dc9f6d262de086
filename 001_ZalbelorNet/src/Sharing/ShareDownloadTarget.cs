namespace Zalbelor.Net.Sharing;

/// <summary>
/// Resolved download target for a shared file (URL + optional CDN cookies).
/// </summary>
public sealed record ShareDownloadTarget(
    Uri Url,
    IReadOnlyDictionary<string, string> CdnCookies,
    string? Sha1);
