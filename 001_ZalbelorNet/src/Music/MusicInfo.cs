/*
 * Fetches a track's metadata by pick code from the audio-info endpoint and turns the JSON reply
 * into a MusicMetadata. MetadataAsync builds the query, sends it through the shared ApiClient, and
 * passes the raw bytes to Decode. Decode deserializes into private records that mirror the wire
 * shape, then maps them onto the public type. Malformed JSON, a false state flag or missing data
 * all yield an empty MusicMetadata, so the caller keeps its own title. MusicMetadata overrides
 * equality so that silence lists compare by content.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Music;

/// <summary>Pure-silence span(s) declared by the server, in seconds.</summary>
public readonly record struct SilenceSegment(double Start, double End);

/// <summary>Structured track metadata from <c>/files/audio_info</c>.
/// <para>
/// On failure this holds the empty value (never an exception) so the caller
/// can keep the file's own name as the display title.
/// </para></summary>
public sealed record MusicMetadata
{
    public string? Title { get; init; }
    public string? Artist { get; init; }
    public string? Album { get; init; }
    public string? Lyric { get; init; }
    public Uri? CoverUrl { get; init; }

    /// <summary>Pure-silence segments (seconds) declared by the track; empty when unknown.</summary>
    public IReadOnlyList<SilenceSegment> SilenceSegments { get; init; } = Array.Empty<SilenceSegment>();

    /// <summary>
    /// Synthesized record equality would compare SilenceSegments by reference, so this compares the
    /// lists element by element; two decodes of the same reply are then equal.
    /// </summary>
    public bool Equals(MusicMetadata? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Title == other.Title
            && Artist == other.Artist
            && Album == other.Album
            && Lyric == other.Lyric
            && CoverUrl == other.CoverUrl
            && SilenceSegments.SequenceEqual(other.SilenceSegments);
    }

    /// <summary>
    /// Each segment is mixed in order, matching the ordered comparison in Equals, so equal
    /// instances always hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Title);
        hash.Add(Artist);
        hash.Add(Album);
        hash.Add(Lyric);
        hash.Add(CoverUrl);
        foreach (var segment in SilenceSegments)
        {
            hash.Add(segment);
        }

        return hash.ToHashCode();
    }
}

/// <summary>Music metadata service (<c>GET /files/audio_info</c>).</summary>
public sealed class MusicInfoService
{
    private const string MusicInfoUrl = "https://webapi.115.com/files/audio_info";

    private readonly ApiClient _client;

    /// <exception cref="ArgumentNullException"><paramref name="client"/> is <see langword="null"/>.</exception>
    public MusicInfoService(ApiClient client) => _client = client ?? throw new ArgumentNullException(nameof(client));

    /// <summary>Get structured track metadata: title, artist, album, lyric, cover.</summary>
    /// <param name="pickCode">The file's pick code.</param>
    /// <param name="shareId">Optional share id; sent only when positive.</param>
    /// <param name="siblingLrc">Request a sibling-named <c>.lrc</c> file alongside the audio.</param>
    public async Task<MusicMetadata> MetadataAsync(
        string pickCode,
        int shareId = 0,
        bool siblingLrc = false,
        CancellationToken ct = default)
    {
        var query = new Dictionary<string, string> { ["pickcode"] = pickCode };
        // A shareId of zero or below leaves share_id out of the query.
        if (shareId > 0)
        {
            query["share_id"] = shareId.ToString(CultureInfo.InvariantCulture);
        }

        if (siblingLrc)
        {
            query["lrc"] = "1";
        }

        var data = await _client.RawAsync(Endpoint.Get(MusicInfoUrl, query), ct).ConfigureAwait(false);
        return Decode(data);
    }

    /// <summary>Parse the raw envelope into a typed <see cref="MusicMetadata"/>; never throws.</summary>
    private static MusicMetadata Decode(byte[] data)
    {
        RawResponse? raw;
        try
        {
            // Only JsonException is caught here; an empty MusicMetadata stands for any parse
            // failure.
            raw = JsonSerializer.Deserialize<RawResponse>(data);
        }
        catch (System.Text.Json.JsonException)
        {
            return new MusicMetadata();
        }

        // If "state" is missing from the JSON, State keeps its default of false, so that reply
        // also maps to the empty value.
        if (raw == null || !raw.State || raw.Data == null)
        {
            return new MusicMetadata();
        }

        // The server's bounds are divided by 1000 to give seconds, so start 1500 and end 3200
        // become 1.5 to 3.2. A pair that lacks either bound, or has end equal to or before start
        // (say 5000 to 5000), is dropped. The rest are sorted by Start.
        var silences = (raw.Data.SilenceSegment ?? Array.Empty<RawSilence>())
            .Select(seg => (start: seg.Start?.Value, end: seg.End?.Value))
            .Where(pair => pair.start != null && pair.end != null && pair.end > pair.start)
            .Select(pair => new SilenceSegment(pair.start!.Value / 1000.0, pair.end!.Value / 1000.0))
            .OrderBy(segment => segment.Start)
            .ToList();

        var cover = Clean(raw.Data.AlbumPic);
        // A value that doesn't parse as an absolute URI gives a null CoverUrl instead of an error.
        Uri? cover_uri = cover != null && Uri.TryCreate(cover, UriKind.Absolute, out var parsed) ? parsed : null;
        return new MusicMetadata
        {
            Title = Clean(raw.Data.Title),
            Artist = Clean(raw.Data.Artist),
            Album = Clean(raw.Data.Album),
            Lyric = Clean(raw.Data.Lyric?.Lyric),
            CoverUrl = cover_uri,
            SilenceSegments = silences,
        };
    }

    /// <summary>
    /// Null and empty both become null, so callers test only for null; whitespace-only strings pass
    /// through unchanged.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Properties absent from the JSON keep their defaults, which is why Decode checks Data and
    /// each field for null.
    /// </summary>
    private sealed record RawResponse
    {
        [JsonPropertyName("state")]
        public bool State { get; init; }

        [JsonPropertyName("data")]
        public RawData? Data { get; init; }
    }

    private sealed record RawData
    {
        [JsonPropertyName("artist")]
        public string? Artist { get; init; }

        [JsonPropertyName("album")]
        public string? Album { get; init; }

        [JsonPropertyName("title")]
        public string? Title { get; init; }

        [JsonPropertyName("lyric")]
        public RawLyric? Lyric { get; init; }

        [JsonPropertyName("album_pic")]
        public string? AlbumPic { get; init; }

        [JsonPropertyName("silence_segment")]
        public IReadOnlyList<RawSilence>? SilenceSegment { get; init; }
    }

    private sealed record RawLyric
    {
        [JsonPropertyName("lyric")]
        public string? Lyric { get; init; }
    }

    /// <summary>
    /// Both bounds are nullable, so a segment may arrive with only one of them; Decode filters such
    /// segments out.
    /// </summary>
    private sealed record RawSilence
    {
        [JsonPropertyName("start")]
        public FlexibleInt? Start { get; init; }

        [JsonPropertyName("end")]
        public FlexibleInt? End { get; init; }
    }
}
