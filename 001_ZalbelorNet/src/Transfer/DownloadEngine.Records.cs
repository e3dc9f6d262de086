/*
 * Declares private nested data types for the download engine: failure details, per-CDN strike
 * state, queued segment starts, a resolved URL with cookies and expiry, waiting-queue entries, and
 * a segment's HTTP response with redirect, cookie and range data.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Transfer;

/// <summary>115 下载引擎。</summary>
public sealed partial class DownloadEngine : IDisposable, INotifyPropertyChanged
{
    private sealed partial record PendingFailure(
        string Phase, int? Code, string? Category, int? Attempt, string? Underlying,
        string? Endpoint, int? SegIndex, string? SegRange, int? RetryCount, string? HttpOrigin, string? HttpBody,
        int? Redirects, int? CookieCount, int? CookieBytes, int? UrlAgeMs, int? ExpiresInMs, string? RequestRange);

    private sealed class CdnCircuitState
    {
        public int Strikes { get; set; }
        /// <summary>
        /// Task ids are compared ordinally, so keys differing only in letter case stay separate
        /// entries.
        /// </summary>
        public Dictionary<string, DateTime> RecentTasks { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real timestamp.
        /// </summary>
        public DateTime Until { get; set; } = DateTime.MinValue;
    }

    private sealed record PendingSegmentStart(
        string TaskId, DownloadSegment Segment, Uri Url, IReadOnlyDictionary<string, string> Cookies)
    {
        /// <summary>
        /// Built by SegKey from task id and segment index, so two starts for the same segment share
        /// one key.
        /// </summary>
        public string Key => SegKey(TaskId, Segment.Index);
    }

    /// <summary>
    /// ExpiresAt is nullable, so a URL can carry no expiry.
    /// </summary>
    private sealed record ActiveDownload(
        Uri Url, IReadOnlyDictionary<string, string> Cookies, DateTime FetchedAt, DateTime? ExpiresAt);

    private readonly record struct WaitingEntry(DateTime Added, string Id);

    private sealed record SegmentResponse(
        HttpResponseMessage Response, Uri FinalUri, int Redirects, string CookieHeader, string RangeHeader);
}
