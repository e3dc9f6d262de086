using System.Text;
using System.Text.Json;
using Zalbelor.Net.Crypto;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Transfer;

/// <summary>
/// Download-address resolution.
/// Addresses are fetched through the encrypted `POST /files/download` call; the returned
/// URL may still need the intermediate 302 → final CDN URL step before it can be downloaded.
/// </summary>
public sealed class DownloadService
{
    /// <summary>
    /// Current batch size: starts at <see cref="DefaultBatchSize"/> and shrinks when a
    /// chunk comes back oversized, unless pinned.
    /// </summary>
    public int BatchSize
    {
        get { lock (_batchLock) return _currentBatchSize; }
    }

    /// <summary>
    /// Explicit override — or null to re-enable adaptation. Meant for a caller/UI to pin a
    /// known-good size rather than discovering it by error response. A pinned size is
    /// clamped to 1..<see cref="MaxBatchPickCodes"/>; unpinning keeps the current size.
    /// </summary>
    public void PinBatchSize(int? size)
    {
        lock (_batchLock)
        {
            if (size is { } pinned)
            {
                // Out-of-range values are clamped rather than rejected, e.g. 0 becomes 1 and 80
                // becomes 50.
                _currentBatchSize = Math.Clamp(pinned, 1, MaxBatchPickCodes);
                _batchSizePinned = true;
            }
            else
            {
                _batchSizePinned = false;
            }
        }
    }

    /// <summary>When non-null, every outbound download-resolution request (see
    /// <see cref="FetchDownloadInfosAsync"/>'s <c>files/download</c> POST) enters the
    /// limiter first (see <see cref="Networking.RequestRateLimiter"/>).</summary>
    public Networking.RequestRateLimiter? RateLimiter { get; }

    public DownloadService(
        Networking.ApiClient client,
        IM115Codec? m115 = null,
        IEc115Codec? ec115 = null,
        Networking.RequestRateLimiter? rateLimiter = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
        _m115 = m115 ?? new StubM115Codec();
        _ec115 = ec115;
        RateLimiter = rateLimiter;
        // Drop one-time download cookies left over in the stored session.
        HashSet<string> staleOneTimeNames = _client.SessionStore.Session?.Cookies.Keys
            .Where(Session.IsOneTimeDownloadCookieName)
            .ToHashSet(StringComparer.Ordinal)
            ?? new HashSet<string>();
        _client.SessionStore.RemoveCookies(staleOneTimeNames);
    }

    /// <summary>
    /// Maximum <c>pick_codes</c> accepted by <c>POST /files/download</c>.
    /// </summary>
    public const int MaxBatchPickCodes = 50;

    /// <summary>Initial batch size.</summary>
    public const int DefaultBatchSize = 15;

    /// <summary>Code reported when an intermediate address answers with a failure that carries no code of its own: the address is treated as expired.</summary>
    public const int IntermediateExpiredCode = 990002;

    private const string DownloadUrl = "https://webapi.115.com/files/download";
    private const string PlaintextFormContentType = "application/x-www-form-urlencoded; charset=utf-8";
    private readonly Networking.ApiClient _client;
    private readonly IM115Codec _m115;
    private readonly IEc115Codec? _ec115;

    private const int MaxBatchShrinks = 3;
    private readonly Lock _batchLock = new();
    private int _currentBatchSize = DefaultBatchSize;
    private bool _batchSizePinned;

    /// <summary>
    /// Trims the codes and drops empty ones and duplicates; the remaining codes keep caller order.
    /// </summary>
    public static IReadOnlyList<string> Normalized(IEnumerable<string> pickCodes)
    {
        ArgumentNullException.ThrowIfNull(pickCodes);
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<string> result = [];
        foreach (string? raw in pickCodes)
        {
            string? code = raw?.Trim();
            if (!string.IsNullOrEmpty(code) && seen.Add(code))
                result.Add(code);
        }
        return result;
    }

    /// <summary>
    /// Resolves download addresses for multiple pick codes with adaptive chunking: starts at <see cref="BatchSize"/>, shrinks (3 times max) when a chunk comes back oversized, and carries forward a smaller size for the rest of this call and future calls on the same instance. Per-item failure doesn't fail the whole call — each code reports its own error. A code rejected for account authorization (70005) inside a multi-code chunk is retried on its own.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, DownloadInfoResult>> FetchDownloadInfosAsync(
        IEnumerable<string> pickCodes,
        CancellationToken ct = default)
    {
        IReadOnlyList<string> requested = Normalized(pickCodes);
        Dictionary<string, DownloadInfoResult> results = new(StringComparer.Ordinal);
        if (requested.Count == 0)
            return results;

        List<string> remaining = [.. requested];
        int shrinks = 0;
        while (remaining.Count > 0)
        {
            // The size is read again on each pass, so a shrink made by this call or by a
            // concurrent call applies to the very next chunk.
            int size = BatchSize;
            List<string> chunk = [.. remaining.Take(size)];
            try
            {
                foreach (KeyValuePair<string, DownloadInfoResult> entry in await FetchChunkAsync(chunk, ct).ConfigureAwait(false))
                    results[entry.Key] = entry.Value;
                // Codes are removed only after the chunk succeeds; on a shrink they stay at the
                // head of the list and are sent again in smaller chunks.
                remaining.RemoveRange(0, chunk.Count);
            }
            catch (ApiException error) when (IsBatchTooLarge(error, chunk.Count) && size > 1 && shrinks < MaxBatchShrinks)
            {
                shrinks++;
                ShrinkBatchSize(size);
                // Only a real shrink lowers the size below the one that failed; if the size is
                // pinned, or another call already shrank it further, nothing drops and retrying
                // the same chunk would fail the same way, so the error is rethrown.
                if (BatchSize >= size)
                    throw; // pinned batch size — no safe retry, surface the error
            }
        }
        return results;
    }

    /// <summary>
    /// A decoding failure counts as "too large" only for multi-code chunks; for a single code there
    /// is nothing left to split, so it surfaces as is.
    /// </summary>
    private static bool IsBatchTooLarge(ApiException error, int itemCount)
        => error.Kind == ApiErrorKind.Http && error.Code is 413 or 502 or 504
            || itemCount > 1 && error.Kind == ApiErrorKind.Decoding;

    private void ShrinkBatchSize(int failedAt)
    {
        lock (_batchLock)
        {
            // A failure at a size larger than the current one comes from a concurrent call that
            // started before an earlier shrink; halving it would raise the shared size, so it is
            // ignored. Example: current 7, failedAt 15 leaves 7; failedAt 7 gives 3.
            if (_batchSizePinned || failedAt > _currentBatchSize) return;
            // Halves with a floor of 1, e.g. 15 → 7 → 3 → 1, which is why three shrinks are enough
            // to reach single codes from the default.
            _currentBatchSize = Math.Max(1, failedAt / 2);
        }
    }

    private async Task<IReadOnlyDictionary<string, DownloadInfoResult>> FetchChunkAsync(List<string> codes, CancellationToken ct)
    {
        BatchResponse outcome;
        try
        {
            outcome = await RequestDownloadInfosAsync(codes, ct).ConfigureAwait(false);
        }
        catch (ApiException error) when (IsFileLevelCode(error))
        {
            // A file-level code fails the whole request. A single-code chunk already knows
            // which file caused it — a multi-code chunk can't tell which, so bisect to isolate
            // it rather than failing every other file in the chunk over one bad code.
            if (codes.Count == 1)
                return new Dictionary<string, DownloadInfoResult>(StringComparer.Ordinal) { [codes[0]] = DownloadInfoResult.Failed(error) };
            // Bisection costs about 2·log2(n) extra requests per bad code, e.g. 15 codes take at
            // most 8 levels of halving down to single codes. The whole chunk goes through one
            // request, so the left half finishes before the right half starts.
            int mid = codes.Count / 2;
            IReadOnlyDictionary<string, DownloadInfoResult> left = await FetchChunkAsync([.. codes.Take(mid)], ct).ConfigureAwait(false);
            IReadOnlyDictionary<string, DownloadInfoResult> right = await FetchChunkAsync([.. codes.Skip(mid)], ct).ConfigureAwait(false);
            Dictionary<string, DownloadInfoResult> merged = new(left, StringComparer.Ordinal);
            foreach (KeyValuePair<string, DownloadInfoResult> entry in right)
                merged[entry.Key] = entry.Value;
            return merged;
        }

        Dictionary<string, DownloadInfoResult> results = new(StringComparer.Ordinal);
        List<string> needsSingleRetry = [];
        foreach (string code in codes)
        {
            // A response for one code may key its address by an empty string rather than by the
            // code; that fallback is accepted only when the chunk has exactly one code, so it is
            // never matched to the wrong file.
            DownloadAddress? address = outcome.Addresses.TryGetValue(code, out DownloadAddress? exact)
                ? exact
                : codes.Count == 1 && outcome.Addresses.TryGetValue(string.Empty, out DownloadAddress? single)
                    ? single
                    : null;
            if (address is not null)
                results[code] = DownloadInfoResult.Succeeded(ToDownloadInfo(address, outcome.CdnCookies, outcome.IsBatchResponse));
            else if (outcome.Failures.TryGetValue(code, out ApiException? failure))
            {
                // A code rejected for account authorization (70005) in a multi-code batch is
                // retried on its own rather than marked unavailable right away.
                if (codes.Count > 1 && IsBatchAuthorizationCode(failure))
                    needsSingleRetry.Add(code);
                else
                    results[code] = DownloadInfoResult.Failed(failure);
            }
            else
                results[code] = DownloadInfoResult.Failed(ApiException.Server(70004, "获取下载地址失败"));
        }

        // Retries run after the loop so that every other code in the chunk already has its result;
        // a retry that fails replaces the placeholder with that code's own result.
        foreach (string code in needsSingleRetry)
        {
            try
            {
                foreach (KeyValuePair<string, DownloadInfoResult> entry in await FetchChunkAsync([code], ct).ConfigureAwait(false))
                    results[entry.Key] = entry.Value;
            }
            catch (Exception error)
            {
                // The original batch failure for the code is preferred over the retry's exception,
                // because the retry's error may be unrelated, such as network or cancellation.
                results[code] = DownloadInfoResult.Failed(
                    outcome.Failures.TryGetValue(code, out ApiException? failure)
                        ? failure
                        : error as ApiException ?? ApiException.Server(70004, "获取下载地址失败"));
            }
        }
        return results;
    }

    /// <summary>File-level server codes (50030–50032, 70004, 70005) that fail the whole batch that carried them.</summary>
    private static bool IsFileLevelCode(ApiException error)
        => error.Kind == ApiErrorKind.Server && error.Code is >= 50030 and <= 50032 || error.Kind == ApiErrorKind.Server && error.Code is 70004 or 70005;

    /// <summary>Account-level auth failure (70005) — applies to one code, not necessarily its siblings.</summary>
    private static bool IsBatchAuthorizationCode(ApiException error)
        => error.Kind == ApiErrorKind.Server && error.Code == 70005;

    /// <summary>
    /// Resolves a download address for a subtitle track. When the source names its video's pick code, the track is looked up again in the video's current subtitle list so a fresh address is used. The file size is unknown and reported as 0.
    /// </summary>
    public async Task<DownloadInfo> FetchSubtitleDownloadInfoAsync(
        Video.SubtitleDownloadSource source,
        CancellationToken ct = default)
    {
        Video.SubtitleTrack track = source.Track;
        if (source.VideoPickCode.Length > 0)
        {
            (Video.SubtitleTrack? returned, IReadOnlyList<Video.SubtitleTrack> all) =
                await new Video.VideoSubtitleService(_client)
                    .SubtitlesAsync(source.VideoPickCode, ct).ConfigureAwait(false);
            // Match by SHA-1 and type, or by id, title and type when the track has no SHA-1.
            Video.SubtitleTrack? live = (returned is null
                    ? all
                    : all.Append(returned))
                .FirstOrDefault(candidate => source.Track.Sha1.Length > 0
                    ? string.Equals(candidate.Sha1, source.Track.Sha1, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(candidate.Type, source.Track.Type, StringComparison.OrdinalIgnoreCase)
                    : candidate.Sid == source.Track.Sid
                        && candidate.Title == source.Track.Title
                        && string.Equals(candidate.Type, source.Track.Type, StringComparison.OrdinalIgnoreCase));
            // The stored track may be stale; only the video's current list is trusted, and a track
            // missing from it is reported as a missing file rather than falling back to the old
            // address.
            track = live ?? throw ApiException.Server(70004, "字幕文件不存在");
        }
        if (track.Url is not { IsAbsoluteUri: true } url
            || url.Scheme is not ("http" or "https"))
            throw ApiException.Server(70004, "获取字幕下载地址失败");
        // The file name comes from the original source track, not the refreshed one, so the saved
        // name stays stable even when the live track's title differs.
        return new DownloadInfo(
            source.Track.DownloadFileName, 0, url, new Dictionary<string, string>(),
            false, track.Sha1.Length == 0 ? null : track.Sha1);
    }

    /// <summary>
    /// Resolves the download address for one pick code.
    /// The returned URL may still be an intermediate — resolve it with <see cref="ResolveIntermediateAsync"/>.
    /// </summary>
    public async Task<DownloadInfo> FetchDownloadInfoAsync(string pickCode, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pickCode);
        // Use the shared batch path for the one-code case too: it keeps cookies parsed off
        // this request's own response headers, not a process-wide jar that a racing
        // concurrent download could overwrite.
        BatchResponse outcome = await RequestDownloadInfosAsync(new[] { pickCode }, ct).ConfigureAwait(false);
        // If the code and the empty key both fail, the first address is taken, since this request
        // carried only one code. The non-null check is only there to allow the assignment inside
        // the condition.
        if (outcome.Addresses.TryGetValue(pickCode, out DownloadAddress? address)
            || outcome.Addresses.TryGetValue(string.Empty, out address)
            || outcome.Addresses.Count > 0 && (address = outcome.Addresses.Values.First()) is not null)
            return ToDownloadInfo(address!, outcome.CdnCookies, outcome.IsBatchResponse);
        throw outcome.Failures.TryGetValue(pickCode, out ApiException? failure)
            ? failure
            : ApiException.Server(70004, "获取下载地址失败");
    }

    /// <summary>
    /// Sends one encrypted <c>files/download</c> POST and decodes its addresses, failures and cookies.
    /// </summary>
    private async Task<BatchResponse> RequestDownloadInfosAsync(IReadOnlyList<string> pickCodes, CancellationToken ct)
    {
        // With no session, user id 0 is passed to the body builder.
        long userId = _client.SessionStore.Session?.UserId ?? 0;
        bool ec115Enabled = _client.Options.Ec115Enabled;
        byte[] key1;
        // key1 is produced while the body is built and has to be kept for decoding this request's
        // response; it is tied to this one request.
        TransportBody body = TransportCipher.BuildDownloadBody(_m115, _ec115, ec115Enabled, userId, pickCodes, out key1);
        Endpoint endpoint = body.KecToken is { } token
            ? Endpoint.PostRaw(
                DownloadUrl,
                body.Body,
                "application/x-www-form-urlencoded",
                new Dictionary<string, string>
                {
                    ["k_ec"] = token,
                })
            : Endpoint.PostRaw(DownloadUrl, body.Body, PlaintextFormContentType);
        // This is a direct raw POST, not an `Operation`, so nothing else automatically enters
        // the limiter for it (see Networking.RequestRateLimiter's doc).
        if (RateLimiter is { } limiter)
            await limiter.AcquireAsync(ct).ConfigureAwait(false);
        (byte[] data, HttpResponseMessage response) outcome;
        // Rate limiting can show up either as a transport error or inside the decoded body, so
        // both try blocks tell the limiter before rethrowing.
        try
        {
            outcome = await _client.RawResponseAsync(endpoint, ct).ConfigureAwait(false);
        }
        catch (ApiException error) when (error.IsRateLimited)
        {
            RateLimiter?.NotifyRateLimited();
            throw;
        }
        // Cookies come from this response's own Set-Cookie headers.
        try
        {
            DownloadBatchOutcome decoded = TransportCipher.DecodeDownloadResponseBatch(
                _ec115, ec115Enabled, _m115, outcome.data, key1);
            Dictionary<string, string> cookies = new(StringComparer.Ordinal);
            foreach ((string name, string value) in SetCookieParser.Parse(outcome.response))
                cookies[name] = value;
            return new BatchResponse(decoded.Addresses, decoded.Failures, cookies, decoded.IsBatchResponse);
        }
        catch (ApiException error) when (error.IsRateLimited)
        {
            RateLimiter?.NotifyRateLimited();
            throw;
        }
        finally
        {
            // The response is disposed only after Set-Cookie headers have been parsed from it.
            outcome.response.Dispose();
        }
    }

    /// <summary>
    /// Builds a GET for a download URL carrying the client's user agent and the session's
    /// CDN cookies, plus any extra cookies in name order.
    /// </summary>
    public HttpRequestMessage AuthorizedRequest(Uri url, IReadOnlyDictionary<string, string>? extraCookies = null)
    {
        ArgumentNullException.ThrowIfNull(url);
        HttpRequestMessage request = new(HttpMethod.Get, HostOverride.Apply(url));
        request.Headers.TryAddWithoutValidation("User-Agent", _client.ClientInfo.UserAgent);
        // Session CDN cookies come first. Extra cookies follow in ordinal name order, so the same
        // inputs always give the same header, e.g. "a=1; b=2".
        string cookieHeader = _client.SessionStore.Session?.CdnCookieHeader ?? string.Empty;
        if (extraCookies is not null)
            foreach ((string name, string value) in extraCookies.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                cookieHeader = cookieHeader.Length == 0 ? name + "=" + value : $"{cookieHeader}; {name}={value}";
        if (cookieHeader.Length > 0)
            request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
        return request;
    }

    /// <summary>
    /// Resolves a <c>Zalbelor.Net.Transfer.DownloadInfo</c> whose <c>IsIntermediate</c> is true into its final CDN URL.
    /// </summary>
    public async Task<DownloadInfo> ResolveIntermediateAsync(DownloadInfo info, HttpClient client, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(client);
        if (!info.IsIntermediate)
            return info;

        using HttpRequestMessage request = AuthorizedRequest(info.Url);
        using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        // Read the body either way: an intermediate URL that no longer answers 302 is
        // reported from its body, and the body is logged when it can't be understood.
        byte[] body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        int code = (int)response.StatusCode;
        if (code is >= 300 and <= 399 && response.Headers.Location is { } location)
        {
            // A relative Location is resolved against the intermediate URL.
            Uri resolved = location.IsAbsoluteUri ? location : new Uri(info.Url, location);
            // Cookies from the redirect response override the earlier CDN cookies that have the
            // same name.
            Dictionary<string, string> cookies = new(info.CdnCookies, StringComparer.Ordinal);
            foreach ((string name, string value) in SetCookieParser.Parse(response))
                cookies[name] = value;
            return new DownloadInfo(info.FileName, info.FileSize, _client.IntranetRewritten(resolved), cookies, false, info.ExpectedSha1);
        }
        if (response.IsSuccessStatusCode)
        {
            try
            {
                ApiEnvelope<EmptyData> envelope = ApiEnvelope<EmptyData>.Parse(body);
                if (!envelope.State)
                {
                    int failedCode = envelope.Code;
                    // Some failure envelopes give no top-level code and put it under msg_code; it
                    // is only looked at when the top-level code is 0.
                    if (failedCode == 0)
                        using (JsonDocument document = JsonDocument.Parse(body))
                            if (document.RootElement.TryGetProperty("msg_code", out JsonElement nested) && nested.TryGetInt32(out int inner))
                                failedCode = inner;
                    // A failure without any code is treated as an expired intermediate address.
                    if (failedCode == 0)
                        failedCode = IntermediateExpiredCode;
                    throw ApiException.FromCode(failedCode, envelope.Message ?? (failedCode == IntermediateExpiredCode ? "下载地址已过期，请重新获取" : "获取最终下载地址失败"));
                }
            }
            catch (ApiException error) when (error.Kind != ApiErrorKind.Decoding)
            {
                throw;
            }
        }
        // At most 300 bytes are logged, with line breaks flattened so the trace stays on one line.
        // Only header names are logged, never their values, which keeps cookie values out of the
        // trace.
        string text = Encoding.UTF8.GetString(body.AsSpan(0, Math.Min(body.Length, 300))).Replace('\r', ' ').Replace('\n', ' ');
        string headers = string.Join(',', response.Headers.Select(h => h.Key).Concat(response.Content.Headers.Select(h => h.Key)).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase));
        System.Diagnostics.Trace.WriteLine($"换取最终地址失败 HTTP {(int)response.StatusCode} host={info.Url.Host} " +
            $"响应头=[{headers}] body=「{text}」");
        throw response.IsSuccessStatusCode
            ? ApiException.Decoding("中间地址未返回 302：" + text)
            : ApiException.Http((int)response.StatusCode, text);
    }

    /// <summary>
    /// Session cookies, plus any extra ones, as secure cookies with path <c>/</c> for each
    /// CDN domain — for seeding a download client's cookie jar.
    /// </summary>
    public IReadOnlyList<System.Net.Cookie> AuthCookies(IReadOnlyDictionary<string, string>? extra = null)
    {
        // With no session, only the extra cookies are used. Extra cookies override session cookies
        // of the same name.
        Dictionary<string, string> merged = new(_client.SessionStore.Session?.Cookies ?? EmptyCookies, StringComparer.Ordinal);
        if (extra is not null)
            foreach ((string name, string value) in extra)
                merged[name] = value;
        List<System.Net.Cookie> cookies = [];
        // Every cookie is repeated for each of the four domains, so n cookies give 4·n entries.
        foreach (string domain in CdnDomains)
            foreach ((string name, string value) in merged)
                cookies.Add(new(name, value, "/", domain) { Secure = true });
        return cookies;
    }

    private DownloadInfo ToDownloadInfo(DownloadAddress address, IReadOnlyDictionary<string, string>? cdnCookies, bool isIntermediate = false)
        => new(
            address.FileName,
            address.FileSize,
            _client.IntranetRewritten(new Uri(address.Url, UriKind.Absolute)),
            cdnCookies ?? EmptyCookies,
            isIntermediate,
            address.ExpectedSha1);

    private static readonly IReadOnlyDictionary<string, string> EmptyCookies = new Dictionary<string, string>();

    private static readonly string[] CdnDomains = [".115.com", ".115cdn.net", ".115rc.com", ".115cdnrc.com"];

    private sealed record BatchResponse(
        IReadOnlyDictionary<string, DownloadAddress> Addresses,
        IReadOnlyDictionary<string, ApiException> Failures,
        IReadOnlyDictionary<string, string> CdnCookies,
        bool IsBatchResponse);
}
