using System.Net.Http.Headers;

namespace Zalbelor.Net.Video.Play;

/// <summary>How a video is to be played.</summary>
public abstract record PlaybackSource
{
    private PlaybackSource() { }

    /// <summary>The transcoded HLS master playlist.</summary>
    public sealed record Hls(Uri Url) : PlaybackSource;

    /// <summary>The original file, decoded by the player core.</summary>
    public sealed record OriginFFmpeg(Uri Url) : PlaybackSource;

    /// <summary>Not transcoded yet and no playable original: poll the transcode queue.</summary>
    public sealed record NeedTranscodeWait(Uri QueueUrl) : PlaybackSource;

    /// <summary>The only way to play it is a level the account lacks.</summary>
    public sealed record UpgradeRequired : PlaybackSource;
}

/// <summary>Chooses the playback source from the play info and the wanted definition.</summary>
public static class PlaybackDecision
{
    public static PlaybackSource ResolvePlaybackSource(VideoPlayInfo info, bool wantOrigin, string? ext)
    {
        ArgumentNullException.ThrowIfNull(info);
        // The original is playable when a link exists and the account's level allows it (no access
        // entry means no gate).
        Uri? origin = info.OriginAccess is { Allowed: false } ? null : info.OriginFileUrl ?? info.DownloadUrl;
        bool isDisc = string.Equals(ext, "iso", StringComparison.OrdinalIgnoreCase);
        if (wantOrigin || isDisc)
        {
            if (origin != null) return new PlaybackSource.OriginFFmpeg(origin);
            if (!isDisc && info.VideoUrl != null && info.OriginAccess is not { Allowed: false }) return new PlaybackSource.Hls(info.VideoUrl);
            return new PlaybackSource.UpgradeRequired();
        }
        if (info.VideoUrl != null) return new PlaybackSource.Hls(info.VideoUrl);
        if (origin != null) return new PlaybackSource.OriginFFmpeg(origin);
        if (info.QueueUrl != null) return new PlaybackSource.NeedTranscodeWait(info.QueueUrl);
        return new PlaybackSource.UpgradeRequired();
    }
}

/// <summary>
/// Tells an audio (SACD) disc image from a video one by its master TOC: a SACD image carries the
/// signature "SACDMTOC" at the start of sector 510.
/// </summary>
public sealed class DiscImageProbe : IDisposable
{
    private const long SacdTocOffset = 510L * 2048;
    private static readonly byte[] SacdSignature = "SACDMTOC"u8.ToArray();
    private readonly HttpClient _http = new();

    public async Task<DiscImageKind> IdentifyAsync(Uri url, IReadOnlyDictionary<string, string>? headers, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(name, value);
        request.Headers.Range = new RangeHeaderValue(SacdTocOffset, SacdTocOffset + SacdSignature.Length - 1);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // A server that ignores Range sends the whole image; the signature is then read at its offset.
        var at = response.StatusCode == System.Net.HttpStatusCode.PartialContent ? 0 : SacdTocOffset;
        return body.Length >= at + SacdSignature.Length && body.AsSpan((int)at, SacdSignature.Length).SequenceEqual(SacdSignature)
            ? DiscImageKind.Sacd
            : DiscImageKind.Video;
    }

    public void Dispose() => _http.Dispose();
}
