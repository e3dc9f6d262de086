using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Video;

/// <summary>
/// 视频字幕：轨道列表、记住选用、清除选择、记住清晰度。
/// </summary>
public sealed class VideoSubtitleService
{
    /// <summary>
    /// Shared client whose session store and envelope request back every call; the service keeps no
    /// other state.
    /// </summary>
    private readonly ApiClient _client;

    public VideoSubtitleService(ApiClient client)
    {
        // A null client fails here at construction rather than at the first request.
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// <summary>字幕轨道与当前自动选用。autoload 需有非空 sid。</summary>
    public async Task<(SubtitleTrack? Auto, IReadOnlyList<SubtitleTrack> Tracks)> SubtitlesAsync(
        string pickCode, CancellationToken ct = default)
    {
        // Without a session this throws before any request is sent, because the user_id query
        // value is taken from the session.
        var session = _client.SessionStore.Session
                      ?? throw ApiException.NotLoggedIn();
        var envelope = await _client.EnvelopeAsync<SubtitleData>(
            Endpoint.Get("https://webapi.115.com/movies/subtitle", new Dictionary<string, string>
            {
                ["user_id"] = session.UserId.ToString(CultureInfo.InvariantCulture),
                ["pickcode"] = pickCode
            }), ct).ConfigureAwait(false);
        // The envelope state is checked before Data is read, so tracks are built only from a
        // response that passed this check.
        envelope.CheckState();
        var data = envelope.Data;
        // A missing data object or list gives an empty list, never null; each raw row goes through
        // ToTrack, so the order follows the response.
        var tracks = (data?.List ?? Array.Empty<RawSubtitleTrack>()).Select(t => t.ToTrack()).ToList();
        // Null both when data is absent and when autoload has no usable sid.
        var auto = data?.ResolvedAutoload();
        return (auto, tracks);
    }

    /// <summary>记住字幕选用。</summary>
    public async Task RememberSubtitleAsync(string pickCode, string sid, CancellationToken ct = default)
    {
        // Same session requirement as SubtitlesAsync: no session, no request.
        var session = _client.SessionStore.Session ?? throw ApiException.NotLoggedIn();
        // This endpoint is shared with ClearSubtitleChoiceAsync; the action field picks the
        // operation, "set" here and "delete" there, and only "set" carries a sid.
        var envelope = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post("https://webapi.115.com/movies/user_subtitle", form: new Dictionary<string, string>
            {
                ["user_id"] = session.UserId.ToString(CultureInfo.InvariantCulture),
                ["pick_code"] = pickCode,
                ["sid"] = sid,
                ["action"] = "set"
            }), ct).ConfigureAwait(false);
        envelope.CheckState();
    }

    /// <summary>清除字幕选用记录。</summary>
    public async Task ClearSubtitleChoiceAsync(string pickCode, CancellationToken ct = default)
    {
        var session = _client.SessionStore.Session ?? throw ApiException.NotLoggedIn();
        var envelope = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post("https://webapi.115.com/movies/user_subtitle", form: new Dictionary<string, string>
            {
                ["user_id"] = session.UserId.ToString(CultureInfo.InvariantCulture),
                ["pick_code"] = pickCode,
                ["action"] = "delete"
            }), ct).ConfigureAwait(false);
        envelope.CheckState();
    }

    /// <summary>记住清晰度 video_def 码。</summary>
    public async Task RememberDefinitionAsync(int bitrate, CancellationToken ct = default)
    {
        // Unlike the other calls, this reads no session and sends no user_id, so it does not raise
        // NotLoggedIn itself; the bitrate is sent as an invariant-culture integer string, so 1080
        // becomes "1080".
        var envelope = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post("https://webapi.115.com/files/video_def", form: new Dictionary<string, string>
            {
                ["definition"] = bitrate.ToString(CultureInfo.InvariantCulture)
            }), ct).ConfigureAwait(false);
        envelope.CheckState();
    }
}

/// <summary>字幕响应：autoload 与 list 分别容错解码。</summary>
[JsonConverter(typeof(SubtitleDataConverter))]
internal sealed record SubtitleData(RawSubtitleTrack? Autoload, IReadOnlyList<RawSubtitleTrack> List)
{
    /// <summary>autoload 的 sid 为空时视为无自动选用。</summary>
    public SubtitleTrack? ResolvedAutoload()
    {
        // The pattern fails for a null Autoload, a null Sid or an empty Sid, so an autoload of
        // {"sid": ""} gives null instead of a track with an empty id.
        if (Autoload is not { Sid.Length: > 0 })
        {
            return null;
        }
        return Autoload.ToTrack();
    }
}

internal sealed class SubtitleDataConverter : JsonConverter<SubtitleData>
{
    public override SubtitleData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The whole value is parsed into a document so that autoload and list can each be decoded
        // on their own; the using releases the document's pooled buffers when Read returns.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        RawSubtitleTrack? autoload = null;
        // A malformed autoload, such as an array or fields of the wrong type, becomes null instead
        // of failing the whole response, so list decoding still runs.
        if (root.TryGetProperty("autoload", out var autoProperty))
        {
            try
            {
                autoload = JsonSerializer.Deserialize<RawSubtitleTrack>(autoProperty, options);
            }
            catch (JsonException)
            {
                autoload = null;
            }
            catch (NotSupportedException)
            {
                autoload = null;
            }
        }
        // The empty default stands when the list property is absent.
        IReadOnlyList<RawSubtitleTrack> list = Array.Empty<RawSubtitleTrack>();
        if (root.TryGetProperty("list", out var listProperty))
        {
            try
            {
                // A JSON null list deserializes to null and is replaced by an empty array, so
                // callers never see a null List.
                list = JsonSerializer.Deserialize<IReadOnlyList<RawSubtitleTrack>>(listProperty, options)
                       ?? Array.Empty<RawSubtitleTrack>();
            }
            catch (JsonException)
            {
                list = Array.Empty<RawSubtitleTrack>();
            }
            catch (NotSupportedException)
            {
                list = Array.Empty<RawSubtitleTrack>();
            }
        }
        return new SubtitleData(autoload, list);
    }

    public override void Write(Utf8JsonWriter writer, SubtitleData value, JsonSerializerOptions options)
    {
        // The type is decode-only, so writing it always throws.
        throw new NotSupportedException("SubtitleData 仅用于响应解码，不支持序列化。");
    }
}

/// <summary>
/// 字幕轨道原始行。<c>from</c> 以 <see cref="FlexibleInt"/> 解码。
/// </summary>
internal sealed record RawSubtitleTrack(
    [property: JsonPropertyName("sid")] string? Sid,
    [property: JsonPropertyName("language")] string? Language,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("type")] string? Type,
    [property: JsonPropertyName("from")] FlexibleInt? From,
    [property: JsonPropertyName("sha1")] string? Sha1 = null)
{
    public SubtitleTrack ToTrack()
    {
        // Only a non-empty string that parses as an absolute URI is kept; a relative or unparsable
        // value gives a null Url.
        var url = Url is { Length: > 0 } raw && Uri.TryCreate(raw, UriKind.Absolute, out var u) ? u : null;
        // A missing from field counts as 0.
        var sourceValue = From?.Value ?? 0;
        // A number that no SubtitleSource member defines falls back to the enum's zero value, so
        // from 99 with no member 99 maps to default(SubtitleSource).
        var source = Enum.IsDefined(typeof(SubtitleSource), sourceValue)
            ? (SubtitleSource)sourceValue
            : default(SubtitleSource);
        // Null text fields become empty strings, so consumers of SubtitleTrack need no null
        // checks.
        return new SubtitleTrack(
            Sid: Sid ?? "",
            Language: Language ?? "",
            Title: Title ?? "",
            Url: url,
            Type: Type ?? "",
            Source: source,
            Sha1: Sha1 ?? "");
    }
}
