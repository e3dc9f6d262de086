/*
 * Describes one downloadable file by name, size, URL, CDN cookies, an optional expected SHA-1 and
 * whether the URL is an intermediate redirect, and compares these by value. ExpiresAt reads the
 * link's expiry from its t query parameter. A separate struct reads per-link and per-user
 * connection limits from the c and uc query parameters.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Transfer;

public readonly record struct DownloadLinkLimits(int PerLink, int PerUser)
{
    public const int MaxPerUser = 16;
    public static DownloadLinkLimits Fallback => new(2, 8);
    /// <summary>
    /// A missing, non-numeric or non-positive c or uc falls back to 2 and 8; uc is then capped at
    /// 16, so uc=20 gives 16, while c has no cap.
    /// </summary>
    public static DownloadLinkLimits Parse(Uri? url)
    {
        if (url is null) return Fallback;
        var query = System.Web.HttpUtility.ParseQueryString(url.Query);
        int? Opt(string name) => int.TryParse(query[name], out var v) && v > 0 ? v : null;
        return new(Opt("c") ?? Fallback.PerLink, Math.Min(Opt("uc") ?? Fallback.PerUser, MaxPerUser));
    }
}

public sealed class DownloadInfo : IEquatable<DownloadInfo>
{
    public string FileName { get; }
    public long FileSize { get; }
    public Uri Url { get; }
    public IReadOnlyDictionary<string, string> CdnCookies { get; }
    public string? ExpectedSha1 { get; }
    public bool IsIntermediate { get; }

    /// <summary>
    /// Name, URL and cookies are checked for null; size and the expected hash are stored without
    /// checks.
    /// </summary>
    public DownloadInfo(string fileName, long fileSize, Uri url, IReadOnlyDictionary<string, string> cdnCookies, bool isIntermediate = false, string? expectedSha1 = null)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(cdnCookies);
        FileName = fileName;
        FileSize = fileSize;
        Url = url;
        CdnCookies = cdnCookies;
        IsIntermediate = isIntermediate;
        ExpectedSha1 = expectedSha1;
    }

    /// <summary>从 CDN 地址的 t 查询参数解析出链接过期时间(UTC):缺失或无法解析时为 null。</summary>
    public DateTime? ExpiresAt
    {
        get
        {
            if (IsIntermediate) return null; // 中转 302 是接口域名，上层 302 才是 CDN t 参数
            // A relative URL is treated as having no query, so it yields null.
            var query = Url.IsAbsoluteUri ? Url.Query : string.Empty;
            // An empty query or a bare "?" has no pairs to read.
            if (query.Length <= 1) return null;
            foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=', StringComparison.Ordinal);
                // The key must be exactly "t", case-sensitive and not URL-decoded, and the first
                // such pair decides the result even if it fails to parse.
                if (eq > 0 && pair.AsSpan(0, eq).SequenceEqual("t".AsSpan()))
                {
                    // Zero, negative, non-numeric or too-large values return null, so
                    // FromUnixTimeSeconds never receives an out-of-range value.
                    if (!long.TryParse(pair.AsSpan(eq + 1), out var epoch) || epoch <= 0
                        || epoch > DateTimeOffset.MaxValue.ToUnixTimeSeconds()) return null;
                    return DateTimeOffset.FromUnixTimeSeconds(epoch).UtcDateTime;
                }
            }
            return null;
        }
    }

    public bool Equals(DownloadInfo? other)
    {
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;

        // Cookies are compared as unordered key/value sets, so the same pairs in a different order
        // are still equal.
        return FileName == other.FileName &&
               FileSize == other.FileSize &&
               Url == other.Url &&
               IsIntermediate == other.IsIntermediate &&
               ExpectedSha1 == other.ExpectedSha1 &&
               CdnCookies.Count == other.CdnCookies.Count &&
               CdnCookies.All(pair => other.CdnCookies.TryGetValue(pair.Key, out var v) && v == pair.Value);
    }

    public override bool Equals(object? obj) => Equals(obj as DownloadInfo);
    public override int GetHashCode()
    {
        // XOR of per-pair hashes does not depend on enumeration order, which keeps equal objects
        // with differently ordered cookies on the same hash.
        var dictHash = 0;
        foreach (var kvp in CdnCookies)
            dictHash = unchecked(dictHash ^ HashCode.Combine(kvp.Key, kvp.Value));
        return HashCode.Combine(FileName, FileSize, Url, IsIntermediate, ExpectedSha1, dictHash);
    }
}
